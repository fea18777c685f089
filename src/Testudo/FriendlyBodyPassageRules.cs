/*
 * Pure helpers with no shared state. FriendlyBodyPassageRules gives yes/no answers for a mover and
 * a blocker. It decides whether a live pair or a live-and-corpse pair may get a lease, whether the
 * blocker lies on the mover's path home, and when an ignored pair should be refreshed, restored or
 * expired. Pair keys and scoped group ids give it stable identifiers. GenericCasualtySlotGrid
 * snaps positions into rows by depth and columns by lateral offset, and ExpandRearSeats builds on
 * that grid to list unoccupied seats behind the front row.
 */
using System;
using System.Linq;

namespace Testudo
{
    internal static class FriendlyBodyPassageRules
    {
        internal const int MaxFallbackPairsPerUpdate = 4;
        internal const int MaxFallbackProbesPerUpdate = 64;
        internal const int MaxYieldPairsPerUpdate = 8;

        internal static bool CanLease(
            int groupId,
            int moverGroupId,
            int blockerGroupId,
            int moverTeam,
            int blockerTeam,
            bool eligibleSlotMoverPair,
            bool bothLive,
            bool eitherPossessed,
            bool engaged,
            bool touching,
            bool layerIgnored,
            bool pairIgnored)
        {
            // Every condition must hold. A groupId of -1, which ScopedGroupId returns for
            // out-of-range input, therefore never grants a lease.
            return groupId >= 0 && moverGroupId == groupId && blockerGroupId == groupId &&
                   moverGroupId == blockerGroupId && moverTeam == blockerTeam &&
                   eligibleSlotMoverPair && bothLive && !eitherPossessed && !engaged && touching &&
                   !layerIgnored && !pairIgnored;
        }

        internal static bool CanLeaseCorpse(int groupId, int moverGroupId, int blockerGroupId,
            bool stalledOnPath, bool moverLive, bool blockerConfirmedDead, bool moverPossessed,
            bool touching, bool layerIgnored, bool pairIgnored)
        {
            // Unlike CanLease, there is no team check. The mover must be stalled, the blocker must
            // be confirmed dead, and only the mover's possession matters.
            return groupId >= 0 && moverGroupId == groupId && blockerGroupId == groupId &&
                   stalledOnPath && moverLive && blockerConfirmedDead && !moverPossessed && touching &&
                   !layerIgnored && !pairIgnored;
        }

        internal static long UnitPairKey(int firstId, int secondId)
        {
            // The unsigned cast makes negative ids sort above all non-negative ones, so -1 orders
            // as 0xFFFFFFFF.
            uint first = unchecked((uint)firstId), second = unchecked((uint)secondId);
            uint low = first < second ? first : second, high = first < second ? second : first;
            // The key ignores argument order: (7,3) and (3,7) both give (3<<32)|7. Each unordered
            // pair of ids maps to its own key.
            return ((long)low << 32) | high;
        }

        internal static bool ShouldRefreshLease(bool stalledOnPath, bool touching) => stalledOnPath && touching;

        internal static bool ShouldDeferRestore(bool stillTouching) => stillTouching;

        internal static int ScopedGroupId(int scope, int runtimeGroupId)
        {
            // Accepts only scopes 1 to 3 and runtime ids 0 to 999999. The largest result, 3999999,
            // fits in an int. For example, scope 2 with id 45 gives 2000045.
            if (scope < 1 || scope > 3 || runtimeGroupId < 0 || runtimeGroupId >= 1000000) return -1;
            return scope * 1000000 + runtimeGroupId;
        }

        internal static bool IsStalled(float slotError, float stallSince, float now, float minimumError, float minimumStallSeconds)
        {
            // A negative stallSince means no stall has started. With error 0.5 over a minimum of
            // 0.3, stallSince 10, now 11.2 and a minimum of 1 second, the result is true.
            return slotError > minimumError && stallSince >= 0f && now - stallSince >= minimumStallSeconds;
        }

