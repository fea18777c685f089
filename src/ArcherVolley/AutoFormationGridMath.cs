/*
 * Turns sampled soldier positions into a rank-and-file layout, and separately computes a steering
 * correction toward a slot. Capture groups samples into lanes by lateral position and derives a
 * lateral pitch and a column index for each lane. It then splits each lane into rows by depth and
 * matches those rows to rank centers shared across all lanes. Each soldier becomes a seat (rank,
 * column); the width may shrink to a well-filled contiguous run of ranks, the seats go through
 * FormationSlotPacking.Pack, and the packed seats become centered cells. ComputeCorrection is a
 * dead-zoned, damped spring whose output length is capped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcherVolley
    {
    /// <summary>
    /// Runtime-free infantry topology helpers: capture of a formation grid from sampled positions and
    /// the damped, clamped correction toward a slot.
    /// </summary>
    internal static class AutoFormationGridMath
        {
        /// <summary>
        /// One observed soldier: Lateral runs across the front and is sorted ascending into
        /// columns, while Depth runs front to back and larger values land in earlier ranks.
        /// </summary>
        internal struct Sample
            {
            internal int Id;
            internal float Lateral;
            internal float Depth;

            internal Sample(int id, float lateral, float depth)
                {
                Id = id;
                Lateral = lateral;
                Depth = depth;
                }
            }

        /// <summary>
        /// A captured slot for soldier Id, measured from the layout center: Lateral is zero at the
        /// middle column and Depth is positive for ranks ahead of the average rank.
        /// </summary>
        internal struct Cell
            {
            internal int Id;
            internal float Lateral;
            internal float Depth;
            internal Cell(int id, float lateral, float depth)
                {
                Id = id;
                Lateral = lateral;
                Depth = depth;
                }
            }

        /// <summary>
        /// Result of Capture: Width is the column count handed to packing, and the two pitches are
        /// the spacings used to place Cells.
        /// </summary>
        internal sealed class Layout
            {
            internal int Width;
            internal float LateralPitch;
            internal float DepthPitch;
            internal readonly List<Cell> Cells = new List<Cell>();
            }

        /// <summary>
        /// Two-component result of ComputeCorrection, where Y holds the Z-axis correction.
        /// </summary>
        internal struct Vector2
            {
            internal float X;
            internal float Y;

            internal Vector2(float x, float y)
                {
                X = x;
                Y = y;
                }
            }

        /// <summary>
        /// Throws on null samples; an empty list gives width 1, both pitches equal to fallbackPitch
        /// and no cells. rankThreshold is the depth tolerance within which samples or rows count as
        /// the same rank.
        /// </summary>
        internal static Layout Capture(IList<Sample> samples, float rankThreshold, float fallbackPitch)
            {
            if (samples == null)
                throw new ArgumentNullException("samples");
            if (samples.Count == 0)
                return new Layout { Width = 1, LateralPitch = fallbackPitch, DepthPitch = fallbackPitch };

            // Start from a deterministic, nearest-neighbor agglomeration in lateral order.
            var ordered = samples.OrderBy(sample => sample.Lateral).ThenByDescending(sample => sample.Depth)
                .ThenBy(sample => sample.Id).ToList();
            var laneSamples = new List<List<Sample>>();
            // The lateral gap that opens a new lane is 0.6 of fallbackPitch clamped to 0.35..0.58,
            // so a pitch of 0.5 gives 0.35 and a pitch of 1.0 gives 0.58.
            float laneSpacingFloor = Math.Min(0.58f, Math.Max(0.35f, fallbackPitch * 0.6f));
            float laneMeanLateral = 0f;
            foreach (Sample sample in ordered)
                {
                if (laneSamples.Count == 0 || sample.Lateral - laneMeanLateral > laneSpacingFloor)
                    {
                    laneSamples.Add(new List<Sample>());
                    laneMeanLateral = sample.Lateral;
                    }
                List<Sample> lane = laneSamples[laneSamples.Count - 1];
                lane.Add(sample);
                // laneMeanLateral is kept as the running mean of the current lane (mean += (x -
                // mean) / n), so a sample joins a lane when it is within the floor of the lane's
                // mean, not just of its last member.
                laneMeanLateral += (sample.Lateral - laneMeanLateral) / lane.Count;
                }

            List<float> laneLateral = laneSamples.Select(lane => lane.Average(sample => sample.Lateral)).ToList();
            var consecutivePitches = new List<float>();
            for (int i = 1; i < laneLateral.Count; i++)
                {
                float distance = laneLateral[i] - laneLateral[i - 1];
                // Only gaps from 0.5 to 8 count as pitch evidence; if none qualify, Median returns
                // fallbackPitch.
                if (distance >= 0.5f && distance <= 8f)
                    consecutivePitches.Add(distance);
                }
            float refinedLateralPitch = Median(consecutivePitches, fallbackPitch);

            var laneIndices = new List<int>();
            int previousIndex = -1;
            for (int i = 0; i < laneLateral.Count; i++)
                {
                // The column is the offset from the first lane, in pitches and rounded, but it
                // must rise by at least one per lane. For example, lane means 0, 1.1 and 3.0 with
                // pitch 1.1 give columns 0, 1 and 3, leaving column 2 empty.
                int nextIndex = Math.Max(previousIndex + 1,
                    (int)Math.Round((laneLateral[i] - laneLateral[0]) / refinedLateralPitch));
                laneIndices.Add(nextIndex);
                previousIndex = nextIndex;
                }

            int width = Math.Max(1, laneIndices.Max() + 1);
            var grid = new List<List<List<Sample>>>();
            bool uniformLaneCounts = laneSamples.All(lane => lane.Count == laneSamples[0].Count);

            // Preserve only a genuinely square source matrix.
            var orderedLaneSamples = laneSamples
                .Select(lane => lane.OrderByDescending(sample => sample.Depth).ThenBy(sample => sample.Id).ToList())
                .ToList();
            // Square mode needs more than one lane, every lane holding the same count above one,
            // and the n-th deepest sample of every lane within max(5 × rankThreshold, 3 ×
            // fallbackPitch) in depth. In that mode each sample's position in its lane is its
            // rank.
            bool squareSource = uniformLaneCounts && laneSamples.Count > 1 && laneSamples[0].Count > 1;
            if (squareSource)
                {
                for (int row = 0; row < laneSamples[0].Count; row++)
                    {
                    float[] laneRowDepths = orderedLaneSamples.Select(lane => lane[row].Depth).ToArray();
                    if (laneRowDepths.Max() - laneRowDepths.Min() > Math.Max(rankThreshold * 5f, fallbackPitch * 3f))
                        {
                        squareSource = false;
                        break;
                        }
                    }
                }
            foreach (List<Sample> lane in orderedLaneSamples)
                {
                var rows = new List<List<Sample>>();
                float rowDepth = 0f;
                foreach (Sample sample in lane)
                    {
                    // In square mode every sample opens its own row; otherwise a sample joins the
                    // current row while it is within rankThreshold of the row's running mean
                    // depth.
                    if (rows.Count == 0 || squareSource || Math.Abs(sample.Depth - rowDepth) > rankThreshold)
                        {
                        rows.Add(new List<Sample>());
                        rowDepth = sample.Depth;
                        }
                    List<Sample> row = rows[rows.Count - 1];
                    row.Add(sample);
                    rowDepth += (sample.Depth - rowDepth) / row.Count;
                    }
                grid.Add(rows);
                }

            // Rank centers are established by depth clusters present in any lane, not only lane 0.
            var rowDepths = grid.SelectMany(rows => rows.Select(row => row.Average(sample => sample.Depth))).OrderByDescending(depth => depth).ToList();
            var rankCenters = new List<float>();
            float currentCenter = 0f;
            int count = 0;
            foreach (float depth in rowDepths)
                {
                // Row means from all lanes, sorted front first, are clustered the same way, so
                // rankCenters stays in the descending order FindNearestAvailableRank relies on.
                if (count == 0 || Math.Abs(depth - currentCenter) > rankThreshold)
                    {
                    rankCenters.Add(depth);
                    currentCenter = depth;
                    count = 0;
                    }
                count++;
                currentCenter += (depth - currentCenter) / count;
                rankCenters[rankCenters.Count - 1] = currentCenter;
                }
            int maxRows = squareSource ? grid[0].Count : Math.Max(rankCenters.Count, grid.Max(rows => rows.Count));
            // Ranks with no center are appended one fallbackPitch behind the last center, so every
            // rank index below maxRows has a depth.
            while (rankCenters.Count < maxRows)
                rankCenters.Add(rankCenters.Count == 0 ? 0f : rankCenters[rankCenters.Count - 1] - fallbackPitch);

            // Occupancy may be sparse.  Match rows against the full rank lines; a rank with no observed
            // row falls back to its rank center.
            var rankMatch = new List<Dictionary<int, List<Sample>>>();
            // Collects the observed row depths for each rank from all lanes; an empty list means
            // no lane filled that rank.
            var rankRowDepths = Enumerable.Range(0, maxRows).Select(_ => new List<float>()).ToList();
            foreach (List<List<Sample>> rows in grid)
                {
                var match = new Dictionary<int, List<Sample>>();
                if (squareSource)
                    {
                    for (int rank = 0; rank < rows.Count; rank++)
                        match[rank] = rows[rank];
                    }
                else
                    {
                    var usedRanks = new HashSet<int>();
                    foreach (List<Sample> row in rows)
                        {
                        float depth = row.Average(sample => sample.Depth);
                        // A row takes the nearest rank center that this lane has not yet used, so
                        // two rows of one lane normally get different ranks.
                        int nearest = FindNearestAvailableRank(rankCenters, depth, usedRanks);
                        usedRanks.Add(nearest);
                        match[nearest] = row;
                        }
                    }
                foreach (KeyValuePair<int, List<Sample>> entry in match)
                    rankRowDepths[entry.Key].Add(entry.Value.Average(sample => sample.Depth));
                rankMatch.Add(match);
                }
            var observedDepths = new List<float>();
            for (int rank = 0; rank < maxRows; rank++)
                {
                List<float> values = rankRowDepths[rank];
                // Each rank's depth is the median of its observed row depths, or its center when
                // no lane filled it.
                observedDepths.Add(values.Count == 0 ? rankCenters[rank] : Median(values, rankCenters[rank]));
                }
            var depthPitches = new List<float>();
            for (int rank = 1; rank < observedDepths.Count; rank++)
                depthPitches.Add(Math.Abs(observedDepths[rank - 1] - observedDepths[rank]));
            // Depth pitch is the median gap between adjacent ranks, at least 0.01; with a single
            // rank there are no gaps and the lateral pitch is used.
            float depthPitch = Math.Max(0.01f, Median(depthPitches, refinedLateralPitch));

            var layout = new Layout { LateralPitch = refinedLateralPitch, DepthPitch = depthPitch };
            layout.Width = Math.Max(width, laneSamples.Count);
            var seats = new List<FormationSlotPacking.Seat>(samples.Count);
            for (int laneIndex = 0; laneIndex < rankMatch.Count; laneIndex++)
                {
                var occupied = new HashSet<int>(rankMatch[laneIndex].Keys);
                foreach (KeyValuePair<int, List<Sample>> entry in rankMatch[laneIndex].OrderBy(pair => pair.Key))
                    {
                    List<Sample> occupants = entry.Value.OrderByDescending(sample => sample.Depth).ThenBy(sample => sample.Id).ToList();
                    for (int occupant = 0; occupant < occupants.Count; occupant++)
                        {
                        int resolvedRank = entry.Key;
                        // Extra occupants take the next free rank; they never overwrite another survivor.
                        if (occupant > 0)
                            {
                            // Extra occupants of one row move to the next rank after the key that
                            // is still free in this lane. For example, keys 0 and 2 with three
                            // samples at rank 0 give ranks 0, 1 and 3.
                            resolvedRank = entry.Key + 1;
                            while (occupied.Contains(resolvedRank))
                                resolvedRank++;
                            occupied.Add(resolvedRank);
                            }
                        // A seat carries the soldier id, the resolved rank as Row and the lane's
                        // column as Column.
                        seats.Add(new FormationSlotPacking.Seat(occupants[occupant].Id, resolvedRank, laneIndices[laneIndex]));
                        }
                    }
                }
            // Looks for ranks whose seats fill an unbroken column span covering at least three
            // quarters of the width, where at least two ranks share the same start and count. The
            // widest such span wins, and ties go to the one shared by more ranks.
            var contiguousRun = seats.GroupBy(seat => seat.Row)
                .Select(row => new
                    {
                    Count = row.Count(),
                    Left = row.Min(seat => seat.Column),
                    Right = row.Max(seat => seat.Column)
                    })
                .Where(row => row.Count > 1 && row.Count * 4 >= layout.Width * 3 &&
                    row.Right - row.Left + 1 == row.Count)
                .GroupBy(row => new { row.Left, row.Count })
                .Where(group => group.Count() >= 2)
                .OrderByDescending(group => group.Key.Count)
                .ThenByDescending(group => group.Count())
                .FirstOrDefault();
            if (contiguousRun != null)
                {
                // For example, width 6 with two ranks seated in columns 1..5 (5 × 4 = 20 ≥ 18)
                // sets width 5 and shifts every column left by 1.
                layout.Width = contiguousRun.Key.Count;
                if (contiguousRun.Key.Left != 0)
                    {
                    for (int seat = 0; seat < seats.Count; seat++)
                        {
                        FormationSlotPacking.Seat item = seats[seat];
                        seats[seat] = new FormationSlotPacking.Seat(item.Id, item.Row, item.Column - contiguousRun.Key.Left);
                        }
                    }
                }
            List<FormationSlotPacking.Seat> packed = FormationSlotPacking.Pack(seats, layout.Width);
            float averageRow = (float)packed.Average(seat => seat.Row);
            foreach (FormationSlotPacking.Seat seat in packed)
                {
                // Columns are centered on the middle of the width: with width 5 and pitch 1.1,
                // column 0 lands at -2.2 and column 4 at 2.2.
                float captureLateral = (seat.Column - (layout.Width - 1) * 0.5f) * refinedLateralPitch;
                // Depth is measured from the mean rank: with ranks 0..2 the mean is 1, so rank 0
                // sits one depthPitch forward and rank 2 one depthPitch back.
                float captureDepth = (averageRow - seat.Row) * depthPitch;
                layout.Cells.Add(new Cell(seat.Id, captureLateral, captureDepth));
                }
            return layout;
            }

        internal static Vector2 ComputeCorrection(float errorX, float errorZ,
            float relativeVelocityX, float relativeVelocityZ, float deadZone,
            float maximumAcceleration, float positionGain, float damping)
            {
            // Inside the dead zone the correction is zero.
            float distance = (float)Math.Sqrt(errorX * errorX + errorZ * errorZ);
            if (distance <= deadZone)
                return new Vector2(0f, 0f);
            // Subtracts the dead zone from the error's length so the output rises from zero at its
            // edge: an error of 1.0 with deadZone 0.2 acts as 0.8 in the same direction.
            float scale = (distance - deadZone) / distance;
            // Spring toward the slot minus damping on relative velocity.
            float x = errorX * scale * positionGain - relativeVelocityX * damping;
            float z = errorZ * scale * positionGain - relativeVelocityZ * damping;
            float length = (float)Math.Sqrt(x * x + z * z);
            // Caps the length while keeping the direction: (3, 4) has length 5, so with a cap of 2
            // it scales by 0.4 to (1.2, 1.6). The length > 0 check avoids dividing by zero.
            if (length > maximumAcceleration && length > 0f)
                {
                float limit = maximumAcceleration / length;
                x *= limit;
                z *= limit;
                }
            return new Vector2(x, z);
            }

        /// <summary>
        /// Sorts the caller's list in place. For an even count it returns the upper middle value,
        /// so [1, 2, 3, 4] gives 3; an empty list gives fallback.
        /// </summary>
        private static float Median(List<float> values, float fallback)
            {
            if (values.Count == 0)
                return fallback;
            values.Sort();
            return values[values.Count / 2];
            }

        private static int FindNearestAvailableRank(List<float> descendingDepths, float depth,
            HashSet<int> used)
            {
            // descendingDepths is sorted by descending depth; on equal distance the lower index wins.
            int start = 0, end = descendingDepths.Count;
            while (start < end)
                {
                // Binary search finds the first index whose depth is at or below the target, so
                // the two nearest candidates are start - 1 and start.
                int midpoint = start + (end - start) / 2;
                if (descendingDepths[midpoint] > depth)
                    start = midpoint + 1;
                else
                    end = midpoint;
                }
            int left = start - 1;
            int right = start;
            // Walks outward from that split, always trying the closer side first and skipping
            // ranks already in used.
            while (left >= 0 || right < descendingDepths.Count)
                {
                float leftDistance = left >= 0 ? Math.Abs(descendingDepths[left] - depth) : float.PositiveInfinity;
                float rightDistance = right < descendingDepths.Count ? Math.Abs(descendingDepths[right] - depth) : float.PositiveInfinity;
                if (leftDistance <= rightDistance)
                    {
                    if (!used.Contains(left)) return left;
                    left--;
                    }
                else
                    {
                    if (!used.Contains(right)) return right;
                    right++;
                    }
                }
            // When every rank is used, this returns the split point clamped into the list range.
            return Math.Max(0, Math.Min(descendingDepths.Count - 1, start));
            }
        }
    }
