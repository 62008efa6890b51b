/*
 * Reads WASD into a clamped 2D input each frame and turns it into movement along the current
 * surface. GetMoveDirection projects the view's forward onto the surface plane and derives right
 * from the normal, returning a unit direction. CalculateVelocity eases the planar velocity toward
 * that direction times moveSpeed, and ApplyGrappleSteering pushes a SpaceflightMotor along it.
 * Nothing moves until SetInputEnabled(true) is called.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Drives first-person movement while the capsule remains constrained to the
/// current surface.
/// </summary>
[DefaultExecutionOrder(20)]
[DisallowMultipleComponent]
public sealed class SurfaceMovementMotor : MonoBehaviour
{
    [Header("Movement")]
    [Min(0.1f)]
    [SerializeField] private float moveSpeed = 2.2f;

    [Min(0.1f)]
    [SerializeField] private float acceleration = 8f;

    [Header("References")]
    [SerializeField] private FirstPersonLookController lookController;

    [Header("Grapple Steering")]
    [Tooltip("Acceleration available for steering while attached to a magnetic grapple anchor.")]
    [Min(0f)]
    [SerializeField] private float grappleSteeringAcceleration = 2.5f;

    private Vector2 moveInput;
    private bool inputEnabled;

    public void SetInputEnabled(bool value)
    {
        inputEnabled = value;

        // Clearing the stored input stops movement at once, before the next Update runs.
        if (!value)
            moveInput = Vector2.zero;
    }

    private void Awake()
    {
        if (lookController == null)
            lookController = GetComponent<FirstPersonLookController>();
    }

    private void Update()
    {
        if (!inputEnabled || Keyboard.current == null)
        {
            moveInput = Vector2.zero;
            return;
        }

        float horizontal = 0f;
        float vertical = 0f;

        if (Keyboard.current.aKey.isPressed)
            horizontal -= 1f;

        if (Keyboard.current.dKey.isPressed)
            horizontal += 1f;

        if (Keyboard.current.sKey.isPressed)
            vertical -= 1f;

        if (Keyboard.current.wKey.isPressed)
            vertical += 1f;

        // Opposite keys cancel to zero, and a diagonal such as (1,1) becomes about (0.707,0.707).
        moveInput = Vector2.ClampMagnitude(new Vector2(horizontal, vertical), 1f);
    }

    public Vector3 GetMoveDirection(Vector3 surfaceNormal)
    {
        if (!inputEnabled || moveInput.sqrMagnitude < 0.0001f)
            return Vector3.zero;

        Vector3 normal = surfaceNormal.normalized;
        Transform viewTransform = lookController != null
            ? lookController.ViewTransform
            : null;

        Vector3 forward = viewTransform != null
            ? Vector3.ProjectOnPlane(viewTransform.forward, normal)
            : Vector3.ProjectOnPlane(transform.forward, normal);

        // Looking straight along the normal, for example down at the floor, leaves almost no
        // projected forward, so the body's forward and then right × normal are used as fallbacks.
        if (forward.sqrMagnitude < 0.001f)
            forward = Vector3.ProjectOnPlane(transform.forward, normal);

        if (forward.sqrMagnitude < 0.001f)
            forward = Vector3.Cross(transform.right, normal);

        forward.Normalize();

        // Forward already lies in the plane, so normal × forward does too; the projection only
        // removes numeric drift.
        Vector3 right = Vector3.ProjectOnPlane(
            Vector3.Cross(normal, forward),
            normal);

        if (right.sqrMagnitude < 0.001f)
            right = Vector3.Cross(normal, forward);

        right.Normalize();

        Vector3 direction = (forward * moveInput.y) + (right * moveInput.x);

        // Normalising makes the returned speed independent of input magnitude; only the signs of
        // the keys matter.
        return direction.sqrMagnitude > 0.001f
            ? direction.normalized
            : Vector3.zero;
    }

    public void ApplyGrappleSteering(
        Vector3 surfaceNormal,
        SpaceflightMotor motor)
    {
        if (!inputEnabled || motor == null || grappleSteeringAcceleration <= 0f)
            return;

        Vector3 direction = GetMoveDirection(surfaceNormal);

        if (direction.sqrMagnitude < 0.001f)
            return;

        // The force is mass times grappleSteeringAcceleration; for example, 2.5 with an 80 kg mass
        // gives 200.
        motor.AddForce(direction * (grappleSteeringAcceleration * motor.MassKg));
    }

    public Vector3 CalculateVelocity(
        Vector3 surfaceNormal,
        Vector3 currentVelocity,
        float deltaTime)
    {
        Vector3 normal = surfaceNormal.normalized;

        // Any velocity along the normal is dropped, so the result always lies in the surface
        // plane.
        Vector3 planarVelocity = Vector3.ProjectOnPlane(
            currentVelocity,
            normal);

        Vector3 desired = GetMoveDirection(normal) * moveSpeed;

        // Each call changes the velocity by at most acceleration × deltaTime. With 8 and 0.02 s
        // that is 0.16 per step, so reaching 2.2 from rest takes about 14 steps. With no input the
        // target is zero, so it slows down at the same rate.
        return Vector3.MoveTowards(
            planarVelocity,
            desired,
            acceleration * deltaTime);
    }
}
