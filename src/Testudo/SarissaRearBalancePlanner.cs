/*
 * Computes one seat change at a time that moves soldiers toward the front of a formation. TryPlan
 * groups seats by row and marks the seats that liveCount soldiers should occupy: whole rows from
 * the front, then a centred block in the first row that cannot be filled. It then walks the empty
 * marked seats from front to back, looking for an occupant behind or beside each one to move in.
 * SelectCenteredBlock chooses which seats of a partly filled row get marked. Each call returns at
 * most one move, computed from the seats' current owners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Testudo
{
    internal static class SarissaRearBalancePlanner
    {
        /// <summary>
        /// One formation slot. The smallest Row is treated as the front, and larger rows lie
        /// further back.
        /// </summary>
        internal sealed class Seat
        {
            internal int Id;
            internal int Row;
            internal int Column;
            /// <summary>
            /// Any negative OwnerKey marks the seat as empty, because the planner tests OwnerKey
            /// &lt; 0 and &gt;= 0 rather than comparing with -1.
            /// </summary>
            internal int OwnerKey = -1;
            /// <summary>
            /// Seats whose owner cannot move, and reserved seats, are never chosen as a move
            /// source. Reserved seats are also never chosen as a target.
            /// </summary>
            internal bool OwnerMovable;
            internal bool Reserved;
        }

        /// <summary>
        /// A single step: the occupant of FromSeatId, identified by ActorKey, goes to ToSeatId.
        /// </summary>
        internal sealed class Move
        {
            internal int ActorKey;
            internal int FromSeatId;
            internal int ToSeatId;
        }

        /// <summary>
        /// Returns false only for a null or empty seat list. Otherwise it returns true with either
        /// a move, or with move null and complete showing whether every desired seat is occupied.
        /// True with no move and complete false means no legal source was found for any empty
        /// desired seat.
        /// </summary>
        internal static bool TryPlan(IList<Seat> seats, int liveCount, out Move move, out bool complete)
        {
            move = null;
            complete = false;
            if (seats == null || seats.Count == 0) return false;
            if (liveCount <= 0) { complete = true; return true; }

            int frontRow = seats.Min(seat => seat.Row);
            List<IGrouping<int, Seat>> rows = seats.GroupBy(seat => seat.Row).OrderBy(group => group.Key).ToList();
            // rowCapacity is the size of the front row only; rear rows may hold a different number
            // of seats.
            int rowCapacity = rows[0].Count();
            int remainingLive = liveCount;
            int partialRow = rows[rows.Count - 1].Key;
            int remainder = 0;
            HashSet<int> desired = new HashSet<int>();
            // With fewer soldiers than the front row holds, only the front row matters.
            // allExistingFilled then means no occupant behind the front can still come forward, so
            // the front row is rearranged sideways into a centred block.
            bool frontOnly = liveCount < rowCapacity;
            bool allExistingFilled = frontOnly && !seats.Any(seat => seat.Row > frontRow && seat.OwnerKey >= 0 && seat.OwnerMovable && !seat.Reserved);
            // Marks whole rows while soldiers remain. For example, a front row of 5 with liveCount
            // 7 marks all of that row and leaves 2, so the second row becomes partialRow with
            // remainder 2.
            foreach (IGrouping<int, Seat> group in rows)
            {
                int count = group.Count();
                if (remainingLive >= count)
                {
                    foreach (Seat seat in group) desired.Add(seat.Id);
                    remainingLive -= count;
                    continue;
                }
                if (remainingLive <= 0) break;
                partialRow = group.Key;
                // In front-only mode the first row is always the partial one. If rear occupants
                // can still come forward, the whole front row is marked so that any empty front
                // seat pulls someone in.
                if (frontOnly)
                {
                    if (allExistingFilled)
                    {
                        remainder = remainingLive;
                    }
                    else
                    {
                        remainder = 0;
                        foreach (Seat seat in group) desired.Add(seat.Id);
                    }
                    break;
                }
                remainder = remainingLive;
                break;
            }
            if (frontOnly && allExistingFilled)
            {
                List<Seat> front = rows[0]
                    .OrderBy(seat => seat.Column)
                    .ThenBy(seat => seat.Id)
                    .ToList();
                foreach (int id in SelectCenteredBlock(front, Math.Min(liveCount, front.Count))) desired.Add(id);
            }
            // The predicate yields nothing in front-only mode or when the rows divide evenly, so
            // no centred block is added in those cases.
            List<Seat> partial = seats.Where(seat => !frontOnly && remainder > 0 && seat.Row == partialRow)
                .OrderBy(seat => seat.Column)
                .ThenBy(seat => seat.Id)
                .ToList();
            if (partial.Count > 0)
                foreach (int id in SelectCenteredBlock(partial, Math.Min(remainder, partial.Count))) desired.Add(id);
            // Front-only with rear soldiers still movable: the plan is done once the front row
            // holds at least liveCount occupants, counting reserved and immovable ones.
            if (frontOnly && !allExistingFilled
                && seats.Count(seat => seat.Row == frontRow && seat.OwnerKey >= 0) >= liveCount)
            {
                complete = true;
                return true;
            }
            // Targets are empty, unreserved desired seats, taken front row first and then by
            // column. The first target that finds a source produces the move, so later empty seats
            // wait for later calls.
            foreach (Seat candidate in seats.Where(seat => desired.Contains(seat.Id) && seat.OwnerKey < 0 && !seat.Reserved)
                .OrderBy(seat => seat.Row)
                .ThenBy(seat => seat.Column)
                .ThenBy(seat => seat.Id))
            {
                // First choice: the nearest movable occupant directly behind, in the same column.
                Seat source = seats.Where(seat => seat.Row > candidate.Row
                        && seat.Column == candidate.Column
                        && seat.OwnerKey >= 0
                        && seat.OwnerMovable
                        && !seat.Reserved)
                    .OrderBy(seat => seat.Row)
                    .ThenBy(seat => seat.Id)
                    .FirstOrDefault();
                // For a front seat with nobody at all behind it in its column, take the movable
                // rear occupant with the nearest column, from any row.
                if (source == null && candidate.Row == frontRow
                    && !seats.Any(seat => seat.Row > frontRow
                        && seat.Column == candidate.Column
                        && seat.OwnerKey >= 0))
                {
                    source = seats.Where(seat => seat.Row > frontRow
                            && seat.OwnerKey >= 0
                            && seat.OwnerMovable
                            && !seat.Reserved)
                        .OrderBy(seat => Math.Abs(seat.Column - candidate.Column))
                        .ThenBy(seat => seat.Row)
                        .ThenBy(seat => seat.Column)
                        .ThenBy(seat => seat.Id)
                        .FirstOrDefault();
                }
                // The same fallback for a full middle row, limited to the rows behind the
                // candidate.
                if (source == null && candidate.Row > frontRow
                    && candidate.Row < partialRow
                    && !seats.Any(seat => seat.Row > candidate.Row
                        && seat.Column == candidate.Column
                        && seat.OwnerKey >= 0))
                {
                    source = seats.Where(seat => seat.Row > candidate.Row
                            && seat.OwnerKey >= 0
                            && seat.OwnerMovable
                            && !seat.Reserved)
                        .OrderBy(seat => Math.Abs(seat.Column - candidate.Column))
                        .ThenBy(seat => seat.Row)
                        .ThenBy(seat => seat.Column)
                        .ThenBy(seat => seat.Id)
                        .FirstOrDefault();
                }
                // For a partial-row seat, pull an undesired rear occupant, where each row of
                // distance costs as much as two columns. One row back and one column over scores
                // 3; two rows straight back scores 4.
                if (source == null && candidate.Row == partialRow && candidate.Row > frontRow)
                    source = seats.Where(seat => seat.Row > partialRow
                            && seat.OwnerKey >= 0
                            && seat.OwnerMovable
                            && !seat.Reserved
                            && !desired.Contains(seat.Id))
                        .OrderBy(seat => Math.Abs(seat.Column - candidate.Column)
                            + Math.Abs(seat.Row - partialRow) * 2)
                        .ThenBy(seat => seat.Column)
                        .ThenBy(seat => seat.Id)
                        .FirstOrDefault();
                // Otherwise, slide a partial-row occupant that sits outside the centred block
                // sideways into it.
                if (source == null && candidate.Row == partialRow && candidate.Row > frontRow)
                    source = seats.Where(seat => seat.Row == partialRow
                            && !desired.Contains(seat.Id)
                            && seat.OwnerKey >= 0
                            && seat.OwnerMovable
                            && !seat.Reserved)
                        .OrderBy(seat => Math.Abs(seat.Column - candidate.Column))
                        .ThenBy(seat => seat.Column)
                        .ThenBy(seat => seat.Id)
                        .FirstOrDefault();
                // In the settled front-only case, shift a front occupant that sits outside the
                // centred block into it.
                if (source == null && allExistingFilled && candidate.Row == frontRow)
                    source = seats.Where(seat => seat.Row == frontRow
                            && !desired.Contains(seat.Id)
                            && seat.OwnerKey >= 0
                            && seat.OwnerMovable
                            && !seat.Reserved)
                        .OrderBy(seat => Math.Abs(seat.Column - candidate.Column))
                        .ThenBy(seat => seat.Column)
                        .ThenBy(seat => seat.Id)
                        .FirstOrDefault();
                if (source != null)
                {
                    move = new Move { ActorKey = source.OwnerKey, FromSeatId = source.Id, ToSeatId = candidate.Id };
                    return true;
                }
            }
            // When no move is found, complete is set only if every desired seat is occupied.
            complete = seats.Where(seat => desired.Contains(seat.Id)).All(seat => seat.OwnerKey >= 0);
            return true;
        }

        /// <summary>
        /// Picks count consecutive seats from a list sorted by column. ordered must be non-empty,
        /// and count must not exceed its length.
        /// </summary>
        private static HashSet<int> SelectCenteredBlock(IList<Seat> ordered, int count)
        {
            HashSet<int> result = new HashSet<int>();
            if (count <= 0) return result;
            int bestStart = 0;
            int bestFixedOccupants = -1;
            int bestOccupied = -1;
            double bestCenterDistance = double.MaxValue;
            // Centre of the whole row's column span; columns 0 to 4 give 2.0.
            double targetCenter = (ordered[0].Column + ordered[ordered.Count - 1].Column) / 2.0;
            for (int start = 0; start <= ordered.Count - count; ++start)
            {
                int fixedOccupants = 0;
                int occupied = 0;
                for (int i = 0; i < count; ++i)
                {
                    Seat seat = ordered[start + i];
                    if (seat.OwnerKey < 0) continue;
                    ++occupied;
                    // Counts occupied seats whose occupant is reserved or not movable.
                    if (seat.Reserved || !seat.OwnerMovable) ++fixedOccupants;
                }
                double blockCenter = (ordered[start].Column + ordered[start + count - 1].Column) / 2.0;
                double centerDistance = Math.Abs(blockCenter - targetCenter);
                // Prefers the window covering the most occupants that cannot move, then the one
                // closest to the row centre, then the most occupied, then the earliest. With
                // columns 0 to 4, count 3 and no fixed occupants, start 1 wins with distance 0. A
                // reserved occupant in column 4 makes start 2 win instead.
                if (fixedOccupants > bestFixedOccupants
                    || (fixedOccupants == bestFixedOccupants
                        && (centerDistance < bestCenterDistance
                            || (centerDistance == bestCenterDistance
                                && (occupied > bestOccupied
                                    || (occupied == bestOccupied && start < bestStart))))))
                {
                    bestStart = start;
                    bestFixedOccupants = fixedOccupants;
                    bestOccupied = occupied;
                    bestCenterDistance = centerDistance;
                }
            }
            for (int i = 0; i < count; ++i) result.Add(ordered[bestStart + i].Id);
            return result;
        }
    }
}
