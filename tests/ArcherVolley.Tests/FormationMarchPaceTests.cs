/*
 * Checks the pure pacing helpers of FormationMarchPace with fixed numbers: the front-pair spacing,
 * damping and fading of forward push above a pace, distance left to contact, lag-based pace and
 * its coherent-majority floor, the contact latch and unlatch delay, and bounded velocity feedback.
 * Each helper takes scalars or vectors and returns a value, so the cases share no state.
 */
using ArcherVolley;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class FormationMarchPaceTests
    {
        [Fact]
        public void FrontPairSpacingKeepsTheTestudoRatio()
        {
            // Order spacing 0.68 must give 0.49 within 0.0005, a ratio of about 0.72.
            Assert.Equal(0.49f, FormationMarchPace.FrontPairSpacingForOrder(0.68f), 3);
        }

        [Fact]
        public void RegulateForwardForceLeavesABodyAtPaceAlone()
        {
            Vector3 force = new Vector3(0f, 2f, 5f);
            // At 1.2, just under the 1.22 pace, the force comes back unchanged.
            Vector3 result = FormationMarchPace.RegulateForwardForce(force, Vector3.forward,
                new Vector3(0f, 0f, 1.2f), 1.22f, 1.4f, 1.83f);
            Assert.Equal(force, result);
        }

        [Fact]
        public void RegulateForwardForceDampsOnlyTheForwardPushAbovePace()
        {
            // Pace 1.22, free 1.83, damping 1.4: half the push is left at about 1.438 m/s.
            Vector3 result = FormationMarchPace.RegulateForwardForce(new Vector3(3f, 2f, 4f), Vector3.forward,
                new Vector3(0f, 0f, 1.22f + 0.61f / 2.8f), 1.22f, 1.4f, 1.83f);
            // The speed is pace plus 0.61 / 2.8, where 0.61 is the gap from pace to free speed;
            // only z, the part along forward, drops from 4 to 2, while x and y pass through.
            Assert.Equal(3f, result.x, 3);
            Assert.Equal(2f, result.y, 3);
            Assert.Equal(2f, result.z, 3);
        }

        [Fact]
        public void RegulateForwardForceRemovesThePushAtFreeSpeedWithoutReversingIt()
        {
            Vector3 result = FormationMarchPace.RegulateForwardForce(new Vector3(0f, 0f, 4f), Vector3.forward,
                new Vector3(0f, 0f, 2.5f), 1.22f, 1.4f, 1.83f);
            // At 2.5, above the 1.83 free speed, the push is cut to zero and is not turned into a
            // backward force.
            Assert.Equal(0f, result.z, 4);
        }

        [Fact]
        public void DistanceToContactIsWhatIsLeftBeyondTheReleaseDistance()
        {
            // 3 - 1.6 leaves 1.4; inside the release distance the result is zero or negative.
            Assert.Equal(1.4f, FormationMarchPace.DistanceToContact(3f, 1.6f), 4);
            Assert.True(FormationMarchPace.DistanceToContact(1.5f, 1.6f) <= 0f);
        }

        [Fact]
        public void PaceIsFullNearHomeAndFallsWithLagToItsFloor()
        {
            // Lag 0.8 gets full pace, 2.05 gets 0.6, and 12 stays at the 0.2 floor.
            Assert.Equal(1f, FormationMarchPace.PaceForLag(0.8f));
            Assert.Equal(0.6f, FormationMarchPace.PaceForLag(2.05f), 3);
            Assert.Equal(0.2f, FormationMarchPace.PaceForLag(12f), 3);
        }

        [Fact]
        public void CoherentMajorityRaisesTheLagPace()
        {
            // The example of TestudoController.PaceForCoherentMajority: 9 of 10 near home.
            Assert.Equal(0.8186f, FormationMarchPace.PaceForLag(5f, 10, 9, true), 3);
        }

        [Fact]
        public void CoherentFloorNeedsEightMarchersThreeQuartersHomeAndPermission()
        {
            // Each case fails one condition, either 7 marchers, or 7 of 10 home (0.7, below three
            // quarters), or no permission, and each must return the plain lag pace exactly.
            float lagPace = FormationMarchPace.PaceForLag(5f);
            Assert.Equal(lagPace, FormationMarchPace.PaceForLag(5f, 7, 7, true));
            Assert.Equal(lagPace, FormationMarchPace.PaceForLag(5f, 10, 7, true));
            Assert.Equal(lagPace, FormationMarchPace.PaceForLag(5f, 10, 10, false));
        }

        [Fact]
        public void ContactLatchHoldsInsideTheBandOnly()
        {
            // Distance 2 latches, 3 does not, and an infinite distance never does.
            Assert.True(FormationMarchPace.IsWithinContactHysteresis(2f));
            Assert.False(FormationMarchPace.IsWithinContactHysteresis(3f));
            Assert.False(FormationMarchPace.IsWithinContactHysteresis(float.PositiveInfinity));
        }

        [Fact]
        public void UnlatchWaitsForTheDelayAfterContactIsLost()
        {
            // With contact lost at 10, 0.5 later is too soon and 1 later the delay has passed; a
            // lost time of -1 never unlatches, even at 100.
            Assert.False(FormationMarchPace.HasContactUnlatchDelayElapsed(10f, 10.5f));
            Assert.True(FormationMarchPace.HasContactUnlatchDelayElapsed(10f, 11f));
            Assert.False(FormationMarchPace.HasContactUnlatchDelayElapsed(-1f, 100f));
        }

        [Fact]
        public void VelocityFeedbackIsCappedAndStopsAboveTheImpactSpeed()
        {
            // A feedback of 4 along x is cut to the 1.5 cap; once the body already moves at 3,
            // above the 2.5 impact speed, no feedback is given.
            Vector3 capped = FormationMarchPace.BoundedVelocityFeedback(new Vector3(4f, 0f, 0f), Vector3.zero, 1.5f, 2.5f);
            Assert.Equal(1.5f, capped.x, 4);
            Assert.Equal(Vector3.zero, FormationMarchPace.BoundedVelocityFeedback(
                Vector3.zero, new Vector3(3f, 0f, 0f), 1.5f, 2.5f));
        }

        [Fact]
        public void FadeKeepsThePushUpToTheRequestedSpeed()
        {
            Vector3 force = new Vector3(1f, 3f, 4f);
            // The current 1.1 is below the requested 1.22, so the force is returned whole.
            Assert.Equal(force, FormationMarchPace.FadeForwardPropulsion(force, new Vector3(0f, 0f, 1.22f),
                new Vector3(0f, 0f, 1.1f), 1.83f));
        }

        [Fact]
        public void FadeHalvesThePushMidwayToTheLimitAndKeepsTheRest()
        {
            Vector3 result = FormationMarchPace.FadeForwardPropulsion(new Vector3(1f, 3f, 4f),
                new Vector3(0f, 0f, 1.22f), new Vector3(0f, 0f, 1.525f), 1.83f);
            // 1.525 is midway between the requested 1.22 and the 1.83 limit, so z falls from 4 to
            // 2 while x and y stay.
            Assert.Equal(1f, result.x, 3);
            Assert.Equal(3f, result.y, 3);
            Assert.Equal(2f, result.z, 3);
        }

        [Fact]
        public void FadeNeverTouchesABrakingForce()
        {
            Vector3 brake = new Vector3(0f, 0f, -4f);
            // A backward force is returned as it is, even at 3, past the limit.
            Assert.Equal(brake, FormationMarchPace.FadeForwardPropulsion(brake, new Vector3(0f, 0f, 1.22f),
                new Vector3(0f, 0f, 3f), 1.83f));
        }
    }
}
