/*
 * Checks when a forming pikeman is stabilised and how much upward support is given. The support
 * lifts in proportion to the height deficit, adds damping and is capped by the last argument.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SarissaFormUpStabilityMathTests
    {
        [Fact]
        public void StabilizesForPoorPostureLowHipOrFastFall()
        {
            // Posture 0.9, hip 0.86 and fall speed 0.55 all sit just inside their limits. The next
            // three lines each step one of them just past its limit.
            Assert.False(SarissaFormUpStabilityMath.ShouldStabilize(0.9f, 0.86f, 1f, 1f, 0.55f));
            Assert.True(SarissaFormUpStabilityMath.ShouldStabilize(0.89f, 1f, 1f, 1f, 0f));
            Assert.True(SarissaFormUpStabilityMath.ShouldStabilize(1f, 0.85f, 1f, 1f, 0f));
            Assert.True(SarissaFormUpStabilityMath.ShouldStabilize(1f, 1f, 1f, 1f, 0.56f));
            // Zeros in the first three values give false even with a fast fall of 9.
            Assert.False(SarissaFormUpStabilityMath.ShouldStabilize(0f, 0f, 0f, 1f, 9f));
        }

        [Fact]
        public void SupportLiftsTheDeficitBelowTheStopHeightPlusDamping()
        {
            // Hip 0.85, drop 0.022: deficit 0.032 * 100 + speed 1 * damping 5 = 8.2.
            Assert.Equal(8.2f, SarissaFormUpStabilityMath.SupportAcceleration(0.85f, 1f, 1f, 0.02f, 100f, 5f, 50f), 2);
            // The same support is capped at 6 by the last argument.
            Assert.Equal(6f, SarissaFormUpStabilityMath.SupportAcceleration(0.85f, 1f, 1f, 0.02f, 100f, 5f, 6f));
            // Hip 1.2, above the stop height, with a speed of -3, gives no support.
            Assert.Equal(0f, SarissaFormUpStabilityMath.SupportAcceleration(1.2f, 1f, -3f, 0.02f, 100f, 5f, 50f));
        }
    }
}
