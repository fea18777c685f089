/*
 * Tests the form-up helpers. PostureScale weights posture with a smoothstep from 0.45 to 0.9, and
 * the least upright reading decides. MoveTowards moves a value by at most rate times time and
 * never returns NaN.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SarissaFormUpMathTests
    {
        [Fact]
        public void PostureWeightIsASmoothstepFromPointFourFiveToPointNine()
        {
            Assert.Equal(0f, SarissaFormUpMath.PostureScale(0.45f, 1f, 0f, 0f), 5);
            // The midpoint 0.675 gives 0.5, as a smoothstep does.
            Assert.Equal(0.5f, SarissaFormUpMath.PostureScale(0.675f, 1f, 0f, 0f), 5);
            Assert.Equal(1f, SarissaFormUpMath.PostureScale(0.9f, 1f, 0f, 0f), 5);
        }

        [Fact]
        public void LeastUprightReadingDecides()
        {
            // Head 0.45 over a length of 1 drags an otherwise upright body to zero.
            Assert.Equal(0f, SarissaFormUpMath.PostureScale(1f, 1f, 0.45f, 1f), 5);
            // A second value of 0.3 is enough on its own to drag the weight to 0.
            Assert.Equal(0f, SarissaFormUpMath.PostureScale(1f, 0.3f, 1f, 1f), 5);
        }

        [Fact]
        public void HeadRatioNeedsAUsableLengthAndNaNCountsAsZero()
        {
            // A length of 0 leaves the head reading out, so the weight stays 1.
            Assert.Equal(1f, SarissaFormUpMath.PostureScale(1f, 1f, 0f, 0f), 5);
            // A NaN head reading with length 1 also leaves the weight at 1.
            Assert.Equal(1f, SarissaFormUpMath.PostureScale(1f, 1f, float.NaN, 1f), 5);
            // A NaN first value gives 0.
            Assert.Equal(0f, SarissaFormUpMath.PostureScale(float.NaN, 1f, 0f, 0f), 5);
        }

        [Fact]
        public void MoveTowardsIsRateLimited()
        {
            // A rate of 2 over 0.1 s allows 0.2 per call, in either direction.
            Assert.Equal(0.2f, SarissaFormUpMath.MoveTowards(0f, 1f, 2f, 0.1f), 5);
            Assert.Equal(-0.2f, SarissaFormUpMath.MoveTowards(0f, -1f, 2f, 0.1f), 5);
            // 0.9 is within 0.2 of 1, so it lands exactly on the target.
            Assert.Equal(1f, SarissaFormUpMath.MoveTowards(0.9f, 1f, 2f, 0.1f));
        }

        [Fact]
        public void MoveTowardsNeverReturnsNaN()
        {
            // A NaN start is treated as 0 and moves 0.2.
            Assert.Equal(0.2f, SarissaFormUpMath.MoveTowards(float.NaN, 1f, 2f, 0.1f), 5);
            // A NaN target leaves the value at 0.4.
            Assert.Equal(0.4f, SarissaFormUpMath.MoveTowards(0.4f, float.NaN, 2f, 0.1f));
        }
    }
}
