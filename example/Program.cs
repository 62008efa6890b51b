/*
 * Parses the command-line options, points the host's persistent data path at a directory it
 * creates, optionally seeds the host, registers the scenes and loads the requested one (Menu by
 * default). It then runs each line of standard input through one CommandRunner and prints the
 * result, until the host asks to quit or input ends. It saves PlayerPrefs and returns 0. A bad
 * option returns 2 and a failed scene load returns 1.
 */
using System;
using System.IO;
using UnityEngine;

namespace OrbitalShift.Example
{
    /// <summary>dotnet run --project example -- [--scene NAME] [--boots] [--data DIR] [--seed N]; commands on standard input.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = "Menu", data = null;
            int? seed = null;
            try
            {
                for (int index = 0; index < args.Length; index++)
                {
                    switch (args[index])
                    {
                        // A flag given without its value, such as a trailing --scene, makes
                        // args[++index] run past the end, and the IndexOutOfRangeException ends in
                        // the usage message.
                        case "--scene": scene = args[++index]; break;
                        case "--boots": OrbitalShiftScenes.Boots = true; break;
                        case "--data": data = args[++index]; break;
                        case "--seed": seed = int.Parse(args[++index]); break;
                        default: throw new FormatException(args[index]);
                    }
                }
            }
            catch (Exception error) when (error is FormatException || error is OverflowException || error is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("usage: [--scene NAME] [--boots] [--data DIR] [--seed N]");
                return 2;
            }

            // With no --data the path is HOME/.config/unity3d/OrbitalShift, or
            // ./.config/unity3d/OrbitalShift when HOME is unset.
            data = data ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".config", "unity3d", "OrbitalShift");
            Directory.CreateDirectory(data);
            UnityHost.PersistentDataPath = Path.GetFullPath(data);
            if (seed.HasValue) UnityHost.Seed(seed.Value);
            OrbitalShiftScenes.RegisterAll();
            try
            {
                UnityHost.LoadScene(scene);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("error: cannot load scene " + scene + ": " + error.Message);
                return 1;
            }

            var commands = new CommandRunner();
            string line;
            while (!UnityHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                Console.Write(commands.Execute(line));
            }

            PlayerPrefs.Save();
            return 0;
        }
    }
}
