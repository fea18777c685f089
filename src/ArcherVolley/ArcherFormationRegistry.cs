/*
 * Keeps a per-battle registry of volley archers and splits them into formations. Units with a
 * battle-order formation id are bucketed by that id, team and blueprint, and the rest are
 * clustered by position and facing through FormationMembership. UpdateBattleState drives the
 * lifecycle: it starts a battle with a roster sync and rebuild, and clears all shared static state
 * when the battle state ends. Before the grouping is frozen, GetSnapshots periodically resyncs and
 * rebuilds for previews; after freezing, GetFormation and Register only attach late arrivals.
 * Stable ids carry across rebuilds through member overlap and reach callers in snapshots sorted by
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;

namespace ArcherVolley
{
    internal static class ArcherFormationRegistry
    {
        /// <summary>
        /// Bucket key used by RebuildGroups. IsCommand separates a battle-order id from a fallback
        /// component index, so equal numbers from the two sources never merge. Blueprints compare
        /// by reference, and GetHashCode uses the identity hash to stay consistent with that.
        /// </summary>
        private struct GroupKey : IEquatable<GroupKey>
        {
            internal readonly bool IsCommand;
            internal readonly int Id;
            internal readonly Team Team;
            internal readonly UnitBlueprint Blueprint;

            internal GroupKey(bool isCommand, int id, Team team, UnitBlueprint blueprint)
            {
                IsCommand = isCommand;
                Id = id;
                Team = team;
                Blueprint = blueprint;
            }

            public bool Equals(GroupKey other)
            {
                return IsCommand == other.IsCommand
                    && Id == other.Id
                    && Team == other.Team
                    && ReferenceEquals(Blueprint, other.Blueprint);
            }

            public override bool Equals(object obj)
            {
                return obj is GroupKey && Equals((GroupKey)obj);
            }

            public override int GetHashCode()
            {
                return (((IsCommand ? 1 : 0) * 397 ^ Id) * 397 ^ (int)Team) * 397
                    ^ (Blueprint == null ? 0 : RuntimeHelpers.GetHashCode(Blueprint));
            }
        }

        /// <summary>
        /// Facing threshold passed as the cosine argument to FormationMembership.BuildComponents
        /// for fallback clustering.
        /// </summary>
        private const float MembershipFacingCosine = 0.72f;
        internal const float GroupRadius = 10f;
        /// <summary>
        /// Once set during a battle, groups are no longer rebuilt and new units are only attached
        /// one at a time.
        /// </summary>
        private static bool _frozen;
        private static readonly List<ArcherFormation> Groups = new List<ArcherFormation>();
        /// <summary>
        /// Every active volley archer seen so far; the source for each rebuild and each fallback
        /// reclustering.
        /// </summary>
        private static readonly HashSet<Unit> Roster = new HashSet<Unit>();
        /// <summary>
        /// Maps each grouped unit to its formation's StableId; a unit missing here is unassigned.
        /// </summary>
        private static readonly Dictionary<Unit, int> FormationIds = new Dictionary<Unit, int>();
        /// <summary>
        /// Ground-plane positions and order ids recorded at the last rebuild, which GetSnapshots
        /// compares against to detect deployment changes before freeze.
        /// </summary>
        private static readonly Dictionary<Unit, Vector3> PreviewPositions = new Dictionary<Unit, Vector3>();
        private static readonly Dictionary<Unit, int> PreviewCommandIds = new Dictionary<Unit, int>();
        private static bool _battleActive;
        /// <summary>
        /// Next candidate for AllocateStableId; it advances past every id handed out and wraps to 1
        /// after int.MaxValue. Reset leaves it alone, so ids keep increasing across battles.
        /// </summary>
        private static int _nextStableId = 0x40000000;
        /// <summary>
        /// Set when the roster or the preview data changes, and cleared only at the end of
        /// RebuildGroups.
        /// </summary>
        private static bool _groupsDirty;

        /// <summary>
        /// Adds an active volley archer to the roster once; a repeat call stops at the HashSet add.
        /// During a frozen battle the newcomer is attached at once, because no further full rebuild
        /// will run.
        /// </summary>
        internal static void Register(Unit unit)
        {
            if (!ArcherIdentity.IsVolleyArcher(unit) || !unit.gameObject.activeInHierarchy) return;
            if (!Roster.Add(unit)) return;

            _groupsDirty = true;
            if (_frozen && _battleActive)
            {
                AttachLateMember(unit);
            }
        }

        /// <summary>
        /// Returns the unit's formation and freezes the grouping on the first call once orders are
        /// ready. Returns null outside battle, and also in a supported battle whose orders are not
        /// active yet, so callers get a result on a later tick.
        /// </summary>
        internal static ArcherFormation GetFormation(Unit unit)
        {
            if (!ArcherIdentity.IsVolleyArcher(unit)) return null;
            UpdateBattleState();
            if (!_battleActive) return null;
            Register(unit);

            if (!_frozen)
            {
                // Custom orders may complete only after the first battle tick.
                // Do not freeze the snapshot until that signal is available.
                if (BattleOrders.IsSupportedBattle && !BattleOrders.Active) return null;
                SyncRoster();
                RebuildGroups();
                _lastPreviewSync = Time.unscaledTime;
            }
            // From here on, no full rebuild happens until the battle ends.
            _frozen = true;

            // Covers units seen for the first time now and units that were on the roster but left
            // out of every bucket at rebuild.
            if (!FormationIds.ContainsKey(unit))
            {
                AttachLateMember(unit);
            }

            // Can still be null when AttachLateMember finds no order id or no fallback component
            // for the unit.
            return Groups.FirstOrDefault(group => group.Members.Contains(unit));
        }

        /// <summary>
        /// Before freeze, roster and deployment checks run at most once per PreviewSyncInterval of
        /// unscaled time, and a rebuild happens only when something changed. After freeze, the
        /// frozen groups are reported as they stand.
        /// </summary>
        internal static IList<FormationSnapshot> GetSnapshots()
        {
            if (!_frozen)
            {
                if (Time.unscaledTime - _lastPreviewSync >= PreviewSyncInterval)
                {
                    SyncRoster();
                    BattleOrders.RefreshDeployment();
                    if (PreviewPositionsChanged() || PreviewCommandIdsChanged())
                    {
                        _groupsDirty = true;
                    }
                    _lastPreviewSync = Time.unscaledTime;
                }
                if (_groupsDirty)
                {
                    RebuildGroups();
                }
            }

            var result = new List<FormationSnapshot>();
            // Counts groups per command id, since one order id covers several groups when their
            // team or blueprint differ.
            var sizes = Groups
                .Where(group => group.CommandGroupId >= 0)
                .GroupBy(group => group.CommandGroupId)
                .ToDictionary(group => group.Key, group => group.Count());
            // Seeded with every command id so that aggregate ids never reuse one.
            var occupied = new HashSet<int>(sizes.Keys);
            int nextAggregateId = 0x40000000;
            foreach (var group in Groups)
            {
                // Keeps only live members, ordered by RuntimeIndex and then instance id so the
                // list is deterministic; a group with no live member produces no snapshot.
                var members = group.Members
                    .Where(member => member != null && member.gameObject.activeInHierarchy)
                    .OrderBy(member => member.RuntimeIndex)
                    .ThenBy(member => member.GetInstanceID())
                    .ToList();
                if (members.Count == 0) continue;
                // A group that alone holds its command id reports that id. For example, with one
                // group under command 3 and two blueprint groups under command 5, the first
                // reports 3 and the other two keep their StableIds.
                bool sole = group.CommandGroupId >= 0
                    && sizes.TryGetValue(group.CommandGroupId, out int size)
                    && size == 1;
                int stableId = sole
                    ? group.CommandGroupId
                    : group.StableId;
                if (!sole)
                {
                    // A non-positive StableId, or one already taken by a command id or an earlier
                    // snapshot, is replaced by the next free value. The scan climbs from
                    // nextAggregateId and wraps to 1 after int.MaxValue.
                    if (stableId <= 0 || occupied.Contains(stableId))
                    {
                        while (nextAggregateId <= 0 || occupied.Contains(nextAggregateId))
                        {
                            nextAggregateId = nextAggregateId == int.MaxValue
                                ? 1
                                : nextAggregateId + 1;
                        }
                        stableId = nextAggregateId;
                        nextAggregateId = stableId == int.MaxValue ? 1 : stableId + 1;
                    }
                }
                occupied.Add(stableId);
                result.Add(new FormationSnapshot
                {
                    StableId = stableId,
                    CommandGroupId = group.CommandGroupId,
                    Team = group.Team,
                    Members = members,
                    HasChosenRoot = group.HasChosenRoot,
                    ChosenRoot = group.ChosenRoot,
                    Status = group.Status
                });
            }
            // Output is ordered by the reported id, not by group order.
            return result.OrderBy(snapshot => snapshot.StableId).ToList();
        }

        internal static IList<ArcherFormation> GetActiveFormations()
        {
            // Returns a copy, so callers can enumerate it while the registry changes Groups.
            return new List<ArcherFormation>(Groups);
        }

        internal static bool BattleActive
        {
            get { return _battleActive; }
        }

        /// <summary>
        /// Units recorded as routed; the set only grows until a reset, and it never moves a unit
        /// between formations.
        /// </summary>
        private static readonly HashSet<Unit> BrokenUnits = new HashSet<Unit>();

        private const float PreviewSyncInterval = 0.5f;
        /// <summary>
        /// Negative infinity makes the first preview call after a reset sync immediately.
        /// </summary>
        private static float _lastPreviewSync = float.NegativeInfinity;

        /// <summary>
        /// Record rout membership without changing formation ownership.
        /// </summary>
        internal static void MarkBroken(IEnumerable<Unit> units)
        {
            if (units == null) return;
            foreach (var unit in units)
            {
                if (unit != null) BrokenUnits.Add(unit);
            }
        }

        internal static bool IsBroken(Unit unit)
        {
            return unit != null && BrokenUnits.Contains(unit);
        }

        /// <summary>
        /// True for a roster unit in an active supported battle that has no formation id. This
        /// happens when the unit had no usable order id at rebuild or at late attachment.
        /// </summary>
        internal static bool ShouldSuppressUnassigned(Unit unit)
        {
            return unit != null
                && _battleActive
                && BattleOrders.IsSupportedBattle
                && Roster.Contains(unit)
                && !FormationIds.ContainsKey(unit);
        }

        /// <summary>
        /// Polls the game state service on every call; a missing service counts as not in battle.
        /// Each transition fires once, because BeginBattle and Reset flip _battleActive.
        /// </summary>
        internal static void UpdateBattleState()
        {
            var gameState = ServiceLocator.GetService<GameStateManager>();
            bool inBattle = gameState != null
                && gameState.GameState == GameState.BattleState;

            if (inBattle && !_battleActive)
            {
                BeginBattle();
            }
            else if (!inBattle && _battleActive)
            {
                // Let the coordinator finish its end-of-battle work while the
                // registry state is still reachable, then clear it.
                VolleyCoordinator.OnBattleEnded();
                Reset();
            }
        }

        /// <summary>
        /// Starts unfrozen. If the battle uses orders that are not active yet, it only marks the
        /// groups dirty and leaves freezing to GetFormation; otherwise it rebuilds and freezes at
        /// once.
        /// </summary>
        private static void BeginBattle()
        {
            _battleActive = true;
            _frozen = false;
            SyncRoster();

            if (BattleOrders.IsSupportedBattle && !BattleOrders.Active)
            {
                _groupsDirty = true;
                _lastPreviewSync = Time.unscaledTime;
                return;
            }

            RebuildGroups();
            _frozen = true;
            _lastPreviewSync = Time.unscaledTime;
        }

        /// <summary>
        /// Both units need a recorded formation id, so an unassigned unit never counts as sharing a
        /// formation, even with itself.
        /// </summary>
        internal static bool AreSameFormation(Unit first, Unit second)
        {
            int firstId;
            int secondId;
            return first != null && second != null
                && FormationIds.TryGetValue(first, out firstId)
                && FormationIds.TryGetValue(second, out secondId)
                && firstId == secondId;
        }

        /// <summary>
        /// Drop all per-battle state and rebuild the roster and groups from the
        /// units currently in the scene.
        /// </summary>
        internal static void ResetAndResync()
        {
            // Unlike Reset, this repopulates the roster and groups right away. Because
            // _battleActive is false, the rebuild follows preview rules and clusters every unit
            // that has no usable order id.
            _battleActive = false;
            _frozen = false;
            _groupsDirty = true;
            _lastPreviewSync = float.NegativeInfinity;
            Groups.Clear();
            Roster.Clear();
            BrokenUnits.Clear();
            FormationIds.Clear();
            PreviewPositions.Clear();
            PreviewCommandIds.Clear();
            foreach (var unit in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                if (ArcherIdentity.IsVolleyArcher(unit) && unit.gameObject.activeInHierarchy)
                {
                    Roster.Add(unit);
                }
            }
            RebuildGroups();
        }

        /// <summary>
        /// Clears all per-battle state without rescanning the scene; the roster and groups are
        /// rebuilt on the next battle start or preview sync.
        /// </summary>
        internal static void Reset()
        {
            _battleActive = false;
            BrokenUnits.Clear();
            Groups.Clear();
            Roster.Clear();
            FormationIds.Clear();
            PreviewPositions.Clear();
            PreviewCommandIds.Clear();
            _frozen = false;
            _groupsDirty = true;
            _lastPreviewSync = float.NegativeInfinity;
        }

        /// <summary>
        /// Replaces the roster with the active volley archers found in the scene, dropping
        /// destroyed or inactive units. Groups are marked dirty only if membership actually
        /// changed.
        /// </summary>
        private static void SyncRoster()
        {
            var found = new HashSet<Unit>(UnityEngine.Object.FindObjectsOfType<Unit>()
                .Where(unit => ArcherIdentity.IsVolleyArcher(unit)
                    && unit.gameObject.activeInHierarchy));

            bool changed = Roster.RemoveWhere(unit => unit == null || !found.Contains(unit)) > 0;
            foreach (var unit in found)
            {
                changed |= Roster.Add(unit);
            }
            _groupsDirty |= changed;
        }

        /// <summary>
        /// In an order-driven battle, the unit joins the group with the same order id, team and
        /// blueprint, or starts a new one whose StableId avoids that order id; a unit without an
        /// order id stays unassigned. Otherwise the unit is placed by position clustering.
        /// </summary>
        private static void AttachLateMember(Unit unit)
        {
            int formationId;
            if (BattleOrders.IsSupportedBattle)
            {
                // A member observed after freeze is assigned without a distance guess;
                // if its command state is no longer observable the existing frozen snapshot remains.
                formationId = BattleOrders.FormationId(unit);
                if (formationId < 0) return;
                var existing = Groups.FirstOrDefault(group =>
                    group.CommandGroupId == formationId
                    && group.Team == unit.Team
                    && ReferenceEquals(group.Blueprint, unit.unitBlueprint));
                if (existing != null)
                {
                    existing.Members.Add(unit);
                    FormationIds[unit] = existing.StableId;
                    return;
                }

                var formation = new ArcherFormation
                {
                    StableId = AllocateStableId(new[] { formationId }),
                    CommandGroupId = formationId,
                    Team = unit.Team,
                    Blueprint = unit.unitBlueprint,
                };
                formation.Members.Add(unit);
                Groups.Add(formation);
                FormationIds[unit] = formation.StableId;
                return;
            }
            AttachFallbackComponent(unit);
        }

        /// <summary>
        /// Regroups the whole active roster from scratch, then reuses a previous StableId wherever
        /// a new bucket overlaps an old group.
        /// </summary>
        private static void RebuildGroups()
        {
            // Preserve only currently active authoritative identities. Fallback
            // identities are per battle and must not suppress later live ids.
            var previousGroups = new List<ArcherFormation>(Groups);
            Groups.Clear();
            FormationIds.Clear();
            var stableMembers = Roster
                .Where(unit => unit != null && unit.gameObject.activeInHierarchy
                    && ArcherIdentity.IsVolleyArcher(unit))
                .OrderBy(unit => unit.RuntimeIndex)
                .ThenBy(unit => unit.GetInstanceID())
                .ToList();
            var fallbackMembers = new List<Unit>();
            var fallbackUnits = new HashSet<Unit>();
            var identified = new Dictionary<Unit, int>();
            // A unit goes to an order bucket when it has an order id and orders apply. Otherwise
            // it is clustered only outside battle or in unsupported battles, and in a supported
            // battle it is left ungrouped.
            foreach (var unit in stableMembers)
            {
                int formationId = BattleOrders.FormationId(unit);
                if (formationId >= 0
                    && (!BattleOrders.IsSupportedBattle || BattleOrders.Active))
                {
                    identified[unit] = formationId;
                }
                else if (!_battleActive || !BattleOrders.IsSupportedBattle)
                {
                    fallbackMembers.Add(unit);
                    fallbackUnits.Add(unit);
                }
            }

            var fallbackComponentsByUnit = BuildFallbackComponents(fallbackMembers);
            var buckets = new Dictionary<GroupKey, List<Unit>>();
            foreach (var unit in stableMembers)
            {
                GroupKey key;
                if (identified.TryGetValue(unit, out int commandId))
                {
                    key = new GroupKey(true, commandId, unit.Team, unit.unitBlueprint);
                }
                else if (fallbackUnits.Contains(unit))
                {
                    key = new GroupKey(false, fallbackComponentsByUnit[unit], unit.Team, unit.unitBlueprint);
                }
                else
                {
                    continue;
                }
                if (!buckets.TryGetValue(key, out var component))
                {
                    buckets[key] = component = new List<Unit>();
                }
                component.Add(unit);
            }
            var assignedIds = new HashSet<int>();
            var commandIds = new HashSet<int>(identified.Values);
            // Buckets are handled in a fixed order with order buckets first, so they win contested
            // previous ids.
            foreach (var bucket in buckets
                .OrderBy(pair => pair.Key.IsCommand ? 0 : 1)
                .ThenBy(pair => pair.Key.Id)
                .ThenBy(pair => (int)pair.Key.Team)
                .ThenBy(pair => pair.Key.Blueprint == null ? 0 : RuntimeHelpers.GetHashCode(pair.Key.Blueprint)))
            {
                var component = bucket.Value;
                // Picks the unclaimed previous group of the same team and blueprint that shares
                // the most members, with ties going to the lower StableId. For example, bucket
                // {a,b,c} against old groups 7 {a,b} and 9 {c} inherits 7.
                var previous = previousGroups
                    .Where(candidate => candidate.Team == bucket.Key.Team
                        && ReferenceEquals(candidate.Blueprint, bucket.Key.Blueprint)
                        && !assignedIds.Contains(candidate.StableId)
                        && component.Any(member => candidate.Members.Contains(member)))
                    .OrderByDescending(candidate => candidate.Members.Count(component.Contains))
                    .ThenBy(candidate => candidate.StableId)
                    .FirstOrDefault();
                // An inherited id that equals any current order id is dropped, so a fallback id
                // never shadows a live order id.
                int id = previous != null && previous.StableId > 0
                    && !assignedIds.Contains(previous.StableId)
                    && !commandIds.Contains(previous.StableId)
                    ? previous.StableId
                    : AllocateStableId(assignedIds.Concat(commandIds));
                assignedIds.Add(id);
                var formation = new ArcherFormation
                {
                    StableId = id,
                    CommandGroupId = bucket.Key.IsCommand ? bucket.Key.Id : -1,
                    Team = bucket.Key.Team,
                    Blueprint = bucket.Key.Blueprint,
                    HasChosenRoot = previous != null && previous.HasChosenRoot,
                    ChosenRoot = previous == null
                        ? BallisticArcSolver.ArcRoot.Low
                        : previous.ChosenRoot,
                    Status = previous == null ? FormationStatus.Idle : previous.Status
                };
                foreach (var unit in component)
                {
                    formation.Members.Add(unit);
                    FormationIds[unit] = id;
                }
                Groups.Add(formation);
            }

            // Records the baseline for the two change checks; y is zeroed because only horizontal
            // movement counts.
            PreviewPositions.Clear();
            PreviewCommandIds.Clear();
            foreach (var unit in Roster)
            {
                if (unit == null || !unit.gameObject.activeInHierarchy) continue;
                var position = unit.transform.position;
                position.y = 0f;
                PreviewPositions[unit] = position;
                PreviewCommandIds[unit] = BattleOrders.FormationId(unit);
            }
            _groupsDirty = false;
        }

        /// <summary>
        /// Samples are built in the same order as units, so components[i] belongs to units[i]. The
        /// battle-order facing is preferred over the transform's forward.
        /// </summary>
        private static Dictionary<Unit, int> BuildFallbackComponents(IList<Unit> units)
        {
            var samples = new List<FormationMembership.Sample>(units.Count);
            for (int i = 0; i < units.Count; i++)
            {
                var unit = units[i];
                Vector3 forward;
                if (!BattleOrders.TryGetFacing(unit, out forward))
                {
                    forward = unit.transform.forward;
                }

                samples.Add(new FormationMembership.Sample
                {
                    Key = unit.GetInstanceID(),
                    Team = (int)unit.Team,
                    Blueprint = unit.unitBlueprint,
                    Position = unit.transform.position,
                    Forward = forward
                });
            }

            int[] components = FormationMembership.BuildComponents(samples, MembershipFacingCosine);
            var result = new Dictionary<Unit, int>();
            for (int i = 0; i < units.Count; i++)
            {
                result[units[i]] = components[i];
            }
            return result;
        }

        /// <summary>
        /// Reclusters all eligible roster units to find the newcomer's component, then joins the
        /// existing fallback group holding the most of that component, or creates a new group. A
        /// unit missing from the clustering stays unassigned.
        /// </summary>
        private static void AttachFallbackComponent(Unit unit)
        {
            var eligible = Roster
                .Where(member => member != null
                    && member.gameObject.activeInHierarchy
                    && ArcherIdentity.IsVolleyArcher(member))
                .OrderBy(member => member.GetInstanceID())
                .ToList();
            var components = BuildFallbackComponents(eligible);
            int componentId;
            if (!components.TryGetValue(unit, out componentId)) return;

            var component = eligible.Where(member => components[member] == componentId).ToList();
            var formation = Groups
                .Where(group => group.CommandGroupId
                    < 0
                    && group.Members.Any(component.Contains))
                .OrderByDescending(group => group.Members.Count(component.Contains))
                .ThenBy(group => group.StableId)
                .FirstOrDefault();
            if (formation == null)
            {
                formation = new ArcherFormation
                {
                    StableId = AllocateStableId(),
                    Team = unit.Team,
                    Blueprint = unit.unitBlueprint
                };
                Groups.Add(formation);
            }
            formation.Members.Add(unit);
            FormationIds[unit] = formation.StableId;
        }

        /// <summary>
        /// Returns the next positive id that is not in usedIds (or in the current StableIds when
        /// none are given) and not equal to any group's command id. For example, if _nextStableId
        /// is int.MaxValue and that id is used, the scan wraps to 1.
        /// </summary>
        private static int AllocateStableId(IEnumerable<int> usedIds = null)
        {
            var used = usedIds == null
                ? new HashSet<int>(Groups.Select(group => group.StableId))
                : new HashSet<int>(usedIds);
            foreach (var group in Groups)
            {
                if (group.CommandGroupId >= 0) used.Add(group.CommandGroupId);
            }
            while (_nextStableId <= 0 || _nextStableId == -1 || used.Contains(_nextStableId))
            {
                _nextStableId = _nextStableId == int.MaxValue ? 1 : _nextStableId + 1;
            }
            int id = _nextStableId;
            _nextStableId = id == int.MaxValue ? 1 : id + 1;
            return id;
        }

        /// <summary>
        /// True if any active roster unit lacks a baseline or has moved on x or z. The final count
        /// comparison catches units that have left.
        /// </summary>
        private static bool PreviewPositionsChanged()
        {
            int activeCount = 0;
            foreach (var unit in Roster)
            {
                if (unit == null || !unit.gameObject.activeInHierarchy) continue;
                activeCount++;
                Vector3 recorded;
                if (!PreviewPositions.TryGetValue(unit, out recorded)) return true;

                var position = unit.transform.position;
                if (recorded.x != position.x || recorded.z != position.z) return true;
            }
            return activeCount != PreviewPositions.Count;
        }

        /// <summary>
        /// Same check for order ids: a missing or differing recorded id, or a change in the active
        /// count, means the deployment changed.
        /// </summary>
        private static bool PreviewCommandIdsChanged()
        {
            foreach (var unit in Roster)
            {
                if (unit == null || !unit.gameObject.activeInHierarchy) continue;
                int recorded;
                if (!PreviewCommandIds.TryGetValue(unit, out recorded)
                    || recorded != BattleOrders.FormationId(unit))
                {
                    return true;
                }
            }
            return Roster.Count(unit => unit != null && unit.gameObject.activeInHierarchy)
                != PreviewCommandIds.Count;
        }

    }
}
