/*
 * Each physics step, turns the floating body toward where the first-person camera points once the
 * camera's local yaw or pitch leaves a small dead zone. It does this with a damped, clamped
 * angular acceleration about the body's up and right axes, which the rotation motor converts to
 * torque. In LateUpdate it hands the body's rotation change to the look controller so the view
 * keeps its world direction while the body turns beneath it. Tracking stops in surface look mode,
 * while traversal or boots report a non-free state, when the cursor is unlocked, or while W, S, A,
 * D, Q or E is held.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Keeps the body roughly aligned with a first-person camera held near its centre.
/// The camera remains the only look input; when local camera yaw or pitch exceeds a small
/// headroom, gentle motor torque turns the floating body toward the aim direction.
/// </summary>
[DefaultExecutionOrder(-40)]
[DisallowMultipleComponent]
public sealed class FirstPersonAimBodyController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private FirstPersonLookController lookController;
    [SerializeField] private SpaceflightRotationMotor rotationMotor;
    [SerializeField] private MagneticTraversalController traversal;
    [SerializeField] private MagneticBootsController bootsController;
    [SerializeField] private MagneticGrapple grapple;

    [Header("Body Follow")]
    [Tooltip("Local camera yaw allowed before the body begins to follow.")]
    [SerializeField, Range(0f, 40f)] private float normalHeadroomDegrees = 10f;
    [Tooltip("Local camera pitch allowed before the body begins to follow.")]
    [SerializeField, Range(0f, 35f)] private float pitchHeadroomDegrees = 8f;
    [Tooltip("Angular tracking stiffness.")]
    [SerializeField, Min(0f)] private float trackingStiffness = 5.5f;
    [Tooltip("Angular-rate damping while body tracking is active.")]
    [SerializeField, Min(0f)] private float trackingDamping = 3.2f;
    [Tooltip("Maximum automatic angular acceleration in rad/s^2.")]
    [SerializeField, Min(0.1f)] private float maximumTrackingAcceleration = 2.4f;

    [Header("On Shot")]
    [SerializeField, Range(0f, 20f)] private float firingHeadroomDegrees = 5f;
    [SerializeField, Min(1f)] private float firingTrackingMultiplier = 1.6f;

    /// <summary>
    /// Body rotation at the end of the last LateUpdate; the change from it to the current rotation
    /// is what the camera is compensated for.
    /// </summary>
    private Quaternion previousBodyRotation;
    private bool hasPreviousRotation;
    /// <summary>
    /// Set while tracking torque is applied; it lets leftover spin keep being damped after the
    /// error reaches zero, and it gates camera compensation in LateUpdate.
    /// </summary>
    private bool bodyFollowActive;

    private void Awake()
    {
        ResolveReferences();
        previousBodyRotation = transform.rotation;
        hasPreviousRotation = true;

        if (lookController == null || rotationMotor == null)
        {
            Debug.LogError(
                "FirstPersonAimBodyController: missing look or rotation motor reference.",
                this);
            // Without both references there is no aim to read and nothing to torque, so the
            // component switches itself off.
            enabled = false;
        }
    }

    private void FixedUpdate()
    {
        // Any of these conditions leaves attitude to other code, and clearing the flag also stops
        // camera compensation in LateUpdate.
        if (lookController == null || rotationMotor == null || lookController.IsSurfaceLookMode ||
            !CanTrackBody() || Cursor.lockState != CursorLockMode.Locked || HasManualAttitudeInput())
        {
            bodyFollowActive = false;
            return;
        }

        // While a grapple projectile is flying, the smaller firing headroom makes the body swing
        // to the aim sooner.
        bool projectileInFlight = grapple != null && grapple.IsProjectileInFlight;
        float localYawHeadroom = projectileInFlight
            ? firingHeadroomDegrees
            : normalHeadroomDegrees;

        // With 10° headroom, a camera yaw of 14° gives an error of 4° and -14° gives -4°; anything
        // inside ±10° gives zero.
        float yawError = GetHeadroomError(lookController.LocalYaw, localYawHeadroom);
        float pitchError = GetHeadroomError(lookController.LocalPitch, pitchHeadroomDegrees);

        Vector3 bodyUp = transform.up.normalized;
        Vector3 bodyRight = transform.right.normalized;
        // Projecting onto the body axes means damping acts only on yaw and pitch spin, and roll is
        // left alone.
        float currentYawRate = Vector3.Dot(rotationMotor.AngularVelocity, bodyUp);
        float currentPitchRate = Vector3.Dot(rotationMotor.AngularVelocity, bodyRight);

        bool hasError = Mathf.Abs(yawError) > 0.05f || Mathf.Abs(pitchError) > 0.05f;
        // Residual rate counts only once tracking is running, so a body spinning for other reasons
        // does not start tracking without an angle error.
        bool hasResidualRate = bodyFollowActive &&
            (Mathf.Abs(currentYawRate) > 0.015f || Mathf.Abs(currentPitchRate) > 0.015f);
        if (!hasError && !hasResidualRate)
        {
            bodyFollowActive = false;
            return;
        }

        bodyFollowActive = true;
        float desiredYawRate = yawError * Mathf.Deg2Rad;
        float desiredPitchRate = pitchError * Mathf.Deg2Rad;
        // A 4° error becomes about 0.07 rad/s, and with stiffness 5.5 and no current spin that
        // asks for about 0.38 rad/s².
        float yawAcceleration = desiredYawRate * trackingStiffness - currentYawRate * trackingDamping;
        float pitchAcceleration = desiredPitchRate * trackingStiffness - currentPitchRate * trackingDamping;

        Vector3 angularAcceleration = bodyUp * yawAcceleration + bodyRight * pitchAcceleration;
        float allowedAcceleration = maximumTrackingAcceleration *
            (projectileInFlight ? firingTrackingMultiplier : 1f);
        // With the defaults, the cap during a grapple shot is 2.4 × 1.6 = 3.84 rad/s².
        angularAcceleration = Vector3.ClampMagnitude(angularAcceleration, allowedAcceleration);

        rotationMotor.AddTorque(rotationMotor.CalculateTorqueForAngularAcceleration(angularAcceleration));
    }

    private void LateUpdate()
    {
        if (!hasPreviousRotation)
        {
            previousBodyRotation = transform.rotation;
            hasPreviousRotation = true;
            return;
        }

        Quaternion currentBodyRotation = transform.rotation;
        // Outside active tracking, the camera simply turns with the body.
        if (bodyFollowActive && lookController != null && !lookController.IsSurfaceLookMode &&
            CanTrackBody() && !HasManualAttitudeInput())
        {
            // Counter-rotating the camera shrinks the local yaw and pitch that feed the next
            // error.
            lookController.CompensateBodyRotation(previousBodyRotation, currentBodyRotation);
        }
        // Stored every frame, so a later compensation never includes rotation from frames where it
        // was skipped.
        previousBodyRotation = currentBodyRotation;
    }

    private static float GetHeadroomError(float localAngle, float headroom)
    {
        float magnitude = Mathf.Abs(localAngle);
        if (magnitude <= headroom)
            return 0f;

        return Mathf.Sign(localAngle) * (magnitude - headroom);
    }

    private bool CanTrackBody()
    {
        // Traversal state takes priority, and the boots flags are checked only when it is absent;
        // with neither component, tracking is allowed.
        if (traversal != null)
        {
            return traversal.State == MagneticTraversalController.TraversalState.FreeFlight ||
                traversal.State == MagneticTraversalController.TraversalState.GrappleAlignment;
        }

        return bootsController == null ||
            (!bootsController.IsDocked && !bootsController.IsDocking &&
                !bootsController.IsTransitioningSurface);
    }

    private static bool HasManualAttitudeInput()
    {
        // These keys match the manual attitude bindings in SpaceflightAttitudeController, so
        // tracking yields while the player steers by hand.
        var keyboard = Keyboard.current;
        if (keyboard == null)
            return false;

        return keyboard.wKey.isPressed || keyboard.sKey.isPressed ||
            keyboard.aKey.isPressed || keyboard.dKey.isPressed ||
            keyboard.qKey.isPressed || keyboard.eKey.isPressed;
    }

    private void ResolveReferences()
    {
        if (lookController == null)
            lookController = GetComponent<FirstPersonLookController>();
        if (rotationMotor == null)
            rotationMotor = GetComponent<SpaceflightRotationMotor>();
        if (traversal == null)
            traversal = GetComponent<MagneticTraversalController>();
        if (bootsController == null)
            bootsController = GetComponent<MagneticBootsController>();
        if (grapple == null)
            grapple = GetComponent<MagneticGrapple>();
    }
}
