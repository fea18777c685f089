/*
 * Temporarily turns off physics collisions between pairs of friendly colliders on sarissa-carrying
 * units, and turns them back on once nothing calls for it. Each Update for a formation rebuilds
 * per-unit collider snapshots from registered rigs, tags units with Assembly, Return or Formation
 * reasons, runs a box overlap query around each tagged unit, and records qualifying collider pairs
 * in that formation's Seen map. CommitFormationReasons then folds Seen into Active and into the
 * shared IgnoredPairs table, where each pair keeps one reason per formation id. Pairs left with no
 * formation reason wait in PendingRestore until ProcessPendingRestores lets them collide again.
 * All of this state is static and shared by every formation.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    internal static class SarissaShaftContactRelief
    {
        /// <summary>
        /// Order-independent key for two colliders. The constructor sorts by instance ID, so (a, b)
        /// and (b, a) compare equal, and equality and hashing use only the IDs. For IDs 10 and 3
        /// the stored order is 3, 10 and the hash is 3*397 ^ 10 = 1197.
        /// </summary>
        private struct ColliderPair : IEquatable<ColliderPair>
        {
            internal readonly Collider First;
            internal readonly Collider Second;
            private readonly int _firstId;
            private readonly int _secondId;

            internal ColliderPair(Collider first, Collider second, int firstId, int secondId)
            {
                if (firstId <= secondId)
                {
                    First = first;
                    Second = second;
                    _firstId = firstId;
                    _secondId = secondId;
                }
                else
                {
                    First = second;
                    Second = first;
                    _firstId = secondId;
                    _secondId = firstId;
                }
            }

            public bool Equals(ColliderPair other)
            {
                return _firstId == other._firstId && _secondId == other._secondId;
            }

            public override bool Equals(object obj)
            {
                return obj is ColliderPair && Equals((ColliderPair)obj);
            }

            public override int GetHashCode()
            {
                return (_firstId * 397) ^ _secondId;
            }
        }

        /// <summary>
        /// Copy of one collider's state taken by CacheCollider. Bounds is the world bounds read at
        /// that moment, so every overlap and separation test in the same Update uses positions from
        /// the start of that Update.
        /// </summary>
        private struct ColliderSnapshot
        {
            internal Collider Collider;
            internal UnitContactCache Owner;
            internal Bounds Bounds;
            internal bool IsArmOrWeapon;
            internal bool IsShaft;
            internal int Layer;
            internal int InstanceId;

            internal ColliderSnapshot(Collider collider, UnitContactCache owner, Bounds bounds, bool isArmOrWeapon,
                bool isShaft, int layer, int instanceId)
            {
                Collider = collider;
                Owner = owner;
                Bounds = bounds;
                IsArmOrWeapon = isArmOrWeapon;
                IsShaft = isShaft;
                Layer = layer;
                InstanceId = instanceId;
            }
        }

        /// <summary>
        /// Per-unit collider snapshots, rebuilt by CacheMembers on each Update. The same instance
        /// is reused across updates and is evicted once LastSeenAt is more than 2 seconds old.
        /// Bounds encloses all cached colliders and is valid only when HasBounds is true.
        /// ShaftColliders and ArmWeaponColliders are subsets of Colliders, and UniqueColliders
        /// stops a collider that appears in several rig arrays from being cached twice.
        /// </summary>
        private sealed class UnitContactCache
        {
            internal Unit Unit;
            internal Team Team;
            internal SarissaContactReliefReason Reason;
            internal Bounds Bounds;
            internal bool HasBounds;
            internal float LastSeenAt;
            internal readonly List<ColliderSnapshot> Colliders = new List<ColliderSnapshot>(24);
            internal readonly List<ColliderSnapshot> ShaftColliders = new List<ColliderSnapshot>(2);
            internal readonly List<ColliderSnapshot> ArmWeaponColliders = new List<ColliderSnapshot>(8);
            internal readonly HashSet<Collider> UniqueColliders = new HashSet<Collider>();
        }

        /// <summary>
        /// Shared record for one collider pair whose collisions this class has switched off.
        /// WasIgnored stores whether the engine already ignored the pair beforehand, so a restore
        /// never re-enables a collision that was already off. FormationReasons holds one reason per
        /// formation id, so the pair stays ignored while any formation still wants it.
        /// NoReasonSince is -1 while some reason exists; otherwise it holds the time the last
        /// reason went away.
        /// </summary>
        private sealed class IgnoredPair
        {
            internal Collider First;
            internal Collider Second;
            internal bool WasIgnored;
            internal bool ObservedColliderState;
            internal readonly Dictionary<int, SarissaContactReliefReason> FormationReasons =
                new Dictionary<int, SarissaContactReliefReason>();
            internal float NoReasonSince = -1f;
        }

        /// <summary>
        /// Per-formation bookkeeping. Active holds the pairs committed on the previous Update, and
        /// Seen collects the pairs found during the current one. Remove is scratch for deleting
        /// from Active outside its enumeration. OverlapBuffer is the query buffer and may be
        /// replaced by a larger array.
        /// </summary>
        private sealed class FormationPairs
        {
            internal Collider[] OverlapBuffer;
            internal float LastUpdateAt;
            internal readonly Dictionary<ColliderPair, SarissaContactReliefReason> Active =
                new Dictionary<ColliderPair, SarissaContactReliefReason>();
            internal readonly Dictionary<ColliderPair, SarissaContactReliefReason> Seen =
                new Dictionary<ColliderPair, SarissaContactReliefReason>();
            internal readonly List<ColliderPair> Remove = new List<ColliderPair>();
        }

        /// <summary>
        /// Maps each unit to the rig registered through RegisterRig. Update only considers units
        /// found here.
        /// </summary>
        private static class MemberRigCache
        {
            private static readonly Dictionary<Unit, SarissaRig> Rigs = new Dictionary<Unit, SarissaRig>();

            internal static void Register(Unit unit, SarissaRig rig)
            {
                if (unit != null && rig != null)
                    Rigs[unit] = rig;
            }

            /// <summary>
            /// Removes the entry only if it still points to this rig. An unregister from an older
            /// rig therefore cannot drop a newer rig registered for the same unit.
            /// </summary>
            internal static void Unregister(Unit unit, SarissaRig rig)
            {
                SarissaRig current;
                if (unit != null && Rigs.TryGetValue(unit, out current) && ReferenceEquals(current, rig))
                    Rigs.Remove(unit);
            }

            internal static bool TryGet(Unit unit, out SarissaRig rig)
            {
                return Rigs.TryGetValue(unit, out rig);
            }
        }

        /// <summary>
        /// Limit on how far the overlap buffer may grow. A query with more hits than this keeps
        /// only the first 4096.
        /// </summary>
        private const int MaximumOverlapBufferSize = 4096;
        /// <summary>
        /// Separation threshold, in world units between shaft bounds, handed to the rules helper
        /// when deciding formation shaft contacts.
        /// </summary>
        private const float FormationShaftProximity = 0.30f;
        /// <summary>
        /// Grace period in seconds handed to the rules helper when deciding whether a pair with no
        /// reason is released yet.
        /// </summary>
        private const float ReleaseOverlapGraceSeconds = 0.55f;

        /// <summary>
        /// Per-formation pair state, keyed by formation id. An entry is created on the first Update
        /// that finds a unit with a reason.
        /// </summary>
        private static readonly Dictionary<int, FormationPairs> ByFormation = new Dictionary<int, FormationPairs>();
        /// <summary>
        /// Every pair currently ignored by this class, across all formations. An entry exists only
        /// after IgnoreCollision was called for its pair.
        /// </summary>
        private static readonly Dictionary<ColliderPair, IgnoredPair> IgnoredPairs = new Dictionary<ColliderPair, IgnoredPair>();
        /// <summary>
        /// Pairs whose FormationReasons is empty and that await release in ProcessPendingRestores.
        /// </summary>
        private static readonly HashSet<ColliderPair> PendingRestore = new HashSet<ColliderPair>();
        private static readonly List<ColliderPair> RestoreScratch = new List<ColliderPair>();
        /// <summary>
        /// This set and the collections below it, up to LayerPairIgnoredCache, are per-update
        /// scratch cleared at the start of each Update. FormationUnits holds the live rigged units
        /// cached in the current call. The shaft and arm sets fill up across those units as they
        /// are cached.
        /// </summary>
        private static readonly HashSet<Unit> FormationUnits = new HashSet<Unit>();
        private static readonly HashSet<Collider> ShaftColliders = new HashSet<Collider>();
        private static readonly HashSet<Collider> ArmHandColliders = new HashSet<Collider>();
        private static readonly Dictionary<Unit, SarissaContactReliefReason> ReasonsByUnit
            = new Dictionary<Unit, SarissaContactReliefReason>();
        /// <summary>
        /// Lookup from any collider hit by the overlap query to its snapshot and owning unit. A hit
        /// missing from here is not a cached formation collider and is skipped.
        /// </summary>
        private static readonly Dictionary<Collider, ColliderSnapshot> ColliderByInstance = new Dictionary<Collider, ColliderSnapshot>();
        private static readonly Dictionary<Unit, UnitContactCache> UnitCaches = new Dictionary<Unit, UnitContactCache>();
        private static readonly List<Unit> CacheRemovalScratch = new List<Unit>();
        private static readonly HashSet<ColliderPair> CandidatePairsSeen = new HashSet<ColliderPair>();
        /// <summary>
        /// Holds GetIgnoreLayerCollision results for the current Update, keyed by the sorted layer
        /// pair.
        /// </summary>
        private static readonly Dictionary<int, bool> LayerPairIgnoredCache = new Dictionary<int, bool>();
        private static SarissaShaftContactRelief.ScanCounters _lastScanCounters;
        /// <summary>
        /// Union of the layers of every collider cached this Update. It is used as the overlap
        /// query mask, so hits are limited to layers that can hold a cached collider.
        /// </summary>
        private static int _formationColliderLayerMask;

        /// <summary>
        /// Counters from the most recent Update. They are reset to zero at its start, and ClearAll
        /// leaves them as they were.
        /// </summary>
        internal static SarissaShaftContactRelief.ScanCounters LastScanCounters
        {
            get { return _lastScanCounters; }
        }

        internal static bool TryGetRig(Unit unit, out SarissaRig rig)
        {
            return MemberRigCache.TryGet(unit, out rig);
        }

        /// <summary>
        /// Linear scan of the rig's shaft array, comparing by reference.
        /// </summary>
        internal static bool IsShaftCollider(SarissaRig rig, Collider collider)
        {
            if (rig == null || collider == null)
                return false;
            foreach (Collider shaft in rig.ShaftColliders)
            {
                if (shaft == collider)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Per-frame entry point for one formation. Units in the returning, assembling and
        /// protected lists only get a reason if they were also cached from formationUnits or
        /// protectedUnits. For example, a unit that appears only in returningUnits is skipped by
        /// AddReasonUnits.
        /// </summary>
        internal static void Update(
            int formationId,
            IList<Unit> formationUnits,
            IList<Unit> returningUnits,
            IList<Unit> assemblingUnits,
            IList<Unit> protectedUnits,
            Collider[] overlapBuffer,
            float now)
        {
            // A negative id or a missing buffer releases everything this formation holds instead
            // of scanning.
            if (formationId < 0 || overlapBuffer == null || overlapBuffer.Length == 0)
            {
                ClearForFormation(formationId, now);
                return;
            }

            FormationUnits.Clear();
            ShaftColliders.Clear();
            ArmHandColliders.Clear();
            ReasonsByUnit.Clear();
            ColliderByInstance.Clear();
            CandidatePairsSeen.Clear();
            LayerPairIgnoredCache.Clear();
            _formationColliderLayerMask = 0;
            _lastScanCounters = default(SarissaShaftContactRelief.ScanCounters);
            // Members and protected units are cached first, so AddReasonUnits and the overlap
            // lookup only see units with a live, valid rig. A unit in both lists is cached once,
            // because FormationUnits.Add fails the second time.
            CacheMembers(formationUnits, now);
            CacheMembers(protectedUnits, now);
            CacheRemovalScratch.Clear();
            // Evicts the caches of units not refreshed for over 2 seconds. Keys go through a
            // scratch list because a dictionary cannot change while it is enumerated.
            foreach (KeyValuePair<Unit, UnitContactCache> pair in UnitCaches)
            {
                if (now - pair.Value.LastSeenAt > 2.0f)
                    CacheRemovalScratch.Add(pair.Key);
            }
            for (int i = 0; i < CacheRemovalScratch.Count; i++)
                UnitCaches.Remove(CacheRemovalScratch[i]);
            CacheRemovalScratch.Clear();
            // Reasons accumulate on the unit's cache, which CacheMembers reset to None. A unit in
            // several lists therefore carries each of its reasons, combined through AddReason.
            AddReasonUnits(assemblingUnits, SarissaContactReliefReason.Assembly);
            AddReasonUnits(returningUnits, SarissaContactReliefReason.Return);
            AddReasonUnits(protectedUnits, SarissaContactReliefReason.Formation);

            FormationPairs state = null;
            // The formation state is created lazily for the first unit with a reason. Seen is
            // cleared once, before any overlaps are collected into it.
            if (ReasonsByUnit.Count > 0)
            {
                foreach (KeyValuePair<Unit, SarissaContactReliefReason> sourcePair in ReasonsByUnit)
            {
                Unit owner = sourcePair.Key;
                if (state == null)
                {
                    // An existing state keeps its stored buffer, which may already have been
                    // enlarged. The caller's buffer is used only when none is stored.
                    if (!ByFormation.TryGetValue(formationId, out state))
                    {
                        state = new FormationPairs { OverlapBuffer = overlapBuffer };
                        ByFormation.Add(formationId, state);
                    }
                    else if (state.OverlapBuffer == null)
                    {
                        state.OverlapBuffer = overlapBuffer;
                    }
                    state.Seen.Clear();
                }
                UnitContactCache ownerCache;
                if (UnitCaches.TryGetValue(owner, out ownerCache))
                    CollectFriendlyOverlaps(ownerCache, sourcePair.Value, state);
            }
            }
            // state stays null only when no unit has a reason. In that case every pair this
            // formation held loses its reason.
            if (state == null)
            {
                ClearForFormation(formationId, now);
                ProcessPendingRestores(now);
                return;
            }
            // Seen is committed before restores run, so pairs found in this Update are not
            // released.
            CommitFormationReasons(formationId, state, now);
            ProcessPendingRestores(now);
        }

        /// <summary>
        /// Refreshes the cache for each live unit that has a valid registered rig and rebuilds its
        /// snapshots. Shaft and arm colliders are added to the shared sets before the unit's
        /// colliders are cached. The arm-or-weapon flag therefore reflects the sets as filled by
        /// this unit and the units before it.
        /// </summary>
        private static void CacheMembers(IList<Unit> units, float now)
        {
            if (units == null)
                return;
            for (int index = 0; index < units.Count; index++)
            {
                Unit unit = units[index];
                if (!IsLiveFormationMember(unit))
                    continue;
                SarissaRig rig;
                if (!MemberRigCache.TryGet(unit, out rig) || rig == null || !rig.IsValid || !FormationUnits.Add(unit))
                    continue;

                UnitContactCache cache;
                if (!UnitCaches.TryGetValue(unit, out cache))
                {
                    cache = new UnitContactCache();
                    UnitCaches.Add(unit, cache);
                }
                cache.Unit = unit;
                cache.Team = unit.Team;
                cache.Reason = SarissaContactReliefReason.None;
                cache.LastSeenAt = now;
                cache.Colliders.Clear();
                cache.ShaftColliders.Clear();
                cache.ArmWeaponColliders.Clear();
                cache.UniqueColliders.Clear();
                cache.HasBounds = false;

                Collider[] shafts = rig.ShaftColliders;
                for (int i = 0; i < shafts.Length; i++)
                {
                    if (shafts[i] != null)
                        ShaftColliders.Add(shafts[i]);
                }
                Collider[] armColliders = rig.ArmHandColliders;
                for (int i = 0; i < armColliders.Length; i++)
                {
                    if (armColliders[i] != null)
                        ArmHandColliders.Add(armColliders[i]);
                }

                Collider[] colliders = rig.UnitColliders;
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] != null)
                        CacheCollider(cache, colliders[i], ArmHandColliders.Contains(colliders[i]) ||
                            ShaftColliders.Contains(colliders[i]));
                }
                // Shafts are cached again with the arm-or-weapon flag forced on, so shafts missing
                // from UnitColliders are still cached. Shafts that were already cached are skipped
                // by UniqueColliders.
                for (int i = 0; i < shafts.Length; i++)
                {
                    if (shafts[i] != null)
                        CacheCollider(cache, shafts[i], true);
                }
                _lastScanCounters.EligibleMembers++;
            }
        }

        private static void AddReasonUnits(IList<Unit> units, SarissaContactReliefReason reason)
        {
            if (units == null || reason == SarissaContactReliefReason.None)
                return;
            for (int index = 0; index < units.Count; index++)
            {
                Unit unit = units[index];
                // Units not cached in this Update are skipped, so a reason only applies to units
                // that passed CacheMembers.
                if (unit == null || !FormationUnits.Contains(unit))
                    continue;
                UnitContactCache cache;
                if (!UnitCaches.TryGetValue(unit, out cache))
                    continue;
                SarissaContactReliefReason reasons = cache.Reason;
                reasons = SarissaShaftContactRules.AddReason(reasons, reason);
                cache.Reason = reasons;
                ReasonsByUnit[unit] = reasons;
            }
        }

        /// <summary>
        /// A unit counts only while its object is active in the hierarchy, neither death flag is
        /// set, it has data, and SarissaRig.IsSarissa accepts it.
        /// </summary>
        private static bool IsLiveFormationMember(Unit unit)
        {
            return unit != null && unit.gameObject.activeInHierarchy && !unit.dead && unit.data != null &&
                !unit.data.Dead && SarissaRig.IsSarissa(unit);
        }

        /// <summary>
        /// Finds friendly cached colliders near one unit that has a reason and passes qualifying
        /// pairs to TrackPair. Each pair is usually visited from both units. CandidatePairsSeen in
        /// TrackPair keeps only the first visit, so the recorded reasons are those computed from
        /// that side.
        /// </summary>
        private static void CollectFriendlyOverlaps(
            UnitContactCache owner,
            SarissaContactReliefReason ownerReason,
            FormationPairs state)
        {
            if (owner == null || !owner.HasBounds)
                return;
            Collider[] overlapBuffer = state.OverlapBuffer;
            Bounds bounds = owner.Bounds;
            // Expand adds 0.6 to the size, so the query box reaches 0.3 further out on every side.
            bounds.Expand(0.60f);
            int count = Physics.OverlapBoxNonAlloc(
                bounds.center,
                bounds.extents,
                overlapBuffer,
                Quaternion.identity,
                _formationColliderLayerMask,
                QueryTriggerInteraction.Ignore);
            _lastScanCounters.BroadphaseQueries++;
            // A full buffer may mean hits were cut off, so the query is rerun with a larger array
            // until the hits fit or the limit is reached. The old array is cleared first, and the
            // new one is stored in state for later units.
            while (count >= overlapBuffer.Length && overlapBuffer.Length < MaximumOverlapBufferSize)
            {
                Array.Clear(overlapBuffer, 0, overlapBuffer.Length);
                overlapBuffer = new Collider[
                    SarissaShaftContactRules.NextOverlapBufferSize(
                        overlapBuffer.Length,
                        MaximumOverlapBufferSize)];
                state.OverlapBuffer = overlapBuffer;
                count = Physics.OverlapBoxNonAlloc(
                    bounds.center,
                    bounds.extents,
                    overlapBuffer,
                    Quaternion.identity,
                    _formationColliderLayerMask,
                    QueryTriggerInteraction.Ignore);
                _lastScanCounters.BroadphaseQueries++;
            }
            _lastScanCounters.OverlapHits += count;
            for (int index = 0; index < count; index++)
            {
                Collider otherCollider = overlapBuffer[index];
                // Each slot is cleared as it is read, so the buffer holds no collider references
                // after the loop.
                overlapBuffer[index] = null;
                if (otherCollider == null)
                    continue;
                ColliderSnapshot otherSnapshot;
                if (!ColliderByInstance.TryGetValue(otherCollider, out otherSnapshot))
                    continue;
                UnitContactCache other = otherSnapshot.Owner;
                // Only colliders that belong to another unit on the same team, and that were
                // cached this Update, are paired.
                if (other == null || ReferenceEquals(other, owner) || other.Team != owner.Team)
                    continue;
                bool otherInFormation = FormationUnits.Contains(other.Unit);
                if (!otherInFormation)
                    continue;
                SarissaContactReliefReason reasons = SarissaShaftContactRules.AddReason(ownerReason, other.Reason);
                if (reasons == SarissaContactReliefReason.None)
                    continue;
                bool formation = (reasons & SarissaContactReliefReason.Formation) != 0;
                // Assembly and Return are the temporary reasons. Formation is tested separately
                // below.
                SarissaContactReliefReason temporaryReasons = reasons & (
                    SarissaContactReliefReason.Assembly | SarissaContactReliefReason.Return);

                // With only the Formation reason, only the owner's shafts are tested. With a
                // temporary reason, every owner collider is tested when the other collider is an
                // arm or weapon, and otherwise only the owner's arm and weapon colliders are
                // tested. This guarantees that at least one side of each temporary pair is an arm
                // or weapon.
                List<ColliderSnapshot> ownerColliders = temporaryReasons == SarissaContactReliefReason.None
                    ? owner.ShaftColliders
                    : (otherSnapshot.IsArmOrWeapon ? owner.Colliders : owner.ArmWeaponColliders);
                for (int ownerIndex = 0; ownerIndex < ownerColliders.Count; ownerIndex++)
                {
                    ColliderSnapshot ownerSnapshot = ownerColliders[ownerIndex];
                    SarissaContactReliefReason pairReasons = SarissaContactReliefReason.None;
                    // Formation relief applies only to owner shafts. The rules helper decides it
                    // from the gap between the two bounds and FormationShaftProximity.
                    if (formation && ownerSnapshot.IsShaft)
                    {
                        float separation = BoundsSeparation(ownerSnapshot.Bounds, otherSnapshot.Bounds);
                        if (SarissaShaftContactRules.ShouldIgnoreFormationShaftContact(
                            true, true, otherInFormation, separation, FormationShaftProximity))
                        {
                            pairReasons = SarissaContactReliefReason.Formation;
                        }
                    }
                    if (temporaryReasons != SarissaContactReliefReason.None)
                    {
                        // Temporary relief needs actual contact: the two bounds must intersect and
                        // one side must be an arm or weapon.
                        if ((ownerSnapshot.IsArmOrWeapon || otherSnapshot.IsArmOrWeapon) &&
                            ownerSnapshot.Bounds.Intersects(otherSnapshot.Bounds))
                        {
                            pairReasons |= temporaryReasons;
                        }
                    }
                    if (pairReasons != SarissaContactReliefReason.None)
                        TrackPair(state, ownerSnapshot, otherSnapshot, pairReasons);
                }
            }
        }

        /// <summary>
        /// Computes the gap between two axis-aligned boxes. On each axis it takes the centre
        /// distance minus both extents, floored at zero, then returns the length of that vector.
        /// Example: centres 2 apart on x, with x extents of 0.5 each and overlap on y and z, give
        /// dx = 1 and dy = dz = 0, so the result is 1.0. Overlapping boxes give 0.
        /// </summary>
        private static float BoundsSeparation(Bounds first, Bounds second)
        {
            float dx = Mathf.Max(0.0f, Mathf.Abs(first.center.x - second.center.x) - first.extents.x - second.extents.x);
            float dy = Mathf.Max(0.0f, Mathf.Abs(first.center.y - second.center.y) - first.extents.y - second.extents.y);
            float dz = Mathf.Max(0.0f, Mathf.Abs(first.center.z - second.center.z) - first.extents.z - second.extents.z);
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Switches a pair off the first time it is seen and records its reasons in Seen. A pair
        /// already seen in this Update is counted and dropped. A new pair is ignored only if
        /// CanTemporarilyIgnorePair allows it, given the layer matrix and the pair's current state.
        /// That prior state is stored in WasIgnored before IgnoreCollision is called.
        /// </summary>
        private static void TrackPair(
            FormationPairs state,
            ColliderSnapshot first,
            ColliderSnapshot second,
            SarissaContactReliefReason reasons)
        {
            if (reasons == SarissaContactReliefReason.None || first.InstanceId == second.InstanceId)
                return;
            ColliderPair key = new ColliderPair(first.Collider, second.Collider, first.InstanceId, second.InstanceId);
            if (!CandidatePairsSeen.Add(key))
            {
                _lastScanCounters.DuplicatePairsSkipped++;
                return;
            }
            _lastScanCounters.CandidatePairs++;
            IgnoredPair pair;
            bool createdThisFrame = false;
            if (!IgnoredPairs.TryGetValue(key, out pair))
            {
                bool layerPairIgnored = IsLayerPairIgnored(first.Layer, second.Layer);
                _lastScanCounters.ColliderIgnoreQueries++;
                bool wasIgnored = Physics.GetIgnoreCollision(first.Collider, second.Collider);
                if (!SarissaShaftContactRules.CanTemporarilyIgnorePair(layerPairIgnored, wasIgnored))
                    return;
                pair = new IgnoredPair { First = first.Collider, Second = second.Collider, WasIgnored = wasIgnored };
                Physics.IgnoreCollision(first.Collider, second.Collider, true);
                RememberColliderState(pair);
                IgnoredPairs.Add(key, pair);
                createdThisFrame = true;
            }

            SarissaContactReliefReason current;
            state.Seen.TryGetValue(key, out current);
            state.Seen[key] = SarissaShaftContactRules.AddReason(current, reasons);
            // Pairs carried over from earlier updates are checked again, and the ignore is
            // re-applied if the engine no longer holds it.
            if (!createdThisFrame)
                EnsureIgnored(pair, first.Layer, second.Layer);
        }

        /// <summary>
        /// Layers run from 0 to 31, so the sorted pair packs into low &lt;&lt; 5 | high. Layers 9
        /// and 3 give 3 &lt;&lt; 5 | 9 = 105.
        /// </summary>
        private static bool IsLayerPairIgnored(int firstLayer, int secondLayer)
        {
            int low = Math.Min(firstLayer, secondLayer);
            int high = Math.Max(firstLayer, secondLayer);
            int key = (low << 5) | high;
            bool ignored;
            if (LayerPairIgnoredCache.TryGetValue(key, out ignored))
                return ignored;
            ignored = Physics.GetIgnoreLayerCollision(firstLayer, secondLayer);
            LayerPairIgnoredCache[key] = ignored;
            _lastScanCounters.LayerIgnoreQueries++;
            return ignored;
        }

        /// <summary>
        /// Reconciles Active with Seen. Pairs in Active that were not seen lose this formation's
        /// reason and leave Active. Every seen pair enters Active and has its reasons written into
        /// the shared IgnoredPair. Removal goes through state.Remove because Active's keys are
        /// being enumerated.
        /// </summary>
        private static void CommitFormationReasons(int formationId, FormationPairs state, float now)
        {
            state.Remove.Clear();
            foreach (ColliderPair key in state.Active.Keys)
            {
                SarissaContactReliefReason reasons;
                if (state.Seen.TryGetValue(key, out reasons))
                {
                    SetFormationReason(formationId, key, reasons, now);
                }
                else
                {
                    state.Remove.Add(key);
                    SetFormationReason(formationId, key, SarissaContactReliefReason.None, now);
                }
            }
            for (int index = 0; index < state.Remove.Count; index++)
                state.Active.Remove(state.Remove[index]);

            foreach (KeyValuePair<ColliderPair, SarissaContactReliefReason> seen in state.Seen)
            {
                state.Active[seen.Key] = seen.Value;
                SetFormationReason(formationId, seen.Key, seen.Value, now);
            }
            state.Seen.Clear();
            state.LastUpdateAt = now;
        }

        /// <summary>
        /// Writes or clears one formation's reason on a shared pair, then queues or dequeues the
        /// restore depending on whether any formation still has a reason. NoReasonSince is set only
        /// on the first change to empty, so repeated calls do not restart the grace timer. A reason
        /// that comes back resets it to -1 and dequeues the pair.
        /// </summary>
        private static void SetFormationReason(int formationId, ColliderPair key, SarissaContactReliefReason reason, float now)
        {
            IgnoredPair pair;
            if (!IgnoredPairs.TryGetValue(key, out pair))
                return;
            if (reason == SarissaContactReliefReason.None)
            {
                pair.FormationReasons.Remove(formationId);
                pair.ObservedColliderState = false;
            }
            else
            {
                pair.FormationReasons[formationId] = reason;
            }
            if (pair.FormationReasons.Count > 0)
            {
                pair.NoReasonSince = -1.0f;
                PendingRestore.Remove(key);
            }
            else
            {
                if (pair.NoReasonSince < 0.0f)
                    pair.NoReasonSince = now;
                PendingRestore.Add(key);
            }
        }

        /// <summary>
        /// Re-applies the ignore only when both colliders are enabled and active. When the layer
        /// matrix already ignores the pair, no per-pair call is made.
        /// </summary>
        private static void EnsureIgnored(IgnoredPair pair, int firstLayer, int secondLayer)
        {
            if (pair == null || pair.First == null || pair.Second == null || !pair.First.enabled || !pair.Second.enabled ||
                !pair.First.gameObject.activeInHierarchy || !pair.Second.gameObject.activeInHierarchy)
            {
                return;
            }

            if (IsLayerPairIgnored(firstLayer, secondLayer))
                return;
            _lastScanCounters.ColliderIgnoreQueries++;
            if (!Physics.GetIgnoreCollision(pair.First, pair.Second))
                Physics.IgnoreCollision(pair.First, pair.Second, true);
            RememberColliderState(pair);
        }

        private static void RememberColliderState(IgnoredPair pair)
        {
            if (pair == null)
                return;
            pair.ObservedColliderState = true;
        }

        /// <summary>
        /// Walks the pending pairs and releases those the rules helper no longer retains. Keys are
        /// collected in RestoreScratch and removed after the loop, because the set cannot change
        /// while it is enumerated.
        /// </summary>
        private static void ProcessPendingRestores(float now)
        {
            if (PendingRestore.Count == 0)
                return;
            RestoreScratch.Clear();
            foreach (ColliderPair key in PendingRestore)
            {
                IgnoredPair pair;
                // Missing entries and destroyed colliders are dropped without touching the physics
                // state.
                if (!IgnoredPairs.TryGetValue(key, out pair) || pair == null || pair.First == null || pair.Second == null)
                {
                    IgnoredPairs.Remove(key);
                    RestoreScratch.Add(key);
                    continue;
                }
                // A pair that regained a reason is taken off the queue and kept ignored.
                if (pair.FormationReasons.Count > 0)
                {
                    EnsureIgnored(pair, pair.First.gameObject.layer, pair.Second.gameObject.layer);
                    RestoreScratch.Add(key);
                    continue;
                }
                bool overlapping = pair.First.enabled && pair.Second.enabled &&
                    pair.First.gameObject.activeInHierarchy && pair.Second.gameObject.activeInHierarchy &&
                    pair.First.bounds.Intersects(pair.Second.bounds);
                // With no start time, the full grace period is treated as elapsed. Example:
                // NoReasonSince 10.0 and now 10.3 give 0.3 seconds, which is passed with the
                // current overlap to ShouldRetainIgnoredPair against the 0.55 second grace.
                float elapsed = pair.NoReasonSince < 0.0f ? ReleaseOverlapGraceSeconds : now - pair.NoReasonSince;
                if (SarissaShaftContactRules.ShouldRetainIgnoredPair(
                    SarissaContactReliefReason.None,
                    overlapping,
                    elapsed,
                    ReleaseOverlapGraceSeconds))
                {
                    continue;
                }
                // Collisions are re-enabled only when the pair was not ignored before this class
                // touched it and is still ignored now. The record is dropped either way.
                if (pair.First.gameObject.activeInHierarchy && pair.Second.gameObject.activeInHierarchy &&
                    !pair.WasIgnored && Physics.GetIgnoreCollision(pair.First, pair.Second))
                {
                    Physics.IgnoreCollision(pair.First, pair.Second, false);
                }
                IgnoredPairs.Remove(key);
                RestoreScratch.Add(key);
            }
            for (int index = 0; index < RestoreScratch.Count; index++)
                PendingRestore.Remove(RestoreScratch[index]);
            RestoreScratch.Clear();
        }

        /// <summary>
        /// Removes this formation's reason from every pair in its Active set, which queues any pair
        /// no other formation holds, then runs restores. Pairs still claimed by another formation
        /// keep their ignore. The formation's state object stays in ByFormation for reuse.
        /// </summary>
        internal static void ClearForFormation(int formationId, float now)
        {
            FormationPairs state;
            if (!ByFormation.TryGetValue(formationId, out state))
            {
                ProcessPendingRestores(now);
                return;
            }
            state.Remove.Clear();
            foreach (ColliderPair key in state.Active.Keys)
            {
                SetFormationReason(formationId, key, SarissaContactReliefReason.None, now);
                state.Remove.Add(key);
            }
            for (int index = 0; index < state.Remove.Count; index++)
                state.Active.Remove(state.Remove[index]);
            state.Seen.Clear();
            state.LastUpdateAt = now;
            ProcessPendingRestores(now);
        }

        /// <summary>
        /// Immediately re-enables every pair this class switched off, with no grace period, and
        /// empties all shared state. The rig registry is not cleared, so registered rigs remain.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (IgnoredPair pair in IgnoredPairs.Values)
            {
                if (pair != null && pair.First != null && pair.Second != null &&
                    pair.First.gameObject.activeInHierarchy && pair.Second.gameObject.activeInHierarchy &&
                    !pair.WasIgnored && Physics.GetIgnoreCollision(pair.First, pair.Second))
                {
                    Physics.IgnoreCollision(pair.First, pair.Second, false);
                }
            }
            ByFormation.Clear();
            IgnoredPairs.Clear();
            PendingRestore.Clear();
            RestoreScratch.Clear();
            FormationUnits.Clear();
            ShaftColliders.Clear();
            ArmHandColliders.Clear();
            ReasonsByUnit.Clear();
            ColliderByInstance.Clear();
            UnitCaches.Clear();
            CacheRemovalScratch.Clear();
            CandidatePairsSeen.Clear();
            LayerPairIgnoredCache.Clear();
            _formationColliderLayerMask = 0;
        }

        /// <summary>
        /// Snapshots one usable collider, skipping disabled, trigger, inactive and already-cached
        /// colliders. The snapshot is indexed for overlap lookups, adds its layer to the query mask
        /// and grows the unit's bounds. The first collider sets the bounds directly, because
        /// encapsulating into a default Bounds would also pull in the world origin.
        /// </summary>
        private static void CacheCollider(UnitContactCache cache, Collider collider, bool armOrWeapon)
        {
            if (cache == null || collider == null || !collider.enabled || collider.isTrigger ||
                !collider.gameObject.activeInHierarchy || !cache.UniqueColliders.Add(collider))
            {
                return;
            }
            Bounds bounds = collider.bounds;
            ColliderSnapshot snapshot = new ColliderSnapshot(
                collider,
                cache,
                bounds,
                armOrWeapon,
                ShaftColliders.Contains(collider),
                collider.gameObject.layer,
                collider.GetInstanceID());
            cache.Colliders.Add(snapshot);
            if (snapshot.IsShaft)
                cache.ShaftColliders.Add(snapshot);
            if (snapshot.IsArmOrWeapon)
                cache.ArmWeaponColliders.Add(snapshot);
            ColliderByInstance[collider] = snapshot;
            _formationColliderLayerMask |= 1 << snapshot.Layer;
            if (!cache.HasBounds)
            {
                cache.Bounds = bounds;
                cache.HasBounds = true;
            }
            else
            {
                cache.Bounds.Encapsulate(bounds);
            }
            _lastScanCounters.CachedColliders++;
        }

        /// <summary>
        /// A rig must be registered here before Update will consider its unit.
        /// </summary>
        internal static void RegisterRig(Unit unit, SarissaRig rig)
        {
            MemberRigCache.Register(unit, rig);
        }

        internal static void UnregisterRig(Unit unit, SarissaRig rig)
        {
            MemberRigCache.Unregister(unit, rig);
        }

        /// <summary>
        /// Diagnostic counts for one Update: members cached, colliders snapshotted, overlap queries
        /// and hits, candidate and duplicate pairs, and engine ignore queries.
        /// </summary>
        internal struct ScanCounters
        {
            internal int EligibleMembers;
            internal int CachedColliders;
            internal int BroadphaseQueries;
            internal int OverlapHits;
            internal int CandidatePairs;
            internal int DuplicatePairsSkipped;
            internal int LayerIgnoreQueries;
            internal int ColliderIgnoreQueries;
        }
    }
}