        internal static bool BlocksPath(float moverX, float moverZ, float homeX, float homeZ,
            float blockerX, float blockerZ, float maxAlong, float maxAcross)
        {
            float pathX = homeX - moverX, pathZ = homeZ - moverZ;
            float pathLength = (float)Math.Sqrt(pathX * pathX + pathZ * pathZ);
            // A mover already at home has no direction of travel, so nothing blocks it. This
            // return also keeps the next line from dividing by near zero.
            if (pathLength < 0.001f) return false;
            pathX /= pathLength; pathZ /= pathLength;
            float toBlockerX = blockerX - moverX, toBlockerZ = blockerZ - moverZ;
            // along is the blocker's forward distance on the unit mover-to-home direction. across
            // is the perpendicular distance, taken from the 2D cross product.
            float along = toBlockerX * pathX + toBlockerZ * pathZ;
            float across = Math.Abs(toBlockerX * pathZ - toBlockerZ * pathX);
            // A blocker up to 0.15 behind still counts, and it must not lie beyond home or
            // maxAlong. Example: mover (0,0), home (3,0), blocker (1,0.2), maxAlong 2, maxAcross
            // 0.5 gives along 1 and across 0.2, so the result is true.
            return along >= -0.15f && along <= Math.Min(pathLength, maxAlong) && across <= maxAcross;
        }

        internal static bool ShouldRestore(bool ownedByHelper, bool currentlyIgnored, bool stillTouching)
        {
            // Without a battle reset, a pair is restored only once its members stop touching.
            return ShouldRestore(ownedByHelper, currentlyIgnored, stillTouching, false);
        }

        internal static bool ShouldRestore(bool ownedByHelper, bool currentlyIgnored,
            bool stillTouching, bool battleReset)
        {
            // Only pairs this helper made ignored are restored. A battle reset restores them even
            // while they still touch.
            return ownedByHelper && currentlyIgnored && (battleReset || !stillTouching);
        }

        internal static bool ShouldExpire(float now, float lastSeen, float maxLeaseSeconds)
        {
            // A non-positive limit makes every lease expire at once. With lastSeen 5, now 7 and a
            // limit of 2, the lease expires.
            return maxLeaseSeconds <= 0f || now - lastSeen >= maxLeaseSeconds;
        }

        internal static bool DiagnosticsEnabled(string value)
        {
            // Only the exact ordinal string "1" enables diagnostics, so null and "true" do not.
            return string.Equals(value, "1", StringComparison.Ordinal);
        }
    }

    internal static class GenericCasualtySlotGrid
    {
        internal sealed class Cell { internal int Id; internal int Row; internal int Column; }
        internal sealed class Coordinate { internal float Depth; internal float Lateral; }

