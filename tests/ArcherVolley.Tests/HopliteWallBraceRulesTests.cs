/*
 * Checks when a shield wall braces for an approaching enemy. The inputs are a distance, a second
 * value with a 0.55 threshold and a count of formed shields. Bad numeric input never braces.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class HopliteWallBraceRulesTests
    {
        [Fact]
        public void BracesForAnEnemyAheadWithinTwelveMetres()
        {
            // 12 m is inclusive, and 12.01 m fails. The second value passes at 0.55 but fails at
            // 0.54.
            Assert.True(HopliteWallBraceRules.ShouldBraceApproach(12f, 0.55f, 2));
            Assert.False(HopliteWallBraceRules.ShouldBraceApproach(12.01f, 1f, 2));
            Assert.False(HopliteWallBraceRules.ShouldBraceApproach(5f, 0.54f, 2));
        }

        [Fact]
        public void NeedsTwoFormedShields()
        {
            // One formed shield is too few, where two were enough.
            Assert.False(HopliteWallBraceRules.ShouldBraceApproach(5f, 1f, 1));
        }

        [Fact]
        public void BadDistancesNeverBrace()
        {
            Assert.False(HopliteWallBraceRules.ShouldBraceApproach(-1f, 1f, 4));
            Assert.False(HopliteWallBraceRules.ShouldBraceApproach(float.NaN, 1f, 4));
            // An infinite second value fails even with the optional fourth argument also infinite.
            Assert.False(HopliteWallBraceRules.ShouldBraceApproach(5f, float.PositiveInfinity, 4, float.PositiveInfinity));
        }
    }
}
