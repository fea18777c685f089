/*
 * Keeps pike blocks in tidy ranks while a battle runs. ApplyLongFrontLayout rearranges very wide
 * groups into long fronts and records them in _longFrontGroups, which then sets the rank spacing
 * used by compaction, frame setup and the dimensions that CacheSlots publishes.
 * RebuildCompactRanks runs when the set of living members changes: it moves survivors forward
 * within each column and relinks the rows of long fronts. CaptureLateRoster waits until the set of
 * unplaced units has stayed the same for a while, then gives them a nearby vacant seat, a rear
 * seat from TryAppendLateSeat, or new groups merged into _layout. The column, group and id indexes
 * (_columns, _groups, _slotById) must be updated whenever slots are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    internal sealed partial class PhalanxController : MonoBehaviour
    {
        /// <summary>
        /// Refills _longFrontGroups from scratch, so a group stays a long front only if
        /// ShouldTranspose accepts it again on this pass. Groups with fewer than 60 slots are never
        /// reshaped.
        /// </summary>
        private void ApplyLongFrontLayout(FormationLayout.Layout layout)
        {
            _longFrontGroups.Clear();
            if (layout == null) return;
            foreach (var groupSlots in layout.Slots.GroupBy(slot => slot.GroupId))
            {
                var slots = groupSlots.ToList();
                if (slots.Count < 60) continue;
                int top = slots.Min(slot => slot.Row), left = slots.Min(slot => slot.Column);
                int depth = slots.Max(slot => slot.Row) - top + 1;
                int width = slots.Max(slot => slot.Column) - left + 1;
                // The last row can be partly filled. Its slot count and first column let
                // TryMapCell place that short row; tailCount is at least 1 so the count is never
                // zero.
                var tail = slots.Where(slot => slot.Row == top + depth - 1)
                    .OrderBy(slot => slot.Column).ThenBy(slot => slot.Id).ToList();
                int tailLeft = tail.Count == 0 ? left : tail[0].Column;
                int tailCount = Math.Max(1, tail.Count);
                // A group counts as manually ordered if any one of its occupied slots belongs to a
                // unit with a manual battle order.
                bool manuallyOrdered = slots.Any(slot => slot.MemberKey >= 0
                    && _byKey.TryGetValue(slot.MemberKey, out var candidate) && candidate != null
                    && ArcherVolley.BattleOrders.HasManualOrder(candidate.Unit));
                // Fill is the share of the bounding rectangle that holds slots. For example, 64
                // slots in 4 rows by 20 columns gives 64 / 80 = 0.8. A zero dimension gives 0
                // rather than dividing by zero.
                float fill = depth <= 0 || width <= 0
                    ? 0f : slots.Count / (float)(depth * width);
                if (!LongFrontFormationMath.ShouldTranspose(
                    slots.Count, depth, width, fill, manuallyOrdered))
                    continue;
                var mapped = new Dictionary<long, FormationLayout.Slot>();
                foreach (var slot in slots)
                {
                    LongFrontFormationMath.Cell cell;
                    // Uses lateral spacing 0.68 and rank spacing 0.90, the same values that
                    // RankSpacingForGroup and CacheSlots report for long fronts. A slot that
                    // cannot be mapped keeps its old row, column and position.
                    if (!LongFrontFormationMath.TryMapCell(slot.Row, slot.Column, top, left,
                        width, depth, tailCount, tailLeft, LongFrontColumnSpacing, LongFrontRankSpacing, out cell)) continue;
                    slot.Row = cell.Row;
                    slot.Column = cell.Column;
                    slot.LocalPosition = new Vector3(cell.LocalX, 0f, cell.LocalZ);
                    // The parity of row plus column gives a checkerboard of two pose variants.
                    slot.PoseVariant = (cell.Row + cell.Column) & 1;
                    // The old front and rear links point at the old grid, so they are cleared here
                    // and rebuilt in the second pass.
                    slot.FrontSlotId = -1;
                    slot.RearSlotId = -1;
                    FormationLayout.GroupFrame frame;
                    // The world deploy position is updated only when the group has a frame;
                    // otherwise the old one stays.
                    if (layout.GroupFrames.TryGetValue(slot.GroupId, out frame))
                        slot.DeployPosition = FormationLayout.GetSlotWorld(
                            slot.LocalPosition, frame.Anchor, frame.Heading);
                    mapped[SeatKey(slot.Row, slot.Column)] = slot;
                    if (slot.MemberKey >= 0 && _byKey.TryGetValue(slot.MemberKey, out var owner)
                        && owner != null) owner.DeploymentColumn = slot.Column;
                }
                // Links need a second pass because a slot's neighbour may not have been placed yet
                // when the slot itself is mapped.
                foreach (var slot in slots)
                {
                    FormationLayout.Slot front, rear;
                    if (mapped.TryGetValue(SeatKey(slot.Row - 1, slot.Column), out front))
                        slot.FrontSlotId = front.Id;
                    if (mapped.TryGetValue(SeatKey(slot.Row + 1, slot.Column), out rear))
                        slot.RearSlotId = rear.Id;
                }
                _longFrontGroups.Add(groupSlots.Key);
            }
        }

        /// <summary>
        /// Packs the row into the high 32 bits and the column into the low 32. The uint casts stop
        /// a negative value from sign-extending, so row -1, column 3 gives its own key that cannot
        /// collide with any other seat.
        /// </summary>
        private static long SeatKey(int row, int column)
        {
            return ((long)(uint)row << 32) | (uint)column;
        }

        private float RankSpacingForGroup(int groupId)
        {
            return _longFrontGroups.Contains(groupId) ? LongFrontRankSpacing : RankSpacing;
        }

        private bool HasAuthoritativeBattleRoster()
        {
            return ArcherVolley.BattleOrders.Active && ArcherVolley.BattleOrders.Units != null;
        }

        /// <summary>
        /// True only when battle orders are active and the members match, one for one by count and
        /// membership, the living, non-possessed sarissa units that the battle roster lists.
        /// </summary>
        private bool HasCompleteInitialRoster(IList<Member> initialMembers)
        {
            if (!HasAuthoritativeBattleRoster() || initialMembers == null) return false;
            var expected = new HashSet<Unit>(ArcherVolley.BattleOrders.Units.Where(unit =>
                Live(unit) && !IsPossessed(unit) && SarissaRig.IsSarissa(unit)));
            if (expected.Count != initialMembers.Count) return false;
            foreach (var member in initialMembers)
            {
                if (member == null || member.Unit == null || !expected.Contains(member.Unit))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Orders keys numerically before joining, so the same roster in any order gives the same
        /// text; keys 12, 3 and 7 become "3,7,12". Null members and members with no unit are left
        /// out.
        /// </summary>
        private static string BuildInitialRosterSignature(IList<Member> members)
        {
            return string.Join(",", members.Where(member => member != null && member.Unit != null)
                .Select(member => member.Key).OrderBy(key => key));
        }

        /// <summary>
        /// Survivors in each column move forward to fill gaps left by the dead. The slot objects
        /// stay where they are in the column list while member keys move between them.
        /// </summary>
        private void RebuildCompactRanks()
        {
            var livingNow = new HashSet<int>();
            foreach (var member in _members)
                if (Live(member.Unit)) livingNow.Add(member.Key);
            // Returns at once when nobody has died or joined since the last pass, so the work
            // below runs only when the living set changes.
            if (livingNow.SetEquals(_lastLivingKeys)) return;
            // Only members confirmed dead mark their deployment group for rear balancing. A member
            // who merely stops counting as live does not.
            foreach (int key in _lastLivingKeys)
            {
                Member member;
                if (!livingNow.Contains(key) && _byKey.TryGetValue(key, out member)
                    && member != null && ConfirmedDead(member.Unit)
                    && member.DeploymentGroupId >= 0)
                    _rearBalancePendingGroups.Add(member.DeploymentGroupId);
            }
            _lastLivingKeys.Clear();
            foreach (int key in livingNow) _lastLivingKeys.Add(key);
            foreach (var pair in _columns)
            {
                var column = pair.Value;
                // Sorts by row, then by slot id for slots in the same row, so the compaction order
                // is the same on every pass.
                column.Sort((a, b) => a.Row != b.Row ? a.Row.CompareTo(b.Row) : a.Id.CompareTo(b.Id));
                int writeRow = 0;
                // Two cursors walk the column. readRow visits every slot; writeRow advances only
                // for living members. Example: rows 0 to 3 holding A, dead B, C and empty become A
                // at row 0, C at row 1, then two empty slots.
                for (int readRow = 0; readRow < column.Count; readRow++)
                {
                    // The key is read before column[writeRow] is overwritten. Since writeRow never
                    // passes readRow, a slot is always read before it can be reused.
                    int key = column[readRow].MemberKey;
                    if (key < 0 || !livingNow.Contains(key)) continue;
                    var slot = column[writeRow++];
                    Member member = null;
                    _byKey.TryGetValue(key, out member);
                    slot.Row = writeRow - 1;
                    slot.LocalPosition = new Vector3(slot.LocalPosition.x, 0f, -(writeRow - 1) * RankSpacingForGroup(slot.GroupId));
                    slot.MemberKey = member == null ? -1 : member.Key;
                    if (member != null)
                    {
                        // A member who changed slots must walk to the new seat, so its settled and
                        // reached flags are reset. Catch-up starts only in groups that lost a
                        // confirmed death.
                        if (member.SlotId != slot.Id)
                        {
                            member.HasSettledSlot = false;
                            member.HasReachedAssignedSlot = false;
                            if (_rearBalancePendingGroups.Contains(slot.GroupId))
                            {
                                member.AssignmentReassigned = true;
                                member.AssignmentReassignedAt = Time.time;
                                CasualtyRefillCatchup.Begin(
                                    member.Unit.GetInstanceID(), Time.time);
                            }
                        }
                        member.SlotId = slot.Id;
                        member.Slot = slot;
                    }
                }
                // Seats behind the last survivor keep their rows in sequence but are emptied.
                for (int writeCloneRow = writeRow; writeCloneRow < column.Count; writeCloneRow++)
                {
                    var clone = column[writeCloneRow];
                    clone.Row = writeCloneRow;
                    clone.LocalPosition = new Vector3(clone.LocalPosition.x,
                        0f, -writeCloneRow * RankSpacingForGroup(clone.GroupId));
                    clone.MemberKey = -1;
                }
            }
            // Compaction changes which rows are filled, so long-front links are rebuilt
            // afterwards.
            foreach (int groupId in _longFrontGroups) RelinkRows(groupId);
        }

        /// <summary>
        /// Recomputes front and rear links from row and column alone. If two slots share a seat,
        /// the later one in the list wins.
        /// </summary>
        private void RelinkRows(int groupId)
        {
            List<FormationLayout.Slot> slots;
            if (!_groups.TryGetValue(groupId, out slots) || slots == null) return;
            var seats = new Dictionary<long, FormationLayout.Slot>();
            foreach (var slot in slots)
            {
                slot.FrontSlotId = -1; slot.RearSlotId = -1;
                seats[SeatKey(slot.Row, slot.Column)] = slot;
            }
            foreach (var slot in slots)
            {
                FormationLayout.Slot front, rear;
                if (seats.TryGetValue(SeatKey(slot.Row - 1, slot.Column), out front))
                    slot.FrontSlotId = front.Id;
                if (seats.TryGetValue(SeatKey(slot.Row + 1, slot.Column), out rear))
                    slot.RearSlotId = rear.Id;
            }
        }

        /// <summary>
        /// The id index is rebuilt from _layout.Slots. A deployment group's width is the column
        /// span of all its long-front slots put together.
        /// </summary>
        private void CacheSlots()
        {
            _slotById.Clear();
            foreach (var slot in _layout.Slots) _slotById[slot.Id] = slot;
            _autoDimensionsByDeployment.Clear();
            foreach (var group in _layout.Slots.Where(slot =>
                         _longFrontGroups.Contains(slot.GroupId)
                         && slot.DeploymentGroup >= 0)
                .GroupBy(slot => slot.DeploymentGroup))
            {
                int width = group.Max(slot => slot.Column) - group.Min(slot => slot.Column) + 1;
                _autoDimensionsByDeployment[group.Key] = new LongFrontDimensions
                {
                    Width = width,
                    LateralSpacing = LongFrontColumnSpacing, RankSpacing = LongFrontRankSpacing
                };
            }
        }

        /// <summary>
        /// Reads the dimensions through the shared instance. All outputs are zero and the result is
        /// false when there is no instance or no entry, and the result is false unless all three
        /// values are positive.
        /// </summary>
        internal static bool TryGetAutoDimensions(int deploymentGroup, out int width, out float lateralSpacing, out float rankSpacing)
        {
            width = 0; lateralSpacing = 0f; rankSpacing = 0f;
            LongFrontDimensions dimensions;
            if (_instance == null || !_instance._autoDimensionsByDeployment
                .TryGetValue(deploymentGroup, out dimensions)) return false;
            width = dimensions.Width; lateralSpacing = dimensions.LateralSpacing;
            rankSpacing = dimensions.RankSpacing;
            return width > 0 && lateralSpacing > 0f && rankSpacing > 0f;
        }

        /// <summary>
        /// The group of unplaced members must keep exactly the same keys for StableSeconds before
        /// anything is done. Any change in that group records the new signature and restarts the
        /// timer.
        /// </summary>
        private void CaptureLateRoster()
        {
            var unassigned = _members
                .Where(m => m.DeploymentSlotId < 0 && Live(m.Unit) && !IsPossessed(m.Unit)
                    && (!ArcherVolley.BattleOrders.Active || ArcherVolley.BattleOrders.FormationId(m.Unit) >= 0)
                    && m.Rig != null && m.Rig.IsValid)
                .OrderBy(m => m.Key).ToList();
            var signature = string.Join(",", unassigned.Select(m => m.Key));
            if (!string.Equals(signature, _lateSignature, StringComparison.Ordinal))
            {
                _lateSignature = signature;
                _lateStableAt = Time.time;
                return;
            }

            if (unassigned.Count == 0 || _lateStableAt < 0f
                || Time.time - _lateStableAt < StableSeconds) return;

            // Reclaim a vacant seat close to each unassigned unit first.
            foreach (var member in unassigned.ToArray())
            {
                // The loop walks a copy of the list, so members can be removed from the list as
                // they are placed.
                int deploymentGroup = ArcherVolley.BattleOrders.FormationId(member.Unit);
                // A seat fits if it is empty, on the same team, and either side has no deployment
                // group or both groups match. The nearest seat wins, with ties broken by lower id.
                // Seats more than 2 units away are refused.
                var vacant = _layout.Slots
                    .Where(s => s.MemberKey < 0 && s.Team == (int)member.Unit.Team
                        && (deploymentGroup < 0 || s.DeploymentGroup < 0 || s.DeploymentGroup == deploymentGroup))
                    .OrderBy(s => FlatDistanceSquared(Position(member.Unit), SlotWorld(s)))
                    .ThenBy(s => s.Id).FirstOrDefault();
                if (vacant == null || FlatDistance(Position(member.Unit), SlotWorld(vacant)) > 2f) continue;
                AssignDeployment(member, vacant);
                unassigned.Remove(member);
            }

            // A lone straggler is added as a rear seat on an existing group rather than forming a
            // group of one.
            if (unassigned.Count == 1 && TryAppendLateSeat(unassigned[0])) unassigned.Clear();
            if (unassigned.Count == 0) return;

            // Any units still unplaced form new groups of their own, with 0.72 lateral spacing.
            var late = FormationLayout.CreateDeployment(unassigned.Select(m => new FormationLayout.Member
            {
                Key = m.Key, Team = (int)m.Unit.Team, DeploymentGroup = ArcherVolley.BattleOrders.FormationId(m.Unit),
                Position = m.DeploymentPosition, Forward = m.DeploymentForward, Eligible = true, Alive = true
            }).ToList(), ColumnSpacing, RankSpacing, RecruitmentRadius, GroupingBand, FacingCosine);
            // New ids start one past the current highest. For example, if the largest group id is
            // 4, late groups 0 and 1 become 5 and 6. Slot ids are shifted the same way, so they
            // never collide.
            int groupOffset = _layout.Slots.Count == 0 ? 0 : _layout.Slots.Max(s => s.GroupId) + 1;
            int slotOffset = _layout.Slots.Count == 0 ? 0 : _layout.Slots.Max(s => s.Id) + 1;
            var groupIds = late.GroupFrames.Keys.OrderBy(id => id).ToArray();
            var groupMap = new Dictionary<int, int>();
            for (int i = 0; i < groupIds.Length; i++)
            {
                int target = groupOffset + i;
                groupMap[groupIds[i]] = target;
                var frame = late.GroupFrames[groupIds[i]];
                FormationLayout.SetGroupFrame(_layout, target, frame.Anchor, frame.Heading);
            }
            // All slot ids are translated before any copying, so front and rear links can be
            // rewritten even when they point at slots copied later.
            var slotMap = new Dictionary<int, int>();
            foreach (var slot in late.Slots) slotMap[slot.Id] = slotOffset + slot.Id;
            foreach (var slot in late.Slots)
            {
                var copy = new FormationLayout.Slot
                {
                    Id = slotMap[slot.Id], Team = slot.Team, GroupId = groupMap[slot.GroupId], DeploymentGroup = slot.DeploymentGroup,
                    Column = slot.Column, Row = slot.Row, PoseVariant = slot.PoseVariant, Forward = slot.Forward,
                    DeployPosition = slot.DeployPosition, LocalPosition = slot.LocalPosition,
                    MemberKey = slot.MemberKey, OriginalMemberKey = slot.OriginalMemberKey,
                    FrontSlotId = slot.FrontSlotId < 0 ? -1 : slotMap[slot.FrontSlotId],
                    RearSlotId = slot.RearSlotId < 0 ? -1 : slotMap[slot.RearSlotId]
                };
                _layout.Slots.Add(copy);
                // Each copied slot is added to the column and group indexes as well as to
                // _layout.Slots, because compaction and frame setup read from those indexes.
                string key = ColumnKey(copy.GroupId, copy.Column);
                List<FormationLayout.Slot> column;
                if (!_columns.TryGetValue(key, out column)) _columns[key] = column = new List<FormationLayout.Slot>();
                column.Add(copy);
                List<FormationLayout.Slot> groupSlots;
                if (!_groups.TryGetValue(copy.GroupId, out groupSlots)) _groups[copy.GroupId] = groupSlots = new List<FormationLayout.Slot>();
                groupSlots.Add(copy);
                Member owner;
                if (_byKey.TryGetValue(copy.MemberKey, out owner)) AssignDeployment(owner, copy);
            }

            // The id index, the column order and the frames of the new groups are refreshed only
            // after every copy is in place.
            CacheSlots();
            foreach (var column in _columns.Values)
                column.Sort((a, b) => a.Row.CompareTo(b.Row));
            InitializeStartupGroupFrames(groupMap.Values);
            // The new members are marked as already living so that their arrival alone does not
            // set off a compaction pass.
            foreach (var member in unassigned) _lastLivingKeys.Add(member.Key);
        }

        /// <summary>
        /// Works only for a unit that has a deployment group and for groups on its team that share
        /// that group and have a frame.
        /// </summary>
        private bool TryAppendLateSeat(Member member)
        {
            if (_layout == null || member == null || member.Unit == null) return false;
            int deploymentGroup = ArcherVolley.BattleOrders.FormationId(member.Unit);
            if (deploymentGroup < 0) return false;
            var candidates = _layout.Slots.Where(slot => slot.Team == (int)member.Unit.Team
                && slot.DeploymentGroup == deploymentGroup
                && _layout.GroupFrames.ContainsKey(slot.GroupId)).ToList();
            if (candidates.Count == 0) return false;

            // Pick the squad whose next rear seat lies closest to the arriving unit:
            // the next place in an unfinished last row, or a new row behind a full one.
            int chosenGroup = -1;
            float chosenLateral = 0f;
            float chosenRankSpacing = 0f;
            float best = float.PositiveInfinity;
            foreach (var pair in candidates.GroupBy(slot => slot.GroupId))
            {
                var groupSlots = pair.ToList();
                FormationLayout.GroupFrame frame;
                if (!_layout.GroupFrames.TryGetValue(pair.Key, out frame)) continue;
                float lateral = _longFrontGroups.Contains(pair.Key) ? LongFrontColumnSpacing : ColumnSpacing;
                float rankSpacing = RankSpacingForGroup(pair.Key);
                int maxRow = groupSlots.Max(slot => slot.Row);
                int columns = (groupSlots.Max(slot => slot.Column)
                    - groupSlots.Min(slot => slot.Column)) + 1;
                var lastRow = groupSlots.Where(slot => slot.Row == maxRow)
                    .OrderBy(slot => slot.Column).ThenBy(slot => slot.Id).ToList();
                // The next seat fills the last row if it is shorter than the group's column span;
                // otherwise it starts a new row behind. A last row of 3 in a 5-column group gives
                // width 4 and index 3.
                bool extend = lastRow.Count < columns;
                int row = extend ? maxRow : maxRow + 1;
                int width = extend ? (lastRow.Count + 1) : 1;
                int originalIndex = extend ? lastRow.Count : 0;
                // Centres the extended row. With index 3, width 4 and lateral 0.72, the offset is
                // (3 - 1.5) × 0.72 = 1.08. A new row starts at the centre.
                float offset = extend ? (originalIndex - (width - 1) * 0.5f) * lateral : 0f;
                Vector3 world = FormationLayout.GetSlotWorld(
                    new Vector3(offset, 0f, -row * rankSpacing), frame.Anchor, frame.Heading);
                float distance = FlatDistanceSquared(Position(member.Unit), world);
                // Only a strictly closer seat replaces the current best, so on a tie the group
                // seen first is kept.
                if (!(distance >= best))
                {
                    best = distance;
                    chosenGroup = pair.Key;
                    chosenLateral = lateral;
                    chosenRankSpacing = rankSpacing;
                }
            }
            if (chosenGroup < 0) return false;
            // This only estimates the seat's position to choose a group. The appended slot
            // returned here is the one that gets used.
            var appended = FormationLayout.AppendRearSeat(
                _layout, chosenGroup, member.Key, member.Key,
                chosenLateral, chosenRankSpacing, chosenRankSpacing);
            if (appended == null) return false;
            // Rebuild the chosen squad's column index so it includes the new seat.
            foreach (var columnKey in _columns
                .Where(pair => pair.Value.Any(slot => slot.GroupId == chosenGroup))
                .Select(pair => pair.Key).ToList()) _columns.Remove(columnKey);
            // Every column entry of the chosen group was removed above and is rebuilt here in row
            // order, so the new seat appears in its column.
            foreach (var slot in _layout.Slots.Where(slot => slot.GroupId == chosenGroup).GroupBy(slot => slot.Column))
                _columns[ColumnKey(chosenGroup, slot.Key)] = slot.OrderBy(item => item.Row).ToList();
            List<FormationLayout.Slot> chosenSlots;
            if (!_groups.TryGetValue(chosenGroup, out chosenSlots)) _groups[chosenGroup] = chosenSlots = new List<FormationLayout.Slot>();
            if (!chosenSlots.Contains(appended)) chosenSlots.Add(appended);
            AssignDeployment(member, appended); CacheSlots(); _lastLivingKeys.Add(member.Key);
            return true;
        }

        /// <summary>
        /// Places each group's anchor where its living members actually stand, rather than at the
        /// planned position.
        /// </summary>
        private void InitializeStartupGroupFrames(IEnumerable<int> groupIds)
        {
            if (_layout == null || groupIds == null) return;
            foreach (int groupId in groupIds.Distinct())
            {
                List<FormationLayout.Slot> slots;
                FormationLayout.GroupFrame frame;
                if (!_groups.TryGetValue(groupId, out slots) || slots == null
                    || !_layout.GroupFrames.TryGetValue(groupId, out frame) || frame == null) continue;

                Vector3 heading = Flat(frame.Heading).normalized;
                // A normalized vector has squared length 1, or 0 if it could not be normalized.
                // The 0.5 test therefore catches a degenerate heading and falls back to the
                // layout's forward, then to world forward.
                if (heading.sqrMagnitude < 0.5f) heading = Flat(_layout.Forward).normalized;
                if (heading.sqrMagnitude < 0.5f) heading = Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, heading).normalized;
                var lateralOffsets = new List<Vector3>();
                var frontDistances = new List<float>();
                foreach (var slot in slots)
                {
                    Member member;
                    if (slot == null || slot.MemberKey < 0 || !_byKey.TryGetValue(slot.MemberKey, out member)
                        || member == null || !Live(member.Unit)) continue;
                    Vector3 slotWorld = FormationLayout.GetSlotWorld(slot.LocalPosition, Vector3.zero, heading);
                    // Each seat is placed around a zero anchor. The unit's offset from that seat
                    // estimates where the anchor would have to be for the unit to stand exactly on
                    // it.
                    Vector3 offset = Flat(Position(member.Unit) - slotWorld);
                    if (IsFinite(offset.x) && IsFinite(offset.z))
                    {
                        lateralOffsets.Add(offset);
                        // Only front-row units record a forward distance, which is their offset
                        // along the heading.
                        if (slot.Row == 0) frontDistances.Add(Vector3.Dot(offset, heading));
                    }
                }
                if (lateralOffsets.Count == 0) continue;
                // The geometric median limits how far a few stragglers can pull the anchor.
                Vector3 anchor = GeometricMedianXZ(lateralOffsets);
                // Long fronts keep the geometric median as their anchor.
                if (frontDistances.Count > 0 && !_longFrontGroups.Contains(groupId))
                {
                    // Other groups keep the median's sideways part but take their forward part
                    // from the median front-row distance, so the front rank sets the depth.
                    float lateral = Vector3.Dot(anchor, right);
                    float front = Median(frontDistances);
                    anchor = right * lateral + heading * front;
                }
                // Only the flat position is estimated, so the frame's existing height is kept.
                anchor.y = frame.Anchor.y;
                if (!IsFinite(anchor.x) || !IsFinite(anchor.z)) continue;
                FormationLayout.SetGroupFrame(_layout, groupId, anchor, heading);
                GroupMotion motion;
                if (!_motion.TryGetValue(groupId, out motion)) _motion[groupId] = motion = new GroupMotion();
                // The motion state starts from the same anchor and heading as the frame and is
                // marked initialized.
                motion.Anchor = anchor; motion.Heading = heading; motion.Initialized = true;
            }
        }
    }
}
