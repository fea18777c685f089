/*
 * Checks FormationSlotPacking.Pack, which takes seats with row and column plus a rank width and
 * returns them repacked rank by rank. Holes in the front ranks close first, empty ranks collapse,
 * columns past the width come back inside, and a duplicate id keeps one seat.
 */
using System.Collections.Generic;
using System.Linq;
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class FormationSlotPackingTests
    {
        private static List<FormationSlotPacking.Seat> Seats(params (int id, int row, int column)[] seats)
        {
            return seats.Select(s => new FormationSlotPacking.Seat(s.id, s.row, s.column)).ToList();
        }

        private static (int, int, int)[] Cells(List<FormationSlotPacking.Seat> packed)
        {
            return packed.Select(s => (s.Id, s.Row, s.Column)).ToArray();
        }

        [Fact]
        public void HolesAndGapsCloseFrontRankFirst()
        {
            // Rank 0 misses column 1, rank 2 has no rank 1 before it, one seat lies beyond the width.
            var packed = FormationSlotPacking.Pack(Seats((1, 0, 0), (2, 0, 2), (3, 2, 0), (4, 2, 1), (5, 2, 4)), 3);
            // Seat 3 moves up to fill rank 0's open column; seats 4 and 5 form rank 1, with 4
            // keeping column 1 and 5 pulled in from column 4 to 2.
            Assert.Equal(new[] { (1, 0, 0), (2, 0, 1), (3, 0, 2), (4, 1, 1), (5, 1, 2) }, Cells(packed));
        }

        [Fact]
        public void PartialLastRowKeepsItsColumns()
        {
            var packed = FormationSlotPacking.Pack(Seats((1, 0, 0), (2, 0, 1), (3, 0, 2), (4, 1, 2)), 3);
            // A short last row keeps seat 4 in column 2 instead of sliding it to column 0.
            Assert.Equal((4, 1, 2), Cells(packed)[3]);
        }

        [Fact]
        public void EachIdGetsOneSeat()
        {
            var packed = FormationSlotPacking.Pack(Seats((1, 1, 0), (1, 0, 1), (2, 0, 0)), 2);
            // Id 1 appears twice and keeps only its front-rank seat, which is listed after id 2 in
            // column order.
            Assert.Equal(new[] { (2, 0, 0), (1, 0, 1) }, Cells(packed));
        }
    }
}
