/*
 * Drives repair-station levels through scripted input and checks both the text Run returns and
 * objects in the scene. LevelGame layers helpers over Game: Play starts a level and lets it run
 * briefly, the positioning helpers teleport the object named Player, and Cables turns a screen
 * dump into drag commands so Repair can open a station with R and wire it. RepairTests covers
 * right and wrong wiring, cancelling, the new layout dealt on each opening, and the sparks and
 * light of broken stations. The helpers only build command strings; Run carries them out in order.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace OrbitalShift.Tests
{
    /// <summary>A level as the example builds it, with ways to put the player somewhere and to do a repair as a player would.</summary>
    public abstract class LevelGame : Game
    {
        /// <summary>
        /// Looked up anew on each access, so it always gives the manager of the level currently
        /// loaded, or null if there is none.
        /// </summary>
        protected static OrbitalShiftLevelManager Manager => Object.FindFirstObjectByType<OrbitalShiftLevelManager>();

        /// <summary>Starts the level and runs its first frames (the player is spawned).</summary>
        protected void Play(string level)
        {
            // The wait that follows lets the spawned Player exist before MoveTo or NextTo look it
            // up by name.
            Start(level);
            Run("wait 0.1");
        }

        /// <summary>
        /// Sets the transform directly, so the player jumps to the spot without travelling the
        /// space between.
        /// </summary>
        protected static void MoveTo(Vector3 position) => GameObject.Find("Player").transform.position = position;

        protected static Vector3 StationAt(int k) => GameObject.Find("Repair_Station_" + k).transform.position;

        protected static void NextTo(int k)
        {
            Vector3 station = StationAt(k);
            // Places the player 1.2 units on the -x side of the station at a fixed height of 1.05,
            // keeping the station's z. For example, a station at (10, 0, 4) puts the player at
            // (8.8, 1.05, 4). Repair counts on this spot being close enough for R to open the
            // panel.
            MoveTo(new Vector3(station.x - 1.2f, 1.05f, station.z));
        }

        /// <summary>
        /// Puts the player 0.55 units above the manager's ExitPosition.
        /// </summary>
        protected static void ToFinish() => MoveTo(Manager.ExitPosition + Vector3.up * 0.55f);

        /// <summary>Far from every platform: nothing to grapple.</summary>
        protected static void Away() => MoveTo(new Vector3(0f, 200f, 0f));

        /// <summary>For each handle, the drag onto the target showing its symbol, as the screen shows them.</summary>
        protected static string[] Cables(string screen)
        {
            var targetOf = new Dictionary<string, string>();
            // Maps each symbol name to the digit of the target that shows it. If one symbol
            // appears on two targets, the later digit wins.
            foreach (Match m in Regex.Matches(screen, @"TargetSymbol_(\d) \[(\w+)\]")) targetOf[m.Groups[2].Value] = m.Groups[1].Value;
            var drags = new List<string>();
            // Each start symbol gives one drag, from its handle to the target showing the same
            // symbol, in the order the screen lists handles. A symbol with no matching target
            // makes the dictionary lookup throw KeyNotFoundException. The \d in the patterns
            // matches a single digit only.
            foreach (Match m in Regex.Matches(screen, @"StartSymbol_(\d) \[(\w+)\]"))
                drags.Add("drag DragHandle_" + m.Groups[1].Value + " TargetBackground_" + targetOf[m.Groups[2].Value]);
            return drags.ToArray();
        }

        /// <summary>Goes to station k, opens its repair with R, connects every cable and waits for the panel to close.</summary>
        protected void Repair(int k)
        {
            NextTo(k);
            // The drags are parsed from the screen shown straight after R, because each opening
            // deals a new layout.
            Run(Cables(Run("tap r", "show")));
            // After the last cable, the first test finds the panel still open at 0.55 s and closed
            // by 0.7 s, so this wait lets it close.
            Run("wait 0.7");
        }
    }

    public sealed class RepairTests : LevelGame
    {
        /// <summary>
        /// A handle counts as connected only while WireLine_&lt;handle&gt;_3 exists. Its absence
        /// after a wrong or empty drop is how the tests see a loose cable.
        /// </summary>
        static bool Wired(int handle) => GameObject.Find("WireLine_" + handle + "_3") != null;

        [Fact]
        public void RNearAStationOpensTheCablesAndFourRightOnesRepairIt()
        {
            Play("Level_02");
            // The test relies on Level_02 starting the player within reach of station 1, so R
            // works without moving. Opening the panel stops time and frees the cursor.
            string screen = Run("tap r", "show");
            Assert.Contains("time scale 0 | cursor None visible", screen);
            Assert.Contains("StatusLabel: ПРОЛОЖИТЕ КАБЕЛИ К НУЖНЫМ УЗЛАМ ЭНЕРГОСИСТЕМЫ\n", screen);
            string[] cables = Cables(screen);

            // Three correct cables give a per-node status but leave the counter at 0 of 2.
            screen = Run(cables[0], cables[1], cables[2], "show");
            Assert.Contains("StatusLabel: УЗЕЛ ПОДКЛЮЧЁН: СИСТЕМА ОБСЛУЖИВАНИЯ\n", screen);
            Assert.True(Wired(1) && Wired(2) && Wired(3));
            Assert.Contains("РЕМОНТНЫЕ СТАНЦИИ   0 / 2\n", screen);

            // Only the fourth cable completes the repair: the counter reaches 1 of 2, the Repair
            // sound plays, and the station's sparks and light stop.
            screen = Run(cables[3], "show");
            Assert.Contains("StatusLabel: ЭНЕРГОСИСТЕМА ВОССТАНОВЛЕНА!\n", screen);
            Assert.Contains("sounds: Repair\n", screen);
            Assert.Contains("РЕМОНТНЫЕ СТАНЦИИ   1 / 2\n", screen);
            GameObject station = GameObject.Find("Repair_Station_1");
            Assert.True(station.GetComponent<RepairStation>().IsRepaired);
            Assert.False(station.GetComponentInChildren<ParticleSystem>().isPlaying);
            Assert.False(station.GetComponentInChildren<Light>().enabled);

            // Time stays stopped 0.55 s after the repair. By 0.7 s the panel is gone, time runs
            // again and the cursor is locked.
            Assert.Contains("time scale 0", Run("wait 0.55", "show"));
            screen = Run("wait 0.15", "show");
            Assert.Contains("time scale 1 | cursor Locked hidden", screen);
            Assert.DoesNotContain("StatusLabel", screen);
            Assert.DoesNotContain("InteractionPrompt", screen);
            // A repaired station no longer opens the panel on R.
            Assert.DoesNotContain("StatusLabel", Run("tap r", "show"));
        }

        [Fact]
        public void AWrongTargetOrAnEmptyDropLeavesTheCableLooseAndRedraggingUnplugsIt()
        {
            Play("Level_01");
            string[] cables = Cables(Run("tap r", "show"));
            // cables[1] has the form "drag DragHandle_x TargetBackground_y", so its third word is
            // another handle's target and is wrong for handle 1.
            string othersTarget = cables[1].Split(' ')[2];

            Assert.Contains("StatusLabel: НЕВЕРНЫЙ УЗЕЛ. ПРОВЕРЬТЕ ЗНАЧОК ПОДСИСТЕМЫ.\n", Run("drag DragHandle_1 " + othersTarget, "show"));
            Assert.False(Wired(1));
            // StatusLabel is not a target, so dropping there counts as an empty drop.
            Assert.Contains("StatusLabel: УЗЕЛ НЕ НАЙДЕН. ПОПРОБУЙТЕ ЕЩЁ РАЗ.\n", Run("drag DragHandle_1 StatusLabel", "show"));
            Assert.False(Wired(1));

            Run(cables[0]);
            Assert.True(Wired(1));
            // Dragging a connected handle again and dropping it nowhere unplugs it. That is why
            // the other three cables alone leave the station unrepaired.
            Run("drag DragHandle_1 StatusLabel");
            Assert.False(Wired(1));
            string screen = Run(cables[1], cables[2], cables[3], "show");
            Assert.Contains("РЕМОНТНЫЕ СТАНЦИИ   0 / 1\n", screen);
            Assert.DoesNotContain("ВОССТАНОВЛЕНА", screen);
            Assert.Contains("РЕМОНТНЫЕ СТАНЦИИ   1 / 1\n", Run(cables[0], "show"));
        }

        [Fact]
        public void CancelClosesTheRepairUnrepairedAndEachOpeningDealsANewLayout()
        {
            Play("Level_01");
            string[] cables = Cables(Run("tap r", "show"));
            Run(cables[0]);
            // Cancel after one cable closes the panel, restores time and the locked cursor, and
            // leaves the station unrepaired with its R prompt showing again.
            string screen = Run("click CancelButton", "wait 0.1", "show");
            Assert.Contains("time scale 1 | cursor Locked hidden", screen);
            Assert.DoesNotContain("StatusLabel", screen);
            Assert.Contains("РЕМОНТНЫЕ СТАНЦИИ   0 / 1\n", screen);
            Assert.Contains("InteractionPrompt: [R]  НАЧАТЬ РЕМОНТ\n", screen);
            Assert.False(GameObject.Find("Repair_Station_1").GetComponent<RepairStation>().IsRepaired);

            string previous = string.Join(" ", cables);
            // Each of fifteen reopenings starts with no cable connected and must deal a layout
            // different from the one just before. Only consecutive layouts are compared.
            for (int i = 0; i < 15; i++)
            {
                screen = Run("tap r", "show");
                Assert.Contains("StatusLabel: ПРОЛОЖИТЕ КАБЕЛИ К НУЖНЫМ УЗЛАМ ЭНЕРГОСИСТЕМЫ\n", screen);
                Assert.False(Wired(1));
                string layout = string.Join(" ", Cables(screen));
                Assert.NotEqual(previous, layout);
                previous = layout;
                Run("click CancelButton");
            }

            // Three units to the -x side and 0.45 up is out of reach, so R leaves time running.
            MoveTo(StationAt(1) + new Vector3(-3f, 0.45f, 0f));
            Assert.Contains("time scale 1", Run("tap r", "show"));
        }

        [Fact]
        public void BrokenStationsSparkAndFlickerUntilRepaired()
        {
            Play("Level_02");
            ParticleSystem sparks = GameObject.Find("Repair_Station_1").GetComponentInChildren<ParticleSystem>();
            ParticleSystem others = GameObject.Find("Repair_Station_2").GetComponentInChildren<ParticleSystem>();
            Light light = GameObject.Find("Repair_Station_1").GetComponentInChildren<Light>();
            var intensities = new HashSet<float>();
            // Samples every 0.05 s for one second. Each intensity must stay between 0.08 and 1.15,
            // and more than ten distinct values show the light flickering.
            for (int i = 0; i < 20; i++)
            {
                Run("wait 0.05");
                Assert.InRange(light.intensity, 0.08f, 1.15f);
                intensities.Add(light.intensity);
            }
            Assert.True(intensities.Count > 10);
            Assert.True(sparks.isPlaying && light.enabled);
            int emitted = sparks.particleCount;
            Assert.True(emitted > 0);
            // A particle count that rises over a further second shows the sparks keep emitting.
            Run("wait 1");
            Assert.True(sparks.particleCount > emitted);
            // Switching the sparks object off and on must not stop the broken-station effects.
            sparks.gameObject.SetActive(false);
            sparks.gameObject.SetActive(true);
            Assert.True(sparks.isPlaying && light.enabled, "broken again after a switch off and on");

            // TryRepair is called directly, without the panel. Station 1's sparks and light then
            // go dark, while station 2 keeps emitting.
            GameObject.Find("Repair_Station_1").GetComponent<RepairStation>().TryRepair();
            int othersEmitted = others.particleCount;
            Run("wait 1");
            Assert.False(sparks.isPlaying || light.enabled);
            Assert.Equal(0, sparks.particleCount);
            Assert.Equal(0f, light.intensity);
            Assert.True(others.particleCount > othersEmitted);
        }
    }
}
