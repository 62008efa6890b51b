using UnityEngine;

/// <summary>
/// Tracks angular velocity and orientation during collisions.
/// </summary>
[DisallowMultipleComponent]
public class SpaceflightRotationMotor : MonoBehaviour
{
    [Header("Rotational Physics")]
    [Tooltip("Момент инерции вокруг локальных осей X, Y, Z, кг*м².")]
    [SerializeField] private Vector3 inertiaTensorKgM2 = new Vector3(25.0f, 5.0f, 25.0f);

    [Tooltip("Ограничение угловой скорости, рад/с.")]
    [SerializeField, Min(0.1f)] private float maxAngularSpeedRadS = 3.0f;

    [Tooltip("Пассивное игровое затухание. 0 = вращение сохраняется.")]
    [SerializeField, Min(0.0f)] private float angularDamping = 0.0f;

    private Vector3 angularVelocity;
    private Vector3 accumulatedTorque;

    public Vector3 AngularVelocity => angularVelocity;
    public float AngularSpeed => angularVelocity.magnitude;

    /// <summary>
    /// Accumulates a torque (newton-meters) for the next fixed simulation step.
    /// </summary>
    public void AddTorque(Vector3 torqueWorld)
    {
        accumulatedTorque += torqueWorld;
    }

    /// <summary>
    /// Converts a world-space angular acceleration (rad/s²) into the required world torque.
    /// </summary>
    public Vector3 CalculateTorqueForAngularAcceleration(Vector3 angularAccelerationWorld)
    {
        Vector3 localValue = transform.InverseTransformDirection(angularAccelerationWorld);

        Vector3 localResult = new Vector3(
            localValue.x * Mathf.Max(inertiaTensorKgM2.x, 0.01f),
            localValue.y * Mathf.Max(inertiaTensorKgM2.y, 0.01f),
            localValue.z * Mathf.Max(inertiaTensorKgM2.z, 0.01f)
        );

        return transform.TransformDirection(localResult);
    }

    /// <summary>
    /// Executes a fixed-time rotational integration step.
    /// Uses exponential-map rotation integration to preserve curved motion.
    /// </summary>
    public void Simulate(float deltaTime)
    {
        if (deltaTime <= 0.0f)
        {
            return;
        }

        Vector3 angularAcceleration = ApplyInverseInertiaTensorWorld(accumulatedTorque);
        angularVelocity += angularAcceleration * deltaTime;
        accumulatedTorque = Vector3.zero;

        if (angularDamping > 0.0f)
        {
            angularVelocity *= Mathf.Exp(-angularDamping * deltaTime);
        }

        angularVelocity = Vector3.ClampMagnitude(angularVelocity, maxAngularSpeedRadS);

        float speedRadS = angularVelocity.magnitude;
        if (speedRadS < 0.00001f)
        {
            return;
        }

        Quaternion deltaRotation = Quaternion.AngleAxis(
            speedRadS * deltaTime * Mathf.Rad2Deg,
            angularVelocity / speedRadS
        );

        transform.rotation = deltaRotation * transform.rotation;
    }

    /// <summary>
    /// Computes velocity of a point attached to this rigid body.
    /// </summary>
    public Vector3 GetVelocityAtPoint(Vector3 linearVelocity, Vector3 worldPoint)
    {
        Vector3 relativePoint = worldPoint - transform.position;
        return linearVelocity + Vector3.Cross(angularVelocity, relativePoint);
    }

    /// <summary>
    /// Calculates the effective inverse mass implied by this rigid body's position
    /// and inertia tensor for a contact along the supplied normal.
    /// </summary>
    public float CalculateEffectiveInverseMass(Vector3 worldPoint, Vector3 normal, float massKg)
    {
        Vector3 relativePoint = worldPoint - transform.position;
        Vector3 angularImpulsePerImpulse = Vector3.Cross(relativePoint, normal);
        Vector3 angularVelocityChangePerImpulse = ApplyInverseInertiaTensorWorld(angularImpulsePerImpulse);

        float angularMassTerm = Vector3.Dot(
            normal,
            Vector3.Cross(angularVelocityChangePerImpulse, relativePoint)
        );

        return Mathf.Max((1.0f / Mathf.Max(massKg, 0.01f)) + angularMassTerm, 0.0001f);
    }

    /// <summary>
    /// Applies an impulse at a world point to update angular velocity.
    /// </summary>
    public void ApplyImpulseAtPoint(Vector3 impulseWorld, Vector3 worldPoint)
    {
        Vector3 relativePoint = worldPoint - transform.position;
        Vector3 angularImpulse = Vector3.Cross(relativePoint, impulseWorld);
        angularVelocity += ApplyInverseInertiaTensorWorld(angularImpulse);
        angularVelocity = Vector3.ClampMagnitude(angularVelocity, maxAngularSpeedRadS);
    }

    /// <summary>
    /// Resets angular velocity and accumulated torque.
    /// </summary>
    public void ResetRotationVelocity()
    {
        angularVelocity = Vector3.zero;
        accumulatedTorque = Vector3.zero;
    }

    // ==================== Private Methods ====================

    private Vector3 ApplyInverseInertiaTensorWorld(Vector3 worldValue)
    {
        Vector3 localValue = transform.InverseTransformDirection(worldValue);

        localValue = new Vector3(
            localValue.x / Mathf.Max(inertiaTensorKgM2.x, 0.01f),
            localValue.y / Mathf.Max(inertiaTensorKgM2.y, 0.01f),
            localValue.z / Mathf.Max(inertiaTensorKgM2.z, 0.01f)
        );

        return transform.TransformDirection(localValue);
    }
}
