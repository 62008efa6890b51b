// Stand-in for Unity's UnityEngine.Application: the data folder the host chose, and Quit, which asks the host to end.
namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath => UnityHost.PersistentDataPath;
        public static void Quit() => UnityHost.QuitRequested = true;
    }
}
