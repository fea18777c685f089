/*
 * Checks the lease rules for letting friendly bodies pass one another, the scoping of group ids,
 * and the rear seats GenericCasualtySlotGrid adds. Lease starts from arguments that all grant and
 * changes one at a time, so each refusal isolates a single condition.
 */
using System.Linq;
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class FriendlyBodyPassageRulesTests
    {
        private const int Group = 2000005;

        // The argument shape FriendlyBodyPassageRelief.ConsiderPair uses, with every fact granting.
        private static bool Lease(int groupId = Group, int blockerTeam = 1, bool bothLive = true,
            bool touching = true, bool pairIgnored = false)
        {
            // Only the group id, blocker team, bothLive, touching and pairIgnored vary; every
            // other argument stays fixed.
            return FriendlyBodyPassageRules.CanLease(groupId, Group, Group, 1, blockerTeam, true,
                bothLive: bothLive, false, false, touching, false, pairIgnored: pairIgnored);
        }

        [Fact]
        public void CanLease_GrantsAStalledTouchingSameTeamPairOfTheGroup()
        {
            Assert.True(Lease());
        }

        [Fact]
        public void CanLease_RefusesAPairAlreadyIgnored()
        {
            Assert.False(Lease(pairIgnored: true));
        }

        [Fact]
        public void CanLease_RefusesUnlessBothBodiesLive()
        {
            Assert.False(Lease(bothLive: false));
        }

        [Fact]
        public void CanLease_RefusesAnotherTeamsBlocker()
        {
            // A blocker on team 2 is refused, while team 1 is granted.
            Assert.False(Lease(blockerTeam: 2));
        }

        [Fact]
        public void CanLease_RefusesTheOutOfRangeGroupId()
        {
            // Group id -1 in all three id positions is refused even with every other fact
            // granting.
            Assert.False(FriendlyBodyPassageRules.CanLease(-1, -1, -1, 1, 1, true,
                bothLive: true, false, false, true, false, pairIgnored: false));
        }

        [Fact]
        public void ShouldRefreshLease_NeedsAStalledMoverInContact()
        {
            // Touching is not enough when the first flag is false.
            Assert.True(FriendlyBodyPassageRules.ShouldRefreshLease(true, touching: true));
            Assert.False(FriendlyBodyPassageRules.ShouldRefreshLease(false, touching: true));
        }

        [Fact]
        public void ScopedGroupId_GivesGenericBattleOrderGroupsTheirOwnScope()
        {
            int generic = FriendlyBodyPassageRelief.ScopedGroupId(FriendlyBodyPassageRelief.GroupKind.GenericCab, 45);

            // Generic group 45 becomes 3000045, and kind 2 with the same 45 gives a different id,
            // so the two kinds do not share ids.
            Assert.Equal(3000045, generic);
            Assert.NotEqual(FriendlyBodyPassageRelief.ScopedGroupId(2, 45), generic);
        }

        [Fact]
        public void ExpandRearSeats_FillsTheGapsOfARearRowShiftedLeftAndNoSeatPastTheFormation()
        {
            // Front row at laterals 0, 1, 2; the rear row stands at -1 and 1, so its columns are
            // -1 and 1 and the formation spans columns -1 to 2.
            var seats = GenericCasualtySlotGrid.ExpandRearSeats(
                new[] { 2f, 2f, 2f, 1f, 1f }, new[] { 0f, 1f, 2f, -1f, 1f }, 1f, 1f);

            // Rear columns span -1 to 2; -1 and 1 are taken, so seats go only to columns 0 and 2
            // and none past column 2.
            Assert.Equal(new[] { 0f, 2f }, seats.Select(seat => seat.Lateral).ToArray());
            Assert.All(seats, seat => Assert.Equal(1f, seat.Depth));
        }
    }
}
