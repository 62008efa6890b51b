// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T0>): the callbacks behind buttons
// and sliders. Only runtime listeners exist; they live in a non-serialized field, so an Instantiate'd copy starts empty.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        List<Delegate> m_Calls = new List<Delegate>();

        protected void AddCall(Delegate call) { if (call != null) m_Calls.Add(call); }
        // Like Unity: removes every runtime listener with the same target and method.
        protected void RemoveCall(Delegate call) => m_Calls.RemoveAll(c => c.Equals(call));
        public void RemoveAllListeners() => m_Calls.Clear();

        // The listeners at the moment of Invoke; calls on a destroyed Object target are skipped, as in Unity.
        protected IEnumerable<Delegate> LiveCalls()
        {
            foreach (Delegate call in m_Calls.ToArray())
                if (!(call.Target is Object target) || target != null) yield return call;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() { foreach (Delegate call in LiveCalls()) ((UnityAction)call)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) { foreach (Delegate call in LiveCalls()) ((UnityAction<T0>)call)(arg0); }
    }
}
