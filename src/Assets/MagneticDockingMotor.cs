/*
 * Turns a magnetic grapple anchor into a capsule pose that rests on the surface, then moves the
 * body there through the spaceflight motors. TryCreateTarget builds a DockingTarget from the
 * anchor and the camera's look direction, and RefreshTargetOrientation re-aims that target as the
 * view turns. ApplyMagneticCaptureField brakes and gently pulls the body while it is near the
 * target. The range and speed checks, the alignment and docking controllers, IsSettled and
 * SnapToTarget cover the final approach. The only state kept between calls is the last field
 * target, and only the editor gizmos read it.
 */
using UnityEngine;

/// <summary>
/// Converts a confirmed magnetic target into a safe physical docking pose and controls its final approach.
///
/// This script does not touch the NavMesh agent. It only calculates safe docking poses and controls the player after magnetic capture.
/// </summary>
[DisallowMultipleComponent]
public sealed class MagneticDockingMotor : MonoBehaviour
{
    /// <summary>
    /// Represents a stable physical target for magnetic docking.
    ///
    /// Rotation maps the player's local surface normal and physical look direction into world space.
    /// </summary>
    public struct DockingTarget
    {
        public MagneticSurface Surface;
        public Collider Collider;
        /// <summary>
        /// Point is the grapple's anchor on the surface, while Position is the capsule root placed
        /// off that point by GetRootPositionForSurface using surfaceClearance; every distance check
        /// measures to Position.
        /// </summary>
        public Vector3 Point;
        public Vector3 Normal;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    [Header("References")]
    [SerializeField] private SpaceflightMotor spaceflightMotor;
    [SerializeField] private SpaceflightRotationMotor rotationMotor;
    [SerializeField] private CapsuleGeometry capsuleGeometry;
    [SerializeField] private FirstPersonLookController lookController;
    [Header("Magnetic Capture Field")]
    [Tooltip("Distance at which the magnetic field begins braking the player.")]
    [SerializeField, Min(0.1f)] private float fieldStartDistance = 5.0f;
    [Tooltip("Distance at which the magnetic field reaches full braking strength.")]
    [SerializeField, Min(0.1f)] private float fieldFullStrengthDistance = 1.5f;
    [Tooltip("The player must enter this distance before magnetic boots can capture.")]
    [SerializeField, Min(0.1f)] private float captureDistance = 3.5f;
    [Tooltip("Maximum linear speed allowed to begin the final docking phase.")]
    [SerializeField, Min(0.1f)] private float maximumCaptureSpeed = 2.8f;
    [Tooltip("Maximum angular speed allowed to begin the final docking phase, in rad/s.")]
    [SerializeField, Min(0.1f)] private float maximumCaptureAngularSpeed = 1.8f;
    [Header("Magnetic Braking")]
    [Tooltip("Gentle acceleration toward the safe docking pose, in 1/s².")]
    [SerializeField, Min(0.0f)] private float magneticAttractionStrength = 0.15f;
    [Tooltip("Maximum acceleration toward the docking pose, in m/s².")]
    [SerializeField, Min(0.1f)] private float maximumAttractionAcceleration = 0.8f;
    [Tooltip("Linear velocity damping rate at full field strength, in 1/s.")]
    [SerializeField, Min(0.0f)] private float linearDampingRate = 0.75f;
    [Tooltip("Maximum linear braking acceleration, in m/s².")]
    [SerializeField, Min(0.1f)] private float maximumBrakingAcceleration = 4.5f;
    [Tooltip("Gentle angular damping rate. Kept low so WASD/QE rotation remains responsive.")]
    [SerializeField, Min(0.0f)] private float angularDampingRate = 0.12f;
    [Tooltip("Maximum angular braking acceleration, in rad/s².")]
    [SerializeField, Min(0.1f)] private float maximumAngularBrakingAcceleration = 0.2f;
    [Header("Docking")]
    [SerializeField, Min(0.1f)] private float dockingStartDistance = 2.5f;
    [SerializeField] private bool drawCaptureGizmos = true;
    [SerializeField, Min(0.0f)] private float surfaceClearance = 0.08f;
    [SerializeField, Min(0.01f)] private float positionTolerance = 0.08f;
    [SerializeField, Min(0.01f)] private float speedTolerance = 0.25f;
    [SerializeField, Min(0.1f)] private float positionResponse = 2.5f;
    [SerializeField, Min(0.1f)] private float maximumAcceleration = 8.0f;
    [SerializeField, Min(0.1f)] private float rotationResponse = 2.5f;
    [SerializeField, Min(0.1f)] private float maximumAngularAcceleration = 6.0f;
    [SerializeField, Min(0.01f)] private float angularSpeedTolerance = 0.15f;
    [SerializeField, Min(0.1f)] private float alignmentAngleTolerance = 2.0f;

