using UnityEngine;

/// <summary>
/// Central movement system for spaceflight. All force accumulation and physics resolution
/// happens here in FixedUpdate to prevent execution-order-dependent behavior.
/// Forces are accumulated by Flight, Jump, Gravity modules and applied once per physics tick.
/// </summary>
[DisallowMultipleComponent]
public class SpaceflightMotor : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private FirstPersonLookController lookController;
    [SerializeField] private SpaceflightCollisionSolver collisionSolver;
    [SerializeField] private SpaceflightRotationMotor rotationMotor;

    [Header("Physical Properties")]
    [Tooltip("Масса персонажа в килограммах.")]
    [SerializeField, Min(1.0f)] private float massKg = 100.0f;

    private Vector3 velocity;
    private Vector3 accumulatedForce;

    public Vector3 Velocity => velocity;
    public float Speed => velocity.magnitude;
    public float MassKg => massKg;

    private void Awake()
    {
        // Cache components if not assigned
        if (lookController == null)
        {
            lookController = GetComponent<FirstPersonLookController>();
        }
        if (collisionSolver == null)
        {
            collisionSolver = GetComponent<SpaceflightCollisionSolver>();
        }
        if (rotationMotor == null)
        {
            rotationMotor = GetComponent<SpaceflightRotationMotor>();
        }

        if (lookController == null || collisionSolver == null || rotationMotor == null)
        {
            Debug.LogError("SpaceflightMotor: отсутствуют необходимые компоненты. Проверь FirstPersonLookController, SpaceflightCollisionSolver и SpaceflightRotationMotor.", this);
            enabled = false;
        }
    }

    /// <summary>
    /// Physics step: integrate acceleration from accumulated forces, update rotation,
    /// then resolve collisions and apply final movement. All in fixed deltaTime.
    /// </summary>
    private void FixedUpdate()
    {
        float deltaTime = Time.fixedDeltaTime;

        // Integrate accumulated force into velocity: a = F / m
        Vector3 acceleration = accumulatedForce / Mathf.Max(massKg, 0.01f);
        velocity += acceleration * deltaTime;
        accumulatedForce = Vector3.zero;

        // Update rotational motor (angular velocity and transform rotation)
        rotationMotor.Simulate(deltaTime);

        // Resolve collisions (modifies velocity on contact response)
        collisionSolver.Move(ref velocity, deltaTime, massKg);
    }

    /// <summary>
    /// Accumulates a force (newtons) for the next FixedUpdate step.
    /// Call this from Flight, Jump, Gravity modules during Update.
    /// </summary>
    public void AddForce(Vector3 forceNewtons)
    {
        accumulatedForce += forceNewtons;
    }

    /// <summary>
    /// Resets accumulated force to zero (if needed).
    /// </summary>
    public void ClearAccumulatedForces()
    {
        accumulatedForce = Vector3.zero;
    }

    /// <summary>
    /// Sets velocity directly (for cases like respawn or reset).
    /// </summary>
    public void SetVelocity(Vector3 newVelocity)
    {
        velocity = newVelocity;
    }

    /// <summary>
    /// Applies an immediate impulse (instantaneous momentum change).
    /// </summary>
    public void ApplyImpulse(Vector3 impulseNewtonSeconds)
    {
        velocity += impulseNewtonSeconds / Mathf.Max(massKg, 0.01f);
    }
}
