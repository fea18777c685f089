/*
 * Tests the elf guidance rules as pure functions: the roll window, the choice between the ordinary
 * and the intercept release velocity, when flight continues or ends, and how a predicted miss
 * becomes a capped per-axis correction.
 */
using ArcherVolley;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class ElfGuidanceRulesTests
    {
        [Fact]
        public void RollSucceedsOnlyForEligibleSamplesInZeroToPointNineNine()
        {
            // A roll succeeds in the half-open range [0, 0.99): 0.989 passes, 0.99 and -0.01 fail,
            // and an ineligible sample fails at any value.
            Assert.True(ElfGuidanceRules.IsSuccessfulRoll(0f, true));
            Assert.True(ElfGuidanceRules.IsSuccessfulRoll(0.989f, true));
            Assert.False(ElfGuidanceRules.IsSuccessfulRoll(0.99f, true));
            Assert.False(ElfGuidanceRules.IsSuccessfulRoll(-0.01f, true));
            Assert.False(ElfGuidanceRules.IsSuccessfulRoll(0.5f, false));
        }

        [Fact]
        public void NearZeroInterceptFallsBackToTheOrdinaryShot()
        {
            Vector3 ordinary = new Vector3(1f, 2f, 3f);
            Vector3 intercept = new Vector3(0f, 5f, 0f);
            Assert.Equal(intercept, ElfGuidanceRules.SelectReleaseVelocity(ordinary, intercept, true));
            Assert.Equal(ordinary, ElfGuidanceRules.SelectReleaseVelocity(ordinary, intercept, false));
            // An intercept only 0.01 long counts as near zero, so the ordinary velocity is used
            // even though the intercept is allowed.
            Assert.Equal(ordinary, ElfGuidanceRules.SelectReleaseVelocity(ordinary, new Vector3(0.01f, 0f, 0f), true));
        }

        [Fact]
        public void FlightEndsWhenItsTimeIsReached()
        {
            // Flight continues while the elapsed 1.99 s is under the 2 s limit and stops at 2 s.
            // Setting the fourth flag stops it at any time.
            Assert.True(ElfGuidanceRules.ShouldContinueFlight(true, true, true, false, 1.99f, 2f));
            Assert.False(ElfGuidanceRules.ShouldContinueFlight(true, true, true, false, 2f, 2f));
            Assert.False(ElfGuidanceRules.ShouldContinueFlight(true, true, true, true, 1f, 2f));
        }

        [Fact]
        public void NothingEndsBeforeTheHitCompletes()
        {
            // With the first flag clear nothing ends, and with the last flag clear nothing ends
            // either, even when the other flags are set.
            Assert.False(ElfGuidanceRules.ShouldEndAfterHit(false, true, false, false, true));
            Assert.True(ElfGuidanceRules.ShouldEndAfterHit(true, false, true, true, true));
            Assert.False(ElfGuidanceRules.ShouldEndAfterHit(true, false, true, true, false));
        }

        [Fact]
        public void CorrectionDividesByResponseAndIsCapped()
        {
            // Target 4 right and 2 ahead, responses 2: (2,0,1), scaled to length 1.
            Vector3 correction = ElfGuidanceRules.CorrectionFromPrediction(Vector3.zero, new Vector3(4f, 0f, 2f),
                2f, 2f, 2f, 1f);
            Assert.Equal(1f, correction.magnitude, 4);
            Assert.Equal(2f, correction.x / correction.z, 4);

            // Each axis is divided by its own response: (1, -1, 0) over (2, 4, 2) gives (0.5,
            // -0.25, 0). That is about 0.56 long, so the cap of 10 leaves it alone.
            Vector3 uncapped = ElfGuidanceRules.CorrectionFromPrediction(Vector3.zero, new Vector3(1f, -1f, 0f),
                2f, 4f, 2f, 10f);
            Assert.Equal(new Vector3(0.5f, -0.25f, 0f), uncapped);
        }

        [Fact]
        public void DegenerateResponseGivesNoCorrection()
        {
            // A y response of 0.001 counts as degenerate and cancels the whole correction, even
            // though the y offset is zero and the other axes are sound.
            Assert.Equal(Vector3.zero, ElfGuidanceRules.CorrectionFromPrediction(Vector3.zero,
                new Vector3(4f, 0f, 2f), 2f, 0.001f, 2f, 10f));
        }
    }
}
