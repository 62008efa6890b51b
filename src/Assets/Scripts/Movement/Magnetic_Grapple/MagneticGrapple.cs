/*
 * Runs a projectile grapple through four states: idle, hook in flight, attached, and retracting.
 * Update refreshes the crosshair aim hit, reads mouse and keyboard input and redraws the cable;
 * FixedUpdate changes rope length, applies tether forces to the player's motor, and steps the
 * cable simulation. The spawned hook projectile drives the state changes by calling
 * TryAttachFromProjectile on contact, OnHookProjectileReturning when it starts back, and
 * OnHookProjectileReturned when it arrives. While attached, the rope acts as a one-sided
 * spring-damper that only pulls when the hook origin is farther from the anchor than the rope
 * length, with an optional outward push while reeling out.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Projectile tether. A visible hook head travels through the world, attaches on
/// contact, and then powers the first-person rope. LMB reels in and RMB reels out.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-40)]
public class MagneticGrapple : MonoBehaviour
{
    /// <summary>
    /// Idle has no projectile; InFlight and Retracting have a projectile that is not anchored; only
    /// Attached applies rope forces.
    /// </summary>
    private enum GrappleState
    {
        Idle,
        InFlight,
        Attached,
        Retracting
    }

    [Header("References")]
    [SerializeField] private SpaceflightMotor spaceflightMotor;
    [SerializeField] private FirstPersonLookController lookController;
    [SerializeField] private LineRenderer ropeRenderer;
    [SerializeField] private MagneticHookProjectile hookProjectilePrefab;
    [SerializeField] private Transform muzzle;
    [SerializeField] private Transform hookOrigin;

    /// <summary>
    /// Aim data is cleared and rebuilt by RefreshAimPreview every frame, so it always describes the
    /// current crosshair target.
    /// </summary>
    private bool hasAimHit;
    private bool canAttachToAim;
    private Vector3 aimPoint;
    private Vector3 aimNormal;
    private float aimDistance;

    [Header("Grapple Range")]
    [SerializeField, Min(0.1f)] private float maxRange = 15f;
    [SerializeField, Min(0.1f)] private float aimPreviewRange = 25f;

    [Header("Projectile Presentation")]
    [Tooltip("Moves the visible hook head in front of the muzzle so it does not hide inside the barrel."), SerializeField, Min(0f)] private float muzzleClearance = 0.33f;

    [Header("Projectile Inheritance")]
    [Tooltip("1 means the hook fully inherits the player's current world velocity."), SerializeField, Range(0f, 1f)] private float inheritedVelocityFactor = 1f;

    [Header("Aim Preview")]
    [SerializeField] private bool enableAimPreview = true;
    [SerializeField] private LayerMask grappleMask = 1 << 6;
    [SerializeField] private LayerMask ignoredLayers = 0;

    [Header("Rope Control")]
    [Tooltip("How quickly holding LMB shortens the tether."), SerializeField, Min(0f)] private float reelInSpeed = 4f;
    [SerializeField, Min(0f)] private float reelOutSpeed = 5f;
    [SerializeField, Min(0.1f)] private float minRopeLength = 2f;
    [SerializeField, Min(0.1f)] private float maxRopeLength = 25f;

    [Header("Powered Reel Out")]
    [Tooltip("Gentle linear push applied through the player's centre of mass while RMB is held."), SerializeField, Min(0f)] private float reelOutForce = 70f;
    [Tooltip("RMB outward assistance fades to zero at this radial speed."), SerializeField, Min(0.1f)] private float maximumReelOutSpeed = 2f;

    [Header("Rope Physics")]
    [SerializeField, Min(0f)] private float ropeStiffness = 45f;
    [SerializeField, Min(0f)] private float ropeDamping = 6f;
    [SerializeField, Min(0f)] private float maxTension = 900f;

    [Header("Cable Simulation")]
    [SerializeField, Range(8, 64)] private int cableParticleCount = 28;
    [SerializeField, Range(2, 16)] private int cableSolverIterations = 8;
    [SerializeField, Min(0.005f)] private float cableParticleRadius = 0.025f;
    [SerializeField, Range(0f, 0.2f)] private float cableDamping = 0.025f;
    [SerializeField] private LayerMask cableCollisionMask = ~0;

    /// <summary>
    /// Built in Awake from the cable settings and given this transform so cable particles ignore
    /// the player's own colliders.
    /// </summary>
    private MagneticCableSimulation cableSimulation;

    private GrappleState state = GrappleState.Idle;
    private MagneticHookProjectile activeProjectile;
    private SpaceflightRotationMotor rotationMotor;
    private Vector3 anchorPoint;
    private Vector3 anchorNormal;
    private float ropeLength;
    private Collider anchorCollider;
    private MagneticSurface anchorSurface;
    private bool reelInRequested;
    private bool reelOutRequested;
    /// <summary>
    /// Set only when the player recalls a hook that is still flying, so its return is not reported
    /// as a miss.
    /// </summary>
    private bool manualRetractionRequested;

    public bool HasAimHit => hasAimHit;
    public bool CanAttachToAim => canAttachToAim;
    public bool IsAimReachable => hasAimHit && canAttachToAim;
    public Vector3 AimPoint => aimPoint;
    public Vector3 AimNormal => aimNormal;
    public float AimDistance => aimDistance;
    public float MaxRange => maxRange;
    public Transform HookOrigin => hookOrigin;

    /// <summary>
    /// True when any active grapple surface within range has a visible,
    /// grapple-capable face, regardless of where the player is looking.
    /// </summary>
    public bool HasReachableGrappleTarget()
    {
        Vector3 origin = GetHookOriginPosition();
        // Layers in ignoredLayers are stripped from the grapple mask; with the default mask of
        // layer 6, adding layer 6 to ignoredLayers leaves 0 and nothing is found.
        int mask = grappleMask.value & ~ignoredLayers.value;
        if (mask == 0)
            return false;

        Collider[] overlaps = Physics.OverlapSphere(origin, maxRange, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < overlaps.Length; i++)
        {
            Collider candidate = overlaps[i];
            if (candidate == null || candidate.transform == transform || candidate.transform.IsChildOf(transform))
                continue;

            MagneticSurface surface = MagneticSurface.Find(candidate);
            if (surface == null || !surface.isActiveAndEnabled)
                continue;

            Vector3 closest = candidate.ClosestPoint(origin);
            Vector3 toSurface = closest - origin;
            float distance = toSurface.magnitude;
            if (distance < 0.05f || distance > maxRange)
                continue;

            // Line of sight is checked by raycasting toward the closest point; the candidate only
            // counts if it is the first thing hit, so a target behind a wall is rejected.
            if (!Physics.Raycast(origin, toSurface / distance, out RaycastHit hit, distance + 0.05f, mask, QueryTriggerInteraction.Ignore))
                continue;
            if (hit.collider != candidate)
                continue;

            if (surface.SupportsGrappleOnFace(hit.normal))
                return true;
        }

        return false;
    }

    public bool IsAttached => state == GrappleState.Attached;
    public bool IsProjectileInFlight => state == GrappleState.InFlight;
    public bool IsRetracting => state == GrappleState.Retracting;
    public Vector3 AnchorPoint => anchorPoint;
    public Vector3 AnchorNormal => anchorNormal;
    public float RopeLength => ropeLength;
    public Collider AnchorCollider => anchorCollider;
    public MagneticSurface AnchorSurface => anchorSurface;

    /// <summary>
    /// True when the current tether point can magnetise player boots.
    /// </summary>
    public bool AnchorSupportsBoots =>
        anchorSurface != null && anchorSurface.isActiveAndEnabled && anchorSurface.SupportsMagneticBootsOnFace(anchorNormal);

    private void Awake()
    {
        if (spaceflightMotor == null)
            spaceflightMotor = GetComponent<SpaceflightMotor>();
        if (lookController == null)
            lookController = GetComponent<FirstPersonLookController>();
        if (rotationMotor == null)
            rotationMotor = GetComponent<SpaceflightRotationMotor>();
        if (hookOrigin == null)
            hookOrigin = transform.Find("GrappleGun/RopeSocket") ?? transform.Find("GrappleOrigin");
        if (muzzle == null)
        {
            Transform grappleGun = transform.Find("GrappleGun");
            muzzle = (grappleGun != null ? grappleGun.Find("Muzzle") : null) ?? hookOrigin;
        }

        if (spaceflightMotor == null || lookController == null)
        {
            Debug.LogError("MagneticGrapple: SpaceflightMotor or FirstPersonLookController is missing.", this);
            enabled = false;
            return;
        }
        if (hookProjectilePrefab == null)
        {
            Debug.LogError("MagneticGrapple: assign a MagneticHookProjectile prefab.", this);
            enabled = false;
            return;
        }

        if (ropeRenderer != null)
        {
            ropeRenderer.useWorldSpace = true;
            ropeRenderer.positionCount = 2;
            ropeRenderer.enabled = false;
        }

        cableSimulation = new MagneticCableSimulation(
            ropeRenderer,
            transform,
            cableParticleCount,
            cableSolverIterations,
            cableParticleRadius,
            cableDamping,
            cableCollisionMask);

        // Guarantees a usable clamp range for ropeLength and that the aim ray always reaches at
        // least as far as the grapple range.
        maxRopeLength = Mathf.Max(minRopeLength, maxRopeLength);
        aimPreviewRange = Mathf.Max(maxRange, aimPreviewRange);
    }

    private void Update()
    {
        RefreshAimPreview();
        ReadInput();
        UpdateRopeVisual();
    }

    /// <summary>
    /// Rope length and forces are applied at the fixed physics step so the spring behaves the same
    /// at any frame rate; the cable is simulated whenever a hook exists, whether flying, attached
    /// or returning.
    /// </summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (IsAttached)
        {
            UpdateRopeLength(dt);
            ApplyRopeForces();
        }

        if (state != GrappleState.Idle)
            SimulateCable(dt);
    }

    private void ReadInput()
    {
        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;

        if (keyboard != null && keyboard.gKey.wasPressedThisFrame)
        {
            if (IsAttached || IsProjectileInFlight)
            {
                // A recall is only marked as deliberate while the hook is still in flight;
                // recalling from Attached leaves the flag false, but the return is not a miss
                // anyway because the state is no longer InFlight.
                manualRetractionRequested = state == GrappleState.InFlight;
                BeginRetraction();
            }
        }

        // Firing is only possible from Idle, so a second click while a hook exists does nothing.
        if (state == GrappleState.Idle && mouse != null && mouse.leftButton.wasPressedThisFrame)
            FireProjectile();

        // Reeling needs exactly one button held; holding both cancels both. On the click that
        // fires, the state is InFlight, so no reeling is requested yet.
        reelInRequested = IsAttached && mouse != null && mouse.leftButton.isPressed && !mouse.rightButton.isPressed;
        reelOutRequested = IsAttached && mouse != null && mouse.rightButton.isPressed && !mouse.leftButton.isPressed;
    }

    private void FireProjectile()
    {
        if (hookProjectilePrefab == null || activeProjectile != null)
            return;

        Transform view = lookController.ViewTransform;
        if (view == null)
            return;

        // The hook leaves the visible muzzle but travels toward the
        // centre-screen aim point, so it lands where the crosshair shows.
        Transform launchOrigin = muzzle != null ? muzzle : hookOrigin;
        Vector3 launchForward = launchOrigin != null ? launchOrigin.forward : view.forward;
        // The hook starts a short distance ahead of the muzzle along its forward axis; with the
        // default 0.33 it appears a third of a unit in front.
        Vector3 origin = GetMuzzlePosition() + launchForward * muzzleClearance;
        Vector3 direction = view.forward;
        if (hasAimHit)
        {
            Vector3 toAim = aimPoint - origin;
            if (toAim.sqrMagnitude > 0.0001f)
                direction = toAim.normalized;
        }
        if (direction.sqrMagnitude < 0.0001f)
            direction = transform.forward;

        activeProjectile = Instantiate(hookProjectilePrefab, origin, Quaternion.LookRotation(direction));
        state = GrappleState.InFlight;
        // With a rotation motor the inherited velocity includes spin at the launch point; a factor
        // of 0.5 gives the hook half of that velocity.
        Vector3 inheritedVelocity = rotationMotor != null
            ? rotationMotor.GetVelocityAtPoint(spaceflightMotor.Velocity, origin) * inheritedVelocityFactor
            : spaceflightMotor.Velocity * inheritedVelocityFactor;
        activeProjectile.Launch(
            this,
            transform,
            GetReturnTarget(),
            direction,
            inheritedVelocity,
            maxRange,
            ignoredLayers.value);
    }

    /// <summary>Called by the projectile only after it has physically struck a valid surface.</summary>
    public bool TryAttachFromProjectile(MagneticHookProjectile projectile, RaycastHit hit)
    {
        if (state != GrappleState.InFlight ||
            projectile == null ||
            projectile != activeProjectile ||
            hit.collider == null)
            return false;

        MagneticSurface surface = MagneticSurface.Find(hit.collider);
        if (surface == null || !surface.isActiveAndEnabled || !surface.SupportsGrappleOnFace(hit.normal))
            return false;

        // The hit is accepted if either the struck collider or the object holding the surface
        // component is on a grapple layer.
        bool colliderIsGrappleVolume = (grappleMask.value & (1 << hit.collider.gameObject.layer)) != 0;
        bool surfaceLayerMatchesMask = (grappleMask.value & (1 << surface.gameObject.layer)) != 0;
        if (!colliderIsGrappleVolume && !surfaceLayerMatchesMask)
            return false;

        Vector3 grappleOrigin = GetHookOriginPosition();
        float attachedDistance = Vector3.Distance(grappleOrigin, hit.point);
        // Range is measured from the hook origin, the same point the rope forces use, not from the
        // camera.
        if (attachedDistance > maxRange)
            return false;

        anchorPoint = hit.point;
        anchorNormal = hit.normal.normalized;
        anchorCollider = hit.collider;
        anchorSurface = surface;
        // The starting rope length is the actual gap clamped to the limits; an anchor 1.2 away
        // with a minimum of 2 gives a 2-unit rope with slack.
        ropeLength = Mathf.Clamp(attachedDistance, minRopeLength, maxRopeLength);
        state = GrappleState.Attached;
        // Tells the projectile to stay at the hit point; only then is true returned to it.
        projectile.AnchorAt(hit.point, hit.normal);
        return true;
    }

    /// <summary>
    /// The identity check ignores callbacks from any projectile other than the current one. Anchor
    /// data and reel requests are cleared here, so forces stop while the hook is still travelling
    /// back.
    /// </summary>
    public void OnHookProjectileReturning(MagneticHookProjectile projectile)
    {
        if (projectile == null || projectile != activeProjectile)
            return;

        // An outbound hook that returns without anchoring counts as a miss,
        // unless the player recalled it.
        bool isUnsolicitedMiss = state == GrappleState.InFlight && !manualRetractionRequested;
        manualRetractionRequested = false;
        state = GrappleState.Retracting;
        if (isUnsolicitedMiss)
            OrbitalShiftCorporateFeedback.NotifyGrappleMiss();
        anchorCollider = null;
        anchorSurface = null;
        anchorPoint = Vector3.zero;
        anchorNormal = Vector3.zero;
        reelInRequested = false;
        reelOutRequested = false;
    }

    public void OnHookProjectileReturned(MagneticHookProjectile projectile)
    {
        if (projectile == null || projectile != activeProjectile)
            return;

        // Clearing the active projectile is what allows the next shot, since FireProjectile
        // refuses while one exists.
        activeProjectile = null;
        state = GrappleState.Idle;
        manualRetractionRequested = false;
        anchorCollider = null;
        anchorSurface = null;
        anchorPoint = Vector3.zero;
        anchorNormal = Vector3.zero;
        reelInRequested = false;
        reelOutRequested = false;

        if (ropeRenderer != null)
            ropeRenderer.enabled = false;
    }

    /// <summary>
    /// With a projectile the state change is left to its return callbacks; without one the grapple
    /// goes straight to Idle.
    /// </summary>
    private void BeginRetraction()
    {
        reelInRequested = false;
        reelOutRequested = false;

        if (activeProjectile != null)
        {
            activeProjectile.BeginReturn();
            return;
        }

        state = GrappleState.Idle;
        if (ropeRenderer != null)
            ropeRenderer.enabled = false;
    }

    private void RefreshAimPreview()
    {
        hasAimHit = false;
        canAttachToAim = false;
        if (!enableAimPreview)
            return;

        if (!TryFindAimHit(out RaycastHit hit, out MagneticSurface surface))
            return;

        hasAimHit = true;
        aimPoint = hit.point;
        aimNormal = hit.normal.normalized;
        aimDistance = Vector3.Distance(GetHookOriginPosition(), hit.point);

        bool supported = surface != null && surface.isActiveAndEnabled && surface.SupportsGrappleOnFace(hit.normal);
        // The crosshair can report a hit beyond maxRange or on an unsupported face; only both
        // checks passing makes the aim attachable.
        canAttachToAim = supported && aimDistance <= maxRange;
    }

    private bool TryFindAimHit(out RaycastHit hit, out MagneticSurface surface)
    {
        hit = default;
        surface = null;

        Transform view = lookController != null ? lookController.ViewTransform : null;
        if (view == null)
            return false;

        int mask = grappleMask.value & ~ignoredLayers.value;
        if (mask == 0)
            return false;

        float originCorrection = Vector3.Distance(view.position, GetHookOriginPosition());
        // The ray starts at the camera, so it is extended by the camera-to-origin gap; a 0.4 gap
        // with maxRange 15 needs 15.45, and the default preview range of 25 covers that.
        float raycastDistance = Mathf.Max(aimPreviewRange, maxRange + originCorrection + 0.05f);

        if (!Physics.Raycast(view.position, view.forward, out hit, raycastDistance, mask, QueryTriggerInteraction.Ignore))
            return false;
        // Hits on the player or its children are treated as no hit rather than passed through.
        if (hit.transform == transform || hit.transform.IsChildOf(transform))
            return false;

        surface = MagneticSurface.Find(hit.collider);
        return true;
    }

    private void UpdateRopeLength(float dt)
    {
        if (reelInRequested)
            ropeLength -= reelInSpeed * dt;
        else if (reelOutRequested)
            ropeLength += reelOutSpeed * dt;

        // At a fixed step of 0.02 and a reel-in speed of 4 the rope shortens by 0.08 per step,
        // never below the minimum.
        ropeLength = Mathf.Clamp(ropeLength, minRopeLength, maxRopeLength);
    }

    private void ApplyRopeForces()
    {
        // The visible rope leaves the hook origin, so the physical tether
        // uses exactly the same endpoints.
        Vector3 origin = GetHookOriginPosition();
        Vector3 toAnchor = anchorPoint - origin;
        float distance = toAnchor.magnitude;
        if (distance < 0.001f)
            return;

        Vector3 direction = toAnchor / distance;
        Vector3 pointVelocity = rotationMotor != null
            ? rotationMotor.GetVelocityAtPoint(spaceflightMotor.Velocity, origin)
            : spaceflightMotor.Velocity;

        // Linear tether constraint: only pulls when the rope is stretched.
        float overstretch = distance - ropeLength;
        if (overstretch > 0f)
        {
            float radialVelocity = Vector3.Dot(pointVelocity, direction);
            float magnitude = ropeStiffness * overstretch - ropeDamping * radialVelocity;
            magnitude = Mathf.Clamp(magnitude, 0f, maxTension);
            Vector3 tensionForce = direction * magnitude;
            spaceflightMotor.AddForce(tensionForce);

            if (rotationMotor != null)
            {
                // The pull acts at the hook origin rather than the body's position, so it also
                // turns the player by the cross product of that offset with the force.
                Vector3 leverArm = origin - transform.position;
                rotationMotor.AddTorque(Vector3.Cross(leverArm, tensionForce));
            }
        }

        if (reelOutRequested && reelOutForce > 0f)
        {
            float outwardSpeed = Vector3.Dot(spaceflightMotor.Velocity, -direction);
            // The push fades as outward speed rises: with the defaults it is 70 at rest, 35 at
            // speed 1 and 0 from speed 2; moving inward gives the full push.
            float assist = Mathf.Clamp01((maximumReelOutSpeed - outwardSpeed) / Mathf.Max(maximumReelOutSpeed, 0.01f));
            if (assist > 0f)
            {
                Vector3 outwardForce = -direction * (reelOutForce * assist);
                spaceflightMotor.AddForce(outwardForce);
            }
        }
    }

    private Vector3 GetMuzzlePosition()
    {
        if (muzzle != null)
            return muzzle.position;
        return GetHookOriginPosition();
    }

    private Transform GetReturnTarget()
    {
        if (muzzle != null)
            return muzzle;
        return hookOrigin;
    }

    private Vector3 GetHookOriginPosition()
    {
        if (hookOrigin != null)
            return hookOrigin.position;
        // Without a hook origin, the camera position serves as the rope start for aiming, range
        // checks and forces.
        return lookController.ViewTransform.position;
    }

    private void SimulateCable(float deltaTime)
    {
        if (cableSimulation == null || state == GrappleState.Idle || activeProjectile == null)
        {
            cableSimulation?.Hide();
            return;
        }

        Vector3 origin = GetHookOriginPosition();
        Vector3 tip = activeProjectile.transform.position;
        // While attached, the drawn rope is at least the tether length, so slack rope sags; in
        // flight or retracting it matches the straight gap to the hook.
        float restLength = IsAttached
            ? Mathf.Max(ropeLength, Vector3.Distance(origin, tip))
            : Vector3.Distance(origin, tip);

        cableSimulation.Simulate(origin, tip, restLength, deltaTime);
    }

    /// <summary>
    /// Each frame only redraws the positions from the last fixed step; hiding here also makes the
    /// next simulation start again from a straight line.
    /// </summary>
    private void UpdateRopeVisual()
    {
        if (cableSimulation == null)
            return;

        if (state == GrappleState.Idle || activeProjectile == null)
        {
            cableSimulation.Hide();
            return;
        }

        cableSimulation.Render();
    }

    public void Release()
    {
        BeginRetraction();
    }

    /// <summary>
    /// The projectile is cancelled rather than returned, because no callbacks can be handled while
    /// the component is disabled.
    /// </summary>
    private void OnDisable()
    {
        if (activeProjectile != null)
        {
            activeProjectile.CancelFromOwner();
            activeProjectile = null;
        }

        state = GrappleState.Idle;
        if (ropeRenderer != null)
            ropeRenderer.enabled = false;
    }
}
