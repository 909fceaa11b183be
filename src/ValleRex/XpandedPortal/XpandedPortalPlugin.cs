using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ValleRex.XpandedPortal.Configuration;

namespace ValleRex.XpandedPortal
{
    /// <summary>
    /// The Jotunn dependency is soft, so the plugin still loads without it. Everything that touches
    /// Jotunn types must stay behind the runtime check in Awake.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class XpandedPortalPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.xpandedportal";
        public const string ModName = "XpandedPortal";
        public const string ModVersion = "1.1.2";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo($"{ModName} v{ModVersion} initializing...");

            // Migrate legacy configuration file
            MigrateLegacyConfig();

            // Initialize configuration manager
            ModConfig.Init(Config);

            // Apply Harmony patches
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} loaded successfully.");

            // The sync hook is wired only when Jotunn is actually present in the chainloader. This
            // keeps its types from being touched when the soft dependency is absent.
            if (Chainloader.PluginInfos.ContainsKey(Jotunn.Main.ModGuid))
            {
                HookJotunnSync();
            }
        }

        private void MigrateLegacyConfig()
        {
            try
            {
                var legacyCfg = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "com.user.xpandedportal.cfg");
                var newCfg = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, $"{ModGuid}.cfg");

                // The copy runs only when the new file does not exist yet, so existing settings
                // are never overwritten. The legacy file is left in place.
                if (System.IO.File.Exists(legacyCfg) && !System.IO.File.Exists(newCfg))
                {
                    System.IO.File.Copy(legacyCfg, newCfg);
                    // Config was read at construction, before the copy existed; read it again so
                    // the copied values are the ones bound.
                    Config.Reload();
                    Log.LogInfo($"Migrated legacy configuration from '{legacyCfg}' to '{newCfg}'.");
                }
            }
            catch (System.Exception ex)
            {
                // A failed copy is logged and startup continues with whatever settings file is
                // present.
                Log.LogWarning($"Failed to migrate legacy configuration: {ex.Message}");
            }
        }

        /// <summary>
        /// No inlining keeps the SynchronizationManager reference inside this method, so Jotunn
        /// types are resolved only when it is called.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake failed before the Harmony instance was
            // created. UnpatchAll with its own id removes only patches registered under this plugin's id.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
