/*
 * Checks the sickness given on arrival, after StartWithSickness sets full energy, turns off
 * distance cost scaling and turns sickness on. A 4000m wood jump gives about 360 seconds and wears
 * the equipped sword down to 90 durability, while a 4000m stone jump gives about 240.
 */
using ValleRex.XpandedPortal.Configuration;
using Xunit;

namespace XpandedPortal.Tests
{
    public class SicknessTests : GameTest
    {
        private void StartWithSickness()
        {
            Start();
            ModConfig.StartingEnergyPercentage.Value = 100f;
            ModConfig.EnableDistanceCostScaling.Value = false;
            ModConfig.EnableTeleportSickness.Value = true;
        }

        [Fact]
        public void SicknessOnArrivalScalesWithDistanceAndWearsEquippedGear()
        {
            StartWithSickness();
            ItemDrop.ItemData sword = World.Give("sword", 2f, "weapon");
            sword.m_equipped = true;

            TeleportAndArrive(Pair(4000f)[0]);
            Assert.InRange(SicknessLeft(), 359f, 360f);
            Assert.Equal(90f, sword.m_durability);
        }

        [Fact]
        public void AStonePortalSickensLessAndAShorterJumpDoesNotCutAnExistingSickness()
        {
            StartWithSickness();
            ModConfig.SicknessBlockTeleport.Value = false;

            TeleportAndArrive(Pair(4000f, stone: true)[0]);
            Assert.InRange(SicknessLeft(), 239f, 240f);
            // The second pair sits at x 10000, away from the first. Sickness stays near 231, which
            // is the earlier 240 less the time spent jumping, so the shorter jump leaves the
            // existing sickness in place.
            TeleportAndArrive(Pair(1000f, x: 10000f)[0]);
            Assert.InRange(SicknessLeft(), 230f, 232f);
        }
    }
}
