// Stand-in for Unity's UnityEngine.SceneManagement: Scene, SceneManager, SceneUtility, LoadSceneMode.
// Scenes are built by the builders the host registered with UnityHost.RegisterScene.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        internal readonly string name;
        internal SceneData(string name) { this.name = name; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }
        public string name => m_Data?.name;
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Data == rhs.m_Data;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Data != rhs.m_Data;
        public bool Equals(Scene other) => m_Data == other.m_Data;
        public override bool Equals(object other) => other is Scene s && s.m_Data == m_Data;
        public override int GetHashCode() => m_Data == null ? 0 : m_Data.GetHashCode();
    }

    public class SceneManager
    {
        public static int sceneCountInBuildSettings => UnityHost.s_SceneNames.Count;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(UnityHost.s_Active);

        // Loads at the end of the current frame (see UnityHost.Step).
        public static void LoadScene(string sceneName)
        {
            if (UnityHost.s_SceneNames.Contains(sceneName)) UnityHost.s_PendingLoad = sceneName;
            else Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
        }

        internal static void RaiseLoaded(Scene scene)
        {
            if (sceneLoaded == null) return;
            // Every handler gets LoadSceneMode.Single, because LoadScene here takes no mode,
            // whereas Unity passes the mode the scene was really loaded with.
            foreach (Action<Scene, LoadSceneMode> d in sceneLoaded.GetInvocationList())
                try { d(scene, LoadSceneMode.Single); } catch (Exception e) { Debug.LogError(e.ToString()); }
        }
        internal static void ClearEvents() => sceneLoaded = null;
    }

    public class SceneUtility
    {
        /// <summary>
        /// The path is always made from the scene name under Assets/Scenes, whereas Unity returns
        /// whatever path the build settings list for that index.
        /// </summary>
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < UnityHost.s_SceneNames.Count ? "Assets/Scenes/" + UnityHost.s_SceneNames[buildIndex] + ".unity" : "";
    }
}