    /// <summary>
    /// These two fields are written by ApplyMagneticCaptureField and read only by
    /// OnDrawGizmosSelected.
    /// </summary>
    private Vector3 lastCaptureTargetPosition;
    private bool hasCaptureTarget;

    private void OnValidate()
    {
        // Keeps the field distances ordered as full-strength ≤ start ≤ capture-floor: start 5 with
        // full 6 becomes full 5, and capture 1 with full 1.5 becomes capture 1.5; captureDistance
        // is not capped by fieldStartDistance.
        fieldFullStrengthDistance = Mathf.Min(fieldFullStrengthDistance, fieldStartDistance);
        captureDistance = Mathf.Max(captureDistance, fieldFullStrengthDistance);
    }

    private void Awake()
    {
        // Fills unassigned references from the same GameObject. The field, docking and settle
        // methods use spaceflightMotor and rotationMotor without null checks, so both must resolve
        // here or be assigned in the inspector.
        if (spaceflightMotor == null)
        {
            spaceflightMotor = GetComponent<SpaceflightMotor>();
        }

        if (rotationMotor == null)
        {
            rotationMotor = GetComponent<SpaceflightRotationMotor>();
        }

        if (capsuleGeometry == null)
        {
            capsuleGeometry = GetComponent<CapsuleGeometry>();
        }

        if (lookController == null)
        {
            lookController = GetComponent<FirstPersonLookController>();
        }
    }

    /// <summary>
    /// Builds the player's final rigid-body pose from a surface hit and the current camera direction.
    /// </summary>
    public bool TryCreateTarget(MagneticGrapple grapple, out DockingTarget target)
    {
        // On any failure the caller receives a default target and false.
        target = default;

        if (grapple == null ||
            !grapple.IsAttached ||
            !grapple.AnchorSupportsBoots ||
            capsuleGeometry == null ||
            lookController == null ||
            lookController.ViewTransform == null)
        {
            return false;
        }

        var normal = grapple.AnchorNormal.normalized;
        // The capsule's up axis becomes the surface normal, and its forward axis follows where the
        // camera looks, flattened onto the surface.
        var rotation = CalculateSurfaceRotation(normal, lookController.ViewTransform.forward);
        var position = capsuleGeometry.GetRootPositionForSurface(
            grapple.AnchorPoint,
            normal,
            rotation,
            surfaceClearance);

        // A pose that capsule geometry reports as blocked is rejected outright, so no target is
        // produced.
        if (!capsuleGeometry.IsPoseClear(
                position,
                rotation,
                grapple.AnchorCollider,
                null,
                0.92f))
        {
            return false;
        }

        target = new DockingTarget
        {
            Surface = grapple.AnchorSurface,
            Collider = grapple.AnchorCollider,
            Point = grapple.AnchorPoint,
            Normal = normal,
            Position = position,
            Rotation = rotation
        };

        return true;
    }

    /// <summary>
    /// Recalculates target orientation while mouse look changes so targeting and gravity direction remain coherent.
    /// </summary>
    public bool RefreshTargetOrientation(ref DockingTarget target)
    {
        if (lookController == null ||
            lookController.ViewTransform == null ||
            capsuleGeometry == null)
        {
            return false;
        }

        // Point, Normal, Surface and Collider stay as captured; only the orientation and the root
        // position that depends on it are recomputed.
        var rotation = CalculateSurfaceRotation(
            target.Normal,
            lookController.ViewTransform.forward);

        var position = capsuleGeometry.GetRootPositionForSurface(
            target.Point,
            target.Normal,
            rotation,
            surfaceClearance);

        if (!capsuleGeometry.IsPoseClear(
                position,
                rotation,
                target.Collider,
                null,
                0.92f))
        {
            return false;
        }

        // Both fields are written only after the clearance check passes, so a false return leaves
        // the caller's target unchanged.
        target.Rotation = rotation;
        target.Position = position;
        return true;
    }

