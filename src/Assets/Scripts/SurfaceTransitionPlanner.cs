/*
 * Builds and replays a curved handoff of the capsule from its current surface to a target surface
 * that meets it at an edge. TryCreatePlan rejects targets whose normal is not roughly
 * perpendicular to the current one, or whose collider does not reach the ridge where the two
 * support planes cross. It then derives a target pose and tries up to four arc heights until every
 * sampled pose on the path is clear. Evaluate is called repeatedly with growing elapsed time and
 * uses the same easing and arc formula as IsPathClear, so the played path is the one that was
 * checked.
 */
using UnityEngine;

/// <summary>
/// Plans only transitions between surfaces that already touch in world space.
/// The orbital void separates every isolated platform by design, so the capsule
/// must not jump across empty space.
/// </summary>
[DisallowMultipleComponent]
public sealed class SurfaceTransitionPlanner : MonoBehaviour
{
    /// <summary>
    /// Snapshot of everything Evaluate needs; the start pose is captured at planning time, so
    /// Evaluate never reads the transform and moving the object mid-transition does not bend the
    /// path.
    /// </summary>
    public struct TransitionPlan
    {
        public MagneticSurfaceSensor.SurfaceContact TargetContact;

        public Vector3 StartPosition;
        public Vector3 TargetPosition;

        public Quaternion StartRotation;
        public Quaternion TargetRotation;

        public Vector3 ArcAxis;
        public float ArcHeight;
        public float Duration;
    }

    [Header("References")]
    [SerializeField] private CapsuleGeometry capsuleGeometry;

    [Header("Transition")]
    [Min(0f)]
    [SerializeField] private float surfaceClearance = 0.08f;

    [Min(0.1f)]
    [SerializeField] private float transitionSpeed = 2.4f;

    [Min(0.05f)]
    [SerializeField] private float minimumDuration = 0.35f;

    [Min(0.05f)]
    [SerializeField] private float maximumDuration = 0.9f;

    [Min(0f)]
    [SerializeField] private float arcHeight = 0.22f;

    /// <summary>
    /// Largest distance either collider's closest point may lie from the ridge point for the two
    /// surfaces to count as touching.
    /// </summary>
    [Min(0.01f)]
    [SerializeField] private float sharedEdgeTolerance = 0.18f;

    [Range(4, 24)]
    [SerializeField] private int pathSamples = 12;

    [Range(0.1f, 0.9f)]
    [SerializeField] private float collisionRadiusScale = 0.9f;

    public void SetCapsuleGeometry(CapsuleGeometry value)
    {
        capsuleGeometry = value;
    }

