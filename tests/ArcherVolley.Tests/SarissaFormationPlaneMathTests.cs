/*
 * Tests the yaw correction that keeps a shaft in the formation plane. The error is measured on the
 * flattened directions. It is ignored inside a dead zone, scaled by a gain and clamped. A
 * near-vertical or reversed shaft gets 0.
 */
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SarissaFormationPlaneMathTests
    {
        private static Vector3 Yawed(float degrees)
        {
            // Turns forward about up by the given degrees.
            return Quaternion.AngleAxis(degrees, Vector3.up) * Vector3.forward;
        }

        [Fact]
        public void CorrectionAppliedAboutUpTurnsTheShaftTowardTheHeading()
        {
            foreach (float side in new[] { 30f, -30f })
            {
                float correction = SarissaFormationPlaneMath.CorrectionDegrees(Vector3.forward, Yawed(side), 0.5f, 0.2f, 4f);
                // 30 degrees * 0.2 = 6, clamped to 4; the caller rotates by AngleAxis(correction, up).
                Assert.Equal(4f, Mathf.Abs(correction), 4);
                Vector3 turned = Quaternion.AngleAxis(correction, Vector3.up) * Vector3.forward;
                // 30 - 4 leaves 26 degrees on both sides, so the sign turns the shaft toward the
                // heading.
                Assert.Equal(26f, Vector3.Angle(turned, Yawed(side)), 2);
            }
        }

        [Fact]
        public void SmallErrorIsScaledByGain()
        {
            // 10 × 0.2 = 2, below the cap of 4.
            Assert.Equal(2f, SarissaFormationPlaneMath.CorrectionDegrees(Vector3.forward, Yawed(10f), 0.5f, 0.2f, 4f), 3);
        }

        [Fact]
        public void ErrorInsideTheDeadZoneIsIgnored()
        {
            // 0.4 degrees is under the 0.5 dead zone.
            Assert.Equal(0f, SarissaFormationPlaneMath.CorrectionDegrees(Vector3.forward, Yawed(0.4f), 0.5f, 0.4f, 3f));
        }

        [Fact]
        public void TiltIsIgnoredButNearVerticalOrReversedShaftsGetNothing()
        {
            // (0,5,1) still reads as facing forward once its height is dropped.
            Assert.Equal(2f, SarissaFormationPlaneMath.CorrectionDegrees(new Vector3(0f, 5f, 1f), Yawed(10f), 0.5f, 0.2f, 4f), 3);
            // This shaft is almost vertical, so it gets 0 even at 45 degrees.
            Assert.Equal(0f, SarissaFormationPlaneMath.CorrectionDegrees(new Vector3(0.01f, 1f, 0.03f), Yawed(45f), 0.5f, 0.2f, 4f));
            // A reversed heading gets 0.
            Assert.Equal(0f, SarissaFormationPlaneMath.CorrectionDegrees(Vector3.forward, Vector3.back, 0.5f, 0.2f, 4f));
        }
    }
}
