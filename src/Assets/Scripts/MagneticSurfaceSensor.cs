/*
 * Answers three physics questions for a capsule-shaped body moving on magnetic surfaces: does its
 * foot rest on a usable face, is there a large wall ahead along its movement, and how far can it
 * move forward before support runs out. Each public query first looks up the CapsuleGeometry if it
 * is missing, casts spheres against the magnetic surface mask, and filters hits through
 * MagneticSurface.Find and that surface's boot-face check. Results are cached in fields, exposed
 * through read-only properties and drawn as gizmos. CalculateSafeMoveDistance returns zero unless
 * the most recent TryGetSupport call succeeded, so TryGetSupport must run first in the same step.
 */
using UnityEngine;

/// <summary>
/// Detects legally climbable MagneticSurface objects.
/// Support probes use the inverted capsule's actual foot point, rather than
/// treating the transform pivot as the terrain probe origin.
/// </summary>
[DefaultExecutionOrder(-90)]
[DisallowMultipleComponent]
public sealed class MagneticSurfaceSensor : MonoBehaviour
{
    /// <summary>
    /// One accepted hit: the surface component, its collider, the contact point, a unit normal and
    /// the cast distance.
    /// </summary>
    [System.Serializable]
    public struct SurfaceContact
    {
        public MagneticSurface Surface;
        public Collider Collider;
        public Vector3 Point;
        public Vector3 Normal;
        public float Distance;

        public SurfaceContact(
            MagneticSurface surface,
            Collider collider,
            Vector3 point,
            Vector3 normal,
            float distance)
        {
            Surface = surface;
            Collider = collider;
            Point = point;
            // The normal is stored normalized whatever length the caller passes.
            Normal = normal.normalized;
            Distance = distance;
        }
    }

    [Header("References")]
    [SerializeField] private CapsuleGeometry capsuleGeometry;

    [Header("Filtering")]
    [SerializeField]
    private LayerMask magneticSurfaceMask =
        1 << 6;

    /// <summary>
    /// Largest angle in degrees between the expected normal and a hit normal that still counts as
    /// support, used both for the foot probe and for each edge sample.
    /// </summary>
    [SerializeField, Range(1f, 45f)]
    private float supportNormalTolerance = 22f;

    /// <summary>
    /// With the maximum below, forms the accepted band of angles between the current normal and a
    /// wall normal; the defaults 55 to 125 accept roughly perpendicular faces and reject
    /// near-parallel (0) or opposing (180) ones.
    /// </summary>
    [SerializeField, Range(35f, 80f)]
    private float minimumWallAngle = 55f;

    [SerializeField, Range(100f, 145f)]
    private float maximumWallAngle = 125f;

    /// <summary>
    /// Compared with the face size that IsLargeEnoughFace measures along the face's two tangents.
    /// </summary>
    [SerializeField, Min(0.5f)]
    private float minimumWallWidth = 2f;

    [SerializeField, Min(0.5f)]
    private float minimumWallHeight = 2f;

    [Header("Support Probe")]
    [SerializeField, Min(0.01f)]
    private float supportProbeRadius = 0.08f;

    /// <summary>
    /// How far along the normal above the foot point the support and edge probes start.
    /// </summary>
    [SerializeField, Min(0.01f)]
    private float supportProbeOffset = 0.16f;

    [SerializeField, Min(0.05f)]
    private float supportProbeDistance = 0.5f;

    [Header("Large Wall Probe")]
    [SerializeField, Min(0.01f)]
    private float wallProbeRadius = 0.16f;

    [SerializeField, Min(0.1f)]
    private float wallSearchDistance = 1.8f;

    /// <summary>
    /// Fraction of the capsule radius by which each wall probe origin is pushed forward before
    /// casting.
    /// </summary>
    [SerializeField, Range(0.1f, 0.9f)]
    private float wallProbeForwardOffset = 0.45f;

    [Header("Edge Detection")]
    [SerializeField, Min(0.1f)]
    private float edgeLookAheadDistance = 1.4f;

    /// <summary>
    /// With the defaults, 1.4 / 0.08 = 17.5 rounds up to 18, giving 19 samples from 0 to 1.4 m.
    /// </summary>
    [SerializeField, Min(0.02f)]
    private float edgeSampleSpacing = 0.08f;

