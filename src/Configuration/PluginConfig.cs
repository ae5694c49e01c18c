/*
 * Holds the plug-in's settings, bound in its own BepInEx config file (<GUID>.cfg in the config
 * folder). Binding writes a missing entry with its default and description, and reads an edited
 * value back, so the file is the place to change them.
 */
using BepInEx;
using BepInEx.Configuration;

namespace RickSanchez.Configuration
{
    /// <summary>
    /// Built once in Plugin.Awake, before the enemy is registered, because the registration reads
    /// SpawnWeight.
    /// </summary>
    class PluginConfig
    {
        #region Settings

        /// <summary>
        /// Passed to Enemies.RegisterEnemy as Rick's weight among the enemies of every level; a
        /// higher weight makes him spawn more often.
        /// </summary>
        public ConfigEntry<int> SpawnWeight { get; }

        #endregion

        public PluginConfig(BaseUnityPlugin plugin)
        {
            SpawnWeight = plugin.Config.Bind("Spawning", "SpawnWeight", 20, "Spawn weight of Rick Sanchez among the enemies of every level. Higher spawns him more often.");
        }
    }
}
