/*
 * Drives the level scenes through the text command runner and checks what the HUD, the results
 * screen, the save data and the player components show at each stage of a run: spawn, a missing
 * finish platform, repair counting and distance readouts, win and loss conditions, the one-time
 * campaign ending and restarts. Each test begins from a fresh world built by the shared base
 * class. Most state is read back through the "show" output, so each expected string must match the
 * rendered labels exactly, line breaks included.
 */
using UnityEngine;
using Xunit;

namespace OrbitalShift.Tests
{
    public sealed class LevelTests : LevelGame
    {
        [Fact]
        public void TheLevelSpawnsThePlayerAboveTheStartPlatformSetsTheHudAndLocksTheCursor()
        {
            Start("Level_02");
            // The position and velocity set here are replaced once the level places the player.
            // That is why the screen reports the player resting at the start platform height with
            // zero velocity, not at (6, 12, -4).
            MoveTo(new Vector3(6f, 12f, -4f));
            Object.FindFirstObjectByType<SpaceflightMotor>().SetVelocity(new Vector3(3f, 0f, 1f));
            string screen = Run("show");
            Assert.StartsWith("scene Level_02 | time scale 1 | cursor Locked hidden\n", screen);
            Assert.Contains("RepairObjective: РЕМОНТНЫЕ СТАНЦИИ   0 / 2\n", screen);
            Assert.Contains("player (0, 1.05, 0) velocity (0, 0, 0)", screen);
        }

        [Fact]
        public void WithoutTheFinishPlatformTheLevelLogsTheErrorAndDoesNotStart()
        {
            Start("Level_01");
            // Hiding the finish platform makes the level's lookup fail. The level then logs the
            // error, shows no objectives, leaves the player where it was put and disables the
            // manager.
            GameObject.Find("FinishPlatform_TopOnly").SetActive(false);
            MoveTo(new Vector3(0f, 200f, 0f));
            string screen = Run("show");
            Assert.Contains("Error: OrbitalShift: Player, StartPlatform_TopOnly или FinishPlatform_TopOnly не найдены.\n", screen);
            Assert.DoesNotContain("RepairObjective", screen);
            Assert.Contains("player (0, 200, 0)", screen);
            Assert.False(Manager.enabled);
            // Six seconds later no mission end text has appeared, so the disabled manager ran no
            // win or loss check in the meantime.
            Assert.DoesNotContain("МИССИЯ", Run("wait 6", "show"));
        }

        [Fact]
        public void TheHudCountsRepairsPromptsNearAStationAndPointsToTheExitAndTheNearestStation()
        {
            Play("Level_02");
            string screen = Run("show");
            // At spawn the player is within reach of the first station, so the repair prompt
            // shows. The exit line keeps its "repair first" form while any station is unrepaired.
            Assert.Contains("RepairObjective: РЕМОНТНЫЕ СТАНЦИИ   0 / 2\nExitObjective: ДОБЕРИТЕСЬ ДО ВЫХОДА   (СНАЧАЛА РЕМОНТ)\n", screen);
            Assert.Contains("InteractionPrompt: [R]  НАЧАТЬ РЕМОНТ\n", screen);

            for (int k = 1; k <= 2; k++)
            {
                // Seven metres straight above a station is out of prompt range but close enough to
                // read exactly 7 m. Doing this for each station in turn shows that the readout
                // follows the nearest one.
                MoveTo(StationAt(k) + new Vector3(0f, 7f, 0f));
                screen = Run("wait 0.1", "show");
                Assert.Contains("RepairDistance: 7 m\n", screen);
                Assert.DoesNotContain("InteractionPrompt", screen);
            }
            // Twelve metres above the exit, the exit readout reads 12 m.
            MoveTo(Manager.ExitPosition + new Vector3(0f, 12f, 0f));
            Assert.Contains("ExitDistance: 12 m\n", Run("wait 0.1", "show"));
            // The exit behind the camera and to its left: the pointer stands at the left edge.
            MoveTo(Manager.ExitPosition + new Vector3(4f, 0f, 8f));
            Run("wait 0.1");
            // An anchored x below -400 is what this test takes as the left edge of the screen.
            Assert.True(((RectTransform)GameObject.Find("ExitPointer").transform).anchoredPosition.x < -400f, "exit pointer on the left");

            Repair(1);
            // Once station 1 is repaired, standing 7 m above it no longer reads 7 m, so the
            // readout now points to the station still unrepaired.
            MoveTo(StationAt(1) + new Vector3(0f, 7f, 0f));
            screen = Run("wait 0.1", "show");
            Assert.Contains("RepairObjective: РЕМОНТНЫЕ СТАНЦИИ   1 / 2\nExitObjective: ДОБЕРИТЕСЬ ДО ВЫХОДА   (СНАЧАЛА РЕМОНТ)\n", screen);
            Assert.DoesNotContain("RepairDistance: 7 m", screen);

            Repair(2);
            screen = Run("show");
            // With 2 of 2 stations repaired, the repair readout disappears, the exit line shows
            // the check mark and only the exit distance remains.
            Assert.Contains("RepairObjective: РЕМОНТНЫЕ СТАНЦИИ   2 / 2\nExitObjective: ДОБЕРИТЕСЬ ДО ВЫХОДА   ✓\n", screen);
            Assert.DoesNotContain("RepairDistance", screen);
            Assert.Contains("ExitDistance", screen);
        }

