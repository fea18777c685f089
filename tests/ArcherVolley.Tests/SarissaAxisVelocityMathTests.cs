/*
 * Tests the angular velocity step that turns a pike axis toward a target axis. The step uses a
 * proportional rate about the turn axis with damping of the current lateral rate. It keeps spin
 * about the axis itself and limits the change per step by an acceleration. A speed cap applies
 * only when the rate started within it. Degenerate input returns the velocity unchanged.
 */
using System;
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SarissaAxisVelocityMathTests
    {
        // A target tilted 0.5 rad from up toward +x; the turn axis is then -z.
        private static readonly Vector3 Tilted = new Vector3((float)Math.Sin(0.5), (float)Math.Cos(0.5), 0f);

        /// <summary>
        /// Defaults give a response of 4, damping of 0.5 and a 0.02 s step. The acceleration of
        /// 1000 allows a change of 20 rad/s per step, so the first tests are not limited by it.
        /// </summary>
        private static Vector3 Step(Vector3 current, Vector3 target, Vector3 angular, float response = 4f,
            float damping = 0.5f, float maximumSpeed = 10f, float maximumAcceleration = 1000f, float dt = 0.02f)
        {
            return SarissaAxisVelocityMath.CalculateStep(current, target, angular, dt, response, damping,
                maximumSpeed, maximumAcceleration);
        }

        [Fact]
        public void DampedProportionalRateAboutTheTurnAxis()
        {
            // Angle 0.5 * rate 4 less lateral rate 1 * damping 0.5 gives 1.5 rad/s.
            Vector3 result = Step(Vector3.up, Tilted, new Vector3(0f, 0f, -1f));
            // The tilt lies in the x-y plane, so the correction is purely about z and x stays 0.
            Assert.Equal(0f, result.x, 4);
            Assert.Equal(-1.5f, result.z, 4);
        }

        [Fact]
        public void ResultTurnsTheAxisTowardTheTarget()
        {
            Vector3 result = Step(Vector3.up, Tilted, Vector3.zero);
            // The axis moves at angularVelocity x axis.
            Assert.True(Vector3.Dot(Vector3.Cross(result, Vector3.up), Tilted) > 0f);
        }

        [Fact]
        public void SpinAboutTheBodysOwnAxisIsKept()
        {
            Vector3 result = Step(Vector3.up, Tilted, new Vector3(0f, 5f, 0f));
            // The 5 rad/s spin about y, the current axis, survives unchanged.
            Assert.Equal(5f, result.y, 4);
        }

        [Fact]
        public void ChangePerStepIsLimitedByAcceleration()
        {
            // 20 rad/s^2 over 0.02 s allows 0.4 rad/s.
            Vector3 result = Step(Vector3.up, Tilted, Vector3.zero, response: 100f, maximumAcceleration: 20f);
            Assert.Equal(0.4f, result.magnitude, 4);
        }

        [Fact]
        public void SpeedCapAppliesOnlyToARateThatStartedWithinIt()
        {
            // Response 100 asks for 50 rad/s. The acceleration allows 20 per step, and the cap of
            // 3 trims the result.
            Vector3 capped = Step(Vector3.up, Tilted, Vector3.zero, response: 100f, maximumSpeed: 3f);
            Assert.Equal(3f, capped.magnitude, 4);

            Vector3 fast = Step(Vector3.up, Tilted, new Vector3(0f, 0f, -10f), response: 100f, maximumSpeed: 3f,
                maximumAcceleration: 20f);
            // Starting at 10 rad/s, above the cap of 3, the result of 9.6 shows no cap. It lies
            // 0.4 from the start, the acceleration limit of 20 × 0.02.
            Assert.Equal(9.6f, fast.magnitude, 4);
        }

        [Fact]
        public void OppositeAxesOrInvalidStepLeaveTheVelocity()
        {
            Vector3 angular = new Vector3(1f, 2f, 3f);
            // Opposite axes have no single turn axis, so the velocity comes back unchanged. A zero
            // step or a zero current axis also returns it unchanged.
            Assert.Equal(angular, Step(Vector3.up, Vector3.down, angular));
            Assert.Equal(angular, Step(Vector3.up, Tilted, angular, dt: 0f));
            Assert.Equal(angular, Step(Vector3.zero, Tilted, angular));
        }

        [Fact]
        public void ApplyStepLeavesLinearVelocity()
        {
            Vector3 linear = new Vector3(1f, 2f, 3f);
            Vector3 angular = Vector3.zero;
            // ApplyStep leaves the linear velocity alone and writes to the angular velocity what
            // CalculateStep returns.
            SarissaAxisVelocityMath.ApplyStep(ref linear, ref angular, Vector3.up, Tilted, 0.02f, 4f, 0.5f, 10f, 1000f);
            Assert.Equal(new Vector3(1f, 2f, 3f), linear);
            Assert.Equal(Step(Vector3.up, Tilted, Vector3.zero), angular);
        }
    }
}
