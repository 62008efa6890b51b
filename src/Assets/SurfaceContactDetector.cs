/*
 * Each physics step, or on demand through Refresh, sphere-casts against magnetic-surface colliders
 * to find what the character stands on, what it would reach next in its movement direction, and
 * how far it can move before running out of support. The results are published as read-only
 * properties. Both entry points follow the same order: find support along the capsule axis, store
 * it, derive a movement direction on the support plane, try a step candidate and fall back to a
 * corner candidate, then sample ahead for edges and report changes. A missing capsule or a failed
 * support probe clears the support, candidate, edge and distance results instead. Capsule geometry
 * is recomputed from the collider's world transform on every query, and the step and edge probes
 * read the normal and foot point stored by SetCurrentSupport, so that call must come first.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// World-space contact detector for magnetic-boot walking.
///
/// This component performs detection only.  It exposes the current support,
/// step/corner candidates and the safe movement distance for other systems to
/// consume.
///
/// Support-capable faces use the character's current feet/support point as
/// their probe datum, not the physical capsule center.
///
/// Probe patterns
/// --------------
///
/// Step/boundary flat surface:
///   feet/support point + forward + normal stand-off
///   -> sphere cast down along -support normal
///      hit collider is some Magnetic Surface
///      hit normal is nearly parallel to the current support normal
///
/// Corner wall:
///   no step candidate
///   -> sphere casts from the bottom/center/top of the capsule along the
///      movement direction and two tilted variants
///   -> hit on a crossing magnetic surface
///
/// Edge:
///   feet/support + forward + normal stand-off, sampled ahead
///   -> no magnetic surface within the step tolerance at the centre probe
///   -> safeMoveDistance is clamped to the last supported sample
/// </summary>
[DefaultExecutionOrder(-60)]
[DisallowMultipleComponent]
public sealed class SurfaceContactDetector : MonoBehaviour
{
    /// <summary>
    /// Classification of the surface found ahead of the feet. The step probe yields Continuation,
    /// StepUp, StepDown or AdjacentCoplanar from the height change and surface identity, Corner
    /// comes from the corner probes, and None means no candidate.
    /// </summary>
    public enum CandidateKind
    {
        None,
        /// <summary>
        /// Flat hit within 0.08 of the foot height on the same surface, or on one of its ancestors
        /// or descendants.
        /// </summary>
        Continuation,
        StepUp,
        StepDown,
        /// <summary>
        /// Flat hit within 0.08 of the foot height on an unrelated surface.
        /// </summary>
        AdjacentCoplanar,
        Corner
    }

    [Header("References")]
    [SerializeField] private CapsuleCollider collisionCapsule;
    /// <summary>
    /// Optional; when present, its ViewTransform orients keyboard input, and otherwise this
    /// object's transform is used.
    /// </summary>
    [SerializeField] private FirstPersonLookController lookController;

    [Header("Surface Filtering")]
    [SerializeField] private LayerMask magneticSurfaceMask = 1 << 6;
    /// <summary>
    /// Maximum angle in degrees between the capsule axis and the support hit normal; a floor tilted
    /// beyond it gives no support.
    /// </summary>
    [SerializeField, Range(1f, 45f)] private float supportNormalTolerance = 18f;

    [Header("Current Contact")]
    [SerializeField, Min(0.01f)] private float supportProbeRadius = 0.08f;
    [SerializeField, Min(0.01f)] private float supportProbeStartOffset = 0.16f;
    [SerializeField, Min(0.05f)] private float supportProbeDistance = 0.55f;

    [Header("Step Detection")]
    [SerializeField, Min(0.05f)] private float maxStepUpHeight = 0.65f;
    [SerializeField, Min(0.05f)] private float maxStepDownHeight = 1.25f;
    [SerializeField, Min(0.01f)] private float stepProbeRadius = 0.14f;
    [SerializeField, Min(0.01f)] private float stepForwardOffset = 0.12f;
    /// <summary>
    /// Maximum angle between the support normal and a step or edge hit normal for that face to
    /// still count as floor.
    /// </summary>
    [SerializeField, Range(1f, 60f)] private float stepNormalTolerance = 30f;

    [Header("Corner Detection")]
    [SerializeField, Min(0.01f)] private float cornerProbeRadius = 0.14f;
    [SerializeField, Min(0.05f)] private float cornerProbeDistance = 1.15f;
    /// <summary>
    /// Accepted angle range between the support normal and a corner hit normal; defaults accept a
    /// 90 degree wall but reject a 10 degree ramp or a 170 degree overhang.
    /// </summary>
    [SerializeField, Range(1f, 90f)] private float minimumCornerAngle = 25f;
    [SerializeField, Range(90f, 180f)] private float maximumCornerAngle = 155f;

    [Header("Edge Safety")]
    [SerializeField, Min(0.1f)] private float edgeLookAheadDistance = 1.10f;
    [SerializeField, Min(0.02f)] private float edgeSampleSpacing = 0.12f;
    [SerializeField, Min(0f)] private float edgeStopMargin = 0.22f;
    /// <summary>
    /// Side edge probes sit this fraction of the capsule radius to each side of the centre probe.
    /// </summary>
    [SerializeField, Range(0.1f, 1f)] private float edgeSupportWidthFactor = 0.72f;
    [SerializeField, Min(0.01f)] private float edgeProbeRadius = 0.055f;

    [Header("Debug Visualization")]
    [SerializeField] private bool drawGizmos = true;
    [SerializeField] private bool drawAllProbeRays = true;
    [SerializeField] private bool drawCapsuleOutline = true;
    [SerializeField] private bool logSurfaceChanges;

    /// <summary>
    /// Per-sample scratch buffers indexed 0 = left, 1 = centre, 2 = right; after
    /// EvaluateSafeMoveDistance they hold the last sample evaluated, which the gizmos draw.
    /// </summary>
    private readonly Vector3[] edgeProbeOrigins = new Vector3[3];
    private readonly bool[] edgeProbeResults = new bool[3];
    private readonly RaycastHit[] edgeProbeHits = new RaycastHit[3];

    private bool hasCurrentSupport;
    private RaycastHit currentSupportHit;
    private MagneticSurface currentSurface;

    private bool hasCandidate;
    private RaycastHit candidateHit;
    private MagneticSurface candidateSurface;
    private CandidateKind candidateKind;

    private bool isAtUnsupportedEdge;
    private float safeMoveDistance;
    private Vector3 movementDirection;
    private Vector3 currentNormal;
    private Vector3 currentFootPoint;
    /// <summary>
    /// Unit vector across the movement direction on the support plane, kept from the last edge
    /// evaluation for the gizmo.
    /// </summary>
    private Vector3 edgeRight;

    /// <summary>
    /// Last reported state; ReportSurfaceChanges compares against these so that it logs only on
    /// transitions.
    /// </summary>
    private int previousSurfaceInstanceId;
    private CandidateKind previousCandidateKind;
    private bool previousEdgeState;

    public bool HasCurrentSupport => hasCurrentSupport;
    public RaycastHit CurrentSupportHit => currentSupportHit;
    public MagneticSurface CurrentSurface => currentSurface;
    public Vector3 CurrentNormal => currentNormal;
    public Vector3 CurrentFootPoint => currentFootPoint;
    public bool HasCandidate => hasCandidate;
    public RaycastHit CandidateHit => candidateHit;
    public MagneticSurface CandidateSurface => candidateSurface;
    public CandidateKind CandidateType => candidateKind;
    public bool IsAtUnsupportedEdge => isAtUnsupportedEdge;
    /// <summary>
    /// Uses the same 0.0001 squared-length threshold that gates candidate and edge evaluation.
    /// </summary>
    public bool HasMovementDirection => movementDirection.sqrMagnitude > 0.0001f;
    public float SafeMoveDistance => safeMoveDistance;
    public Vector3 MovementDirection => movementDirection;

    private void Awake()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Re-applies the lower bounds of the Min attributes whenever values change in the editor.
    /// </summary>
    private void OnValidate()
    {
        supportProbeRadius = Mathf.Max(0.01f, supportProbeRadius);
        stepProbeRadius = Mathf.Max(0.01f, stepProbeRadius);
        cornerProbeRadius = Mathf.Max(0.01f, cornerProbeRadius);
        edgeProbeRadius = Mathf.Max(0.01f, edgeProbeRadius);
        edgeSampleSpacing = Mathf.Max(0.02f, edgeSampleSpacing);
        edgeStopMargin = Mathf.Max(0f, edgeStopMargin);
    }

    private void FixedUpdate()
    {
        // Runs every step because it fills only missing references, so a capsule added after Awake
        // is still picked up.
        ResolveReferences();
        if (collisionCapsule == null)
        {
            ClearResults();
            return;
        }

        Vector3 capsuleAxis = GetCapsuleAxis();
        if (!TryFindCurrentSupport(capsuleAxis, out RaycastHit supportHit))
        {
            ClearResults();
            return;
        }

        // Must run before the probes below, which all read currentNormal and currentFootPoint.
        SetCurrentSupport(supportHit);

        movementDirection = ReadDesiredSurfaceDirection(currentNormal);
        // Candidate fields are reset first, so a frame without movement publishes None rather than
        // the previous step's result.
        hasCandidate = false;
        candidateHit = default;
        candidateSurface = null;
        candidateKind = CandidateKind.None;

        if (movementDirection.sqrMagnitude > 0.0001f)
        {
            // Step candidates take priority; the corner probes run only when the downward step
            // probe finds nothing usable.
            if (!TryFindStepCandidate(movementDirection, out candidateHit,
                out candidateSurface, out candidateKind))
            {
                TryFindCornerCandidate(movementDirection, out candidateHit,
                    out candidateSurface, out candidateKind);
            }

            // Both Try methods leave the surface null on failure, so this is true exactly when one
            // of them succeeded.
            hasCandidate = candidateSurface != null;
        }

        EvaluateSafeMoveDistance(movementDirection);
        // An edge means the character wants to move, no step or corner continues the path, and the
        // centre edge probe found no support beyond the stop margin.
        isAtUnsupportedEdge = movementDirection.sqrMagnitude > 0.0001f &&
            !hasCandidate && safeMoveDistance <= 0.001f;
        ReportSurfaceChanges();
    }

    /// <summary>
    /// Same pipeline as FixedUpdate but with a caller-supplied world direction; both write the same
    /// fields, so whichever ran last determines the published results.
    /// </summary>
    public void Refresh(Vector3 worldMoveDirection)
    {
        ResolveReferences();
        if (collisionCapsule == null)
        {
            ClearResults();
            return;
        }

        Vector3 capsuleAxis = GetCapsuleAxis();
        if (!TryFindCurrentSupport(capsuleAxis, out RaycastHit supportHit))
        {
            ClearResults();
            return;
        }

        SetCurrentSupport(supportHit);

        // Use the caller's world movement direction, projected onto the
        // current support plane, instead of reading keyboard input.
        movementDirection = Vector3.ProjectOnPlane(
            worldMoveDirection, currentNormal);
        // A direction parallel to the support normal projects to zero and stays zero, which skips
        // candidate search and yields a zero safe distance.
        if (movementDirection.sqrMagnitude > 0.0001f)
        {
            movementDirection.Normalize();
        }
        hasCandidate = false;
        candidateHit = default;
        candidateSurface = null;
        candidateKind = CandidateKind.None;

        if (movementDirection.sqrMagnitude > 0.0001f)
        {
            if (!TryFindStepCandidate(movementDirection, out candidateHit,
                out candidateSurface, out candidateKind))
            {
                TryFindCornerCandidate(movementDirection, out candidateHit,
                    out candidateSurface, out candidateKind);
            }

            hasCandidate = candidateSurface != null;
        }

        EvaluateSafeMoveDistance(movementDirection);
        isAtUnsupportedEdge = movementDirection.sqrMagnitude > 0.0001f &&
            !hasCandidate && safeMoveDistance <= 0.001f;
        ReportSurfaceChanges();
    }

    /// <summary>
    /// The capsule may be on this object or a child; the look controller is looked up on this
    /// object only.
    /// </summary>
    private void ResolveReferences()
    {
        if (collisionCapsule == null)
            collisionCapsule = GetComponentInChildren<CapsuleCollider>();
        if (lookController == null)
            lookController = GetComponent<FirstPersonLookController>();
    }

    /// <summary>
    /// The foot point is the capsule's bottom pole, not hit.point, so later probes measure heights
    /// from the capsule geometry.
    /// </summary>
    private void SetCurrentSupport(RaycastHit hit)
    {
        currentSupportHit = hit;
        currentSurface = MagneticSurface.Find(hit.collider);
        currentNormal = hit.normal.normalized;
        currentFootPoint = GetCapsuleBottomPoint();
        hasCurrentSupport = currentSurface != null;
    }

    /// <summary>
    /// Succeeds only when a masked, non-trigger collider is hit, resolves to an active
    /// MagneticSurface whose face accepts boots, and has a normal within supportNormalTolerance of
    /// the capsule axis. With defaults, a floor tilted 15 degrees passes and one tilted 20 degrees
    /// does not.
    /// </summary>
    private bool TryFindCurrentSupport(Vector3 capsuleAxis, out RaycastHit hit)
    {
        // The probe starts close to the bottom pole and moves along the
        // capsule-local down axis.  This remains independent of player yaw.
        if (Physics.SphereCast(
            GetCapsuleBottomPoint() + capsuleAxis * supportProbeStartOffset,
            supportProbeRadius,
            -capsuleAxis,
            out hit,
            supportProbeDistance,
            magneticSurfaceMask,
            QueryTriggerInteraction.Ignore))
        {
            MagneticSurface surface = MagneticSurface.Find(hit.collider);
            if (surface == null || !surface.isActiveAndEnabled ||
                !surface.SupportsMagneticBootsOnFace(hit.normal))
            {
                return false;
            }

            float angle = Vector3.Angle(capsuleAxis, hit.normal);
            return angle <= supportNormalTolerance;
        }

        return false;
    }

    /// <summary>
    /// Builds a unit direction on the surface plane from WASD and the view orientation. W plus D
    /// gives local (1, 1), and normalizing the sum keeps diagonals as long as straight moves; A
    /// plus D cancel to zero.
    /// </summary>
    private Vector3 ReadDesiredSurfaceDirection(Vector3 surfaceUp)
    {
        Vector2 local = Vector2.zero;
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null)
        {
            if (keyboard.aKey.isPressed) local.x -= 1f;
            if (keyboard.dKey.isPressed) local.x += 1f;
            if (keyboard.sKey.isPressed) local.y -= 1f;
            if (keyboard.wKey.isPressed) local.y += 1f;
        }

        Transform viewTransform = lookController != null
            ? lookController.ViewTransform
            : null;

        Vector3 viewForward = viewTransform != null
            ? Vector3.ProjectOnPlane(viewTransform.forward, surfaceUp)
            : Vector3.ProjectOnPlane(transform.forward, surfaceUp);

        // Looking straight along the surface normal projects forward to nearly zero, so the body's
        // forward is used instead.
        if (viewForward.sqrMagnitude < 0.001f)
        {
            viewForward = Vector3.ProjectOnPlane(transform.forward, surfaceUp);
        }

        viewForward.Normalize();

        Vector3 viewRight = viewTransform != null
            ? Vector3.ProjectOnPlane(viewTransform.right, surfaceUp)
            : Vector3.Cross(surfaceUp, viewForward);

        // Same fallback for the right vector; Cross(up, forward) gives the right-hand direction in
        // Unity's left-handed frame.
        if (viewRight.sqrMagnitude < 0.001f)
        {
            viewRight = Vector3.Cross(surfaceUp, viewForward);
        }

        viewRight.Normalize();

        Vector3 desired = viewForward * local.y + viewRight * local.x;
        // Returns zero when there is no input or when opposite keys cancel.
        return desired.sqrMagnitude > 0.001f
            ? desired.normalized
            : Vector3.zero;
    }

    /// <summary>
    /// Drops a single sphere cast from ahead of the feet down along the support normal. With a 0.3
    /// capsule radius and defaults, the origin is 0.56 ahead and 0.87 above the foot point and the
    /// cast travels 2.59, past the 1.25 step-down limit that heightDelta then enforces.
    /// </summary>
    private bool TryFindStepCandidate(
        Vector3 moveDirection,
        out RaycastHit bestHit,
        out MagneticSurface bestSurface,
        out CandidateKind kind)
    {
        bestHit = default;
        bestSurface = null;
        kind = CandidateKind.None;

        Vector3 supportUp = currentNormal;
        Vector3 supportPoint = GetCapsuleBottomPoint();
        GetCapsuleGeometry(out _, out _, out float radius, out _);
        float forwardOffset = radius + stepForwardOffset + stepProbeRadius;
        Vector3 probeOrigin = supportPoint +
            moveDirection * forwardOffset +
            supportUp * (maxStepUpHeight + stepProbeRadius + 0.08f);
        float probeDistance = maxStepUpHeight + maxStepDownHeight +
            supportProbeDistance + stepProbeRadius;

        if (!Physics.SphereCast(
            probeOrigin,
            stepProbeRadius,
            -supportUp,
            out RaycastHit hit,
            probeDistance,
            magneticSurfaceMask,
            QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        MagneticSurface surface = MagneticSurface.Find(hit.collider);
        if (!IsMagneticBootFace(surface, hit.normal))
        {
            return false;
        }

        float normalAngle = Vector3.Angle(supportUp, hit.normal);
        if (normalAngle > stepNormalTolerance)
        {
            return false;
        }

        Vector3 toHit = hit.point - supportPoint;
        float heightDelta = Vector3.Dot(toHit, supportUp);
        // Rejects hits that are not clearly ahead of the feet; with a 0.3 radius, a hit must lie
        // at least 0.075 forward.
        if (Vector3.Dot(toHit, moveDirection) < radius * 0.25f)
        {
            return false;
        }

        if (heightDelta > maxStepUpHeight || heightDelta < -maxStepDownHeight)
        {
            return false;
        }

        bool sameSurface = IsSameSurface(surface, currentSurface);

        // For example, heightDelta 0.3 gives StepUp, -0.5 gives StepDown, and 0.05 gives
        // Continuation or AdjacentCoplanar depending on surface identity.
        if (Mathf.Abs(heightDelta) > 0.08f)
        {
            kind = heightDelta > 0f
                ? CandidateKind.StepUp
                : CandidateKind.StepDown;
        }
        else if (!sameSurface)
        {
            // A face at nearly the same height that belongs to a different
            // surface is an adjacent coplanar surface, not a continuation of
            // the current support.
            kind = CandidateKind.AdjacentCoplanar;
        }
        else
        {
            kind = CandidateKind.Continuation;
        }

        bestHit = hit;
        bestSurface = surface;
        return true;
    }

    /// <summary>
    /// Casts nine sphere probes, three origins times three directions, and keeps the lowest-scoring
    /// valid hit. For a capsule of height 2 and radius 0.5, the origins sit 0.5 below, at and 0.5
    /// above the centre, each nudged 0.325 forward.
    /// </summary>
    private bool TryFindCornerCandidate(
        Vector3 moveDirection,
        out RaycastHit bestHit,
        out MagneticSurface bestSurface,
        out CandidateKind kind)
    {
        bestHit = default;
        bestSurface = null;
        kind = CandidateKind.None;

        GetCapsuleGeometry(out Vector3 center, out Vector3 axis,
            out float radius, out float height);
        float cylinderHalf = Mathf.Max(0f, height * 0.5f - radius);
        Vector3 forwardNudge = moveDirection * (radius * 0.65f);
        bool found = false;
        float bestScore = float.MaxValue;

        Vector3[] origins =
        {
            // A corner can be entered below, at, or above the capsule center.
            center - axis * cylinderHalf + forwardNudge,
            center + forwardNudge,
            center + axis * cylinderHalf + forwardNudge
        };

        // A corner face does not have to be orthogonal, so tilted probe
        // directions are tried as well.
        Vector3[] directions =
        {
            moveDirection,
            (moveDirection + currentNormal * 0.45f).normalized,
            (moveDirection - currentNormal * 0.45f).normalized
        };

        // With a unit moveDirection lying in the support plane, the 0.45 tilt aims the second and
        // third directions about 24 degrees toward and away from the support normal.
        for (int originIndex = 0; originIndex < origins.Length; originIndex++)
        {
            Vector3 origin = origins[originIndex];

            for (int directionIndex = 0; directionIndex < directions.Length;
                directionIndex++)
            {
                Vector3 direction = directions[directionIndex];

                if (!Physics.SphereCast(
                    origin,
                    cornerProbeRadius,
                    direction,
                    out RaycastHit hit,
                    cornerProbeDistance,
                    magneticSurfaceMask,
                    QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                MagneticSurface surface = MagneticSurface.Find(hit.collider);
                if (!IsMagneticBootFace(surface, hit.normal))
                {
                    continue;
                }

                float angle = Vector3.Angle(currentNormal, hit.normal);
                if (angle < minimumCornerAngle || angle > maximumCornerAngle)
                {
                    continue;
                }

                // Prefer surfaces in front; a small angle bias breaks ties
                // between equally distant hits.
                Vector3 toCandidate = hit.point - transform.position;
                // The in-front test measures from the transform position, not the capsule centre,
                // and tolerates hits up to 0.05 behind it along the movement direction.
                if (Vector3.Dot(toCandidate, moveDirection) < -0.05f)
                {
                    continue;
                }

                // For example, two hits at 0.80 with angles of 90 and 45 degrees score 0.89 and
                // 0.845, so the 45 degree face wins; distance dominates unless hits are within a
                // few hundredths.
                float score = hit.distance + angle * 0.001f;
                if (score >= bestScore)
                {
                    continue;
                }

                found = true;
                bestScore = score;
                bestHit = hit;
                bestSurface = surface;
                kind = CandidateKind.Corner;
            }
        }

        return found;
    }

    /// <summary>
    /// Walks sample points ahead of the feet and drops a support probe at the left, centre and
    /// right of each. Defaults give ceil(1.10 / 0.12) = 10, so samples 0 through 10 fall at 0,
    /// 0.12, ..., 1.08 and a clamped 1.10.
    /// </summary>
    private void EvaluateSafeMoveDistance(Vector3 moveDirection)
    {
        safeMoveDistance = 0f;
        ArrayClear(edgeProbeResults);
        ArrayClear(edgeProbeHits);

        if (moveDirection.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Vector3 supportUp = currentNormal;
        // If the cross product is degenerate, falls back to the body's right projected onto the
        // support plane.
        Vector3 right = Vector3.Cross(supportUp, moveDirection);
        if (right.sqrMagnitude < 0.001f)
        {
            right = Vector3.ProjectOnPlane(transform.right, supportUp);
        }

        edgeRight = right.normalized;

        GetCapsuleGeometry(out _, out _, out float radius, out _);
        float footSpan = radius * edgeSupportWidthFactor;
        // Sampling starts just past the capsule radius, without the step probe's extra
        // stepProbeRadius.
        float forwardStart = radius + stepForwardOffset;
        float lastSafeDistance = 0f;
        int sampleIterations = Mathf.CeilToInt(
            edgeLookAheadDistance / edgeSampleSpacing);

        for (int sample = 0; sample <= sampleIterations; sample++)
        {
            float forward = Mathf.Min(
                sample * edgeSampleSpacing,
                edgeLookAheadDistance);

            // With defaults, each centre origin is raised 0.785 above the foot point, so the probe
            // can start above a step as high as maxStepUpHeight.
            Vector3 centreOrigin = currentFootPoint +
                moveDirection * (forwardStart + forward) +
                supportUp * (maxStepUpHeight + edgeProbeRadius + 0.08f);

            for (int probeIndex = 0; probeIndex < 3; probeIndex++)
            {
                // side takes the values -1, 0 and 1; with a 0.3 radius, the side probes sit 0.216
                // to the left and right.
                float side = probeIndex - 1;
                Vector3 origin = centreOrigin +
                    edgeRight * (footSpan * side);

                edgeProbeOrigins[probeIndex] = origin;
                edgeProbeResults[probeIndex] = TryProbeMagneticSupport(
                    origin, supportUp, out RaycastHit hit);

                if (edgeProbeResults[probeIndex])
                {
                    edgeProbeHits[probeIndex] = hit;
                }
            }

            // Stop as soon as the centre probe loses support; the side probe
            // results stay available for debugging.
            if (!edgeProbeResults[1])
            {
                break;
            }

            lastSafeDistance = forward;
        }

        // If the centre first fails at sample 4 (0.48), the last safe sample is 0.36 and the
        // result is 0.14; a failure at sample 0 gives 0, and full support gives 0.88. Side probe
        // failures never reduce the distance.
        safeMoveDistance = Mathf.Max(0f, lastSafeDistance - edgeStopMargin);
    }

    /// <summary>
    /// Applies the step probe's rules without the forward check: a masked hit, a boot-capable face,
    /// a normal within stepNormalTolerance, and a height between -maxStepDownHeight and
    /// +maxStepUpHeight from the stored foot point. With defaults, the cast runs 2.055 from an
    /// origin 0.785 up.
    /// </summary>
    private bool TryProbeMagneticSupport(
        Vector3 origin,
        Vector3 supportUp,
        out RaycastHit hit)
    {
        float distance = maxStepUpHeight + maxStepDownHeight +
            edgeProbeRadius + 0.10f;
        if (!Physics.SphereCast(
            origin,
            edgeProbeRadius,
            -supportUp,
            out hit,
            distance,
            magneticSurfaceMask,
            QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        MagneticSurface surface = MagneticSurface.Find(hit.collider);
        if (!IsMagneticBootFace(surface, hit.normal))
        {
            return false;
        }

        if (Vector3.Angle(supportUp, hit.normal) > stepNormalTolerance)
        {
            return false;
        }

        float heightDelta = Vector3.Dot(hit.point - currentFootPoint, supportUp);
        return heightDelta <= maxStepUpHeight &&
            heightDelta >= -maxStepDownHeight;
    }

    /// <summary>
    /// Shared filter for step, corner and edge hits: the surface must exist, be active and enabled,
    /// and accept boots on this world normal.
    /// </summary>
    private bool IsMagneticBootFace(MagneticSurface surface, Vector3 worldNormal)
    {
        return surface != null &&
            surface.isActiveAndEnabled &&
            surface.SupportsMagneticBootsOnFace(worldNormal);
    }

    /// <summary>
    /// Two surfaces count as the same when they share a transform or one is an ancestor of the
    /// other; a null on either side counts as different.
    /// </summary>
    private static bool IsSameSurface(MagneticSurface a, MagneticSurface b)
    {
        if (a == null || b == null)
        {
            return false;
        }

        return a.transform == b.transform ||
            a.transform.IsChildOf(b.transform) ||
            b.transform.IsChildOf(a.transform);
    }

    /// <summary>
    /// Derives world-space capsule measures from the collider's direction (0 = X, 1 = Y, 2 = Z),
    /// its transform and its absolute lossy scale. The radius uses the larger cross-axis scale, and
    /// the height is kept at least the diameter. For example, radius 0.5, height 2, Y axis and
    /// scale (1, 1.5, 2) give radius 1.0 and height max(3.0, 2.0) = 3.0.
    /// </summary>
    private void GetCapsuleGeometry(
        out Vector3 center,
        out Vector3 axis,
        out float radius,
        out float height)
    {
        Transform capsuleTransform = collisionCapsule.transform;
        center = capsuleTransform.TransformPoint(collisionCapsule.center);
        Vector3 scale = capsuleTransform.lossyScale;
        Vector3 localAxis = collisionCapsule.direction == 0
            ? Vector3.right
            : collisionCapsule.direction == 1
                ? Vector3.up
                : Vector3.forward;
        Vector3 worldAxis = capsuleTransform.TransformDirection(localAxis);
        axis = worldAxis.sqrMagnitude > 0.001f
            ? worldAxis.normalized
            : transform.up;

        float heightScale;
        float radialScaleA;
        float radialScaleB;
        if (collisionCapsule.direction == 0)
        {
            heightScale = Mathf.Abs(scale.x);
            radialScaleA = Mathf.Abs(scale.y);
            radialScaleB = Mathf.Abs(scale.z);
        }
        else if (collisionCapsule.direction == 1)
        {
            heightScale = Mathf.Abs(scale.y);
            radialScaleA = Mathf.Abs(scale.x);
            radialScaleB = Mathf.Abs(scale.z);
        }
        else
        {
            heightScale = Mathf.Abs(scale.z);
            radialScaleA = Mathf.Abs(scale.x);
            radialScaleB = Mathf.Abs(scale.y);
        }

        radius = collisionCapsule.radius * Mathf.Max(radialScaleA, radialScaleB);
        height = Mathf.Max(collisionCapsule.height * heightScale, radius * 2f);
    }

    private Vector3 GetCapsuleAxis()
    {
        GetCapsuleGeometry(out _, out Vector3 axis, out _, out _);
        return axis;
    }

    /// <summary>
    /// The bottom pole lies half the height below the centre along the axis, because the height is
    /// never less than the diameter; a height of 2 puts it 1 below the centre.
    /// </summary>
    private Vector3 GetCapsuleBottomPoint()
    {
        GetCapsuleGeometry(out Vector3 center, out Vector3 axis,
            out float radius, out float height);
        float cylinderHalf = Mathf.Max(0f, height * 0.5f - radius);
        return center - axis * cylinderHalf - axis * radius;
    }

    /// <summary>
    /// currentFootPoint and edgeProbeOrigins keep their last values, and the normal falls back to
    /// the body's up.
    /// </summary>
    private void ClearResults()
    {
        hasCurrentSupport = false;
        currentSupportHit = default;
        currentSurface = null;
        hasCandidate = false;
        candidateHit = default;
        candidateSurface = null;
        candidateKind = CandidateKind.None;
        isAtUnsupportedEdge = false;
        safeMoveDistance = 0f;
        movementDirection = Vector3.zero;
        currentNormal = transform.up;
        ArrayClear(edgeProbeResults);
        ArrayClear(edgeProbeHits);
        ReportSurfaceChanges();
    }

    /// <summary>
    /// Reports only when the current surface, candidate kind or edge state changes; a change in
    /// safeMoveDistance alone never triggers one. The previous state updates even while logging is
    /// off, so enabling logging later reports only subsequent changes.
    /// </summary>
    private void ReportSurfaceChanges()
    {
        // An ID of 0 stands for no surface.
        int instanceId = currentSurface != null
            ? currentSurface.GetInstanceID()
            : 0;

        if (instanceId == previousSurfaceInstanceId &&
            candidateKind == previousCandidateKind &&
            isAtUnsupportedEdge == previousEdgeState)
        {
            return;
        }

        if (logSurfaceChanges)
        {
            string current = currentSurface != null
                ? currentSurface.name
                : "None";
            string candidate = candidateSurface != null
                ? candidateSurface.name
                : "None";
            Debug.Log(
                $"[SurfaceContactDetector] Current: {current}; " +
                $"Candidate: {candidate}; Type: {candidateKind}; " +
                $"Safe move: {safeMoveDistance:F2} m; " +
                $"Edge: {isAtUnsupportedEdge}",
                this);
        }

        previousSurfaceInstanceId = instanceId;
        previousCandidateKind = candidateKind;
        previousEdgeState = isAtUnsupportedEdge;
    }

    /// <summary>
    /// Resets the scratch buffers in place without allocating.
    /// </summary>
    private static void ArrayClear(bool[] values)
    {
        for (int index = 0; index < values.Length; index++)
        {
            values[index] = false;
        }
    }

    private static void ArrayClear(RaycastHit[] values)
    {
        for (int index = 0; index < values.Length; index++)
        {
            values[index] = default;
        }
    }

    /// <summary>
    /// Draws the last stored results; in edit mode no probe has run, so support is drawn red.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (!drawGizmos)
        {
            return;
        }

        if (collisionCapsule == null)
        {
            collisionCapsule = GetComponentInChildren<CapsuleCollider>();
        }

        if (collisionCapsule == null)
        {
            return;
        }

        GetCapsuleGeometry(out Vector3 center, out Vector3 axis,
            out float radius, out float height);
        float cylinderHalf = Mathf.Max(0f, height * 0.5f - radius);
        Vector3 topSphere = center + axis * cylinderHalf;
        Vector3 bottomSphere = center - axis * cylinderHalf;

        if (drawCapsuleOutline)
        {
            Gizmos.color = new Color(1f, 1f, 1f, 0.65f);
            Gizmos.DrawWireSphere(topSphere, radius);
            Gizmos.DrawWireSphere(bottomSphere, radius);
            // Side lines use the body's right, so they line up with the outline when the capsule
            // axis follows the body's up.
            Gizmos.DrawLine(topSphere + transform.right * radius,
                bottomSphere + transform.right * radius);
            Gizmos.DrawLine(topSphere - transform.right * radius,
                bottomSphere - transform.right * radius);
        }

        Vector3 supportPoint = GetCapsuleBottomPoint();
        Vector3 normal = hasCurrentSupport ? currentNormal : axis;

        Gizmos.color = hasCurrentSupport ? Color.green : Color.red;
        Gizmos.DrawWireSphere(supportPoint, 0.08f);
        Gizmos.DrawLine(supportPoint, supportPoint + normal * 0.7f);

        if (movementDirection.sqrMagnitude > 0.001f)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(
                supportPoint + normal * 0.05f,
                supportPoint + normal * 0.05f + movementDirection *
                    Mathf.Max(0.25f, safeMoveDistance));

            if (hasCurrentSupport)
            {
                Vector3 right = edgeRight.sqrMagnitude > 0.001f
                    ? edgeRight
                    : Vector3.Cross(normal, movementDirection).normalized;
                // Marks a stop line the capsule radius plus the safe distance ahead of the feet;
                // it is drawn red at an unsupported edge and orange otherwise.
                Vector3 outerPoint = supportPoint +
                    movementDirection * (capsuleWorldRadiusForGizmo() + safeMoveDistance) +
                    normal * 0.04f;

                Gizmos.color = isAtUnsupportedEdge ? Color.red : new Color(1f, 0.55f, 0.05f);
                Gizmos.DrawLine(outerPoint - right * radius * 1.5f,
                    outerPoint + right * radius * 1.5f);
            }
        }

        if (hasCurrentSupport)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawSphere(currentSupportHit.point, 0.055f);
            Gizmos.DrawLine(currentSupportHit.point,
                currentSupportHit.point + currentSupportHit.normal * 0.45f);
        }

        if (hasCandidate)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawSphere(candidateHit.point, 0.09f);
            Gizmos.DrawLine(candidateHit.point,
                candidateHit.point + candidateHit.normal * 0.65f);
            Gizmos.DrawLine(supportPoint, candidateHit.point);
        }

        if (drawAllProbeRays)
        {
            // Shows the three probes of the last evaluated sample: green with a line to the hit
            // when supported, red otherwise.
            for (int index = 0; index < edgeProbeOrigins.Length; index++)
            {
                Gizmos.color = edgeProbeResults[index]
                    ? Color.green
                    : Color.red;
                Gizmos.DrawWireSphere(edgeProbeOrigins[index], edgeProbeRadius);

                if (edgeProbeResults[index])
                {
                    Gizmos.DrawLine(edgeProbeOrigins[index], edgeProbeHits[index].point);
                }
            }
        }
    }

    /// <summary>
    /// Supplies the capsule's world radius for the stop-line gizmo.
    /// </summary>
    private float capsuleWorldRadiusForGizmo()
    {
        GetCapsuleGeometry(out _, out _, out float radius, out _);
        return radius;
    }
}
