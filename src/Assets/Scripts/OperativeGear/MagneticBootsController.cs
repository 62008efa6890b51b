/*
 * Runs a state machine on the player root that turns magnetic-grapple contact into boot walking.
 * While the grapple holds an anchor on a boot-capable surface, it turns the body toward the
 * anchor, steers it into a clearance-checked pose above the surface and snaps it there. Once
 * docked, FixedUpdate moves the body along the surface plane by writing tangential velocity from
 * the camera-relative WASD input that Update reads. It also probes for steps and corners and plays
 * a scripted arc onto a new surface when a clear path exists. Teleports and arc paths are first
 * tested with overlap queries built from capsule geometry cached in Awake. Space releases the body
 * with an impulse, and every path back to Free turns collision rotation back on and re-enables the
 * attitude controller if it started enabled.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Order -50 runs this component's Update and FixedUpdate before components left at the default
/// order 0, so the velocities it writes each physics step are set before those components run in
/// that step.
/// </summary>
[DefaultExecutionOrder(-50)]
[DisallowMultipleComponent]
public class MagneticBootsController : MonoBehaviour
{
    /// <summary>
    /// The usual path is GrappleAlignment, then Docking, then Docked, with Docked and
    /// SurfaceTransition alternating while walking. Cancels, release and loss of contact return to
    /// Free, and Free is the only state that reacts to a new grapple attachment.
    /// </summary>
    private enum MovementState
    {
        Free,
        GrappleAlignment,
        Docking,
        Docked,
        SurfaceTransition
    }

    [Header("References")]
    [SerializeField] private MagneticGrapple magneticGrapple;
    [SerializeField] private SpaceflightMotor spaceflightMotor;
    [SerializeField] private SpaceflightRotationMotor rotationMotor;
    [SerializeField] private SpaceflightAttitudeController attitudeController;
    [SerializeField] private FirstPersonLookController lookController;
    [SerializeField] private SpaceflightCollisionSolver collisionSolver;
    [SerializeField] private SurfaceEdgeGuard surfaceEdgeGuard;
    [SerializeField] private CapsuleCollider collisionCapsule;

    [Header("Magnetic Surface Filtering")]
    [SerializeField] private LayerMask magneticSurfaceMask = 1 << 6;

    [Header("Docking")]
    [SerializeField, Min(0.1f)] private float dockingStartDistance = 2.5f;
    /// <summary>
    /// The capsule centre is placed half the capsule height plus this value off the surface plane,
    /// which leaves exactly this gap between the capsule end and the plane.
    /// </summary>
    [SerializeField, Min(0f)] private float surfaceClearance = 0.08f;
    /// <summary>
    /// IsReadyToDock requires this limit, the two speed limits below (m/s and rad/s) and
    /// alignmentAngleTolerance (degrees) to hold together before the body is snapped onto the
    /// surface.
    /// </summary>
    [SerializeField, Min(0.01f)] private float positionTolerance = 0.08f;
    [SerializeField, Min(0.01f)] private float maxLandingSpeed = 0.2f;
    [SerializeField, Min(0.01f)] private float maxLandingAngularSpeed = 0.15f;

    [Header("Docking Control")]
    [SerializeField, Min(0.1f)] private float positionResponsiveness = 2.5f;
    [SerializeField, Min(0.1f)] private float maxDockingAcceleration = 8f;
    [SerializeField, Min(0.1f)] private float alignmentResponsiveness = 2.5f;
    [SerializeField, Min(0.1f)] private float maxAlignmentAngularAcceleration = 6f;
    [SerializeField, Min(0.1f)] private float alignmentAngleTolerance = 2f;

    [Header("Grapple Alignment")]
    [SerializeField, Min(0f)] private float grappleVelocityDamping = 0.5f;
    [SerializeField, Min(0.1f)] private float grappleAlignmentResponsiveness = 1.5f;
    [SerializeField, Min(0.1f)] private float maxGrappleAngularAcceleration = 4f;

    [Header("Safe Landing Position")]
    [SerializeField, Min(0f)] private float maxTargetOffset = 1f;
    [SerializeField, Min(0.01f)] private float targetOffsetStep = 0.1f;

    [Header("Surface Walking")]
    [SerializeField, Min(0.1f)] private float walkSpeed = 2.2f;
    [SerializeField, Min(0.1f)] private float walkAcceleration = 8f;
    /// <summary>
    /// The support sphere starts surfaceProbeStartOffset above the capsule bottom and sweeps
    /// surfaceProbeDistance along the negative normal. With the defaults, its centre travels from
    /// 0.22 m above the feet to 0.18 m below them.
    /// </summary>
    [SerializeField, Min(0.01f)] private float surfaceProbeRadius = 0.08f;
    [SerializeField, Min(0.01f)] private float surfaceProbeStartOffset = 0.22f;
    [SerializeField, Min(0.01f)] private float surfaceProbeDistance = 0.4f;
    /// <summary>
    /// Seconds without support before the body is frozen in place. The freeze only applies when no
    /// SurfaceEdgeGuard is assigned.
    /// </summary>
    [SerializeField, Min(0f)] private float contactLostGraceTime = 0.18f;

    [Header("Step Traversal")]
    [SerializeField, Min(0.05f)] private float maxStepUpHeight = 0.65f;
    [SerializeField, Min(0.05f)] private float maxStepDownHeight = 1.25f;
    [SerializeField, Min(0.01f)] private float minimumStepHeight = 0.12f;
    [SerializeField, Min(0f)] private float stepForwardOffset = 0.18f;
    /// <summary>
    /// Step hits whose normal differs from the current normal by more than this many degrees are
    /// rejected, which leaves steeper faces to the corner probe.
    /// </summary>
    [SerializeField, Range(1f, 60f)] private float stepSurfaceNormalTolerance = 35f;

    [Header("Corner Transition")]
    [SerializeField] private bool allowAdjacentSurfaceTransition = true;
    [SerializeField, Min(0.01f)] private float transitionProbeRadius = 0.16f;
    [SerializeField, Min(0.01f)] private float transitionProbeDistance = 1.2f;
    [SerializeField, Range(1f, 180f)] private float maxSurfaceTransitionAngle = 180f;
    /// <summary>
    /// Corner hits must differ from the current normal by at least this angle and by at most
    /// maxSurfaceTransitionAngle. Smaller angles are left to ordinary walking.
    /// </summary>
    [SerializeField, Range(1f, 90f)] private float minimumCornerTransitionAngle = 25f;
    /// <summary>
    /// Lower bound on the transition time. The actual time is distance divided by walkSpeed,
    /// clamped between this value and 1.1 s.
    /// </summary>
    [SerializeField, Min(0.05f)] private float surfaceTransitionDuration = 0.30f;
    /// <summary>
    /// Minimum arc bulge. The height actually tried is at least 1.25 capsule radii and grows up to
    /// 2.5 times on retries.
    /// </summary>
    [SerializeField, Min(0f)] private float surfaceTransitionArcHeight = 0.45f;
    /// <summary>
    /// Number of segments the transition path is divided into for clearance checks. Only the
    /// interior points are tested, not the start or end pose.
    /// </summary>
    [SerializeField, Range(4, 20)] private int transitionPathSamples = 10;

    [Header("Release Momentum")]
    [SerializeField, Min(0f)] private float releaseSeparationImpulseNs = 18f;
    [SerializeField, Min(0f)] private float standstillLookImpulseNs = 60f;
    [SerializeField, Min(0.01f)] private float minimumReleaseTangentSpeed = 0.35f;

    private MovementState state = MovementState.Free;
    /// <summary>
    /// Last support contact point, passed to the edge guard as the surface reference.
    /// </summary>
    private Vector3 surfacePoint;
    /// <summary>
    /// Current surface up used for walking, probing and look mode. CalculateTargetRotation also
    /// reads the previous value as a forward fallback.
    /// </summary>
    private Vector3 surfaceNormal;
    private MagneticSurface currentSurface;
    private Collider currentSurfaceCollider;
    /// <summary>
    /// Shared by two states: the PD target while Docking and the end pose while in
    /// SurfaceTransition.
    /// </summary>
    private Vector3 targetPosition;
    private Quaternion targetRotation;
    /// <summary>
    /// Start pose captured when a transition begins; each step interpolates from it toward
    /// targetPosition and targetRotation.
    /// </summary>
    private Vector3 transitionStartPosition;
    private Quaternion transitionStartRotation;
    private Vector3 transitionTargetNormal;
    private MagneticSurface transitionTargetSurface;
    private Collider transitionTargetCollider;
    private float transitionElapsed;
    private float transitionDurationCurrent = 0.30f;
    private float transitionArcHeightCurrent = 0f;
    /// <summary>
    /// Direction in which the transition path bulges out; it is chosen by
    /// TryBuildClearTransitionArc.
    /// </summary>
    private Vector3 transitionArcAxis = Vector3.up;

    /// <summary>
    /// Capsule centre, axis and size stored in root-local space, so any hypothetical root pose can
    /// be tested without moving the body.
    /// </summary>
    private Vector3 capsuleCenterOffsetLocal;
    private Vector3 capsuleAxisLocal;
    private float capsuleWorldHeight;
    private float capsuleWorldRadius;
    private Vector2 surfaceMoveInput;
    /// <summary>
    /// Seconds since the support probe last found a boot surface; it only grows while the probe
    /// misses.
    /// </summary>
    private float contactLostTimer;
    /// <summary>
    /// Limits the unsupported-walk notification to once per loss episode; it resets when support
    /// returns or contact is lost.
    /// </summary>
    private bool supportLossWarningShown;
    /// <summary>
    /// Records whether the attitude controller was enabled in Awake. RestoreAttitudeController
    /// re-enables it only if this is true.
    /// </summary>
    private bool restoreAttitudeController;

    public bool IsDocking => state == MovementState.Docking;
    public bool IsDocked => state == MovementState.Docked;
    /// <summary>
    /// Reports the same Docked state as IsDocked.
    /// </summary>
    public bool IsSurfaceWalking => state == MovementState.Docked;
    public bool IsTransitioningSurface => state == MovementState.SurfaceTransition;
    public Vector3 SurfaceNormal => surfaceNormal;

    /// <summary>
    /// Fills unset references from this GameObject (the capsule may also come from a child) and
    /// caches the capsule geometry. Without the required references, the component switches itself
    /// off.
    /// </summary>
    private void Awake()
    {
        if (magneticGrapple == null)
            magneticGrapple = GetComponent<MagneticGrapple>();

        if (spaceflightMotor == null)
            spaceflightMotor = GetComponent<SpaceflightMotor>();

        if (rotationMotor == null)
            rotationMotor = GetComponent<SpaceflightRotationMotor>();

        if (attitudeController == null)
            attitudeController = GetComponent<SpaceflightAttitudeController>();

        if (lookController == null)
            lookController = GetComponent<FirstPersonLookController>();

        if (collisionSolver == null)
            collisionSolver = GetComponent<SpaceflightCollisionSolver>();

        if (surfaceEdgeGuard == null)
            surfaceEdgeGuard = GetComponent<SurfaceEdgeGuard>();

        if (collisionCapsule == null)
            collisionCapsule = GetComponentInChildren<CapsuleCollider>();

        // Must be read before any state change switches the controller off; a later read would
        // record false and the controller would never be restored.
        restoreAttitudeController = attitudeController != null && attitudeController.enabled;

        // The attitude controller and edge guard are optional; every other reference is required.
        // When one is missing, the capsule geometry is never cached and the component stays
        // disabled.
        if (magneticGrapple == null ||
            spaceflightMotor == null ||
            rotationMotor == null ||
            collisionSolver == null ||
            collisionCapsule == null ||
            lookController == null)
        {
            Debug.LogError(
                "MagneticBootsController: missing required references. Check MagneticGrapple, SpaceflightMotor, SpaceflightRotationMotor, SpaceflightCollisionSolver, FirstPersonLookController and CollisionCapsule.",
                this);

            enabled = false;
            return;
        }

        CacheCapsuleGeometry();
    }

    /// <summary>
    /// Returns look, collision rotation and the attitude controller to free-flight settings. It
    /// checks for null because references may be unset.
    /// </summary>
    private void OnDisable()
    {
        if (lookController != null)
            lookController.SetSurfaceLookMode(false, Vector3.up);

        if (collisionSolver != null)
            collisionSolver.SetRotationalResponseEnabled(true);

        RestoreAttitudeController();
    }

    private void Update()
    {
        // Input is only gathered while docked. Clearing it in every other state keeps stale keys
        // from carrying into the next dock.
        if (state != MovementState.Docked)
        {
            surfaceMoveInput = Vector2.zero;
            return;
        }

        Keyboard keyboard = Keyboard.current;

        // With no keyboard device, the previous surfaceMoveInput is kept unchanged for this frame.
        if (keyboard == null)
            return;

        float horizontal = 0f;
        float vertical = 0f;

        if (keyboard.aKey.isPressed)
            horizontal -= 1f;

        if (keyboard.dKey.isPressed)
            horizontal += 1f;

        if (keyboard.sKey.isPressed)
            vertical -= 1f;

        if (keyboard.wKey.isPressed)
            vertical += 1f;

        // Clamping keeps a diagonal such as (1, 1) at length 1 instead of 1.41.
        surfaceMoveInput = Vector2.ClampMagnitude(
            new Vector2(horizontal, vertical),
            1f);

        // The press is read here in Update because wasPressedThisFrame holds for only one rendered
        // frame, which could fall between physics steps.
        if (keyboard.spaceKey.wasPressedThisFrame)
            ReleaseBoots();
    }

    private void FixedUpdate()
    {
        // There is no else here: a body that enters GrappleAlignment in this step falls into the
        // next block and gets alignment control and a docking attempt in the same step.
        if (state == MovementState.Free &&
            magneticGrapple.IsAttached &&
            magneticGrapple.AnchorSupportsBoots)
        {
            BeginGrappleAlignment();
        }

        if (state == MovementState.GrappleAlignment)
        {
            // Losing the grapple, or an anchor that no longer supports boots, drops back to Free
            // while keeping the current velocity.
            if (!magneticGrapple.IsAttached ||
                !magneticGrapple.AnchorSupportsBoots)
            {
                CancelGrappleAlignment();
                return;
            }

            ApplyGrappleAlignmentControl();
            TryBeginDocking();
            return;
        }

        if (state == MovementState.Docking)
        {
            if (!magneticGrapple.IsAttached ||
                !magneticGrapple.AnchorSupportsBoots)
            {
                CancelDocking();
                return;
            }

            ApplyPositionControl();
            ApplyRotationControl();

            // Readiness is tested after this step's force and torque are queued, and it must hold
            // for position, speed, angle and spin together.
            if (IsReadyToDock())
                CompleteDocking();

            return;
        }

        if (state == MovementState.SurfaceTransition)
        {
            SimulateSurfaceTransition();
            return;
        }

        if (state == MovementState.Docked)
        {
            SimulateSurfaceWalking();
        }
    }

    /// <summary>
    /// Records the anchor surface and keeps collision rotation on. It also switches the attitude
    /// controller off while this component applies its own alignment torque.
    /// </summary>
    private void BeginGrappleAlignment()
    {
        currentSurface = magneticGrapple.AnchorSurface;
        currentSurfaceCollider = magneticGrapple.AnchorCollider;
        state = MovementState.GrappleAlignment;
        contactLostTimer = 0f;

        collisionSolver.SetRotationalResponseEnabled(true);

        if (attitudeController != null)
            attitudeController.enabled = false;
    }

    private void ApplyGrappleAlignmentControl()
    {
        // The facing comes from the direction to the anchor point rather than the surface normal,
        // so the body's forward axis is turned toward the anchor.
        Vector3 toSurface = magneticGrapple.AnchorPoint - transform.position;

        // Within about 3 cm of the anchor (a squared distance of 0.001) the direction is
        // undefined, so neither torque nor damping is applied this step.
        if (toSurface.sqrMagnitude < 0.001f)
            return;

        Vector3 normal = toSurface.normalized;

        // Current up is kept as far as possible by projecting it off the facing axis. World up and
        // then world forward are fallbacks for when the projection vanishes, such as when body up
        // already points at the anchor.
        Vector3 preferredForward =
            Vector3.ProjectOnPlane(transform.up, normal);

        if (preferredForward.sqrMagnitude < 0.001f)
            preferredForward =
                Vector3.ProjectOnPlane(Vector3.up, normal);

        if (preferredForward.sqrMagnitude < 0.001f)
            preferredForward =
                Vector3.ProjectOnPlane(Vector3.forward, normal);

        Quaternion desiredRotation = Quaternion.LookRotation(
            normal,
            preferredForward.normalized);

        Vector3 rotationError = CalculateRotationError(
            desiredRotation,
            transform.rotation);

        float response = grappleAlignmentResponsiveness;

        // With the default r of 1.5, the gains are 2.25 on error and 3 on angular velocity. A 1
        // rad error at rest gives 2.25 rad/s², under the cap of 4.
        Vector3 desiredAngularAcceleration =
            rotationError * response * response -
            rotationMotor.AngularVelocity * (2f * response);

        desiredAngularAcceleration = Vector3.ClampMagnitude(
            desiredAngularAcceleration,
            maxGrappleAngularAcceleration);

        Vector3 torque =
            rotationMotor.CalculateTorqueForAngularAcceleration(
                desiredAngularAcceleration);

        rotationMotor.AddTorque(torque);

        Vector3 stabilizingForce =
            -spaceflightMotor.Velocity *
            spaceflightMotor.MassKg *
            grappleVelocityDamping;

        spaceflightMotor.AddForce(stabilizingForce);
    }

    /// <summary>
    /// Computes the docked pose from the anchor each step and changes nothing until a clear pose
    /// exists within dockingStartDistance. It then stores the surface and target pose and enters
    /// Docking.
    /// </summary>
    private void TryBeginDocking()
    {
        if (!magneticGrapple.IsAttached ||
            !magneticGrapple.AnchorSupportsBoots)
            return;

        Vector3 point = magneticGrapple.AnchorPoint;
        Vector3 normal = magneticGrapple.AnchorNormal.normalized;

        // Normalizing a zero vector leaves it zero, so this rejects an anchor with no usable
        // normal.
        if (normal.sqrMagnitude < 0.5f)
            return;

        Quaternion dockedRotation = CalculateTargetRotation(normal);

        // If no clear pose is found within maxTargetOffset, the body stays in alignment and the
        // search runs again next step.
        if (!TryFindSafeTargetPosition(
                point,
                normal,
                dockedRotation,
                out Vector3 dockedPosition))
            return;

        float distance = Vector3.Distance(
            transform.position,
            dockedPosition);

        if (distance > dockingStartDistance)
            return;

        surfacePoint = point;
        surfaceNormal = normal;
        currentSurface = magneticGrapple.AnchorSurface;
        currentSurfaceCollider = magneticGrapple.AnchorCollider;
        targetRotation = dockedRotation;
        targetPosition = dockedPosition;

        state = MovementState.Docking;

        if (attitudeController != null)
            attitudeController.enabled = false;
    }

    /// <summary>
    /// Places the capsule centre half its height plus surfaceClearance above the point, then
    /// subtracts the rotated centre offset to get the root. For example, height 1.8 and clearance
    /// 0.08 put the centre 0.98 m out; with a local offset of (0, 0.9, 0), an upright rotation and
    /// a point at the origin, the root lands at (0, 0.08, 0).
    /// </summary>
    private Vector3 CalculateTargetPosition(
        Vector3 point,
        Vector3 normal,
        Quaternion rotation)
    {
        float distanceFromSurface =
            capsuleWorldHeight * 0.5f +
            surfaceClearance;

        Vector3 desiredCapsuleCenter =
            point + normal * distanceFromSurface;

        Vector3 capsuleCenterWorldOffset =
            rotation * capsuleCenterOffsetLocal;

        return desiredCapsuleCenter - capsuleCenterWorldOffset;
    }

    /// <summary>
    /// Builds a rotation whose up is the surface normal. Forward is the first usable candidate
    /// among view forward, the previous surface normal, body forward and a world axis, each
    /// projected into the surface plane.
    /// </summary>
    private Quaternion CalculateTargetRotation(Vector3 normal)
    {
        Vector3 desiredForward = Vector3.zero;

        if (lookController != null &&
            lookController.ViewTransform != null)
        {
            desiredForward = Vector3.ProjectOnPlane(
                lookController.ViewTransform.forward,
                normal);
        }

        // A squared length of 0.01 means a projection shorter than 0.1. At a floor-to-wall corner,
        // the old floor up projected onto the wall becomes "up the wall".
        if (desiredForward.sqrMagnitude < 0.01f)
        {
            desiredForward = Vector3.ProjectOnPlane(
                surfaceNormal,
                normal);
        }

        if (desiredForward.sqrMagnitude < 0.01f)
        {
            desiredForward = Vector3.ProjectOnPlane(
                transform.forward,
                normal);
        }

        if (desiredForward.sqrMagnitude < 0.01f)
        {
            // World up is used unless the normal lies within about 26 degrees of vertical (an
            // absolute dot product of 0.9 or more), in which case world forward is used.
            Vector3 fallback =
                Mathf.Abs(Vector3.Dot(normal, Vector3.up)) < 0.9f
                    ? Vector3.up
                    : Vector3.forward;

            desiredForward =
                Vector3.ProjectOnPlane(fallback, normal);
        }

        return Quaternion.LookRotation(
            desiredForward.normalized,
            normal);
    }

    /// <summary>
    /// PD steering of the root toward targetPosition. With the default r of 2.5, a 0.5 m error at
    /// rest asks for 3.125 m/s²; a 2 m error asks for 12.5 and is clamped to 8. Multiplying by mass
    /// turns the acceleration into force.
    /// </summary>
    private void ApplyPositionControl()
    {
        Vector3 error = targetPosition - transform.position;

        float response = positionResponsiveness;

        Vector3 desiredAcceleration =
            error * response * response -
            spaceflightMotor.Velocity * (2f * response);

        desiredAcceleration = Vector3.ClampMagnitude(
            desiredAcceleration,
            maxDockingAcceleration);

        Vector3 force =
            desiredAcceleration *
            spaceflightMotor.MassKg;

        spaceflightMotor.AddForce(force);
    }

    /// <summary>
    /// Same critically damped loop as the alignment torque, with the docking responsiveness and cap
    /// applied to the angle to targetRotation.
    /// </summary>
    private void ApplyRotationControl()
    {
        Vector3 rotationError =
            CalculateRotationError(
                targetRotation,
                transform.rotation);

        float response = alignmentResponsiveness;

        Vector3 desiredAngularAcceleration =
            rotationError * response * response -
            rotationMotor.AngularVelocity * (2f * response);

        desiredAngularAcceleration = Vector3.ClampMagnitude(
            desiredAngularAcceleration,
            maxAlignmentAngularAcceleration);

        Vector3 torque =
            rotationMotor.CalculateTorqueForAngularAcceleration(
                desiredAngularAcceleration);

        rotationMotor.AddTorque(torque);
    }

    /// <summary>
    /// The angle tolerance is converted to radians before comparing (2 degrees is about 0.035 rad).
    /// A body passing through the target too fast does not snap.
    /// </summary>
    private bool IsReadyToDock()
    {
        float positionError =
            Vector3.Distance(
                transform.position,
                targetPosition);

        float angularError =
            CalculateRotationError(
                targetRotation,
                transform.rotation).magnitude;

        return positionError <= positionTolerance &&
               spaceflightMotor.Velocity.magnitude <= maxLandingSpeed &&
               angularError <= alignmentAngleTolerance * Mathf.Deg2Rad &&
               rotationMotor.AngularVelocity.magnitude <=
                   maxLandingAngularSpeed;
    }

    /// <summary>
    /// Snaps to the target pose, zeroes linear and angular motion, and enters Docked with collision
    /// rotation off and surface look on. The grapple is released as the last step, after the boots
    /// already hold the body.
    /// </summary>
    private void CompleteDocking()
    {
        if (!IsCapsulePoseClear(targetPosition, targetRotation))
        {
            // A moving grapple anchor can invalidate the earlier safety test while
            // docking. Return to alignment instead of teleporting into an obstacle.
            state = MovementState.GrappleAlignment;
            return;
        }

        transform.SetPositionAndRotation(
            targetPosition,
            targetRotation);

        spaceflightMotor.ClearAccumulatedForces();
        spaceflightMotor.SetVelocity(Vector3.zero);

        rotationMotor.ResetRotationVelocity();

        surfaceNormal = surfaceNormal.normalized;

        state = MovementState.Docked;
        contactLostTimer = 0f;
        surfaceMoveInput = Vector2.zero;
        collisionSolver.SetRotationalResponseEnabled(false);

        lookController.SetSurfaceLookMode(
            true,
            surfaceNormal);

        if (attitudeController != null)
            attitudeController.enabled = false;

        magneticGrapple.Release();
    }

    /// <summary>
    /// Drops back to Free without touching velocity; only the forces queued this step are
    /// discarded.
    /// </summary>
    private void CancelGrappleAlignment()
    {
        state = MovementState.Free;
        currentSurface = null;
        currentSurfaceCollider = null;

        spaceflightMotor.ClearAccumulatedForces();

        lookController.SetSurfaceLookMode(
            false,
            Vector3.up);

        collisionSolver.SetRotationalResponseEnabled(true);

        RestoreAttitudeController();
    }

    /// <summary>
    /// Same exit as CancelGrappleAlignment, taken while Docking.
    /// </summary>
    private void CancelDocking()
    {
        state = MovementState.Free;
        currentSurface = null;
        currentSurfaceCollider = null;

        spaceflightMotor.ClearAccumulatedForces();

        lookController.SetSurfaceLookMode(
            false,
            Vector3.up);

        collisionSolver.SetRotationalResponseEnabled(true);

        RestoreAttitudeController();
    }

    /// <summary>
    /// Each step runs in order: it checks that the surface is still valid, tries a step or corner
    /// transition, probes for support, and then writes the tangential walking velocity.
    /// </summary>
    private void SimulateSurfaceWalking()
    {
        // A surface that is removed, disabled or no longer boot-capable ends the walk in Free with
        // the existing velocity.
        if (currentSurface == null ||
            !currentSurface.isActiveAndEnabled ||
            !currentSurface.SupportsMagneticBoots)
        {
            LoseMagneticContact();
            return;
        }

        Vector3 wishedDirection = CalculateSurfaceMoveDirection();

        // Transitions are tried before the support probe, so an accepted step or corner skips the
        // rest of this walking step.
        if (allowAdjacentSurfaceTransition &&
            wishedDirection.sqrMagnitude > 0.001f &&
            TryTransitionToAdjacentSurface(wishedDirection))
        {
            return;
        }

        if (TryFindSurfaceSupport(out RaycastHit hit))
        {
            MagneticSurface hitSurface =
                MagneticSurface.Find(hit.collider);

            if (hitSurface != null &&
                hitSurface.isActiveAndEnabled &&
                hitSurface.SupportsMagneticBoots)
            {
                currentSurface = hitSurface;
                currentSurfaceCollider = hit.collider;
                surfacePoint = hit.point;

                // The normal follows the probe only within 35 degrees. Larger changes are left to
                // the step and corner transitions, which move the body explicitly.
                if (Vector3.Angle(
                        surfaceNormal,
                        hit.normal) < 35f)
                {
                    surfaceNormal = hit.normal.normalized;
                    lookController.SetSurfaceLookMode(
                        true,
                        surfaceNormal);
                }

                // A hit whose surface fails the checks above neither resets nor advances the
                // timer.
                contactLostTimer = 0f;
                supportLossWarningShown = false;
            }
        }
        else
        {
            // At a 0.02 s fixed step, the default grace of 0.18 s runs out after about nine
            // unsupported steps.
            contactLostTimer += Time.fixedDeltaTime;

            // With an edge guard present, the timer still grows but nothing happens here; walking
            // continues and the guard constrains the velocity.
            if (contactLostTimer >= contactLostGraceTime &&
                surfaceEdgeGuard == null)
            {
                if (!supportLossWarningShown)
                {
                    supportLossWarningShown = true;
                    OrbitalShiftCorporateFeedback.NotifyTraversalFailure();
                }

                // The body is held in place each unsupported step, and walking resumes as soon as
                // the probe finds support and resets the timer.
                spaceflightMotor.SetVelocity(Vector3.zero);
                spaceflightMotor.ClearAccumulatedForces();
                rotationMotor.ResetRotationVelocity();
                return;
            }
        }

        // Any velocity along the normal is dropped because only the tangential part is written
        // back.
        Vector3 currentTangentialVelocity =
            Vector3.ProjectOnPlane(
                spaceflightMotor.Velocity,
                surfaceNormal);

        Vector3 desiredVelocity =
            wishedDirection.sqrMagnitude > 0.001f
                ? wishedDirection * walkSpeed
                : Vector3.zero;

        // With the defaults, speed changes by 8 × 0.02 = 0.16 m/s per step at a 0.02 s fixed step,
        // so reaching 2.2 m/s from rest takes 14 steps.
        Vector3 newTangentialVelocity =
            Vector3.MoveTowards(
                currentTangentialVelocity,
                desiredVelocity,
                walkAcceleration *
                Time.fixedDeltaTime);

        if (surfaceEdgeGuard != null)
        {
            Vector3 commandedVelocity = newTangentialVelocity;
            newTangentialVelocity = surfaceEdgeGuard.ConstrainVelocity(
                commandedVelocity,
                surfaceNormal,
                surfacePoint,
                GetCapsuleBottomPoint(),
                Time.fixedDeltaTime);

            // Flags a block when a command of at least 0.65 m/s is cut below half. For example,
            // 2.2 m/s cut to 1.0 counts. The notification repeats on each step that stays blocked.
            bool blocked = commandedVelocity.magnitude >= 0.65f &&
                           newTangentialVelocity.magnitude <
                               commandedVelocity.magnitude * 0.5f;

            if (blocked)
                OrbitalShiftCorporateFeedback.NotifyTraversalFailure();
        }

        // Velocity is written directly and queued forces are dropped, so walking is
        // velocity-driven and ignores forces added earlier in this step.
        spaceflightMotor.SetVelocity(newTangentialVelocity);
        spaceflightMotor.ClearAccumulatedForces();
        rotationMotor.ResetRotationVelocity();
    }

    /// <summary>
    /// Turns the 2D input into a unit direction in the surface plane relative to the camera. It
    /// returns zero when there is no input, no view, or no usable forward.
    /// </summary>
    private Vector3 CalculateSurfaceMoveDirection()
    {
        if (surfaceMoveInput.sqrMagnitude < 0.001f ||
            lookController == null ||
            lookController.ViewTransform == null)
        {
            return Vector3.zero;
        }

        Transform view = lookController.ViewTransform;

        Vector3 forward =
            Vector3.ProjectOnPlane(
                view.forward,
                surfaceNormal);

        // Looking straight at the surface makes the view projection vanish, so body forward is
        // used instead.
        if (forward.sqrMagnitude < 0.01f)
        {
            forward = Vector3.ProjectOnPlane(
                transform.forward,
                surfaceNormal);
        }

        if (forward.sqrMagnitude < 0.01f)
            return Vector3.zero;

        forward.Normalize();

        Vector3 right =
            Vector3.ProjectOnPlane(
                view.right,
                surfaceNormal);

        // The cross product of normal and forward points to the right of forward in Unity's
        // left-handed frame; for example, world up crossed with world forward gives world right.
        if (right.sqrMagnitude < 0.01f)
            right = Vector3.Cross(
                surfaceNormal,
                forward);

        right.Normalize();

        // Input y moves along the view's forward and x along its right; the sum is normalized, so
        // a diagonal moves at full walking speed.
        Vector3 direction =
            forward * surfaceMoveInput.y +
            right * surfaceMoveInput.x;

        if (direction.sqrMagnitude > 0.001f)
            return direction.normalized;

        return Vector3.zero;
    }

    private bool TryTransitionToAdjacentSurface(Vector3 moveDirection)
    {
        // Prefer the low edge where floor or ceiling meets a wall when pushing into
        // that combined side. This lets straight step traversal win over backward
        // stair rays, while rounded walls still fall through to corner traversal.
        if (TryFindStepSurface(
                moveDirection,
                out RaycastHit stepHit,
                out MagneticSurface stepSurface) &&
            TryStartSurfaceTransition(
                stepHit,
                stepSurface,
                moveDirection,
                false))
        {
            return true;
        }

        // The corner probe is tried second, and its target keeps the body's position along the new
        // plane instead of jumping to the hit point.
        if (TryFindCornerSurface(
                moveDirection,
                out RaycastHit cornerHit,
                out MagneticSurface cornerSurface) &&
            TryStartSurfaceTransition(
                cornerHit,
                cornerSurface,
                moveDirection,
                true))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Casts a sphere down along the current normal from a point ahead of the feet and above the
    /// highest allowed step. It accepts the hit as an up-step, a down-step, or a level move onto a
    /// different magnetic surface.
    /// </summary>
    private bool TryFindStepSurface(
        Vector3 moveDirection,
        out RaycastHit bestHit,
        out MagneticSurface bestSurface)
    {
        bestHit = default;
        bestSurface = null;

        Vector3 bottom = GetCapsuleBottomPoint();
        float forwardDistance =
            capsuleWorldRadius + stepForwardOffset;

        // With the defaults, the origin sits 0.65 + 0.16 + 0.08 = 0.89 m above the feet, ahead by
        // the capsule radius plus 0.18 m.
        Vector3 origin =
            bottom +
            moveDirection * forwardDistance +
            surfaceNormal * (
                maxStepUpHeight +
                transitionProbeRadius +
                0.08f);

        // The default cast length is 0.65 + 1.25 + 0.4 + 0.16 = 2.46 m, which reaches well below
        // the lowest allowed down-step.
        float castDistance =
            maxStepUpHeight +
            maxStepDownHeight +
            surfaceProbeDistance +
            transitionProbeRadius;

        if (!Physics.SphereCast(
                origin,
                transitionProbeRadius,
                -surfaceNormal,
                out RaycastHit hit,
                castDistance,
                magneticSurfaceMask,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        MagneticSurface candidate = MagneticSurface.Find(hit.collider);

        if (!IsValidMagneticCandidate(candidate, hit.collider, hit.normal))
            return false;

        if (Vector3.Angle(surfaceNormal, hit.normal) > stepSurfaceNormalTolerance)
            return false;

        Vector3 toPoint = hit.point - bottom;
        float signedHeight = Vector3.Dot(toPoint, surfaceNormal);

        // Hits less than a quarter radius ahead of the feet are rejected; with a 0.3 m radius that
        // is 0.075 m. This keeps the ground underfoot from counting as a step.
        if (Vector3.Dot(toPoint, moveDirection) <
            capsuleWorldRadius * 0.25f)
            return false;

        bool sameSurface = IsSameMagneticSurface(
            candidate,
            currentSurface);

        // With the defaults, an up-step lies between 0.12 and 0.73 m and a down-step between -1.33
        // and -0.12 m. A height of 0.3, for example, counts as an up-step.
        bool upStep =
            signedHeight >= minimumStepHeight &&
            signedHeight <= maxStepUpHeight + surfaceClearance;

        bool downStep =
            signedHeight <= -minimumStepHeight &&
            signedHeight >= -maxStepDownHeight - surfaceClearance;

        // A level hit on the same surface returns false, so ordinary walking continues. A level
        // hit on another surface becomes a move onto that neighbouring surface.
        bool adjacentCoplanarMove =
            !sameSurface &&
            Mathf.Abs(signedHeight) < minimumStepHeight;

        if (!upStep && !downStep && !adjacentCoplanarMove)
            return false;

        bestHit = hit;
        bestSurface = candidate;
        return true;
    }

    /// <summary>
    /// Sweeps 12 sphere casts (three points along the capsule axis times four directions) and keeps
    /// the valid hit with the lowest score, mostly the nearest one.
    /// </summary>
    private bool TryFindCornerSurface(
        Vector3 moveDirection,
        out RaycastHit bestHit,
        out MagneticSurface bestSurface)
    {
        bestHit = default;
        bestSurface = null;

        Vector3 capsuleCenter =
            transform.position +
            transform.rotation * capsuleCenterOffsetLocal;

        Vector3 capsuleAxis =
            (transform.rotation * capsuleAxisLocal).normalized;

        float segmentHalfHeight = Mathf.Max(
            0f,
            capsuleWorldHeight * 0.5f - capsuleWorldRadius);

        // These are the lower segment end, the centre and the upper segment end, so low, middle
        // and high obstacles are all reached.
        Vector3[] segmentPoints =
        {
            capsuleCenter - capsuleAxis * segmentHalfHeight,
            capsuleCenter,
            capsuleCenter + capsuleAxis * segmentHalfHeight
        };

        // Including the actual movement direction is important: at a 90-degree
        // floor/wall corner the "inside mixture" normal also points outward from
        // the floor plane, but it moves backward away from the wall.
        Vector3[] probeDirections =
        {
            moveDirection,
            (moveDirection + surfaceNormal * 0.45f).normalized,
            (moveDirection - surfaceNormal * 0.45f).normalized,
            (moveDirection + surfaceNormal * 0.85f).normalized
        };

        bool found = false;
        float bestScore = float.MaxValue;

        foreach (Vector3 segmentPoint in segmentPoints)
        {
            foreach (Vector3 probeDirection in probeDirections)
            {
                if (!Physics.SphereCast(
                        segmentPoint,
                        transitionProbeRadius,
                        probeDirection,
                        out RaycastHit hit,
                        transitionProbeDistance,
                        magneticSurfaceMask,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                MagneticSurface candidate =
                    MagneticSurface.Find(hit.collider);

                if (!IsValidMagneticCandidate(
                        candidate,
                        hit.collider,
                        hit.normal))
                {
                    continue;
                }

                float normalAngle = Vector3.Angle(
                    surfaceNormal,
                    hit.normal);

                // Angles below the minimum count as the same plane; defaults accept anything from
                // 25 to 180 degrees.
                if (normalAngle < minimumCornerTransitionAngle ||
                    normalAngle > maxSurfaceTransitionAngle)
                {
                    continue;
                }

                // Hits lying more than 5 cm behind the root along the move direction are skipped.
                if (Vector3.Dot(
                        hit.point - transform.position,
                        moveDirection) < -0.05f)
                {
                    continue;
                }

                // Angle adds 0.0015 m per degree, so distance dominates. A 90-degree hit at 0.5 m
                // scores 0.635 and beats a 30-degree hit at 0.6 m, which scores 0.645.
                float score = hit.distance + normalAngle * 0.0015f;

                if (score >= bestScore)
                    continue;

                found = true;
                bestScore = score;
                bestHit = hit;
                bestSurface = candidate;
            }
        }

        return found;
    }

    /// <summary>
    /// All four conditions must hold: the surface component exists, it is active, it accepts this
    /// face, and the collider accepts boots at this normal.
    /// </summary>
    private bool IsValidMagneticCandidate(
        MagneticSurface candidate,
        Collider hitCollider,
        Vector3 hitNormal)
    {
        return candidate != null &&
               candidate.isActiveAndEnabled &&
               candidate.SupportsMagneticBootsOnFace(hitNormal) &&
               MagneticSurface.SupportsMagneticBootsAt(
                   hitCollider,
                   hitNormal);
    }

    /// <summary>
    /// Surfaces count as the same when they share a transform or one is nested under the other. A
    /// null on either side is never the same, so with no current surface any level hit counts as
    /// adjacent.
    /// </summary>
    private bool IsSameMagneticSurface(
        MagneticSurface a,
        MagneticSurface b)
    {
        if (a == null || b == null)
            return false;

        return a.transform == b.transform ||
               a.transform.IsChildOf(b.transform) ||
               b.transform.IsChildOf(a.transform);
    }

    /// <summary>
    /// Builds the end pose for a hit, pushes it out until it is clear, and starts the transition
    /// only if a clear arc exists. On any failure, walking continues normally this step.
    /// </summary>
    private bool TryStartSurfaceTransition(
        RaycastHit hit,
        MagneticSurface nextSurface,
        Vector3 moveDirection,
        bool preserveTangentPosition)
    {
        Vector3 nextNormal = hit.normal.normalized;
        Quaternion nextRotation =
            CalculateTargetRotation(nextNormal);

        Vector3 desiredPosition =
            preserveTangentPosition
                ? CalculateTargetPositionOnPlane(
                      hit.point,
                      nextNormal,
                      nextRotation)
                : CalculateTargetPosition(
                      hit.point,
                      nextNormal,
                      nextRotation);

        if (!TryFindSafePositionFromBase(
                desiredPosition,
                nextNormal,
                nextRotation,
                out Vector3 nextPosition))
        {
            return false;
        }

        return BeginSurfaceTransition(
            hit,
            nextSurface,
            nextPosition,
            nextRotation,
            moveDirection);
    }

    /// <summary>
    /// Moves the current capsule centre only along the new normal until it sits half the height
    /// plus clearance off the plane. For example, a centre 0.4 m from a wall with a desired 0.98 m
    /// shifts 0.58 m outward, and its position along the wall is kept.
    /// </summary>
    private Vector3 CalculateTargetPositionOnPlane(
        Vector3 point,
        Vector3 normal,
        Quaternion targetRootRotation)
    {
        Vector3 currentCapsuleCenter =
            transform.position +
            transform.rotation * capsuleCenterOffsetLocal;

        float currentSignedDistance = Vector3.Dot(
            currentCapsuleCenter - point,
            normal);

        float desiredSignedDistance =
            capsuleWorldHeight * 0.5f +
            surfaceClearance;

        Vector3 desiredCapsuleCenter =
            currentCapsuleCenter +
            normal * (
                desiredSignedDistance -
                currentSignedDistance);

        Vector3 targetWorldOffset =
            targetRootRotation * capsuleCenterOffsetLocal;

        return desiredCapsuleCenter - targetWorldOffset;
    }

    /// <summary>
    /// Same outward search as TryFindSafeTargetPosition, but from a given base. A maxTargetOffset
    /// of 0 tests only the base itself. On failure, the out value still holds the farthest pose
    /// tried.
    /// </summary>
    private bool TryFindSafePositionFromBase(
        Vector3 basePosition,
        Vector3 normal,
        Quaternion candidateRotation,
        out Vector3 safePosition)
    {
        float step = Mathf.Max(0.01f, targetOffsetStep);
        int maxSteps = Mathf.CeilToInt(maxTargetOffset / step);

        for (int i = 0; i <= maxSteps; i++)
        {
            float distance = Mathf.Min(i * step, maxTargetOffset);
            Vector3 candidatePosition = basePosition + normal * distance;

            if (IsCapsulePoseClear(candidatePosition, candidateRotation))
            {
                safePosition = candidatePosition;
                return true;
            }
        }

        safePosition = basePosition + normal * maxTargetOffset;
        return false;
    }

    /// <summary>
    /// Commits the transition only once the arc is clear, then records the start and target poses,
    /// sets the duration and enters SurfaceTransition.
    /// </summary>
    private bool BeginSurfaceTransition(
        RaycastHit hit,
        MagneticSurface nextSurface,
        Vector3 nextPosition,
        Quaternion nextRotation,
        Vector3 moveDirection)
    {
        Vector3 startPosition = transform.position;
        Quaternion startRotation = transform.rotation;
        Vector3 startNormal = surfaceNormal.normalized;
        Vector3 nextNormal = hit.normal.normalized;

        if (!TryBuildClearTransitionArc(
                startPosition,
                startRotation,
                startNormal,
                nextPosition,
                nextRotation,
                nextNormal,
                moveDirection,
                out Vector3 arcAxis,
                out float arcHeight))
        {
            return false;
        }

        transitionStartPosition = startPosition;
        transitionStartRotation = startRotation;
        transitionTargetNormal = nextNormal;
        transitionTargetSurface = nextSurface;
        transitionTargetCollider = hit.collider;
        targetPosition = nextPosition;
        targetRotation = nextRotation;
        transitionArcAxis = arcAxis;
        transitionArcHeightCurrent = arcHeight;

        transitionElapsed = 0f;
        float transitionDistance =
            Vector3.Distance(startPosition, targetPosition);

        // For example, 1.1 m at 2.2 m/s gives 0.5 s; 0.3 m would give 0.14 s, which is raised to
        // the 0.30 s floor.
        transitionDurationCurrent = Mathf.Clamp(
            transitionDistance /
            Mathf.Max(walkSpeed, 0.1f),
            surfaceTransitionDuration,
            1.1f);

        // Motion is zeroed so the scripted path starts from rest.
        spaceflightMotor.SetVelocity(Vector3.zero);
        spaceflightMotor.ClearAccumulatedForces();
        rotationMotor.ResetRotationVelocity();

        state = MovementState.SurfaceTransition;
        return true;
    }

    /// <summary>
    /// Picks a bulge direction and tests the same curve SimulateSurfaceTransition plays, raising
    /// the bulge until every sampled pose is clear or four heights have failed.
    /// </summary>
    private bool TryBuildClearTransitionArc(
        Vector3 startPosition,
        Quaternion startRotation,
        Vector3 startNormal,
        Vector3 endPosition,
        Quaternion endRotation,
        Vector3 endNormal,
        Vector3 moveDirection,
        out Vector3 arcAxis,
        out float arcHeight)
    {
        // The bisector of the two normals points out of the corner; for a floor and a wall it runs
        // diagonally away from both.
        arcAxis = (startNormal + endNormal).normalized;

        // Opposite normals sum to zero, so the axis falls back to one perpendicular to the old
        // normal and the move direction, or to world forward if those are parallel.
        if (arcAxis.sqrMagnitude < 0.001f)
        {
            arcAxis = Vector3.Cross(startNormal, moveDirection);

            if (arcAxis.sqrMagnitude < 0.001f)
                arcAxis = Vector3.Cross(
                    startNormal,
                    Vector3.forward);

            arcAxis.Normalize();
        }

        // With the defaults and a 0.3 m radius, the base is max(0.45, 0.375) = 0.45, and the
        // attempts try 0.45, 0.675, 0.9 and 1.125 m.
        float baseHeight = Mathf.Max(
            surfaceTransitionArcHeight,
            capsuleWorldRadius * 1.25f);

        for (int attempt = 0; attempt < 4; attempt++)
        {
            float candidateHeight =
                baseHeight * (1f + attempt * 0.5f);

            bool pathClear = true;

            // With 10 segments, t runs from 0.1 to 0.9. The end pose was already checked by the
            // safe-position search.
            for (int sample = 1; sample < transitionPathSamples; sample++)
            {
                float t = sample / (float)transitionPathSamples;
                float smoothT = Mathf.SmoothStep(0f, 1f, t);

                Vector3 samplePosition = Vector3.Lerp(
                    startPosition,
                    endPosition,
                    smoothT);

                // The sine is zero at both ends and peaks at mid-path, so the bulge fades in and
                // out.
                float arc = Mathf.Sin(smoothT * Mathf.PI);
                samplePosition += arcAxis * (arc * candidateHeight);

                Quaternion sampleRotation = Quaternion.Slerp(
                    startRotation,
                    endRotation,
                    smoothT);

                if (!IsCapsulePoseClear(
                        samplePosition,
                        sampleRotation))
                {
                    pathClear = false;
                    break;
                }
            }

            if (!pathClear)
                continue;

            arcHeight = candidateHeight;
            return true;
        }

        arcHeight = 0f;
        return false;
    }

    /// <summary>
    /// Each step places the body on the arc by interpolation. When time is up, it snaps to the end
    /// pose and adopts the new surface as Docked.
    /// </summary>
    private void SimulateSurfaceTransition()
    {
        if (transitionTargetSurface == null ||
            !transitionTargetSurface.isActiveAndEnabled ||
            !transitionTargetSurface.SupportsMagneticBoots)
        {
            CancelSurfaceTransition();
            return;
        }

        transitionElapsed += Time.fixedDeltaTime;

        // The 0.05 s floor keeps the division away from zero.
        float rawT = Mathf.Clamp01(
            transitionElapsed /
            Mathf.Max(0.05f, transitionDurationCurrent));

        float smoothT = Mathf.SmoothStep(0f, 1f, rawT);

        Vector3 animatedPosition = Vector3.Lerp(
            transitionStartPosition,
            targetPosition,
            smoothT);

        float arc = Mathf.Sin(smoothT * Mathf.PI);
        animatedPosition +=
            transitionArcAxis * (arc * transitionArcHeightCurrent);

        Quaternion animatedRotation = Quaternion.Slerp(
            transitionStartRotation,
            targetRotation,
            smoothT);

        transform.SetPositionAndRotation(
            animatedPosition,
            animatedRotation);

        // Velocity and spin are zeroed every step so the motors add nothing to the scripted pose.
        spaceflightMotor.SetVelocity(Vector3.zero);
        spaceflightMotor.ClearAccumulatedForces();
        rotationMotor.ResetRotationVelocity();

        if (rawT < 1f)
            return;

        transform.SetPositionAndRotation(
            targetPosition,
            targetRotation);

        // Without a collider, the root position stands in as the contact point.
        surfacePoint =
            transitionTargetCollider != null
                ? transitionTargetCollider.ClosestPoint(targetPosition)
                : targetPosition;

        surfaceNormal = transitionTargetNormal;
        currentSurface = transitionTargetSurface;
        currentSurfaceCollider = transitionTargetCollider;

        transitionTargetSurface = null;
        transitionTargetCollider = null;
        transitionElapsed = 0f;
        transitionArcHeightCurrent = 0f;

        spaceflightMotor.SetVelocity(Vector3.zero);
        spaceflightMotor.ClearAccumulatedForces();
        rotationMotor.ResetRotationVelocity();

        lookController.SetSurfaceLookMode(
            true,
            surfaceNormal);

        collisionSolver.SetRotationalResponseEnabled(false);
        state = MovementState.Docked;
        contactLostTimer = 0f;
    }

    /// <summary>
    /// Leaves the body at the point it reached on the arc and drops to Free without changing
    /// velocity.
    /// </summary>
    private void CancelSurfaceTransition()
    {
        state = MovementState.Free;
        transitionTargetSurface = null;
        transitionTargetCollider = null;

        lookController.SetSurfaceLookMode(
            false,
            Vector3.up);

        collisionSolver.SetRotationalResponseEnabled(true);
        RestoreAttitudeController();
    }

    /// <summary>
    /// Sweeps a small sphere from just above the feet along the negative normal and accepts only a
    /// boot-capable face of a magnetic surface.
    /// </summary>
    private bool TryFindSurfaceSupport(out RaycastHit hit)
    {
        Vector3 capsuleBottom = GetCapsuleBottomPoint();
        // The cast starts above the feet because a sphere cast does not report colliders that the
        // sphere already overlaps at its origin.
        Vector3 origin =
            capsuleBottom +
            surfaceNormal * surfaceProbeStartOffset;

        bool foundHit = Physics.SphereCast(
            origin,
            surfaceProbeRadius,
            -surfaceNormal,
            out hit,
            surfaceProbeDistance,
            magneticSurfaceMask,
            QueryTriggerInteraction.Ignore);

        if (!foundHit)
            return false;

        MagneticSurface hitSurface =
            MagneticSurface.Find(hit.collider);

        return hitSurface != null &&
               hitSurface.isActiveAndEnabled &&
               hitSurface.SupportsMagneticBootsOnFace(hit.normal) &&
               MagneticSurface.SupportsMagneticBootsAt(
                   hit.collider,
                   hit.normal);
    }

    /// <summary>
    /// Both terms add up to half the capsule height below the centre. For example, height 1.8 and
    /// radius 0.3 give 0.6 + 0.3 = 0.9 m.
    /// </summary>
    private Vector3 GetCapsuleBottomPoint()
    {
        Vector3 capsuleCenter =
            transform.position +
            transform.rotation * capsuleCenterOffsetLocal;

        Vector3 capsuleAxis =
            (transform.rotation * capsuleAxisLocal).normalized;

        float segmentHalfHeight = Mathf.Max(
            0f,
            capsuleWorldHeight * 0.5f - capsuleWorldRadius);

        return capsuleCenter -
               capsuleAxis * segmentHalfHeight -
               capsuleAxis * capsuleWorldRadius;
    }

    /// <summary>
    /// Leaves the surface with one of two impulses, chosen from the tangential speed measured
    /// before any state is changed.
    /// </summary>
    private void ReleaseBoots()
    {
        // When no surface normal has been set, body up is used instead.
        Vector3 releaseNormal =
            surfaceNormal.sqrMagnitude > 0.5f
                ? surfaceNormal.normalized
                : transform.up;

        Vector3 currentVelocity = spaceflightMotor.Velocity;
        Vector3 projectedVelocity =
            Vector3.ProjectOnPlane(
                currentVelocity,
                releaseNormal);

        bool hasSlidingMomentum =
            projectedVelocity.magnitude >=
            minimumReleaseTangentSpeed;

        // The view direction is read before surface look mode is switched off.
        Vector3 viewDirection =
            lookController != null &&
            lookController.ViewTransform != null
                ? lookController.ViewTransform.forward.normalized
                : transform.forward.normalized;

        state = MovementState.Free;

        currentSurface = null;
        currentSurfaceCollider = null;
        surfaceMoveInput = Vector2.zero;
        contactLostTimer = 0f;

        lookController.SetSurfaceLookMode(
            false,
            Vector3.up);

        collisionSolver.SetRotationalResponseEnabled(true);

        spaceflightMotor.ClearAccumulatedForces();

        if (hasSlidingMomentum)
        {
            // Keep any tangential momentum gathered while walking on the surface
            // and push away from the surface along its normal.
            spaceflightMotor.SetVelocity(projectedVelocity);
            spaceflightMotor.ApplyImpulse(
                releaseNormal * releaseSeparationImpulseNs);
        }
        else
        {
            // From a standstill, release only toward the current look direction and
            // leave all inherited lateral motion at zero.
            spaceflightMotor.SetVelocity(Vector3.zero);
            spaceflightMotor.ApplyImpulse(
                viewDirection * standstillLookImpulseNs);
        }

        // Spin is cleared in both cases.
        rotationMotor.ResetRotationVelocity();
        RestoreAttitudeController();
    }

    /// <summary>
    /// Drops to Free with the current velocity and no impulse, and resets the warning flag for the
    /// next walk.
    /// </summary>
    private void LoseMagneticContact()
    {
        state = MovementState.Free;

        currentSurface = null;
        currentSurfaceCollider = null;
        surfaceMoveInput = Vector2.zero;
        contactLostTimer = 0f;
        supportLossWarningShown = false;

        lookController.SetSurfaceLookMode(
            false,
            Vector3.up);

        collisionSolver.SetRotationalResponseEnabled(true);

        spaceflightMotor.ClearAccumulatedForces();
        RestoreAttitudeController();
    }

    /// <summary>
    /// Only re-enables a controller that was enabled in Awake.
    /// </summary>
    private void RestoreAttitudeController()
    {
        if (restoreAttitudeController &&
            attitudeController != null)
        {
            attitudeController.enabled = true;
        }
    }

    /// <summary>
    /// Returns the world-space rotation from current to desired as a rotation vector: a unit axis
    /// scaled by the angle in radians.
    /// </summary>
    private Vector3 CalculateRotationError(
        Quaternion desiredRotation,
        Quaternion currentRotation)
    {
        Quaternion delta =
            desiredRotation *
            Quaternion.Inverse(currentRotation);

        delta.ToAngleAxis(
            out float angleDegrees,
            out Vector3 axis);

        // ToAngleAxis returns 0 to 360 degrees. Wrapping makes 270 become -90, so the correction
        // takes the shorter way round.
        if (angleDegrees > 180f)
            angleDegrees -= 360f;

        if (axis.sqrMagnitude < 0.0001f ||
            Mathf.Abs(angleDegrees) < 0.0001f)
        {
            return Vector3.zero;
        }

        return axis.normalized *
               (angleDegrees * Mathf.Deg2Rad);
    }

    /// <summary>
    /// Starts from the pose CalculateTargetPosition gives for the anchor and pushes outward along
    /// the normal until the capsule is clear.
    /// </summary>
    private bool TryFindSafeTargetPosition(
        Vector3 point,
        Vector3 normal,
        Quaternion rotation,
        out Vector3 safePosition)
    {
        Vector3 basePosition =
            CalculateTargetPosition(
                point,
                normal,
                rotation);

        float step = Mathf.Max(
            0.01f,
            targetOffsetStep);

        int maxSteps = Mathf.CeilToInt(
            maxTargetOffset / step);

        for (int i = 0; i <= maxSteps; i++)
        {
            float distance = Mathf.Min(
                i * step,
                maxTargetOffset);

            Vector3 candidatePosition =
                basePosition +
                normal * distance;

            if (IsCapsulePoseClear(
                    candidatePosition,
                    rotation))
            {
                safePosition = candidatePosition;
                return true;
            }
        }

        safePosition =
            basePosition +
            normal * maxTargetOffset;

        return false;
    }

    private bool IsCapsulePoseClear(
        Vector3 rootPosition,
        Quaternion rootRotation)
    {
        Vector3 capsuleCenter =
            rootPosition +
            rootRotation * capsuleCenterOffsetLocal;

        Vector3 capsuleAxis =
            (rootRotation * capsuleAxisLocal).normalized;

        float segmentHalfHeight = Mathf.Max(
            0f,
            capsuleWorldHeight * 0.5f - capsuleWorldRadius);

        Vector3 point1 =
            capsuleCenter + capsuleAxis * segmentHalfHeight;

        Vector3 point2 =
            capsuleCenter - capsuleAxis * segmentHalfHeight;

        // Tests every layer with a radius shrunk by 5 mm, so merely touching a surface does not
        // count as overlap.
        Collider[] overlaps = Physics.OverlapCapsule(
            point1,
            point2,
            Mathf.Max(
                0.001f,
                capsuleWorldRadius - 0.005f),
            ~0,
            QueryTriggerInteraction.Ignore);

        // The body's own capsule and any collider on the root or its children are ignored; any
        // other collider blocks the pose.
        foreach (Collider overlap in overlaps)
        {
            if (overlap == collisionCapsule)
                continue;

            if (overlap.transform == transform)
                continue;

            if (overlap.transform.IsChildOf(transform))
                continue;

            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs once in Awake, so later changes to the capsule or its scale are not seen by the pose
    /// tests.
    /// </summary>
    private void CacheCapsuleGeometry()
    {
        Vector3 worldCenter =
            collisionCapsule.transform.TransformPoint(
                collisionCapsule.center);

        capsuleCenterOffsetLocal =
            transform.InverseTransformPoint(
                worldCenter);

        capsuleWorldHeight =
            GetCapsuleWorldHeight();

        capsuleWorldRadius =
            GetCapsuleWorldRadius();

        // CapsuleCollider.direction uses 0 for the x axis, 1 for y and 2 for z.
        Vector3 localAxis =
            collisionCapsule.direction == 0
                ? Vector3.right
                : collisionCapsule.direction == 1
                    ? Vector3.up
                    : Vector3.forward;

        Vector3 worldAxis =
            collisionCapsule.transform.TransformDirection(
                localAxis);

        capsuleAxisLocal =
            transform.InverseTransformDirection(
                worldAxis).normalized;
    }

    /// <summary>
    /// Height scaled along the axis, but never less than the scaled diameter. For example, height
    /// 1.8, radius 0.3, scale (1, 2, 1) and direction 1 give max(3.6, 0.6) = 3.6.
    /// </summary>
    private float GetCapsuleWorldHeight()
    {
        Vector3 scale =
            collisionCapsule.transform.lossyScale;

        float axialScale;
        float radialScale;

        if (collisionCapsule.direction == 0)
        {
            axialScale = Mathf.Abs(scale.x);
            radialScale = Mathf.Max(
                Mathf.Abs(scale.y),
                Mathf.Abs(scale.z));
        }
        else if (collisionCapsule.direction == 1)
        {
            axialScale = Mathf.Abs(scale.y);
            radialScale = Mathf.Max(
                Mathf.Abs(scale.x),
                Mathf.Abs(scale.z));
        }
        else
        {
            axialScale = Mathf.Abs(scale.z);
            radialScale = Mathf.Max(
                Mathf.Abs(scale.x),
                Mathf.Abs(scale.y));
        }

        float axialHeight =
            collisionCapsule.height * axialScale;

        float diameterHeight =
            collisionCapsule.radius * radialScale * 2f;

        return Mathf.Max(
            axialHeight,
            diameterHeight);
    }

    /// <summary>
    /// Radius scaled by the largest absolute scale across the axis. For example, radius 0.3, scale
    /// (2, 1, 3) and direction 1 give 0.3 × 3 = 0.9.
    /// </summary>
    private float GetCapsuleWorldRadius()
    {
        Vector3 scale =
            collisionCapsule.transform.lossyScale;

        float radialScale;

        if (collisionCapsule.direction == 0)
        {
            radialScale = Mathf.Max(
                Mathf.Abs(scale.y),
                Mathf.Abs(scale.z));
        }
        else if (collisionCapsule.direction == 1)
        {
            radialScale = Mathf.Max(
                Mathf.Abs(scale.x),
                Mathf.Abs(scale.z));
        }
        else
        {
            radialScale = Mathf.Max(
                Mathf.Abs(scale.x),
                Mathf.Abs(scale.y));
        }

        return collisionCapsule.radius * radialScale;
    }
}
