// Stand-in for the Unity player itself: the host's entry (scenes, frame loop, prefabs, reset) and the
// object lifecycle (Awake, OnEnable, Start, FixedUpdate, Update, coroutines, LateUpdate, OnDisable, OnDestroy).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class UnityHost
    {
        public static bool QuitRequested { get; internal set; }

        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<Component> s_Components = new List<Component>();   // creation order
        internal static readonly List<Component> s_Live = new List<Component>();         // awoken, with FixedUpdate/Update/LateUpdate; sorted
        internal static readonly List<Component> s_StartQueue = new List<Component>(), s_Deferred = new List<Component>();
        internal static readonly List<Object> s_PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static readonly List<string> s_SceneNames = new List<string>();
        static readonly List<Action> s_Builders = new List<Action>();
        static readonly List<Component> s_Buffer = new List<Component>();
        internal static SceneData s_Active, s_Ddol;
        internal static string s_PendingLoad;
        internal static int s_Hold, s_NextId;   // s_Hold > 0: lifecycle of new components waits (scene build, Instantiate)
        internal static long s_Seq;

        public static void RegisterScene(string name, Action build)
        {
            int i = s_SceneNames.IndexOf(name);
            if (i >= 0) s_Builders[i] = build;
            else { s_SceneNames.Add(name); s_Builders.Add(build); }
        }

        // What SceneManager.LoadScene does at the end of a frame, done now.
        public static void LoadScene(string name)
        {
            int index = s_SceneNames.IndexOf(name);
            if (index < 0) throw new ArgumentException("Scene '" + name + "' is not registered.");
            foreach (GameObject go in s_Objects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && !go.m_Prefab && go.m_Scene != s_Ddol) DestroyNow(go);
            Compact();
            s_Active = new SceneData(name);
            s_Hold++;
            try { s_Builders[index](); }
            finally { s_Hold--; Flush(); }
            SceneManager.RaiseLoaded(new Scene(s_Active));
        }

        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var go = new GameObject(name) { m_Prefab = true, m_Scene = null };
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        public static void Advance(float seconds)
        {
            double end = Time.s_Unscaled + seconds - 1e-6;
            while (Time.s_Unscaled < end && !QuitRequested) Step();
        }

        public static void Step()
        {
            Time.frameCount++;
            // Every frame here lasts exactly 1/60 s of unscaled time, whatever real time passes,
            // unlike Unity, where the frame's delta is the measured time of the previous frame.
            Time.s_UDelta = 1f / 60f;
            Time.s_Delta = Time.s_UDelta * Time.timeScale;
            Time.s_Unscaled += Time.s_UDelta;
            Time.s_Time += Time.s_Delta;
            RunStarts();
            double fdt = Time.fixedDeltaTime;
            while (fdt > 0 && Time.s_Fixed + fdt <= Time.s_Time + 1e-9)
            {
                Time.s_Fixed += fdt;
                Time.s_InFixed = true;
                try { Tick(0); } finally { Time.s_InFixed = false; }
            }
            Tick(1);
            RunCoroutines();
            Tick(2);
            ProcessDestroys();
            if (s_PendingLoad != null) { string n = s_PendingLoad; s_PendingLoad = null; LoadScene(n); }
        }

        public static void Reset()
        {
            foreach (GameObject go in s_Objects) { go.m_Destroyed = true; foreach (Component c in go.m_Comps) c.m_Destroyed = true; }
            foreach (Coroutine co in s_Coroutines) co.m_Done = true;
            s_Objects.Clear(); s_Components.Clear(); s_Live.Clear(); s_StartQueue.Clear(); s_Deferred.Clear();
            s_PendingDestroy.Clear(); s_Coroutines.Clear(); s_SceneNames.Clear(); s_Builders.Clear(); s_Buffer.Clear();
            s_Active = s_Ddol = null; s_PendingLoad = null; s_Hold = s_NextId = 0; s_Seq = 0;
            SceneManager.ClearEvents();
            Time.Reset();
            QuitRequested = false;
            ResetInput(); ResetData(); ResetAudio(); ResetPhysics();
        }
        static partial void ResetInput();
        static partial void ResetData();
        static partial void ResetAudio();
        static partial void ResetPhysics();

        // ---- lifecycle ----
        internal sealed class Info
        {
            internal MethodInfo awake, enable, start, disable, destroy;
            internal MethodInfo[] tick;   // FixedUpdate, Update, LateUpdate
            internal int order;
        }
        static readonly Dictionary<Type, Info> s_Info = new Dictionary<Type, Info>();
        internal static Info GetInfo(Type t)
        {
            if (s_Info.TryGetValue(t, out Info i)) return i;
            i = new Info
            {
                awake = Msg(t, "Awake"), enable = Msg(t, "OnEnable"), start = Msg(t, "Start"),
                disable = Msg(t, "OnDisable"), destroy = Msg(t, "OnDestroy"),
                tick = new[] { Msg(t, "FixedUpdate"), Msg(t, "Update"), Msg(t, "LateUpdate") },
                order = ((DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder)))?.order ?? 0,
            };
            return s_Info[t] = i;
        }
        static MethodInfo Msg(Type t, string name)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
        static int Compare(Component a, Component b)
        {
            int d = a.m_Info.order.CompareTo(b.m_Info.order);
            return d != 0 ? d : a.m_Seq.CompareTo(b.m_Seq);
        }
        static void Call(Component c, MethodInfo m)
        {
            if (m == null) return;
            try { m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogError(e.ToString()); }
        }

        internal static void Added(Component c)
        {
            if (s_Hold > 0) { c.m_Pending = true; s_Deferred.Add(c); }
            else Refresh(c);
        }

        // Lifecycle held for a scene build or a clone: Awake/OnEnable now, in execution order, then creation order.
        internal static void Flush()
        {
            if (s_Hold > 0 || s_Deferred.Count == 0) return;
            Component[] list = s_Deferred.ToArray();
            s_Deferred.Clear();
            Array.Sort(list, Compare);
            foreach (Component c in list) { c.m_Pending = false; Refresh(c); }
        }

        // Brings a component's messages in line with its state: Awake once when first live, OnEnable/OnDisable on change.
        internal static void Refresh(Component c)
        {
            if (c.m_Pending || c.m_Destroyed) return;
            bool live = c.m_GameObject.IsLive;
            if (live && !c.m_Awoken)
            {
                c.m_Awoken = true;
                if (c.m_Info.tick[0] != null || c.m_Info.tick[1] != null || c.m_Info.tick[2] != null)
                {
                    int i = s_Live.BinarySearch(c, Comparer<Component>.Create(Compare));
                    s_Live.Insert(i < 0 ? ~i : i, c);
                }
                Call(c, c.m_Info.awake);
                if (c.m_Destroyed) return;
                live = c.m_GameObject.IsLive;
            }
            bool want = live && (!(c is Behaviour b) || b.m_Enabled);
            if (want == c.m_OnEnabled) return;
            c.m_OnEnabled = want;
            if (want)
            {
                if (!c.m_Started) s_StartQueue.Add(c);
                Call(c, c.m_Info.enable);
            }
            else
            {
                if (!live) StopCoroutines(c);
                Call(c, c.m_Info.disable);
            }
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (Component c in go.m_Comps.ToArray()) Refresh(c);
            foreach (Transform t in go.m_Transform.m_Children.ToArray()) RefreshTree(t.m_GameObject);
        }

        static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                Component[] list = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                Array.Sort(list, Compare);
                foreach (Component c in list)
                    if (!c.m_Started && c.m_OnEnabled && !c.m_Destroyed) { c.m_Started = true; Call(c, c.m_Info.start); }
            }
        }

        static void Tick(int phase)
        {
            s_Buffer.Clear();
            s_Buffer.AddRange(s_Live);
            foreach (Component c in s_Buffer)
            {
                MethodInfo m = c.m_Info.tick[phase];
                if (m != null && c.m_OnEnabled && c.m_Started && !c.m_Destroyed) Call(c, m);
            }
        }

        // ---- coroutines ----
        internal static void Resume(Coroutine co)
        {
            bool more;
            try { more = co.m_Routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e.ToString()); more = false; }
            if (!more || co.m_Done) { co.m_Done = true; return; }
            co.m_Until = co.m_Routine.Current is WaitForSecondsRealtime w ? Time.s_Unscaled + w.waitTime : -1;
            co.m_Frame = Time.frameCount;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_Frame == Time.frameCount) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.IsLive) { co.m_Done = true; continue; }
                if (co.m_Until < 0 || Time.s_Unscaled >= co.m_Until - 1e-6) Resume(co);
            }
            s_Coroutines.RemoveAll(co => co.m_Done);
        }

        static void StopCoroutines(Component owner)
        {
            foreach (Coroutine co in s_Coroutines) if (co.m_Owner == (object)owner) co.m_Done = true;
        }

        // ---- destruction ----
        static void ProcessDestroys()
        {
            while (s_PendingDestroy.Count > 0)
            {
                Object[] list = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in list) DestroyNow(o);
            }
            Compact();
        }

        static void DestroyNow(Object o)
        {
            if (o.m_Destroyed) return;
            if (o is Component comp)
            {
                if (comp is Transform) { Debug.LogError("Can't destroy Transform component of '" + comp.name + "'."); return; }
                Disable(comp);
                if (comp.m_Awoken) Call(comp, comp.m_Info.destroy);
                comp.m_Destroyed = true;
                comp.m_GameObject.m_Comps.Remove(comp);
                return;
            }
            var go = (GameObject)o;
            var all = new List<GameObject>();
            Gather(go, all);
            foreach (GameObject g in all) foreach (Component c in g.m_Comps.ToArray()) Disable(c);
            foreach (GameObject g in all) foreach (Component c in g.m_Comps.ToArray()) if (c.m_Awoken && !c.m_Destroyed) Call(c, c.m_Info.destroy);
            foreach (GameObject g in all) { g.m_Destroyed = true; foreach (Component c in g.m_Comps) c.m_Destroyed = true; }
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
        }

        static void Gather(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform t in go.m_Transform.m_Children) Gather(t.m_GameObject, all);
        }

        static void Disable(Component c)
        {
            StopCoroutines(c);
            if (!c.m_OnEnabled) return;
            c.m_OnEnabled = false;
            Call(c, c.m_Info.disable);
        }

        static void Compact()
        {
            s_Objects.RemoveAll(g => g.m_Destroyed);
            s_Components.RemoveAll(c => c.m_Destroyed);
            s_Live.RemoveAll(c => c.m_Destroyed);
        }
    }
}
