// Stand-in for Unity's Component, Behaviour and MonoBehaviour (with coroutines: Coroutine, YieldInstruction,
// WaitForSecondsRealtime). Lifecycle messages are delivered by UnityHost.
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal long m_Seq;
        internal UnityHost.Info m_Info;
        // m_OnEnabled: OnEnable delivered and not yet matched by OnDisable; m_Pending: created while lifecycle is held.
        internal bool m_Awoken, m_OnEnabled, m_Started, m_Pending;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.m_Transform;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(System.Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; UnityHost.Refresh(this); }
        }
        public bool isActiveAndEnabled => m_OnEnabled;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs to the first yield now; then resumed after Update (null: next frame; WaitForSecondsRealtime: unscaled time).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!m_GameObject.IsLive)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = this, m_Routine = routine };
            UnityHost.s_Coroutines.Add(co);
            UnityHost.Resume(co);
            return co;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal double m_Until = -1;
        internal int m_Frame;
        internal bool m_Done;
    }

    /// <summary>
    /// Unity derives this class from CustomYieldInstruction, which adds keepWaiting and Reset. Here
    /// it is a plain class that only holds waitTime.
    /// </summary>
    public class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }
}
