/*
 * Holds per-soldier and per-group state for the spear-formation controller, and the helpers that
 * read the battle roster to choose enemies and headings. RefreshEnemyLineSamples first collects
 * live enemies and their positions into two index-aligned lists. RefreshGroupHeadingEvidence then
 * bins those positions into 24 bearing sectors around a group center and picks the strongest
 * 90-degree window. PhalanxHeadingMath only adopts that bearing as the group's target heading once
 * it has held steady for 1.25 seconds. The static enemy finders scan the roster of the shared
 * _instance, looking for the nearest enemy in a front cone, on an exposed edge column's open
 * flank, or among already-known targets within weapon reach.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Testudo;

internal sealed partial class PhalanxController : MonoBehaviour
{
    private readonly List<Member> _members = new List<Member>();
    /// <summary>
    /// Each tracked unit gets an integer key: _keys maps a unit to its key and _byKey maps the key
    /// back to its Member.
    /// </summary>
    private readonly Dictionary<Landfall.TABS.Unit, int> _keys = new Dictionary<Landfall.TABS.Unit, int>();
    private readonly Dictionary<int, Member> _byKey = new Dictionary<int, Member>();
    /// <summary>
    /// Motion state per group id; GetKnownWeaponReachThreat reads a group's TargetEnemy from here,
    /// and a missing entry means the group has no target.
    /// </summary>
    private readonly Dictionary<int, GroupMotion> _motion = new Dictionary<int, GroupMotion>();
    private readonly Dictionary<int, VacancyPlan> _vacancyPlans = new Dictionary<int, VacancyPlan>();
    /// <summary>
    /// Every unit in the battle, of all teams. Each search here skips dead units and units of the
    /// asking team. RefreshEnemyLineSamples tolerates a null roster, but the static finders iterate
    /// it directly.
    /// </summary>
    private IList<Landfall.TABS.Unit> _roster = new List<Landfall.TABS.Unit>();
    private readonly Dictionary<string, List<FormationLayout.Slot>> _columns = new Dictionary<string, List<FormationLayout.Slot>>();
    private readonly Dictionary<int, List<FormationLayout.Slot>> _groups =
        new Dictionary<int, List<FormationLayout.Slot>>();
    private readonly HashSet<int> _lastLivingKeys = new HashSet<int>();
    private readonly HashSet<int> _rearBalancePendingGroups = new HashSet<int>();
    private int _lastRearBalanceGroupId = -1;
    private readonly HashSet<int> _longFrontGroups = new HashSet<int>();
    private readonly Dictionary<int, LongFrontDimensions> _autoDimensionsByDeployment =
        new Dictionary<int, LongFrontDimensions>();
    private readonly List<FormationLayout.Member> _snapshots = new List<FormationLayout.Member>();
    /// <summary>
    /// Index-aligned pair: entry i of _enemyLinePositions is the position of entry i of
    /// _enemyLineUnits at the last sampling. SetEnemyLineEndpoint relies on this pairing.
    /// </summary>
    private readonly List<Landfall.TABS.Unit> _enemyLineUnits = new List<Landfall.TABS.Unit>();
    private readonly List<Vector3> _enemyLinePositions = new List<Vector3>();
    private readonly Dictionary<int, FormationLayout.Slot> _slotById = new Dictionary<int, FormationLayout.Slot>();
    private readonly List<DynamicFormationSlots.Actor> _dynamicActors =
        new List<DynamicFormationSlots.Actor>();
    private readonly List<DynamicFormationSlots.Slot> _dynamicSlots =
        new List<DynamicFormationSlots.Slot>();

    private readonly Dictionary<long, DynamicFormationSlots.Slot> _dynamicCellSlots =
        new Dictionary<long, DynamicFormationSlots.Slot>();

    private float _stableAt = -1f;
    private float _lateStableAt = -1f;
    private int _nextKey = 1;

    /// <summary>
    /// Per-soldier state. Negative time defaults lie before any Time.time reading, which starts at
    /// zero, and slot, group and column defaults of -1 lie outside zero-based indices.
    /// </summary>
    private sealed class Member
    {
        internal int Key;
        internal int SlotId = -1;
        internal int LastSlotId = -1;
        internal int DeploymentSlotId = -1;
        internal int DeploymentGroupId = -1;
        internal int DeploymentColumn = -1;
        internal Landfall.TABS.Unit Unit;
        internal SarissaRig Rig;
        internal FormationLayout.Slot Slot;
        internal Vector3 DesiredLook;
        internal Vector3 DeploymentPosition;
        internal Vector3 DeploymentForward;
        internal Landfall.TABS.Unit NativeCloseTarget;
        internal Landfall.TABS.Unit PhysicalReachThreat;
        internal float NativeMoveAt = -10f;
        internal float NativeTargetSampleAt = -10f;
        internal float PhysicalThreatSampleAt = -10f;
        /// <summary>
        /// Fixed 64-entry buffer, so at most 64 nearby colliders can be held at once.
        /// </summary>
        internal readonly Collider[] NearbyThreatColliders = new Collider[64];
        internal Vector3 SteeringTarget;
        internal float SteeringSampleAt = -1f;
        internal float SteeringProgressAt = -1f;
        /// <summary>
        /// Starts at infinity so that any finite measured distance compares smaller.
        /// </summary>
        internal float SteeringDistance = float.PositiveInfinity;
        internal bool HasPoseGaitCommand;
        internal float PoseGaitCommandAngle;
        internal Vector3 PoseGaitCommandLook;
        internal float WrapRearmAt;
        internal float FlankAttackAttemptAt = -10f;
        internal float KnockedSince = -1f;
        internal float DisplacementSince = -1f;
        internal float MinorSlotDisplacementSince = -1f;
        internal float PoseUngroundedSince = -1f;
        internal float HardBreakawaySince = -1f;
        internal float DisplacementBestDistance = float.PositiveInfinity;
        internal float WrapStartedAt = -1f;
        internal int WrapSide;
        internal Vector3 WrapHeading;
        internal Vector2 WrapOutwardOffset;
        internal Vector2 WrapRearwardOffset;
        internal PhalanxRanks.WrapPhase WrapPhase;
        internal Landfall.TABS.Unit WrapTarget;
        internal int WrapSlotId = -1;
        internal int WrapGroupId = -1;
        internal float StartupSlotReservedUntil = -1f;
        internal bool HasSettledSlot;
        internal bool HasReachedAssignedSlot;
        internal bool ReturnPoseUprightActive;
        internal float ShaftReturnReliefUntil = -1f;
        internal bool AssignmentReassigned;
        internal float AssignmentReassignedAt = -1f;
        internal bool ReturningToFormation;
        internal bool ForwardCombatPriority;
        internal bool CombatHoldForRecovery;
        internal Landfall.TABS.Unit ForwardCombatTarget;
        internal bool TangleLiftActive;
        internal bool TangleManualLowering;
        internal Landfall.TABS.Unit TanglePartner;
        internal float TangleLiftAngle;
        internal int RefillFixedMotorOwnsFrame = -1;
        internal bool FineCenteringActive;
        internal Vector3 FineCenteringTarget;
        internal float FineCenterSampleAt = -1f;
        internal int FineCenterSampleSlotId = -2;
        internal int FineCenterSampleFormationId = -2;
        internal int FineCenterSampleOrder = -2;
        internal Vector3 FineCenterSampleTarget;
        internal Vector3 FineCenterFrameVelocity;
        internal float FineCenterGaitRelativeSpeed;
        internal float FineCenterGaitSampleAt = -1f;
        internal Landfall.TABS.Unit FlankTarget;
        internal Vector3 LocalSlotOffset;
        internal Vector3 MovementTarget;
        internal int MovementTargetSlotId = -1;
        internal Vector3 AssemblyTargetSample;
        internal Vector3 AssemblyTargetVelocity;
        internal float AssemblyTargetSampleAt = -1f;
        internal int AssemblyTargetSlotId = -1;
        /// <summary>
        /// Allocated once per member and kept for its lifetime.
        /// </summary>
        internal readonly FormationLayout.Member Snapshot = new FormationLayout.Member();
        internal float StartupMotorPostureScale = 1f;
    }
    /// <summary>
    /// Per-group state: anchor, heading and travel, assembly and engagement flags, heading
    /// hysteresis, chosen enemies, and reusable scan buffers.
    /// </summary>
    private sealed class GroupMotion
    {
        internal Vector3 Anchor;
        internal Vector3 Heading;
        internal Vector3 FrontPlanePoint;
        internal Vector3 Travel;
        internal bool Initialized;
        internal bool AssemblyComplete;
        internal float AssemblyStartedAt = -1f;
        internal float AssemblySettledSince = -1f;
        internal bool Engaged;
        internal bool GroupActive;
        internal bool HasHeadingTarget;
        internal Vector3 TargetHeading;
        internal float PendingHeadingSince = -1f;
        /// <summary>
        /// Both arrays have 24 entries to match PhalanxHeadingMath.SectorCount. TryFindMajority
        /// rejects shorter arrays and clears these on every call, so they hold only the latest
        /// scan.
        /// </summary>
        internal readonly int[] HeadingSectorCounts = new int[24];
        internal readonly Vector2[] HeadingSectorVectors = new Vector2[24];
        internal Landfall.TABS.Unit CandidateEnemy;
        internal Landfall.TABS.Unit TargetEnemy;
        internal Landfall.TABS.Unit ContactEnemy;
        internal float NextEnemyChoiceAt;
        internal Vector3 PendingHeading;
        internal Vector3 LastHeadingEvidence;
        internal float NextThreatScan;
        internal float NextTangleScanAt;
        internal readonly List<PhalanxController.Member> ActiveMembers = new List<PhalanxController.Member>();
        internal readonly List<Landfall.TABS.Unit> ShaftFormationUnits = new List<Landfall.TABS.Unit>();
        internal readonly List<Landfall.TABS.Unit> ShaftProtectedUnits = new List<Landfall.TABS.Unit>();
        internal readonly List<Landfall.TABS.Unit> ShaftReturningUnits = new List<Landfall.TABS.Unit>();
        internal readonly List<Landfall.TABS.Unit> ShaftAssemblingUnits = new List<Landfall.TABS.Unit>();
        /// <summary>
        /// Fixed 64-entry overlap buffers, shared by all members of the group.
        /// </summary>
        internal readonly Collider[] ShaftOverlapBuffer = new Collider[64];
        internal readonly Collider[] TangleOverlapBuffer = new Collider[64];
        internal readonly List<SarissaTangleMember> TangleMembers = new List<SarissaTangleMember>();
        internal readonly List<SarissaTangleAction> TangleActions = new List<SarissaTangleAction>();
        internal readonly HashSet<int> ShaftReturningKeys = new HashSet<int>();
        internal readonly HashSet<int> ShaftPreviousReturningKeys = new HashSet<int>();
        internal bool ShaftPreviousAssemblyActive;
        internal bool ShaftHasManualOrder;
        internal bool ShaftHasCombat;
        internal float NextShaftContactRefreshAt;
        internal readonly Dictionary<int, Vector2> RowExtents = new Dictionary<int, Vector2>();
        internal readonly Dictionary<int, float> RankMedianLongitudinalLag =
            new Dictionary<int, float>();
        internal readonly Dictionary<int, List<float>> RankLongitudinalLagSamples =
            new Dictionary<int, List<float>>();
        internal float NextRankPoseLagRefreshAt = -1f;
        internal Landfall.TABS.Unit LeftWrapTarget;
        internal Vector3 LeftWrapPosition;
        internal Landfall.TABS.Unit RightWrapTarget;
        internal Vector3 RightWrapPosition;
    }

    /// <summary>
    /// Rebuilds the enemy samples from scratch. Both lists are cleared first, so a null roster
    /// leaves them empty rather than stale. Units and positions are appended together to keep the
    /// two lists aligned.
    /// </summary>
    private void RefreshEnemyLineSamples(Landfall.TABS.Team friendlyTeam)
    {
        _enemyLineUnits.Clear();
        _enemyLinePositions.Clear();
        if (_roster == null) return;
        foreach (Landfall.TABS.Unit unit in _roster)
        {
            if (!Live(unit) || unit.Team == friendlyTeam) continue;
            _enemyLineUnits.Add(unit);
            _enemyLinePositions.Add(Position(unit));
        }
    }

    /// <summary>
    /// Turns the last collected enemy positions into heading evidence for one group, so the result
    /// is only as current as the last RefreshEnemyLineSamples call. With no clear majority the
    /// candidate is zero, which UpdateTarget treats as no evidence: any pending or active turn
    /// resets to the current heading. The candidate must hold for 1.25 s before it becomes a
    /// target, and 8 degrees is the tolerance for matching and finishing a turn.
    /// </summary>
    private void RefreshGroupHeadingEvidence(GroupMotion motion, Vector3 center)
    {
        if (motion == null) return;
        Vector3 candidate;
        if (!PhalanxHeadingMath.TryFindMajority(
                _enemyLinePositions, center, motion.HeadingSectorCounts, motion.HeadingSectorVectors, out candidate))
        {
            candidate = Vector3.zero;
        }
        PhalanxHeadingMath.UpdateTarget(motion.Heading, candidate, ref motion.TargetHeading,
            ref motion.PendingHeading, ref motion.PendingHeadingSince, ref motion.HasHeadingTarget,
            ref motion.LastHeadingEvidence, Time.time, NewFrontStableSeconds, HeadingDeadband, 8f);
    }

    /// <summary>
    /// Averages the positions of active row-0 members. For example, front members at x=0 and x=4
    /// give x=2. Members without a slot or in later rows are ignored, and with none counted the
    /// fallback is returned rather than dividing by zero.
    /// </summary>
    private static UnityEngine.Vector3 GetFrontCenter(IList<Member> active, UnityEngine.Vector3 fallback)
    {
        UnityEngine.Vector3 sum = UnityEngine.Vector3.zero;
        int count = 0;
        foreach (Member m in active)
        {
            if (m.Slot != null && m.Slot.Row == 0 && IsMemberActive(m))
            {
                sum += Position(m.Unit);
                count++;
            }
        }
        return count == 0 ? fallback : sum / count;
    }

    /// <summary>
    /// Copies one entry of the aligned enemy lists. Any out-of-range index, including every index
    /// when the lists are empty, yields null and Vector3.zero.
    /// </summary>
    private void SetEnemyLineEndpoint(int index, out Landfall.TABS.Unit endpoint, out Vector3 endpointPosition)
    {
        endpoint = null;
        endpointPosition = Vector3.zero;
        if (index < 0 || index >= _enemyLineUnits.Count) return;
        endpoint = _enemyLineUnits[index];
        endpointPosition = _enemyLinePositions[index];
    }

    /// <summary>
    /// Returns the first already-known enemy within reach, in this order: the member's forward
    /// combat target, its flank target, its native close target, then its group's TargetEnemy. No
    /// new search is made, so an enemy in reach that is none of these is not returned. A missing
    /// member or unit, or a nonpositive reach, yields null.
    /// </summary>
    private Landfall.TABS.Unit GetKnownWeaponReachThreat(
        Member member, int groupId, float reach)
    {
        if (member == null || member.Unit == null || reach <= 0f)
        {
            return null;
        }
        if (IsWeaponReachThreat(member, member.ForwardCombatTarget, reach))
        {
            return member.ForwardCombatTarget;
        }
        if (IsWeaponReachThreat(member, member.FlankTarget, reach))
        {
            return member.FlankTarget;
        }
        if (IsWeaponReachThreat(member, member.NativeCloseTarget, reach))
        {
            return member.NativeCloseTarget;
        }

        GroupMotion motion;
        Landfall.TABS.Unit majorityTarget = _motion.TryGetValue(groupId, out motion) && motion != null
            ? motion.TargetEnemy
            : null;
        return IsWeaponReachThreat(member, majorityTarget, reach) ? majorityTarget : null;
    }

    /// <summary>
    /// Reach is measured flat, ignoring height. member.Unit must be non-null, because its team and
    /// position are read.
    /// </summary>
    private static bool IsWeaponReachThreat(
        Member member, Landfall.TABS.Unit candidate, float reach)
    {
        return candidate != null
            && Live(candidate)
            && candidate.Team != member.Unit.Team
            && FlatDistance(Position(member.Unit), Position(candidate)) <= reach;
    }

    /// <summary>
    /// Prefers the hip transform and falls back to the unit's root transform; a null unit yields
    /// Vector3.zero.
    /// </summary>
    private static Vector3 Position(Landfall.TABS.Unit u)
    {
        return u == null ? Vector3.zero : (u.Hip != null ? u.Hip.position : u.transform.position);
    }

    /// <summary>
    /// Uses the forward axis of the unit's characterForwardObject when there is one. Otherwise it
    /// falls back to the root transform's forward, and for a null unit to world forward.
    /// </summary>
    private static Vector3 Facing(Landfall.TABS.Unit u)
    {
        Transform t = (u == null || u.data == null) ? null : u.data.characterForwardObject;
        if (t != null)
        {
            return t.forward;
        }
        return u != null ? u.transform.forward : Vector3.forward;
    }

    /// <summary>
    /// These helpers drop the vertical component, so every distance in this class is measured in
    /// the ground plane.
    /// </summary>
    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    private static float FlatDistance(Vector3 a, Vector3 b) { return Flat(a - b).magnitude; }
    private static float FlatDistanceSquared(Vector3 a, Vector3 b)
    {
        a = Flat(a - b);
        return a.sqrMagnitude;
    }

    /// <summary>
    /// Finds the nearest live enemy whose flat direction from center has a dot product of at least
    /// FrontThreatConeCosine with the normalized heading. It returns null if there is no controller
    /// instance or the heading is near zero. Enemies almost exactly at center have no direction and
    /// are skipped.
    /// </summary>
    private static Landfall.TABS.Unit FindFrontEnemy(
        Landfall.TABS.Team team, Vector3 center, Vector3 heading)
    {
        if (_instance == null || heading.sqrMagnitude < .001f)
            return null;
        Vector3 direction = Flat(heading).normalized;
        Landfall.TABS.Unit choice = null;
        float distance = float.PositiveInfinity;
        foreach (Landfall.TABS.Unit unit in _instance._roster)
        {
            if (!Live(unit) || unit.Team == team)
                continue;
            Vector3 candidateOffset = Flat(Position(unit) - center);
            if (candidateOffset.sqrMagnitude < .001f)
                continue;
            if (Vector3.Dot(candidateOffset.normalized, direction) < FrontThreatConeCosine)
                continue;
            // Squared distances are compared, which orders candidates the same way as true
            // distances.
            float current = candidateOffset.sqrMagnitude;
            if (current < distance)
            {
                distance = current;
                choice = unit;
            }
        }
        return choice;
    }

    /// <summary>
    /// Finds the nearest live enemy in any direction by squared flat distance. Strict less-than
    /// keeps the earliest roster entry on ties. Returns null when there is no instance or no living
    /// enemy.
    /// </summary>
    private static Landfall.TABS.Unit FindEnemy(Landfall.TABS.Team team, Vector3 center)
    {
        if (_instance == null) return null;
        Landfall.TABS.Unit choice = null;
        float distance = float.PositiveInfinity;
        foreach (Landfall.TABS.Unit unit in _instance._roster)
        {
            if (!Live(unit) || unit.Team == team) continue;
            float current = FlatDistanceSquared(Position(unit), center);
            if (current < distance) { distance = current; choice = unit; }
        }
        return choice;
    }

    /// <summary>
    /// A member assigned to an exposed edge column picks the nearest enemy
    /// on its open flank.
    /// </summary>
    private static Landfall.TABS.Unit FindMemberFlankTarget(
        Member member, Vector3 heading, int leftmost, int rightmost)
    {
        if (_instance == null || member == null || member.Slot == null || heading.sqrMagnitude < .001f)
            return null;
        int column = member.Slot.Column;
        // A member counts as left only if its column is the leftmost and PhalanxRanks judges it an
        // exposed edge, and likewise for right. With a single column both can hold, and enemies on
        // either side then qualify.
        bool left = PhalanxRanks.IsExposedEdgeColumn(column, leftmost, rightmost) && column == leftmost;
        bool right = PhalanxRanks.IsExposedEdgeColumn(column, leftmost, rightmost) && column == rightmost;
        if (!left && !right) return null;

        Landfall.TABS.Unit choice = null;
        // The limit is a squared distance: 23.04 is 4.8 squared, so only enemies within 4.8 flat
        // units are tried. Each accepted enemy tightens the limit to its own squared distance,
        // which leaves the nearest qualifying enemy.
        float distance = 23.04f;
        foreach (Landfall.TABS.Unit unit in _instance._roster)
        {
            if (!Live(unit) || unit.Team == member.Unit.Team) continue;
            Vector3 offset = Position(unit) - Position(member.Unit);
            float current = Flat(offset).sqrMagnitude;
            if (current >= distance) continue;
            // The left edge passes side -1 and the right edge side 1, both with the same 0.55 and
            // 4.8 arguments.
            if ((left && PhalanxRanks.IsFlankTarget(
                    offset, heading, -1, .55f, 4.8f))
                || (right && PhalanxRanks.IsFlankTarget(
                    offset, heading, 1, .55f, 4.8f)))
            {
                distance = current;
                choice = unit;
            }
        }
        return choice;
    }

    /// <summary>
    /// Builds keys such as "2:5" for group 2, column 5. The colon keeps pairs like (1, 23) and (12,
    /// 3) distinct.
    /// </summary>
    private static string ColumnKey(int group, int column) { return group + ":" + column; }

    private static bool IsSupportedBattle()
    {
        return ArcherVolley.BattleOrders.IsSupportedBattle;
    }

    /// <summary>
    /// Static tables, shared across controller instances, that map a unit or its UnitAPI to its
    /// Member.
    /// </summary>
    private static readonly Dictionary<Landfall.TABS.Unit, Member> ByUnit = new Dictionary<Landfall.TABS.Unit, Member>();

    private static readonly Dictionary<Landfall.TABS.AI.UnitAPI, Member> ByApi =
        new Dictionary<Landfall.TABS.AI.UnitAPI, Member>();

    /// <summary>
    /// Reflection handles to DataHandler's targetMainRig and targetData fields, resolved once
    /// through Harmony's AccessTools when the class initializes.
    /// </summary>
    private static readonly FieldInfo TargetMainRigField = AccessTools.Field(typeof(DataHandler), "targetMainRig");

    private static readonly FieldInfo TargetDataField = AccessTools.Field(typeof(DataHandler), "targetData");

    /// <summary>
    /// Per-group vacancy state kept in _vacancyPlans, with yield bookkeeping keyed by int.
    /// </summary>
    private sealed class VacancyPlan
    {
        internal readonly List<FormationVacancyHandoff.Member> Members =
            new List<FormationVacancyHandoff.Member>();
        internal readonly List<FriendlyBodyPassageRelief.MemberSample> PassageMembers =
            new List<FriendlyBodyPassageRelief.MemberSample>();
        internal readonly Dictionary<int, int> ActiveYields = new Dictionary<int, int>();
        internal readonly Dictionary<int, float> YieldSince = new Dictionary<int, float>();
        internal readonly Dictionary<int, int> YieldSides = new Dictionary<int, int>();
        internal readonly Dictionary<int, Vector3> Offsets = new Dictionary<int, Vector3>();
        internal int ScanCursor;
        internal bool HasReturner;
    }

    /// <summary>
    /// Width and row and rank spacing for a long front, cached per deployment in
    /// _autoDimensionsByDeployment.
    /// </summary>
    private struct LongFrontDimensions
    {
        internal int Width;
        internal float LateralSpacing;
        internal float RankSpacing;
    }
}

/// <summary>
/// Stateless heading and movement decisions. All state arrives as arguments or ref parameters, so
/// equal inputs always give equal results.
/// </summary>
internal static class PhalanxHeadingMath
{
    /// <summary>
    /// 24 sectors of 15 degrees each; a window of 6 adjacent sectors spans 90 degrees.
    /// </summary>
    internal const int SectorCount = 24;
    internal const int SectorWindow = 6;

    /// <summary>
    /// Finds the 90-degree window holding the most enemies around center and returns the direction
    /// of their summed unit vectors. It fails when fewer than two enemies fall in the best window
    /// or when equally strong windows disagree.
    /// </summary>
    internal static bool TryFindMajority(
        IList<Vector3> positions, Vector3 center, int[] counts, Vector2[] vectors, out Vector3 candidate)
    {
        candidate = Vector3.zero;
        // Fewer than two positions can never reach the required best score of 2.
        if (positions == null || positions.Count < 2 || counts == null || vectors == null
            || counts.Length < SectorCount || vectors.Length < SectorCount)
        {
            return false;
        }
        int i;
        int p;
        float bearing;
        Vector2 sum;
        for (i = 0; i < SectorCount; i++) { counts[i] = 0; vectors[i] = Vector2.zero; }
        for (p = 0; p < positions.Count; p++)
        {
            Vector3 offset = positions[p] - center;
            offset.y = 0f;
            // Positions within 0.1 units of center have no usable bearing and are not counted.
            if (offset.sqrMagnitude < .01f)
            {
                continue;
            }
            offset.Normalize();
            // The bearing is measured from +z toward +x in degrees, ranging from -180 to 180. An
            // enemy straight along +x gives 90.
            bearing = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            // Shifting by 180 maps bearings to 0..360. A bearing of 90 gives 270/15 = sector 18. A
            // bearing of exactly 180 gives 24, which the modulo wraps to 0.
            int sector = Mathf.FloorToInt((bearing + 180f) / 15f) % SectorCount;
            if (sector < 0)
            {
                sector += SectorCount;
            }
            counts[sector]++;
            vectors[sector] += new Vector2(offset.x, offset.z);
        }

        // Slides the 6-sector window around the full circle, wrapping at sector 23, and scores
        // each start by enemy count.
        int best = 0;
        int ties = 0;
        sum = Vector2.zero;
        for (i = 0; i < SectorCount; i++)
        {
            int score = 0;
            Vector2 vector = Vector2.zero;
            for (int j = 0; j < SectorWindow; j++)
            {
                int index = (i + j) % SectorCount;
                score += counts[index];
                vector += vectors[index];
            }
            // A strictly higher score resets ties to 1 and keeps its vector. Equal windows count
            // as extra ties only when they point more than 45 degrees away (cosine 0.7071) from
            // the kept vector. Overlapping windows around one cluster therefore do not cause a
            // tie.
            if (score > best)
            {
                best = score;
                sum = vector;
                ties = 1;
            }
            else if (score == best && score > 0)
            {
                Vector2 direction = vector.normalized;
                if (sum.sqrMagnitude > .01f && Vector2.Dot(direction, sum.normalized) < .7071f)
                {
                    ties++;
                }
            }
        }
        // For example, three enemies east and three west give two equal windows 180 degrees apart,
        // so ties reaches 2 and no majority is reported.
        if (best < 2 || sum.sqrMagnitude < .01f || ties > 1)
        {
            return false;
        }
        // Summing unit vectors weights the result toward where enemies cluster inside the window.
        candidate = new Vector3(sum.x, 0f, sum.y).normalized;
        return true;
    }

    /// <summary>
    /// Applies hysteresis before a group turns. Example with stableSeconds 1.25: at t=10 a
    /// candidate 40 degrees off heading starts pending, and the target stays on the heading. At
    /// t=11.3, with the candidate still within finishDegrees of the pending heading, the candidate
    /// becomes the target. Once the heading comes within finishDegrees of the candidate, the target
    /// clears back to the heading.
    /// </summary>
    internal static void UpdateTarget(
        Vector3 heading, Vector3 candidate, ref Vector3 targetHeading,
        ref Vector3 pendingHeading, ref float pendingSince, ref bool hasHeadingTarget, ref Vector3 evidence,
        float now, float stableSeconds, float startDeadbandDegrees, float finishDegrees)
    {
        // evidence holds the normalized candidate, or zero when there is none.
        evidence = Vector3.zero;
        if (candidate.sqrMagnitude < .01f)
        {
            Reset(heading, ref targetHeading, ref pendingHeading, ref pendingSince, ref hasHeadingTarget);
            return;
        }
        candidate.y = 0f;
        candidate.Normalize();
        evidence = candidate;
        // While a target is active and the candidate still agrees with it, only completion is
        // checked. The timer is left alone.
        if (hasHeadingTarget && targetHeading.sqrMagnitude > .01f
            && Vector3.Angle(targetHeading, candidate) <= finishDegrees)
        {
            if (Vector3.Angle(heading, candidate) <= finishDegrees)
            {
                targetHeading = heading;
                hasHeadingTarget = false;
                pendingHeading = Vector3.zero;
                pendingSince = -1f;
            }
            return;
        }
        // A candidate within the start deadband of the current heading needs no turn.
        if (Vector3.Angle(heading, candidate) <= startDeadbandDegrees)
        {
            Reset(heading, ref targetHeading, ref pendingHeading, ref pendingSince, ref hasHeadingTarget);
            evidence = candidate;
            return;
        }
        // A new or changed candidate, meaning more than finishDegrees from the pending one,
        // restarts the timer and cancels any active target.
        if (pendingSince < 0f || Vector3.Angle(pendingHeading, candidate) > finishDegrees)
        {
            pendingHeading = candidate;
            pendingSince = now;
            targetHeading = heading;
            hasHeadingTarget = false;
            return;
        }
        // The target is committed only after the candidate has held for stableSeconds; until then
        // the group keeps its heading.
        if (now - pendingSince >= stableSeconds)
        {
            targetHeading = candidate;
            hasHeadingTarget = true;
        }
        else
        {
            targetHeading = heading;
        }
    }

    /// <summary>
    /// Clears the pending state and sets the target back to the current heading.
    /// </summary>
    internal static void Reset(
        Vector3 heading, ref Vector3 targetHeading, ref Vector3 pendingHeading,
        ref float pendingSince, ref bool hasHeadingTarget)
    {
        pendingHeading = Vector3.zero;
        pendingSince = -1f;
        hasHeadingTarget = false;
        targetHeading = heading;
    }

    /// <summary>
    /// Engaged when there is no enemy at all, when a front contact is within stopAtReach, or when,
    /// without a majority heading, the nearest enemy is within stopAtReach. An enemy that is close
    /// but lies outside an existing majority direction does not stop the group.
    /// </summary>
    internal static bool ShouldEngage(
        bool hasFrontContact, float frontContactDistance,
        bool hasEnemy, float nearestEnemyDistance, bool hasMajority, float stopAtReach)
    {
        if (!hasEnemy)
        {
            return true;
        }
        if (hasFrontContact && frontContactDistance <= stopAtReach)
        {
            return true;
        }
        return hasEnemy && !hasMajority && nearestEnemyDistance <= stopAtReach;
    }

    /// <summary>
    /// Advances only with no manual order and no engagement.
    /// </summary>
    internal static bool ShouldAdvance(bool hasManualOrder, bool engaged)
    {
        return !hasManualOrder && !engaged;
    }

    /// <summary>
    /// Uses the flattened commanded direction when it is longer than 0.1, otherwise keeps the
    /// current heading.
    /// </summary>
    internal static Vector3 ManualHeading(Vector3 currentHeading, Vector3 commandedHeading)
    {
        commandedHeading.y = 0f;
        return commandedHeading.sqrMagnitude > .01f ? commandedHeading.normalized : currentHeading;
    }

    /// <summary>
    /// The manual anchor is the live front center, unchanged.
    /// </summary>
    internal static Vector3 ManualAnchor(Vector3 liveFrontCenter)
    {
        return liveFrontCenter;
    }

    /// <summary>
    /// Priority order: the majority direction, then the offset to the nearest enemy, then the
    /// current heading, then world forward. Each option is flattened and must be longer than 0.1 to
    /// be used.
    /// </summary>
    internal static Vector3 TravelDirection(
        Vector3 heading, Vector3 nearestEnemyOffset, bool hasEnemy, Vector3 majorityDirection)
    {
        nearestEnemyOffset.y = 0f;
        majorityDirection.y = 0f;
        if (majorityDirection.sqrMagnitude > .01f)
        {
            return majorityDirection.normalized;
        }
        if (hasEnemy && nearestEnemyOffset.sqrMagnitude > .01f)
        {
            return nearestEnemyOffset.normalized;
        }
        heading.y = 0f;
        return heading.sqrMagnitude > .01f ? heading.normalized : Vector3.forward;
    }
}