        [Fact]
        public void WithoutTheResultsScreenTheHudEndPanelTellsTheOutcome()
        {
            Play("Level_01");
            // With the results screen removed, the HUD end panel reports the outcome instead.
            Object.Destroy(Object.FindFirstObjectByType<OrbitalShiftResultsUI>());
            Repair(1);
            ToFinish();
            Assert.Contains("EndTitle: МИССИЯ ВЫПОЛНЕНА\nEndDescription: Все ремонтные станции восстановлены. Вы добрались до выхода.\n", Run("wait 0.1", "show"));

            string screen = Run("click RestartButton", "wait 0.1", "show");
            Assert.DoesNotContain("EndTitle", screen);
            Assert.Contains("time scale 1 | cursor Locked hidden", screen);
            // The restart reloads the scene with a new results screen, which has to be removed
            // again before the HUD panel can show the failure.
            Object.Destroy(Object.FindFirstObjectByType<OrbitalShiftResultsUI>());
            Run("wait 0.1");
            Manager.FailLevel("SUIT ENERGY DEPLETED");
            // The English reason passed in appears in its translated form in the description.
            Assert.Contains("EndTitle: МИССИЯ ПРОВАЛЕНА\nEndDescription: ЭНЕРГИЯ КОСТЮМА ИСЧЕРПАНА\n", Run("show"));
        }

        [Fact]
        public void AllStationsRepairedOnTheFinishPlatformWinsSavesAndOffersRestartAndLevelSelection()
        {
            Play("Level_01");
            ToFinish();
            // Reaching the finish with a station still unrepaired does not end the level, even
            // after half a second.
            Assert.DoesNotContain("ResultTitle", Run("wait 0.5", "show"));

            Repair(1);
            ToFinish();
            Run("show");
            // The results are read 0.1 s after arriving. By then the game is frozen at time scale
            // 0 with a visible, unlocked cursor.
            string screen = Run("wait 0.1", "show");
            Assert.StartsWith("scene Level_01 | time scale 0 | cursor None visible\n", screen);
            Assert.Contains("ResultTitle: МИССИЯ ВЫПОЛНЕНА\n", screen);
            Assert.Contains("VictoryRestartButton/Label: ПЕРЕЗАПУСК\nVictoryLevelSelectionButton/Label: ВЫБОР УРОВНЯ\n", screen);
            Assert.Contains("sounds: Victory\n", screen);
            Assert.DoesNotContain("КАМПАНИЯ", screen);
            Assert.True(OrbitalShiftSaveManager.IsLevelCompleted("Level_01"));
            GameObject player = GameObject.Find("Player");
            // After a win, every control component on the player is disabled.
            Assert.False(player.GetComponent<SpaceflightMotor>().enabled || player.GetComponent<MagneticGrapple>().enabled);
            Assert.False(player.GetComponent<FirstPersonLookController>().enabled || player.GetComponent<RepairInteractionController>().enabled);

            screen = Run("click VictoryRestartButton", "wait 0.1", "show");
            Assert.StartsWith("scene Level_01 | time scale 1 | cursor Locked hidden\n", screen);
            // The restart resets the repair counter to 0 of 1.
            Assert.Contains("РЕМОНТНЫЕ СТАНЦИИ   0 / 1\n", screen);
            Repair(1);
            ToFinish();
            Run("wait 0.1");
            // Level selection from the results returns to the menu with the level list already
            // open.
            screen = Run("click VictoryLevelSelectionButton", "show");
            Assert.StartsWith("scene Menu | time scale 1", screen);
            Assert.Contains("Title: ВЫБОР УРОВНЯ\n", screen);
        }

