/*
 * Runs the plug-in the way the start does (example/Program.cs): a round, the plug-in loaded from
 * its build folder beside rickassets, the enemy spawned from what LethalLib recorded, and frames
 * of the stand-in loop.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using RickSanchez.Example;
using UnityEngine;
using Xunit;

// The engine loop and the registration records are static, so the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RickSanchez.Tests
{
    static class Round
    {
        public static readonly string BundlePath = Path.Combine(AppContext.BaseDirectory, "rickassets");
        public static readonly string ConfigFilePath = Path.Combine(Path.GetTempPath(), "RickSanchez.Tests", "cyroza.RickSanchez.cfg");

        public static (RickSanchezAI rick, PlayerControllerB[] players) Start(params (float x, float z, float yaw)[] positions)
        {
            PlayerControllerB[] players = Host.BuildRound(positions);
            Load();
            return ((RickSanchezAI)Host.SpawnEnemy(), players);
        }

        /// <summary>
        /// Loads the plug-in with its config in a folder of the tests' own and returns what it logged.
        /// </summary>
        public static string Load()
        {
            Paths.ConfigPath = Path.GetDirectoryName(ConfigFilePath);
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Host.LoadPlugin();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>
        /// Runs with the bundle's lines whose text starts with removedLines taken out, or with no
        /// bundle at all when it is null, and puts the shipped bundle back afterwards.
        /// </summary>
        public static void WithBundleEdited(string removedLines, Action body)
        {
            string[] shipped = File.ReadAllLines(BundlePath);
            try
            {
                File.Delete(BundlePath);
                if (removedLines != null)
                {
                    File.WriteAllLines(BundlePath, shipped.Where(line => !line.StartsWith(removedLines)));
                }
                body();
            }
            finally
            {
                File.WriteAllLines(BundlePath, shipped);
            }
        }

        /// <summary>
        /// Runs frames until the condition holds, failing when it does not within the given seconds.
        /// </summary>
        public static void RunUntil(Func<bool> condition, float seconds)
        {
            for (float time = 0f; !condition(); time += Host.FrameTime)
            {
                Assert.True(time < seconds, $"not reached within {seconds} s");
                EngineLoop.RunFrame(Host.FrameTime);
            }
        }

        public static string State(EnemyAI rick)
        {
            return rick.enemyBehaviourStates[rick.currentBehaviourStateIndex].name;
        }
    }
}
