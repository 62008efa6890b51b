/*
 * Drives the mission HUD: objective text, the interaction prompt, two pointers with distance
 * labels for the exit and the nearest unrepaired station, and the end panel. Initialize must run
 * first, because Update and LateUpdate do nothing until it sets the manager and player. Update
 * copies the prompt state from the player's RepairInteractionController. LateUpdate positions both
 * pointers through UpdateWorldPointer, which projects a world target to the screen and, when it is
 * off screen, clamps it to a border inset by 72 pixels.
 */
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

[DisallowMultipleComponent]
public sealed class OrbitalShiftHUD : MonoBehaviour
{
    [Header("Scene UI references")]
    [SerializeField] private Text repairObjective;
    [SerializeField] private Text exitObjective;
    [SerializeField] private Text interactionPrompt;
    [SerializeField] private RectTransform exitPointer;
    [SerializeField] private Text exitDistance;
    [SerializeField] private RectTransform repairPointer;
    [SerializeField] private Text repairDistance;
    [SerializeField] private GameObject endPanel;
    [SerializeField] private Text endTitle;
    [SerializeField] private Text endDescription;
    [SerializeField] private Button restartButton;

    private OrbitalShiftLevelManager manager;
    private Transform player;
    /// <summary>
    /// Camera used for projecting targets. If it is null here, UpdateWorldPointer looks it up again
    /// before each pointer update.
    /// </summary>
    private Camera viewCamera;

    public void Initialize(OrbitalShiftLevelManager levelManager, Transform playerTransform)
    {
        manager = levelManager;
        player = playerTransform;
        // Prefers a camera under the player, then falls back to Camera.main.
        viewCamera = playerTransform != null ? playerTransform.GetComponentInChildren<Camera>() : null;
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        // When a reference is missing, disabling the component stops Update and LateUpdate, so the
        // HUD never touches the null fields each frame.
        if (!ValidateReferences())
        {
            enabled = false;
            return;
        }

        EnsureEventSystemInputModule();

        // Removing the listener before adding it keeps a repeated Initialize from registering
        // RestartLevel twice, which would call it twice per click.
        restartButton.onClick.RemoveListener(manager.RestartLevel);
        restartButton.onClick.AddListener(manager.RestartLevel);
        endPanel.SetActive(false);
        // Draws the text and pointers at once instead of waiting for the first LateUpdate.
        Refresh();
        UpdateExitPointer();
        UpdateRepairPointer();
    }


    /// <summary>
    /// Creates an EventSystem if the scene has none and adds the Input System UI module, so the
    /// restart button can receive clicks.
    /// </summary>
    private static void EnsureEventSystemInputModule()
    {
        var eventSystem = Object.FindFirstObjectByType<EventSystem>();
        if (eventSystem == null)
        {
            var eventSystemObject = new GameObject("EventSystem", typeof(EventSystem));
            eventSystem = eventSystemObject.GetComponent<EventSystem>();
        }
        if (eventSystem.GetComponent<InputSystemUIInputModule>() == null)
        {
            eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
        }
    }
    private bool ValidateReferences()
    {
        // The repair pointer and its label are not part of this check; UpdateRepairPointer returns
        // early when either of them is null.
        bool valid = repairObjective != null &&
                     exitObjective != null &&
                     interactionPrompt != null &&
                     exitPointer != null &&
                     exitDistance != null &&
                     endPanel != null &&
                     endTitle != null &&
                     endDescription != null &&
                     restartButton != null;

        if (!valid)
        {
            Debug.LogError("OrbitalShift HUD: назначьте все ссылки UI в компоненте OrbitalShiftHUD на HUD_Canvas.");
        }

        return valid;
    }

    /// <summary>
    /// In this class it runs only from Initialize, so the caller must invoke it again whenever the
    /// repair count changes.
    /// </summary>
    public void Refresh()
    {
        if (manager == null)
        {
            return;
        }

        repairObjective.text = "РЕМОНТНЫЕ СТАНЦИИ   " + manager.RepairedCount + " / " + manager.TotalRepairStations;
        // With zero total stations, 0 >= 0 holds and the exit shows as done from the start.
        exitObjective.text = manager.RepairedCount >= manager.TotalRepairStations
            ? "ДОБЕРИТЕСЬ ДО ВЫХОДА   ✓"
            : "ДОБЕРИТЕСЬ ДО ВЫХОДА   (СНАЧАЛА РЕМОНТ)";
    }

    private void Update()
    {
        if (manager == null || player == null)
        {
            return;
        }

        var interactionController = player.GetComponent<RepairInteractionController>();
        var nearbyStation = interactionController != null ? interactionController.CurrentStation : null;
        interactionPrompt.text = nearbyStation != null ? "[R]  НАЧАТЬ РЕМОНТ" : string.Empty;
    }

    /// <summary>
    /// LateUpdate runs after every Update, so the pointers use this frame's camera and player
    /// positions.
    /// </summary>
    private void LateUpdate()
    {
        if (manager == null || player == null)
        {
            return;
        }

        UpdateExitPointer();
        UpdateRepairPointer();
    }

    private void UpdateExitPointer()
    {
        if (manager == null || manager.ExitTransform == null)
        {
            if (exitPointer != null)
            {
                exitPointer.gameObject.SetActive(false);
            }

            return;
        }

        exitPointer.gameObject.SetActive(true);
        UpdateWorldPointer(manager.ExitPosition, exitPointer, exitDistance);
    }

