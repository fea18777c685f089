/*
 * Checks the crouch rules for shield units. Step moves the crouch contribution toward a target
 * that depends on the flags. The melee wall target is larger than the arrow-cover one, and an
 * ineligible unit returns to 0. ShouldCrouch decides from nine flags.
 */
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class HopliteCrouchRulesTests
    {
        [Fact]
        public void StepClosesFourTimesDeltaOfTheGap()
        {
            // Body scale 1.5, melee wall target 0.75, 0.02 s: 0.75 * 0.08 = 0.06.
            Assert.Equal(0.06f, HopliteCrouchRules.Step(0f, 1.5f, true, false, true, 0.02f), 5);
        }

        [Fact]
        public void MeleeWallOutranksArrowCover()
        {
            // A quarter second or more closes the whole gap.
            Assert.Equal(0.75f, HopliteCrouchRules.Step(0f, 1.5f, true, true, true, 1f), 5);
            // Without the melee wall flag, the arrow-cover target of 0.18 is reached instead of
            // 0.75.
            Assert.Equal(0.18f, HopliteCrouchRules.Step(0f, 1.5f, true, true, false, 1f), 5);
        }

        [Fact]
        public void IneligibleUnitEasesBackToStanding()
        {
            // An ineligible unit has target 0, and 1 s closes the 0.5 gap completely.
            Assert.Equal(0f, HopliteCrouchRules.Step(0.5f, 1.5f, false, true, true, 1f), 5);
        }

        [Fact]
        public void InvalidInputLeavesTheContributionUnchanged()
        {
            // A zero time step returns the current 0.3 untouched, and so does a NaN body scale.
            Assert.Equal(0.3f, HopliteCrouchRules.Step(0.3f, 1.5f, true, true, true, 0f));
            Assert.Equal(0.3f, HopliteCrouchRules.Step(0.3f, float.NaN, true, true, true, 0.02f));
        }

        [Fact]
        public void CrouchNeedsAShieldAndACoverCue()
        {
            Assert.True(HopliteCrouchRules.ShouldCrouch(true, true, true, false, false, false, true, true, false));
            // With the seventh flag off the crouch is refused, even though the ninth flag is now
            // on.
            Assert.False(HopliteCrouchRules.ShouldCrouch(true, true, true, false, false, false, false, true, true));
            // The eighth flag off also refuses it.
            Assert.False(HopliteCrouchRules.ShouldCrouch(true, true, true, false, false, false, true, false, false));
            // Setting the fourth flag blocks the crouch that the first case allowed.
            Assert.False(HopliteCrouchRules.ShouldCrouch(true, true, true, true, false, false, true, true, false));
        }
    }
}
