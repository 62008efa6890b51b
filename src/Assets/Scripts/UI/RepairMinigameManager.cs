/*
 * Runs a cable-matching puzzle that pauses the game. OpenFor checks references, clears
 * connections, picks a target layout, shows the panel, sets timeScale to 0 and frees the cursor.
 * Drag handles forward pointer events to BeginWireDrag, DragWire and EndWireDrag, which redraw
 * each cable as three segments and accept a drop only on the target mapped to that wire. Once all
 * four wires connect, the station is repaired, the level manager is told and the panel closes
 * after a real-time delay; Cancel closes without repairing. Closing restores timeScale 1 and a
 * locked, hidden cursor.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Runtime UI controller for the Orbital Shift repair minigame.
/// Each cable is dragged from its subsystem handle to the target socket that shows
/// the same symbol; the repair completes once every cable is connected correctly.
/// </summary>
[DisallowMultipleComponent]
public sealed class RepairMinigameManager : MonoBehaviour
{
    private const int WireCount = 4;
    private const int SegmentsPerWire = 3;
    /// <summary>
    /// Shared by all instances for IsAnyOpen; set on open, cleared on close or destroy.
    /// </summary>
    private static bool anyMinigameOpen;

    [Header("Panel")]
    [SerializeField] private GameObject panel;
    [SerializeField] private RectTransform wireLayer;
    [SerializeField] private Text statusLabel;
    [SerializeField] private Button cancelButton;

    [Header("Subsystem symbols")]
    [SerializeField] private Image[] startSymbols = new Image[WireCount];
    [SerializeField] private Image[] targetSymbols = new Image[WireCount];
    [SerializeField] private Image[] targetBackgrounds = new Image[WireCount];

    [Header("Cable routing")]
    [Tooltip("Three Images per cable: start-to-bus, vertical bus segment, bus-to-target.")]
    [SerializeField] private Image[] wireLines = new Image[WireCount * SegmentsPerWire];
    [SerializeField] private RepairWireDragHandle[] dragHandles = new RepairWireDragHandle[WireCount];

    [Header("Cable appearance")]
    [SerializeField, Min(2f)] private float cableThickness = 10f;
    [SerializeField, Min(20f)] private float serviceBusSpacing = 90f;

    private static readonly Color[] WireColors =
    {
        new Color(0.280f, 0.820f, 0.960f, 1f),
        new Color(1.000f, 0.820f, 0.220f, 1f),
        new Color(1.000f, 0.490f, 0.180f, 1f),
        new Color(0.940f, 0.960f, 0.980f, 1f)
    };

    /// <summary>
    /// Each row maps target slot to source wire: in { 2, 0, 3, 1 } target 0 takes wire 2 and target
    /// 1 takes wire 0. Every row is a permutation of 0..3, so each wire has one correct target.
    /// </summary>
    private static readonly int[][] LayoutVariants =
    {
        new[] { 2, 0, 3, 1 },
        new[] { 1, 3, 0, 2 },
        new[] { 3, 2, 1, 0 },
        new[] { 2, 3, 0, 1 },
        new[] { 1, 0, 3, 2 }
    };
    /// <summary>
    /// Static so the next opening on any instance can avoid the layout just used; -1 means none
    /// yet.
    /// </summary>
    private static int lastLayoutIndex = -1;

    /// <summary>
    /// Kept in step by EndWireDrag, RemoveConnection and ResetConnections: a connected wire records
    /// its target, and that target is marked occupied.
    /// </summary>
    private readonly bool[] connectedWires = new bool[WireCount];
    private readonly bool[] occupiedTargets = new bool[WireCount];
    private readonly int[] connectedTargetByWire = { -1, -1, -1, -1 };
    private readonly int[] sourceByTarget = new int[WireCount];

    private RepairStation activeStation;
    private OrbitalShiftLevelManager activeLevelManager;
    /// <summary>
    /// Only one drag at a time; callbacks for other wires are ignored while this is set.
    /// </summary>
    private int draggingWireIndex = -1;
    /// <summary>
    /// True from the last connection until the panel closes, blocking drags and Cancel during the
    /// success delay.
    /// </summary>
    private bool completing;

    public bool IsOpen
    {
        // The station is cleared on close, so a panel made active by other means does not count as
        // open.
        get { return panel != null && panel.activeSelf && activeStation != null; }
    }

    public static bool IsAnyOpen
    {
        get { return anyMinigameOpen; }
    }

    private void Awake()
    {
        if (panel != null) panel.SetActive(false);

        if (cancelButton != null)
        {
            // Removing first keeps a single Cancel listener if Awake runs again on the same
            // button.
            cancelButton.onClick.RemoveListener(Cancel);
            cancelButton.onClick.AddListener(Cancel);
        }

        if (dragHandles != null)
        {
            for (int i = 0; i < dragHandles.Length; i++)
            {
                if (dragHandles[i] != null)
                    dragHandles[i].Configure(this, i);
            }
        }

        ValidateReferences();
    }

    private void OnDestroy()
    {
        // Unfreezes time and relocks the cursor if the object is destroyed mid-puzzle.
        if (IsOpen)
            RestoreGameplay();
        anyMinigameOpen = false;
    }

    public bool OpenFor(RepairStation station, OrbitalShiftLevelManager levelManager)
    {
        // Refuses a missing or repaired station, an ended level, or a second open, and returns
        // false so the caller knows nothing started.
        if (station == null || station.IsRepaired || levelManager == null ||
            levelManager.IsLevelEnded || panel == null || IsOpen) return false;
        if (!ValidateReferences()) return false;

        activeStation = station;
        activeLevelManager = levelManager;
        completing = false;
        draggingWireIndex = -1;

        ResetConnections();
        ApplyRandomLayout();

        OrbitalShiftControlsHelp helpPanel = FindFirstObjectByType<OrbitalShiftControlsHelp>();
        if (helpPanel != null) helpPanel.Hide();

        panel.SetActive(true);
        anyMinigameOpen = true;
        // The puzzle relies on UI events and WaitForSecondsRealtime, so it keeps working at
        // timeScale 0.
        Time.timeScale = 0f;
        FirstPersonLookController.SetPointerCaptureSuppressed(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        SetStatus("ПРОЛОЖИТЕ КАБЕЛИ К НУЖНЫМ УЗЛАМ ЭНЕРГОСИСТЕМЫ");
        return true;
    }

    public void Cancel()
    {
        if (!IsOpen || completing) return;
        CloseAndRestoreGameplay();
    }

    public void BeginWireDrag(int wireIndex, PointerEventData eventData)
    {
        if (!IsOpen || completing || wireIndex < 0 || wireIndex >= WireCount ||
            draggingWireIndex >= 0 || eventData == null) return;

        // Grabbing a connected wire detaches it first and frees its target for reconnection.
        if (connectedWires[wireIndex])
            RemoveConnection(wireIndex);

        draggingWireIndex = wireIndex;
        Vector2 pointer;
        if (TryGetLocalPointer(eventData, out pointer))
            DrawRoutedCable(wireIndex, GetLocalCenter(startSymbols[wireIndex].rectTransform), pointer);

        SetStatus("ПОДКЛЮЧЕНИЕ: " + GetSubsystemName(wireIndex));
    }

    public void DragWire(int wireIndex, PointerEventData eventData)
    {
        if (!IsOpen || completing || draggingWireIndex != wireIndex || eventData == null) return;
        Vector2 pointer;
        if (!TryGetLocalPointer(eventData, out pointer)) return;
        DrawRoutedCable(wireIndex, GetLocalCenter(startSymbols[wireIndex].rectTransform), pointer);
    }

    public void EndWireDrag(int wireIndex, PointerEventData eventData)
    {
        if (!IsOpen || completing || draggingWireIndex != wireIndex) return;
        draggingWireIndex = -1;

        int targetIndex = FindTargetAt(
            eventData != null ? eventData.position : Vector2.zero,
            eventData != null ? eventData.pressEventCamera : null);

        if (targetIndex < 0)
        {
            DrawLooseCable(wireIndex);
            SetStatus("УЗЕЛ НЕ НАЙДЕН. ПОПРОБУЙТЕ ЕЩЁ РАЗ.");
            return;
        }

        // A drop counts only on this wire's mapped target while that target is free; otherwise the
        // cable goes loose and the connection arrays stay unchanged.
        if (sourceByTarget[targetIndex] != wireIndex || occupiedTargets[targetIndex])
        {
            DrawLooseCable(wireIndex);
            SetStatus("НЕВЕРНЫЙ УЗЕЛ. ПРОВЕРЬТЕ ЗНАЧОК ПОДСИСТЕМЫ.");
            return;
        }

        connectedWires[wireIndex] = true;
        connectedTargetByWire[wireIndex] = targetIndex;
        occupiedTargets[targetIndex] = true;
        DrawRoutedCable(wireIndex,
            GetLocalCenter(startSymbols[wireIndex].rectTransform),
            GetLocalCenter(targetSymbols[targetIndex].rectTransform));
        SetStatus("УЗЕЛ ПОДКЛЮЧЁН: " + GetSubsystemName(wireIndex));

        // Checked after each good drop, so the last correct connection triggers the repair.
        if (AllWiresConnected())
            CompleteRepair();
    }

    /// <summary>
    /// Picks a random source-to-target mapping, avoiding the previous one, and
    /// gives each target the symbol and colour of the source that belongs to it.
    /// </summary>
    private void ApplyRandomLayout()
    {
        int randomLayout = Random.Range(0, LayoutVariants.Length);
        // If the roll repeats the last layout, adding 1..Length-1 modulo Length always lands on
        // another row: with five rows, last 3, roll 3 and offset 4 give (3 + 4) % 5 = 2.
        if (LayoutVariants.Length > 1 && randomLayout == lastLayoutIndex)
            randomLayout = (randomLayout + Random.Range(1, LayoutVariants.Length)) % LayoutVariants.Length;
        lastLayoutIndex = randomLayout;

        int[] sourceForTarget = LayoutVariants[randomLayout];
        for (int targetIndex = 0; targetIndex < WireCount; targetIndex++)
        {
            int sourceIndex = sourceForTarget[targetIndex];
            sourceByTarget[targetIndex] = sourceIndex;

            if (targetSymbols[targetIndex] != null && startSymbols[sourceIndex] != null)
            {
                // Each target copies its source's sprite and wire colour, which is how the player
                // matches socket to cable.
                targetSymbols[targetIndex].sprite = startSymbols[sourceIndex].sprite;
                targetSymbols[targetIndex].color = WireColors[sourceIndex];
            }
            if (targetBackgrounds[targetIndex] != null)
            {
                Color panelColour = new Color(0.035f, 0.055f, 0.075f, 1f);
                // Mixing 88% toward the dark panel colour leaves each socket a faint tint of its
                // wire.
                targetBackgrounds[targetIndex].color = Color.Lerp(WireColors[sourceIndex], panelColour, 0.88f);
            }
        }
    }

    private void ResetConnections()
    {
        for (int i = 0; i < WireCount; i++)
        {
            connectedWires[i] = false;
            occupiedTargets[i] = false;
            connectedTargetByWire[i] = -1;
            DrawLooseCable(i);
        }
    }

    private bool AllWiresConnected()
    {
        for (int i = 0; i < WireCount; i++)
        {
            if (!connectedWires[i]) return false;
        }
        return true;
    }

    private void CompleteRepair()
    {
        if (completing) return;
        completing = true;
        SetStatus("ЭНЕРГОСИСТЕМА ВОССТАНОВЛЕНА!");

        // Sound and level registration follow only a fresh repair, so a station repaired meanwhile
        // is not counted twice.
        if (activeStation != null && activeStation.TryRepair())
        {
            OrbitalShiftAudioManager.Instance?.PlayRepairSound();
            if (activeLevelManager != null)
                activeLevelManager.RegisterRepair(activeStation);
        }

        StartCoroutine(CloseAfterSuccess());
    }

    private System.Collections.IEnumerator CloseAfterSuccess()
    {
        // A real-time wait, because a scaled wait would never finish at timeScale 0.
        yield return new WaitForSecondsRealtime(0.65f);
        CloseAndRestoreGameplay();
    }

    private void RemoveConnection(int wireIndex)
    {
        int previousTarget = connectedTargetByWire[wireIndex];
        if (previousTarget >= 0 && previousTarget < WireCount)
            occupiedTargets[previousTarget] = false;
        connectedWires[wireIndex] = false;
        connectedTargetByWire[wireIndex] = -1;
        DrawLooseCable(wireIndex);
    }

    private void DrawRoutedCable(int wireIndex, Vector2 from, Vector2 to)
    {
        // Horizontal from the start to this wire's bus column, vertical along it, then horizontal
        // to the end point, so the cables run in separate columns.
        float busX = GetServiceBusX(wireIndex);
        Vector2 bendA = new Vector2(busX, from.y);
        Vector2 bendB = new Vector2(busX, to.y);
        DrawCableSegment(wireIndex, 0, from, bendA);
        DrawCableSegment(wireIndex, 1, bendA, bendB);
        DrawCableSegment(wireIndex, 2, bendB, to);
    }

    private void DrawLooseCable(int wireIndex)
    {
        if (wireIndex < 0 || wireIndex >= WireCount || startSymbols[wireIndex] == null) return;
        Vector2 from = GetLocalCenter(startSymbols[wireIndex].rectTransform);
        // A loose cable is an 88-unit stub pointing right from its source.
        DrawCableSegment(wireIndex, 0, from, from + Vector2.right * 88f);
        HideCableSegment(wireIndex, 1);
        HideCableSegment(wireIndex, 2);
    }

    private float GetServiceBusX(int wireIndex)
    {
        // Centres the buses on x = 0: with spacing 90, wires 0..3 get x = -135, -45, 45 and 135.
        return (wireIndex - (WireCount - 1) * 0.5f) * serviceBusSpacing;
    }

    private void DrawCableSegment(int wireIndex, int segment, Vector2 from, Vector2 to)
    {
        int lineIndex = wireIndex * SegmentsPerWire + segment;
        if (lineIndex < 0 || lineIndex >= wireLines.Length || wireLines[lineIndex] == null) return;

        Image line = wireLines[lineIndex];
        RectTransform rect = line.rectTransform;
        Vector2 delta = to - from;
        float length = delta.magnitude;
        // Segments under one unit are hidden, for example the bus segment when start and end share
        // a y.
        if (length < 1f)
        {
            line.gameObject.SetActive(false);
            return;
        }

        // Stretches the image between the points: placed at the midpoint, as wide as the distance,
        // rotated to the segment angle.
        rect.anchoredPosition = (from + to) * 0.5f;
        rect.sizeDelta = new Vector2(length, cableThickness);
        rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        line.color = WireColors[wireIndex];
        line.gameObject.SetActive(true);
    }

    private void HideCableSegment(int wireIndex, int segment)
    {
        int lineIndex = wireIndex * SegmentsPerWire + segment;
        if (lineIndex >= 0 && lineIndex < wireLines.Length && wireLines[lineIndex] != null)
            wireLines[lineIndex].gameObject.SetActive(false);
    }

    private void HideCable(int wireIndex)
    {
        for (int segment = 0; segment < SegmentsPerWire; segment++)
            HideCableSegment(wireIndex, segment);
    }

    private static string GetSubsystemName(int index)
    {
        switch (index)
        {
            case 0: return "КАБЕЛЬНЫЙ КОНТУР";
            case 1: return "МАГНИТНЫЙ МОДУЛЬ";
            case 2: return "СИСТЕМА ОБСЛУЖИВАНИЯ";
            case 3: return "ЭНЕРГОКОНТУР";
            default: return "ПОДСИСТЕМА";
        }
    }

    private int FindTargetAt(Vector2 screenPosition, Camera eventCamera)
    {
        // The first containing background wins, so overlapping sockets resolve to the lowest
        // index.
        for (int i = 0; i < targetBackgrounds.Length; i++)
        {
            if (targetBackgrounds[i] != null &&
                RectTransformUtility.RectangleContainsScreenPoint(targetBackgrounds[i].rectTransform, screenPosition, eventCamera))
                return i;
        }
        return -1;
    }

    private bool TryGetLocalPointer(PointerEventData eventData, out Vector2 localPoint)
    {
        // Pointer and symbol centres are both expressed in wireLayer space, so cable endpoints
        // line up; on failure the caller skips the redraw.
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(
            wireLayer, eventData.position, eventData.pressEventCamera, out localPoint);
    }

    private Vector2 GetLocalCenter(RectTransform point)
    {
        return wireLayer.InverseTransformPoint(point.position);
    }

    private void SetStatus(string message)
    {
        if (statusLabel != null) statusLabel.text = message;
    }

    private void CloseAndRestoreGameplay()
    {
        if (panel != null) panel.SetActive(false);
        anyMinigameOpen = false;
        activeStation = null;
        activeLevelManager = null;
        draggingWireIndex = -1;
        completing = false;
        RestoreGameplay();
    }

    /// <summary>
    /// Static because it touches only global state: time scale, cursor and the look controller's
    /// pointer suppression.
    /// </summary>
    private static void RestoreGameplay()
    {
        Time.timeScale = 1f;
        FirstPersonLookController.SetPointerCaptureSuppressed(false);
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private bool ValidateReferences()
    {
        // Exact counts let the index maths elsewhere assume four wires and twelve lines.
        bool valid = panel != null && wireLayer != null && statusLabel != null && cancelButton != null &&
                     startSymbols != null && startSymbols.Length == WireCount &&
                     targetSymbols != null && targetSymbols.Length == WireCount &&
                     targetBackgrounds != null && targetBackgrounds.Length == WireCount &&
                     wireLines != null && wireLines.Length == WireCount * SegmentsPerWire &&
                     dragHandles != null && dragHandles.Length == WireCount;

        if (valid)
        {
            for (int i = 0; i < WireCount; i++)
            {
                // Start symbols need a sprite, because ApplyRandomLayout copies it onto the
                // targets.
                if (startSymbols[i] == null || startSymbols[i].sprite == null ||
                    targetSymbols[i] == null || targetBackgrounds[i] == null || dragHandles[i] == null)
                {
                    valid = false;
                    break;
                }
            }
            for (int i = 0; valid && i < wireLines.Length; i++)
            {
                if (wireLines[i] == null) valid = false;
            }
        }
        if (!valid)
            Debug.LogError("RepairMinigameManager: проверьте ссылки на иконки, кабели и UI в Inspector.", this);
        return valid;
    }
}
