// Stand-in for the Unity player's side of data and sound: the host chooses the data folder and reads what was played.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class UnityHost
    {
        static string persistentDataPath;
        internal static readonly List<string> playedSounds = new List<string>();

        // Setting it points Application.persistentDataPath there and (re)loads PlayerPrefs from its file, as at start.
        public static string PersistentDataPath
        {
            get => persistentDataPath ??= System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "unity3d",
                System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Unity");
            set { persistentDataPath = value; PlayerPrefs.Load(); }
        }

        // Clip names AudioSources played (Play and PlayOneShot) since the last call.
        public static List<string> TakePlayedSounds()
        {
            var taken = new List<string>(playedSounds);
            playedSounds.Clear();
            return taken;
        }

        static partial void ResetData() { PlayerPrefs.ClearInMemory(); QuitRequested = false; }
        static partial void ResetAudio() { playedSounds.Clear(); AudioListener.volume = 1f; }
    }
}
