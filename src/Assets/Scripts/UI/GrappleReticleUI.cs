/*
 * Each frame after other updates, reads MagneticGrapple's attach and aim state and picks one of
 * four reticle colours. It eases a stored colour toward that choice and paints every reticle
 * graphic with it. It then refreshes the distance label, which reuses the eased colour, and the
 * reachability indicator. If no grapple is found, Awake disables the component, and SetGrapple
 * re-enables it.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives the Canvas crosshair colour, distance readout and reachability
/// indicator from the target state exposed by MagneticGrapple.
/// </summary>
[DisallowMultipleComponent]
public sealed class GrappleReticleUI : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private MagneticGrapple grapple;
    [SerializeField] private Graphic[] reticleGraphics;
    [SerializeField] private CanvasGroup reticleCanvasGroup;
    [SerializeField] private Text distanceLabel;
    [SerializeField] private Graphic reachabilityIndicator;

    [Header("Reticle Colours")]
    [SerializeField] private Color idleColor = new Color(0.92f, 0.96f, 1f, 0.9f);
    [SerializeField] private Color validTargetColor = new Color(1f, 0.48f, 0.12f, 1f);
    [SerializeField] private Color invalidTargetColor = new Color(1f, 0.22f, 0.18f, 1f);
    [SerializeField] private Color attachedColor = new Color(0.20f, 0.82f, 1f, 1f);
    [SerializeField] private Color reachableIndicatorColor = new Color(0.20f, 0.82f, 1f, 1f);

    [Header("Behaviour")]
    [SerializeField, Min(0f)] private float colourBlendSpeed = 14f;
    [SerializeField] private bool hideWhenCursorUnlocked = true;

    /// <summary>
    /// Carried between frames so each blend starts where the last one ended; begins at idleColor.
    /// </summary>
    private Color currentColor;

    private void Awake()
    {
        if (grapple == null) grapple = FindFirstObjectByType<MagneticGrapple>();
        currentColor = idleColor;

        if (distanceLabel != null)
        {
            distanceLabel.text = string.Empty;
            distanceLabel.enabled = false;
        }
        if (reachabilityIndicator != null)
            reachabilityIndicator.enabled = false;

        if (grapple == null)
        {
            Debug.LogError("GrappleReticleUI: assign a MagneticGrapple in the Inspector.", this);
            // Disabling stops LateUpdate until SetGrapple supplies a grapple.
            enabled = false;
        }
    }

    private void LateUpdate()
    {
        if (grapple == null) return;

        Color target;
        // Being attached wins over any aim state; an aim hit is valid or invalid by
        // CanAttachToAim, and no hit means idle.
        if (grapple.IsAttached)
            target = attachedColor;
        else if (grapple.HasAimHit && grapple.CanAttachToAim)
            target = validTargetColor;
        else if (grapple.HasAimHit)
            target = invalidTargetColor;
        else
            target = idleColor;

        // Frame-rate-independent smoothing: at speed 14 and a 1/60 s frame, blend = 1 - e^-0.233 ≈
        // 0.21, closing about a fifth of the gap per frame. Unscaled time keeps easing while
        // timeScale is 0, and a speed of 0 snaps straight to the target.
        float blend = colourBlendSpeed <= 0f
            ? 1f
            : 1f - Mathf.Exp(-colourBlendSpeed * Time.unscaledDeltaTime);
        currentColor = Color.Lerp(currentColor, target, blend);

        if (reticleGraphics != null)
        {
            for (int i = 0; i < reticleGraphics.Length; i++)
            {
                if (reticleGraphics[i] != null)
                    reticleGraphics[i].color = currentColor;
            }
        }

        UpdateDistanceReadout();
        UpdateReachabilityIndicator();

        if (reticleCanvasGroup != null)
        {
            // The group never blocks raycasts or takes input, so it cannot catch clicks meant for
            // other UI.
            bool visible = !hideWhenCursorUnlocked || Cursor.lockState == CursorLockMode.Locked;
            reticleCanvasGroup.alpha = visible ? 1f : 0f;
            reticleCanvasGroup.blocksRaycasts = false;
            reticleCanvasGroup.interactable = false;
        }
    }

    /// <summary>
    /// Shows the aim distance while aiming and the rope length while attached.
    /// Hidden when nothing is targeted.
    /// </summary>
    private void UpdateDistanceReadout()
    {
        if (distanceLabel == null) return;

        bool showDistance = grapple.IsAttached || grapple.HasAimHit;
        distanceLabel.enabled = showDistance;
        if (!showDistance)
        {
            distanceLabel.text = string.Empty;
            return;
        }

        // Negative values clamp to 0, and invariant culture keeps a dot separator, so 12.345 shows
        // as "12.3 m".
        float metres = grapple.IsAttached
            ? grapple.RopeLength
            : grapple.AimDistance;
        string text = Mathf.Max(0f, metres)
            .ToString("0.0", CultureInfo.InvariantCulture) + " m";
        // Writing only on change avoids rebuilding the label every frame.
        if (distanceLabel.text != text) distanceLabel.text = text;
        distanceLabel.color = currentColor;
    }

    private void UpdateReachabilityIndicator()
    {
        if (reachabilityIndicator == null) return;
        bool show = !grapple.IsAttached && grapple.IsAimReachable;
        reachabilityIndicator.enabled = show;
        if (show) reachabilityIndicator.color = reachableIndicatorColor;
    }

    public void SetGrapple(MagneticGrapple value)
    {
        grapple = value;
        // A null value leaves the enabled state as it is, and LateUpdate returns early.
        if (grapple != null) enabled = true;
    }
}
