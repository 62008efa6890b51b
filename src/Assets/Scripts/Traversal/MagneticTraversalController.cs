/*
 * Drives a player body through a magnetic-boot cycle on each physics step. A grapple anchor that
 * supports boots starts alignment, and the docking motor steers and then settles the body onto
 * that anchor's surface. Once settled, the body walks on the surface until a nearby large wall
 * triggers a planned transition or a space press releases it. Update only samples input and sets a
 * flag that FixedUpdate consumes after its state step. While attached or transitioning, the motor
 * velocity is written directly each step and accumulated forces and rotation velocity are cleared,
 * so physics never builds up against the walk.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Orchestrates magnetic boot traversal: grapple alignment, docking onto a surface,
/// walking on it, transitioning between walls and releasing back into free flight.
/// </summary>
[DefaultExecutionOrder(-80)]
[DisallowMultipleComponent]
public sealed class MagneticTraversalController : MonoBehaviour
{
    /// <summary>
    /// The states form the cycle FreeFlight, GrappleAlignment, Docking, Attached, with Attached and
    /// Transitioning alternating between walls; a lost grapple during alignment or docking returns
    /// to FreeFlight, as does a release from Attached.
    /// </summary>
    public enum TraversalState
    {
        FreeFlight,
        GrappleAlignment,
        Docking,
        Attached,
        Transitioning
    }

    [Header("References")]
    [SerializeField] private MagneticGrapple magneticGrapple;
    [SerializeField] private SpaceflightMotor spaceflightMotor;
    [SerializeField] private SpaceflightRotationMotor rotationMotor;
    [SerializeField] private SpaceflightAttitudeController attitudeController;
    [SerializeField] private FirstPersonLookController lookController;
    [SerializeField] private SpaceflightCollisionSolver collisionSolver;
    [SerializeField] private CapsuleGeometry capsuleGeometry;
    [SerializeField] private MagneticSurfaceSensor surfaceSensor;
    [SerializeField] private MagneticEdgeGuard edgeGuard;
    [SerializeField] private SurfaceMovementMotor movementMotor;
    [SerializeField] private SurfaceTransitionPlanner transitionPlanner;
    [SerializeField] private MagneticDockingMotor dockingMotor;

    /// <summary>
    /// A large wall found ahead starts a transition plan only when its reported distance is at most
    /// this value, 0.85 by default.
    /// </summary>
    [Header("Wall Transition")]
    [SerializeField, Min(0.1f)] private float transitionStartDistance = 0.85f;

    /// <summary>
    /// On release, momentum along the surface is kept and this impulse pushes along the normal;
    /// below the minimum tangent speed, the look impulse is used instead.
    /// </summary>
    [Header("Release Momentum")]
    [Tooltip("Small outward impulse that separates the player from the magnetic surface.")]
    [SerializeField, Min(0f)] private float releaseSeparationImpulseNs = 18f;

    [Tooltip("Impulse applied along the camera's full forward direction when releasing from a standstill.")]
    [SerializeField, Min(0f)] private float standstillLookImpulseNs = 60f;

    /// <summary>
    /// With the default 0.35, sliding at 0.2 counts as a standstill, so release launches along the
    /// view rather than keeping the slide.
    /// </summary>
    [SerializeField, Min(0.01f)] private float minimumReleaseTangentSpeed = 0.35f;

    private TraversalState state;
    private MagneticSurfaceSensor.SurfaceContact currentContact;
    private Vector3 currentNormal = Vector3.up;
    /// <summary>
    /// Created from the grapple anchor when alignment begins, then reused with its orientation
    /// refreshed through alignment and docking.
    /// </summary>
    private MagneticDockingMotor.DockingTarget activeDockingTarget;
    /// <summary>
    /// Evaluated by elapsed time while Transitioning; its target contact becomes the new surface
    /// once the plan reports it is finished.
    /// </summary>
    private SurfaceTransitionPlanner.TransitionPlan activeTransition;
    private float transitionElapsed;
    /// <summary>
    /// Captured once in Awake, so the attitude controller is re-enabled on release, cancel or
    /// disable only if it was enabled at startup.
    /// </summary>
    private bool restoreAttitudeController;
    /// <summary>
    /// Set in Update and cleared in FixedUpdate, so a key press that lands between physics steps is
    /// still handled.
    /// </summary>
    private bool releaseRequested;

    public TraversalState State => state;
    public bool IsAttached => state == TraversalState.Attached;
    public Vector3 CurrentSurfaceNormal => currentNormal;

    /// <summary>
    /// ResolveReferences runs first so empty inspector fields fall back to sibling components
    /// before the null check. If any reference is still missing, the component is disabled, which
    /// stops Update and FixedUpdate from dereferencing it.
    /// </summary>
    private void Awake()
    {
        ResolveReferences();
        restoreAttitudeController = attitudeController != null && attitudeController.enabled;

        if (magneticGrapple == null ||
            spaceflightMotor == null ||
            rotationMotor == null ||
            attitudeController == null ||
            lookController == null ||
            collisionSolver == null ||
            capsuleGeometry == null ||
            surfaceSensor == null ||
            edgeGuard == null ||
            movementMotor == null ||
            transitionPlanner == null ||
            dockingMotor == null)
        {
            Debug.LogError("MagneticTraversalController: one or more traversal components are missing.", this);
            enabled = false;
        }
    }

    private void Update()
    {
        // Re-asserted every frame from the state, so input stays enabled only while Attached,
        // whatever other paths set in between.
        movementMotor.SetInputEnabled(state == TraversalState.Attached);

        // Keyboard.current is null when no keyboard is present, so release simply cannot be
        // requested then.
        if (state == TraversalState.Attached &&
            Keyboard.current != null &&
            Keyboard.current.spaceKey.wasPressedThisFrame)
        {
            releaseRequested = true;
        }
    }

    private void FixedUpdate()
    {
        switch (state)
        {
            case TraversalState.FreeFlight:
                TryBeginGrappleAlignment();
                break;

            case TraversalState.GrappleAlignment:
                UpdateGrappleAlignment();
                break;

            case TraversalState.Docking:
                UpdateDocking();
                break;

            case TraversalState.Attached:
                UpdateAttachedMovement();
                break;

            case TraversalState.Transitioning:
                UpdateTransition();
                break;
        }

        // Handled after the state step, so this step's attached movement runs first. The state is
        // checked again because a transition may have begun this step, in which case the request
        // is dropped.
        if (releaseRequested)
        {
            releaseRequested = false;
            if (state == TraversalState.Attached)
                ReleaseBoots();
        }
    }

    /// <summary>
    /// Stays in free flight, retrying each step, until the grapple holds an anchor that supports
    /// boots and the docking motor produces a target.
    /// </summary>
    private void TryBeginGrappleAlignment()
    {
        if (!magneticGrapple.IsAttached || !magneticGrapple.AnchorSupportsBoots)
            return;

        if (!dockingMotor.TryCreateTarget(magneticGrapple, out activeDockingTarget))
            return;

        currentNormal = activeDockingTarget.Normal;
        state = TraversalState.GrappleAlignment;
        movementMotor.SetInputEnabled(false);
    }

    /// <summary>
    /// Each step refreshes the target's orientation and applies the capture field, then hands over
    /// to docking once the docking motor reports the approach is ready. Losing the grapple cancels
    /// instead.
    /// </summary>
    private void UpdateGrappleAlignment()
    {
        if (!IsValidGrappleTarget())
        {
            CancelDocking();
            return;
        }

        dockingMotor.RefreshTargetOrientation(ref activeDockingTarget);
        dockingMotor.ApplyMagneticCaptureField(activeDockingTarget);

        if (dockingMotor.IsSafeToBeginDocking(activeDockingTarget))
            BeginDocking();
    }

    /// <summary>
    /// The attitude controller is turned off here so only the docking motor's control steers the
    /// body.
    /// </summary>
    private void BeginDocking()
    {
        state = TraversalState.Docking;
        attitudeController.enabled = false;
        movementMotor.SetInputEnabled(false);
    }

    private void UpdateDocking()
    {
        if (!IsValidGrappleTarget())
        {
            CancelDocking();
            return;
        }

        dockingMotor.ApplyDockingControl(activeDockingTarget);

        if (dockingMotor.IsSettled(activeDockingTarget))
            CompleteDocking();
    }

    /// <summary>
    /// After the snap, the contact is built from the target with a distance of 0. Motion is zeroed
    /// so no docking momentum carries into walking, and rotational collision response is disabled
    /// while on the surface.
    /// </summary>
    private void CompleteDocking()
    {
        dockingMotor.SnapToTarget(activeDockingTarget);

        currentContact = new MagneticSurfaceSensor.SurfaceContact(
            activeDockingTarget.Surface,
            activeDockingTarget.Collider,
            activeDockingTarget.Point,
            activeDockingTarget.Normal,
            0f);
        currentNormal = currentContact.Normal;

        magneticGrapple.Release();
        spaceflightMotor.ClearAccumulatedForces();
        spaceflightMotor.SetVelocity(Vector3.zero);
        rotationMotor.ResetRotationVelocity();
        collisionSolver.SetRotationalResponseEnabled(false);
        lookController.SetSurfaceLookMode(true, currentNormal);
        attitudeController.enabled = false;
        movementMotor.SetInputEnabled(true);
        state = TraversalState.Attached;
        surfaceSensor.TryGetSupport(currentNormal, out _);
    }

    private bool IsValidGrappleTarget()
    {
        return magneticGrapple != null && magneticGrapple.IsAttached && magneticGrapple.AnchorSupportsBoots;
    }

    /// <summary>
    /// The wall check runs before the support check, so a transition can start even on a step where
    /// the sensor has lost support.
    /// </summary>
    private void UpdateAttachedMovement()
    {
        if (surfaceSensor.TryGetSupport(currentNormal, out var support))
        {
            currentContact = support;

            // The normal follows the support only within 22 degrees: a 15 degree bend is adopted,
            // while a 40 degree seam keeps the old normal and is left to wall transitions.
            if (Vector3.Angle(currentNormal, support.Normal) <= 22f)
                currentNormal = support.Normal;
        }

        Vector3 desiredDirection = movementMotor.GetMoveDirection(currentNormal);
        Vector3 sensorDirection = desiredDirection;

        // Always look ahead for a wall while idle or actively steering into one.
        if (sensorDirection.sqrMagnitude < 0.001f)
            sensorDirection = Vector3.ProjectOnPlane(spaceflightMotor.Velocity, currentNormal).normalized;

        // The sensor direction is used only when non-zero, meaning there is input or some in-plane
        // velocity.
        if (sensorDirection.sqrMagnitude > 0.001f &&
            surfaceSensor.TryFindLargeWall(sensorDirection, currentNormal, out var wall) &&
            wall.Distance <= transitionStartDistance)
        {
            if (transitionPlanner.TryCreatePlan(
                currentNormal,
                currentContact,
                wall,
                sensorDirection,
                lookController.ViewTransform.forward,
                out activeTransition))
            {
                BeginTransition();
                return;
            }

            // When no plan can be built for a near wall, failure feedback is sent and normal
            // movement continues this step.
            OrbitalShiftCorporateFeedback.NotifyTraversalFailure();
        }

        // Without support, the body is held still rather than walked, so it cannot drift off the
        // surface.
        if (!surfaceSensor.HasSupport)
        {
            spaceflightMotor.SetVelocity(Vector3.zero);
            spaceflightMotor.ClearAccumulatedForces();
            rotationMotor.ResetRotationVelocity();
            return;
        }

        Vector3 desiredVelocity = movementMotor.CalculateVelocity(
            currentNormal,
            spaceflightMotor.Velocity,
            Time.fixedDeltaTime);

        // With near-zero velocity, the raw input direction is used so the edge clearance is still
        // measured toward where the player is steering.
        Vector3 direction = desiredVelocity.sqrMagnitude > 0.001f
            ? desiredVelocity.normalized
            : desiredDirection;

        if (direction.sqrMagnitude > 0.001f)
        {
            float safeDistance = surfaceSensor.CalculateSafeMoveDistance(direction, currentNormal);
            Vector3 requestedVelocity = desiredVelocity;
            desiredVelocity = edgeGuard.ConstrainVelocity(
                requestedVelocity,
                safeDistance,
                Time.fixedDeltaTime);

            // Feedback fires when the edge guard cuts a real request by more than half: a request
            // of 1.0 constrained to 0.4 notifies, one constrained to 0.6 does not, and requests
            // below 0.65 never notify.
            if (requestedVelocity.magnitude >= 0.65f &&
                desiredVelocity.magnitude < requestedVelocity.magnitude * 0.5f)
            {
                OrbitalShiftCorporateFeedback.NotifyTraversalFailure();
            }
        }

        spaceflightMotor.SetVelocity(desiredVelocity);
        spaceflightMotor.ClearAccumulatedForces();
        rotationMotor.ResetRotationVelocity();
    }

    /// <summary>
    /// Surface look mode is switched off and motion zeroed because the transition drives the
    /// transform directly.
    /// </summary>
    private void BeginTransition()
    {
        transitionElapsed = 0f;
        state = TraversalState.Transitioning;
        lookController.SetSurfaceLookMode(false, currentNormal);
        spaceflightMotor.SetVelocity(Vector3.zero);
        spaceflightMotor.ClearAccumulatedForces();
        rotationMotor.ResetRotationVelocity();
    }

    private void UpdateTransition()
    {
        transitionElapsed += Time.fixedDeltaTime;

        transitionPlanner.Evaluate(
            activeTransition,
            transitionElapsed,
            out Vector3 targetPosition,
            out Quaternion targetRotation,
            out bool isFinished);

        // The pose comes straight from the plan; velocity is zeroed afterwards so motor
        // integration adds no drift on top of it.
        transform.SetPositionAndRotation(targetPosition, targetRotation);

        spaceflightMotor.SetVelocity(Vector3.zero);
        spaceflightMotor.ClearAccumulatedForces();
        rotationMotor.ResetRotationVelocity();

        if (!isFinished)
            return;

        // Only on the finishing step does the body adopt the plan's target surface and return to
        // walking.
        currentContact = activeTransition.TargetContact;
        currentNormal = currentContact.Normal;
        lookController.SetSurfaceLookMode(true, currentNormal);
        state = TraversalState.Attached;
        surfaceSensor.TryGetSupport(currentNormal, out _);
    }

    /// <summary>
    /// With velocity (3, 1, 0) on an up normal, the tangent is (3, 0, 0), magnitude 3, so the slide
    /// is kept, the normal component is dropped and the separation impulse pushes along the normal.
    /// </summary>
    private void ReleaseBoots()
    {
        // A near-zero stored normal falls back to the body's up axis.
        Vector3 normal = currentNormal.sqrMagnitude > 0.001f ? currentNormal.normalized : transform.up;
        Vector3 surfaceRelativeVelocity = Vector3.ProjectOnPlane(spaceflightMotor.Velocity, normal);
        bool hasTangentMomentum = surfaceRelativeVelocity.magnitude >= minimumReleaseTangentSpeed;
        Vector3 lookDirection = lookController != null && lookController.ViewTransform != null
            ? lookController.ViewTransform.forward.normalized
            : transform.forward.normalized;

        state = TraversalState.FreeFlight;
        currentContact = default;
        movementMotor.SetInputEnabled(false);
        spaceflightMotor.ClearAccumulatedForces();

        if (hasTangentMomentum)
        {
            spaceflightMotor.SetVelocity(surfaceRelativeVelocity);
            spaceflightMotor.ApplyImpulse(normal * releaseSeparationImpulseNs);
        }
        else
        {
            spaceflightMotor.SetVelocity(Vector3.zero);
            spaceflightMotor.ApplyImpulse(lookDirection * standstillLookImpulseNs);
        }

        rotationMotor.ResetRotationVelocity();
        lookController.SetSurfaceLookMode(false, Vector3.up);
        collisionSolver.SetRotationalResponseEnabled(true);

        if (restoreAttitudeController)
            attitudeController.enabled = true;
    }

    /// <summary>
    /// Velocity is not zeroed and the grapple is left as is, so any motion from the capture field
    /// carries into free flight.
    /// </summary>
    private void CancelDocking()
    {
        state = TraversalState.FreeFlight;
        movementMotor.SetInputEnabled(false);
        spaceflightMotor.ClearAccumulatedForces();
        lookController.SetSurfaceLookMode(false, Vector3.up);
        collisionSolver.SetRotationalResponseEnabled(true);

        if (restoreAttitudeController)
            attitudeController.enabled = true;
    }

    /// <summary>
    /// Empty references fall back to components on the same GameObject, then the capsule geometry
    /// is shared with the sensor and the planner.
    /// </summary>
    private void ResolveReferences()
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

        if (capsuleGeometry == null)
            capsuleGeometry = GetComponent<CapsuleGeometry>();

        if (surfaceSensor == null)
            surfaceSensor = GetComponent<MagneticSurfaceSensor>();

        if (edgeGuard == null)
            edgeGuard = GetComponent<MagneticEdgeGuard>();

        if (movementMotor == null)
            movementMotor = GetComponent<SurfaceMovementMotor>();

        if (transitionPlanner == null)
            transitionPlanner = GetComponent<SurfaceTransitionPlanner>();

        if (dockingMotor == null)
            dockingMotor = GetComponent<MagneticDockingMotor>();

        if (surfaceSensor != null && capsuleGeometry != null)
            surfaceSensor.SetCapsuleGeometry(capsuleGeometry);

        if (transitionPlanner != null && capsuleGeometry != null)
            transitionPlanner.SetCapsuleGeometry(capsuleGeometry);
    }

    /// <summary>
    /// Null checks are needed because this also runs when Awake disables the component over missing
    /// references.
    /// </summary>
    private void OnDisable()
    {
        if (lookController != null)
            lookController.SetSurfaceLookMode(false, Vector3.up);

        if (collisionSolver != null)
            collisionSolver.SetRotationalResponseEnabled(true);

        if (attitudeController != null && restoreAttitudeController)
            attitudeController.enabled = true;
    }
}