    /// <summary>
    /// Applies a gentle field only while magnetic boots are held.
    ///
    /// This is deliberately an acceleration, not a rigid-body spring. It guides the
    /// player toward the surface without fighting thrusters at high speed.
    /// </summary>
    public float ApplyMagneticCaptureField(DockingTarget target)
    {
        // The target is recorded for gizmos even when the body is outside the field and no force
        // is applied.
        lastCaptureTargetPosition = target.Position;
        hasCaptureTarget = true;

        var distance = Vector3.Distance(transform.position, target.Position);
        // The arguments are reversed so influence grows as distance shrinks. With the defaults, 5
        // m or more gives 0, 1.5 m or less gives 1, and 3.25 m gives 0.5 before smoothing.
        var influence = Mathf.InverseLerp(
            fieldStartDistance,
            fieldFullStrengthDistance,
            distance);

        // SmoothStep eases the ramp at both ends: 0.25 becomes 3·0.0625 − 2·0.015625 = 0.15625,
        // while 0.5 stays 0.5.
        influence = Mathf.SmoothStep(0.0f, 1.0f, influence);

        // Outside the field no force or torque is applied and 0 is returned.
        if (influence <= 0.001f)
        {
            return 0.0f;
        }

        var toTarget = target.Position - transform.position;

        // Pull grows with displacement. At 4 m the influence is about 0.198, so the pull is
        // 4·0.15·0.198 ≈ 0.12 m/s², far below the 0.8 m/s² clamp.
        var attraction = toTarget *
            (magneticAttractionStrength * influence);

        attraction = Vector3.ClampMagnitude(
            attraction,
            maximumAttractionAcceleration);

        // Braking opposes the current velocity: 3 m/s at full influence gives 2.25 m/s², within
        // the 4.5 m/s² clamp.
        var braking = -spaceflightMotor.Velocity *
            (linearDampingRate * influence);

        braking = Vector3.ClampMagnitude(
            braking,
            maximumBrakingAcceleration);

        // The summed acceleration is multiplied by mass, so the field's effect does not depend on
        // the body's mass.
        spaceflightMotor.AddForce(
            (attraction + braking) * spaceflightMotor.MassKg);

        // Angular braking is kept weak and clamped to 0.2 rad/s², then converted to torque by the
        // rotation motor.
        var angularBraking = -rotationMotor.AngularVelocity *
            (angularDampingRate * influence);

        angularBraking = Vector3.ClampMagnitude(
            angularBraking,
            maximumAngularBrakingAcceleration);

        rotationMotor.AddTorque(
            rotationMotor.CalculateTorqueForAngularAcceleration(
                angularBraking));

        // The returned influence lies in 0..1 and is 0 outside fieldStartDistance.
        return influence;
    }

    public bool IsWithinCaptureRange(DockingTarget target)
    {
        return Vector3.Distance(transform.position, target.Position) <= captureDistance;
    }

    public bool IsSafeToBeginDocking(DockingTarget target)
    {
        // All three limits must hold, each inclusive, before the final approach is allowed.
        return IsWithinCaptureRange(target) &&
            spaceflightMotor.Speed <= maximumCaptureSpeed &&
            rotationMotor.AngularSpeed <= maximumCaptureAngularSpeed;
    }

    public float GetCaptureDistance(DockingTarget target)
    {
        return Vector3.Distance(transform.position, target.Position);
    }

    /// <summary>
    /// dockingStartDistance is not related to the field distances by OnValidate, so its ordering
    /// against captureDistance depends on inspector values.
    /// </summary>
    public bool IsWithinStartDistance(DockingTarget target)
    {
        return Vector3.Distance(transform.position, target.Position) <= dockingStartDistance;
    }

    /// <summary>
    /// Gently aligns the player to the surface while normal movement thrusters are suppressed.
    /// </summary>
    public void ApplyAlignment(DockingTarget target)
    {
        // Only torque is applied here; translation is left to whatever else acts on the motor.
        ApplyRotationControl(target.Rotation);
    }

    /// <summary>
    /// Applies final positional and rotational control toward the safe surface pose.
    /// </summary>
    public void ApplyDockingControl(DockingTarget target)
    {
        var positionError = target.Position - transform.position;

        // This is a critically damped spring, a = ω²·e − 2ω·v. With ω = 2.5, a 1 m error at rest
        // gives 6.25 m/s², while a 2 m error gives 12.5 m/s², which is clamped to 8.
        var acceleration =
            positionError * positionResponse * positionResponse
            - spaceflightMotor.Velocity * (2.0f * positionResponse);

        acceleration = Vector3.ClampMagnitude(
            acceleration,
            maximumAcceleration);

        spaceflightMotor.AddForce(acceleration * spaceflightMotor.MassKg);
        ApplyRotationControl(target.Rotation);
    }

