// Stand-in for Unity's Cursor and CursorLockMode: the lock state and visibility the game asks for (nothing is drawn).
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
