/*
 * Harmony patches route portal editing and linking to the mod. The config panel is created after
 * Game wakes, and editing a portal's text opens that panel in place of the vanilla dialog. Vanilla
 * Game.ConnectPortals is skipped while target selection is enabled.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValleRex.XpandedPortal.UI;
using ValleRex.XpandedPortal.Configuration;

namespace ValleRex.XpandedPortal.Patches
{
    [HarmonyPatch]
    public static class UIPatches
    {
        [HarmonyPatch(typeof(Game), "Awake")]
        [HarmonyPostfix]
        private static void OnGameAwake()
        {
            PortalConfigPanel.Initialize();
        }

        [HarmonyPatch(typeof(TextInput), "RequestText")]
        [HarmonyPrefix]
        private static bool PrefixRequestText(TextReceiver sign)
        {
            if (!ModConfig.ModEnabled.Value) return true;

            // Replace vanilla dialog with our configuration panel
            if (ModConfig.EnableTargetSelectionUI.Value || ModConfig.EnablePasswordSystem.Value)
            {
                // Only portals are redirected, and signs and other receivers fall through to
                // vanilla. Initialize is retried in case the panel was not created at Game awake.
                TeleportWorld tw = sign as TeleportWorld;
                if (tw != null)
                {
                    if (PortalConfigPanel.Instance == null) PortalConfigPanel.Initialize();
                    PortalConfigPanel.Instance?.Show(tw);
                    return false; // Skip vanilla
                }
            }

            return true;
        }

        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        [HarmonyPrefix]
        private static bool PrefixConnectPortals()
        {
            // A Harmony prefix returning false skips the original, so portal links come only from
            // the mod's saved connections.
            if (ModConfig.ModEnabled.Value && ModConfig.EnableTargetSelectionUI.Value)
            {
                return false; // Skip vanilla random destination assignment
            }
            return true;
        }
    }
}
