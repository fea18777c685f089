/*
 * Runs the per-group steering for close-order blocks, driven one group at a time through
 * UpdateGroup. Each call reads the layout's slots and the live members bound to them, picks an
 * enemy, works out heading and stop distance, moves the group anchor, and publishes the anchor and
 * heading back to the layout. Every slot's world position then follows from that frame through
 * SlotWorld, and each member gets a look direction and movement target from it. Per-group state
 * lives in GroupMotion records keyed by group id and persists across calls. Per-member wrap state
 * is kept on Member, started by BeginWrap and advanced by UpdateWrapState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    internal sealed partial class PhalanxController : MonoBehaviour
    {
        /// <summary>
        /// Finds a point that minimises the summed horizontal distance to the points by reweighted
        /// averaging, starting from the plain mean. Each pass weights every point by one over its
        /// flattened distance to the current anchor, floored at 0.001 so a point on the anchor
        /// cannot divide by zero. Example on x: 0, 2 and 10 give a mean of 4; the weights are 1/4,
        /// 1/2 and 1/6, so the next anchor is about 2.91, moving toward the middle value 2. The
        /// iteration cap is 32.
        /// </summary>
        private static Vector3 GeometricMedianXZ(IList<Vector3> points)
        {
            Vector3 anchor = Vector3.zero;
            foreach (Vector3 p in points)
                anchor += p;
            anchor /= points.Count;
            for (int iteration = 0; iteration < 32; iteration++)
            {
                Vector3 weighted = Vector3.zero;
                float total = 0f;
                for (int index = 0; index < points.Count; index++)
                {
                    float distance = Flat(points[index] - anchor).magnitude;
                    float weight = 1f / Mathf.Max(distance, 0.001f);
                    weighted += points[index] * weight;
                    total += weight;
                }
                // A zero or non-finite weight sum means the average cannot be formed, so the last
                // good anchor is kept.
                if (total <= 0f || !IsFinite(total))
                    break;
                Vector3 next = weighted / total;
                // A step shorter than 0.001 (squared 0.000001) counts as converged.
                if (Flat(next - anchor).sqrMagnitude <= 0.000001f)
                {
                    anchor = next;
                    break;
                }
                anchor = next;
            }
            return Flat(anchor);
        }

        /// <summary>
        /// Drops NaN and infinite values, sorts the rest, and returns the middle value, or the mean
        /// of the two middle values for an even count; with nothing finite left it returns 0.
        /// Example: 3, 1, NaN, 2, 10 becomes 1, 2, 3, 10, giving (2 + 3) / 2 = 2.5.
        /// </summary>
        private static float Median(IList<float> values)
        {
            float[] ordered = values.Where(IsFinite).OrderBy(value => value).ToArray();
            if (ordered.Length == 0)
                return 0f;
            int middle = ordered.Length / 2;
            return ordered.Length % 2 == 1
                ? ordered[middle]
                : (ordered[middle - 1] + ordered[middle]) * 0.5f;
        }

        private static bool IsFinite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Binds the member and slot to each other in both directions and records the slot's id,
        /// group and column as the member's deployment placement, separately from the current
        /// SlotId.
        /// </summary>
        private static void AssignDeployment(Member member, FormationLayout.Slot slot)
        {
            slot.MemberKey = member.Key;
            member.Slot = slot;
            member.SlotId = slot.Id;
            member.DeploymentSlotId = slot.Id;
            member.DeploymentGroupId = slot.GroupId;
            member.DeploymentColumn = slot.Column;
        }

        /// <summary>
        /// Steers one group for one tick. The order matters: enemy choice and stop reach feed the
        /// engaged flag, the engaged flag gates advancing, and the anchor and heading must be
        /// published to the layout before member targets are computed, because SlotWorld reads that
        /// frame.
        /// </summary>
        private void UpdateGroup(int groupId, List<FormationLayout.Slot> slots)
        {
            // A group seen for the first time gets its motion record here, and a negative
            // AssemblyStartedAt restarts the startup clock.
            if (!_motion.TryGetValue(groupId, out GroupMotion motion))
            {
                motion = new GroupMotion { AssemblyStartedAt = Time.time };
                _motion[groupId] = motion;
            }
            else if (motion.AssemblyStartedAt < 0f)
            {
                motion.AssemblyStartedAt = Time.time;
            }
            // ActiveMembers is reused each tick, so it is cleared before being refilled.
            List<Member> alive = motion.ActiveMembers;
            alive.Clear();
            // Fewer than two slots is not treated as a formation: the group is marked inactive and
            // its enemy candidate dropped.
            if (slots == null || slots.Count < 2)
            {
                motion.GroupActive = false;
                motion.CandidateEnemy = null;
                return;
            }
            foreach (FormationLayout.Slot s in slots)
            {
                if (s.MemberKey >= 0
                    && _byKey.TryGetValue(s.MemberKey, out Member m)
                    && IsMemberActive(m))
                    alive.Add(m);
            }
            // With slots but no living members, the group keeps its frame. The anchor is seeded
            // from the layout once, and the group stays active if it has a frame, so slots still
            // resolve to stable positions.
            if (alive.Count == 0)
            {
                if (!motion.Initialized
                    && _layout.GroupFrames.TryGetValue(groupId, out FormationLayout.GroupFrame f))
                {
                    motion.Anchor = f.Anchor;
                    motion.Heading = f.Heading;
                    motion.Initialized = true;
                }
                motion.GroupActive = motion.Initialized;
                motion.Travel = Vector3.zero;
                motion.CandidateEnemy = null;
                return;
            }
            motion.GroupActive = true;
            // Plain average of member positions; used for enemy direction and as a fallback for
            // the front and neighbor points.
            Vector3 center = Vector3.zero;
            foreach (Member m in alive)
                center += Position(m.Unit);
            center /= alive.Count;
            // A near-zero heading is seeded from the summed facings of the living members.
            if (motion.Heading.sqrMagnitude < 0.1f)
            {
                foreach (Member m in alive)
                    motion.Heading += Flat(Facing(m.Unit));
                motion.Heading = Flat(motion.Heading).normalized;
            }
            // The threat scan runs at most every 0.16 seconds; between scans, members keep the
            // FlankTarget and wrap state set by the last scan.
            if (Time.time >= motion.NextThreatScan)
            {
                motion.NextThreatScan = Time.time + 0.16f;
                // Maps each row to the lowest (x) and highest (y) occupied column. Occupied here
                // means any slot with a member key, whether or not that member is alive.
                Dictionary<int, Vector2> rows = motion.RowExtents;
                rows.Clear();
                int left = int.MaxValue;
                int right = int.MinValue;
                foreach (FormationLayout.Slot slot in slots)
                {
                    if (slot.MemberKey < 0)
                        continue;
                    left = Mathf.Min(left, slot.Column);
                    right = Mathf.Max(right, slot.Column);
                    if (!rows.TryGetValue(slot.Row, out Vector2 extent))
                        rows[slot.Row] = new Vector2(slot.Column, slot.Column);
                    else
                        rows[slot.Row] = new Vector2(
                            Mathf.Min(extent.x, slot.Column),
                            Mathf.Max(extent.y, slot.Column));
                }
                // With no occupied slot, left becomes 0 and right -1, so the left <= right test
                // below skips the enemy-line search.
                if (left == int.MaxValue)
                {
                    left = 0;
                    right = -1;
                }
                // The neighbor points start at the group center and are replaced by the member
                // standing in the extreme column of the front two rows, preferring the lower row.
                Vector3 leftNeighbor = center;
                Vector3 rightNeighbor = center;
                int leftRow = int.MaxValue;
                int rightRow = int.MaxValue;
                foreach (Member candidate in alive)
                {
                    if (candidate.Slot == null || candidate.Slot.Row > 1)
                        continue;
                    if (candidate.Slot.Column == left && candidate.Slot.Row < leftRow)
                    {
                        leftNeighbor = Position(candidate.Unit);
                        leftRow = candidate.Slot.Row;
                    }
                    if (candidate.Slot.Column == right && candidate.Slot.Row < rightRow)
                    {
                        rightNeighbor = Position(candidate.Unit);
                        rightRow = candidate.Slot.Row;
                    }
                }
                // The wrap targets are cleared before each search, so an end that is no longer
                // found leaves no stale target.
                motion.LeftWrapTarget = null;
                motion.RightWrapTarget = null;
                if (left <= right)
                {
                    RefreshEnemyLineSamples(alive[0].Unit.Team);
                    RefreshGroupHeadingEvidence(motion, center);
                    Vector3 front = GetFrontCenter(alive, center);
                    PhalanxRanks.FindEnemyLineEnds(
                        _enemyLinePositions,
                        front,
                        leftNeighbor,
                        rightNeighbor,
                        motion.Heading,
                        4.8f,
                        5.6f,
                        0.1f,
                        0.95f,
                        2.2f,
                        out int leftIndex,
                        out int rightIndex);
                    SetEnemyLineEndpoint(
                        leftIndex,
                        out motion.LeftWrapTarget,
                        out motion.LeftWrapPosition);
                    SetEnemyLineEndpoint(
                        rightIndex,
                        out motion.RightWrapTarget,
                        out motion.RightWrapPosition);
                }
                // A member gets a flank target only if its row has an extent. An active wrap keeps
                // its own target as long as that target is still nearby.
                foreach (Member member in alive)
                {
                    member.FlankTarget = rows.TryGetValue(
                        member.Slot.Row,
                        out Vector2 extent)
                        ? FindMemberFlankTarget(
                            member,
                            motion.Heading,
                            (int)extent.x,
                            (int)extent.y)
                        : null;
                    if (member.WrapPhase != PhalanxRanks.WrapPhase.Idle
                        && IsNearbyFlankTarget(member, member.WrapTarget))
                        member.FlankTarget = member.WrapTarget;
                    // Picks the wrap side: -1 for the leftmost column, 1 for the rightmost, 0 for
                    // interior columns. When left and right are the same column, the single column
                    // takes whichever end exists, or the nearer end when both exist.
                    int side =
                        member.Slot.Column == left && member.Slot.Column == right
                            ? motion.LeftWrapTarget == null
                                ? 1
                                : motion.RightWrapTarget == null
                                    ? -1
                                    : FlatDistanceSquared(
                                        Position(member.Unit),
                                        motion.LeftWrapPosition)
                                    <= FlatDistanceSquared(
                                        Position(member.Unit),
                                        motion.RightWrapPosition)
                                        ? -1
                                        : 1
                            : member.Slot.Column == left
                                ? -1
                                : member.Slot.Column == right ? 1 : 0;
                    Unit wrapTarget = side < 0
                        ? motion.LeftWrapTarget
                        : motion.RightWrapTarget;
                    Vector3 endpoint = side < 0
                        ? motion.LeftWrapPosition
                        : motion.RightWrapPosition;
                    // BeginWrap is last in this chain because it changes member state;
                    // short-circuiting calls it only after every other check passes.
                    if (side != 0
                        && wrapTarget != null
                        && IsEligibleWrapWing(member, left, right)
                        && IsNearbyFlankTarget(member, wrapTarget)
                        && !ArcherVolley.BattleOrders.HasManualOrder(member.Unit)
                        && !ArcherVolley.BattleOrders.IsBroken(member.Unit)
                        && !IsPossessed(member.Unit)
                        && BeginWrap(member, motion, wrapTarget, endpoint, side))
                        member.FlankTarget = wrapTarget;
                }
            }
            // Averages the positions of the active front-row members. This point is used for enemy
            // search, engagement distance and the manual-order anchor; it falls back to the center
            // when the front row is empty.
            int frontCount = 0;
            Vector3 frontAverage = Vector3.zero;
            foreach (FormationLayout.Slot s in slots)
            {
                if (s.Row != 0 || s.MemberKey < 0)
                    continue;
                if (!_byKey.TryGetValue(s.MemberKey, out Member m)
                    || !IsMemberActive(m))
                    continue;
                frontAverage += Position(m.Unit);
                frontCount++;
            }
            if (frontCount > 0)
                frontAverage /= frontCount;
            else
                frontAverage = center;
            bool manualOrder = ArcherVolley.BattleOrders.HasManualOrder(alive[0].Unit);
            // Takes the shortest stop reach among the active front-row weapons, so the block halts
            // where its shortest-reaching front weapon can strike. With no active front member it
            // falls back to StopAtReach.
            float stopAtReach = float.PositiveInfinity;
            foreach (FormationLayout.Slot slot in slots)
            {
                if (slot.Row != 0
                    || slot.MemberKey < 0
                    || !_byKey.TryGetValue(slot.MemberKey, out Member frontMember)
                    || !IsMemberActive(frontMember))
                    continue;
                float weaponStopReach = PikeStopReachRules.FrontWeaponStopReach(
                    StockFormationWeapons.IsPike(frontMember.Unit.unitBlueprint),
                    frontMember.Unit.m_AttackDistance,
                    StopAtReach,
                    PikeStopReachBuffer);
                stopAtReach = PikeStopReachRules.ShortestFrontReach(
                    stopAtReach,
                    weaponStopReach);
            }
            if (float.IsPositiveInfinity(stopAtReach))
                stopAtReach = StopAtReach;
            // Under a manual order, the ordered facing replaces the heading, and the anchor is
            // pinned to the front average. Pending heading changes and heading evidence are reset,
            // so no automatic turn resumes when the order ends.
            if (manualOrder)
            {
                if (ArcherVolley.BattleOrders.TryGetFacing(alive[0].Unit, out Vector3 desiredFacing)
                    && desiredFacing.sqrMagnitude > 0.1f)
                {
                    motion.Heading = PhalanxHeadingMath.ManualHeading(motion.Heading, desiredFacing);
                    motion.TargetHeading = motion.Heading;
                }
                motion.Initialized = true;
                motion.Anchor =
                    PhalanxHeadingMath.ManualAnchor(frontAverage);
                PhalanxHeadingMath.Reset(
                    motion.Heading,
                    ref motion.TargetHeading,
                    ref motion.PendingHeading,
                    ref motion.PendingHeadingSince,
                    ref motion.HasHeadingTarget);
                motion.LastHeadingEvidence = Vector3.zero;
            }
            Unit enemy = motion.CandidateEnemy;
            // The casts to object test the reference itself, bypassing Unity's overloaded
            // equality, so a destroyed unit still reaches Live and is caught as invalid instead of
            // reading as null.
            bool cachedInvalid = (object)enemy != null
                && (!Live(enemy) || enemy.Team == alive[0].Unit.Team);
            bool targetInvalid = (object)motion.TargetEnemy != null
                && (!Live(motion.TargetEnemy)
                    || motion.TargetEnemy.Team == alive[0].Unit.Team);
            if (targetInvalid)
                motion.TargetEnemy = null;
            // The enemy is chosen again on a dead or friendly target, or once EnemyChoiceInterval
            // has passed. An enemy in front is preferred, with a general search from the front
            // average as fallback.
            if (cachedInvalid || targetInvalid || Time.time >= motion.NextEnemyChoiceAt)
            {
                motion.ContactEnemy = FindFrontEnemy(
                    alive[0].Unit.Team,
                    frontAverage,
                    motion.Heading);
                enemy = motion.ContactEnemy;
                if (enemy == null)
                    enemy = FindEnemy(alive[0].Unit.Team, frontAverage);
                motion.CandidateEnemy = enemy;
                motion.NextEnemyChoiceAt = Time.time + EnemyChoiceInterval;
            }
            if (enemy != null)
            {
                // The contact is only counted while it is alive and hostile; otherwise its
                // distance is infinite, so it cannot trigger engagement.
                Unit contact = Live(motion.ContactEnemy)
                    && motion.ContactEnemy.Team != alive[0].Unit.Team
                    ? motion.ContactEnemy
                    : null;
                float contactDistance = contact == null
                    ? float.PositiveInfinity
                    : FlatDistance(Position(contact), frontAverage);
                motion.Engaged = PhalanxHeadingMath.ShouldEngage(
                    contact != null,
                    contactDistance,
                    true,
                    FlatDistance(Position(enemy), frontAverage),
                    motion.LastHeadingEvidence.sqrMagnitude > 0.1f,
                    stopAtReach);
                // TargetEnemy is only adopted when heading evidence exists and no manual order is
                // active. TargetEnemy drives the group footwork below.
                if (!manualOrder && motion.LastHeadingEvidence.sqrMagnitude > 0.1f)
                    motion.TargetEnemy = enemy;
            }
            else
            {
                // With no enemy at all, the engaged flag is recomputed with infinite distances,
                // and every enemy reference and heading target is cleared.
                motion.Engaged = PhalanxHeadingMath.ShouldEngage(
                    false,
                    float.PositiveInfinity,
                    false,
                    float.PositiveInfinity,
                    false,
                    stopAtReach);
                motion.CandidateEnemy = null;
                motion.TargetEnemy = null;
                motion.ContactEnemy = null;
                motion.LastHeadingEvidence = Vector3.zero;
                PhalanxHeadingMath.Reset(
                    motion.Heading,
                    ref motion.TargetHeading,
                    ref motion.PendingHeading,
                    ref motion.PendingHeadingSince,
                    ref motion.HasHeadingTarget);
            }
            // The fallbacks run in order: average member facing, then the current heading. The
            // heading is then filled from the target if it is still near zero, so neither vector
            // stays zero.
            if (motion.TargetHeading.sqrMagnitude < 0.1f)
            {
                motion.TargetHeading = Vector3.zero;
                foreach (Member m in alive)
                    motion.TargetHeading += Facing(m.Unit);
                motion.TargetHeading.Normalize();
            }
            if (motion.TargetHeading.sqrMagnitude < 0.1f)
                motion.TargetHeading = motion.Heading;
            if (motion.Heading.sqrMagnitude < 0.1f)
                motion.Heading = motion.TargetHeading;
            // A group that never had an anchor starts with it at the front average.
            if (!motion.Initialized)
            {
                motion.Anchor = frontAverage;
                motion.Initialized = true;
            }
            UpdateAssemblySettleState(motion, slots);
            // ShouldHoldStartupAnchor receives the seconds since assembly started and an 8-second
            // limit; when it holds, the pace below is forced to zero.
            bool startupHold = FormationAssemblyMotor.ShouldHoldStartupAnchor(
                manualOrder,
                motion.Engaged,
                motion.AssemblyComplete,
                Time.time - motion.AssemblyStartedAt,
                StartupAssemblyWindow);
            if (!manualOrder)
                motion.Heading = PhalanxRanks.TurnHeading(
                    motion.Heading,
                    motion.TargetHeading,
                    0.13788101f,
                    Time.fixedDeltaTime);
            // Last guard so the heading is never zero when it is published to the layout.
            if (motion.Heading.sqrMagnitude < 0.1f)
                motion.Heading = Vector3.forward;
            if (PhalanxHeadingMath.ShouldAdvance(manualOrder, motion.Engaged))
            {
                // Measures how far members lag their slots. For each member the distance is to its
                // slot or, when the group's vacancy plan has an offset for it, to the nearer of
                // slot and offset point. Members on a far-rally reservation are skipped.
                float radius = 0f;
                int measured = 0;
                int homeRecent = 0;
                foreach (Member member in alive)
                {
                    if (member.Slot == null || member.Slot.FarRallyReservation)
                        continue;
                    Vector3 baseTarget = SlotWorld(member.Slot);
                    float homeDistance = FlatDistance(Position(member.Unit), baseTarget);
                    if (_vacancyPlans.TryGetValue(groupId, out VacancyPlan plan)
                        && plan.Offsets.TryGetValue(member.Key, out Vector3 offset))
                        homeDistance = Mathf.Min(
                            homeDistance,
                            FlatDistance(Position(member.Unit), baseTarget + offset));
                    measured++;
                    // homeRecent counts members whose lag is within 1.1.
                    if (homeDistance <= 1.1f)
                        homeRecent++;
                    radius = Mathf.Max(radius, homeDistance);
                }
                // Aligned means no target heading, or the heading within about 14 degrees of it
                // (dot product 0.97).
                bool aligned = motion.TargetHeading.sqrMagnitude < 0.1f
                    || Vector3.Dot(
                        motion.Heading.normalized,
                        motion.TargetHeading.normalized) >= 0.97f;
                float pace = ArcherVolley.FormationMarchPace.PaceForLag(
                    radius,
                    measured,
                    homeRecent,
                    !manualOrder && !motion.Engaged && aligned);
                Vector3 desiredTravel = PhalanxHeadingMath.TravelDirection(
                    motion.Heading,
                    enemy == null ? Vector3.zero : Position(enemy) - center,
                    enemy != null,
                    motion.LastHeadingEvidence);
                bool hasSarissaDirection = motion.LastHeadingEvidence.sqrMagnitude > 0.1f;
                Vector3 marchDirection = SarissaReturnMath.ForwardAdvanceDirection(
                    motion.Heading,
                    desiredTravel,
                    hasSarissaDirection);
                // The march direction is still computed during the startup hold; only the pace is
                // zeroed, so Travel becomes zero.
                if (startupHold)
                    pace = 0f;
                motion.Travel = marchDirection * pace;
                motion.Anchor = PhalanxRanks.AdvanceAnchor(
                    motion.Anchor,
                    motion.Travel,
                    MarchSpeed,
                    Time.fixedDeltaTime,
                    1f);
            }
            else
                motion.Travel = Vector3.zero;
            // Publishing the frame here makes every later SlotWorld call in this method, and in
            // UpdateWrapState, use this tick's anchor and heading.
            FormationLayout.SetGroupFrame(
                _layout,
                groupId,
                motion.Anchor,
                motion.Heading);
            // The largest local z among the slots is taken as the front edge; FrontPlanePoint
            // places it that far ahead of the anchor along the heading.
            float rootLocalZ = float.NegativeInfinity;
            foreach (FormationLayout.Slot slot in slots)
                if (slot.LocalPosition.z > rootLocalZ)
                    rootLocalZ = slot.LocalPosition.z;
            if (float.IsNegativeInfinity(rootLocalZ))
                rootLocalZ = 0f;
            motion.FrontPlanePoint = motion.Anchor
                + Flat(motion.Heading) * rootLocalZ;
            RefreshRankPoseLag(motion, slots);

            // For each member this sets, in order, the target it attends to, its look direction, a
            // small slot offset, and its movement target. A flank target takes priority over both
            // the member's close target and the group target.
            foreach (Member member in alive)
            {
                Unit closeTarget = member.FlankTarget == null
                    ? GetNativeCloseTarget(member)
                    : null;
                float contactDistance = Live(motion.TargetEnemy)
                    ? FlatDistance(Position(member.Unit), Position(motion.TargetEnemy))
                    : float.PositiveInfinity;
                // Without a close target of its own, a member uses the group's TargetEnemy when
                // ShouldUseGroupFootwork allows it for its distance and attack reach.
                if (closeTarget == null && member.FlankTarget == null
                    && FormationGridMath.ShouldUseGroupFootwork(
                        motion.Engaged,
                        Live(motion.TargetEnemy),
                        contactDistance,
                        member.Unit.m_AttackDistance))
                {
                    closeTarget = motion.TargetEnemy;
                }
                Vector3 look = member.FlankTarget != null
                    ? Flat(Position(member.FlankTarget)
                        - Position(member.Unit))
                    : closeTarget == null
                        ? motion.Heading
                        : Flat(Position(closeTarget) - Position(member.Unit));
                // Flank-target looks are taken as they are; other looks are limited to
                // LocalFacingLimit around the group heading.
                Vector3 allowedLook = member.FlankTarget != null
                    ? look.normalized
                    : PhalanxRanks.AllowLocalFacing(
                        motion.Heading,
                        look,
                        LocalFacingLimit);
                member.LocalSlotOffset = Vector3.zero;
                // Only the front two rows lean. The member shifts sideways toward the target by up
                // to LocalSideOffset, scaled by how far the target lies to the right (+1) or left
                // (-1) of the heading.
                if (closeTarget != null
                    && member.FlankTarget == null
                    && member.Slot != null
                    && member.Slot.Row <= 1)
                {
                    // In Unity's coordinates, Cross(up, forward) points to the right: forward
                    // (0,0,1) gives (1,0,0).
                    Vector3 right = Vector3.Cross(Vector3.up, Flat(motion.Heading).normalized)
                        .normalized;
                    Vector3 toTarget = Flat(Position(closeTarget) - Position(member.Unit));
                    float side = Mathf.Clamp(
                        Vector3.Dot(toTarget.normalized, right),
                        -1f,
                        1f);
                    Vector3 offset = right * (side * LocalSideOffset);
                    // The front row also steps along the heading, by at most 0.3, to hold a
                    // spacing of 0.72 times its attack distance, clamped to between 2.2 and 3.2.
                    // Example: attack distance 4 gives 2.88; an enemy at 3.5 is within 5, and 0.62
                    // clamps to a step of 0.3 forward.
                    if (member.Slot.Row == 0)
                    {
                        float desired = Mathf.Clamp(
                            member.Unit.m_AttackDistance * 0.72f,
                            2.2f,
                            3.2f);
                        float enemyDistance = FlatDistance(
                            Position(member.Unit),
                            Position(closeTarget));
                        if (enemyDistance <= member.Unit.m_AttackDistance + 1f)
                            offset += Flat(motion.Heading) * Mathf.Clamp(
                                enemyDistance - desired,
                                -FrontFootworkOffset,
                                FrontFootworkOffset);
                    }
                    member.LocalSlotOffset = PhalanxRanks.ClampSlotOffset(
                        offset,
                        LocalSlotOffset);
                }
                Vector3 advanceLook = member.FlankTarget == null
                    ? allowedLook
                    : Flat(Position(member.FlankTarget)
                        - Position(member.Unit));
                // A marching, unengaged group faces its travel direction. Otherwise a member faces
                // its look, or the heading when the look is nearly zero.
                member.DesiredLook = !motion.Engaged
                    && motion.Travel.sqrMagnitude > 0.1f
                    ? motion.Travel.normalized
                    : advanceLook.sqrMagnitude < 0.001f
                        ? motion.Heading
                        : advanceLook.normalized;
                // The movement target is the slot position plus the lean offset, for non-flanking
                // members in the front two rows. The Outward and Rearward wrap phases replace it
                // with the matching wrap point; the Return phase is handled in UpdateWrapState.
                if (member.Slot != null)
                {
                    member.MovementTarget = SlotWorld(member.Slot);
                    if (member.FlankTarget == null && member.Slot.Row <= 1)
                        member.MovementTarget += PhalanxRanks.ClampSlotOffset(
                            member.LocalSlotOffset,
                            LocalSlotOffset);
                    if (member.WrapPhase == PhalanxRanks.WrapPhase.Outward)
                        member.MovementTarget = WrapWorld(
                            member.Slot,
                            motion,
                            member.WrapOutwardOffset);
                    else if (member.WrapPhase == PhalanxRanks.WrapPhase.Rearward)
                        member.MovementTarget = WrapWorld(
                            member.Slot,
                            motion,
                            member.WrapRearwardOffset);
                    member.MovementTargetSlotId = member.Slot.Id;
                }
            }
        }

        /// <summary>
        /// Once per RankPoseLagRefreshInterval of fixed time, stores for each row the median
        /// distance that members lag their slots along the heading. Each row's sample list is
        /// cleared and reused, not reallocated.
        /// </summary>
        private void RefreshRankPoseLag(
            GroupMotion motion,
            IList<FormationLayout.Slot> slots)
        {
            if (motion == null || slots == null || Time.fixedTime < motion.NextRankPoseLagRefreshAt)
                return;
            motion.NextRankPoseLagRefreshAt = Time.fixedTime + RankPoseLagRefreshInterval;
            foreach (List<float> samples in motion.RankLongitudinalLagSamples.Values)
                samples.Clear();
            for (int index = 0; index < slots.Count; index++)
            {
                FormationLayout.Slot slot = slots[index];
                // Only steady members are sampled: active, grounded, not wrapping or flanking, not
                // on forward combat priority and not broken. Their lag then reflects rank spacing
                // rather than fighting or maneuvering.
                if (slot == null
                    || !_byKey.TryGetValue(slot.MemberKey, out Member member)
                    || !IsMemberActive(member)
                    || member.Unit.data == null
                    || !member.Unit.data.isGrounded
                    || member.WrapPhase != PhalanxRanks.WrapPhase.Idle
                    || Live(member.FlankTarget)
                    || member.ForwardCombatPriority
                    || ArcherVolley.BattleOrders.IsBroken(member.Unit))
                    continue;
                if (!motion.RankLongitudinalLagSamples.TryGetValue(
                    slot.Row,
                    out List<float> samples))
                {
                    samples = new List<float>(8);
                    motion.RankLongitudinalLagSamples.Add(slot.Row, samples);
                }
                Vector3 homeError = SlotWorld(slot) - Position(member.Unit);
                samples.Add(SarissaReturnMath.LongitudinalHomeError(
                    homeError,
                    motion.Heading));
            }

            // The median map is rebuilt from scratch, so a row with no samples this round has no
            // entry.
            motion.RankMedianLongitudinalLag.Clear();
            foreach (KeyValuePair<int, List<float>> row in motion.RankLongitudinalLagSamples)
            {
                if (row.Value.Count > 0)
                    motion.RankMedianLongitudinalLag[row.Key] =
                        SarissaReturnMath.Median(row.Value);
            }
        }

        /// <summary>
        /// Sets AssemblyComplete once every slot is filled and every represented member has stayed
        /// near its slot for 2 seconds. Once set, the flag stays set, and nothing is checked while
        /// the group is engaged.
        /// </summary>
        private void UpdateAssemblySettleState(
            GroupMotion motion,
            IList<FormationLayout.Slot> slots)
        {
            if (motion == null || motion.AssemblyComplete || motion.Engaged)
                return;

            bool eligible = true;
            int representedSlots = 0;
            foreach (FormationLayout.Slot slot in slots)
            {
                // An empty slot keeps the group from settling.
                if (slot.MemberKey < 0)
                {
                    eligible = false;
                    continue;
                }
                // A slot whose member is missing or dead is skipped and not counted, so only a
                // group with at least one living member can settle.
                if (!_byKey.TryGetValue(slot.MemberKey, out Member member)
                    || member == null
                    || !Live(member.Unit))
                    continue;

                representedSlots++;
                if (!IsMemberActive(member)
                    || member.Unit.data == null
                    || !member.Unit.data.isGrounded
                    || ArcherVolley.BattleOrders.HasManualOrder(member.Unit))
                {
                    eligible = false;
                    continue;
                }

                Vector3 target = SlotWorld(slot);
                Vector3 targetVelocity = SampleAssemblyTargetVelocity(member, slot.Id, target);
                Vector3 toHome = Flat(target - Position(member.Unit));
                Rigidbody hip = member.Unit.Hip == null
                    ? null
                    : member.Unit.Hip.GetComponent<Rigidbody>();
                Vector3 relativeVelocity = hip == null
                    ? Vector3.zero
                    : Flat(hip.GetPointVelocity(Position(member.Unit)) - targetVelocity);
                // Settled means within 0.5 of the slot and moving no faster than 0.3 relative to
                // the slot's own motion, so a block drifting with its anchor can still settle.
                if (toHome.magnitude > StartupAssemblyRadius
                    || relativeVelocity.magnitude > 0.3f)
                    eligible = false;
            }

            if (representedSlots == 0)
                eligible = false;

            // Any failure resets the timer, so the 2 seconds must be continuous.
            if (!eligible)
            {
                motion.AssemblySettledSince = -1f;
                return;
            }

            if (motion.AssemblySettledSince < 0f)
            {
                motion.AssemblySettledSince = Time.time;
            }
            else if (Time.time - motion.AssemblySettledSince >= StartupAssemblyDwell)
            {
                motion.AssemblyComplete = true;
            }
        }

        /// <summary>
        /// Estimates how fast a member's slot target moves by differencing it across fixed-time
        /// samples stored on the member. A new slot or a first sample restarts the estimate at
        /// zero.
        /// </summary>
        private static Vector3 SampleAssemblyTargetVelocity(
            Member member,
            int slotId,
            Vector3 target)
        {
            float sampleTime = Time.fixedTime;
            if (member.AssemblyTargetSampleAt < 0f
                || member.AssemblyTargetSlotId != slotId)
            {
                member.AssemblyTargetSample = target;
                member.AssemblyTargetVelocity = Vector3.zero;
                member.AssemblyTargetSampleAt = sampleTime;
                member.AssemblyTargetSlotId = slotId;
                return Vector3.zero;
            }

            float interval = sampleTime - member.AssemblyTargetSampleAt;
            // A second call in the same fixed step returns the stored velocity instead of dividing
            // by a near-zero interval.
            if (interval <= 0.0001f)
                return member.AssemblyTargetVelocity;

            Vector3 flatDelta = Flat(target - member.AssemblyTargetSample);
            member.AssemblyTargetSample = target;
            member.AssemblyTargetSampleAt = sampleTime;
            // A jump of more than 2 units (squared 4) is treated as a relocation and gives zero
            // velocity; otherwise speed is capped at 2.44. Example: 0.04 in 0.02 s gives 2, while
            // 0.1 in 0.02 s gives 5, capped at 2.44.
            member.AssemblyTargetVelocity = flatDelta.sqrMagnitude > 4f
                ? Vector3.zero
                : Vector3.ClampMagnitude(
                    flatDelta / interval,
                    2.44f);
            return member.AssemblyTargetVelocity;
        }

        /// <summary>
        /// Returns the rank angle that PhalanxRanks gives for the row.
        /// </summary>
        private static float RankAngle(int row)
        {
            return PhalanxRanks.AngleForRank(row);
        }

        /// <summary>
        /// Null-safe wrapper that passes the member's row and column, with the block's outermost
        /// columns, to the PhalanxRanks rule.
        /// </summary>
        private static bool IsEligibleWrapWing(
            Member member,
            int leftmost,
            int rightmost)
        {
            return member != null
                && member.Slot != null
                && PhalanxRanks.IsEligibleWrapWing(
                    member.Slot.Row,
                    member.Slot.Column,
                    leftmost,
                    rightmost);
        }

        /// <summary>
        /// Converts a wrap offset into a world point: x along the group's right, y along its
        /// heading, measured from the slot's current world position. The wrap point therefore moves
        /// with the formation.
        /// </summary>
        private static Vector3 WrapWorld(
            FormationLayout.Slot slot,
            GroupMotion motion,
            Vector2 offset)
        {
            Vector3 f = Flat(motion.Heading).normalized;
            Vector3 r = Vector3.Cross(Vector3.up, f).normalized;
            return SlotWorld(slot) + r * offset.x + f * offset.y;
        }

        /// <summary>
        /// Starts a wrap only when the member is rearmed, meaning near its slot (within
        /// 0.8) and past WrapRearmAt. PhalanxRanks must also allow the start
        /// and produce offsets no larger than WrapMaximumOffset. The slot, group and heading stored
        /// here are what UpdateWrapState later checks to abandon the wrap.
        /// </summary>
        private static bool BeginWrap(
            Member member,
            GroupMotion motion,
            Unit target,
            Vector3 endpoint,
            int side)
        {
            if (member == null || member.Slot == null)
                return false;
            bool rearmed = PhalanxRanks.IsWrapRearmed(
                FlatDistance(Position(member.Unit), SlotWorld(member.Slot))
                    <= 0.8f,
                Time.time >= member.WrapRearmAt);
            if (!PhalanxRanks.ShouldBeginWrap(
                true,
                target != null,
                member.WrapPhase,
                rearmed))
                return false;
            if (!PhalanxRanks.TryCalculateWrapOffsets(
                SlotWorld(member.Slot),
                endpoint,
                motion.Heading,
                side,
                WrapMaximumOffset,
                out Vector2 outward,
                out Vector2 rearward))
                return false;
            member.WrapTarget = target;
            member.WrapSide = side;
            member.WrapSlotId = member.Slot.Id;
            member.WrapGroupId = member.Slot.GroupId;
            member.WrapHeading = Flat(motion.Heading).normalized;
            member.WrapOutwardOffset = outward;
            member.WrapRearwardOffset = rearward;
            member.WrapStartedAt = Time.time;
            member.WrapPhase = PhalanxRanks.WrapPhase.Outward;
            return true;
        }

        /// <summary>
        /// Advances a running wrap through its phases and decides when to abandon it. Leaving the
        /// wrap sets a cooldown before the member may wrap again.
        /// </summary>
        private void UpdateWrapState(Member member)
        {
            if (member == null
                || member.WrapPhase == PhalanxRanks.WrapPhase.Idle)
                return;
            // A member without a slot cannot resolve wrap points, so it goes straight to Return
            // and drops its target.
            if (member.Slot == null)
            {
                member.WrapPhase = PhalanxRanks.WrapPhase.Return;
                member.WrapTarget = null;
                return;
            }
            bool groupActive = _motion.TryGetValue(
                member.Slot.GroupId,
                out GroupMotion motion) && motion.GroupActive;
            // The wrap stays valid only while the member holds the same slot and group, and the
            // heading stays within about 24 degrees (dot product 0.91) of the heading at the
            // start. The target must also stay alive within 6.2; the wrap times out after 7
            // seconds.
            bool sameContext = member.Slot.Id == member.WrapSlotId
                && member.Slot.GroupId == member.WrapGroupId;
            bool headingCurrent = groupActive
                && Vector3.Dot(
                    Flat(motion.Heading).normalized,
                    member.WrapHeading) >= 0.91f;
            bool targetCurrent = Live(member.WrapTarget)
                && FlatDistance(
                    Position(member.Unit),
                    Position(member.WrapTarget)) <= 6.2f;
            bool invalid = PhalanxRanks.ShouldReturnFromWrap(
                Time.time - member.WrapStartedAt,
                WrapTimeoutSeconds,
                targetCurrent,
                headingCurrent,
                sameContext,
                ArcherVolley.BattleOrders.HasManualOrder(member.Unit),
                ArcherVolley.BattleOrders.IsBroken(member.Unit),
                IsPossessed(member.Unit));
            Vector3 home = SlotWorld(member.Slot);
            // When the group is inactive, both wrap points collapse to home, so the phases resolve
            // toward the slot.
            Vector3 outwardPoint = groupActive
                ? WrapWorld(member.Slot, motion, member.WrapOutwardOffset)
                : home;
            Vector3 rearwardPoint = groupActive
                ? WrapWorld(member.Slot, motion, member.WrapRearwardOffset)
                : home;
            PhalanxRanks.WrapPhase previous = member.WrapPhase;
            member.WrapPhase = PhalanxRanks.AdvanceWrapPhase(
                member.WrapPhase,
                FlatDistance(Position(member.Unit), outwardPoint),
                FlatDistance(Position(member.Unit), rearwardPoint),
                FlatDistance(Position(member.Unit), home),
                invalid,
                Time.time - member.WrapStartedAt,
                WrapTimeoutSeconds,
                WrapHomeTolerance);
            // On reaching Idle, the target is cleared and WrapRearmAt is set WrapCooldownSeconds
            // ahead, which BeginWrap checks.
            if (previous != PhalanxRanks.WrapPhase.Idle
                && member.WrapPhase == PhalanxRanks.WrapPhase.Idle)
            {
                member.WrapTarget = null;
                member.WrapRearmAt = Time.time + WrapCooldownSeconds;
            }
            // During Return the member walks straight to its slot, overriding the target
            // UpdateGroup set.
            if (member.WrapPhase == PhalanxRanks.WrapPhase.Return)
            {
                member.MovementTarget = home;
                member.MovementTargetSlotId = member.Slot.Id;
            }
        }

        /// <summary>
        /// Resolves a slot's world position from its group's published frame, through the static
        /// instance. A group without a frame yet falls back to the slot's deploy position.
        /// </summary>
        private static Vector3 SlotWorld(FormationLayout.Slot s)
        {
            if (!_instance._layout.GroupFrames.TryGetValue(
                s.GroupId,
                out FormationLayout.GroupFrame frame))
                return s.DeployPosition;
            return FormationLayout.GetSlotWorld(
                s,
                frame.Anchor,
                frame.Heading);
        }
    }
}
