/*
 * Exercises the static pose helpers of SarissaPoseMath with fixed inputs and no shared state: the
 * rate-limited angle step, the short-way heading turn and its fallbacks for degenerate vectors,
 * when a gait pose is kept, which angle and heading an ungrounded gait holds, and the
 * near-vertical gravity target.
 */
using System;
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SarissaPoseMathTests
    {
        /// <summary>
        /// Turns a compass bearing in degrees into a flat unit vector, with 0 along +Z and 90 along
        /// +X; for example 170 gives about (0.17, 0, -0.98).
        /// </summary>
        private static Vector3 Bearing(double degrees)
        {
            double radians = degrees * Math.PI / 180d;
            return new Vector3((float)Math.Sin(radians), 0f, (float)Math.Cos(radians));
        }

        [Fact]
        public void AngleStepsAtAFixedRateTowardATargetClampedToNinety()
        {
            // At 60 degrees per second over 0.02 s only 1.2 degrees are allowed, so 10 steps to
            // 11.2 toward 40; the next two calls show the result clamped to 0..90 even when the
            // rate would overshoot.
            Assert.Equal(11.2f, SarissaPoseMath.AdvanceAngle(10f, 40f, 60f, 0.02f), 4);
            Assert.Equal(90f, SarissaPoseMath.AdvanceAngle(80f, 120f, 1000f, 1f));
            Assert.Equal(0f, SarissaPoseMath.AdvanceAngle(5f, -20f, 1000f, 1f));
        }

        [Fact]
        public void HeadingTurnsTheShortWayAtTheLimitedRate()
        {
            // From 170 to -170 degrees is 20 degrees the short way; 5 are allowed.
            Vector3 result = SarissaPoseMath.AdvanceHeading(Bearing(170), Bearing(-170), 50f, 0.1f);
            // Compared by angle with a 0.01 degree tolerance because the float trig will not land
            // exactly on Bearing(175).
            Assert.True(Vector3.Angle(result, Bearing(175)) < 0.01f);
            Assert.Equal(0f, result.y);
        }

        [Fact]
        public void DegenerateHeadingsFallBack()
        {
            // A target straight up flattens to nothing, so the flattened current heading (3,0,0)
            // is kept as right; with both zero the result is forward, and with a zero current the
            // flattened target is taken directly.
            Assert.Equal(Vector3.right, SarissaPoseMath.AdvanceHeading(new Vector3(3f, 2f, 0f), Vector3.up, 50f, 0.1f));
            Assert.Equal(Vector3.forward, SarissaPoseMath.AdvanceHeading(Vector3.zero, Vector3.zero, 50f, 0.1f));
            Assert.Equal(Vector3.left, SarissaPoseMath.AdvanceHeading(Vector3.zero, new Vector3(-2f, 0f, 0f), 50f, 0.1f));
        }

        [Fact]
        public void GaitPoseIsKeptWhileGroundedWithinGraceOrInUprightCarry()
        {
            // The grace check is inclusive (0.2 against 0.2 keeps, 0.3 does not); the optional
            // fifth flag keeps the pose at any time, but not when the first flag is false.
            Assert.True(SarissaPoseMath.ShouldKeepPoseForGait(true, false, 0.2f, 0.2f));
            Assert.False(SarissaPoseMath.ShouldKeepPoseForGait(true, false, 0.3f, 0.2f));
            Assert.True(SarissaPoseMath.ShouldKeepPoseForGait(true, false, 9f, 0.2f, true));
            Assert.False(SarissaPoseMath.ShouldKeepPoseForGait(false, true, 0f, 0.2f, true));
        }

        [Fact]
        public void UngroundedGaitHoldsLastAngleAndHeadingTogether()
        {
            // The held value (third argument) wins only when both flags are true; if either is
            // false the fresh value (fourth argument) is returned.
            Assert.Equal(30f, SarissaPoseMath.SelectGaitAngle(true, true, 30f, 60f));
            Assert.Equal(60f, SarissaPoseMath.SelectGaitAngle(true, false, 30f, 60f));
            Assert.Equal(Vector3.left, SarissaPoseMath.SelectGaitHeading(true, true, Vector3.left, Vector3.right));
            Assert.Equal(Vector3.right, SarissaPoseMath.SelectGaitHeading(false, true, Vector3.left, Vector3.right));
        }

        [Fact]
        public void NearVerticalRequestTargetsWorldUp()
        {
            // 89 degrees is the inclusive threshold; 88.9 still returns the supplied axis.
            Assert.Equal(Vector3.up, SarissaPoseMath.SelectGravityAxisTarget(89f, Vector3.right));
            Assert.Equal(Vector3.right, SarissaPoseMath.SelectGravityAxisTarget(88.9f, Vector3.right));
        }
    }
}
