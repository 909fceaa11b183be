/*
 * Covers the plugin's start-up and shutdown: copying settings from the legacy com.user config file
 * into the current one, and removing its Harmony patches when the World is disposed. Migration
 * happens once although the legacy file stays, drops the old section names, and keeps the default
 * with a warning when a legacy value does not parse.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using ValleRex.XpandedPortal.Configuration;
using Xunit;

namespace XpandedPortal.Tests
{
    public class LoadTests : GameTest
    {
        private string LegacyFile => Path.Combine(ConfigFolder, "com.user.xpandedportal.cfg");

        private void WriteLegacy(string text)
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(LegacyFile, text);
        }

        [Fact]
        public void LegacySettingsAreCopiedOnceAndMovedToTheNewSections()
        {
            // [General] and the later [1 - General] both set PortalLoadTime; the expected 2 shows
            // the [1 - General] value is kept.
            WriteLegacy("[General]\nPortalLoadTime = 4\nEnabled = false\n\n[1 - General]\nPortalLoadTime = 2\n\n[Weight Limit]\nMaxPortalWeight = 250\n");
            Start();

            Assert.Equal(2f, ModConfig.PortalLoadTime.Value);
            Assert.False(ModConfig.ModEnabled.Value);
            Assert.Equal(250f, ModConfig.MaxPortalWeight.Value);
            string saved = File.ReadAllText(CurrentFile);
            Assert.DoesNotContain("[General]", saved);
            Assert.DoesNotContain("[1 - General]", saved);
            Assert.DoesNotContain("[Weight Limit]", saved);
            Assert.Contains("MaxPortalWeight = 250", saved);
            Assert.True(File.Exists(LegacyFile));

            // Restarting in the same folder with a changed legacy file must not migrate again, so
            // the earlier 2 stays.
            World.Dispose();
            WriteLegacy("[General]\nPortalLoadTime = 6\n");
            Start();
            Assert.Equal(2f, ModConfig.PortalLoadTime.Value);
        }

        [Fact]
        public void ABadLegacyValueKeepsTheDefaultAndIsStillRemoved()
        {
            WriteLegacy("[General]\nPortalLoadTime = soon\n");
            var log = new StringWriter();
            TextWriter console = System.Console.Out;
            // The plugin's warnings reach Console.Out in this host, so it is captured here and
            // restored in finally even if Start throws.
            System.Console.SetOut(log);
            try
            {
                Start();
            }
            finally
            {
                System.Console.SetOut(console);
            }

            // 8 is the default load time, kept because "soon" is not a number, and the bad text
            // does not reach the saved file.
            Assert.Equal(8f, ModConfig.PortalLoadTime.Value);
            Assert.DoesNotContain("soon", File.ReadAllText(CurrentFile));
            Assert.Contains("[Warning:XpandedPortal] [ModConfig] Failed to migrate config 'General.PortalLoadTime'", log.ToString());
        }

        [Fact]
        public void OnDestroyRemovesThePatches()
        {
            Start();
            var teleport = AccessTools.Method(typeof(TeleportWorld), "Teleport");
            Assert.Contains(XpandedPortalPlugin.ModGuid, Harmony.GetPatchInfo(teleport).Owners);

            World.Dispose();
            // Harmony.GetPatchInfo gives null once nothing patches the method, hence the empty
            // fallback.
            Assert.DoesNotContain(XpandedPortalPlugin.ModGuid, (IEnumerable<string>)Harmony.GetPatchInfo(teleport)?.Owners ?? new string[0]);
        }
    }
}
