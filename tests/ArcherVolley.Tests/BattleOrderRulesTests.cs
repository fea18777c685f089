/*
 * Checks the pure battle-order predicates at their boundaries: the loss share that breaks a
 * formation, the close-combat distance, which flag confirms a death and the four conditions a
 * forced target needs.
 */
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class BattleOrderRulesTests
    {
        [Fact]
        public void FormationBreaksAtSeventyPercentLosses()
        {
            // Losing 6 of 10 is 60% and the formation holds, while losing 7 of 10 reaches 70% and
            // it breaks.
            Assert.False(BattleOrderRules.ShouldBreak(10, 6));
            Assert.True(BattleOrderRules.ShouldBreak(10, 7));
            // A formation of zero never breaks, even when losses are reported.
            Assert.False(BattleOrderRules.ShouldBreak(0, 5));
        }

        [Fact]
        public void LargeCountsDoNotOverflow()
        {
            // 700,000,000 * 10 would overflow an int.
            Assert.True(BattleOrderRules.ShouldBreak(1000000000, 700000000));
            // One man short of 70% still holds, so the ratio is compared exactly at large counts
            // as well as small ones.
            Assert.False(BattleOrderRules.ShouldBreak(1000000000, 699999999));
        }

        [Fact]
        public void CloseCombatRangeIsTwoAndAHalfInclusive()
        {
            Assert.True(BattleOrderRules.IsInCloseCombat(2.5f));
            Assert.False(BattleOrderRules.IsInCloseCombat(2.51f));
            // A negative distance and NaN are both rejected, not only distances past 2.5.
            Assert.False(BattleOrderRules.IsInCloseCombat(-0.1f));
            Assert.False(BattleOrderRules.IsInCloseCombat(float.NaN));
        }

        [Fact]
        public void OnlyADeadFlagConfirmsDeath()
        {
            // In these cases the first flag alone decides the result, whatever the other two hold.
            Assert.False(BattleOrderRules.IsConfirmedDeath(false, false, false));
            Assert.True(BattleOrderRules.IsConfirmedDeath(true, false, true));
            Assert.True(BattleOrderRules.IsConfirmedDeath(true, true, false));
        }

        [Fact]
        public void ForcedTargetNeedsAnAttackOrderOnALiveEnemyByAnUnbrokenFormation()
        {
            // Only the first combination passes, and each later case flips one argument of it and
            // fails.
            Assert.True(BattleOrderRules.ShouldUseForcedTarget(true, false, true, true));
            Assert.False(BattleOrderRules.ShouldUseForcedTarget(false, false, true, true));
            Assert.False(BattleOrderRules.ShouldUseForcedTarget(true, true, true, true));
            Assert.False(BattleOrderRules.ShouldUseForcedTarget(true, false, false, true));
            Assert.False(BattleOrderRules.ShouldUseForcedTarget(true, false, true, false));
        }
    }
}
