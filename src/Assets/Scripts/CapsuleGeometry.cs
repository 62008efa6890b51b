using UnityEngine;

/// <summary>
/// Computes canonical capsule geometry from a CapsuleCollider,
/// accounting for scale and axis orientation.
/// This is the single source of truth for capsule pose calculations.
/// </summary>
[DisallowMultipleComponent]
public sealed class CapsuleGeometry : MonoBehaviour
{
    [SerializeField] private CapsuleCollider capsule;

    // Cached local-space data (computed once or when the capsule is set)
    private Vector3 axisLocal = Vector3.up;
    private Vector3 centerOffsetLocal;
    private float worldRadius;
    private float worldHeight;
    private bool initialized;
    private readonly Collider[] overlapBuffer = new Collider[32];

    public CapsuleCollider Capsule => capsule;
    public float Radius { get { EnsureInitialized(); return worldRadius; } }
    public float Height { get { EnsureInitialized(); return worldHeight; } }
    public Vector3 CenterOffsetLocal { get { EnsureInitialized(); return centerOffsetLocal; } }

    private void Awake()
    {
        EnsureInitialized();
    }

    private void OnValidate()
    {
        initialized = false;
    }

    public void SetCapsule(CapsuleCollider value)
    {
        capsule = value;
        initialized = false;
        EnsureInitialized();
    }

    /// <summary>
    /// Lazily compute geometry from the capsule collider.
    /// Caches result until capsule changes.
    /// </summary>
    public void EnsureInitialized()
    {
        if (initialized)
        {
            return;
        }

        if (capsule == null)
        {
            capsule = GetComponentInChildren<CapsuleCollider>();
        }

        if (capsule == null)
        {
            Debug.LogError("CapsuleGeometry: CapsuleCollider was not found.", this);
            return;
        }

        // Get capsule center in world space, then convert to rig's local space
        Vector3 worldCenter = capsule.transform.TransformPoint(capsule.center);
        centerOffsetLocal = transform.InverseTransformPoint(worldCenter);

        // Get capsule axis in world space, then convert to rig's local space
        Vector3 worldAxis = capsule.direction == 0 ? Vector3.right
                          : capsule.direction == 2 ? Vector3.forward
                          : Vector3.up;
        axisLocal = transform.InverseTransformDirection(
            capsule.transform.TransformDirection(worldAxis)
        ).normalized;

        // Scaled radius and height (accounting for object scale)
        Vector3 lossyScale = capsule.transform.lossyScale;
        float heightScale;
        float radiusScale;

        if (capsule.direction == 0)
        {
            heightScale = Mathf.Abs(lossyScale.x);
            radiusScale = Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z));
        }
        else if (capsule.direction == 2)
        {
            heightScale = Mathf.Abs(lossyScale.z);
            radiusScale = Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.y));
        }
        else
        {
            heightScale = Mathf.Abs(lossyScale.y);
            radiusScale = Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.z));
        }

        worldRadius = capsule.radius * radiusScale;
        worldHeight = Mathf.Max(capsule.height * heightScale, worldRadius * 2.0f);
        initialized = true;
    }

    /// <summary>
    /// Gets capsule center in world space for a given root position and rotation.
    /// </summary>
    public Vector3 GetCenter(Vector3 rootPosition, Quaternion rootRotation)
    {
        EnsureInitialized();
        return rootPosition + rootRotation * centerOffsetLocal;
    }

    /// <summary>
    /// Gets capsule axis (pointing up along the capsule's main direction).
    /// </summary>
    public Vector3 GetAxis(Quaternion rootRotation)
    {
        EnsureInitialized();
        return (rootRotation * axisLocal).normalized;
    }

    /// <summary>
    /// Gets the foot point (lowest point of capsule).
    /// </summary>
    public Vector3 GetFootPoint(Vector3 rootPosition, Quaternion rootRotation)
    {
        Vector3 center = GetCenter(rootPosition, rootRotation);
        Vector3 axis = GetAxis(rootRotation);
        return center - axis * (Height * 0.5f);
    }

    /// <summary>
    /// Gets the two endpoints of the inner capsule segment (used for CapsuleCast/OverlapCapsule).
    /// </summary>
    public void GetCapsuleSegment(
        Vector3 rootPosition,
        Quaternion rootRotation,
        out Vector3 pointA,
        out Vector3 pointB,
        out float radius
    )
    {
        Vector3 center = GetCenter(rootPosition, rootRotation);
        Vector3 axis = GetAxis(rootRotation);

        float segmentHalf = Mathf.Max(0.0f, Height * 0.5f - Radius);
        pointA = center + axis * segmentHalf;
        pointB = center - axis * segmentHalf;
        radius = Radius;
    }

    /// <summary>
    /// Calculates the root position such that the capsule's foot touches a surface.
    /// </summary>
    public Vector3 GetRootPositionForSurface(
        Vector3 surfacePoint,
        Vector3 surfaceNormal,
        Quaternion targetRotation,
        float clearance
    )
    {
        Vector3 normal = surfaceNormal.normalized;

        // Capsule center goes half a height (plus clearance) above the surface along its normal
        Vector3 footTarget = surfacePoint + normal * (Height * 0.5f + clearance);

        return footTarget - targetRotation * CenterOffsetLocal;
    }

    /// <summary>
    /// Checks if a pose (position + rotation) is clear of obstacles,
    /// excluding specified allowed surfaces (typically the current/candidate surfaces).
    /// </summary>
    public bool IsPoseClear(
        Vector3 rootPosition,
        Quaternion rootRotation,
        Collider allowedSurfaceA,
        Collider allowedSurfaceB,
        float radiusScale = 0.92f
    )
    {
        GetCapsuleSegment(
            rootPosition,
            rootRotation,
            out Vector3 pointA,
            out Vector3 pointB,
            out float radius
        );

        int count = Physics.OverlapCapsuleNonAlloc(
            pointA,
            pointB,
            Mathf.Max(0.01f, radius * radiusScale),
            overlapBuffer,
            ~0,
            QueryTriggerInteraction.Ignore
        );

        for (int i = 0; i < count; i++)
        {
            Collider collider = overlapBuffer[i];
            if (collider == null)
            {
                continue;
            }

            Transform hitTransform = collider.transform;
            if (collider == capsule || hitTransform == transform || hitTransform.IsChildOf(transform))
            {
                continue;
            }

            // Allowed surfaces (current/candidate) are ignored
            if (collider == allowedSurfaceA || collider == allowedSurfaceB)
            {
                continue;
            }

            return false;
        }

        return true;
    }
}
