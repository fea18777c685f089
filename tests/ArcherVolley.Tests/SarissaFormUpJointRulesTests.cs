/*
 * Checks when a joint may be acquired during form-up and how far it may travel vertically. The
 * offset and speed must each stay within their limit. The travel limit takes the smaller cap, with
 * a floor, and bad input gives 0.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SarissaFormUpJointRulesTests
    {
        [Fact]
        public void AcquireNeedsOffsetAndSpeedWithinTheirLimits()
        {
            // Offset 0.1 equals its limit and passes, as does speed 0.75. The next lines show 0.11
            // and 0.8 failing.
            Assert.True(SarissaFormUpJointRules.CanAcquire(true, true, 0.1f, 1f, 0.1f, 0.75f, 1f, 0.75f));
            Assert.False(SarissaFormUpJointRules.CanAcquire(true, true, 0.11f, 1f, 0.1f, 0f, 1f, 0.75f));
            Assert.False(SarissaFormUpJointRules.CanAcquire(true, true, 0f, 1f, 0.1f, 0.8f, 1f, 0.75f));
            // A fourth value of 0.05 in place of 1 also refuses.
            Assert.False(SarissaFormUpJointRules.CanAcquire(true, true, 0f, 0.05f, 0.1f, 0f, 1f, 0.75f));
        }

        [Fact]
        public void TravelLimitIsTheSmallerCapWithAFloorAndZeroForBadInput()
        {
            // 0.08 is the smaller cap here.
            Assert.Equal(0.08f, SarissaFormUpJointRules.VerticalTravelLimit(1.2f, 1f, 0.1f, 0.08f), 5);
            // A third value of 0.01 would give less, but the 0.04 floor holds.
            Assert.Equal(0.04f, SarissaFormUpJointRules.VerticalTravelLimit(1.2f, 1f, 0.01f, 0.08f), 5);
            // A NaN input gives 0.
            Assert.Equal(0f, SarissaFormUpJointRules.VerticalTravelLimit(1.2f, float.NaN, 0.1f, 0.08f));
        }
    }
}
