/*
 * Tests how a phalanx picks and commits a heading. TryFindMajority sorts enemy positions into
 * sectors around an origin and returns a flattened direction only when one cluster dominates.
 * UpdateTarget carries state through ref arguments across calls. It commits a turn only after a
 * candidate has held long enough, and it ignores small angles. ShouldEngage and TravelDirection
 * choose whether to engage and which way to move.
 */
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class PhalanxHeadingMathTests
    {
        private static bool Majority(out Vector3 candidate, params Vector3[] positions)
        {
            // Fresh scratch arrays of SectorCount length go in on each call, with the world origin
            // as the centre.
            return PhalanxHeadingMath.TryFindMajority(positions, Vector3.zero,
                new int[PhalanxHeadingMath.SectorCount], new Vector2[PhalanxHeadingMath.SectorCount], out candidate);
        }

        [Fact]
        public void ClusterOfEnemiesGivesTheirDirection()
        {
            // Three enemies lie roughly along +x and one lies elsewhere. The candidate comes back
            // near +x, with its y flattened to 0.
            Assert.True(Majority(out Vector3 candidate, new Vector3(10f, 3f, 1f), new Vector3(10f, 0f, -1f),
                new Vector3(12f, 0f, 0f), new Vector3(-3f, 0f, -10f)));
            Assert.True(candidate.x > 0.99f);
            Assert.Equal(0f, candidate.y);
        }

        [Fact]
        public void OpposedEqualGroupsOrASingleEnemyGiveNoMajority()
        {
            // Two equal groups on opposite sides give no majority.
            Assert.False(Majority(out _, new Vector3(10f, 0f, 0f), new Vector3(10f, 0f, 1f),
                new Vector3(-10f, 0f, 0f), new Vector3(-10f, 0f, 1f)));
            // Two enemies along +x, one only 0.05 m from the origin, still give no majority.
            Assert.False(Majority(out _, new Vector3(10f, 0f, 0f), new Vector3(0.05f, 0f, 0f)));
        }

        [Fact]
        public void TurnCommitsOnlyAfterTheCandidateHoldsForStableSeconds()
        {
            Vector3 heading = Vector3.forward;
            // 40 degrees off the heading, well past the 8 degrees that the deadband test turns
            // down.
            Vector3 candidate = Quaternion.AngleAxis(40f, Vector3.up) * Vector3.forward;
            Vector3 target = Vector3.zero, pending = Vector3.zero, evidence = Vector3.zero;
            // since = -1 is the no-pending value, which the deadband test expects to stay
            // unchanged.
            float since = -1f;
            bool hasTarget = false;

            // First sight at time 10 only starts the wait, and the target stays on the heading.
            PhalanxHeadingMath.UpdateTarget(heading, candidate, ref target, ref pending, ref since, ref hasTarget,
                ref evidence, 10f, 1.25f, 10f, 5f);
            Assert.False(hasTarget);
            Assert.Equal(heading, target);

            // At 11, only 1 s has passed, short of the 1.25 s hold.
            PhalanxHeadingMath.UpdateTarget(heading, candidate, ref target, ref pending, ref since, ref hasTarget,
                ref evidence, 11f, 1.25f, 10f, 5f);
            Assert.False(hasTarget);

            // At 11.3, 1.3 s of holding meets the 1.25 s requirement and commits the turn.
            PhalanxHeadingMath.UpdateTarget(heading, candidate, ref target, ref pending, ref since, ref hasTarget,
                ref evidence, 11.3f, 1.25f, 10f, 5f);
            Assert.True(hasTarget);
            Assert.True(Vector3.Angle(target, candidate) < 0.01f);

            // Once the group faces the candidate the target clears back to the heading.
            PhalanxHeadingMath.UpdateTarget(candidate, candidate, ref target, ref pending, ref since, ref hasTarget,
                ref evidence, 12f, 1.25f, 10f, 5f);
            Assert.False(hasTarget);
            Assert.Equal(candidate, target);
        }

        [Fact]
        public void CandidateInsideTheDeadbandNeedsNoTurn()
        {
            // 8 degrees off forward.
            Vector3 candidate = Quaternion.AngleAxis(8f, Vector3.up) * Vector3.forward;
            Vector3 target = Vector3.zero, pending = Vector3.zero, evidence = Vector3.zero;
            float since = -1f;
            bool hasTarget = false;
            PhalanxHeadingMath.UpdateTarget(Vector3.forward, candidate, ref target, ref pending, ref since,
                ref hasTarget, ref evidence, 10f, 1.25f, 10f, 5f);
            // No wait starts, so since stays -1 and the target takes the heading.
            Assert.Equal(-1f, since);
            Assert.Equal(Vector3.forward, target);
        }

        [Fact]
        public void CloseEnemyOutsideTheMajorityDoesNotStopTheGroup()
        {
            // A close enemy at 1 within range 2 does not engage while the fifth flag is set, and
            // clearing that flag engages.
            Assert.False(PhalanxHeadingMath.ShouldEngage(false, 0f, true, 1f, true, 2f));
            Assert.True(PhalanxHeadingMath.ShouldEngage(false, 0f, true, 1f, false, 2f));
            // The first flag with distance 2 at range 2 engages even with the fifth flag set.
            Assert.True(PhalanxHeadingMath.ShouldEngage(true, 2f, true, 1f, true, 2f));
            // With every flag off the result is still true.
            Assert.True(PhalanxHeadingMath.ShouldEngage(false, 0f, false, 0f, false, 2f));
        }

        [Fact]
        public void TravelPrefersMajorityThenNearestEnemyThenHeading()
        {
            Vector3 heading = Vector3.back;
            // A nonzero fourth argument (2,1,0) wins and comes back flattened and normalised to
            // +x.
            Assert.Equal(Vector3.right, PhalanxHeadingMath.TravelDirection(heading, new Vector3(0f, 0f, 5f), true,
                new Vector3(2f, 1f, 0f)));
            // With a zero fourth argument, the second argument (0,3,5) is used, flattened to +z.
            Assert.Equal(Vector3.forward, PhalanxHeadingMath.TravelDirection(heading, new Vector3(0f, 3f, 5f), true,
                Vector3.zero));
            // With the flag off and a zero fourth argument, the result falls back to the heading.
            Assert.Equal(heading, PhalanxHeadingMath.TravelDirection(heading, new Vector3(0f, 0f, 5f), false,
                Vector3.zero));
        }
    }
}