    /// <summary>
    /// Subtracted from the last supported sample distance so the reported safe distance stops short
    /// of the edge.
    /// </summary>
    [SerializeField, Min(0f)]
    private float edgeStopMargin = 0.24f;

    [SerializeField, Min(0.01f)]
    private float edgeProbeRadius = 0.055f;

    [Header("Debug")]
    [SerializeField] private bool drawDebug = true;
    [SerializeField] private bool logSurfaceChanges;

    /// <summary>
    /// Shared by all three wall casts; SphereCastNonAlloc writes at most 24 hits into it per cast.
    /// </summary>
    private readonly RaycastHit[] hitBuffer =
        new RaycastHit[24];

    private bool hasSupport;
    private SurfaceContact currentSupport;

    private bool hasWallCandidate;
    private SurfaceContact wallCandidate;

    private float safeMoveDistance;
    private bool atUnsupportedEdge;

    private Vector3 lastMoveDirection;
    private Vector3 lastExpectedNormal;

    /// <summary>
    /// Instance IDs from the last logged state, with 0 meaning no surface; ReportState compares
    /// against them so it logs only on a change.
    /// </summary>
    private int previousSurfaceId;
    private int previousCandidateId;
    private bool previousEdgeState;

    public bool HasSupport => hasSupport;
    public SurfaceContact CurrentSupport => currentSupport;
    public bool HasWallCandidate => hasWallCandidate;
    public SurfaceContact WallCandidate => wallCandidate;
    public float SafeMoveDistance => safeMoveDistance;
    public bool AtUnsupportedEdge => atUnsupportedEdge;

    private void Awake()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Clamping the sample spacing above zero also keeps the sample count in
    /// CalculateSafeMoveDistance from dividing by zero.
    /// </summary>
    private void OnValidate()
    {
        supportProbeRadius =
            Mathf.Max(0.01f, supportProbeRadius);

        wallProbeRadius =
            Mathf.Max(0.01f, wallProbeRadius);

        edgeProbeRadius =
            Mathf.Max(0.01f, edgeProbeRadius);

        edgeSampleSpacing =
            Mathf.Max(0.02f, edgeSampleSpacing);
    }

    public void SetCapsuleGeometry(CapsuleGeometry value)
    {
        capsuleGeometry = value;
    }

    /// <summary>
    /// Casts one sphere from just above the foot point back toward the surface along the expected
    /// normal and accepts the hit only if it is an allowed boot face within the normal tolerance.
    /// hasSupport is cleared first, so any failure leaves it false, while currentSupport keeps the
    /// last successful contact. A near-zero expected normal falls back to transform.up.
    /// </summary>
    public bool TryGetSupport(
        Vector3 expectedNormal,
        out SurfaceContact contact)
    {
        ResolveReferences();

        contact = default;
        hasSupport = false;

        if (capsuleGeometry == null)
        {
            return false;
        }

        Vector3 normal =
            expectedNormal.sqrMagnitude > 0.0001f
                ? expectedNormal.normalized
                : transform.up;

        Vector3 footPoint =
            capsuleGeometry.GetFootPoint(
                transform.position,
                transform.rotation);

        // Start slightly outside the visible surface so the probe never
        // begins inside the terrain/wall collider.
        Vector3 origin =
            footPoint + normal * supportProbeOffset;

        // With the defaults the cast starts 0.16 above the foot and travels 0.5 down, reaching
        // 0.34 below the foot point plus the sphere radius.
        bool found = Physics.SphereCast(
            origin,
            supportProbeRadius,
            -normal,
            out RaycastHit hit,
            supportProbeDistance,
            magneticSurfaceMask,
            QueryTriggerInteraction.Ignore);

        if (!found)
        {
            return false;
        }

        MagneticSurface surface =
            MagneticSurface.Find(hit.collider);

        // Find may return null for a collider without a surface; IsAllowedBootFace rejects that
        // case.
        if (!IsAllowedBootFace(surface, hit.normal))
        {
            return false;
        }

        // For example, with an expected normal of straight up, a face tilted 30 degrees fails the
        // default 22 degree tolerance.
        float angle =
            Vector3.Angle(normal, hit.normal);

        if (angle > supportNormalTolerance)
        {
            return false;
        }

        contact = new SurfaceContact(
            surface,
            hit.collider,
            hit.point,
            hit.normal,
            hit.distance);

        currentSupport = contact;
        hasSupport = true;
        return true;
    }

