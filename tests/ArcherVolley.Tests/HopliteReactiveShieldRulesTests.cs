/*
 * Tests the reactive shield rules as pure functions. These cover the progress of a pose
 * transition, the time window of planned-shot cover, whether melee contact is latched and how long
 * a melee guard is kept. Each test calls the rules directly with literal times and flags.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class HopliteReactiveShieldRulesTests
    {
        [Fact]
        public void TransitionAdvancesByElapsedOverDurationUpToOne()
        {
            // 0.5 + 0.1 / 0.4 = 0.75.
            Assert.Equal(0.75f, HopliteReactiveShieldRules.AdvanceTransition(0.5f, 0.1f, 0.4f), 5);
            // 0.9 + 1 / 0.4 would be 3.4, so it is clamped to 1.
            Assert.Equal(1f, HopliteReactiveShieldRules.AdvanceTransition(0.9f, 1f, 0.4f));
            // The duration is floored at 0.05 s.
            Assert.Equal(0.2f, HopliteReactiveShieldRules.AdvanceTransition(0f, 0.01f, 0f), 5);
            // Negative elapsed time leaves the progress at 0.5 instead of moving it back.
            Assert.Equal(0.5f, HopliteReactiveShieldRules.AdvanceTransition(0.5f, -1f, 0.4f));
        }

        [Fact]
        public void PlannedShotCoverWindowIsHalfOpen()
        {
            // Time 1 is inside the window from 1 to 2. Time 2 is its excluded end, and the first
            // flag off disables the window.
            Assert.True(HopliteReactiveShieldRules.IsPlannedShotCoverActive(true, 1f, 1f, 2f));
            Assert.False(HopliteReactiveShieldRules.IsPlannedShotCoverActive(true, 2f, 1f, 2f));
            Assert.False(HopliteReactiveShieldRules.IsPlannedShotCoverActive(false, 1.5f, 1f, 2f));
        }

        [Fact]
        public void MeleeContactLatchesByDistanceOrARecentAttack()
        {
            Assert.True(HopliteReactiveShieldRules.IsMeleeContactLatched(true, true, -1f, 1f));
            // With the second flag off, an attack 1 s ago still counts in a 1 s window. At 1.1 s
            // it no longer does, and -1 means no attack at all.
            Assert.True(HopliteReactiveShieldRules.IsMeleeContactLatched(true, false, 1f, 1f));
            Assert.False(HopliteReactiveShieldRules.IsMeleeContactLatched(true, false, -1f, 1f));
            Assert.False(HopliteReactiveShieldRules.IsMeleeContactLatched(true, false, 1.1f, 1f));
            // The first flag off refuses the latch even with the second flag set.
            Assert.False(HopliteReactiveShieldRules.IsMeleeContactLatched(false, true, 0f, 1f));
        }

        [Fact]
        public void GuardIsKeptThroughTheRetentionTime()
        {
            // 0.5 s equals the 0.5 s retention and is kept. 0.6 s is too old, and -1 never counts.
            Assert.True(HopliteReactiveShieldRules.ShouldKeepMeleeGuard(false, 0.5f, 0.5f));
            Assert.False(HopliteReactiveShieldRules.ShouldKeepMeleeGuard(false, 0.6f, 0.5f));
            Assert.False(HopliteReactiveShieldRules.ShouldKeepMeleeGuard(false, -1f, 0.5f));
            // The first flag set keeps the guard whatever the time.
            Assert.True(HopliteReactiveShieldRules.ShouldKeepMeleeGuard(true, -1f, 0.5f));
        }
    }
}
