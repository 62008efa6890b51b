/*
 * Turns mouse movement into pitch and yaw of the camera pivot, clamped to a local range around the
 * body, and handles cursor capture. In surface look mode, yaw is held to a small headroom and any
 * mouse yaw beyond it rotates the whole object about the stored surface normal. Other code reads
 * LocalYaw and LocalPitch and calls CompensateBodyRotation or CompensateBodyYaw after the body
 * turns, so the view keeps its direction; both do nothing in surface mode.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Мышиное управление взглядом от первого лица.
/// Камера наклоняется вверх-вниз и слегка поворачивается влево-вправо.
/// </summary>
[DisallowMultipleComponent]
public sealed class FirstPersonLookController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Transform cameraPivot;

    [Header("Mouse Look")]
    [Tooltip("Mouse sensitivity.")]
    [SerializeField, Min(0.01f)] private float mouseSensitivity = 0.08f;

    [Tooltip("Maximum vertical camera angle.")]
    [SerializeField, Range(30f, 89f)] private float maxPitch = 85f;

    [Tooltip("Maximum local yaw while in free flight.")]
    [SerializeField, Range(20f, 90f)] private float maxYawAngle = 45f;

    [Header("Magnetic Surface Look")]
    [Tooltip("Small local yaw allowance before the attached body follows the mouse.")]
    [SerializeField, Range(0f, 30f)] private float surfaceYawHeadroomDegrees = 7f;

    /// <summary>
    /// Axis for turning the body in surface mode; SetSurfaceLookMode keeps the previous value when
    /// given a near-zero normal.
    /// </summary>
    private Vector3 surfaceLookNormal = Vector3.up;

    private float yaw;
    private float pitch;
    private bool surfaceLookMode;
    /// <summary>
    /// Static, so it applies to every instance; while it is true, a click does not recapture the
    /// cursor.
    /// </summary>
    private static bool pointerCaptureSuppressed;

    public static void SetPointerCaptureSuppressed(bool suppressed)
    {
        pointerCaptureSuppressed = suppressed;
    }

    public Transform ViewTransform => cameraPivot;

    public float LocalYaw => yaw;
    public float LocalPitch => pitch;
    public bool IsSurfaceLookMode => surfaceLookMode;

    public void SetSurfaceLookMode(bool enabled, Vector3 surfaceNormal)
    {
        surfaceLookMode = enabled;
        if (surfaceNormal.sqrMagnitude > 0.001f)
            surfaceLookNormal = surfaceNormal.normalized;
    }

    public void CompensateBodyRotation(Quaternion previousBodyRotation, Quaternion currentBodyRotation)
    {
        if (surfaceLookMode || cameraPivot == null)
            return;

        // Applied to the pivot's local forward, this gives the same world direction expressed in
        // the new body frame.
        Quaternion worldRotationDelta = Quaternion.Inverse(currentBodyRotation) * previousBodyRotation;
        Vector3 rotatedForward = worldRotationDelta * cameraPivot.localRotation * Vector3.forward;
        if (rotatedForward.sqrMagnitude < 0.0001f)
            return;

        rotatedForward.Normalize();

        // Roll is dropped here: forward (0.5, 0, 0.866) gives yaw 30° and pitch 0, and a positive
        // y gives negative pitch because a positive X euler angle tilts the view down.
        float compensatedYaw = Mathf.Atan2(rotatedForward.x, rotatedForward.z) * Mathf.Rad2Deg;
        float compensatedPitch = -Mathf.Asin(Mathf.Clamp(rotatedForward.y, -1f, 1f)) * Mathf.Rad2Deg;
        // If the body turns further than these limits, the camera stops at the edge and turns with
        // the body.
        yaw = Mathf.Clamp(compensatedYaw, -maxYawAngle, maxYawAngle);
        pitch = Mathf.Clamp(compensatedPitch, -maxPitch, maxPitch);
        cameraPivot.localRotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    public void CompensateBodyYaw(float bodyYawDegrees)
    {
        if (surfaceLookMode || cameraPivot == null || Mathf.Abs(bodyYawDegrees) < 0.0001f)
            return;

        // If the body yaws 5° right, local yaw drops by 5°, so the view stays still.
        yaw = Mathf.Clamp(yaw - bodyYawDegrees, -maxYawAngle, maxYawAngle);
        cameraPivot.localRotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    private void Awake()
    {
        if (cameraPivot == null)
        {
            // Falls back to a direct child named CameraPivot.
            Transform found = transform.Find("CameraPivot");
            if (found != null)
                cameraPivot = found;
        }

        if (cameraPivot == null)
        {
            Debug.LogError(
                "FirstPersonLookController: CameraPivot was not found.",
                this);

            enabled = false;
            return;
        }

        Vector3 angles = cameraPivot.localEulerAngles;

        // Euler angles come back in 0..360, so 350° becomes -10° and the clamps work on signed
        // values.
        yaw = NormalizeAngle(angles.y);
        pitch = NormalizeAngle(angles.x);
    }

    private void OnEnable()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void OnDisable()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void Update()
    {
        ReadLookInput();
    }

    private void ReadLookInput()
    {
        if (Mouse.current == null)
            return;

        var keyboard = Keyboard.current;
        // Escape frees the cursor and skips look for this frame; look resumes only after a click
        // recaptures the cursor.
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }

        if (Cursor.lockState != CursorLockMode.Locked)
        {
            if (!pointerCaptureSuppressed &&
                Mouse.current.leftButton.wasPressedThisFrame)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            return;
        }

        Vector2 mouseDelta = Mouse.current.delta.ReadValue();

        float desiredYaw = yaw + mouseDelta.x * mouseSensitivity;
        pitch -= mouseDelta.y * mouseSensitivity;

        float availableYaw = surfaceLookMode ? surfaceYawHeadroomDegrees : maxYawAngle;
        float clampedLocalYaw = Mathf.Clamp(desiredYaw, -availableYaw, availableYaw);
        // In surface mode with 7° headroom, yaw 5° plus a 4° mouse step gives desired 9°, so local
        // yaw becomes 7° and the 2° overflow turns the body.
        float yawOverflow = desiredYaw - clampedLocalYaw;
        yaw = clampedLocalYaw;

        if (surfaceLookMode && Mathf.Abs(yawOverflow) > 0.0001f)
        {
            Vector3 normal = surfaceLookNormal.sqrMagnitude > 0.001f
                ? surfaceLookNormal.normalized
                : transform.up;
            // Rotating about the surface normal turns the object in place on the surface, with
            // local yaw pinned at the headroom edge.
            transform.rotation = Quaternion.AngleAxis(yawOverflow, normal) * transform.rotation;
        }

        // Pitch has no overflow path and stops at ±maxPitch in both modes.
        pitch = Mathf.Clamp(pitch, -maxPitch, maxPitch);

        cameraPivot.localRotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    private static float NormalizeAngle(float angle)
    {
        return angle > 180f ? angle - 360f : angle;
    }
}