        [Fact]
        public void WinningLevel03ShowsTheCampaignEndingOnlyOnce()
        {
            Play("Level_03");
            for (int k = 1; k <= 3; k++) Repair(k);
            ToFinish();
            string screen = Run("wait 0.1", "show");
            // The first win of Level_03 shows the campaign ending in place of the mission result,
            // and the save records that the level is completed.
            Assert.Contains("ResultTitle: КАМПАНИЯ ЗАВЕРШЕНА\n", screen);
            Assert.DoesNotContain("МИССИЯ ВЫПОЛНЕНА", screen);
            Assert.True(OrbitalShiftSaveManager.IsLevelCompleted("Level_03"));

            screen = Run("click CampaignEndingContinueButton", "show");
            Assert.StartsWith("scene Menu | time scale 1", screen);
            Assert.Contains("PlayButton/Label: ИГРАТЬ\n", screen);
            Assert.True(OrbitalShiftSaveManager.HasSeenCampaignEnding);

            // After the ending has been seen once, winning Level_03 again gives the ordinary
            // mission result.
            Play("Level_03");
            for (int k = 1; k <= 3; k++) Repair(k);
            ToFinish();
            screen = Run("wait 0.1", "show");
            Assert.Contains("ResultTitle: МИССИЯ ВЫПОЛНЕНА\n", screen);
            Assert.DoesNotContain("КАМПАНИЯ", screen);
        }

        [Fact]
        public void FiveSecondsWithNothingToGrappleLosesTheLevel()
        {
            Play("Level_01");
            // Trace: 3 s away, then 0.1 s near station 1, which resets the count. Then 4.8 s away
            // gives no result, and 0.3 s more (5.1 s in all) ends the level. So the limit lies
            // between 4.8 and 5.1 s of continuous time with nothing to grapple.
            Away();
            Run("wait 3");
            NextTo(1);
            Run("wait 0.1");
            Away();
            Assert.DoesNotContain("ResultTitle", Run("wait 4.8", "show"));

            string screen = Run("wait 0.3", "show");
            Assert.StartsWith("scene Level_01 | time scale 0 | cursor None visible\n", screen);
            Assert.Contains("ResultTitle: МИССИЯ ПРОВАЛЕНА\nResultDescription: НЕТ ДОСТУПНЫХ МАГНИТНЫХ ПОВЕРХНОСТЕЙ\n", screen);
            // The remark is checked only for having some text, since it is picked at random.
            Assert.Matches(@"CorporateRemark: \S", screen);
            Assert.Contains("sounds: Defeat\n", screen);

            screen = Run("click DefeatLevelSelectionButton", "show");
            Assert.StartsWith("scene Menu | time scale 1", screen);
            Assert.Contains("Title: ВЫБОР УРОВНЯ\n", screen);
        }

        [Fact]
        public void FailLevelShowsItsReasonOnceWithARemarkAndRestartStartsOver()
        {
            Play("Level_02");
            UnityHost.Seed(1); // the first roll is within the notification chance
            OrbitalShiftCorporateFeedback.NotifyGrappleMiss();
            Assert.Contains("NotificationText: ", Run("show"));
            // Only the first failure counts and the second reason is ignored. Opening the results
            // also clears the notification shown just before.
            Manager.FailLevel("SUIT ENERGY DEPLETED");
            Manager.FailLevel("HULL BREACH");
            string screen = Run("show");
            Assert.Contains("ResultTitle: МИССИЯ ПРОВАЛЕНА\nResultDescription: ЭНЕРГИЯ КОСТЮМА ИСЧЕРПАНА\nCorporateRemark: ", screen);
            Assert.Matches(@"CorporateRemark: \S", screen);
            Assert.Contains("DefeatRestartButton/Label: ПЕРЕЗАПУСК\n", screen);
            Assert.DoesNotContain("NotificationText", screen);

            screen = Run("click DefeatRestartButton", "wait 0.1", "show");
            Assert.StartsWith("scene Level_02 | time scale 1 | cursor Locked hidden\n", screen);
            Assert.DoesNotContain("ResultTitle", screen);
            Manager.FailLevel("HULL BREACH");
            // A reason with no translation is shown exactly as passed, unlike the suit energy
            // reason above.
            Assert.Contains("ResultDescription: HULL BREACH\n", Run("show"));
        }
    }
}
