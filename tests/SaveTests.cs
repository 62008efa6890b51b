/*
 * Checks that completions and flags marked through OrbitalShiftSaveManager reach its save file and
 * are read back after a new Start(null). It also checks that a corrupted file falls back to the
 * earlier state, and that without a file the old PlayerPrefs completions are imported.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace OrbitalShift.Tests
{
    public sealed class SaveTests : Game
    {
        [Fact]
        public void CompletedLevelsAreWrittenReadBackAndRecoveredFromTheBackup()
        {
            Start(null);
            OrbitalShiftSaveManager.MarkLevelCompleted("Level_02");
            OrbitalShiftSaveManager.MarkFirstLaunchBriefingSeen();
            Assert.Contains("\"Level_02\"", File.ReadAllText(OrbitalShiftSaveManager.SavePath));

            Start(null);
            Assert.True(OrbitalShiftSaveManager.IsLevelCompleted("Level_02"));
            Assert.True(OrbitalShiftSaveManager.HasSeenFirstLaunchBriefing);
            Assert.False(OrbitalShiftSaveManager.HasSeenCampaignEnding);

            OrbitalShiftSaveManager.MarkLevelCompleted("Level_01");
            // Level_01 is marked after Level_02, then the file is overwritten with invalid JSON.
            // Reading back yields Level_02 but not Level_01, so the recovered data is the state
            // from before the last write.
            File.WriteAllText(OrbitalShiftSaveManager.SavePath, "{ not json");
            Start(null);
            Assert.True(OrbitalShiftSaveManager.IsLevelCompleted("Level_02"));
            Assert.False(OrbitalShiftSaveManager.IsLevelCompleted("Level_01"));
        }

        [Fact]
        public void WithoutASaveOldPlayerPrefsCompletionsOfBuildLevelsAreImported()
        {
            Start(null);
            // Deleting the file makes the next Start read the PlayerPrefs keys instead.
            File.Delete(OrbitalShiftSaveManager.SavePath);
            PlayerPrefs.SetInt("OrbitalShift.LevelCompleted.Level_03", 1);
            PlayerPrefs.SetInt("OrbitalShift.LevelCompleted.Level_01", 1);
            PlayerPrefs.SetInt("OrbitalShift.LevelCompleted.Level_09", 1);
            PlayerPrefs.Save();

            Start(null);
            // Level_09 is not imported. The rest come back in level order, not in the order the
            // keys were set, and Level_03 is the last completed.
            Assert.Equal(new[] { "Level_01", "Level_03" }, OrbitalShiftSaveManager.CompletedLevels);
            Assert.Equal("Level_03", OrbitalShiftSaveManager.LastCompletedLevel);
        }
    }
}
