/*
 * Tests the formation grid arithmetic in isolation. It checks how single-rank groups are widened
 * and their deploy points rebuilt, and how a march command is built from a slot offset, both
 * without and with slot correction. It also covers the bounded feedback gain and the range check
 * for group footwork.
 */
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class FormationGridMathTests
    {
        /// <summary>
        /// Builds a slot placed only along x, so that scaling shows directly in LocalPosition.x.
        /// </summary>
        private static FormationLayout.Slot Slot(int group, int row, float x)
        {
            return new FormationLayout.Slot { GroupId = group, Row = row, LocalPosition = new Vector3(x, 0f, 0f) };
        }

        [Fact]
        public void SingleRankGroupWidensToShoulderPitchAndRebuildsItsDeployPoint()
        {
            var layout = new FormationLayout.Layout();
            FormationLayout.Slot single = Slot(1, 0, 2f);
            FormationLayout.Slot deepFront = Slot(2, 0, 2f);
            FormationLayout.Slot deepRear = Slot(2, 1, 2f);
            FormationLayout.Slot frameless = Slot(3, 0, 2f);
            layout.Slots.AddRange(new[] { single, deepFront, deepRear, frameless });
            // Group 1 has one rank and a frame, group 2 has two ranks, and group 3 has no frame at
            // all.
            layout.GroupFrames[1] = new FormationLayout.GroupFrame { Anchor = new Vector3(10f, 0f, 5f), Heading = Vector3.forward };
            layout.GroupFrames[2] = new FormationLayout.GroupFrame { Anchor = Vector3.zero, Heading = Vector3.forward };

            // Only the framed single-rank slot changes: x goes from 2 to 3 (2 × 1.5 / 1). Its
            // deploy point becomes anchor (10, 0, 5) plus (3, 0, 0) along the forward heading,
            // giving (13, 0, 5).
            FormationGridMath.ApplySingleRankPitch(layout, 1f, 1.5f);

            Assert.Equal(3f, single.LocalPosition.x, 5);
            Assert.Equal(new Vector3(13f, 0f, 5f), single.DeployPosition);
            Assert.Equal(2f, deepFront.LocalPosition.x);
            Assert.Equal(2f, deepRear.LocalPosition.x);
            Assert.Equal(2f, frameless.LocalPosition.x);
        }

        [Fact]
        public void NonPositivePitchLeavesTheLayoutAlone()
        {
            var layout = new FormationLayout.Layout();
            FormationLayout.Slot slot = Slot(1, 0, 2f);
            layout.Slots.Add(slot);
            layout.GroupFrames[1] = new FormationLayout.GroupFrame();

            // A pitch of zero leaves the slot at x = 2.
            FormationGridMath.ApplySingleRankPitch(layout, 0f, 1.5f);

            Assert.Equal(2f, slot.LocalPosition.x);
        }

        [Fact]
        public void FreeMarchSteersAtTheSlotButNeverPastIt()
        {
            // The offset is flattened, dropping y = 3. The short (0.5, 0, 0) is kept as it is,
            // while the far (0, 0, -3) is clamped to length 2.
            Vector3 near = FormationGridMath.BuildMarchCommand(new Vector3(0.5f, 3f, 0f), Vector3.forward, 2f, 1f, 1f, false);
            Vector3 far = FormationGridMath.BuildMarchCommand(new Vector3(0f, 0f, -3f), Vector3.forward, 2f, 1f, 1f, false);

            Assert.Equal(new Vector3(0.5f, 0f, 0f), near);
            Assert.Equal(new Vector3(0f, 0f, -2f), far);
        }

        [Fact]
        public void SlotMarchAddsABoostedCorrectionCappedByCorrectionSpeed()
        {
            // Error 3 limited to 1, boosted to 1.1, then capped at 0.8, on top of travel * speed.
            Vector3 capped = FormationGridMath.BuildMarchCommand(new Vector3(3f, 0f, 0f), Vector3.forward, 1.5f, 1f, 0.8f, true);
            // With a correction cap of 2, the boosted 1.1 passes through unchanged.
            Vector3 boosted = FormationGridMath.BuildMarchCommand(new Vector3(3f, 0f, 0f), Vector3.forward, 1.5f, 1f, 2f, true);

            Assert.Equal(0.8f, capped.x, 5);
            Assert.Equal(1.5f, capped.z, 5);
            Assert.Equal(1.1f, boosted.x, 5);
        }

        [Fact]
        public void MarchFeedbackIsAmplifiedButCappedAtTheAcceleration()
        {
            // An error of 0.4 times a gain of 2.5 gives 1.0, under the cap. An error of 4 would
            // give 10 and is capped at 1.5, and a negative gain yields no feedback.
            Vector3 small = FormationGridMath.BoundedMarchFeedback(new Vector3(0.4f, 0f, 0f), Vector3.zero, 1.5f, 10f, 2.5f);
            Vector3 large = FormationGridMath.BoundedMarchFeedback(new Vector3(4f, 0f, 0f), Vector3.zero, 1.5f, 10f, 2.5f);
            Vector3 negative = FormationGridMath.BoundedMarchFeedback(new Vector3(4f, 0f, 0f), Vector3.zero, 1.5f, 10f, -1f);

            Assert.Equal(1f, small.x, 5);
            Assert.Equal(1.5f, large.x, 5);
            Assert.Equal(Vector3.zero, negative);
        }

        [Fact]
        public void FootworkAppliesWithinWeaponRangePlusOne()
        {
            // A weapon range of 2 plus 1 allows up to 3 m inclusive; 3.01 m, a negative distance,
            // or a cleared first flag all fail.
            Assert.True(FormationGridMath.ShouldUseGroupFootwork(true, true, 3f, 2f));
            Assert.False(FormationGridMath.ShouldUseGroupFootwork(true, true, 3.01f, 2f));
            Assert.False(FormationGridMath.ShouldUseGroupFootwork(true, true, -0.1f, 2f));
            Assert.False(FormationGridMath.ShouldUseGroupFootwork(false, true, 1f, 2f));
        }
    }
}
