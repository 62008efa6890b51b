// Stand-in for Unity's UnityEngine.Time: a simulated clock that UnityHost advances 1/60 s a frame.
namespace UnityEngine
{
    public class Time
    {
        internal static double s_Time, s_Unscaled, s_Fixed;
        internal static float s_Delta, s_UDelta, s_Scale = 1f;
        internal static bool s_InFixed;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledDeltaTime => s_UDelta;
        public static float time => (float)(s_InFixed ? s_Fixed : s_Time);
        public static float unscaledTime => (float)s_Unscaled;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get => s_Scale; set => s_Scale = value < 0f ? 0f : value; }
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            s_Time = s_Unscaled = s_Fixed = 0; s_Delta = s_UDelta = 0f; s_Scale = 1f; s_InFixed = false;
            fixedDeltaTime = 0.02f; frameCount = 0;
        }
    }
}