    public bool TryCreatePlan(
        Vector3 currentNormal,
        MagneticSurfaceSensor.SurfaceContact currentContact,
        MagneticSurfaceSensor.SurfaceContact targetContact,
        Vector3 movementDirection,
        Vector3 viewForward,
        out TransitionPlan plan)
    {
        plan = default;

        if (capsuleGeometry == null)
            return false;

        if (targetContact.Surface == null || targetContact.Collider == null)
            return false;

        Vector3 startNormal = currentNormal.normalized;
        Vector3 targetNormal = targetContact.Normal.normalized;

        float angle = Vector3.Angle(startNormal, targetNormal);

        // Only corners between 55 and 125 degrees qualify: a floor-to-wall change of 90 passes,
        // while a 30 degree ramp or a near-reversed face fails.
        if (angle < 55f || angle > 125f)
            return false;

        // No handoff unless both colliders reach the line where the two support
        // planes meet. This check intentionally fails between separate platforms.
        if (!AreSurfacesConnectedAtEdge(
                currentNormal,
                currentContact,
                targetContact,
                out Vector3 sharedEdgePoint))
        {
            return false;
        }

        // The forward direction must lie in the target plane. Fallbacks apply when the view or
        // movement runs along the target normal; for a floor normal (0,1,0) and wall normal
        // (1,0,0), the last fallback gives (0,1,0), facing up the wall.
        Vector3 targetFacing = Vector3.ProjectOnPlane(viewForward, targetNormal);

        if (targetFacing.sqrMagnitude < 0.001f)
            targetFacing = Vector3.ProjectOnPlane(movementDirection, targetNormal);

        if (targetFacing.sqrMagnitude < 0.001f)
            targetFacing = Vector3.ProjectOnPlane(startNormal, targetNormal);

        if (targetFacing.sqrMagnitude < 0.001f)
            return false;

        Quaternion targetRotation = Quaternion.LookRotation(
            targetFacing.normalized,
            targetNormal);

        Vector3 targetPosition = capsuleGeometry.GetRootPositionForSurface(
            targetContact.Point,
            targetNormal,
            targetRotation,
            surfaceClearance);

        Vector3 startPosition = transform.position;
        Quaternion startRotation = transform.rotation;

        // The bisector of the two normals points away from the corner, so the arc bulges outward;
        // floor (0,1,0) plus wall (1,0,0) gives about (0.707,0.707,0).
        Vector3 transitionSum = startNormal + targetNormal;
        Vector3 arcAxis = transitionSum.normalized;

        if (arcAxis.sqrMagnitude < 0.001f)
            arcAxis = movementDirection.normalized;

        // Arc heights grow by 0.35 radius per attempt; with radius 0.5 and arcHeight 0.22 the
        // tries are 0.325, 0.5, 0.675 and 0.85, and the first clear one is kept.
        float candidateArc = Mathf.Max(arcHeight, capsuleGeometry.Radius * 0.65f);
        bool clear = false;

        for (int i = 0; i < 4; i++)
        {
            float testedArc = candidateArc + i * capsuleGeometry.Radius * 0.35f;

            if (IsPathClear(
                    startPosition,
                    startRotation,
                    targetPosition,
                    targetRotation,
                    arcAxis,
                    testedArc,
                    currentContact.Collider,
                    targetContact.Collider))
            {
                candidateArc = testedArc;
                clear = true;
                break;
            }
        }

        // If all four heights collide, no plan is produced and the out value stays default.
        if (!clear)
            return false;

        // Duration follows distance at transitionSpeed, then is clamped: 1.2 units at 2.4 gives
        // 0.5 s, while 0.3 units gives 0.125 s, raised to 0.35 s.
        float distance = Vector3.Distance(startPosition, targetPosition);

        plan = new TransitionPlan
        {
            TargetContact = targetContact,
            StartPosition = startPosition,
            TargetPosition = targetPosition,
            StartRotation = startRotation,
            TargetRotation = targetRotation,
            ArcAxis = arcAxis,
            ArcHeight = candidateArc,
            Duration = Mathf.Clamp(
                distance / Mathf.Max(transitionSpeed, 0.1f),
                minimumDuration,
                maximumDuration)
        };

        return true;
    }

    public void Evaluate(
        TransitionPlan plan,
        float elapsedTime,
        out Vector3 position,
        out Quaternion rotation,
        out bool complete)
    {
        // The floor of 0.01 on Duration avoids division by zero; SmoothStep eases both ends, and
        // sin(eased·PI) is zero at start and end with its peak at the midpoint.
        float t = Mathf.Clamp01(
            elapsedTime / Mathf.Max(0.01f, plan.Duration));

        float eased = Mathf.SmoothStep(0f, 1f, t);

        position = Vector3.Lerp(
            plan.StartPosition,
            plan.TargetPosition,
            eased);

        position += plan.ArcAxis *
                    (Mathf.Sin(eased * Mathf.PI) *
                     plan.ArcHeight);

        rotation = Quaternion.Slerp(
            plan.StartRotation,
            plan.TargetRotation,
            eased);

        complete = t >= 1f;

        // Snapping to the exact target pose removes the float residue of sin(PI) and Slerp, so the
        // final frame lands precisely on the planned pose.
        if (complete)
        {
            position = plan.TargetPosition;
            rotation = plan.TargetRotation;
        }
    }

