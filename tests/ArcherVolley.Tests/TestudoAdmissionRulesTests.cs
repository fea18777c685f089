/*
 * Checks two boolean admission rules in TestudoAdmissionRules by passing fixed flag combinations
 * and asserting the expected verdict for each.
 */
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class TestudoAdmissionRulesTests
    {
        [Fact]
        public void TowerItemCountsOnlyWhenHeldAndEquipped()
        {
            // Only the all-true case passes; the next cases clear the third flag and then the
            // first, while the second flag stays true in every case.
            Assert.True(TestudoAdmissionRules.IsHeldExactTowerItem(true, true, true));
            Assert.False(TestudoAdmissionRules.IsHeldExactTowerItem(true, true, false));
            Assert.False(TestudoAdmissionRules.IsHeldExactTowerItem(false, true, true));
        }

        [Fact]
        public void OneHandedGuardNeverAppliesToTowerHolders()
        {
            // The only passing case has the third flag false; setting it true, or clearing the
            // first or fourth flag, makes the result false.
            Assert.True(TestudoAdmissionRules.IsOptionalOneHandedGuard(true, true, false, true));
            Assert.False(TestudoAdmissionRules.IsOptionalOneHandedGuard(true, true, true, true));
            Assert.False(TestudoAdmissionRules.IsOptionalOneHandedGuard(false, true, false, true));
            Assert.False(TestudoAdmissionRules.IsOptionalOneHandedGuard(true, true, false, false));
        }
    }
}
