/*
 * Drives a hook projectile through a small state machine that runs in FixedUpdate: Launch puts it
 * in flight, each physics step sweeps a sphere along its path, and on a hit the owning grapple
 * decides whether it attaches. A refused hit, a used-up travel budget or drifting too far from the
 * cable origin switches it to returning, and it then homes in on the return point until it arrives
 * and is destroyed. The owner is told once when the return starts and once when it ends.
 * CancelFromOwner tears the projectile down without either callback. Anchored is entered only
 * through AnchorAt, and FixedUpdate leaves an anchored projectile where it is.
 */
using UnityEngine;

/// <summary>
/// First-person World-Puncher arm projectile. It visibly flies toward the aim direction,
/// attaches to a valid metal surface, and returns to the source when detached or missed.
/// </summary>
[DefaultExecutionOrder(20)]
[DisallowMultipleComponent]
public sealed class MagneticHookProjectile : MonoBehaviour
{
    /// <summary>
    /// Only Flying and Returning move the projectile; Dormant and Anchored are idle in FixedUpdate.
    /// </summary>
    private enum ProjectileState
    {
        Dormant,
        Flying,
        Anchored,
        Returning
    }

    [Header("Flight")]
    [SerializeField, Min(0.1f)] private float launchSpeed = 24f;
    [SerializeField, Min(0.001f)] private float collisionRadius = 0.045f;

    [Header("Return")]
    [SerializeField, Min(0.1f)] private float returnSpeed = 36f;

    [Header("Visual Orientation")]
    [Tooltip("Local correction for the paw mesh so its contact face points along the projectile's forward axis. The imported Magnetic Paw mesh uses local +Y as its contact-face direction.")]
    [SerializeField] private Vector3 visualLocalRotationOffset = new Vector3(90f, 0f, 0f);

    [SerializeField]
    private Transform visualRoot;

    private Quaternion visualBaseLocalRotation;

    /// <summary>
    /// Reused for every sweep, so at most 16 hits are looked at per step.
    /// </summary>
    private readonly RaycastHit[] hitBuffer = new RaycastHit[16];
    private ProjectileState state = ProjectileState.Dormant;
    private MagneticGrapple owner;
    private Transform ownerRoot;
    private Transform returnTarget;
    private Transform cableOrigin;
    private Vector3 worldVelocity;
    private Vector3 launchDirection;
    private float maxTravelDistance;
    private float travelledDistance;
    private int ignoredLayers;
    /// <summary>
    /// Makes OnHookProjectileReturning fire at most once per launch.
    /// </summary>
    private bool hasNotifiedReturning;

    public bool IsFlying => state == ProjectileState.Flying;
    public bool IsAnchored => state == ProjectileState.Anchored;
    public bool IsReturning => state == ProjectileState.Returning;

    public void Launch(
        MagneticGrapple grappleOwner,
        Transform launcherRoot,
        Transform returnPoint,
        Vector3 direction,
        Vector3 inheritedVelocity,
        float maximumTravel,
        int ignoredLayerMask)
    {
        // Without an owner there is nobody to attach through or report back to, so the projectile
        // is removed at once.
        if (grappleOwner == null)
        {
            Destroy(gameObject);
            return;
        }

        owner = grappleOwner;
        ownerRoot = launcherRoot;
        returnTarget = returnPoint;
        cableOrigin = grappleOwner.HookOrigin;

        // Falls back to a child found by name when no visual is assigned in the inspector.
        if (visualRoot == null)
            visualRoot = transform.Find("MagneticPaw_Visual");

        if (visualRoot != null)
        {
            visualBaseLocalRotation = visualRoot.localRotation;
            visualRoot.localRotation = visualBaseLocalRotation * Quaternion.Euler(visualLocalRotationOffset);
        }

        // A near-zero direction (length under 0.01) falls back to the projectile's current forward
        // axis.
        launchDirection = direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;
        // Inherited launcher velocity is added on top, so actual speed can exceed launchSpeed,
        // while the travel budget below still counts launchSpeed only.
        worldVelocity = inheritedVelocity + launchDirection * launchSpeed;
        // Clamped so a zero or negative range still gives a short flight.
        maxTravelDistance = Mathf.Max(0.1f, maximumTravel);
        travelledDistance = 0f;
        ignoredLayers = ignoredLayerMask;
        hasNotifiedReturning = false;
        state = ProjectileState.Flying;
        UpdateFlightRotation();
    }

