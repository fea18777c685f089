/*
 * Checks BallisticArcSolver against a stepped replay of flight. Launch velocities from
 * TrySolveBallisticRoots must carry the arrow to within 0.1 m of the target, or of a moving
 * target's position at arrival, both without drag and with it. ChooseVolleyRoot and
 * EstimateArrivalDirection get cases of their own.
 */
using ArcherVolley;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class BallisticArcSolverTests
    {
        private const float Step = 0.02f;

        // Replays the stepped flight the solver models: gravity is added, the arrow moves by
        // velocity * step (the last step shortened), then drag scales the velocity.
        private static Vector3 Fly(Vector3 start, Vector3 velocity, float duration, float gravity,
            float drag, bool useYDrag)
        {
            Vector3 position = start;
            // Ceiling keeps the whole duration: 0.05 s takes steps of 0.02, 0.02 and 0.01.
            int steps = Mathf.CeilToInt(duration / Step);
            for (int i = 0; i < steps; i++)
            {
                velocity += Vector3.down * (gravity * Step);
                float step = Mathf.Min(Step, duration - i * Step);
                position += velocity * step;
                // Each step scales horizontal velocity by 1 - step × drag, so drag 0.5 over 0.02 s
                // keeps 99%; vertical velocity is scaled only when useYDrag is set.
                velocity.x -= velocity.x * step * drag;
                velocity.z -= velocity.z * step * drag;
                if (useYDrag) velocity.y -= velocity.y * step * drag;
            }
            return position;
        }

        [Fact]
        public void VacuumRootsBothLandOnTheTargetAtLaunchSpeed_HighOneLater()
        {
            Vector3 target = new Vector3(30f, 0f, 0f);
            // 30 m at 35 m/s under 9.81 is well inside the vacuum reach of 35² / 9.81 ≈ 125 m, so
            // both a flat root and a lofted root exist.
            Assert.True(BallisticArcSolver.TrySolveBallisticRoots(Vector3.zero, target, Vector3.zero,
                35f, 9.81f, 0f, false, out Vector3 low, out float lowTime, out Vector3 high, out float highTime));

            Assert.True(lowTime > 0f && highTime > lowTime);
            Assert.True(high.y > low.y);
            Assert.Equal(35f, low.magnitude, 2);
            Assert.Equal(35f, high.magnitude, 2);
            Assert.True(Vector3.Distance(Fly(Vector3.zero, low, lowTime, 9.81f, 0f, false), target) < 0.1f);
            Assert.True(Vector3.Distance(Fly(Vector3.zero, high, highTime, 9.81f, 0f, false), target) < 0.1f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DragRootFollowsTheSteppedDragModel(bool useYDrag)
        {
            // Start and target differ on all three axes, with the target 1.5 m higher.
            Vector3 start = new Vector3(1f, 1.5f, -2f);
            Vector3 target = new Vector3(26f, 3f, 3f);
            Assert.True(BallisticArcSolver.TrySolveBallisticRoots(start, target, Vector3.zero,
                45f, 9.81f, 0.5f, useYDrag, out Vector3 low, out float lowTime, out _, out _));

            // Only the low root is replayed under drag; the high outputs are discarded.
            Assert.True(Vector3.Distance(Fly(start, low, lowTime, 9.81f, 0.5f, useYDrag), target) < 0.1f);
        }

        [Fact]
        public void MovingTargetIsLedToWhereItWillBeAtArrival()
        {
            Vector3 target = new Vector3(20f, 0f, 0f);
            Vector3 targetVelocity = new Vector3(0f, 0f, 3f);
            Assert.True(BallisticArcSolver.TrySolveBallisticRoots(Vector3.zero, target, targetVelocity,
                35f, 9.81f, 0f, false, out Vector3 low, out float lowTime, out _, out _));

            // The aim point is where the target is after lowTime of moving 3 m/s sideways.
            Vector3 arrival = target + targetVelocity * lowTime;
            Assert.True(Vector3.Distance(Fly(Vector3.zero, low, lowTime, 9.81f, 0f, false), arrival) < 0.1f);
        }

        [Fact]
        public void TargetBeyondReachHasNoRoot()
        {
            // 400 m is beyond the 125 m vacuum reach, so there is no root and every output is
            // zeroed.
            Assert.False(BallisticArcSolver.TrySolveBallisticRoots(Vector3.zero, new Vector3(400f, 0f, 0f),
                Vector3.zero, 35f, 9.81f, 0f, false, out Vector3 low, out float lowTime, out Vector3 high,
                out float highTime));
            Assert.Equal(Vector3.zero, low);
            Assert.Equal(Vector3.zero, high);
            Assert.Equal(0f, lowTime);
            Assert.Equal(0f, highTime);
        }

        [Fact]
        public void VolleyRootTieGoesToLowAndNoClearArcFails()
        {
            // Equal values pick Low, a larger second value picks High, and two zeros fail.
            Assert.True(BallisticArcSolver.ChooseVolleyRoot(3, 3, out var tie));
            Assert.Equal(BallisticArcSolver.ArcRoot.Low, tie);
            Assert.True(BallisticArcSolver.ChooseVolleyRoot(1, 4, out var high));
            Assert.Equal(BallisticArcSolver.ArcRoot.High, high);
            Assert.False(BallisticArcSolver.ChooseVolleyRoot(0, 0, out _));
        }

        [Fact]
        public void ArrivalDirectionPointsDownwardAfterTheApex()
        {
            // A real MoveTransform supplies gravity and drag; its GameObject is destroyed once the
            // direction has been computed.
            var projectile = new GameObject("arrow").AddComponent<MoveTransform>();
            projectile.gravity = 15f;
            projectile.drag = 0f;

            // Launch (20, 10, 0) for 2 s under gravity 15 arrives moving (20, -20, 0).
            Vector3 direction = BallisticArcSolver.EstimateArrivalDirection(projectile, new Vector3(20f, 10f, 0f), 2f);
            Object.DestroyImmediate(projectile.gameObject);

            // (20, -20, 0) normalised has components of ±1/√2, a 45° downward arrival.
            Assert.Equal(0.7071f, direction.x, 3);
            Assert.Equal(-0.7071f, direction.y, 3);
        }
    }
}