    private bool AreSurfacesConnectedAtEdge(
        Vector3 currentNormal,
        MagneticSurfaceSensor.SurfaceContact currentContact,
        MagneticSurfaceSensor.SurfaceContact targetContact,
        out Vector3 nearestEdgePoint)
    {
        nearestEdgePoint = Vector3.zero;

        if (currentContact.Collider == null || targetContact.Collider == null)
            return false;

        Vector3 firstNormal = currentNormal.normalized;
        Vector3 secondNormal = targetContact.Normal.normalized;

        // The cross product runs along the ridge, and its squared length is sin² of the angle
        // between normals, so near-parallel planes have no usable ridge.
        Vector3 lineDirection = Vector3.Cross(firstNormal, secondNormal);
        float denominator = lineDirection.sqrMagnitude;

        if (denominator < 0.0001f)
            return false;

        // Each support plane is written as n·x = d, with d taken from the known contact point on
        // that plane.
        float firstCoordinate =
            Vector3.Dot(firstNormal, currentContact.Point);

        float secondCoordinate =
            Vector3.Dot(secondNormal, targetContact.Point);

        // The closest point on the intersection line of the two known support planes.
        Vector3 edgeOrigin =
            ((firstCoordinate * Vector3.Cross(secondNormal, lineDirection)) +
             (secondCoordinate * Vector3.Cross(lineDirection, firstNormal))) /
            denominator;

        lineDirection.Normalize();

        // Evaluate the capsule centre's position along the shared ridge. This works
        // when moving toward the ridge from either surface; the movement direction can
        // point parallel to the ridge and still validly describe a corner.
        Vector3 capsuleCenter = capsuleGeometry.GetCenter(
            transform.position,
            transform.rotation);

        // Projects the capsule centre onto the ridge; with the ridge along z and the centre at z =
        // 2, the tested ridge point sits at z = 2.
        float ridgeParameter = Vector3.Dot(
            capsuleCenter - edgeOrigin,
            lineDirection);

        nearestEdgePoint = edgeOrigin + lineDirection * ridgeParameter;

        // Both colliders must come within sharedEdgeTolerance of that ridge point, so two
        // platforms separated by a gap wider than 0.18 fail here.
        Vector3 sourcePoint = currentContact.Collider.ClosestPoint(nearestEdgePoint);
        Vector3 destinationPoint =
            targetContact.Collider.ClosestPoint(nearestEdgePoint);

        float sourceGap =
            Vector3.Distance(sourcePoint, nearestEdgePoint);

        float destinationGap =
            Vector3.Distance(destinationPoint, nearestEdgePoint);

        return sourceGap <= sharedEdgeTolerance &&
               destinationGap <= sharedEdgeTolerance;
    }

    private bool IsPathClear(
        Vector3 startPosition,
        Quaternion startRotation,
        Vector3 targetPosition,
        Quaternion targetRotation,
        Vector3 arcAxis,
        float candidateArc,
        Collider sourceCollider,
        Collider destinationCollider)
    {
        // Interior samples only, skipping t = 0 and t = 1; with 12 samples, 11 poses are tested,
        // each built with Evaluate's easing, arc and Slerp.
        for (int i = 1; i < pathSamples; i++)
        {
            float t = i / (float)pathSamples;
            float eased = Mathf.SmoothStep(0f, 1f, t);

            Vector3 position = Vector3.Lerp(
                startPosition,
                targetPosition,
                eased);

            position += arcAxis *
                        (Mathf.Sin(eased * Mathf.PI) *
                         candidateArc);

            Quaternion rotation = Quaternion.Slerp(
                startRotation,
                targetRotation,
                eased);

            // Both contact colliders are passed with every pose, and a single blocked pose rejects
            // the whole candidate arc height.
            if (!capsuleGeometry.IsPoseClear(
                    position,
                    rotation,
                    sourceCollider,
                    destinationCollider,
                    collisionRadiusScale))
            {
                return false;
            }
        }

        return true;
    }
}
