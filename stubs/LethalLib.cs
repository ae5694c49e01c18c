/*
 * Stands in for LethalLib, the library through which plug-ins add enemies to the game; no registry
 * serves it. Registration only records what was registered, and the example spawns from that
 * record as the game's spawner would.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib
{
    public static class Plugin
    {
        public const string ModGUID = "evaisa.lethallib";
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> registeredPrefabs = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            registeredPrefabs.Add(prefab);
        }
    }

    public static class Levels
    {
        /// <summary>
        /// The game's moons are not stood in for; All is every level.
        /// </summary>
        [Flags]
        public enum LevelTypes
        {
            All = ~0,
        }
    }

    public static class Enemies
    {
        public enum SpawnType
        {
            Default,
        }

        public class RegisteredEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes levels;
            public SpawnType spawnType;
            public TerminalNode infoNode;
            public TerminalKeyword infoKeyword;
        }

        public static readonly List<RegisteredEnemy> registeredEnemies = new List<RegisteredEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType, TerminalNode infoNode, TerminalKeyword infoKeyword)
        {
            registeredEnemies.Add(new RegisteredEnemy { enemy = enemy, rarity = rarity, levels = levelFlags, spawnType = spawnType, infoNode = infoNode, infoKeyword = infoKeyword });
        }
    }
}
