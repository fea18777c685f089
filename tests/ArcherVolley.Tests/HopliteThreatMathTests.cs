/*
 * Tests the projectile threat maths with exact vectors. Overhead detection looks at how steeply a
 * velocity descends. The overhead hold is judged from the threat time, the current time and a
 * grace period. The response choice ranks overhead above aim. TryEvaluate finds when and by how
 * much a projectile passes a target, and refuses those that recede or fall outside its limits.
 */
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class HopliteThreatMathTests
    {
        [Fact]
        public void SteepFastDescentIsOverhead()
        {
            // (3,-4,0) descends at 0.8 of its speed.
            Assert.True(HopliteThreatMath.IsOverheadTrajectory(new Vector3(3f, -4f, 0f), 0.5f));
            // (4,-2,0) descends at 2/√20, about 0.45 of its speed, below 0.5.
            Assert.False(HopliteThreatMath.IsOverheadTrajectory(new Vector3(4f, -2f, 0f), 0.5f));
            // A rising velocity is never overhead.
            Assert.False(HopliteThreatMath.IsOverheadTrajectory(new Vector3(3f, 4f, 0f), 0.5f));
            // Straight down at speed 2 is refused, so a steep fraction alone is not enough.
            Assert.False(HopliteThreatMath.IsOverheadTrajectory(new Vector3(0f, -2f, 0f), 0.5f));
        }

        [Fact]
        public void OverheadHoldLastsTheGraceWindowAndIgnoresFutureThreats()
        {
            // Threat time 10 plus grace 1 reaches the current time 11 exactly, so the hold is
            // inclusive.
            Assert.True(HopliteThreatMath.ShouldHoldOverhead(10f, 11f, 1f));
            Assert.False(HopliteThreatMath.ShouldHoldOverhead(10f, 11.01f, 1f));
            // A threat time later than the current time is refused even with a wide grace of 5.
            Assert.False(HopliteThreatMath.ShouldHoldOverhead(12f, 11f, 5f));
        }

        [Fact]
        public void OverheadOutranksAim()
        {
            // Both second and third flags set still give Overhead.
            Assert.Equal(HopliteThreatResponse.Overhead, HopliteThreatMath.SelectResponse(false, true, true));
            Assert.Equal(HopliteThreatResponse.Aim, HopliteThreatMath.SelectResponse(false, false, true));
            Assert.Equal(HopliteThreatResponse.None, HopliteThreatMath.SelectResponse(false, false, false));
        }

        [Fact]
        public void ProjectileHeadingStraightAtTheTargetIsAThreat()
        {
            // Offset (10,0,0) at velocity (20,0,0): closest at 0.5 s with no miss.
            Assert.True(HopliteThreatMath.TryEvaluate(Vector3.zero, new Vector3(20f, 0f, 0f), new Vector3(10f, 0f, 0f),
                30f, 2f, 1f, 5f, out float time, out float miss));
            // 10 m at 20 m/s gives closest approach at 0.5 s.
            Assert.Equal(0.5f, time, 5);
            Assert.Equal(0f, miss, 5);
        }

        [Fact]
        public void RecedingFarOrWideProjectilesAreNoThreat()
        {
            Vector3 target = new Vector3(10f, 0f, 0f);
            // A velocity away from the target returns false and reports an infinite miss.
            Assert.False(HopliteThreatMath.TryEvaluate(Vector3.zero, new Vector3(-20f, 0f, 0f), target,
                30f, 2f, 1f, 5f, out _, out float miss));
            Assert.Equal(float.PositiveInfinity, miss);
            // Lowering the fourth value from 30 to 9 refuses the same straight shot.
            Assert.False(HopliteThreatMath.TryEvaluate(Vector3.zero, new Vector3(20f, 0f, 0f), target,
                9f, 2f, 1f, 5f, out _, out _));
            // A fifth value of 0.4 is below the 0.5 s approach time and refuses it too.
            Assert.False(HopliteThreatMath.TryEvaluate(Vector3.zero, new Vector3(20f, 0f, 0f), target,
                30f, 0.4f, 1f, 5f, out _, out _));
            // Aimed 3 m to the side: the miss of about 2.9 m exceeds 1 m.
            Assert.False(HopliteThreatMath.TryEvaluate(Vector3.zero, new Vector3(20f, 0f, 6f), target,
                30f, 2f, 1f, 5f, out _, out _));
        }
    }
}
