/*
 * Drives whole teleports through portals placed in the test world, covering refusal order,
 * placement spacing, hover text, arrival timing, the Unrestricted tier and outbound passwords.
 * SetPassword sets a portal's own password by writing field 1 of its tag dialog and clicking
 * button 0. Full energy reads 360, so the expected energy after a jump is 360 less the computed
 * cost.
 */
using ValleRex.XpandedPortal.Configuration;
using ValleRex.XpandedPortal.Energy;
using ValleRex.XpandedPortal.StatusEffects;
using Xunit;

namespace XpandedPortal.Tests
{
    public class TeleportTests : GameTest
    {
        private void SetPassword(TeleportWorld portal, string password)
        {
            World.OpenTagDialog(portal);
            World.SetPanelField(1, password);
            World.ClickPanelButton(0);
        }

        [Fact]
        public void EachRuleRefusesInTurnWithNothingSpent_ThenTheJumpSpendsEnergyAndSickens()
        {
            Start();
            ModConfig.StartingEnergyPercentage.Value = 100f;
            ModConfig.EnableTargetSelectionUI.Value = false;
            // from and to share the tag "t" and sit 2000m apart; "other" at 150m is there only to
            // trip the proximity rule.
            TeleportWorld from = World.PlacePortal(false, 0f, 0f, "t");
            TeleportWorld to = World.PlacePortal(false, 2000f, 0f, "t");
            World.PlacePortal(false, 150f, 0f, "other");
            Game.instance.ConnectPortals();
            // A unique tag leaves this portal with no partner.
            AssertRefused(World.PlacePortal(false, -1000f, 0f, "alone"), "The portal is not connected");

            ModConfig.EnablePasswordSystem.Value = true;
            SetPassword(from, "x");
            ModConfig.EnableTeleportSickness.Value = true;
            TeleportSicknessManager.ApplySickness(Player, 1f);
            ModConfig.EnablePortalProximityLimit.Value = true;
            ModConfig.EnableDistanceLimit.Value = true;
            ModConfig.MaxPortalDistance.Value = 1000f;
            ModConfig.EnableMaxWeightLimit.Value = true;
            ModConfig.MaxPortalWeight.Value = 100f;
            ItemDrop.ItemData rock = World.Give("rock", 150f, "material");
            ItemDrop.ItemData ore = World.Give("ore", 10f, "ore");

            // Every rule fails at this point, and each step below clears one of them. The expected
            // reasons therefore give the order of the checks: sickness, proximity, password,
            // distance, weight, items.
            AssertRefused(from, "Teleportation sickness active");
            // The 1.2 second wait outlasts the sickness applied with 1f.
            World.Wait(1.2f);
            // The 400m minimum in this reason is the setting in force before the next line lowers
            // it below the 150m gap.
            AssertRefused(from, "Portal interference (within 150m of another portal, minimum 400m required)");
            ModConfig.MinDistanceBetweenPortals.Value = 100f;
            AssertRefused(from, "Password mismatch between paired portals");
            SetPassword(to, "x");
            AssertRefused(from, "Portals are too far apart (2000m / 1000m)");
            ModConfig.MaxPortalDistance.Value = 5000f;
            // 160 is the rock's 150 plus the ore's 10.
            AssertRefused(from, "Too heavy for portal: 160 / 100");
            Player.GetInventory().RemoveItem(rock);
            AssertRefused(from, "Carrying non-teleportable items (ores/metals)");
            Player.GetInventory().RemoveItem(ore);

            // The cost is read before the jump because the jump spends it from the source portal.
            float cost = EnergyManager.CalculateTeleportCost(Player, from, out _, out _);
            from.Teleport(Player);
            Assert.Equal(360f - cost, Energy(from), 0.01);
            // Sickness starts on arrival, not on departure; the 8.2 second wait covers the load
            // time before the position is checked.
            Assert.Equal(0f, SicknessLeft());
            World.Wait(8.2f);
            Assert.Equal(2000f, Player.transform.position.x);
            Assert.True(SicknessLeft() > 0f);
        }

