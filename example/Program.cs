/*
 * The start: does the part that the game and BepInEx play, and no more. It builds a round with one
 * player per position, loads the plug-in from RickSanchez.dll beside this program as BepInEx would,
 * spawns at the origin the enemy that LethalLib recorded, runs frames and prints what happens.
 *
 *   dotnet run --project example -- <seconds> <x,z[,yaw]>...
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;

namespace RickSanchez.Example
{
    /// <summary>
    /// The host's steps, shared with the tests so that they run the plug-in the same way.
    /// </summary>
    public static class Host
    {
        public const float FrameTime = 1f / 60f;

        #region Round

        /// <summary>
        /// A new round in an empty scene: one player per (x, z, yaw), the first being this
        /// process's local player, client 0.
        /// </summary>
        public static PlayerControllerB[] BuildRound(params (float x, float z, float yaw)[] positions)
        {
            EngineLoop.Reset();
            StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            GameNetworkManager network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            round.allPlayerScripts = new PlayerControllerB[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                GameObject body = new GameObject($"Player{i}");
                body.transform.position = new Vector3(positions[i].x, 0f, positions[i].z);
                body.transform.rotation = Quaternion.Euler(0f, positions[i].yaw, 0f);
                // Stands for the player's own collider, which the enemy's trigger touches
                body.AddComponent<Collider>();
                PlayerControllerB player = body.AddComponent<PlayerControllerB>();
                player.playerClientId = (ulong)i;
                player.actualClientId = (ulong)i;
                player.meshContainer = Child(body, "ScavengerModel", 0f).transform;
                player.gameplayCamera = Child(body, "MainCamera", 1.6f).AddComponent<Camera>();
                round.allPlayerScripts[i] = player;
            }
            network.localPlayerController = round.allPlayerScripts[0];
            return round.allPlayerScripts;
        }

        private static GameObject Child(GameObject parent, string name, float height)
        {
            GameObject child = new GameObject(name);
            child.transform.parent = parent.transform;
            child.transform.localPosition = new Vector3(0f, height, 0f);
            return child;
        }

        #endregion

        #region Plug-in

        /// <summary>
        /// Adds every BepInEx plug-in type of RickSanchez.dll, beside this program, to a new
        /// GameObject, as BepInEx's loader does; Awake runs at once.
        /// </summary>
        public static void LoadPlugin()
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RickSanchez.dll"));
            foreach (Type type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null))
            {
                new GameObject(type.Name).AddComponent(type);
            }
        }

        /// <summary>
        /// Activates the prefab of the last enemy LethalLib recorded at the origin, facing +Z, where
        /// the game's spawner would; null when no enemy was registered.
        /// </summary>
        public static EnemyAI SpawnEnemy()
        {
            if (Enemies.registeredEnemies.Count == 0)
            {
                return null;
            }
            GameObject enemy = Enemies.registeredEnemies[Enemies.registeredEnemies.Count - 1].enemy.enemyPrefab;
            enemy.transform.position = new Vector3();
            enemy.transform.rotation = Quaternion.identity;
            enemy.SetActive(true);
            return enemy.GetComponent<EnemyAI>();
        }

        /// <summary>
        /// Runs frames of FrameTime for the given seconds, calling afterFrame with the time reached.
        /// </summary>
        public static void Run(float seconds, Action<float> afterFrame = null)
        {
            int frames = (int)Math.Ceiling(seconds / FrameTime - 1e-3);
            for (int frame = 1; frame <= frames; frame++)
            {
                EngineLoop.RunFrame(FrameTime);
                afterFrame?.Invoke(frame * FrameTime);
            }
        }

        #endregion
    }

    static class Program
    {
        private const string Usage = "usage: dotnet run --project example -- <seconds> <x,z[,yaw]>...";

        static int Main(string[] args)
        {
            if (!TryParse(args, out float seconds, out (float, float, float)[] positions))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            PlayerControllerB[] players = Host.BuildRound(positions);
            Host.LoadPlugin();
            EnemyAI enemy = Host.SpawnEnemy();
            if (enemy == null)
            {
                Console.WriteLine("No enemy was registered, so there is nothing to spawn.");
                return 1;
            }

            // Each line is printed when its text changes. Lines that change in the same frame print
            // in the order of this list, which follows the plug-in's: a state switch before the hinder
            // and the pin, and a slap's shake, kill and release before his death.
            List<Func<string>> watches = new List<Func<string>>
            {
                () => enemy.isEnemyDead ? null : $"Rick is {(enemy.enemyBehaviourStates != null ? enemy.enemyBehaviourStates[enemy.currentBehaviourStateIndex].name : "spawned")}",
                () => $"Rick is owned by client {enemy.OwnerClientId}",
                () => HUDManager.Instance.shakes.Count > 0 ? $"camera shake {HUDManager.Instance.shakes[HUDManager.Instance.shakes.Count - 1]} (#{HUDManager.Instance.shakes.Count})" : null,
            };
            watches.AddRange(players.Select<PlayerControllerB, Func<string>>(player => () => player.isPlayerDead ? $"player {player.playerClientId} dies ({player.causeOfDeath}), health {player.health}" : $"player {player.playerClientId} has {player.health} health"));
            watches.Add(() => players[0].isMovementHindered > 0 ? $"player 0 is hindered (movement x{players[0].hinderedMultiplier})" : "player 0 moves freely");
            watches.AddRange(players.Select<PlayerControllerB, Func<string>>(player => () => player.inAnimationWithEnemy != null ? $"player {player.playerClientId} is pinned" : $"player {player.playerClientId} is released"));
            watches.Add(() => enemy.isEnemyDead ? "Rick dies" : null);
            watches.Add(() => enemy == null ? "Rick is destroyed" : null);
            string[] last = watches.Select(watch => watch()).ToArray();
            Host.Run(seconds, time =>
            {
                for (int i = 0; i < watches.Count; i++)
                {
                    string now = watches[i]();
                    if (now != last[i] && now != null)
                    {
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,6:0.00}s  {1}", time, now));
                    }
                    last[i] = now;
                }
            });
            foreach (PlayerControllerB player in players)
            {
                Console.WriteLine($"player {player.playerClientId}: health {player.health}, {(player.isPlayerDead ? "dead" : "alive")}");
            }
            return 0;
        }

        private static bool TryParse(string[] args, out float seconds, out (float, float, float)[] positions)
        {
            positions = null;
            if (args.Length < 2 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds <= 0f)
            {
                seconds = 0f;
                return false;
            }
            positions = new (float, float, float)[args.Length - 1];
            for (int i = 1; i < args.Length; i++)
            {
                string[] parts = args[i].Split(',');
                float[] values = new float[3];
                if (parts.Length < 2 || parts.Length > 3
                    || !parts.Select((part, index) => float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out values[index])).All(ok => ok))
                {
                    return false;
                }
                positions[i - 1] = (values[0], values[1], values[2]);
            }
            return true;
        }
    }
}
