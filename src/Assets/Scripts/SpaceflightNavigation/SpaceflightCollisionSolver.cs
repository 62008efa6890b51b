/*
 * Moves this transform along a velocity for one time step by casting its capsule ahead, stopping
 * just short of the nearest hit that is not on itself or its children, and bouncing the velocity
 * off that surface. Restitution comes from an ImpactSurface on the hit collider or its parents.
 * While rotational response is on and a rotation motor exists, the contact uses the motor's point
 * velocity and effective inverse mass, and the impulse also feeds the motor's angular velocity.
 * Velocity is passed by ref, so the caller keeps the bounced result. Without a capsule, Awake
 * disables the component and Move does nothing.
 */
using UnityEngine;

/// <summary>
/// Capsule-based continuous collision resolver integrated with the centralized FixedUpdate motor.
/// Resolves collisions by taking the closest valid hit and sliding along it.
/// </summary>
[DisallowMultipleComponent]
public class SpaceflightCollisionSolver : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private CapsuleCollider collisionCapsule;
    [SerializeField] private SpaceflightRotationMotor rotationMotor;

    [Header("Collision")]
    [SerializeField] private LayerMask collisionMask = ~0;
    [SerializeField, Min(0.001f)] private float skinWidth = 0.02f;
    [SerializeField, Range(1, 8)] private int maxCollisionIterations = 4;

    /// <summary>
    /// Each cast reports at most 16 hits, and any hits past that are dropped.
    /// </summary>
    private readonly RaycastHit[] hitBuffer = new RaycastHit[16];
    private bool rotationalResponseEnabled = true;

    public void SetRotationalResponseEnabled(bool enabled)
    {
        rotationalResponseEnabled = enabled;
        // Turning the response off also zeroes the motor's spin and pending torque, so the body
        // does not keep rotating with nothing left to change it.
        if (!enabled && rotationMotor != null)
        {
            rotationMotor.ResetRotationVelocity();
        }
    }

    private void Awake()
    {
        if (collisionCapsule == null)
        {
            // Transform.Find with a plain name only looks at direct children.
            Transform capsuleChild = transform.Find("CollisionCapsule");
            if (capsuleChild != null)
            {
                collisionCapsule = capsuleChild.GetComponent<CapsuleCollider>();
            }
        }

        if (collisionCapsule == null)
        {
            Debug.LogError("SpaceflightCollisionSolver: не найден CapsuleCollider на объекте CollisionCapsule.", this);
            // A disabled component makes Move return at once.
            enabled = false;
        }

        if (rotationMotor == null)
        {
            rotationMotor = GetComponent<SpaceflightRotationMotor>();
        }
    }

    /// <summary>
    /// Moves the character along the given velocity, resolving collisions.
    /// The closest valid hit is taken (not the first in array order).
    /// </summary>
    public void Move(ref Vector3 velocity, float deltaTime, float massKg)
    {
        if (!enabled || collisionCapsule == null)
        {
            return;
        }

        float remainingDt = deltaTime;

        // Each iteration casts once and handles one contact. Time still left after the last
        // iteration is not travelled.
        for (int iteration = 0; iteration < maxCollisionIterations; iteration++)
        {
            // Stops once less than a microsecond of the step remains.
            if (remainingDt <= 1e-6f)
            {
                break;
            }

            float velocityMagnitude = velocity.magnitude;
            if (velocityMagnitude <= 0.00001f)
            {
                break;
            }

            Vector3 direction = velocity / velocityMagnitude;
            // The cast covers only this step's travel. For example, 10 m/s with 0.02 s remaining
            // gives a 0.2 m cast.
            float maxDistance = velocityMagnitude * remainingDt;

            // Compute capsule geometry from scaled CollisionCapsule
            Vector3 point1;
            Vector3 point2;
            float radius;
            // Geometry is read again on each pass because earlier passes have moved the transform.
            GetCapsuleGeometry(out point1, out point2, out radius);

            int hitCount = Physics.CapsuleCastNonAlloc(
                point1,
                point2,
                radius,
                direction,
                hitBuffer,
                maxDistance,
                collisionMask,
                QueryTriggerInteraction.Ignore
            );

            // Find the CLOSEST valid hit (not first in array order)
            bool hasValidHit = false;
            RaycastHit closestHit = default;
            float closestDistance = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hitBuffer[i];
                if (hit.collider == null)
                {
                    continue;
                }

                Transform hitTransform = hit.collider.transform;
                // Hits on this body or its children are skipped, so the capsule never collides
                // with itself.
                if (hitTransform == transform || hitTransform.IsChildOf(transform))
                {
                    continue;
                }

                if (hit.distance < closestDistance)
                {
                    closestDistance = hit.distance;
                    closestHit = hit;
                    hasValidHit = true;
                }
            }

            if (!hasValidHit)
            {
                // With nothing in the way, the body covers the whole remaining distance and the
                // loop ends.
                transform.position += velocity * remainingDt;
                break;
            }

            // Move to contact point with slight clearance
            Vector3 normal = closestHit.normal.normalized;
            // Stops skinWidth short of the surface. For example, a hit at 0.15 m with a 0.02 m
            // skin moves 0.13 m, while a hit closer than the skin moves nothing.
            float distanceToContact = Mathf.Clamp(closestHit.distance - skinWidth, 0.0f, maxDistance);
            transform.position += direction * distanceToContact;

            // If we barely hit (within skin width), push out along normal
            if (closestHit.distance < skinWidth)
            {
                // When the capsule already starts within the skin, it is pushed back out to the
                // skin distance.
                transform.position += normal * (skinWidth - closestHit.distance);
            }

            // Time consumed by travel
            float consumedTime = Mathf.Clamp(closestHit.distance / velocityMagnitude, 0.0f, remainingDt);
            remainingDt -= consumedTime;

            // Contact point
            Vector3 contactPoint = closestHit.point;

            // Closing velocity (how fast we're moving INTO the surface)
            float closingScalar = Vector3.Dot(
                rotationalResponseEnabled && rotationMotor != null
                    ? rotationMotor.GetVelocityAtPoint(velocity, contactPoint)
                    : velocity,
                normal
            );

            // An impulse is applied only while the contact point closes on the surface. A
            // separating contact keeps its velocity.
            if (closingScalar < 0.0f)
            {
                float incomingSpeed = -closingScalar;

                ImpactSurface impactSurface = closestHit.collider.GetComponent<ImpactSurface>();
                if (impactSurface == null)
                {
                    impactSurface = closestHit.collider.GetComponentInParent<ImpactSurface>();
                }

                // Without an ImpactSurface, restitution is 0. In the linear case that removes the
                // normal component entirely.
                float restitution = impactSurface != null ? impactSurface.EvaluateRestitution(incomingSpeed) : 0.0f;

                float effectiveInverseMass;

                if (rotationalResponseEnabled && rotationMotor != null)
                {
                    effectiveInverseMass = rotationMotor.CalculateEffectiveInverseMass(
                        contactPoint,
                        normal,
                        massKg
                    );
                }
                else
                {
                    // The linear-only case reduces to a plain bounce. For example, a normal speed
                    // of -4 with restitution 0.5 gives an impulse that adds +6 along the normal,
                    // so the body leaves at +2.
                    effectiveInverseMass = 1.0f / Mathf.Max(massKg, 0.01f);
                }

                // With rotation, the motor's effective inverse mass also includes the angular
                // term. The impulse is then smaller than in the linear case, and the difference
                // goes into spin.
                float impulseMagnitude = -(1.0f + restitution) * closingScalar / effectiveInverseMass;
                Vector3 impulse = normal * impulseMagnitude;

                velocity += impulse / Mathf.Max(massKg, 0.01f);

                if (rotationalResponseEnabled && rotationMotor != null)
                {
                    rotationMotor.ApplyImpulseAtPoint(impulse, contactPoint);
                }
            }

            // If we barely hit, nudge along normal to prevent re-detection
            if (distanceToContact <= skinWidth * 0.5f)
            {
                // An extra skin-width nudge keeps the next cast from finding the same contact at
                // zero distance.
                transform.position += normal * skinWidth;
            }
        }
    }

    /// <summary>
    /// Computes the capsule's endpoints and radius accounting for object scale.
    /// </summary>
    private void GetCapsuleGeometry(out Vector3 point1, out Vector3 point2, out float radius)
    {
        // Builds the world-space inner segment of the scaled capsule. The radius scales by the
        // larger of the two cross-axis scales, and the height is kept at least one diameter. For
        // example, radius 0.5, height 2 and scale (1, 1.5, 2) on the Y axis give radius 1, height
        // 3 and a segment half-length of 0.5.
        Transform capsuleTransform = collisionCapsule.transform;
        Vector3 lossyScale = capsuleTransform.lossyScale;

        // Per-axis scale contribution
        float scaleX = Mathf.Abs(lossyScale.x);
        float scaleY = Mathf.Abs(lossyScale.y);
        float scaleZ = Mathf.Abs(lossyScale.z);

        // Capsule's primary axis direction and scale
        Vector3 primaryAxis;
        float heightScale;
        float radiusScale;

        switch (collisionCapsule.direction)
        {
            case 0: // X axis
                primaryAxis = capsuleTransform.right;
                heightScale = scaleX;
                radiusScale = Mathf.Max(scaleY, scaleZ);
                break;
            case 2: // Z axis
                primaryAxis = capsuleTransform.forward;
                heightScale = scaleZ;
                radiusScale = Mathf.Max(scaleX, scaleY);
                break;
            default: // Y axis
                primaryAxis = capsuleTransform.up;
                heightScale = scaleY;
                radiusScale = Mathf.Max(scaleX, scaleZ);
                break;
        }

        // Scaled radius and height
        radius = collisionCapsule.radius * radiusScale;
        float scaledHeight = Mathf.Max(collisionCapsule.height * heightScale, radius * 2.0f);

        // Capsule center in world space
        Vector3 center = capsuleTransform.TransformPoint(collisionCapsule.center);

        // Capsule endpoints (inner segment center offset by half the scaled height minus radius)
        float segmentHalfLength = Mathf.Max(0.0f, scaledHeight * 0.5f - radius);
        // The two segment ends sit on the capsule's own world axis, so both the capsule's rotation
        // and its scale apply.
        point1 = center + primaryAxis * segmentHalfLength;
        point2 = center - primaryAxis * segmentHalfLength;
    }
}
