/*
 * Checks ArcherElevationRules.IsWithinMaximumUpwardElevation with its first argument as a rise and
 * its second as a horizontal run. Climbs up to a 65° slope pass; with a zero run a drop passes and
 * a climb fails; NaN, infinite or negative input fails.
 */
using System;
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class ArcherElevationRulesTests
    {
        /// <summary>
        /// Turns an angle into rise per metre of run: 65° gives about 2.14, so at a 10 m run the
        /// cap is near 21.4 m of rise.
        /// </summary>
        private static float Slope(double degrees)
        {
            return (float)Math.Tan(degrees * Math.PI / 180d);
        }

        [Fact]
        public void UpwardLaunchIsCappedAtSixtyFiveDegrees()
        {
            // 64.9° and 65.1° sit on either side of the cap, each about 0.1 m of rise away from it
            // at this run.
            Assert.True(ArcherElevationRules.IsWithinMaximumUpwardElevation(10f * Slope(64.9), 10f));
            Assert.False(ArcherElevationRules.IsWithinMaximumUpwardElevation(10f * Slope(65.1), 10f));
        }

        [Fact]
        public void VerticalShotPassesOnlyWhenNotClimbing()
        {
            Assert.True(ArcherElevationRules.IsWithinMaximumUpwardElevation(-5f, 0f));
            Assert.False(ArcherElevationRules.IsWithinMaximumUpwardElevation(5f, 0f));
        }

        [Fact]
        public void BadInputIsRejected()
        {
            Assert.False(ArcherElevationRules.IsWithinMaximumUpwardElevation(float.NaN, 10f));
            Assert.False(ArcherElevationRules.IsWithinMaximumUpwardElevation(-1f, float.PositiveInfinity));
            Assert.False(ArcherElevationRules.IsWithinMaximumUpwardElevation(-1f, -10f));
        }
    }
}
