/*
 * Mirrors the player's magnetic, grapple and input state onto Animator parameters, and hides the
 * helmet, visor and neck-seal renderers in first person. Attachment comes from the traversal
 * controller when present, else from the boots' docked flag. Bools are polled every frame, while
 * triggers fire on key presses and on the frame attachment begins, with wasAttached carrying the
 * previous frame's value. Hidden renderers and their prior enabled states are captured in Start,
 * restored on disable and hidden again on re-enable.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Maps OrbitalShift's existing state flags to the character's Animator controller.
///
/// This component never owns movement or magnetic physics. Every gameplay script still
/// owns those decisions; the model's state machine only reflects the resulting pose.
/// </summary>
[DefaultExecutionOrder(-51)]
[DisallowMultipleComponent]
public sealed class CatCharacterAnimationDriver : MonoBehaviour
{
    [Header("First Person Visibility")]
    [SerializeField] bool hideHelmetVisorAndNeckSealInPlayMode = true;
    /// <summary>
    /// These names must match the parameters defined in the Animator controller.
    /// </summary>
    static readonly int IsAttachedHash = Animator.StringToHash("IsAttached");
    static readonly int IsMovingHash = Animator.StringToHash("IsMoving");
    static readonly int PullingHash = Animator.StringToHash("Pulling");
    static readonly int PushOffHash = Animator.StringToHash("PushOff");
    static readonly int AttachHash = Animator.StringToHash("Attach");
    static readonly int FireHash = Animator.StringToHash("Fire");
    static readonly int InteractHash = Animator.StringToHash("Interact");

    [Header("References")]
    [SerializeField] Animator animator;
    [SerializeField] MagneticTraversalController traversal;
    [SerializeField] MagneticBootsController bootsController;
    [SerializeField] MagneticGrapple grapple;

    /// <summary>
    /// Previous frame's attachment, used to fire Attach only on the frame attachment starts.
    /// </summary>
    bool wasAttached;
    /// <summary>
    /// Null until Start runs the hide pass; OnEnable relies on this to skip the first enable.
    /// </summary>
    Renderer[] hiddenRenderers;
    bool[] originalRendererStates;

    void Awake()
    {
        // Fields left empty in the inspector are looked up on this object, and the Animator also
        // among inactive children.
        ResolveReferences();
        if (animator == null)
        {
            Debug.LogError("CatCharacterAnimationDriver: Animator was not found. Run Tools/OrbitalShift/Setup Cat Character & Animation Preview.", this);
            enabled = false;
            return;
        }

        wasAttached = IsMagneticallyAttached();
        // Root motion is off because gameplay scripts own movement. AlwaysAnimate keeps parameters
        // evaluated even when the model is not visible.
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.SetBool(IsAttachedHash, wasAttached);
        animator.SetBool(IsMovingHash, false);
        animator.SetBool(PullingHash, false);
    }

    void Start()
    {
        if (hideHelmetVisorAndNeckSealInPlayMode)
            HideFirstPersonOccluders();
    }

    void Update()
    {
        if (animator == null) return;

        var keyboard = Keyboard.current;
        var mouse = Mouse.current;

        var attached = IsMagneticallyAttached();
        // Moving requires attachment plus any WASD key held.
        var moving = attached && keyboard != null &&
                     (keyboard.wKey.isPressed || keyboard.aKey.isPressed ||
                      keyboard.sKey.isPressed || keyboard.dKey.isPressed);
        var pulling = grapple != null && grapple.IsAttached && mouse != null && mouse.leftButton.isPressed;

        // State is polled every frame rather than tracked through events.
        animator.SetBool(IsAttachedHash, attached);
        animator.SetBool(IsMovingHash, moving);
        animator.SetBool(PullingHash, pulling);

        // Resetting Attach drops a still-queued attach request, so the push-off is not followed by
        // a stale attach.
        if (attached && keyboard != null && keyboard.spaceKey.wasPressedThisFrame)
        {
            animator.ResetTrigger(AttachHash);
            animator.SetTrigger(PushOffHash);
        }

        // Checked after the push-off branch: if both happen in one frame, PushOff is reset here
        // and Attach wins.
        if (!wasAttached && attached)
        {
            animator.ResetTrigger(PushOffHash);
            animator.SetTrigger(AttachHash);
        }

        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            // Never enter a vertical fire/hold pose for a launch that cannot occur.
            // The grapple script owns the actual predicates; this gate only prevents
            // denied input from playing a theatrical but false animation.
            if (grapple == null || (!grapple.IsAttached &&
                !grapple.IsProjectileInFlight && !grapple.IsRetracting))
            {
                animator.SetTrigger(FireHash);
            }
        }

        if (keyboard != null && keyboard.fKey.wasPressedThisFrame)
            animator.SetTrigger(InteractHash);

        // Updated last so the edge test above compares against the previous frame.
        wasAttached = attached;
    }

    void ResolveReferences()
    {
        if (animator == null) animator = GetComponentInChildren<Animator>(true);
        if (traversal == null) traversal = GetComponent<MagneticTraversalController>();
        if (bootsController == null) bootsController = GetComponent<MagneticBootsController>();
        if (grapple == null) grapple = GetComponent<MagneticGrapple>();
    }

    /// <summary>
    /// Traversal takes precedence and the boots are used only without it. With neither component,
    /// the character counts as detached.
    /// </summary>
    bool IsMagneticallyAttached()
    {
        if (traversal != null) return traversal.IsAttached;
        return bootsController != null && bootsController.IsDocked;
    }

    void HideFirstPersonOccluders()
    {
        // Includes inactive children, so parts disabled at Start are still captured.
        var transforms = GetComponentsInChildren<Transform>(true);
        var renderers = new System.Collections.Generic.List<Renderer>();

        for (var i = 0; i < transforms.Length; i++)
        {
            var name = transforms[i].name;
            if (name != "Helmet" && name != "Visor" && name != "Neck_Seal")
                continue;

            var subtree = transforms[i].GetComponentsInChildren<Renderer>(true);
            for (var j = 0; j < subtree.Length; j++)
            {
                // If one named part sits under another, their renderer subtrees overlap; the
                // Contains check keeps each renderer once.
                if (subtree[j] != null && !renderers.Contains(subtree[j]))
                    renderers.Add(subtree[j]);
            }
        }

        hiddenRenderers = renderers.ToArray();
        originalRendererStates = new bool[hiddenRenderers.Length];
        for (var i = 0; i < hiddenRenderers.Length; i++)
        {
            // Records each state before hiding so OnDisable can restore exactly what was visible.
            originalRendererStates[i] = hiddenRenderers[i] != null && hiddenRenderers[i].enabled;
            if (hiddenRenderers[i] != null)
                hiddenRenderers[i].enabled = false;
        }
    }

    void OnEnable()
    {
        // Skipped on the first enable, which precedes Start. Later re-enables hide again and
        // recapture the states OnDisable just restored.
        if (hiddenRenderers != null)
            HideFirstPersonOccluders();
    }

    void OnDisable()
    {
        // Nothing to restore if the hide pass never ran.
        if (hiddenRenderers == null || originalRendererStates == null)
            return;

        for (var i = 0; i < hiddenRenderers.Length; i++)
        {
            if (hiddenRenderers[i] != null)
                hiddenRenderers[i].enabled = originalRendererStates[i];
        }
    }
}
