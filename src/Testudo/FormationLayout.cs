/*
 * The plain slot model of a phalanx or testudo block, with no engine state of its own.
 * CreateDeployment clusters the eligible, live members by team, deployment group, facing and
 * proximity, bands each cluster into ranks by depth and lays it out as a rank-and-file grid: row 0
 * is the front at local z 0, rear rows lie at negative z, x runs to the right of the heading, and
 * each seat links to the seats ahead of it and behind it in its file. Every group gets a frame
 * whose anchor is the centre of its front row; GetSlotWorld maps a local seat through a frame.
 * Group and slot ids start at 0 and a slot's id equals its list index. MemberKey -1 marks a vacant
 * seat, and OriginalMemberKey keeps the key of the member the seat was built or reserved for.
 * Reconcile re-seats members every fixed step, AppendRearSeat adds one seat to a group, and Update
 * turns the bodies' physical state into the testudo's per-slot pose decisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Testudo
{
    internal static class FormationLayout
    {
        /// <summary>
        /// Slots of every group, the frame of each group keyed by group id, and the mean facing of
        /// the deployed members as a fallback heading.
        /// </summary>
        internal sealed class Layout
        {
            internal readonly List<Slot> Slots = new List<Slot>();
            internal readonly Dictionary<int, GroupFrame> GroupFrames = new Dictionary<int, GroupFrame>();
            internal Vector3 Forward = Vector3.forward;
        }

        /// <summary>
        /// One seat. LocalPosition is (lateral, 0, depth) in its group's frame. Every key and link
        /// uses -1 for none. FarRallyReservation marks a seat whose owner was seated from beyond
        /// the reattach radius and is still walking in: planners must neither move it nor fill it,
        /// and it does not set the march pace.
        /// </summary>
        internal sealed class Slot
        {
            internal int Id;
            internal int Team;
            internal int GroupId;
            internal int DeploymentGroup = -1;
            internal int Column;
            internal int Row;
            internal int PoseVariant;
            internal int MemberKey = -1;
            internal int OriginalMemberKey = -1;
            internal int FrontSlotId = -1;
            internal int RearSlotId = -1;
            internal Vector3 Forward = Vector3.forward;
            internal Vector3 DeployPosition;
            internal Vector3 LocalPosition;
            internal float CohesionLateral;
            internal bool FrontlineCombat;
            internal bool FarRallyReservation;
        }

        /// <summary>
        /// RuntimeOwned is false for frames built with the deployment and true once SetGroupFrame
        /// has written the frame.
        /// </summary>
        internal sealed class GroupFrame
        {
            internal Vector3 Anchor;
            internal Vector3 Heading = Vector3.forward;
            internal bool RuntimeOwned;
        }

        /// <summary>
        /// Snapshot of one member. SlotStable false releases its seat; CanReattach false keeps an
        /// unseated member out of every vacancy.
        /// </summary>
        internal sealed class Member
        {
            internal int Key;
            internal int Team;
            internal int DeploymentGroup = -1;
            internal Vector3 Position;
            internal Vector3 Forward = Vector3.forward;
            internal bool Eligible;
            internal bool Alive;
            internal bool SlotStable = true;
            internal bool CanReattach = true;
        }

        /// <summary>
        /// Measured state of one seated body. ExistingRoofRequest tells Update that the body
        /// already holds a roof request from the controller.
        /// </summary>
        internal sealed class PhysicalState
        {
            internal int Key;
            internal Vector3 Position;
            internal Vector3 Forward = Vector3.forward;
            internal bool Eligible;
            internal bool Alive;
            internal bool Grounded;
            internal bool Recovering;
            internal bool Falling;
            internal bool ExistingRoofRequest;
            internal bool Upright;
            internal bool Overhead;
        }

        /// <summary>
        /// Pose decision for one slot. PredecessorKey is the occupant of the seat ahead in the
        /// file, or -1.
        /// </summary>
        internal sealed class Decision
        {
            internal int SlotId;
            internal int PredecessorKey = -1;
            internal bool Eligible;
            internal bool FacingGroup;
            internal bool HoldUpright;
            internal bool HoldOverhead;
        }

        /// <summary>
        /// anchor + right × local.x + up × local.y + heading × local.z, with the heading flattened;
        /// right is Cross(up, heading). A degenerate heading counts as world forward.
        /// </summary>
        internal static Vector3 GetSlotWorld(Vector3 local, Vector3 anchor, Vector3 heading)
        {
            Vector3 forward = Flat(heading);
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            return anchor + right * local.x + Vector3.up * local.y + forward * local.z;
        }

        internal static Vector3 GetSlotWorld(Slot slot, Vector3 anchor, Vector3 heading)
        {
            return GetSlotWorld(slot.LocalPosition, anchor, heading);
        }

        /// <summary>
        /// Creates the group's frame or updates the existing object in place, so holders of it see
        /// the new anchor and heading.
        /// </summary>
        internal static void SetGroupFrame(Layout layout, int groupId, Vector3 anchor, Vector3 heading)
        {
            if (!layout.GroupFrames.TryGetValue(groupId, out GroupFrame frame) || frame == null)
            {
                layout.GroupFrames[groupId] = frame = new GroupFrame();
            }

            frame.Anchor = anchor;
            frame.Heading = heading;
            frame.RuntimeOwned = true;
        }

        /// <summary>
        /// Deployment with every rank, the second included, rankSpacing behind the one ahead.
        /// </summary>
        internal static Layout CreateDeployment(IList<Member> members, float columnSpacing,
            float rankSpacing, float recruitmentRadius, float groupingBand, float facingCosine)
        {
            return CreateDeploymentWithFrontPairSpacing(members, columnSpacing, rankSpacing,
                rankSpacing, recruitmentRadius, groupingBand, facingCosine);
        }

        /// <summary>
        /// Seats every eligible, live member. Two members share a group when they are on the same
        /// team and deployment group, stand within recruitmentRadius of each other and face alike
        /// (dot of the flat facings at least facingCosine); groups are chains of such pairs,
        /// numbered in the order of their first member. Inside a group, rank 1 stands
        /// frontPairSpacing behind the front rank and every further rank rankSpacing behind the one
        /// ahead.
        /// </summary>
        internal static Layout CreateDeploymentWithFrontPairSpacing(IList<Member> members,
            float columnSpacing, float frontPairSpacing, float rankSpacing, float recruitmentRadius,
            float groupingBand, float facingCosine)
        {
            var layout = new Layout();
            List<Member> seated = members == null ? new List<Member>()
                : members.Where(member => member != null && member.Eligible && member.Alive).ToList();
            layout.Forward = MeanFacing(seated);

            var groupOf = Enumerable.Repeat(-1, seated.Count).ToArray();
            int groupCount = 0;
            for (int first = 0; first < seated.Count; first++)
            {
                if (groupOf[first] >= 0)
                {
                    continue;
                }

                // Breadth-first walk over the pair rule collects one group.
                var group = new List<Member>();
                var open = new Queue<int>();
                groupOf[first] = groupCount;
                open.Enqueue(first);
                while (open.Count > 0)
                {
                    int current = open.Dequeue();
                    group.Add(seated[current]);
                    for (int other = 0; other < seated.Count; other++)
                    {
                        if (groupOf[other] < 0 && ShareGroup(seated[current], seated[other],
                            recruitmentRadius, facingCosine))
                        {
                            groupOf[other] = groupCount;
                            open.Enqueue(other);
                        }
                    }
                }

                AddGroup(layout, groupCount++, group, columnSpacing, frontPairSpacing, rankSpacing,
                    groupingBand);
            }
            return layout;
        }

        /// <summary>
        /// Gives one member a seat in a group and returns it, or null when the group has no slots.
        /// A vacant front seat is used first (the one nearest the centre); otherwise a new seat
        /// takes the free column nearest the centre of a last row shorter than the block, or
        /// starts a new row behind it. Seats already placed never move. The seat gets memberKey
        /// (-1 leaves it vacant) and originalMemberKey, which reserves it for that member.
        /// </summary>
        internal static Slot AppendRearSeat(Layout layout, int groupId, int memberKey,
            int originalMemberKey, float columnSpacing, float rankSpacing, float frontPairSpacing)
        {
            if (layout == null)
            {
                return null;
            }

            List<Slot> group = layout.Slots.Where(slot => slot.GroupId == groupId).ToList();
            if (group.Count == 0)
            {
                return null;
            }

            Slot vacancy = group.Where(slot => slot.Row == 0 && slot.MemberKey < 0)
                .OrderBy(slot => Math.Abs(slot.LocalPosition.x)).ThenBy(slot => slot.Id).FirstOrDefault();
            if (vacancy != null)
            {
                vacancy.MemberKey = memberKey;
                vacancy.OriginalMemberKey = originalMemberKey;
                return vacancy;
            }

            int minColumn = group.Min(slot => slot.Column);
            int maxColumn = group.Max(slot => slot.Column);
            float centre = (minColumn + maxColumn) * 0.5f;
            int lastRow = group.Max(slot => slot.Row);
            List<Slot> lastSeats = group.Where(slot => slot.Row == lastRow).ToList();
            // Example: columns 0 to 4 with a last row on 1, 2 and 3 give column 0 (nearest of 0
            // and 4, ties to the lower); a full last row gives column 2 of a new row.
            List<int> columns = Enumerable.Range(minColumn, maxColumn - minColumn + 1)
                .OrderBy(column => Math.Abs(column - centre)).ThenBy(column => column).ToList();
            List<int> free = columns.Where(column => lastSeats.All(slot => slot.Column != column)).ToList();
            int row = free.Count > 0 ? lastRow : lastRow + 1;
            int seatColumn = free.Count > 0 ? free[0] : columns[0];

            // The seat keeps its file's lateral offset and its row's depth when they exist.
            Slot inFile = group.Where(slot => slot.Column == seatColumn)
                .OrderByDescending(slot => slot.Row).FirstOrDefault();
            float x = inFile != null ? inFile.LocalPosition.x : (seatColumn - centre) * columnSpacing;
            float z = row == lastRow ? lastSeats[0].LocalPosition.z
                : lastSeats[0].LocalPosition.z - (lastRow == 0 ? frontPairSpacing : rankSpacing);
            var local = new Vector3(x, 0f, z);

            Vector3 anchor, heading;
            if (layout.GroupFrames.TryGetValue(groupId, out GroupFrame frame) && frame != null)
            {
                anchor = frame.Anchor;
                heading = Flat(frame.Heading);
            }
            else
            {
                // Without a frame the group's first seat implies one.
                heading = Flat(group[0].Forward);
                anchor = group[0].DeployPosition - GetSlotWorld(group[0].LocalPosition, Vector3.zero, heading);
            }

            Slot front = group.FirstOrDefault(slot => slot.Row == row - 1 && slot.Column == seatColumn);
            var seat = new Slot
            {
                Id = layout.Slots.Max(slot => slot.Id) + 1,
                Team = group[0].Team,
                GroupId = groupId,
                DeploymentGroup = group[0].DeploymentGroup,
                Column = seatColumn,
                Row = row,
                PoseVariant = (row + seatColumn) & 1,
                MemberKey = memberKey,
                OriginalMemberKey = originalMemberKey,
                FrontSlotId = front == null ? -1 : front.Id,
                Forward = heading,
                DeployPosition = GetSlotWorld(local, anchor, heading),
                LocalPosition = local,
                CohesionLateral = x
            };
            if (front != null)
            {
                front.RearSlotId = seat.Id;
            }
            layout.Slots.Add(seat);
            return seat;
        }

        /// <summary>
        /// Re-seats members from a snapshot. An occupant keeps its seat while it is in the
        /// snapshot, alive, eligible and stable; otherwise the seat is vacated and its group added
        /// to pendingGroups, which the caller drains. Unseated members that are alive, eligible,
        /// stable and free to reattach then take vacant seats of their team and deployment group:
        /// first those within reattachRadius, nearest pair first and the member's own reserved
        /// seat before any other; a member with none in reach takes its own reserved seat, else
        /// the nearest vacancy, as a far-rally reservation that ends once it comes within the
        /// radius.
        /// </summary>
        internal static void Reconcile(Layout layout, IList<Member> snapshot, float reattachRadius,
            HashSet<int> pendingGroups)
        {
            if (layout == null)
            {
                return;
            }

            var byKey = new Dictionary<int, Member>();
            if (snapshot != null)
            {
                foreach (Member member in snapshot)
                {
                    if (member != null)
                    {
                        byKey[member.Key] = member;
                    }
                }
            }

            var seated = new HashSet<int>();
            foreach (Slot slot in layout.Slots)
            {
                if (slot.MemberKey < 0)
                {
                    slot.FarRallyReservation = false;
                    continue;
                }

                // A key already seated earlier in the list loses this second seat.
                if (!byKey.TryGetValue(slot.MemberKey, out Member occupant) || !occupant.Alive ||
                    !occupant.Eligible || !occupant.SlotStable || !seated.Add(occupant.Key))
                {
                    slot.MemberKey = -1;
                    slot.FarRallyReservation = false;
                    if (pendingGroups != null)
                    {
                        pendingGroups.Add(slot.GroupId);
                    }
                    continue;
                }

                if (slot.FarRallyReservation &&
                    FlatDistance(occupant.Position, SlotWorld(layout, slot)) <= reattachRadius)
                {
                    slot.FarRallyReservation = false;
                }
            }

            List<Member> candidates = byKey.Values
                .Where(member => !seated.Contains(member.Key) && member.Alive && member.Eligible &&
                    member.SlotStable && member.CanReattach)
                .OrderBy(member => member.Key).ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            List<Slot> vacant = layout.Slots.Where(slot => slot.MemberKey < 0).ToList();
            var near = new List<(float Distance, Slot Slot, Member Member)>();
            foreach (Member member in candidates)
            {
                foreach (Slot slot in vacant)
                {
                    float distance = FlatDistance(member.Position, SlotWorld(layout, slot));
                    if (Fits(slot, member) && distance <= reattachRadius)
                    {
                        near.Add((distance, slot, member));
                    }
                }
            }

            foreach (var pair in near
                .OrderBy(pair => pair.Slot.OriginalMemberKey == pair.Member.Key ? 0 : 1)
                .ThenBy(pair => pair.Distance).ThenBy(pair => pair.Slot.Id).ThenBy(pair => pair.Member.Key))
            {
                if (pair.Slot.MemberKey < 0 && seated.Add(pair.Member.Key))
                {
                    pair.Slot.MemberKey = pair.Member.Key;
                }
            }

            foreach (Member member in candidates)
            {
                if (seated.Contains(member.Key))
                {
                    continue;
                }

                Slot rally = vacant
                    .Where(slot => slot.MemberKey < 0 && Fits(slot, member))
                    .OrderBy(slot => slot.OriginalMemberKey == member.Key ? 0 : 1)
                    .ThenBy(slot => FlatDistance(member.Position, SlotWorld(layout, slot)))
                    .ThenBy(slot => slot.Id).FirstOrDefault();
                if (rally != null)
                {
                    rally.MemberKey = member.Key;
                    rally.FarRallyReservation = true;
                    seated.Add(member.Key);
                }
            }
        }

        /// <summary>
        /// Refills decisions with one entry per slot, in slot order, reusing the entries already
        /// in the list. A seated body is eligible when its physical state is eligible, alive, not
        /// falling, and grounded or recovering; it faces the group when its flat facing lies
        /// within 90 degrees of the frame heading. It stands in place when it is within
        /// lateralTolerance across and depthTolerance along the heading of its seat. An eligible
        /// body facing the group holds upright in the front row when in place or already upright,
        /// and holds the roof overhead in a rear row when in place or still overhead under its
        /// existing roof request.
        /// </summary>
        internal static void Update(Layout layout, IList<PhysicalState> physical, float lateralTolerance,
            float depthTolerance, List<Decision> decisions)
        {
            if (decisions == null)
            {
                return;
            }

            int count = 0;
            if (layout != null)
            {
                var bodies = new Dictionary<int, PhysicalState>();
                if (physical != null)
                {
                    foreach (PhysicalState state in physical)
                    {
                        if (state != null)
                        {
                            bodies[state.Key] = state;
                        }
                    }
                }

                var byId = new Dictionary<int, Slot>();
                foreach (Slot slot in layout.Slots)
                {
                    byId[slot.Id] = slot;
                }

                foreach (Slot slot in layout.Slots)
                {
                    if (count == decisions.Count)
                    {
                        decisions.Add(new Decision());
                    }
                    Decision decision = decisions[count++];
                    decision.SlotId = slot.Id;
                    decision.PredecessorKey = slot.FrontSlotId >= 0 &&
                        byId.TryGetValue(slot.FrontSlotId, out Slot front) ? front.MemberKey : -1;

                    PhysicalState body = null;
                    bool present = slot.MemberKey >= 0 && bodies.TryGetValue(slot.MemberKey, out body);
                    Vector3 heading;
                    Vector3 seat;
                    if (layout.GroupFrames.TryGetValue(slot.GroupId, out GroupFrame frame) && frame != null)
                    {
                        heading = Flat(frame.Heading);
                        seat = GetSlotWorld(slot, frame.Anchor, frame.Heading);
                    }
                    else
                    {
                        heading = Flat(slot.Forward);
                        seat = slot.DeployPosition;
                    }

                    decision.Eligible = present && body.Eligible && body.Alive && !body.Falling &&
                        (body.Grounded || body.Recovering);
                    decision.FacingGroup = present && Vector3.Dot(Flat(body.Forward), heading) > 0f;
                    bool inPlace = false;
                    if (present)
                    {
                        Vector3 error = body.Position - seat;
                        inPlace = Math.Abs(Vector3.Dot(error, Vector3.Cross(Vector3.up, heading))) <= lateralTolerance &&
                            Math.Abs(Vector3.Dot(error, heading)) <= depthTolerance;
                    }

                    bool ready = decision.Eligible && decision.FacingGroup;
                    decision.HoldUpright = ready && slot.Row == 0 && (inPlace || body.Upright);
                    decision.HoldOverhead = ready && slot.Row > 0 &&
                        (inPlace || (body.ExistingRoofRequest && body.Overhead));
                }
            }
            decisions.RemoveRange(count, decisions.Count - count);
        }

        /// <summary>
        /// Bands one group into ranks, front-most first: a member joins the current rank while it
        /// stands no more than groupingBand behind the rank's front-most member. Each rank runs left
        /// to right; the widest rank sets the number of files, and a shorter rank takes the block
        /// of files nearest its own lateral position. The anchor is where the members' offsets
        /// from their seats average out.
        /// </summary>
        private static void AddGroup(Layout layout, int groupId, List<Member> group, float columnSpacing,
            float frontPairSpacing, float rankSpacing, float groupingBand)
        {
            Vector3 heading = MeanFacing(group);
            Vector3 right = Vector3.Cross(Vector3.up, heading);

            var ranks = new List<List<Member>>();
            float rankFront = 0f;
            foreach (Member member in group.OrderByDescending(member => Vector3.Dot(member.Position, heading))
                .ThenBy(member => member.Key))
            {
                float depth = Vector3.Dot(member.Position, heading);
                if (ranks.Count == 0 || rankFront - depth > groupingBand)
                {
                    ranks.Add(new List<Member>());
                    rankFront = depth;
                }
                ranks[ranks.Count - 1].Add(member);
            }
            foreach (List<Member> rank in ranks)
            {
                rank.Sort((a, b) =>
                {
                    int side = Vector3.Dot(a.Position, right).CompareTo(Vector3.Dot(b.Position, right));
                    return side != 0 ? side : a.Key.CompareTo(b.Key);
                });
            }

            int width = ranks.Max(rank => rank.Count);
            List<Member> widest = ranks.First(rank => rank.Count == width);
            float widestCentre = widest.Average(member => Vector3.Dot(member.Position, right));
            float pitch = width > 1
                ? (Vector3.Dot(widest[width - 1].Position, right) - Vector3.Dot(widest[0].Position, right)) / (width - 1)
                : columnSpacing;
            if (pitch < 0.01f)
            {
                pitch = columnSpacing;
            }

            var seats = new List<KeyValuePair<Member, (int Column, int Row)>>();
            for (int row = 0; row < ranks.Count; row++)
            {
                List<Member> rank = ranks[row];
                float offset = rank.Average(member => Vector3.Dot(member.Position, right)) - widestCentre;
                int start = Mathf.Clamp(Mathf.RoundToInt(offset / pitch + (width - rank.Count) * 0.5f),
                    0, width - rank.Count);
                for (int i = 0; i < rank.Count; i++)
                {
                    seats.Add(new KeyValuePair<Member, (int Column, int Row)>(rank[i], (start + i, row)));
                }
            }

            Vector3 anchorSum = Vector3.zero;
            foreach (var seat in seats)
            {
                anchorSum += seat.Key.Position - GetSlotWorld(
                    LocalSeat(seat.Value, width, columnSpacing, frontPairSpacing, rankSpacing), Vector3.zero, heading);
            }
            Vector3 anchor = anchorSum / seats.Count;

            var byCell = new Dictionary<(int Column, int Row), Slot>();
            foreach (var seat in seats)
            {
                Vector3 local = LocalSeat(seat.Value, width, columnSpacing, frontPairSpacing, rankSpacing);
                var slot = new Slot
                {
                    Id = layout.Slots.Count,
                    Team = seat.Key.Team,
                    GroupId = groupId,
                    DeploymentGroup = seat.Key.DeploymentGroup,
                    Column = seat.Value.Column,
                    Row = seat.Value.Row,
                    PoseVariant = (seat.Value.Column + seat.Value.Row) & 1,
                    MemberKey = seat.Key.Key,
                    OriginalMemberKey = seat.Key.Key,
                    Forward = heading,
                    DeployPosition = GetSlotWorld(local, anchor, heading),
                    LocalPosition = local,
                    CohesionLateral = Vector3.Dot(seat.Key.Position - anchor, right)
                };
                layout.Slots.Add(slot);
                byCell[seat.Value] = slot;
            }
            foreach (var cell in byCell)
            {
                if (byCell.TryGetValue((cell.Key.Column, cell.Key.Row - 1), out Slot front))
                {
                    cell.Value.FrontSlotId = front.Id;
                    front.RearSlotId = cell.Value.Id;
                }
            }

            layout.GroupFrames[groupId] = new GroupFrame { Anchor = anchor, Heading = heading };
        }

        /// <summary>
        /// Local seat of a (column, row) cell: files centred on x, row 0 at z 0.
        /// </summary>
        private static Vector3 LocalSeat((int Column, int Row) cell, int width, float columnSpacing,
            float frontPairSpacing, float rankSpacing)
        {
            float depth = cell.Row == 0 ? 0f : frontPairSpacing + (cell.Row - 1) * rankSpacing;
            return new Vector3((cell.Column - (width - 1) * 0.5f) * columnSpacing, 0f, -depth);
        }

        private static bool ShareGroup(Member a, Member b, float recruitmentRadius, float facingCosine)
        {
            return a.Team == b.Team && a.DeploymentGroup == b.DeploymentGroup &&
                FlatDistance(a.Position, b.Position) <= recruitmentRadius &&
                Vector3.Dot(Flat(a.Forward), Flat(b.Forward)) >= facingCosine;
        }

        /// <summary>
        /// Same team, and either side without a deployment group or both in the same one.
        /// </summary>
        private static bool Fits(Slot slot, Member member)
        {
            return slot.Team == member.Team && (slot.DeploymentGroup < 0 || member.DeploymentGroup < 0 ||
                slot.DeploymentGroup == member.DeploymentGroup);
        }

        /// <summary>
        /// The seat through its group's frame, or its deploy position when the group has none.
        /// </summary>
        private static Vector3 SlotWorld(Layout layout, Slot slot)
        {
            return layout.GroupFrames.TryGetValue(slot.GroupId, out GroupFrame frame) && frame != null
                ? GetSlotWorld(slot, frame.Anchor, frame.Heading)
                : slot.DeployPosition;
        }

        /// <summary>
        /// The flat mean of the members' facings, world forward when they cancel out.
        /// </summary>
        private static Vector3 MeanFacing(IEnumerable<Member> members)
        {
            Vector3 facingSum = Vector3.zero;
            foreach (Member member in members)
            {
                facingSum += Flat(member.Forward);
            }
            return Flat(facingSum);
        }

        private static Vector3 Flat(Vector3 direction)
        {
            direction.y = 0f;
            direction = direction.normalized;
            return direction.sqrMagnitude < 0.5f ? Vector3.forward : direction;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return (a - b).magnitude;
        }
    }
}
