/*
 * Checks the audio manager singleton across a scene change: which named child AudioSources play in
 * the menu and in a level, their volumes, when its AudioListener is enabled, and how effect sounds
 * and stored volumes behave. Source finds a source by child name under the manager, so renaming a
 * child breaks these tests.
 */
using UnityEngine;
using Xunit;

namespace OrbitalShift.Tests
{
    public sealed class AudioTests : Game
    {
        static AudioSource Source(OrbitalShiftAudioManager manager, string name) => manager.transform.Find(name).GetComponent<AudioSource>();

        [Fact]
        public void OneManagerPlaysMenuMusicThenTheLevelLayersAndListensOnlyWithoutASceneListener()
        {
            Start();
            Run("wait 0.1");
            OrbitalShiftAudioManager manager = OrbitalShiftAudioManager.Instance;
            Assert.True(Source(manager, "MenuMusicSource").isPlaying);
            Assert.False(Source(manager, "LevelMusicSource").isPlaying);
            Assert.True(manager.GetComponent<AudioListener>().enabled);

            Run("click PlayButton", "click FirstLaunchConfirmButton", "wait 0.1");
            // Assert.Single over every manager in the scene, together with Assert.Same, requires
            // that loading the level keeps the menu's manager and adds no second one.
            Assert.Same(manager, Assert.Single(Object.FindObjectsByType<OrbitalShiftAudioManager>(FindObjectsSortMode.None)));
            Assert.False(Source(manager, "MenuMusicSource").isPlaying);
            AudioSource background = Source(manager, "BackgroundMusicSource"), level = Source(manager, "LevelMusicSource");
            Assert.True(background.isPlaying && background.loop && level.isPlaying && level.loop);
            // Each expected volume is the 0.1 music volume, the default read in the last test,
            // times that layer's share: 0.1 × 0.35 = 0.035 for the background and 0.1 × 0.65 =
            // 0.065 for the level layer, compared to three decimals.
            Assert.Equal(0.1f * 0.35f, background.volume, 3);
            Assert.Equal(0.1f * 0.65f, level.volume, 3);
            Assert.False(manager.GetComponent<AudioListener>().enabled);
        }

        [Fact]
        public void TabAndDefeatPlayTheirSoundsUnlessEffectsAreMuted()
        {
            Start("Level_01");
            OrbitalShiftAudioManager.Instance.SetSfxVolume(0f);
            // At zero effect volume the tab prompt must be missing from the shown sounds entirely,
            // and at 0.5 it must be the whole sounds line.
            Assert.DoesNotContain("TabPrompt", Run("tap tab", "show"));

            OrbitalShiftAudioManager.Instance.SetSfxVolume(0.5f);
            Assert.Contains("sounds: TabPrompt\n", Run("tap tab", "show"));
            Object.FindFirstObjectByType<OrbitalShiftLevelManager>().FailLevel("test");
            Assert.Contains("sounds: Defeat\n", Run("show"));
        }

        [Fact]
        public void VolumesSavedWithoutTheSettingsVersionAreReset()
        {
            // Only the two volume keys are written, with no settings version beside them, and the
            // next Start must read both back as 0.1.
            Start(null);
            PlayerPrefs.SetFloat(OrbitalShiftAudioManager.MusicVolumeKey, 0.9f);
            PlayerPrefs.SetFloat(OrbitalShiftAudioManager.SfxVolumeKey, 0.05f);
            PlayerPrefs.Save();

            Start();
            Assert.Equal(0.1f, OrbitalShiftAudioManager.MusicVolume, 3);
            Assert.Equal(0.1f, OrbitalShiftAudioManager.SfxVolume, 3);
        }
    }
}
