/*
 * Checks ShieldCohesionMath: which rear ranks hold at contact, the flat capped slot correction and
 * its NaN handling, the holding gain that is written once and tracked against a stored original,
 * the tolerance used to decide on a restore, and the lateral spring with slack and a clamp.
 */
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class ShieldCohesionMathTests
    {
        [Fact]
        public void OnlyUndisturbedRearRanksHoldAtContact()
        {
            // Rank 0 never holds while rank 1 does; for rank 2 either the fourth or the fifth flag
            // set prevents holding.
            Assert.True(ShieldCohesionMath.ShouldHoldRearRankAtContact(true, true, 1, false, false, true, false));
            Assert.False(ShieldCohesionMath.ShouldHoldRearRankAtContact(true, true, 0, false, false, true, false));
            Assert.False(ShieldCohesionMath.ShouldHoldRearRankAtContact(true, true, 2, false, true, true, false));
            Assert.False(ShieldCohesionMath.ShouldHoldRearRankAtContact(true, true, 2, true, false, true, false));
        }

        [Fact]
        public void SlotCorrectionIsFlatAndCapped()
        {
            // (3,0,4) * gain 2 = (6,0,8), length 10, capped at 5.
            Vector3 correction = ShieldCohesionMath.BuildMarchSlotCorrection(new Vector3(3f, 7f, 4f), 2f, 5f);
            Assert.Equal(3f, correction.x, 4);
            Assert.Equal(0f, correction.y);
            Assert.Equal(4f, correction.z, 4);
            // A NaN in y is discarded along with y, leaving (1,0,0) times 2; a NaN in x makes the
            // whole correction zero.
            Assert.Equal(new Vector3(2f, 0f, 0f), ShieldCohesionMath.BuildMarchSlotCorrection(new Vector3(1f, float.NaN, 0f), 2f, 5f));
            Assert.Equal(Vector3.zero, ShieldCohesionMath.BuildMarchSlotCorrection(new Vector3(float.NaN, 0f, 0f), 2f, 5f));
        }

        [Fact]
        public void HoldingGainIsAppliedOnceAndNeverStacks()
        {
            // With no earlier write, 4 is stored as the original and 2 is written.
            float first = ShieldCohesionMath.ApplyHoldingGain(4f, 0f, 0f, false, 0.5f, out float original);
            Assert.Equal(2f, first);
            Assert.Equal(4f, original);

            // When the current value equals the last written 2, the gain is not applied again, so
            // the result stays 2 rather than 1 and the original 4 is kept.
            float again = ShieldCohesionMath.ApplyHoldingGain(first, original, first, true, 0.5f, out float kept);
            Assert.Equal(2f, again);
            Assert.Equal(4f, kept);
        }

        [Fact]
        public void NewVanillaValueBecomesTheOriginal()
        {
            // A current 6 that differs from the written 2 is treated as a new original, so it is
            // scaled to 3.
            float scaled = ShieldCohesionMath.ApplyHoldingGain(6f, 4f, 2f, true, 0.5f, out float original);
            Assert.Equal(3f, scaled);
            Assert.Equal(6f, original);
        }

        [Fact]
        public void RestoreOnlyWhenVanillaLeftTheWrittenValue()
        {
            // A float difference of about 1e-7 counts as unchanged and allows a restore; 0.1 does
            // not.
            Assert.True(ShieldCohesionMath.ShouldRestoreHoldingMultiplier(2.0000001f, 2f));
            Assert.False(ShieldCohesionMath.ShouldRestoreHoldingMultiplier(2.1f, 2f));
        }

        [Fact]
        public void LateralSpringActsOnlyBeyondTheSlackAndIsClamped()
        {
            // Error 1.5 past slack 0.5, spring 10, velocity 2, damping 1: -12, clamped to -8.
            Assert.Equal(-8f, ShieldCohesionMath.LateralAcceleration(1.5f, 2f, 0.5f, 10f, 1f, 8f));
            // A limit of -8 gives the same result as 8, so the limit's magnitude is used.
            Assert.Equal(-8f, ShieldCohesionMath.LateralAcceleration(1.5f, 2f, 0.5f, 10f, 1f, -8f));
            // -1 is 0.5 past the slack on the negative side, times spring 10 gives +5 with no
            // velocity.
            Assert.Equal(5f, ShieldCohesionMath.LateralAcceleration(-1f, 0f, 0.5f, 10f, 1f, 8f), 5);
            // Inside the slack the result is 0 even with velocity 5, so damping does not act
            // there.
            Assert.Equal(0f, ShieldCohesionMath.LateralAcceleration(0.4f, 5f, 0.5f, 10f, 1f, 8f));
        }
    }
}