    private void FixedUpdate()
    {
        switch (state)
        {
            case ProjectileState.Flying:
                SimulateFlight();
                break;

            case ProjectileState.Returning:
                SimulateReturn();
                break;
        }
    }

    private void SimulateFlight()
    {
        if (owner == null)
        {
            Destroy(gameObject);
            return;
        }

        float remainingDistance = maxTravelDistance - travelledDistance;
        if (remainingDistance <= 0.0001f)
        {
            BeginReturn();
            return;
        }

        // The last step is shortened so the budget ends exactly. With range 10, 9.8 travelled,
        // launchSpeed 24 and a 0.02 step, 0.2 / 24 ≈ 0.0083 s is used instead of 0.02 s.
        float stepDuration = Mathf.Min(Time.fixedDeltaTime, remainingDistance / launchSpeed);
        Vector3 displacement = worldVelocity * stepDuration;
        float segmentLength = displacement.magnitude;
        if (segmentLength > 0.00001f)
        {
            Vector3 segmentDirection = displacement / segmentLength;
            if (TryFindFirstCollision(segmentDirection, segmentLength, out RaycastHit hit))
            {
                // Moves the sphere centre to the contact distance along the sweep, so attachment
                // or return starts from the surface.
                transform.position += segmentDirection * hit.distance;
                // When the owner accepts the hit it takes over, and AnchorAt is how the projectile
                // then becomes anchored.
                if (owner.TryAttachFromProjectile(this, hit))
                    return;

                BeginReturn();
                return;
            }

            transform.position += displacement;
            UpdateFlightRotation();
        }

        // Budget uses launchSpeed rather than the real displacement. For example, 24 × 0.02 adds
        // 0.48 per full step whatever the inherited velocity.
        travelledDistance += launchSpeed * stepDuration;
        // A second limit: inherited velocity can carry the paw farther from the cable origin than
        // the budget alone would allow.
        if (cableOrigin != null &&
            Vector3.Distance(cableOrigin.position, transform.position) > maxTravelDistance)
        {
            BeginReturn();
            return;
        }

        if (travelledDistance >= maxTravelDistance - 0.0001f)
            BeginReturn();
    }

    private bool TryFindFirstCollision(Vector3 direction, float distance, out RaycastHit nearestHit)
    {
        nearestHit = default;
        // Starts from Unity's default raycast layers and removes the caller's ignored layers.
        int layerMask = Physics.DefaultRaycastLayers & ~ignoredLayers;
        int count = Physics.SphereCastNonAlloc(
            transform.position,
            collisionRadius,
            direction,
            hitBuffer,
            distance,
            layerMask,
            QueryTriggerInteraction.Ignore);

        float nearestDistance = float.PositiveInfinity;
        bool found = false;

        for (int index = 0; index < count; index++)
        {
            RaycastHit candidateHit = hitBuffer[index];
            Collider candidate = candidateHit.collider;
            // Skips the launcher's own colliders and hits at distance zero or below, which is how
            // Unity reports shapes already overlapping at the sweep start. It also skips hits no
            // closer than the best so far.
            if (candidate == null || IsOwnedCollider(candidate) || candidateHit.distance <= 0f || candidateHit.distance >= nearestDistance)
                continue;

            nearestDistance = candidateHit.distance;
            nearestHit = candidateHit;
            found = true;
        }

        return found;
    }

