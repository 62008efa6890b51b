// Stand-in for Unity's UnityEngine.GameObject: components, activation, layer, scene and GameObject.Find.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Comps = new List<Component>();
        internal Transform m_Transform;
        internal bool m_Active = true, m_Prefab;
        internal SceneData m_Scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            m_Name = name;
            m_Scene = UnityHost.s_Active;
            UnityHost.s_Objects.Add(this);
            m_Transform = (Transform)AddRaw(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// This stub stores any int. Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        public Scene scene { get { GameObject r = m_Transform.root.m_GameObject; return new Scene(r.m_Prefab ? null : r.m_Scene); } }
        public bool activeSelf => m_Active;
        public bool activeInHierarchy { get { for (Transform t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_Active) return false; return true; } }
        // Active in a scene (not destroyed, not part of a prefab): what gets messages and is seen by the Find calls.
        internal bool IsLive
        {
            get
            {
                Transform t = m_Transform;
                for (; ; t = t.m_Parent) { if (!t.m_GameObject.m_Active) return false; if (t.m_Parent == null) break; }
                return !t.m_GameObject.m_Prefab && !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            UnityHost.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform)) return m_Transform as RectTransform ?? ToRectTransform();
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type q in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (q != null && !q.IsAbstract && GetComponent(q) == null) AddComponent(q);
            Component c = AddRaw(componentType);
            UnityHost.Added(c);
            return c;
        }

        internal Component AddRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            c.m_Seq = ++UnityHost.s_Seq;
            c.m_Info = UnityHost.GetInfo(type);
            m_Comps.Add(c);
            UnityHost.s_Components.Add(c);
            return c;
        }

        // A UI object's Transform becomes a RectTransform (as Unity does when a RectTransform is required).
        RectTransform ToRectTransform()
        {
            Transform old = m_Transform;
            var rt = (RectTransform)AddRaw(typeof(RectTransform));
            m_Comps.Remove(rt); m_Comps[0] = rt;
            rt.m_LP = old.m_LP; rt.m_LR = old.m_LR; rt.m_LS = old.m_LS; rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            foreach (Transform ch in old.m_Children) { ch.m_Parent = rt; rt.m_Children.Add(ch); }
            old.m_Destroyed = true;
            return (RectTransform)(m_Transform = rt);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Comps) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in m_Comps) if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Comps) if (c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(m_Transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(m_Transform, includeInactive, list, false);
            return list.ToArray();
        }
        static bool Collect<T>(Transform t, bool inactive, List<T> list, bool first)
        {
            if (!inactive && !t.m_GameObject.activeInHierarchy) return false;
            foreach (Component c in t.m_GameObject.m_Comps)
                if (c is T x) { list.Add(x); if (first) return true; }
            foreach (Transform ch in t.m_Children) if (Collect(ch, inactive, list, first)) return true;
            return false;
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                    foreach (Component c in t.m_GameObject.m_Comps) if (c is T x) return x;
            return default;
        }

        // Active objects only; "a/b" finds an active "a" and then the path below it.
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (GameObject go in UnityHost.s_Objects)
            {
                if (go.m_Name != parts[0] || !go.IsLive || (name.StartsWith("/") && go.m_Transform.m_Parent != null)) continue;
                if (parts.Length == 1) return go;
                Transform t = go.m_Transform.Find(parts[1]);
                if (t != null && t.m_GameObject.IsLive) return t.m_GameObject;
            }
            return null;
        }
    }
}
