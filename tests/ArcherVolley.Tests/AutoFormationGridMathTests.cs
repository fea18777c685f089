/*
 * Checks AutoFormationGridMath.Capture and AutoFormationGridMath.ComputeCorrection. Capture turns
 * units' lateral and depth positions into a layout with a width, two pitches and one centred cell
 * per unit. ComputeCorrection turns an error and a velocity into a capped steering vector. The
 * cases cover a regular grid, a gap in the files, a ragged rank, two units in one seat, empty and
 * null input, the dead zone, damping and the length cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcherVolley;
using Xunit;
using Sample = ArcherVolley.AutoFormationGridMath.Sample;

namespace ArcherVolley.Tests
{
    public class AutoFormationGridMathTests
    {
        // The caller captures with a rank threshold of 0.648 and a fallback pitch of 1.35.
        private static AutoFormationGridMath.Layout Capture(params Sample[] samples)
        {
            return AutoFormationGridMath.Capture(samples, 0.648f, 1.35f);
        }

        private static AutoFormationGridMath.Cell CellOf(AutoFormationGridMath.Layout layout, int id)
        {
            // Single throws when an id has no cell or more than one, so each lookup also checks
            // the one-cell-per-unit rule.
            return layout.Cells.Single(cell => cell.Id == id);
        }

        [Fact]
        public void RegularGridKeepsItsPitchesAndIsCentred()
        {
            var samples = new List<Sample>();
            // Three files 1.2 m apart in two ranks 1.5 m apart, with ids 0 to 2 in front and 3 to
            // 5 behind at depth -1.5.
            for (int column = 0; column < 3; column++)
            {
                samples.Add(new Sample(column, column * 1.2f, 0f));
                samples.Add(new Sample(3 + column, column * 1.2f, -1.5f));
            }
            AutoFormationGridMath.Layout layout = Capture(samples.ToArray());

            Assert.Equal(3, layout.Width);
            Assert.Equal(1.2f, layout.LateralPitch, 4);
            Assert.Equal(1.5f, layout.DepthPitch, 4);
            foreach (Sample sample in samples)
            {
                // The centroid is at lateral 1.2, depth -0.75; the front rank is ahead (+).
                Assert.Equal(sample.Lateral - 1.2f, CellOf(layout, sample.Id).Lateral, 4);
                Assert.Equal(sample.Depth + 0.75f, CellOf(layout, sample.Id).Depth, 4);
            }
        }

        [Fact]
        public void MissingFileLeavesAnEmptyColumn()
        {
            // Lanes at 0, 1.1, 2.2 and 4.4 with pitch 1.1 take columns 0, 1, 2 and 4.
            AutoFormationGridMath.Layout layout = Capture(new Sample(0, 0f, 0f), new Sample(1, 1.1f, 0f),
                new Sample(2, 2.2f, 0f), new Sample(3, 4.4f, 0f));

            // Five columns: the gap at 3.3 stays as an empty column rather than being closed up.
            Assert.Equal(5, layout.Width);
            Assert.Equal(1.1f, layout.LateralPitch, 4);
            // Cells are centred on the middle column at 2.2, not on the samples' mean lateral of
            // 1.925, so lane 2.2 goes to 0 and lane 4.4 to 2.2.
            Assert.Equal(0f, CellOf(layout, 2).Lateral, 4);
            Assert.Equal(2.2f, CellOf(layout, 3).Lateral, 4);
        }

        [Fact]
        public void WidthShrinksToTheContiguousRunOfFullRanks()
        {
            // Files 1..5 hold two full ranks; file 0 holds one man in a third rank.
            var samples = new List<Sample> { new Sample(0, 0f, -2f) };
            for (int file = 1; file <= 5; file++)
            {
                samples.Add(new Sample(file, file, 0f));
                samples.Add(new Sample(10 + file, file, -1f));
            }
            AutoFormationGridMath.Layout layout = Capture(samples.ToArray());

            // The lone man at lateral 0 does not widen the grid past files 1 to 5.
            Assert.Equal(5, layout.Width);
            // Files 1 to 5 are centred on file 3, giving -2 to 2, rounded to three places to
            // absorb float error.
            Assert.Equal(new[] { -2f, -1f, 0f, 1f, 2f },
                Enumerable.Range(1, 5).Select(id => (float)Math.Round(CellOf(layout, id).Lateral, 3)).ToArray());
            // Eleven cells: the lone third-rank man still gets one.
            Assert.Equal(11, layout.Cells.Count);
        }

        [Fact]
        public void TwoMenInOneSeatBothKeepACell()
        {
            // Units 0 and 1 are about 0.14 m apart, well inside one 1.35 m seat; unit 2 is one
            // pitch away.
            AutoFormationGridMath.Layout layout = Capture(new Sample(0, 0f, 0f), new Sample(1, 0.1f, -0.1f),
                new Sample(2, 1.35f, 0f));

            Assert.Equal(new[] { 0, 1, 2 }, layout.Cells.Select(cell => cell.Id).OrderBy(id => id).ToArray());
            // Three distinct positions, so the shared seat is split rather than stacked.
            Assert.Equal(3, layout.Cells.Select(cell => (cell.Lateral, cell.Depth)).Distinct().Count());
        }

        [Fact]
        public void EmptyCaptureFallsBackAndNullThrows()
        {
            AutoFormationGridMath.Layout layout = Capture();
            // With no samples, the width is 1 and both pitches take the fallback 1.35.
            Assert.Equal(1, layout.Width);
            Assert.Equal(1.35f, layout.LateralPitch);
            Assert.Equal(1.35f, layout.DepthPitch);
            Assert.Empty(layout.Cells);
            // Null throws instead of counting as empty.
            Assert.Throws<ArgumentNullException>(() => AutoFormationGridMath.Capture(null, 0.648f, 1.35f));
        }

        [Fact]
        public void CorrectionIsZeroInsideTheDeadZone()
        {
            // The error length is about 0.14, inside the 0.2 dead zone, so the result is zero even
            // though the velocity (3, 3) would otherwise damp it.
            AutoFormationGridMath.Vector2 correction = AutoFormationGridMath.ComputeCorrection(
                0.1f, 0.1f, 3f, 3f, 0.2f, 10f, 1f, 1f);
            Assert.Equal(0f, correction.X);
            Assert.Equal(0f, correction.Y);
        }

        [Fact]
        public void DeadZoneIsSubtractedFromTheErrorAndVelocityDamps()
        {
            // Error 1.0 past a 0.2 dead zone acts as 0.8; gain 2 gives 1.6, less 0.5 * 2 damping.
            AutoFormationGridMath.Vector2 correction = AutoFormationGridMath.ComputeCorrection(
                1f, 0f, 0.5f, 0f, 0.2f, 10f, 2f, 2f);
            Assert.Equal(0.6f, correction.X, 5);
            Assert.Equal(0f, correction.Y);
        }

        [Fact]
        public void CorrectionLengthIsCappedKeepingDirection()
        {
            // Error (3, 4) has length 5; the cap of 2 scales it by 0.4, with no dead zone and no
            // damping in play.
            AutoFormationGridMath.Vector2 correction = AutoFormationGridMath.ComputeCorrection(
                3f, 4f, 0f, 0f, 0f, 2f, 1f, 0f);
            Assert.Equal(1.2f, correction.X, 5);
            Assert.Equal(1.6f, correction.Y, 5);
        }
    }
}
