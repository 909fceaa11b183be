/*
 * Startup entry point for the plugin. Awake first publishes the logger for other classes and
 * copies a legacy settings file forward. It then hands the bound settings to ModConfig, applies
 * the Harmony patches found in this assembly under the plugin id, and attaches a listener that
 * only logs when server settings arrive. OnDestroy removes the patches made under that same id.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ValleRex.XpandedPortal.Configuration;

namespace XpandedPortal
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class XpandedPortalPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.xpandedportal";
        public const string ModName = "XpandedPortal";
        public const string ModVersion = "1.1.3";

        /// <summary>
        /// Set before anything else in Awake; other classes read it with ?. so a call made before
        /// then logs nothing instead of throwing.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo($"{ModName} v{ModVersion} initializing...");

            // 1. Migrate legacy configuration file path if updating from an old install
            MigrateLegacyConfig();

            // 2. Initialize custom ModConfig wrappers
            ModConfig.Init(Config);

            // 3. Patch Harmony targets
            _harmony = new Harmony(ModGuid);
            // This runs after ModConfig.Init, so any patch that reads settings finds them already
            // bound.
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} loaded successfully.");

            // 4. Subscribe to Jotunn synchronization events
            HookJotunnSync();
        }

        /// <summary>
        /// Copies the legacy bepinex configuration file (com.user.xpandedportal.cfg)
        /// to the current GUID file name (com.vallerex.xpandedportal.cfg) if the new one does not exist yet.
        /// </summary>
        private void MigrateLegacyConfig()
        {
            // Any file error becomes a warning and startup goes on with whichever files exist.
            try
            {
                string legacyConfigPath = Path.Combine(BepInEx.Paths.ConfigPath, "com.user.xpandedportal.cfg");
                string newConfigPath = Path.Combine(BepInEx.Paths.ConfigPath, $"{ModGuid}.cfg");

                if (File.Exists(legacyConfigPath) && !File.Exists(newConfigPath))
                {
                    // Copy, not move, so the legacy file stays where it was.
                    File.Copy(legacyConfigPath, newConfigPath);
                    // Config was read at construction, before the copy existed; read it again so
                    // the copied values are the ones bound.
                    Config.Reload();
                    Log.LogInfo($"Migrated legacy configuration from '{legacyConfigPath}' to '{newConfigPath}'.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Failed to migrate legacy configuration: {ex.Message}");
            }
        }

        /// <summary>
        /// Hooks into Jotunn SynchronizationManager and logs when the server configuration has been received.
        /// </summary>
        private void HookJotunnSync()
        {
            // The handler ignores sender and args and does nothing but write one log line.
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that failed before the Harmony instance was made;
            // UnpatchAll with its own id removes only patches registered under this plugin id.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
