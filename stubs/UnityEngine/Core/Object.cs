// Stand-in for Unity's UnityEngine.Object: identity, destroyed-compares-as-null, Destroy, DontDestroyOnLoad,
// Instantiate (hierarchy clone with serialized fields copied and references remapped) and the Find calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal int m_Id = ++UnityHost.s_NextId;
        internal string m_Name = "";
        internal bool m_Destroyed;

        public string name
        {
            get => this is Component c ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c) c.m_GameObject.m_Name = value; else m_Name = value; }
        }
        public int GetInstanceID() => m_Id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && m_Destroyed);
        public override int GetHashCode() => m_Id;
        static bool Dead(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y) => Dead(x) ? Dead(y) : !Dead(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Dead(exists);

        // Takes effect at the end of the frame (UnityHost.Step).
        public static void Destroy(Object obj)
        {
            if (!Dead(obj) && !UnityHost.s_PendingDestroy.Contains(obj)) UnityHost.s_PendingDestroy.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (Dead(go)) return;
            GameObject root = go.transform.root.m_GameObject;
            if (!root.m_Prefab) root.m_Scene = UnityHost.s_Ddol ??= new SceneManagement.SceneData("DontDestroyOnLoad");
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (Component c in UnityHost.s_Components)
                if (c is T t && !c.m_Destroyed && c.m_GameObject.IsLive) return t;
            return null;
        }

        /// <summary>
        /// This stub ignores sortMode and returns results in the order of the host's component
        /// list, while Unity sorts by instance ID when InstanceID is asked for. Only components are
        /// searched, so asking for GameObject finds nothing here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Component c in UnityHost.s_Components)
                if (c is T t && !c.m_Destroyed && c.m_GameObject.IsLive) list.Add(t);
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            GameObject src = original as GameObject ?? (original as Component)?.m_GameObject;
            // Only GameObjects and components can be cloned in this stub. Any other Object, such
            // as a ScriptableObject, reaches this error, while Unity instantiates it.
            if (Dead(src)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            UnityHost.s_Hold++;
            try
            {
                GameObject root = CloneTree(src, null, map);
                root.m_Name = src.m_Name + "(Clone)";
                foreach (var pair in map)
                {
                    if (!(pair.Key is Component from) || from is Transform) continue;
                    var to = (Component)pair.Value;
                    foreach (FieldInfo f in SerializedFields(from.GetType()))
                        f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                    if (from is Behaviour b) ((Behaviour)to).m_Enabled = b.m_Enabled;
                }
                if (parent != null) root.transform.SetParent(parent, false);
                else if (placed) root.transform.SetPositionAndRotation(position, rotation);
                return map[original];
            }
            finally
            {
                UnityHost.s_Hold--;
                UnityHost.Flush();
            }
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            Transform st = src.transform;
            var go = new GameObject(src.m_Name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_Active = src.m_Active;
            go.layer = src.layer;
            Transform t = go.transform;
            map[src] = go; map[st] = t;
            t.m_LP = st.m_LP; t.m_LR = st.m_LR; t.m_LS = st.m_LS;
            if (st is RectTransform sr) ((RectTransform)t).m_Size = sr.m_Size;
            if (parent != null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            foreach (Component c in src.m_Comps)
                if (!(c is Transform)) UnityHost.Added((Component)(map[c] = go.AddRaw(c.GetType())));
            foreach (Transform child in st.m_Children) CloneTree(child.m_GameObject, t, map);
            return go;
        }

        // Fields Unity serialises: public or [SerializeField], instance, not [NonSerialized]/readonly, of a serialisable type.
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType))
                        list.Add(f);
            return s_Fields[type] = list.ToArray();
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            return t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false)
                && !(t.Namespace ?? "").StartsWith("System");
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    Array na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return na;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 10) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            object n = t.IsValueType ? v : Activator.CreateInstance(t, true); // a boxed struct is already a copy
            foreach (FieldInfo f in SerializedFields(t)) f.SetValue(n, CopyValue(f.GetValue(v), map, depth + 1));
            return n;
        }
    }
}
