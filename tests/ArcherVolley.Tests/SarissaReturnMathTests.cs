/*
 * Checks the decision rules and vector formulas of SarissaReturnMath case by case: when a member
 * enters, starts or keeps returning, the opposed advance direction, holding for a turn,
 * upright-pose hysteresis, the median, and the velocity, command, acceleration, pulse and speed
 * helpers. Every test calls static methods only, so the cases are independent.
 */
using System.Collections.Generic;
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SarissaReturnMathTests
    {
        [Fact]
        public void SettledMemberReturnsOnlyAfterBeingDisplacedLongEnough()
        {
            // The time check is inclusive (0.4 fails, 0.5 passes against 0.5); the fourth flag
            // false blocks even after 9 s, the second flag true enters at once, and the first flag
            // false blocks everything.
            Assert.False(SarissaReturnMath.ShouldEnter(true, false, false, true, true, 0.4f, 0.5f));
            Assert.True(SarissaReturnMath.ShouldEnter(true, false, false, true, true, 0.5f, 0.5f));
            Assert.False(SarissaReturnMath.ShouldEnter(true, false, false, false, true, 9f, 0.5f));
            Assert.True(SarissaReturnMath.ShouldEnter(true, true, false, false, false, 0f, 0.5f));
            Assert.False(SarissaReturnMath.ShouldEnter(false, true, true, true, true, 9f, 0.5f));
        }

        [Fact]
        public void InitialAssemblyStartsStrictlyBeyondTheEnterDistance()
        {
            // The distance check is strict: 2.5 against 2.5 does not start assembly, 2.6 does, and
            // the third flag true blocks it at any distance.
            Assert.False(SarissaReturnMath.ShouldEnterInitialAssembly(true, true, false, 2.5f, 2.5f));
            Assert.True(SarissaReturnMath.ShouldEnterInitialAssembly(true, true, false, 2.6f, 2.5f));
            Assert.False(SarissaReturnMath.ShouldEnterInitialAssembly(true, true, true, 9f, 2.5f));
        }

        [Fact]
        public void ReturnEndsAtTheExitDistanceUnlessRallyingOrWrapping()
        {
            // The exit is inclusive, so exactly 1 against 1 stops and 1.01 continues; the fourth
            // flag keeps it going at distance 0, but not once the third flag is false.
            Assert.False(SarissaReturnMath.ShouldContinue(true, true, true, false, false, 1f, 1f));
            Assert.True(SarissaReturnMath.ShouldContinue(true, true, true, false, false, 1.01f, 1f));
            Assert.True(SarissaReturnMath.ShouldContinue(true, true, true, true, false, 0f, 1f));
            Assert.False(SarissaReturnMath.ShouldContinue(true, true, false, true, true, 9f, 1f));
        }

        [Fact]
        public void OpposedAdvanceStopsOnlyWhenTheRankSupportsTheTurn()
        {
            // A directly opposed target gives zero when the flag is true and the reversed
            // direction when it is false; (3,1,0) flattens to right, and zero inputs fall back to
            // forward.
            Assert.Equal(Vector3.zero, SarissaReturnMath.ForwardAdvanceDirection(Vector3.forward, Vector3.back, true));
            Assert.Equal(Vector3.back, SarissaReturnMath.ForwardAdvanceDirection(Vector3.forward, Vector3.back, false));
            Assert.Equal(Vector3.right, SarissaReturnMath.ForwardAdvanceDirection(Vector3.forward, new Vector3(3f, 1f, 0f), true));
            Assert.Equal(Vector3.forward, SarissaReturnMath.ForwardAdvanceDirection(Vector3.zero, Vector3.zero, true));
        }

        [Fact]
        public void HoldsForTurnOnlyPastTheAngleAndWhileMoving()
        {
            // Forward to right is 90 degrees, past 60 but under 120; a zero velocity never holds,
            // even with a 0 degree limit.
            Assert.True(SarissaReturnMath.ShouldHoldForTurn(Vector3.forward, Vector3.right, 60f));
            Assert.False(SarissaReturnMath.ShouldHoldForTurn(Vector3.forward, Vector3.right, 120f));
            Assert.False(SarissaReturnMath.ShouldHoldForTurn(Vector3.forward, Vector3.zero, 0f));
        }

        [Fact]
        public void UprightPoseHasHysteresis()
        {
            // Enter at 1.5, exit below 0.5: an error of 1.0 keeps whichever pose is current.
            Assert.False(SarissaReturnMath.ShouldUseUprightReturnPose(true, false, false, false, false, 1f, 1.5f, 0.5f));
            // An error of -1 still keeps the upright pose while 0.4 drops it, so the magnitude of
            // the error is compared with the 0.5 exit.
            Assert.True(SarissaReturnMath.ShouldUseUprightReturnPose(true, false, false, false, true, -1f, 1.5f, 0.5f));
            Assert.False(SarissaReturnMath.ShouldUseUprightReturnPose(true, false, false, false, true, 0.4f, 1.5f, 0.5f));
            // The first flag false rules out the upright pose whatever the other inputs.
            Assert.False(SarissaReturnMath.ShouldUseUprightReturnPose(false, true, true, true, true, 9f, 1.5f, 0.5f));
            Assert.True(SarissaReturnMath.SelectReturnPose(false, true, false, false, false, false, false, 0f, 1.5f, 0.5f));
        }

        [Fact]
        public void MedianSortsInPlaceAndAveragesTheMiddlePair()
        {
            // The list passed in is sorted in place, which the next assertion checks after the
            // median is taken.
            var odd = new List<float> { 3f, 1f, 2f };
            Assert.Equal(2f, SarissaReturnMath.Median(odd));
            Assert.Equal(new[] { 1f, 2f, 3f }, odd);
            // With four values the middle pair 2 and 3 averages to 2.5, and null gives 0.
            Assert.Equal(2.5f, SarissaReturnMath.Median(new List<float> { 4f, 1f, 3f, 2f }));
            Assert.Equal(0f, SarissaReturnMath.Median(null));
            // The error is the component along the normalised axis: (1,0,-2) against (0,0,5) gives
            // -2, whatever the axis length.
            Assert.Equal(-2f, SarissaReturnMath.LongitudinalHomeError(new Vector3(1f, 0f, -2f), new Vector3(0f, 0f, 5f)));
        }

        [Fact]
        public void CenterVelocityClampsOnlyTheCorrectionNotTheFrameVelocity()
        {
            // Moving with the frame (no drift), error 2 * gain 1.5 = 3 is capped at 2.
            Vector3 result = SarissaReturnMath.CenterVelocity(new Vector3(2f, 0f, 0f), Vector3.forward, Vector3.forward, 2f, 1.5f, 1f);
            // Only the x correction is capped; the z part of 1 comes from the frame velocity and
            // passes through unchanged.
            Assert.Equal(2f, result.x, 5);
            Assert.Equal(1f, result.z, 5);
        }

        [Fact]
        public void BuildCommandCapsTheTotalIncludingFrameVelocity()
        {
            // (0,0,2) plus right times 1 is (1,0,2), length about 2.24, scaled down to 1.5 while
            // keeping the 2:1 ratio of z to x.
            Vector3 result = SarissaReturnMath.BuildCommand(new Vector3(0f, 0f, 2f), 1.5f, Vector3.right, 1f);
            Assert.Equal(1.5f, result.magnitude, 4);
            Assert.Equal(2f, result.z / result.x, 4);
        }

        [Fact]
        public void CenterAccelerationIsCappedAndVanishesAboveTheImpactSpeed()
        {
            // (2,0,0) is capped to length 1; a speed of 3.1 is above the impact speed of 3 and
            // gives zero.
            Assert.Equal(Vector3.right, SarissaReturnMath.CenterAcceleration(new Vector3(2f, 0f, 0f), Vector3.zero, 1f, 3f));
            Assert.Equal(Vector3.zero, SarissaReturnMath.CenterAcceleration(new Vector3(9f, 0f, 0f), new Vector3(3.1f, 0f, 0f), 1f, 3f));
            // The vertical part of (0.5,9,0) is dropped, and a vertical velocity of 20 does not
            // trigger the cutoff, so only the flat components count.
            Assert.Equal(new Vector3(0.5f, 0f, 0f), SarissaReturnMath.CenterAcceleration(new Vector3(0.5f, 9f, 0f), new Vector3(0f, -20f, 0f), 1f, 3f));
        }

        [Fact]
        public void GaitPulseIsClampedBetweenBrakeAndBoost()
        {
            // The expected bounds 1.25 and 0.7 equal 1 + 0.25 and 1 - 0.3; the first case, 1.1,
            // lies between them.
            Assert.Equal(1.1f, SarissaReturnMath.MovingGaitPulseMultiplier(0.5f, 0.1f, 0.4f, 1f, 0.25f, 0.3f), 5);
            Assert.Equal(0.7f, SarissaReturnMath.MovingGaitPulseMultiplier(-1.25f, 0f, 0.4f, 1f, 0.25f, 0.3f), 5);
            Assert.Equal(1.25f, SarissaReturnMath.MovingGaitPulseMultiplier(5f, 0f, 0.4f, 1f, 0.25f, 0.3f), 5);
        }

        [Fact]
        public void NoCatchUpSprintTowardAnEnemyInReach()
        {
            // The faster speed 3 is used only with the first two flags true and the third false;
            // with the third set, the base speed of 1 is kept.
            Assert.Equal(3f, SarissaReturnMath.TargetSpeed(1f, 3f, true, true, false));
            Assert.Equal(1f, SarissaReturnMath.TargetSpeed(1f, 3f, true, true, true));
            Assert.Equal(1f, SarissaReturnMath.TargetSpeed(1f, 3f, false, false, false));
            // Equal values preempt (3 against 3), but a zero threshold with zero input does not.
            Assert.True(SarissaReturnMath.ThreatPreemptsReturn(true, true, 3f, 3f));
            Assert.False(SarissaReturnMath.ThreatPreemptsReturn(true, true, 0f, 0f));
        }
    }
}
