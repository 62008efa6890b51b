/*
 * Checks the main menu flows on the Menu scene: the first-launch briefing, which level Play picks,
 * the level selection list, settings persistence and quitting. Start is called several times
 * within one test on the same data folder. Save marks and slider values therefore carry over to
 * the next start, as they would between two launches.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OrbitalShift.Tests
{
    public sealed class MenuTests : Game
    {
        [Fact]
        public void PlayShowsTheBriefingUntilConfirmedThenLoadsTheFirstLevelNotCompleted()
        {
            Start();
            // The first Play opens the briefing instead of a level.
            Assert.Contains("BriefingText:", Run("click PlayButton", "show"));

            Start();
            // Choosing a level from the list also goes through the briefing first, and confirming
            // it loads the chosen level.
            string briefing = Run("click LevelSelectionButton", "click LevelEntry_Level_01", "show");
            Assert.StartsWith("scene Menu", briefing);
            Assert.Contains("BriefingText:", briefing);
            Assert.StartsWith("scene Level_01", Run("click FirstLaunchConfirmButton", "show"));

            OrbitalShiftSaveManager.MarkLevelCompleted("Level_01");
            // The briefing confirmed above is remembered in the save, so this Play goes straight
            // to the first level not completed.
            Start();
            Assert.StartsWith("scene Level_02", Run("click PlayButton", "show"));

            OrbitalShiftSaveManager.MarkLevelCompleted("Level_02");
            OrbitalShiftSaveManager.MarkLevelCompleted("Level_03");
            Start();
            // With all three levels completed, Play falls back to Level_01.
            Assert.StartsWith("scene Level_01", Run("click PlayButton", "show"));
        }

        [Fact]
        public void LevelSelectionListsLevelsByNumberWithTheirStateAndLockedEntriesStayDead()
        {
            // No scene is loaded yet, so the save marks and extra scenes are in place before the
            // menu builds its list.
            Start(null);
            OrbitalShiftSaveManager.MarkFirstLaunchBriefingSeen();
            OrbitalShiftSaveManager.MarkLevelCompleted("Level_01");
            // Level_10 and Level_9 are registered to check that the list sorts by number. 9 must
            // come before 10, which a plain string ordering would reverse.
            UnityHost.RegisterScene("Level_10", () => { });
            UnityHost.RegisterScene("Level_9", () => { });
            UnityHost.LoadScene("Menu");

            string list = Run("click LevelSelectionButton", "show");
            Assert.Contains("LevelEntry_Level_01 [LevelCompleted]\n", list);
            Assert.Contains("LevelEntry_Level_02 [LevelAvailable]\n", list);
            Assert.Contains("LevelEntry_Level_03 [LevelLocked] not interactable\n", list);
            int third = list.IndexOf("LevelEntry_Level_03 ["), ninth = list.IndexOf("LevelEntry_Level_9 ["), tenth = list.IndexOf("LevelEntry_Level_10 [");
            Assert.True(list.IndexOf("LevelEntry_Level_02 [") < third && third < ninth && ninth < tenth, list);
            // The Menu scene itself is not listed.
            Assert.DoesNotContain("LevelEntry_Menu", list);

            // The runner refuses to click a locked entry, and invoking the button's handler
            // directly still leaves the menu in place.
            Assert.StartsWith("error:", Run("click LevelEntry_Level_03"));
            GameObject.Find("LevelEntry_Level_03").GetComponent<Button>().onClick.Invoke();
            Assert.StartsWith("scene Menu", Run("wait 0.1", "show"));

            string main = Run("click LevelBackButton", "show");
            Assert.Contains("PlayButton/Label", main);
            Assert.DoesNotContain("LevelEntry_", main);
            Assert.StartsWith("scene Level_02", Run("click LevelSelectionButton", "click LevelEntry_Level_02", "show"));
        }

        [Fact]
        public void SettingsSlidersSetTheAudioVolumesAndKeepThemAfterARestart()
        {
            Start();
            Run("click SettingsButton", "slide MusicVolumeSlider 0.8", "slide SfxVolumeSlider 0.5");
            Transform audio = OrbitalShiftAudioManager.Instance.transform;
            // Each slider sets the volume of its audio source directly.
            Assert.Equal(0.8f, audio.Find("MenuMusicSource").GetComponent<AudioSource>().volume, 3);
            Assert.Equal(0.5f, audio.Find("SfxSource").GetComponent<AudioSource>().volume, 3);

            Start();
            // After a restart the music volume is restored from the save, and the sliders show the
            // stored values.
            Assert.Equal(0.8f, OrbitalShiftAudioManager.MusicVolume, 3);
            string settings = Run("click SettingsButton", "show");
            Assert.Contains("MusicVolumeSlider: 0.8\n", settings);
            Assert.Contains("SfxVolumeSlider: 0.5\n", settings);
        }

        [Fact]
        public void ExitQuitsTheGame()
        {
            Start();
            Run("click ExitButton");
            Assert.True(UnityHost.QuitRequested);
        }
    }
}
