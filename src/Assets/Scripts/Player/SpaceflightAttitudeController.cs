/*
 * Converts the W/S, A/D and E/Q keys into pitch, yaw and roll torque on the rotation motor. When
 * no key is held and stabilization is on, it instead brakes the current spin. Keys are sampled in
 * Update, and the latest sample is used by every physics step until the next one.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[DefaultExecutionOrder(-100)]
[DisallowMultipleComponent]
public class SpaceflightAttitudeController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private SpaceflightRotationMotor rotationMotor;

    [Header("Control Torque")]
    [Tooltip("Управляющий момент при наклоне, Н*м.")]
    [SerializeField, Min(0f)] private float pitchTorqueNm = 8f;

    [Tooltip("Управляющий момент при развороте, Н*м.")]
    [SerializeField, Min(0f)] private float yawTorqueNm = 3f;

    [Tooltip("Управляющий момент при крене, Н*м.")]
    [SerializeField, Min(0f)] private float rollTorqueNm = 8f;

    [Header("Stabilization")]
    [Tooltip("Скорость гашения угловой скорости, 1/с.")]
    [SerializeField, Min(0f)] private float stabilizationResponse = 2.5f;

    [Tooltip("Максимальное угловое ускорение стабилизации, рад/с².")]
    [SerializeField, Min(0.1f)] private float maxStabilizationAcceleration = 3.5f;

    private Vector3 rotationInput;
    /// <summary>
    /// On by default, so spin is damped unless other code calls SetStabilizationActive(false).
    /// </summary>
    private bool stabilizationHeld = true;

    public void SetStabilizationActive(bool active)
    {
        stabilizationHeld = active;
    }

    private void Awake()
    {
        if (rotationMotor == null)
            rotationMotor = GetComponent<SpaceflightRotationMotor>();

        if (rotationMotor == null)
        {
            Debug.LogError(
                "SpaceflightAttitudeController: не найден SpaceflightRotationMotor.",
                this);

            enabled = false;
        }
    }

    private void Update()
    {
        ReadRotationInput();
    }

    private void FixedUpdate()
    {
        if (rotationMotor == null)
            return;

        // While any key is held, no stabilizing torque is added.
        if (rotationInput.sqrMagnitude > 0.0001f)
        {
            ApplyRotationControl();
            return;
        }

        if (stabilizationHeld)
            ApplyStabilization();
    }

    private void ReadRotationInput()
    {
        rotationInput = Vector3.zero;

        if (Keyboard.current == null)
            return;

        float pitch = 0f;
        float yaw = 0f;
        float roll = 0f;

        if (Keyboard.current.wKey.isPressed)
            pitch += 1f;

        if (Keyboard.current.sKey.isPressed)
            pitch -= 1f;

        if (Keyboard.current.dKey.isPressed)
            yaw += 1f;

        if (Keyboard.current.aKey.isPressed)
            yaw -= 1f;

        if (Keyboard.current.eKey.isPressed)
            roll += 1f;

        if (Keyboard.current.qKey.isPressed)
            roll -= 1f;

        // Opposite keys cancel, and diagonals are scaled down: W with D gives about (0.71, 0.71,
        // 0), so each axis gets about 71% of its torque.
        rotationInput = Vector3.ClampMagnitude(new Vector3(pitch, yaw, roll), 1f);
    }

    private void ApplyRotationControl()
    {
        // With the defaults, full input gives 8 N·m for pitch and roll and 3 N·m for yaw, along
        // the body's current axes.
        Vector3 pitchTorque = -transform.right * rotationInput.x * pitchTorqueNm;
        Vector3 yawTorque = transform.up * rotationInput.y * yawTorqueNm;
        Vector3 rollTorque = transform.forward * rotationInput.z * rollTorqueNm;

        rotationMotor.AddTorque(pitchTorque + yawTorque + rollTorque);
    }

    private void ApplyStabilization()
    {
        // At 1 rad/s with response 2.5 this asks for 2.5 rad/s², and from 1.4 rad/s upward it is
        // capped at 3.5 rad/s².
        Vector3 desiredAcceleration = -rotationMotor.AngularVelocity * stabilizationResponse;
        desiredAcceleration = Vector3.ClampMagnitude(
            desiredAcceleration,
            maxStabilizationAcceleration);

        // Unlike manual control's fixed torques, stabilization is set as an acceleration and
        // converted by the motor.
        Vector3 torque =
            rotationMotor.CalculateTorqueForAngularAcceleration(
                desiredAcceleration);

        rotationMotor.AddTorque(torque);
    }
}
