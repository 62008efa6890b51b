// Stand-in for Unity's UnityEngine.EventSystems: UIBehaviour, EventSystem, the pointer event data and the drag
// handler interfaces. Nothing raycasts here; the host calls the handler interfaces with a PointerEventData itself.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        // The first enabled EventSystem; setting one makes it current.
        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[0] : null;
            set { s_Systems.Remove(value); if (value != null) s_Systems.Insert(0, value); }
        }

        void OnEnable() => s_Systems.Add(this);
        void OnDisable() => s_Systems.Remove(this);
        internal static void ResetAll() => s_Systems.Clear();
    }

    public class BaseEventData
    {
        protected readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        // Unity derives it from the press raycast (null for an overlay canvas); here whoever sends the event sets it.
        public Camera pressEventCamera { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
}