        internal static System.Collections.Generic.List<Cell> Build(
            System.Collections.Generic.IList<float> depths,
            System.Collections.Generic.IList<float> laterals,
            float lateralPitch,
            float depthPitch)
        {
            // The index in depths and laterals is a soldier's Id. Lists that are missing, of
            // different lengths or empty yield no cells.
            if (depths == null || laterals == null || depths.Count != laterals.Count ||
                depths.Count == 0)
                return new System.Collections.Generic.List<Cell>();
            // Pitches are floored at 0.7, so the divisions below never use zero or a tiny pitch.
            lateralPitch = Math.Max(0.7f, lateralPitch);
            depthPitch = Math.Max(0.7f, depthPitch);
            float maxDepth = System.Linq.Enumerable.Max(depths);
            var rowCells = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Range(0, depths.Count),
                id => new { Id = id, Row = (int)Math.Round((maxDepth - depths[id]) / depthPitch), Lateral = laterals[id] }));
            int width = System.Linq.Enumerable.Max(System.Linq.Enumerable.GroupBy(
                rowCells, cell => cell.Row), row => System.Linq.Enumerable.Count(row));
            // Columns are measured from the smallest lateral in the lowest-numbered row of
            // greatest size, so other rows can get negative columns.
            float left = System.Linq.Enumerable.Min(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.GroupBy(rowCells, cell => cell.Row).Where(row => System.Linq.Enumerable.Count(row) == width), row => row.Key)
                    .First(), cell => cell.Lateral);
            var cells = new System.Collections.Generic.List<Cell>(rowCells.Count);
            foreach (var row in System.Linq.Enumerable.GroupBy(rowCells, c => c.Row))
            {
                var members = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderBy(row, c => c.Lateral), c => c.Id));
                foreach (var member in members)
                    cells.Add(new Cell { Id = member.Id, Row = row.Key,
                        Column = (int)Math.Round((member.Lateral - left) / lateralPitch, MidpointRounding.AwayFromZero) });
            }
            return cells.OrderBy(cell => cell.Row).ThenBy(cell => cell.Column).ThenBy(cell => cell.Id).ToList();
        }

        internal static System.Collections.Generic.List<Coordinate> ExpandRearSeats(
            System.Collections.Generic.IList<float> depths,
            System.Collections.Generic.IList<float> laterals,
            float lateralPitch,
            float depthPitch)
        {
            var emptySeats = new System.Collections.Generic.List<Coordinate>();
            var cells = Build(depths, laterals, lateralPitch, depthPitch);
            if (cells.Count == 0) return emptySeats;
            // Build always gives the greatest depth row 0, so every later row is a rear row.
            int frontRow = System.Linq.Enumerable.Min(cells, cell => cell.Row);
            // The grid width spans the smallest to the largest column over all rows. Empty seats
            // are looked for in columns minColumn to minColumn+width-1.
            int minColumn = System.Linq.Enumerable.Min(cells, cell => cell.Column);
            int width = System.Linq.Enumerable.Max(cells, cell => cell.Column) -
                minColumn + 1;
            var rowById = System.Linq.Enumerable.ToDictionary(cells, cell => cell.Id, cell => cell.Row);
            var rowMetrics = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Range(0, depths.Count),
                id => new { Id = id, Row = rowById[id], Depth = depths[id], Lateral = laterals[id] }));
            int widest = System.Linq.Enumerable.Max(System.Linq.Enumerable.GroupBy(
                cells, cell => cell.Row), row => System.Linq.Enumerable.Count(row));
            // The reference row is chosen exactly as in Build, so left here matches the origin
            // Build used for columns.
            int referenceRow = System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.GroupBy(cells, cell => cell.Row).Where(row => System.Linq.Enumerable.Count(row) == widest), row => row.Key)
                    .First().Key;
            float left = System.Linq.Enumerable.Min(System.Linq.Enumerable.Where(
                rowMetrics, item => item.Row == referenceRow), item => item.Lateral);
            foreach (var row in System.Linq.Enumerable.GroupBy(cells, cell => cell.Row).Where(row => row.Key > frontRow))
            {
                var existing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                    rowMetrics, item => item.Row == row.Key));
                // A filled seat takes the average depth of the soldiers already in that row.
                float depth = System.Linq.Enumerable.Average(existing, item => item.Depth);
                var occupied = new System.Collections.Generic.HashSet<int>(row.Select(cell => cell.Column));
                for (int column = minColumn; column < minColumn + width; column++)
                {
                    if (occupied.Contains(column)) continue;
                    float lateral = left + column * Math.Max(0.7f, lateralPitch);
                    // A seat is skipped if any soldier stands within 0.08 of it in both depth and
                    // lateral, even one that was rounded into another column or row.
                    bool used = System.Linq.Enumerable.Any(System.Linq.Enumerable.Range(0, depths.Count),
                        id => Math.Abs(depths[id] - depth) < 0.08f && Math.Abs(laterals[id] - lateral) < 0.08f);
                    if (!used) emptySeats.Add(new Coordinate { Depth = depth, Lateral = lateral });
                }
            }
            return emptySeats;
        }
    }
}
