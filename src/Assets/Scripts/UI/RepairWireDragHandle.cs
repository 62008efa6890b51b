using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Forwards standard Unity UI drag events from one subsystem handle to the shared
/// repair minigame state. Drop resolution is performed by RepairMinigameManager, which
/// allows the source object to be reused on every newly randomised panel layout.
/// </summary>
[DisallowMultipleComponent]
public sealed class RepairWireDragHandle : MonoBehaviour,
    IBeginDragHandler, IDragHandler, IEndDragHandler
{
    [SerializeField] private RepairMinigameManager manager;
    [SerializeField, Range(0, 3)] private int wireIndex;

    public void Configure(RepairMinigameManager minigameManager, int index)
    {
        manager = minigameManager;
        // Clamped to match the inspector range of 0 to 3, so an index of 5 becomes 3 and -1
        // becomes 0.
        wireIndex = Mathf.Clamp(index, 0, 3);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Without an assigned manager, every drag event is dropped silently.
        if (manager != null) manager.BeginWireDrag(wireIndex, eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (manager != null) manager.DragWire(wireIndex, eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (manager != null) manager.EndWireDrag(wireIndex, eventData);
    }
}