    public bool IsSettled(DockingTarget target)
    {
        // The rotation error is an angle in radians, and it is compared against the degree
        // tolerance converted to radians (2° ≈ 0.035 rad).
        var rotationError = CalculateRotationError(target.Rotation, transform.rotation).magnitude;

        return Vector3.Distance(transform.position, target.Position) <= positionTolerance &&
            spaceflightMotor.Velocity.magnitude <= speedTolerance &&
            rotationMotor.AngularSpeed <= angularSpeedTolerance &&
            rotationError <= alignmentAngleTolerance * Mathf.Deg2Rad;
    }

    public void SnapToTarget(DockingTarget target)
    {
        // Teleports the body to the exact pose and then clears pending forces, linear velocity and
        // angular velocity, so the body rests there with no leftover motion.
        transform.SetPositionAndRotation(
            target.Position,
            target.Rotation);

        spaceflightMotor.ClearAccumulatedForces();
        spaceflightMotor.SetVelocity(Vector3.zero);
        rotationMotor.ResetRotationVelocity();
    }

    private void ApplyRotationControl(Quaternion targetRotation)
    {
        var rotationError = CalculateRotationError(targetRotation, transform.rotation);

        // This uses the same critically damped law as the position control, applied to the
        // rotation vector from CalculateRotationError.
        var angularAcceleration =
            rotationError * rotationResponse * rotationResponse
            - rotationMotor.AngularVelocity * (2.0f * rotationResponse);

        angularAcceleration = Vector3.ClampMagnitude(
            angularAcceleration,
            maximumAngularAcceleration);

        rotationMotor.AddTorque(
            rotationMotor.CalculateTorqueForAngularAcceleration(angularAcceleration));
    }

    private Quaternion CalculateSurfaceRotation(Vector3 normal, Vector3 preferredForward)
    {
        // Looking straight at the surface projects to almost nothing (squared length below 0.001),
        // so the body's current forward is tried next, then world up.
        var forward = Vector3.ProjectOnPlane(preferredForward, normal);

        if (forward.sqrMagnitude < 0.001f)
        {
            forward = Vector3.ProjectOnPlane(transform.forward, normal);
        }

        if (forward.sqrMagnitude < 0.001f)
        {
            forward = Vector3.ProjectOnPlane(Vector3.up, normal);
        }

        // LookRotation with the normal as up maps local up to the surface normal and local forward
        // to the projected direction.
        return Quaternion.LookRotation(forward.normalized, normal.normalized);
    }

    private void OnDrawGizmosSelected()
    {
        // Nothing is drawn until ApplyMagneticCaptureField has run at least once.
        if (!drawCaptureGizmos || !hasCaptureTarget)
        {
            return;
        }

        // Three spheres around the last target show where braking begins, where it reaches full
        // strength, and the capture range.
        Gizmos.color = new Color(1.0f, 0.55f, 0.08f, 0.7f);
        Gizmos.DrawWireSphere(lastCaptureTargetPosition, fieldStartDistance);

        Gizmos.color = new Color(1.0f, 0.30f, 0.05f, 0.9f);
        Gizmos.DrawWireSphere(lastCaptureTargetPosition, fieldFullStrengthDistance);

        Gizmos.color = new Color(0.10f, 0.85f, 1.0f, 0.9f);
        Gizmos.DrawWireSphere(lastCaptureTargetPosition, captureDistance);
    }

    private static Vector3 CalculateRotationError(
        Quaternion desiredRotation,
        Quaternion currentRotation)
    {
        // This is the world-space rotation that carries the current orientation onto the desired
        // one.
        var rotationError = desiredRotation * Quaternion.Inverse(currentRotation);

        rotationError.ToAngleAxis(out var angleInDegrees, out var axis);

        // ToAngleAxis returns an angle from 0 to 360. Mapping 270° to −90° about the same axis
        // makes the controller turn the short way.
        if (angleInDegrees > 180.0f)
        {
            angleInDegrees -= 360.0f;
        }

        // A near-identity error yields a zero vector rather than a normalized degenerate axis.
        if (axis.sqrMagnitude < 0.0001f ||
            Mathf.Abs(angleInDegrees) < 0.0001f)
        {
            return Vector3.zero;
        }

        // The result is a rotation vector, axis times angle in radians: a 90° error about up
        // becomes (0, 1.571, 0).
        return axis.normalized * (angleInDegrees * Mathf.Deg2Rad);
    }
}