    private bool IsOwnedCollider(Collider candidate)
    {
        if (ownerRoot == null || candidate == null)
            return false;

        Transform candidateTransform = candidate.transform;
        // Matches the launcher root itself or anything parented under it.
        return candidateTransform == ownerRoot || candidateTransform.IsChildOf(ownerRoot);
    }

    private void UpdateFlightRotation()
    {
        // Faces along the velocity, or along the launch direction when the velocity is near zero.
        Vector3 forward = worldVelocity.sqrMagnitude > 0.0001f
            ? worldVelocity.normalized
            : launchDirection;
        if (forward.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(forward);
    }

    public void AnchorAt(Vector3 surfacePoint, Vector3 surfaceNormal)
    {
        state = ProjectileState.Anchored;
        worldVelocity = Vector3.zero;

        // A degenerate normal falls back to facing back along the launch path. The centre is
        // pushed out by the radius so the sphere rests on the surface.
        Vector3 normal = surfaceNormal.sqrMagnitude > 0.0001f ? surfaceNormal.normalized : -launchDirection;
        transform.position = surfacePoint + normal * collisionRadius;

        // The paw faces into the surface. Its up axis comes from the launcher's up, then from
        // world up, then from a forward axis, whichever is not parallel to the surface direction.
        Vector3 forward = -normal;
        Vector3 upReference = ownerRoot != null ? ownerRoot.up : Vector3.up;
        Vector3 up = Vector3.ProjectOnPlane(upReference, forward);
        if (up.sqrMagnitude < 0.0001f)
            up = Vector3.ProjectOnPlane(Vector3.up, forward);
        if (up.sqrMagnitude < 0.0001f)
            up = Vector3.ProjectOnPlane(ownerRoot != null ? ownerRoot.forward : Vector3.right, forward);

        transform.rotation = Quaternion.LookRotation(forward, up.normalized);
    }

    public void BeginReturn()
    {
        // Repeat calls, and calls before Launch, do nothing.
        if (state == ProjectileState.Dormant || state == ProjectileState.Returning)
            return;

        state = ProjectileState.Returning;
        // Return movement is recomputed toward the target each step, so the flight velocity is
        // dropped.
        worldVelocity = Vector3.zero;
        if (!hasNotifiedReturning)
        {
            hasNotifiedReturning = true;
            if (owner != null)
                owner.OnHookProjectileReturning(this);
        }
    }

    private void SimulateReturn()
    {
        if (returnTarget == null)
        {
            CompleteReturn();
            return;
        }

        Vector3 toTarget = returnTarget.position - transform.position;
        float distance = toTarget.magnitude;
        float maximumStep = returnSpeed * Time.fixedDeltaTime;
        // Snaps when the target is within one step plus 0.015. With returnSpeed 36 and a 0.02
        // step, that means within 0.735.
        if (distance <= maximumStep + 0.015f)
        {
            transform.position = returnTarget.position;
            CompleteReturn();
            return;
        }

        // The distance is always above the step here, so the division is by a positive value.
        Vector3 direction = toTarget / distance;
        transform.position += direction * maximumStep;
        transform.rotation = Quaternion.LookRotation(direction);
    }

    private void CompleteReturn()
    {
        // The owner is cached so the callback still reaches it after the fields are cleared.
        MagneticGrapple completedOwner = owner;
        state = ProjectileState.Dormant;
        owner = null;
        ownerRoot = null;
        returnTarget = null;
        cableOrigin = null;

        if (completedOwner != null)
            completedOwner.OnHookProjectileReturned(this);
        Destroy(gameObject);
    }

    /// <summary>
    /// Unlike CompleteReturn, this sends the owner no callback.
    /// </summary>
    public void CancelFromOwner()
    {
        state = ProjectileState.Dormant;
        owner = null;
        ownerRoot = null;
        returnTarget = null;
        cableOrigin = null;
        Destroy(gameObject);
    }
}
