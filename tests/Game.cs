using System;
using System.IO;
using System.Reflection;
using OrbitalShift.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrbitalShift.Tests
{
    /// <summary>A fresh world for each test: scenes as the example builds them, an empty data folder.</summary>
    public abstract class Game : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty temporary
        /// folder.
        /// </summary>
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "orbitalshift-tests-" + Guid.NewGuid().ToString("N"));
        protected CommandRunner Commands;

        protected Game()
        {
            Directory.CreateDirectory(DataPath);
        }

        /// <summary>Starts (or restarts) the game on this test's data folder; no scene loaded when scene is null.</summary>
        protected void Start(string scene = "Menu", bool boots = false)
        {
            // The host is emptied and the statics cleared before anything is registered, so
            // nothing from a previous Start survives.
            UnityHost.Reset();
            ForgetStaticState();
            UnityHost.PersistentDataPath = DataPath;
            // A fixed seed makes every random roll repeat; LevelTests relies on the first roll
            // after seed 1.
            UnityHost.Seed(1);
            // Assigned on every Start, so boots stay off unless the test asks for them.
            OrbitalShiftScenes.Boots = boots;
            OrbitalShiftScenes.RegisterAll();
            if (scene != null)
            {
                UnityHost.LoadScene(scene);
            }
            Commands = new CommandRunner();
        }

        // A new process starts the scripts' static fields afresh (singletons, the save cache, the last layout drawn).
        private static void ForgetStaticState()
        {
            foreach (Type type in typeof(OrbitalShiftSaveManager).Assembly.GetTypes())
            {
                bool reset = false;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Constants and readonly statics are left alone. Every other static goes to
                    // its default (0, false or null), and the static constructor then reapplies
                    // the field initialisers.
                    if (!field.IsLiteral && !field.IsInitOnly)
                    {
                        // Value types need a boxed zero instead of null, which
                        // Activator.CreateInstance gives.
                        field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                        reset = true;
                    }
                }
                if (reset)
                {
                    // TypeInitializer is null for a type with no static constructor, and such a
                    // type is skipped.
                    type.TypeInitializer?.Invoke(null, null);
                }
            }
        }

        protected string Run(params string[] lines)
        {
            string output = string.Empty;
            foreach (string line in lines)
            {
                // The outputs of all lines are joined in order into one screen.
                output += Commands.Execute(line);
            }
            return output;
        }

        public void Dispose()
        {
            UnityHost.Reset();
            // Only IOException is ignored, for instance a file still open; the folder then stays
            // in temp. Other errors still fail.
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
