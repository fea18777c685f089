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
            Assert.False(Lease(blockerTeam: 2));
        }

        [Fact]
        public void CanLease_RefusesTheOutOfRangeGroupId()
        {
            Assert.False(FriendlyBodyPassageRules.CanLease(-1, -1, -1, 1, 1, true,
                bothLive: true, false, false, true, false, pairIgnored: false));
        }

        [Fact]
        public void ShouldRefreshLease_NeedsAStalledMoverInContact()
        {
            Assert.True(FriendlyBodyPassageRules.ShouldRefreshLease(true, touching: true));
            Assert.False(FriendlyBodyPassageRules.ShouldRefreshLease(false, touching: true));
        }

        [Fact]
        public void ScopedGroupId_GivesGenericBattleOrderGroupsTheirOwnScope()
        {
            int generic = FriendlyBodyPassageRelief.ScopedGroupId(FriendlyBodyPassageRelief.GroupKind.GenericCab, 45);

            Assert.Equal(3000045, generic);
            Assert.NotEqual(FriendlyBodyPassageRelief.ScopedGroupId(2, 45), generic);
        }
    }
}
