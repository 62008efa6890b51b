/*
 * Runs the level script embedded in README.md against Level_01, then checks that it completes the
 * level and that the completion is still saved after a fresh Start. The README is found by
 * climbing parent folders from the test binary's directory, and the script is the lines between
 * the heredoc opening line and END.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace OrbitalShift.Tests
{
    public sealed class ExampleTests : Game
    {
        [Fact]
        public void TheReadmeScriptRepairsLevel01AndReachesTheExit()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "README.md")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            string[] readme = File.ReadAllLines(Path.Combine(folder, "README.md"));
            string[] script = readme.SkipWhile(line => line.Trim() != "cat > level01.txt <<'END'").Skip(1)
                .TakeWhile(line => line.Trim() != "END").ToArray();

            Start("Level_01");
            string screen = Run(script);

            Assert.DoesNotContain("error:", screen);
            Assert.Contains("ResultTitle: МИССИЯ ВЫПОЛНЕНА", screen);
            Assert.Contains("Repair, Victory", screen);
            Start(null);
            Assert.True(OrbitalShiftSaveManager.IsLevelCompleted("Level_01"));
        }
    }
}
