using UnityEngine;

namespace OrbitalShift.Example
{
    /// <summary>The game's scenes built in code, in build order, with what their scene files would hold.</summary>
    public static partial class OrbitalShiftScenes
    {
        /// <summary>The player carries the magnetic boots set instead of the traversal set.</summary>
        public static bool Boots;

        public static void RegisterAll()
        {
            UnityHost.RegisterScene("Menu", BuildMenu);
            for (int number = 1; number <= 3; number++)
            {
                int level = number;
                UnityHost.RegisterScene("Level_0" + level, () => BuildLevel(level));
            }
        }

        /// <summary>The audio manager as every scene holds it; a second copy removes itself in Awake.</summary>
        public static GameObject BuildAudioManager()
        {
            var root = new GameObject("OrbitalShiftAudioManager");
            var manager = root.AddComponent<OrbitalShiftAudioManager>();
            foreach (string source in new[] { "menuMusicSource", "backgroundMusicSource", "levelMusicSource", "sfxSource" })
            {
                manager.Set(source, SceneKit.Child(root.transform, char.ToUpperInvariant(source[0]) + source.Substring(1), typeof(AudioSource)).GetComponent<AudioSource>());
            }

            foreach (string clip in new[] { "menuMusicClip", "backgroundMusicClip", "levelMusicClip", "tabPromptClip", "repairClip", "victoryClip", "defeatClip" })
            {
                manager.Set(clip, new AudioClip(char.ToUpperInvariant(clip[0]) + clip.Substring(1, clip.Length - 5)));
            }

            return root;
        }
    }
}
