using UnityEngine;

/// <summary>
/// Adds a small, limited correction so the visible launcher partially
/// follows the first-person crosshair without leaving the avatar's body.
/// </summary>
[DefaultExecutionOrder(100)]
[DisallowMultipleComponent]
public sealed class CatWeaponAimRig : MonoBehaviour
{
    [Header("Aim Limits")]
    [SerializeField, Range(0f, 80f)] float maximumAimCorrectionAngle = 38f;
    [SerializeField, Min(1f)] float aimCorrectionSpeed = 260f;

    [Header("References")]
    [SerializeField] Transform upperArm;
    [SerializeField] Transform muzzle;
    [SerializeField] Transform viewTransform;

    Quaternion currentCorrection = Quaternion.identity;

    void LateUpdate()
    {
        if (upperArm == null || muzzle == null || viewTransform == null) return;

        var fromMuzzle = muzzle.forward;
        var toView = viewTransform.forward;
        if (fromMuzzle.sqrMagnitude < .0001f || toView.sqrMagnitude < .0001f) return;

        var target = Quaternion.FromToRotation(fromMuzzle.normalized, toView.normalized);
        // Limit correction heavily: the launcher should subtly point where the
        // player is aiming without visibly leaving the avatar's arm.
        target = Quaternion.RotateTowards(Quaternion.identity, target, maximumAimCorrectionAngle);
        currentCorrection = Quaternion.RotateTowards(
            currentCorrection,
            target,
            aimCorrectionSpeed * Time.deltaTime
        );
        upperArm.rotation = currentCorrection * upperArm.rotation;
    }

    public void SetReferences(Transform arm, Transform launcherMuzzle, Transform view)
    {
        upperArm = arm;
        muzzle = launcherMuzzle;
        viewTransform = view;
    }
}