        [Fact]
        public void APortalWithinTheMinimumSpacingIsNotPlaced()
        {
            Start();
            ModConfig.EnablePortalProximityLimit.Value = true;
            ModConfig.MinDistanceBetweenPortals.Value = 100f;

            Assert.NotNull(World.PlacePortal(false, 0f, 0f));
            // 60m is under the 100m minimum, so nothing is placed and the message gives both
            // values.
            Assert.Null(World.PlacePortal(false, 60f, 0f));
            Assert.Equal("Too close to another portal (60m / 100m)", LastMessage);
            // A stone portal 120m from the first clears the minimum; the count of 2 shows that the
            // refused portal was never added.
            Assert.NotNull(World.PlacePortal(true, 120f, 0f));
            Assert.Equal(2, World.Portals.Count);
        }

        [Fact]
        public void HoverTextCarriesTheWarningsTheDistanceAndTheEnergy()
        {
            Start();
            ModConfig.StartingEnergyPercentage.Value = 100f;
            ModConfig.EnableMaxWeightLimit.Value = true;
            ModConfig.MaxPortalWeight.Value = 20f;
            TeleportWorld from = Pair(500f)[0];
            World.Give("ore", 30f, "ore");

            string hover = from.GetHoverText();
            Assert.StartsWith("Portal \"from\"", hover);
            // The hover warning is worded differently from the "Too heavy for portal" refusal
            // reason.
            Assert.Contains("Too heavy to teleport: 30 / 20", hover);
            Assert.Contains("Cannot teleport: Carrying non-teleportable items (ores/metals)", hover);
            Assert.Contains("Portal distance: 500m", hover);
            Assert.Contains("Portal Energy: 360 / 360 (Cost: 28)", hover);
        }

        [Theory]
        [InlineData(4f)]
        [InlineData(8f)]
        public void ArrivalTakesTheConfiguredLoadTime(float loadTime)
        {
            Start();
            ModConfig.PortalLoadTime.Value = loadTime;
            ModConfig.StartingEnergyPercentage.Value = 100f;
            TeleportWorld[] pair = Pair(1000f);

            pair[0].Teleport(Player);
            // For loadTime 4, the player is still teleporting at 3.7 seconds and has arrived by
            // 4.2.
            World.Wait(loadTime - 0.3f);
            Assert.True(Player.IsTeleporting());
            World.Wait(0.5f);
            Assert.False(Player.IsTeleporting());
            Assert.Equal(1000f, Player.transform.position.x);
        }

        [Fact]
        public void TheUnrestrictedTierLetsOrePastTheGamesOwnCheck()
        {
            Start();
            ModConfig.StartingEnergyPercentage.Value = 100f;
            ModConfig.ItemRestrictionTierConfig.Value = ItemRestrictionTier.Unrestricted;
            World.Give("ore", 10f, "ore");

            // No assert follows, so the test passes as long as TeleportAndArrive does not throw
            // while the player carries ore.
            TeleportAndArrive(Pair(1000f)[0]);
        }

        [Fact]
        public void AnOutboundPasswordThatNoLongerMatchesIsRefused()
        {
            Start();
            ModConfig.StartingEnergyPercentage.Value = 100f;
            ModConfig.EnablePasswordSystem.Value = true;
            TeleportWorld from = World.PlacePortal(false, 0f, 0f);
            TeleportWorld to = World.PlacePortal(false, 1000f, 0f);
            SetPassword(to, "old");
            World.OpenTagDialog(from);
            // Option 1 and field 2 store an outbound password on from for its destination,
            // matching to's "old".
            World.SelectPanelOption(1);
            World.SetPanelField(2, "old");
            World.ClickPanelButton(0);

            SetPassword(to, "new");
            // Changing to's password afterwards makes the stored outbound password stale, which
            // yields ValidatePasswordMatch's mismatch reason.
            AssertRefused(from, "Password mismatch: incorrect password for destination.");
        }
    }
}
