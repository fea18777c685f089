/*
 * Pins three VolleyHandoffRules checks with chosen flag and object combinations: when an iterator
 * gets closed, when a launch may be marked, and whether a callback's plan is current.
 */
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class VolleyHandoffRulesTests
    {
        [Fact]
        public void OnlyAnIteratorNeitherLaunchedNorHandedOffIsClosed()
        {
            // Only false/false closes the iterator; either flag set to true keeps it open.
            Assert.True(VolleyHandoffRules.ShouldCloseIterator(false, false));
            Assert.False(VolleyHandoffRules.ShouldCloseIterator(false, true));
            Assert.False(VolleyHandoffRules.ShouldCloseIterator(true, false));
        }

        [Fact]
        public void LaunchIsMarkedOnceAndNeverAfterAbortOrClose()
        {
            Assert.True(VolleyHandoffRules.CanMarkLaunch(false, false, false));
            Assert.False(VolleyHandoffRules.CanMarkLaunch(true, false, false));
            Assert.False(VolleyHandoffRules.CanMarkLaunch(false, true, false));
            Assert.False(VolleyHandoffRules.CanMarkLaunch(false, false, true));
        }

        [Fact]
        public void CallbackWithoutPlanMatchesAnyPlanButAnotherPlanDoesNot()
        {
            object current = new object();
            // A null plan counts as current and the same instance matches, but a fresh object with
            // no state still fails.
            Assert.True(VolleyHandoffRules.IsCurrentPlan(current, null));
            Assert.True(VolleyHandoffRules.IsCurrentPlan(current, current));
            Assert.False(VolleyHandoffRules.IsCurrentPlan(current, new object()));
            // ConfirmsSpawnedDraw is checked for this one combination only, which must be
            // rejected.
            Assert.False(VolleyHandoffRules.ConfirmsSpawnedDraw(true, true, false));
        }
    }
}
