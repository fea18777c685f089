/*
 * Tests the mapping of a block of soldiers onto a front twice as wide and half as deep. Each pair
 * of rows interleaves into one row of double width. Cells are centred across the front and step
 * back by rank spacing. An odd lone tail row or a short paired tail is centred. ShouldTranspose
 * only accepts large, dense, nearly square blocks without orders.
 */
using System.Collections.Generic;
using System.Linq;
using Testudo;
using Xunit;

namespace ArcherVolley.Tests
{
    public class LongFrontFormationMathTests
    {
        // The caller maps with lateral spacing 0.68 and rank spacing 0.90.
        private static LongFrontFormationMath.Cell Map(int row, int column, int columns, int rows, int tail,
            int tailFirst = 0)
        {
            // Passes 0 for the third and fourth arguments and asserts that the mapping succeeds,
            // so any refused cell fails the calling test.
            Assert.True(LongFrontFormationMath.TryMapCell(row, column, 0, 0, columns, rows, tail, tailFirst,
                0.68f, 0.90f, out LongFrontFormationMath.Cell cell));
            return cell;
        }

        [Fact]
        public void RowPairsInterleaveIntoOneRow()
        {
            // Old row 3, column 2 goes to new row 1, column 5.
            LongFrontFormationMath.Cell cell = Map(3, 2, 6, 8, 6);
            Assert.Equal(1, cell.Row);
            Assert.Equal(5, cell.Column);
            // Its partner row 2 takes the even column 4, so a pair maps as column 2 × column + row
            // % 2 into row row / 2.
            Assert.Equal(4, Map(2, 2, 6, 8, 6).Column);
        }

        [Fact]
        public void FullBlockMapsEverySoldierToItsOwnCellInsideTheFront()
        {
            // Each new cell may hold one soldier, so a second soldier in the same cell makes Add
            // return false.
            var seats = new HashSet<(int, int)>();
            for (int row = 0; row < 8; row++)
                for (int column = 0; column < 6; column++)
                {
                    LongFrontFormationMath.Cell cell = Map(row, column, 6, 8, 6);
                    // 6 columns widen to 12, indexed 0 to 11.
                    Assert.InRange(cell.Column, 0, 11);
                    Assert.True(seats.Add((cell.Row, cell.Column)));
                }
            // 8 rows pair into 4 new rows.
            Assert.Equal(4, seats.Max(seat => seat.Item1) + 1);
        }

        [Fact]
        public void LoneTailRowOfAnOddBlockIsCentred()
        {
            // 6 columns give 12 cells; a tail of 4 from column 0 starts at (12 - 4) / 2 = 4.
            Assert.Equal(5, Map(8, 1, 6, 9, 4).Column);
            // Row 8 has no partner, but it still halves to row 4.
            Assert.Equal(4, Map(8, 1, 6, 9, 4).Row);
        }

        [Fact]
        public void ShortTailOfAnEvenBlockMergesIntoACentredContiguousRow()
        {
            // Rows 6 and 7 form the last pair, and with a tail of 4 the pair holds 10 soldiers
            // instead of 12.
            var columns = new List<int>();
            for (int column = 0; column < 6; column++) columns.Add(Map(6, column, 6, 8, 4).Column);
            for (int column = 0; column < 4; column++) columns.Add(Map(7, column, 6, 8, 4).Column);

            // 10 men in 12 cells: columns 1..10.
            Assert.Equal(Enumerable.Range(1, 10), columns.OrderBy(column => column));
        }

        [Fact]
        public void CellsAreCentredAcrossTheFrontAndStepBackByRank()
        {
            LongFrontFormationMath.Cell left = Map(0, 0, 6, 8, 6);
            LongFrontFormationMath.Cell right = Map(3, 5, 6, 8, 6);
            // Column 0 of 12 lies (0 - 5.5) × 0.68 from the centre, and column 11 lies the same
            // distance on the other side.
            Assert.Equal(-5.5f * 0.68f, left.LocalX, 4);
            Assert.Equal(5.5f * 0.68f, right.LocalX, 4);
            Assert.Equal(0f, left.LocalZ);
            // New row 1 steps back one rank spacing of 0.90 along -z.
            Assert.Equal(-0.9f, right.LocalZ, 5);
        }

        [Fact]
        public void InvalidInputIsRejected()
        {
            // A third argument of 1 with the fourth at 0 is refused.
            Assert.False(LongFrontFormationMath.TryMapCell(0, 0, 1, 0, 6, 8, 6, 0, 0.68f, 0.9f, out _));
            // A tail of 7 exceeds the 6 columns.
            Assert.False(LongFrontFormationMath.TryMapCell(0, 0, 0, 0, 6, 8, 7, 0, 0.68f, 0.9f, out _));
            // Zero lateral spacing and a NaN rank spacing are both refused.
            Assert.False(LongFrontFormationMath.TryMapCell(0, 0, 0, 0, 6, 8, 6, 0, 0f, 0.9f, out _));
            Assert.False(LongFrontFormationMath.TryMapCell(0, 0, 0, 0, 6, 8, 6, 0, 0.68f, float.NaN, out _));
        }

        [Fact]
        public void OnlyLargeDenseSquareBlocksWithoutOrdersTranspose()
        {
            Assert.True(LongFrontFormationMath.ShouldTranspose(64, 8, 8, 1f, false));
            // The last flag set, for a unit with orders, stops the transpose.
            Assert.False(LongFrontFormationMath.ShouldTranspose(64, 8, 8, 1f, true));
            // 59 soldiers are too few, though the block is 8 by 8.
            Assert.False(LongFrontFormationMath.ShouldTranspose(59, 8, 8, 1f, false));
            // 4 by 20 and 8 by 13 fail, even with 64 and 104 soldiers.
            Assert.False(LongFrontFormationMath.ShouldTranspose(64, 4, 20, 1f, false));
            Assert.False(LongFrontFormationMath.ShouldTranspose(104, 8, 13, 1f, false));
            // A density of 0.89 fails where 1 passes.
            Assert.False(LongFrontFormationMath.ShouldTranspose(64, 8, 8, 0.89f, false));
        }
    }
}
