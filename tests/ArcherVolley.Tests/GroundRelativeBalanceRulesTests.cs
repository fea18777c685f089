/*
 * Exercises the static balance rules with fixed numbers and no shared setup. It checks the band of
 * supported heights, which starts at zero, the condition for acquiring a joint from height and
 * vertical speed, and the vertical travel limit. Each limit is probed with values just inside and
 * just outside it.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class GroundRelativeBalanceRulesTests
    {
        [Fact]
        public void SupportedHeightRunsFromZeroToHealthyPlusRise()
        {
            // Height 1.0, body scale 1.5 and rise 0.2 allow 0 to 1.3.
            Assert.True(GroundRelativeBalanceRules.IsWithinSupportedHeight(1.3f, 1f, 1.5f, 0.2f));
            Assert.True(GroundRelativeBalanceRules.IsWithinSupportedHeight(0f, 1f, 1.5f, 0.2f));
            // 1.31 lies just past the 1.3 upper edge and -0.01 just below zero, so both ends are
            // inclusive and no wider.
            Assert.False(GroundRelativeBalanceRules.IsWithinSupportedHeight(1.31f, 1f, 1.5f, 0.2f));
            Assert.False(GroundRelativeBalanceRules.IsWithinSupportedHeight(-0.01f, 1f, 1.5f, 0.2f));
            // NaN must be refused rather than slip through the comparisons.
            Assert.False(GroundRelativeBalanceRules.IsWithinSupportedHeight(float.NaN, 1f, 1.5f, 0.2f));
        }

        [Fact]
        public void UnlearnedHealthyHeightIsNeverSupported()
        {
            // A healthy height of 0 or 0.15 counts as not yet learned, so even a small height of
            // 0.1 is refused.
            Assert.False(GroundRelativeBalanceRules.IsWithinSupportedHeight(0.1f, 0f, 1.5f, 0.2f));
            Assert.False(GroundRelativeBalanceRules.IsWithinSupportedHeight(0.1f, 0.15f, 1.5f, 0.2f));
        }

        [Fact]
        public void AcquireNeedsHeightInBandAndSlowVerticalSpeed()
        {
            Assert.True(GroundRelativeBalanceRules.CanAcquire(true, true, 0.1f, 1f, 0.1f, 1.125f, 1.5f, 0.75f));
            // 0.11 exceeds the 0.1 limit and fails even at zero vertical speed.
            Assert.False(GroundRelativeBalanceRules.CanAcquire(true, true, 0.11f, 1f, 0.1f, 0f, 1.5f, 0.75f));
            // Height 0 is fine here, but a vertical speed of -1.2 fails where 1.125 passed.
            Assert.False(GroundRelativeBalanceRules.CanAcquire(true, true, 0f, 1f, 0.1f, -1.2f, 1.5f, 0.75f));
            Assert.False(GroundRelativeBalanceRules.CanAcquire(false, true, 0f, 1f, 0.1f, 0f, 1.5f, 0.75f));
        }

        [Fact]
        public void VerticalTravelLimitTakesTheSmallerCapWithAFloor()
        {
            Assert.Equal(0.2f, GroundRelativeBalanceRules.VerticalTravelLimit(1f, 1.5f, 0.2f, 0.32f), 5);
            // A rise of 0.01 would give a smaller cap, but the result is held at the 0.04 floor.
            Assert.Equal(0.04f, GroundRelativeBalanceRules.VerticalTravelLimit(1f, 1.5f, 0.01f, 0.32f), 5);
            // An unlearned healthy height of 0 allows no travel at all.
            Assert.Equal(0f, GroundRelativeBalanceRules.VerticalTravelLimit(0f, 1.5f, 0.2f, 0.32f));
        }
    }
}
