/*
 * Exercises VolleyLimitRules, which compares a volley count against a configured cap where -1
 * means uncapped. It also covers the rules for falling back to the native attack, stamping its
 * cooldown, and deciding that a volley is complete.
 */
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class VolleyLimitRulesTests
    {
        [Fact]
        public void CapIsReachedAtTheConfiguredCount()
        {
            // The cap is reached once the count equals it, so 3 of 3 is reached and 2 of 3 is not;
            // a cap of 0 is reached at once.
            Assert.False(VolleyLimitRules.LimitReached(2, 3));
            Assert.True(VolleyLimitRules.LimitReached(3, 3));
            Assert.True(VolleyLimitRules.LimitReached(0, 0));
        }

        [Fact]
        public void MinusOneIsUncapped()
        {
            Assert.False(VolleyLimitRules.LimitReached(1000, -1));
            // With a cap of -1, even 1000 volleys never reach the limit, so the native attack is
            // refused and no cooldown is stamped.
            Assert.False(VolleyLimitRules.CanUseNativeAttack(1000, -1, false, 0, false));
            Assert.False(VolleyLimitRules.ShouldStampNativeCooldown(-1, false));
        }

        [Fact]
        public void NativeAttackWaitsForPendingVolleysAndActiveDraws()
        {
            // The native attack is allowed at 3 of 3 only with the third flag false and a fourth
            // argument of 0; a true flag or one outstanding draw blocks it.
            Assert.True(VolleyLimitRules.CanUseNativeAttack(3, 3, false, 0, false));
            Assert.False(VolleyLimitRules.CanUseNativeAttack(3, 3, true, 0, false));
            Assert.False(VolleyLimitRules.CanUseNativeAttack(3, 3, false, 1, false));
        }

        [Fact]
        public void ArtemisShootersNeverGetNativeAttackOrCooldown()
        {
            // A true last flag refuses both the native attack and the cooldown even at 3 of 3,
            // while a cap of 0 without that flag does stamp a cooldown.
            Assert.False(VolleyLimitRules.CanUseNativeAttack(3, 3, false, 0, true));
            Assert.False(VolleyLimitRules.ShouldStampNativeCooldown(3, true));
            Assert.True(VolleyLimitRules.ShouldStampNativeCooldown(0, false));
        }

        [Fact]
        public void EmptyOrStillDrawingVolleyIsNotComplete()
        {
            // A volley counts as complete only with its first flag set and a final count of 0; one
            // remaining draw keeps it incomplete.
            Assert.True(VolleyLimitRules.IsCompletedNonemptyVolley(true, true, true, 0));
            Assert.False(VolleyLimitRules.IsCompletedNonemptyVolley(false, true, true, 0));
            Assert.False(VolleyLimitRules.IsCompletedNonemptyVolley(true, true, true, 1));
        }
    }
}
