/*
 * Packs captured seats into a clean grid of a given width. Seats are taken front rank first, left
 * to right within a rank, and dealt into full rows from row 0; gaps, holes and columns outside the
 * width therefore disappear. Only the last, partial row keeps its men near their own columns, in
 * their order. Each id gets one seat; a repeated id keeps its front-most one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcherVolley
{
    internal static class FormationSlotPacking
    {
        internal struct Seat
        {
            internal readonly int Id;
            internal readonly int Row;
            internal readonly int Column;

            internal Seat(int id, int row, int column)
            {
                Id = id;
                Row = row;
                Column = column;
            }
        }

        /// <summary>
        /// Example with width 3: seats at (0,0), (0,2), (1,0), (1,1) and (1,2) become row 0 at
        /// columns 0..2 and row 1 with the last two, which keep columns 1 and 2. A width below 1
        /// counts as 1.
        /// </summary>
        internal static List<Seat> Pack(List<Seat> seats, int width)
        {
            width = Math.Max(1, width);
            var seen = new HashSet<int>();
            List<Seat> ordered = seats.OrderBy(seat => seat.Row).ThenBy(seat => seat.Column)
                .ThenBy(seat => seat.Id).Where(seat => seen.Add(seat.Id)).ToList();
            int fullRows = ordered.Count / width;
            int rest = ordered.Count - fullRows * width;
            var packed = new List<Seat>(ordered.Count);
            for (int i = 0; i < fullRows * width; i++)
                packed.Add(new Seat(ordered[i].Id, i / width, i % width));
            // Each man of the partial row takes his own column when it still leaves room for the
            // men to his right, and never a column left of his neighbour's.
            int previous = -1;
            for (int i = 0; i < rest; i++)
            {
                Seat seat = ordered[fullRows * width + i];
                int column = Math.Max(previous + 1, Math.Min(seat.Column, width - rest + i));
                packed.Add(new Seat(seat.Id, fullRows, column));
                previous = column;
            }
            return packed;
        }
    }
}
