/*
 * Sets up the mod at plugin startup. It reads settings, runs this assembly's initializer methods
 * for networked behaviours, and loads an asset bundle from the plugin's folder. It then checks the
 * enemy type, its prefab and its AI component, and stops with an error log if any of them is
 * missing. It adds the bestiary video if the page lacks one, and warns when bestiary assets are
 * absent. Last, it registers the prefab for networking and the enemy on all level types at the
 * configured weight.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using LethalLib.Modules;
using RickSanchez.Configuration;
using UnityEngine;
using UnityEngine.Video;
using static LethalLib.Modules.Levels;

namespace RickSanchez
{
    [BepInPlugin(ModGUID, "RickSanchez", "1.3.7")]
    [BepInDependency(LethalLib.Plugin.ModGUID, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        #region General

        public const string ModGUID = "cyroza.RickSanchez";

        /// <summary>
        /// Set in Awake from the base logger so that static code can log; `new` hides the inherited
        /// instance member.
        /// </summary>
        static internal new ManualLogSource Logger;

        #endregion

        #region Assets

        public static AssetBundle ModAssets;

        #endregion

        #region Configuration

        internal static PluginConfig BoundConfig { get; private set; }

        #endregion

        private void Awake()
        {
            Logger = base.Logger;

            // Config

            BoundConfig = new PluginConfig(this);

            // Network

            InitializeNetworkBehaviours();

            // Assets

            const string assetBundleName = "rickassets";
            // The bundle path is built from the folder holding this plugin's DLL, so the bundle
            // file must sit beside it.
            ModAssets = AssetBundle.LoadFromFile(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), assetBundleName));
            if (ModAssets == null)
            {
                Logger.LogError($"Failed to load custom assets. Is the '{assetBundleName}' file next to {System.IO.Path.GetFileName(Info.Location)}?");
                // Returning here skips all registration, so the enemy won't spawn this session.
                return;
            }

            EnemyType Rick = ModAssets.LoadAsset<EnemyType>("RickSanchez");
            if (Rick == null || Rick.enemyPrefab == null)
            {
                Logger.LogError("The asset bundle does not contain the RickSanchez enemy type (or its prefab).");
                return;
            }

            if (Rick.enemyPrefab.GetComponent<RickSanchezAI>() == null)
            {
                Logger.LogError("The RickSanchez prefab lost its RickSanchezAI script. The asset bundle needs rebuilding in Unity.");
                return;
            }

            TerminalNode RickTN = ModAssets.LoadAsset<TerminalNode>("RickSanchezTN");
            TerminalKeyword RickTK = ModAssets.LoadAsset<TerminalKeyword>("RickSanchesTK");

            // Sets a clip only when the page exists but has none, so a video already set in the
            // bundle is kept.
            if (RickTN != null && RickTN.displayVideo == null)
            {
                RickTN.displayVideo = ModAssets.LoadAsset<VideoClip>("RickSanchesSpin");
            }

            // A missing page or keyword only logs a warning; registration still goes ahead,
            // passing null for whichever is missing.
            if (RickTN == null || RickTK == null)
            {
                Logger.LogWarning("Bestiary entry assets not found in the bundle; Rick will not have a terminal page.");
            }

            Rick.canBeDestroyed = true;
            NetworkPrefabs.RegisterNetworkPrefab(Rick.enemyPrefab);
            // The spawn weight comes from the config built earlier in Awake, so the config must
            // exist before this call.
            Enemies.RegisterEnemy(Rick, BoundConfig.SpawnWeight.Value, LevelTypes.All, Enemies.SpawnType.Default, RickTN, RickTK);

            Logger.LogInfo("Plugin RickSanchez 1.3.7 is loaded!");
        }

        private static void InitializeNetworkBehaviours()
        {
            // https://github.com/EvaisaDev/UnityNetcodePatcher?tab=readme-ov-file#preparing-mods-for-patching
            System.Type[] types;
            // If some types fail to load, the exception's partial array is used instead; its
            // failed entries are null, and the loop skips them.
            try { types = Assembly.GetExecutingAssembly().GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }

            foreach (var type in types)
            {
                if (type == null) continue;
                var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                foreach (var method in methods)
                {
                    var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                    if (attributes.Length > 0)
                    {
                        // Called with no target and no arguments, so every method marked this way
                        // must be static and take no parameters.
                        method.Invoke(null, null);
                    }
                }
            }
        }
    }
}