    private void UpdateRepairPointer()
    {
        if (manager == null || repairPointer == null || repairDistance == null)
        {
            return;
        }

        var station = manager.NearestUnrepairedStation;
        bool hasStation = station != null;
        // The pointer is hidden once no unrepaired station remains.
        repairPointer.gameObject.SetActive(hasStation);

        if (!hasStation)
        {
            return;
        }

        UpdateWorldPointer(station.transform.position, repairPointer, repairDistance);
    }

    private void UpdateWorldPointer(Vector3 worldTarget, RectTransform marker, Text distanceLabel)
    {
        if (viewCamera == null)
        {
            viewCamera = player != null ? player.GetComponentInChildren<Camera>() : null;
            if (viewCamera == null)
            {
                viewCamera = Camera.main;
            }
        }

        if (viewCamera == null || marker == null || distanceLabel == null)
        {
            return;
        }

        Vector3 screenPoint = viewCamera.WorldToScreenPoint(worldTarget);
        Vector2 screenCentre = new Vector2(viewCamera.pixelWidth * 0.5f,
                                           viewCamera.pixelHeight * 0.5f);
        // A screen z of zero or less means the target is at or behind the camera plane, where x
        // and y are not usable.
        bool inFront = screenPoint.z > 0f;
        // A target counts as visible only inside a 72-pixel margin, so the marker never sits flush
        // against the screen edge.
        bool visibleOnScreen =
            inFront &&
            screenPoint.x >= 72f &&
            screenPoint.x <= viewCamera.pixelWidth - 72f &&
            screenPoint.y >= 72f &&
            screenPoint.y <= viewCamera.pixelHeight - 72f;

        Vector2 edgePoint;
        Vector2 screenDirection;
        if (visibleOnScreen)
        {
            edgePoint = new Vector2(screenPoint.x, screenPoint.y);
            screenDirection = edgePoint - screenCentre;
        }
        else
        {
            // Camera-local x and y give a side and up direction even for targets behind the
            // camera, where the projected point would be mirrored.
            Vector3 localDirection = viewCamera.transform.InverseTransformPoint(worldTarget);
            screenDirection = new Vector2(localDirection.x, localDirection.y);
            // A target almost exactly on the view axis has no usable direction, so the code falls
            // back to up if it is in front and down if it is behind.
            if (screenDirection.sqrMagnitude < 0.0001f)
            {
                screenDirection = inFront ? Vector2.up : Vector2.down;
            }

            screenDirection.Normalize();
            float horizontalLimit = Mathf.Max(1f, viewCamera.pixelWidth * 0.5f - 72f);
            float verticalLimit = Mathf.Max(1f, viewCamera.pixelHeight * 0.5f - 72f);
            // Scales the unit direction until it meets the nearer border. At 1920x1080 with
            // direction (0.6, 0.8), the limits are 888 and 468 and the scales are 1480 and 585.
            // The smaller scale, 585, gives the point (1311, 1008), which lies on the top border.
            float horizontalScale = horizontalLimit / Mathf.Max(Mathf.Abs(screenDirection.x), 0.0001f);
            float verticalScale = verticalLimit / Mathf.Max(Mathf.Abs(screenDirection.y), 0.0001f);
            float edgeScale = Mathf.Min(horizontalScale, verticalScale);
            edgePoint = screenCentre + screenDirection * edgeScale;
        }

        var marker2DCanvas = marker.GetComponentInParent<Canvas>();
        // Screen Space Overlay canvases need a null camera for the conversion, and other modes use
        // the canvas's world camera.
        var marker2DCamera = marker2DCanvas != null &&
                             marker2DCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? marker2DCanvas.worldCamera
            : null;
        var marker2DParent = marker2DCanvas != null
            ? marker2DCanvas.transform as RectTransform
            : transform as RectTransform;
        if (marker2DParent != null &&
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                marker2DParent, edgePoint, marker2DCamera, out Vector2 localPoint))
        {
            marker.anchoredPosition = localPoint;
        }

        // The distance is measured from the player, not the camera, and rounded to whole metres.
        float distance = Vector3.Distance(player.position, worldTarget);
        distanceLabel.text = Mathf.RoundToInt(distance) + " m";

        if (screenDirection.sqrMagnitude > 0.0001f)
        {
            // Subtracting 90 degrees makes an up direction map to zero rotation. A target to the
            // right, (1, 0), gives -90, which turns the arrow clockwise.
            float pointerAngle = Mathf.Atan2(screenDirection.y, screenDirection.x) * Mathf.Rad2Deg - 90f;
            var arrow = marker.Find("Arrow");
            if (arrow != null)
            {
                arrow.localRotation = Quaternion.Euler(0f, 0f, pointerAngle);
            }
            else
            {
                marker.localRotation = Quaternion.Euler(0f, 0f, pointerAngle);
            }
        }
    }

    public void ShowEndScreen(bool victory, string failureReason = null)
    {
        endPanel.SetActive(true);
        endTitle.text = victory ? "МИССИЯ ВЫПОЛНЕНА" : "МИССИЯ ПРОВАЛЕНА";
        // Two known reason codes are replaced with fixed text. Any other non-empty reason is shown
        // as given, and a null or empty reason gets a generic message.
        endDescription.text = victory
            ? "Все ремонтные станции восстановлены. Вы добрались до выхода."
            : string.IsNullOrEmpty(failureReason)
                ? "Не удалось завершить задание."
                : failureReason == "SUIT ENERGY DEPLETED"
                    ? "ЭНЕРГИЯ КОСТЮМА ИСЧЕРПАНА"
                    : failureReason == "NO REACHABLE MAGNETIC PLATFORM"
                        ? "НЕТ ДОСТУПНЫХ МАГНИТНЫХ ПОВЕРХНОСТЕЙ"
                        : failureReason;
    }
}
