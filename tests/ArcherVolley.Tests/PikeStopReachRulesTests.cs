/*
 * Checks the distance at which a front-rank weapon stops: a pike uses its native distance less a
 * buffer, but never less than the ordinary reach.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class PikeStopReachRulesTests
    {
        [Fact]
        public void StockPikeStopsAtNativeDistanceLessBuffer()
        {
            // 6 less the buffer 1 gives 5, above the ordinary 2.
            Assert.Equal(5f, PikeStopReachRules.FrontWeaponStopReach(true, 6f, 2f, 1f));
        }

        [Fact]
        public void PikeNeverStopsNearerThanOrdinaryReach()
        {
            // 2.5 - 1 = 1.5 is raised to the ordinary reach of 2.
            Assert.Equal(2f, PikeStopReachRules.FrontWeaponStopReach(true, 2.5f, 2f, 1f));
        }

        [Fact]
        public void OtherWeaponsUseOrdinaryReach()
        {
            Assert.Equal(2f, PikeStopReachRules.FrontWeaponStopReach(false, 6f, 2f, 1f));
        }

        [Fact]
        public void FrontKeepsTheShortestReach()
        {
            // Argument order doesn't matter, and the smaller value is kept.
            Assert.Equal(2f, PikeStopReachRules.ShortestFrontReach(5f, 2f));
            Assert.Equal(2f, PikeStopReachRules.ShortestFrontReach(2f, 5f));
        }
    }
}
