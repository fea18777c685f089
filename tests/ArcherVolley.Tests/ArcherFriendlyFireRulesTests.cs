/*
 * Checks ArcherFriendlyFireRules, which splits allied hits by distance from the arrow's launch
 * point. Within the radius a hit is suppressed, and beyond it the hit is temporarily permitted; no
 * case here gets both. Enemies, the shooter, a missing origin and NaN input get neither, and
 * neither do unknown teams, which are checked for suppression only. ShouldTrackProjectile is
 * tested on its own.
 */
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class ArcherFriendlyFireRulesTests
    {
        // The patch protects allies within 5 m of the launch point.
        private static bool Suppress(float x, float y, float z, int targetTeam = 1, bool targetIsShooter = false,
            bool hasOrigin = true, bool teamsKnown = true)
        {
            // Shooter team 1 is set against targetTeam, with the launch point at the origin and a
            // 5 m radius; teamsKnown feeds both the second and the fourth argument, so one flag
            // marks both teams unknown.
            return ArcherFriendlyFireRules.ShouldSuppressHit(true, teamsKnown, 1, teamsKnown, targetTeam,
                targetIsShooter, hasOrigin, 0f, 0f, 0f, x, y, z, 5f);
        }

        private static bool Permit(float x, float y, float z, int targetTeam = 1, bool targetIsShooter = false,
            bool hasOrigin = true)
        {
            // Both team flags are fixed true here, so permission is never tried with unknown
            // teams.
            return ArcherFriendlyFireRules.ShouldTemporarilyPermitFarFriendlyHit(true, true, 1, true, targetTeam,
                targetIsShooter, hasOrigin, 0f, 0f, 0f, x, y, z, 5f);
        }

        [Fact]
        public void AllyHitExactlyAtTheRadiusIsSuppressedNotPermitted()
        {
            // (3,0,4) is 5 m from the launch point: squared 25 equals the bound.
            Assert.True(Suppress(3f, 0f, 4f));
            Assert.False(Permit(3f, 0f, 4f));
        }

        [Fact]
        public void AllyHitBeyondTheRadiusIsPermittedNotSuppressed()
        {
            // 6 m squared is 36, past the bound of 25.
            Assert.False(Suppress(6f, 0f, 0f));
            Assert.True(Permit(6f, 0f, 0f));
        }

        [Fact]
        public void EnemiesAndTheShooterHimselfAreLeftToTheGame()
        {
            Assert.False(Suppress(1f, 0f, 0f, targetTeam: 2));
            Assert.False(Permit(9f, 0f, 0f, targetTeam: 2));
            Assert.False(Suppress(1f, 0f, 0f, targetIsShooter: true));
            Assert.False(Permit(9f, 0f, 0f, targetIsShooter: true));
        }

        [Fact]
        public void UnknownTeamsAreNeverTreatedAsAllies()
        {
            Assert.False(Suppress(1f, 0f, 0f, teamsKnown: false));
        }

        [Fact]
        public void MissingOriginOrBadNumbersGiveNeitherSuppressionNorPermission()
        {
            Assert.False(Suppress(1f, 0f, 0f, hasOrigin: false));
            Assert.False(Permit(9f, 0f, 0f, hasOrigin: false));
            Assert.False(Suppress(float.NaN, 0f, 0f));
            Assert.False(Permit(float.NaN, 0f, 0f));
            // A radius of -1 with the ally at 9 m gives no permission, even though 9 m lies beyond
            // it.
            Assert.False(ArcherFriendlyFireRules.ShouldTemporarilyPermitFarFriendlyHit(true, true, 1, true, 1,
                false, true, 0f, 0f, 0f, 9f, 0f, 0f, -1f));
        }

        [Fact]
        public void OnlyArcherShotsWithShooterAndHandlerAreTracked()
        {
            // Only the first or the second flag is ever made false; the third is always passed
            // true.
            Assert.True(ArcherFriendlyFireRules.ShouldTrackProjectile(true, true, true));
            Assert.False(ArcherFriendlyFireRules.ShouldTrackProjectile(true, false, true));
            Assert.False(ArcherFriendlyFireRules.ShouldTrackProjectile(false, true, true));
        }
    }
}
