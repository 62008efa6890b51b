using UnityEngine;

/// <summary>
/// Prevents the capsule's visible plane velocity from sliding past a blind surface edge.
/// Only the part of movement that would leave the known contact patch is removed.
/// </summary>
[DisallowMultipleComponent]
public sealed class SurfaceEdgeGuard : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private SurfaceContactDetector detector;

    [Header("Edge Behaviour")]
    [Min(0f)]
    [SerializeField] private float additionalSafetyMargin = 0.03f;

    [Min(0.001f)]
    [SerializeField] private float minimumRetreatDirection = 0.005f;

    private Vector3 lastSafePosition;
    private Vector3 lastSupportedMoveDirection;
    private bool hasLastSafePosition;

    public void SetDetector(SurfaceContactDetector value)
    {
        detector = value;
    }

    public Vector3 ConstrainVelocity(
        Vector3 requestedVelocity,
        Vector3 surfaceNormal,
        Vector3 lastSupportPoint,
        Vector3 currentFootPoint,
        float deltaTime)
    {
        Vector3 normal = surfaceNormal.sqrMagnitude > 0.0001f
            ? surfaceNormal.normalized
            : transform.up;

        Vector3 planarVelocity = Vector3.ProjectOnPlane(requestedVelocity, normal);

        if (planarVelocity.sqrMagnitude < 0.0001f)
            return Vector3.zero;

        // First preference: use a live sweep of the actual capsule support.
        if (detector != null)
        {
            detector.Refresh(planarVelocity.normalized);

            if (detector.HasCurrentSupport)
            {
                float movingDistance = planarVelocity.magnitude * Mathf.Max(deltaTime, 0f);
                float safeDistance = Mathf.Max(
                    0f,
                    detector.SafeMoveDistance - additionalSafetyMargin);

                if (safeDistance <= 0f)
                    return Vector3.zero;

                lastSafePosition = transform.position;
                hasLastSafePosition = true;
                lastSupportedMoveDirection = planarVelocity.normalized;

                if (movingDistance > safeDistance && movingDistance > 0.0001f)
                {
                    float scale = safeDistance / movingDistance;
                    return planarVelocity * Mathf.Clamp01(scale);
                }

                return planarVelocity;
            }
        }

        // Second layer: without current support, reject only the plane-velocity
        // component that points into the void. An orthogonal or opposite velocity
        // remains untouched, so ordinary movement away from the edge still works.
        Vector3 retreat;

        if (hasLastSafePosition)
        {
            retreat = Vector3.ProjectOnPlane(
                lastSafePosition - transform.position,
                normal);
        }
        else
        {
            retreat = Vector3.ProjectOnPlane(
                lastSupportPoint - currentFootPoint,
                normal);
        }

        Vector3 outward;

        if (retreat.magnitude >= minimumRetreatDirection)
        {
            outward = -retreat.normalized;
        }
        else if (lastSupportedMoveDirection.sqrMagnitude > 0.0001f)
        {
            outward = Vector3.ProjectOnPlane(
                            lastSupportedMoveDirection,
                            normal)
                            .normalized;
        }
        else
        {
            return Vector3.zero;
        }

        float outwardVelocity = Vector3.Dot(planarVelocity, outward);

        if (outwardVelocity > 0f)
            planarVelocity -= outward * outwardVelocity;

        return planarVelocity;
    }
}