    /// <summary>
    /// Casts three spheres forward from the lower, middle and upper parts of the capsule and keeps
    /// the nearest hit that is an allowed face, meets the angle band and is large enough. The
    /// result is cached as wallCandidate and hasWallCandidate.
    /// </summary>
    public bool TryFindLargeWall(
        Vector3 movementDirection,
        Vector3 currentNormal,
        out SurfaceContact candidate)
    {
        ResolveReferences();

        candidate = default;
        hasWallCandidate = false;
        wallCandidate = default;

        if (capsuleGeometry == null ||
            movementDirection.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        Vector3 expectedNormal =
            currentNormal.normalized;

        // Movement is flattened onto the current surface plane; movement straight along the normal
        // projects to zero and is rejected below.
        Vector3 forward =
            Vector3.ProjectOnPlane(
                    movementDirection,
                    expectedNormal)
                .normalized;

        if (forward.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        Vector3 center =
            capsuleGeometry.GetCenter(
                transform.position,
                transform.rotation);

        Vector3 axis =
            capsuleGeometry.GetAxis(transform.rotation);

        // Half length of the capsule's straight section, for example height 2 and radius 0.5 give
        // 0.5, putting the outer probes at ±0.325 along the axis.
        float halfSegment =
            Mathf.Max(
                0f,
                capsuleGeometry.Height * 0.5f -
                capsuleGeometry.Radius);

        float forwardOffset =
            capsuleGeometry.Radius *
            wallProbeForwardOffset;

        bool foundAny = false;
        float nearest = float.MaxValue;

        Vector3[] probeOrigins =
        {
            center - axis * halfSegment * 0.65f,
            center,
            center + axis * halfSegment * 0.65f
        };

        for (int i = 0; i < probeOrigins.Length; i++)
        {
            Vector3 origin =
                probeOrigins[i] + forward * forwardOffset;

            int hitCount =
                Physics.SphereCastNonAlloc(
                    origin,
                    wallProbeRadius,
                    forward,
                    hitBuffer,
                    wallSearchDistance,
                    magneticSurfaceMask,
                    QueryTriggerInteraction.Ignore);

            for (int j = 0; j < hitCount; j++)
            {
                RaycastHit hit = hitBuffer[j];

                // Hits on this object or any of its children are skipped.
                if (hit.collider == null ||
                    IsSelfCollider(hit.collider))
                {
                    continue;
                }

                MagneticSurface surface =
                    MagneticSurface.Find(hit.collider);

                if (!IsAllowedBootFace(surface, hit.normal))
                {
                    continue;
                }

                // Normal angle means angle from the current wall normal.
                // 90 degrees = floor-to-wall or wall-to-floor transition.
                float normalDifference =
                    Vector3.Angle(expectedNormal, hit.normal);

                // A floor-to-wall transition at 90 degrees passes; a gentle 30 degree slope change
                // is ignored here.
                if (normalDifference < minimumWallAngle ||
                    normalDifference > maximumWallAngle)
                {
                    continue;
                }

                if (!IsLargeEnoughFace(
                        hit.collider.bounds,
                        hit.normal))
                {
                    continue;
                }

                // Nearest is tracked across all three probes, so a later probe only replaces the
                // candidate with a strictly closer hit.
                if (hit.distance >= nearest)
                {
                    continue;
                }

                nearest = hit.distance;

                // Projects the capsule center onto the plane through the hit point with the hit
                // normal; a center 1 m in front of the plane moves 1 m back along the normal.
                Vector3 projectedCenter =
                    center -
                    hit.normal *
                    Vector3.Dot(
                        center - hit.point,
                        hit.normal);

                Vector3 closestSurfacePoint =
                    hit.collider.ClosestPoint(projectedCenter);

                // The collider's closest point is used only if it lies within 0.2 m of the
                // projected center; otherwise the projected point itself becomes the contact.
                Vector3 surfacePoint =
                    Vector3.Distance(
                            closestSurfacePoint,
                            projectedCenter) <= 0.2f
                        ? closestSurfacePoint
                        : projectedCenter;

                candidate = new SurfaceContact(
                    surface,
                    hit.collider,
                    surfacePoint,
                    hit.normal,
                    hit.distance);

                foundAny = true;
            }
        }

        hasWallCandidate = foundAny;
        wallCandidate = candidate;

        return foundAny;
    }

    /// <summary>
    /// Steps sample points forward from the capsule's front edge and probes each for support,
    /// stopping at the first gap. The last supported distance minus the stop margin becomes the
    /// safe distance, and zero or less marks the body as at an unsupported edge.
    /// </summary>
    public float CalculateSafeMoveDistance(
        Vector3 movementDirection,
        Vector3 currentNormal)
    {
        ResolveReferences();

        safeMoveDistance = 0f;
        atUnsupportedEdge = false;

        if (!hasSupport ||
            capsuleGeometry == null ||
            movementDirection.sqrMagnitude < 0.0001f)
        {
            return 0f;
        }

        Vector3 expectedNormal =
            currentNormal.normalized;

        Vector3 forward =
            Vector3.ProjectOnPlane(
                    movementDirection,
                    expectedNormal)
                .normalized;

        if (forward.sqrMagnitude < 0.0001f)
        {
            return 0f;
        }

        Vector3 footPoint =
            capsuleGeometry.GetFootPoint(
                transform.position,
                transform.rotation);

        float capsuleRadius =
            capsuleGeometry.Radius;

        float validDistance = 0f;

        int sampleCount =
            Mathf.CeilToInt(
                edgeLookAheadDistance /
                edgeSampleSpacing);

        // The loop runs sampleCount + 1 times; Min clamps the final sample to exactly the
        // look-ahead distance.
        for (int i = 0; i <= sampleCount; i++)
        {
            float sampleDistance =
                Mathf.Min(
                    i * edgeSampleSpacing,
                    edgeLookAheadDistance);

            // Samples begin one capsule radius ahead of the foot point, so distance 0 is the
            // capsule's leading edge, raised by the probe offset above the surface.
            Vector3 sampleOrigin =
                footPoint +
                forward *
                (capsuleRadius + sampleDistance) +
                expectedNormal *
                supportProbeOffset;

            if (!TryProbeSupportAt(
                    sampleOrigin,
                    expectedNormal))
            {
                // The first unsupported sample ends the march; supported samples beyond a gap are
                // never counted.
                break;
            }

            validDistance = sampleDistance;
        }

        // For example, if samples succeed through 0.64 m and fail at 0.72 m, 0.64 − 0.24 gives
        // 0.40 m; if only sample 0 succeeds, the result is 0 and the edge flag is set.
        safeMoveDistance =
            Mathf.Max(
                0f,
                validDistance - edgeStopMargin);

        atUnsupportedEdge =
            safeMoveDistance <= 0.001f;

        lastMoveDirection = forward;
        lastExpectedNormal = expectedNormal;

        // This is the only call site of ReportState, so logging reflects the state after a
        // safe-distance query.
        ReportState();

        return safeMoveDistance;
    }

    /// <summary>
    /// Same test as the support probe but with the edge probe radius and a cast extended by the
    /// offset, since the origin already includes it; it records no contact.
    /// </summary>
    private bool TryProbeSupportAt(
        Vector3 origin,
        Vector3 expectedNormal)
    {
        bool found = Physics.SphereCast(
            origin,
            edgeProbeRadius,
            -expectedNormal,
            out RaycastHit hit,
            supportProbeDistance + supportProbeOffset,
            magneticSurfaceMask,
            QueryTriggerInteraction.Ignore);

        if (!found)
        {
            return false;
        }

        MagneticSurface surface =
            MagneticSurface.Find(hit.collider);

        if (!IsAllowedBootFace(surface, hit.normal))
        {
            return false;
        }

        return Vector3.Angle(
                   expectedNormal,
                   hit.normal)
               <= supportNormalTolerance;
    }

    private bool IsSelfCollider(Collider candidate)
    {
        Transform candidateTransform =
            candidate.transform;

        return candidateTransform == transform ||
               candidateTransform.IsChildOf(transform);
    }

    private bool IsAllowedBootFace(
        MagneticSurface surface,
        Vector3 worldNormal)
    {
        return surface != null &&
               surface.isActiveAndEnabled &&
               surface.SupportsMagneticBootsOnFace(
                   worldNormal);
    }

    /// <summary>
    /// Builds two unit tangents in the face plane and measures the collider's world-space bounds
    /// along each, the projected extent of a box being the sum of its extents weighted by the
    /// tangent's absolute components. For a normal of (0,0,1) the tangents are (−1,0,0) and
    /// (0,1,0), so width is 2·extents.x and height is 2·extents.y.
    /// </summary>
    private bool IsLargeEnoughFace(
        Bounds bounds,
        Vector3 normal)
    {
        // The up reference switches to right when the normal is within about 23 degrees of
        // vertical, where a cross product with up would be near zero.
        Vector3 reference =
            Mathf.Abs(Vector3.Dot(
                normal,
                Vector3.up)) < 0.92f
                ? Vector3.up
                : Vector3.right;

        Vector3 tangentX =
            Vector3.Cross(normal, reference).normalized;

        Vector3 tangentY =
            Vector3.Cross(tangentX, normal).normalized;

        Vector3 extents = bounds.extents;

        float width =
            2f *
            (Mathf.Abs(tangentX.x) * extents.x +
             Mathf.Abs(tangentX.y) * extents.y +
             Mathf.Abs(tangentX.z) * extents.z);

        float height =
            2f *
            (Mathf.Abs(tangentY.x) * extents.x +
             Mathf.Abs(tangentY.y) * extents.y +
             Mathf.Abs(tangentY.z) * extents.z);

        return width >= minimumWallWidth &&
               height >= minimumWallHeight;
    }

    /// <summary>
    /// Falls back to a CapsuleGeometry on the same GameObject when none is assigned; every public
    /// query calls this first.
    /// </summary>
    private void ResolveReferences()
    {
        if (capsuleGeometry == null)
        {
            capsuleGeometry =
                GetComponent<CapsuleGeometry>();
        }
    }

    private void ReportState()
    {
        int currentId = currentSupport.Surface != null
            ? currentSupport.Surface.GetInstanceID()
            : 0;

        int candidateId = wallCandidate.Surface != null
            ? wallCandidate.Surface.GetInstanceID()
            : 0;

        // Nothing is logged, and the previous values stay unchanged, unless logging is on and the
        // support, the candidate or the edge flag differs from the last logged state.
        if (!logSurfaceChanges ||
            (currentId == previousSurfaceId &&
             candidateId == previousCandidateId &&
             atUnsupportedEdge == previousEdgeState))
        {
            return;
        }

        Debug.Log(
            $"[MagneticSurfaceSensor] " +
            $"Support: {(currentSupport.Surface != null ? currentSupport.Surface.name : "None")}; " +
            $"Wall candidate: {(wallCandidate.Surface != null ? wallCandidate.Surface.name : "None")}; " +
            $"Safe distance: {safeMoveDistance:F2} m; " +
            $"Edge: {atUnsupportedEdge}",
            this);

        previousSurfaceId = currentId;
        previousCandidateId = candidateId;
        previousEdgeState = atUnsupportedEdge;
    }

    /// <summary>
    /// Draws the support contact in green, the wall candidate in cyan, and the last safe-move line
    /// from the foot, red when at an edge and orange otherwise.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (!drawDebug || capsuleGeometry == null)
        {
            return;
        }

        if (hasSupport)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawSphere(currentSupport.Point, 0.07f);
            Gizmos.DrawLine(
                currentSupport.Point,
                currentSupport.Point +
                currentSupport.Normal * 0.55f);
        }

        if (hasWallCandidate)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawSphere(wallCandidate.Point, 0.09f);
            Gizmos.DrawLine(
                wallCandidate.Point,
                wallCandidate.Point +
                wallCandidate.Normal * 0.65f);
        }

        if (lastMoveDirection.sqrMagnitude > 0.001f)
        {
            Vector3 footPoint =
                capsuleGeometry.GetFootPoint(
                    transform.position,
                    transform.rotation);

            // The endpoint is lifted 0.04 along the last normal so the line stays visible above
            // the surface.
            Vector3 end =
                footPoint +
                lastMoveDirection * safeMoveDistance +
                lastExpectedNormal * 0.04f;

            Gizmos.color = atUnsupportedEdge
                ? Color.red
                : new Color(1f, 0.55f, 0.05f);

            Gizmos.DrawLine(footPoint, end);
            Gizmos.DrawWireSphere(end, 0.08f);
        }
    }
}
