/*
 * Covers SarissaShaftContactRules, the rules for temporarily ignoring collisions between friendly
 * shafts: which pairs may be ignored and for how long, when relief is allowed and how reasons
 * combine, overlap buffer growth, tangle confirmation and lift, helper choice, and the assembly
 * time window.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SarissaShaftContactRulesTests
    {
        [Fact]
        public void PairsIgnoredForAnotherReasonAreNotOurs()
        {
            // A pair may be ignored here only when neither flag is set.
            Assert.True(SarissaShaftContactRules.CanTemporarilyIgnorePair(false, false));
            Assert.False(SarissaShaftContactRules.CanTemporarilyIgnorePair(true, false));
            Assert.False(SarissaShaftContactRules.CanTemporarilyIgnorePair(false, true));
        }

        [Fact]
        public void IgnoredPairIsKeptWhileAReasonOrTheGraceLastsAndRestoredOnSeparation()
        {
            // Any reason other than None keeps the pair regardless of time; with None the pair is
            // kept only while the second flag is true and the time is below the grace, so 1
            // against 1 drops it.
            Assert.True(SarissaShaftContactRules.ShouldRetainIgnoredPair(SarissaContactReliefReason.Return, false, 9f, 1f));
            Assert.False(SarissaShaftContactRules.ShouldRetainIgnoredPair(SarissaContactReliefReason.None, false, 0f, 1f));
            Assert.True(SarissaShaftContactRules.ShouldRetainIgnoredPair(SarissaContactReliefReason.None, true, 0.9f, 1f));
            Assert.False(SarissaShaftContactRules.ShouldRetainIgnoredPair(SarissaContactReliefReason.None, true, 1f, 1f));
        }

        [Fact]
        public void RelievingNeedsAReasonAndNoCombat()
        {
            // With every requirement met and a reason given, relief is allowed; setting the sixth
            // flag or passing None refuses it.
            Assert.True(SarissaShaftContactRules.CanRelieveFriendlyContact(true, true, true, true, true, false, true, false, true,
                SarissaContactReliefReason.Assembly));
            Assert.False(SarissaShaftContactRules.CanRelieveFriendlyContact(true, true, true, true, true, true, true, false, true,
                SarissaContactReliefReason.Assembly));
            Assert.False(SarissaShaftContactRules.CanRelieveFriendlyContact(true, true, true, true, true, false, true, false, true,
                SarissaContactReliefReason.None));
            // The expected result is a raw enum value, so it depends on the underlying numbers of
            // the reasons; Assembly is added again after combining it with Formation.
            Assert.Equal((SarissaContactReliefReason)5, SarissaShaftContactRules.AddReason(
                SarissaShaftContactRules.AddReason(SarissaContactReliefReason.Assembly, SarissaContactReliefReason.Formation),
                SarissaContactReliefReason.Assembly));
        }

        [Fact]
        public void OverlapBufferDoublesUpToTheCapThenFallsBack()
        {
            // The size doubles (32 to 64), then 64 is capped at 100 rather than 128; at the cap it
            // stays, and 0 stays 0 because doubling zero gives zero.
            Assert.Equal(64, SarissaShaftContactRules.NextOverlapBufferSize(32, 100));
            Assert.Equal(100, SarissaShaftContactRules.NextOverlapBufferSize(64, 100));
            Assert.Equal(100, SarissaShaftContactRules.NextOverlapBufferSize(100, 100));
            Assert.Equal(0, SarissaShaftContactRules.NextOverlapBufferSize(0, 100));
            // The fallback is taken only when both counts have reached the cap; 64 of 64 under a
            // cap of 100 is not enough.
            Assert.True(SarissaShaftContactRules.ShouldUseCachedGeometryFallback(100, 100, 100));
            Assert.False(SarissaShaftContactRules.ShouldUseCachedGeometryFallback(64, 64, 100));
        }

        [Fact]
        public void TangleNeedsDeepCrossedContactHeldLongEnough()
        {
            // Depth 0.05 and time 0.3 meet their minimums exactly and pass; 0.04 depth, a 0.95
            // value above the 0.9 limit, or 0.29 s each fail.
            Assert.True(SarissaShaftContactRules.ShouldConfirmTangle(true, 0.05f, 0.3f, 0.3f, true, 0.5f, 0.9f, 0.05f));
            Assert.False(SarissaShaftContactRules.ShouldConfirmTangle(true, 0.04f, 9f, 0.3f, true, 0.5f, 0.9f, 0.05f));
            Assert.False(SarissaShaftContactRules.ShouldConfirmTangle(true, 0.5f, 9f, 0.3f, true, 0.95f, 0.9f, 0.05f));
            Assert.False(SarissaShaftContactRules.ShouldConfirmTangle(true, 0.5f, 0.29f, 0.3f, true, 0.5f, 0.9f, 0.05f));
            // A shaft pressing a body needs only depth, whatever the angle.
            Assert.True(SarissaShaftContactRules.ShouldConfirmTangle(true, 0.5f, 0.3f, 0.3f, false, 1f, 0.9f, 0.05f));
            Assert.False(SarissaShaftContactRules.ShouldConsiderTangleContact(true, true, 0.5f, false, 0f, 0.9f, 0.05f));
        }

        [Fact]
        public void LiftHoldsUntilTimeAndAngleAreBothReachedButNotPastTheMaximum()
        {
            // With time 0.7 past the 0.5 minimum but an angle of 20 below 30, lift is kept; once
            // both are reached it ends, and before the minimum time it is kept.
            Assert.True(SarissaShaftContactRules.ShouldKeepTangleLift(true, false, false, 0.7f, 20f, 0.5f, 30f, 3f));
            Assert.False(SarissaShaftContactRules.ShouldKeepTangleLift(true, false, false, 0.7f, 35f, 0.5f, 30f, 3f));
            Assert.True(SarissaShaftContactRules.ShouldKeepTangleLift(true, false, false, 0.3f, 35f, 0.5f, 30f, 3f));
            // The third flag keeps lift at 2 s even with both goals met, but at the 3 s maximum
            // lift ends.
            Assert.True(SarissaShaftContactRules.ShouldKeepTangleLift(true, false, true, 2f, 35f, 0.5f, 30f, 3f));
            Assert.False(SarissaShaftContactRules.ShouldKeepTangleLift(true, false, true, 3f, 0f, 0.5f, 30f, 3f));
        }

        [Fact]
        public void IdleNonOwnerIsPreferredOverAFightingOwner()
        {
            // A lower score is preferred, so the idle non-owner must score under the fighting
            // owner.
            Assert.True(SarissaShaftContactRules.HelperPreferenceScore(true, false, false, false)
                < SarissaShaftContactRules.HelperPreferenceScore(true, false, true, true));
            Assert.Equal(0, SarissaShaftContactRules.HelperPreferenceScore(true, false, false, true));
            Assert.True(SarissaShaftContactRules.IsPreferredHelper(true, false, false));
            // The second flag true returns int.MaxValue, ranking that helper last.
            Assert.Equal(int.MaxValue, SarissaShaftContactRules.HelperPreferenceScore(true, true, false, true));
        }

        [Fact]
        public void AssemblyWindowIsHalfOpen()
        {
            // The window is [0, 4): 0 is inside, 4 and -0.1 are outside, and the fourth flag
            // closes it.
            Assert.True(SarissaShaftContactRules.IsAssemblyReasonActive(true, false, false, false, 0f, 4f));
            Assert.False(SarissaShaftContactRules.IsAssemblyReasonActive(true, false, false, false, 4f, 4f));
            Assert.False(SarissaShaftContactRules.IsAssemblyReasonActive(true, false, false, false, -0.1f, 4f));
            Assert.False(SarissaShaftContactRules.IsAssemblyReasonActive(true, false, false, true, 1f, 4f));
        }
    }
}
