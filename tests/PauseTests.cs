/*
 * Checks the overlays that sit above play in a level: the Escape pause menu and its settings,
 * restart and level selection from it, the Tab controls help, the random notifications with their
 * fade and cooldown, and the random death remarks. The tests pin down the order of priority for
 * Escape and Tab. An open repair or settings panel closes before anything pauses, and neither key
 * responds once the level has ended. Random outcomes are fixed by reseeding just before each
 * trigger.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace OrbitalShift.Tests
{
    public sealed class PauseTests : LevelGame
    {
        /// <summary>
        /// Looked up again on every access, because a restart or replay builds a new HUD canvas.
        /// </summary>
        static CanvasGroup Notification => GameObject.Find("HUD_Canvas").transform.Find("NotificationPanel").GetComponent<CanvasGroup>();

        [Fact]
        public void EscapePausesAndResumesAndTheSettingsGoBackToThePause()
        {
            Play("Level_01");
            // Pausing freezes time and frees the cursor.
            string screen = Run("tap escape", "show");
            Assert.StartsWith("scene Level_01 | time scale 0 | cursor None visible\n", screen);
            Assert.Contains("Title: ПАУЗА\nResumeButton/Label: ПРОДОЛЖИТЬ\n", screen);

            screen = Run("click SettingsButton", "show");
            Assert.Contains("Title: НАСТРОЙКИ\n", screen);
            Assert.Contains("MusicVolumeSlider: ", screen);
            Assert.DoesNotContain("ПАУЗА", screen);
            screen = Run("click SettingsBackButton", "show");
            Assert.Contains("Title: ПАУЗА\n", screen);
            Assert.DoesNotContain("Title: НАСТРОЙКИ", screen);
            // Escape with the settings open, reached from the pause, goes back to the pause
            // instead of resuming.
            screen = Run("click SettingsButton", "tap escape", "show");
            Assert.Contains("time scale 0", screen);
            Assert.Contains("Title: ПАУЗА\n", screen);
            Assert.DoesNotContain("MusicVolumeSlider", screen);

            screen = Run("tap escape", "show");
            Assert.StartsWith("scene Level_01 | time scale 1 | cursor Locked hidden\n", screen);
            Assert.DoesNotContain("ПАУЗА", screen);
            // ResumeButton gives the same state as a second Escape.
            screen = Run("tap escape", "click ResumeButton", "show");
            Assert.Contains("time scale 1 | cursor Locked hidden", screen);
            Assert.DoesNotContain("ПАУЗА", screen);
        }

        [Fact]
        public void PauseRestartStartsTheLevelOverAndLevelSelectionOpensTheList()
        {
            Play("Level_02");
            Repair(1);
            // Restarting after a repair resets the counter and puts the player back at the start
            // platform.
            string screen = Run("tap escape", "click RestartButton", "wait 0.1", "show");
            Assert.StartsWith("scene Level_02 | time scale 1 | cursor Locked hidden\n", screen);
            Assert.Contains("РЕМОНТНЫЕ СТАНЦИИ   0 / 2\n", screen);
            Assert.Contains("player (0, 1.05, 0)", screen);

            screen = Run("tap escape", "click LevelSelectionButton", "show");
            Assert.StartsWith("scene Menu | time scale 1", screen);
            Assert.Contains("Title: ВЫБОР УРОВНЯ\n", screen);
        }

        [Fact]
        public void EscapeFirstClosesAnOpenRepairAndDoesNothingOnceTheLevelEnded()
        {
            Play("Level_01");
            // With a repair open, Escape only closes it, without repairing. Time keeps running and
            // no pause opens.
            string screen = Run("tap r", "tap escape", "show");
            Assert.StartsWith("scene Level_01 | time scale 1 | cursor Locked hidden\n", screen);
            Assert.DoesNotContain("StatusLabel", screen);
            Assert.DoesNotContain("ПАУЗА", screen);
            Assert.False(GameObject.Find("Repair_Station_1").GetComponent<RepairStation>().IsRepaired);

            Manager.FailLevel("SUIT ENERGY DEPLETED");
            // After the level has ended, Escape opens no pause.
            screen = Run("tap escape", "show");
            Assert.DoesNotContain("ПАУЗА", screen);
            Assert.Contains("ResultTitle: МИССИЯ ПРОВАЛЕНА\n", screen);
        }

        [Fact]
        public void TabTogglesTheControlsHelpWithASound()
        {
            Play("Level_01");
            Run("show");
            string screen = Run("tap tab", "show");
            Assert.Contains("Title: УПРАВЛЕНИЕ\nControlsText: ", screen);
            // Opening and closing the help each play the same sound.
            Assert.Contains("sounds: TabPrompt\n", screen);
            screen = Run("tap tab", "show");
            Assert.DoesNotContain("УПРАВЛЕНИЕ", screen);
            Assert.Contains("sounds: TabPrompt\n", screen);
        }

        [Fact]
        public void TheControlsHelpIsHiddenWhilePausedOrRepairingAndAfterTheEnd()
        {
            Play("Level_01");
            Assert.DoesNotContain("УПРАВЛЕНИЕ", Run("tap tab", "tap escape", "show"));
            Assert.DoesNotContain("УПРАВЛЕНИЕ", Run("tap tab", "show"));
            // The Tab pressed while paused did not toggle the help, so resuming leaves it closed.
            Assert.DoesNotContain("УПРАВЛЕНИЕ", Run("tap escape", "show"));

            // Opening a repair hides the help, and Tab has no effect while the repair is open.
            Assert.DoesNotContain("УПРАВЛЕНИЕ", Run("tap tab", "tap r", "show"));
            Assert.DoesNotContain("УПРАВЛЕНИЕ", Run("tap tab", "show"));
            Assert.Contains("УПРАВЛЕНИЕ", Run("click CancelButton", "tap tab", "show"));

            Manager.FailLevel("SUIT ENERGY DEPLETED");
            Assert.DoesNotContain("УПРАВЛЕНИЕ", Run("show"));
            // After a failure, Tab no longer opens the help.
            Assert.DoesNotContain("УПРАВЛЕНИЕ", Run("tap tab", "show"));
        }

        [Fact]
        public void GrappleMissesAndLostFootingSometimesBringACorporateNotification()
        {
            // Seeded rolls until each trigger has been seen both with and without a notification.
            var misses = new HashSet<bool>();
            var falls = new HashSet<bool>();
            // Seeds 0 to 11 are tried, stopping early once each trigger has produced both a
            // notification and no notification. Each try replays the level so that every roll
            // starts from a fresh level.
            for (int seed = 0; seed < 12 && (misses.Count < 2 || falls.Count < 2); seed++)
            {
                if (misses.Count < 2)
                {
                    Play("Level_01");
                    Run("look 0 2000");
                    // The seed is set after the level loads and the view turns, so the roll taken
                    // by the miss depends only on this seed.
                    UnityHost.Seed(seed);
                    misses.Add(Run("tap leftButton", "wait 0.8", "show").Contains("NotificationText: "));
                }
                if (falls.Count < 2)
                {
                    Play("Level_01");
                    Away();
                    UnityHost.Seed(seed);
                    // Two seconds away from any surface is well short of the five-second loss, so
                    // only the lost-footing trigger is exercised.
                    falls.Add(Run("wait 2", "show").Contains("NotificationText: "));
                }
            }
            Assert.Equal(2, misses.Count);
            Assert.Equal(2, falls.Count);
        }

        [Fact]
        public void ANotificationFadesInAndOutAndTheNextWaitsForTheCooldownButNotForAPause()
        {
            Play("Level_01");
            UnityHost.Seed(1); // the first roll, 0.25, is within the 42 % chance
            OrbitalShiftCorporateFeedback.NotifyGrappleMiss();
            Assert.Contains("NotificationText: ", Run("show"));
            Run("wait 0.1");
            // Traced alpha: fading in at 0.1 s, fully shown at 1.1 s, fading out at 4.5 s and gone
            // by 5.0 s.
            Assert.InRange(Notification.alpha, 0.1f, 0.9f);
            Run("wait 1");
            Assert.Equal(1f, Notification.alpha);
            Run("wait 3.4");
            Assert.InRange(Notification.alpha, 0.1f, 0.9f);
            Assert.DoesNotContain("NotificationText", Run("wait 0.5", "show"));

            UnityHost.Seed(1);
            OrbitalShiftCorporateFeedback.NotifyTraversalFailure();
            // A second notification right after the first is held back by the cooldown. Nine
            // seconds later, about 14 s after the first, the same roll does show.
            Assert.DoesNotContain("NotificationText", Run("show"));
            Run("wait 9");
            UnityHost.Seed(1);
            OrbitalShiftCorporateFeedback.NotifyTraversalFailure();
            Assert.Contains("NotificationText: ", Run("show"));

            Play("Level_01");
            Run("tap escape");
            UnityHost.Seed(1);
            OrbitalShiftCorporateFeedback.NotifyGrappleMiss();
            // A notification triggered while paused is dropped and starts no cooldown, so one
            // triggered right after resuming appears.
            Assert.DoesNotContain("NotificationText", Run("show"));
            Run("tap escape");
            UnityHost.Seed(1);
            OrbitalShiftCorporateFeedback.NotifyGrappleMiss();
            Assert.Contains("NotificationText: ", Run("show"));
        }

        [Fact]
        public void DeathRemarksNeverRepeatTwiceInARow()
        {
            Play("Level_01");
            string previous = null;
            // Forty failures in a row, each followed by a restart, check that no remark equals the
            // one just before it.
            for (int i = 0; i < 40; i++)
            {
                Manager.FailLevel("SUIT ENERGY DEPLETED");
                string remark = GameObject.Find("CorporateRemark").GetComponent<UnityEngine.UI.Text>().text;
                Assert.NotEqual(previous, remark);
                previous = remark;
                Run("click DefeatRestartButton", "wait 0.1");
            }
        }
    }
}
