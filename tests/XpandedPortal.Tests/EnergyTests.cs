/*
 * Exercises the energy rules through real teleports in the host: refusal when energy is short or
 * the load is too heavy, overdraft turned into sickness, free follow-up jumps, capped recharge,
 * distance-based cost, and the glow and vortex that track stored energy. Each test sets only the
 * ModConfig values it needs after Start.
 */
using UnityEngine;
using ValleRex.XpandedPortal.Configuration;
using ValleRex.XpandedPortal.Energy;
using Xunit;

namespace XpandedPortal.Tests
{
    public class EnergyTests : GameTest
    {
        [Fact]
        public void ShortEnergyRefusesWithTheRechargeTime_AndACostBeyondCapacityNamesTheLoad()
        {
            Start();
            TeleportWorld from = Pair(1000f)[0];
            // With defaults a new portal holds 0 and a 1000-unit jump costs 50; the quoted ~500s
            // means a default recharge of 0.1 per second.
            AssertRefused(from, "Portal recharging (0 / 50 energy, ~500s)");

            ModConfig.MaxPortalEnergy.Value = 100f;
            World.Give("rock", 600f, "material");
            AssertRefused(from, "Exceeds portal capacity (Carrying too much)");
        }

        [Fact]
        public void OverdraftDrainsThePoolAndTurnsTheDeficitIntoSickness()
        {
            Start();
            ModConfig.LowEnergyAction.Value = LowEnergyBehavior.ExtendSickness;
            TeleportWorld from = Pair(1000f)[0];

            from.Teleport(Player);
            Assert.Equal(0f, Energy(from));
            // 8.2 s just covers the default 8 s load time, so the 500 s of sickness for the 50
            // deficit has barely begun.
            World.Wait(8.2f);
            Assert.InRange(SicknessLeft(), 499f, 500f);
            Assert.Contains("Sickness extended (+500s)", LastMessage);
        }

        [Fact]
        public void AFollowerPaysNoBaseCostWithinTheConduitWindow()
        {
            Start();
            ModConfig.StartingEnergyPercentage.Value = 100f;
            TeleportWorld from = Pair(1000f)[0];
            TeleportAndArrive(from);
            Player follower = new GameObject("Follower").AddComponent<Player>();

            // Just after the arrival a second player pays nothing while the player who jumped
            // still pays 50; 30 s later the follower pays 50 as well.
            Assert.Equal(0f, EnergyManager.CalculateTeleportCost(follower, from, out _, out _));
            Assert.Equal(50f, EnergyManager.CalculateTeleportCost(Player, from, out _, out _));
            World.Wait(30f);
            Assert.Equal(50f, EnergyManager.CalculateTeleportCost(follower, from, out _, out _));
        }

        [Fact]
        public void EnergyRechargesOverTimeUpToTheMaximum()
        {
            Start();
            ModConfig.StartingEnergyPercentage.Value = 50f;
            ModConfig.EnergyRechargeRate.Value = 10f;
            TeleportWorld portal = World.PlacePortal(false, 0f, 0f);

            // 50 % of the 360 maximum is 180; at 10 per second, 10 s reaches 280, and another 10 s
            // would give 380 but stops at 360.
            Assert.Equal(180f, Energy(portal));
            World.Wait(10f);
            Assert.Equal(280, Energy(portal), 0.1);
            World.Wait(10f);
            Assert.Equal(360f, Energy(portal));
        }

        [Fact]
        public void DistanceRaisesTheCostWithAFloorForShortJumps()
        {
            Start();
            TeleportWorld portal = World.PlacePortal(false, 0f, 0f);

            // 4000 costs 400, eight times the 50 of a 1000 jump, while 200 gives 12.5, the floor
            // the test name speaks of.
            Assert.Equal(400, EnergyManager.CalculateTeleportCost(Player, portal, out _, out _, 4000f), 0.01);
            Assert.Equal(12.5, EnergyManager.CalculateTeleportCost(Player, portal, out _, out _, 200f), 0.01);
        }

        [Fact]
        public void TheGlowFollowsTheEnergyAndTheVortexNeedsEnoughForAJump()
        {
            Start();
            ModConfig.StartingEnergyPercentage.Value = 50f;
            TeleportWorld from = Pair(1000f)[0];

            World.Frame(0f);
            Assert.Equal(Color.Lerp(from.m_colorUnconnected, from.m_colorTargetfound, 0.5f).ToString(), World.EmissionColor(from).ToString());
            Assert.True(from.m_target_found.activeSelf);

            from.Teleport(Player);
            // The jump spends 50, leaving 130; a base cost of 200 then makes 130 too little, so
            // the vortex turns off and the glow shows 130/360.
            ModConfig.BaseTeleportCost.Value = 200f;
            World.Frame(0f);
            Assert.Equal(Color.Lerp(from.m_colorUnconnected, from.m_colorTargetfound, 130f / 360f).ToString(), World.EmissionColor(from).ToString());
            Assert.False(from.m_target_found.activeSelf);
        }
    }
}
