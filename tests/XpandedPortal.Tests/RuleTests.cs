/*
 * Checks the item restriction tiers, tier settings read from the config file, and password
 * matching. The theory sets a tier, holds an allowed item and expects CanTeleportItems to pass. It
 * then adds a refused item and expects the given reason; a null kind skips that half. The file
 * test writes the cfg before Start and expects both wood and stone pairs to be refused.
 */
using System.IO;
using ValleRex.XpandedPortal.Configuration;
using ValleRex.XpandedPortal.Data;
using ValleRex.XpandedPortal.Patches;
using Xunit;

namespace XpandedPortal.Tests
{
    public class RuleTests : GameTest
    {
        /// <summary>
        /// A kind ending in + is held equipped; an empty kind is an empty inventory.
        /// </summary>
        private void Hold(string kind)
        {
            // An empty kind gives nothing, so the Naked row checks its allowed case with an empty
            // inventory.
            if (kind.Length > 0)
            {
                // "weapon+" gives an equipped item with "weapon" as its third argument; "weapon"
                // gives the same item unequipped.
                World.Give(kind, 1f, kind.TrimEnd('+')).m_equipped = kind.EndsWith("+");
            }
        }

        [Theory]
        [InlineData(ItemRestrictionTier.Disabled, null, "", "Portals are disabled")]
        [InlineData(ItemRestrictionTier.Naked, "", "food", "Inventory must be empty")]
        [InlineData(ItemRestrictionTier.EquippedOnly, "weapon+", "weapon", "Only actively equipped items allowed")]
        [InlineData(ItemRestrictionTier.EquipmentOnly, "weapon", "food", "Only equipment is allowed")]
        [InlineData(ItemRestrictionTier.GearAndProvisions, "ammo", "material", "Only equipment, food, and ammo allowed")]
        [InlineData(ItemRestrictionTier.Vanilla, "material", "ore", "Carrying non-teleportable items (ores/metals)")]
        [InlineData(ItemRestrictionTier.Unrestricted, "ore", null, null)]
        public void EachTierAllowsAndRefusesItsItems(ItemRestrictionTier tier, string allowed, string refused, string reason)
        {
            Start();
            ModConfig.ItemRestrictionTierConfig.Value = tier;
            if (allowed != null)
            {
                Hold(allowed);
                Assert.True(TeleportPatch.CanTeleportItems(Player, false, out _));
            }
            if (refused != null)
            {
                // The refused item joins the allowed one, so the reason must come from it: the
                // EquippedOnly row holds an equipped weapon, adds an unequipped one and expects
                // the equipped-only reason.
                Hold(refused);
                Assert.False(TeleportPatch.CanTeleportItems(Player, false, out string why));
                Assert.Equal(reason, why);
            }
        }

        [Fact]
        public void NoTeleportInTheCfgDisablesWoodAndStonePortals()
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(CurrentFile,
                "[04 - Item Restrictions]\nRestrictionTier = NoTeleport\nStoneRestrictionTier = NoTeleport\n");
            Start();
            // NoTeleport in the file is expected to give the same reason as the Disabled tier
            // above, after the "Cannot teleport: " prefix.
            AssertRefused(Pair(100f)[0], "Cannot teleport: Portals are disabled");
            AssertRefused(Pair(100f, true, 1000f)[0], "Cannot teleport: Portals are disabled");
        }

        [Fact]
        public void APasswordMatchesWhenTheTargetHasNoneOrTheSameOne()
        {
            Assert.True(PortalDataManager.ValidatePasswordMatch(string.Empty, "anything", out _));
            Assert.True(PortalDataManager.ValidatePasswordMatch("pw", "pw", out _));
            // The comparison is case-sensitive, so "pw" against "PW" fails.
            Assert.False(PortalDataManager.ValidatePasswordMatch("pw", "PW", out string error));
            Assert.Equal("Password mismatch: incorrect password for destination.", error);
        }
    }
}
