// Stand-in for Unity's UnityEngine.Debug: log messages go to the console, one line each.
namespace UnityEngine
{
    public static class Debug
    {
        static void Write(string prefix, object message) =>
            System.Console.Out.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
        public static void Log(object message) => Write("", message);
        /// <summary>
        /// The context argument is ignored here; Unity uses it to highlight that object in the
        /// Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
    }
}
