/*
 * Temporarily turns off physics collisions between overlapping body colliders when a formation
 * member heading to its slot has stalled behind a same-team ally or, optionally, a corpse, and
 * turns them back on later. Each Update call handles one group: it buckets members into a coarse
 * grid, tracks each member's slot distance to detect stalls, and tries a small, rotating budget of
 * mover/blocker pairs taken from explicit yields and nearby cells. ConsiderPair and
 * ConsiderCorpsePair create or refresh one lease per touching collider pair. All state lives in
 * static collections shared across groups, with no locking. Sweep runs at most once per 0.10 s; it
 * releases leases whose bodies separated, whose units became invalid or whose corpse leases timed
 * out, and it evicts stale caches.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    /// <summary>
    /// Temporary, global, body-collider-scoped passage relief for friendly formation carriers.
    /// </summary>
    internal static class FriendlyBodyPassageRelief
    {
        /// <summary>
        /// Order-independent key for two colliders. Equality and hashing use only the stored
        /// instance ids, so (A, B) and (B, A) find the same lease.
        /// </summary>
        private readonly struct ColliderPair : IEquatable<ColliderPair>
        {
            internal readonly Collider First;
            internal readonly Collider Second;
            private readonly int _firstId;
            private readonly int _secondId;

            /// <summary>
            /// Sorts by the ids read as unsigned. Ids 5 and -3 store 5 first, because (uint)-3 is
            /// 4294967293; passing the colliders in either order gives the same fields.
            /// </summary>
            internal ColliderPair(Collider first, Collider second, int firstId, int secondId)
            {
                if ((uint)firstId <= (uint)secondId)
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

            public bool Equals(ColliderPair other) => _firstId == other._firstId && _secondId == other._secondId;
            public override bool Equals(object obj) => obj is ColliderPair && Equals((ColliderPair)obj);
            /// <summary>
            /// Mixes both sorted ids so pairs that share one collider still spread across buckets.
            /// </summary>
            public override int GetHashCode() => _firstId * 397 ^ _secondId;
        }

        /// <summary>
        /// Body colliders collected for one unit. RefreshedAt controls the CacheSeconds reuse
        /// window, and LastSeenAt lets Sweep evict entries unused for 2 s.
        /// </summary>
        private sealed class UnitBodyCache
        {
            internal Collider[] Colliders = new Collider[0];
            internal float RefreshedAt;
            internal float LastSeenAt;
        }

        /// <summary>
        /// Per-member progress toward the slot. LastError is the flat distance to Home at the
        /// previous sample, and LastProgressAt is when progress was last seen.
        /// </summary>
        private sealed class MotionState
        {
            internal float LastError;
            internal float LastProgressAt;
            internal float LastSeenAt;
            /// <summary>
            /// A value of -1 means not stalled. Otherwise it holds the time the stall was first
            /// detected.
            /// </summary>
            internal float StallSince = -1f;
        }

        /// <summary>
        /// One disabled collision between two colliders, owned by the group that created it.
        /// StartError and LastError give the slot-distance change that is logged on release.
        /// </summary>
        private sealed class Lease
        {
            internal Collider First;
            internal Collider Second;
            internal Unit Mover;
            internal Unit Blocker;
            internal int GroupId;
            internal float LastSeenAt;
            internal float StartError;
            internal float LastError;
            /// <summary>
            /// Set when ReleaseLease defers a restore. ConsiderPair clears it when it refreshes the
            /// lease.
            /// </summary>
            internal bool ReleasePending;
            /// <summary>
            /// True for leases against a dead unit. These leases use separate validity checks, and
            /// they time out after CorpseLeaseTimeout without a refresh.
            /// </summary>
            internal bool CorpseBlocker;
        }

        /// <summary>
        /// Caller-supplied snapshot of one formation member. Key identifies the member within its
        /// group and is the key space used by activeYields and the motion state. Home is the
        /// member's slot position.
        /// </summary>
        internal struct MemberSample
        {
            internal int Key;
            internal int GroupId;
            internal Unit Unit;
            internal Vector3 Position;
            internal Vector3 Home;
            internal bool EligibleSlotMover;
            internal bool Engaged;
        }

        /// <summary>
        /// Hard cap on simultaneous leases across all groups. Once it is reached, new collider
        /// pairs are skipped and existing leases can still be refreshed.
        /// </summary>
        private const int MaxLeases = 256;
        /// <summary>
        /// Caps the colliders gathered per unit, which bounds the mover-by-blocker pair loops at 32
        /// x 32.
        /// </summary>
        private const int MaxBodyCollidersPerUnit = 32;
        /// <summary>
        /// CandidateDistance (1.35) is smaller than CellSize (1.5), so any blocker close enough to
        /// matter lies within one cell of the mover on each axis, and the 3x3 neighbourhood scan
        /// cannot miss it.
        /// </summary>
        private const float CellSize = 1.5f;
        private const float CandidateDistance = 1.35f;
        private const float CacheSeconds = 0.30f;
        /// <summary>
        /// Slot errors at or below this count as arrived. Such members are never treated as
        /// stalled.
        /// </summary>
        private const float MinSlotError = 0.30f;
        /// <summary>
        /// A member must go this long without progress before StallSince is set. MinStallSeconds is
        /// then passed on to the stall rule.
        /// </summary>
        private const float StallDelaySeconds = 0.32f;
        private const float MinStallSeconds = 0.18f;
        /// <summary>
        /// The slot error must shrink by at least this much between two consecutive samples to
        /// count as progress.
        /// </summary>
        private const float ProgressEpsilon = 0.035f;
        /// <summary>
        /// Length and width of the corridor toward Home that the path-blocking rule tests against.
        /// </summary>
        private const float PathLookahead = 1.8f;
        private const float PathWidth = 0.62f;
        /// <summary>
        /// Corpse leases not refreshed within this time are released by Sweep, even while still
        /// touching.
        /// </summary>
        private const float CorpseLeaseTimeout = 0.65f;
        /// <summary>
        /// Sizes the overlap buffer, and also caps the blocker samples visited per Update in the
        /// member scan.
        /// </summary>
        private const int MaxCorpseCandidateColliders = 64;

        /// <summary>
        /// Lease per collider pair. The key also stops two groups from owning the same pair.
        /// </summary>
        private static readonly Dictionary<ColliderPair, Lease> Leases = new Dictionary<ColliderPair, Lease>();
        private static readonly Dictionary<Unit, UnitBodyCache> BodyCache = new Dictionary<Unit, UnitBodyCache>();
        /// <summary>
        /// Key is MemberStateKey(groupId, member Key), so two groups can reuse the same member
        /// keys.
        /// </summary>
        private static readonly Dictionary<long, MotionState> MotionByMember = new Dictionary<long, MotionState>();
        /// <summary>
        /// The next three collections are rebuilt on every Update call and describe only the group
        /// being processed.
        /// </summary>
        private static readonly Dictionary<int, MemberSample> MembersByKey = new Dictionary<int, MemberSample>();
        private static readonly Dictionary<long, List<MemberSample>> SpatialCells = new Dictionary<long, List<MemberSample>>();
        /// <summary>
        /// Unit pairs already handled during this Update, so a pair reached by both the yield path
        /// and the grid scan is only evaluated once.
        /// </summary>
        private static readonly HashSet<long> ConsideredUnitPairs = new HashSet<long>();
        private static readonly HashSet<ColliderPair> SeenColliderPairs = new HashSet<ColliderPair>();
        /// <summary>
        /// Rotating start positions kept per group, so that over several calls the capped budgets
        /// reach every member, yield entry and cell occupant.
        /// </summary>
        private static readonly Dictionary<int, int> ScanCursorByGroup = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> YieldCursorByGroup = new Dictionary<int, int>();
        private static readonly Dictionary<int, Dictionary<long, int>> BucketCursorByGroup = new Dictionary<int, Dictionary<long, int>>();
        /// <summary>
        /// Keys are gathered into these scratch lists first and removed afterwards, because
        /// removing entries from a dictionary while enumerating it throws.
        /// </summary>
        private static readonly List<ColliderPair> ReleaseScratch = new List<ColliderPair>();
        private static readonly List<Unit> CacheRemovalScratch = new List<Unit>();
        private static readonly List<long> MotionRemovalScratch = new List<long>();
        private static readonly List<long> CellRemovalScratch = new List<long>();
        private static readonly bool QaDiagnostics = ReadQaFlag();
        /// <summary>
        /// Reused for the corpse overlap query. Entries are nulled after each use so collider
        /// references are not held.
        /// </summary>
        private static readonly Collider[] CorpseCandidateBuffer = new Collider[MaxCorpseCandidateColliders];
        /// <summary>
        /// Time of the last sweep. ClearAll resets it.
        /// </summary>
        private static float _lastSweepAt;

        internal static int ActiveLeaseCount => Leases.Count;

        internal static int ScopedGroupId(int scope, int runtimeGroupId) =>
            FriendlyBodyPassageRules.ScopedGroupId(scope, runtimeGroupId);

        // Scope of generic battle-order groups, beside phalanx (1) and testudo (2).
        internal static class GroupKind { internal const int GenericCab = 3; }

        /// <summary>
        /// Processes one group for the current step. It samples the members, handles up to 8 yield
        /// pairs, scans neighbours for up to 4 stalled-blocker pairs, optionally tries up to 4
        /// corpse pairs, then sweeps. now must be the same clock across calls, because stall, cache
        /// and timeout checks all subtract stored times from it.
        /// </summary>
        internal static void Update(int groupId, IList<MemberSample> members, IDictionary<int, int> activeYields, float now, bool allowCorpseRelief = false)
        {
            MembersByKey.Clear();
            SpatialCells.Clear();
            ConsideredUnitPairs.Clear();
            // A negative group or a null list drops that group's leases (when the id is valid) and
            // only sweeps.
            if (groupId < 0 || members == null)
            {
                if (groupId >= 0)
                    ClearForFormation(groupId, now);
                Sweep(now);
                return;
            }

            // Entries from other groups or with no unit are skipped. The later loops still index
            // the full list, so members.Count can include them.
            for (int i = 0; i < members.Count; i++)
            {
                MemberSample sample = members[i];
                if (sample.GroupId != groupId || sample.Unit == null)
                    continue;
                MembersByKey[sample.Key] = sample;
                // Motion is sampled for every member of the group before the eligibility filter,
                // so stall timing stays current for members that are temporarily ineligible.
                UpdateMotion(groupId, sample, now);
                // An engaged, dead, inactive or possessed member loses all of its leases in this
                // group at once.
                if (sample.Engaged || !Live(sample.Unit) || IsPossessed(sample.Unit))
                    ReleaseUnit(groupId, sample.Unit, sample.Engaged ? "engaged" : "unit-invalid", now);
                // Only eligible members enter the grid, so they are the only neighbours the scan
                // can treat as blockers.
                if (!IsEligible(sample))
                    continue;
                long cell = CellKey(sample.Position);
                List<MemberSample> bucket;
                if (!SpatialCells.TryGetValue(cell, out bucket))
                    SpatialCells[cell] = bucket = new List<MemberSample>(4);
                bucket.Add(sample);
            }
            // Explicit yield entries map a blocker key to a mover key. At most 8 entries are
            // visited per call, starting at a rotating offset.
            if (activeYields != null && activeYields.Count > 0)
            {
                int yieldCursor;
                if (!YieldCursorByGroup.TryGetValue(groupId, out yieldCursor))
                    yieldCursor = 0;
                // Wraps the stored cursor into range, including negatives. A cursor of 10 with 4
                // entries becomes 2.
                yieldCursor = ((yieldCursor % activeYields.Count) + activeYields.Count) % activeYields.Count;
                int seen = 0;
                int considered = 0;
                foreach (KeyValuePair<int, int> pair in activeYields)
                {
                    // Skips entries up to the cursor. Entries before it are not reached this call,
                    // so the next call resumes from where this one stopped.
                    if (seen++ < yieldCursor)
                        continue;
                    MemberSample mover;
                    MemberSample blocker;
                    // Both keys must belong to members sampled this call. ConsiderPair decides
                    // eligibility, and its stall and path checks only gate whether a lease is
                    // created or refreshed.
                    if (MembersByKey.TryGetValue(pair.Key, out blocker) && MembersByKey.TryGetValue(pair.Value, out mover))
                        ConsiderPair(groupId, mover, blocker, now);
                    if (++considered >= 8)
                        break;
                }
                // Continuing the example: with cursor 2 and 4 entries, 2 entries are visited, so
                // the next call starts at (2 + 2) % 4 = 0.
                YieldCursorByGroup[groupId] = (yieldCursor + considered) % activeYields.Count;
            }

            int cursor;
            if (!ScanCursorByGroup.TryGetValue(groupId, out cursor)) cursor = 0;
            Dictionary<long, int> buckets;
            if (!BucketCursorByGroup.TryGetValue(groupId, out buckets))
                BucketCursorByGroup[groupId] = buckets = new Dictionary<long, int>();
            // The start offset is normalized the same way. It advances by one member per call at
            // the end of the scan.
            cursor = members.Count == 0 ? 0 : ((cursor % members.Count) + members.Count) % members.Count;
            int examined = 0;
            int blockersVisited = 0;
            // Stops after 4 considered pairs or 64 visited blocker samples, whichever comes first.
            for (int step = 0; step < members.Count && examined < 4 && blockersVisited < MaxCorpseCandidateColliders; step++)
            {
                MemberSample mover = members[(cursor + step) % members.Count];
                if (mover.GroupId != groupId || !IsEligible(mover) || !IsStalled(groupId, mover, now))
                    continue;
                // A mover at x = 2.0 falls in cell 1 and one at x = -0.1 in cell -1, because Grid
                // floors.
                int x = Grid(mover.Position.x);
                int z = Grid(mover.Position.z);
                for (int dz = -1; dz <= 1 && examined < 4 && blockersVisited < MaxCorpseCandidateColliders; dz++)
                for (int dx = -1; dx <= 1 && examined < 4 && blockersVisited < MaxCorpseCandidateColliders; dx++)
                {
                    long key = CellKey(x + dx, z + dz);
                    List<MemberSample> bucket;
                    if (!SpatialCells.TryGetValue(key, out bucket))
                        continue;
                    int bucketCursor;
                    if (!buckets.TryGetValue(key, out bucketCursor)) bucketCursor = 0;
                    int consumed = 0;
                    // Each cell has its own rotating start, so a crowded cell does not always
                    // offer the same first blockers.
                    for (int index = 0; index < bucket.Count && examined < 4 && blockersVisited < MaxCorpseCandidateColliders; index++)
                    {
                        MemberSample blocker = bucket[(bucketCursor + index) % bucket.Count];
                        blockersVisited++;
                        consumed++;
                        // A blocker must be another member, within 1.35 flat units, and inside the
                        // mover's path corridor toward its slot.
                        if (blocker.Key == mover.Key || FlatDistance(mover.Position, blocker.Position) > CandidateDistance || !BlocksPath(mover, blocker))
                            continue;
                        long unitPair = UnitPairKey(mover.Unit, blocker.Unit);
                        // Pairs already handled this call are skipped without using up the budget
                        // of 4.
                        if (ConsideredUnitPairs.Contains(unitPair))
                            continue;
                        examined++;
                        ConsiderPair(groupId, mover, blocker, now);
                    }
                    // The cell cursor advances by the number of samples visited, including
                    // rejected ones.
                    if (consumed > 0) buckets[key] = (bucketCursor + consumed) % bucket.Count;
                }
            }
            if (members.Count > 0) ScanCursorByGroup[groupId] = (cursor + 1) % members.Count;
            // Without corpse relief the call ends here, which also skips the cell-cursor pruning
            // below.
            if (!allowCorpseRelief)
            {
                Sweep(now);
                return;
            }

            // Corpse pass with its own budget of 4 pairs and 64 overlap hits. It reuses the
            // normalized member cursor.
            int corpseExamined = 0;
            int corpseCollidersExamined = 0;
            for (int step = 0; step < members.Count && corpseExamined < 4 && corpseCollidersExamined < MaxCorpseCandidateColliders; step++)
            {
                MemberSample mover = members[(cursor + step) % members.Count];
                if (mover.GroupId != groupId || !IsEligible(mover) || !IsStalled(groupId, mover, now))
                    continue;
                // Queries every layer within CandidateDistance and ignores triggers. The hit count
                // is capped by the 64-entry buffer.
                int hitCount = Physics.OverlapSphereNonAlloc(
                    mover.Position,
                    CandidateDistance,
                    CorpseCandidateBuffer,
                    Physics.AllLayers,
                    QueryTriggerInteraction.Ignore);
                for (int hit = 0; hit < hitCount && corpseExamined < 4 && corpseCollidersExamined < MaxCorpseCandidateColliders; hit++)
                {
                    corpseCollidersExamined++;
                    Collider collider = CorpseCandidateBuffer[hit];
                    if (!Usable(collider))
                        continue;
                    Unit otherUnit = collider.GetComponentInParent<Unit>();
                    // The collider must belong to another unit that is confirmed dead and be one
                    // of that unit's cached body colliders, which rules out weapons and unrelated
                    // parts.
                    if (otherUnit == null || otherUnit == mover.Unit || !ConfirmedDead(otherUnit) || !IsCachedBodyCollider(otherUnit, collider, now))
                        continue;
                    MemberSample corpse = new MemberSample
                    {
                        Key = otherUnit.GetInstanceID(),
                        GroupId = groupId,
                        Unit = otherUnit,
                        Position = collider.bounds.center,
                        Home = collider.bounds.center
                    };
                    if (!BlocksPath(mover, corpse))
                        continue;
                    ConsiderCorpsePair(groupId, mover, corpse, now);
                    corpseExamined++;
                }
                // Clears only the slots filled by this query.
                for (int hit = 0; hit < hitCount; hit++)
                    CorpseCandidateBuffer[hit] = null;
            }
            // Drops cell cursors for cells that have no eligible member this call, so the
            // per-group map only tracks occupied cells.
            CellRemovalScratch.Clear();
            foreach (long key in buckets.Keys)
                if (!SpatialCells.ContainsKey(key)) CellRemovalScratch.Add(key);
            for (int i = 0; i < CellRemovalScratch.Count; i++) buckets.Remove(CellRemovalScratch[i]);
            CellRemovalScratch.Clear();
            Sweep(now);
        }

        /// <summary>
        /// Releases this group's leases without forcing, so restores blocked by overlap can be
        /// deferred. It then forgets the group's motion history and cursors.
        /// </summary>
        internal static void ClearForFormation(int groupId, float now)
        {
            ReleaseScratch.Clear();
            foreach (KeyValuePair<ColliderPair, Lease> pair in Leases)
                if (pair.Value.GroupId == groupId)
                    ReleaseScratch.Add(pair.Key);
            for (int i = 0; i < ReleaseScratch.Count; i++)
                ReleaseLease(ReleaseScratch[i], "formation-clear", now);
            ReleaseScratch.Clear();
            RemoveGroupMotion(groupId);
            ScanCursorByGroup.Remove(groupId);
            YieldCursorByGroup.Remove(groupId);
            BucketCursorByGroup.Remove(groupId);
        }

        /// <summary>
        /// Forced release of every lease, so collisions are restored even while bodies overlap,
        /// followed by a reset of all shared state. Use it when the battle resets.
        /// </summary>
        internal static void ClearAll(float now)
        {
            ReleaseScratch.Clear();
            foreach (ColliderPair key in Leases.Keys) ReleaseScratch.Add(key);
            for (int i = 0; i < ReleaseScratch.Count; i++) ReleaseLease(ReleaseScratch[i], "battle-reset", now, force: true);
            ReleaseScratch.Clear();
            BodyCache.Clear();
            MembersByKey.Clear();
            SpatialCells.Clear();
            MotionByMember.Clear();
            ScanCursorByGroup.Clear();
            YieldCursorByGroup.Clear();
            BucketCursorByGroup.Clear();
            _lastSweepAt = now;
        }

        /// <summary>
        /// Creates or refreshes leases for each touching collider pair between a living, same-team,
        /// same-group mover and blocker. Afterwards it releases this unit pair's leases whose
        /// colliders no longer touch.
        /// </summary>
        private static void ConsiderPair(int groupId, MemberSample mover, MemberSample blocker, float now)
        {
            long unitPairKey = UnitPairKey(mover.Unit, blocker.Unit);
            // Add returns false for a pair already handled during this Update call.
            if (!ConsideredUnitPairs.Add(unitPairKey))
                return;
            // Any failed condition drops every lease the group holds for this unit pair, in either
            // role.
            if (mover.Unit == null || blocker.Unit == null
                || mover.GroupId != groupId || blocker.GroupId != groupId
                || mover.Unit.Team != blocker.Unit.Team
                || !Live(mover.Unit) || !Live(blocker.Unit)
                || IsPossessed(mover.Unit) || IsPossessed(blocker.Unit)
                || mover.Engaged || blocker.Engaged)
            {
                ReleaseUnitPair(groupId, mover.Unit, blocker.Unit, "pair-ineligible", now);
                return;
            }

            // Stalled needs both members eligible, the mover stalled, and the blocker in its path.
            // The rules helper receives this flag for both refreshes and new leases.
            bool stalled = IsEligible(mover) && IsEligible(blocker) && IsStalled(groupId, mover, now) && BlocksPath(mover, blocker);
            Collider[] moverColliders = GetBodyColliders(mover.Unit, now);
            Collider[] blockerColliders = GetBodyColliders(blocker.Unit, now);
            // A unit with no usable body colliders cannot hold a lease, so existing ones are
            // dropped.
            if (moverColliders.Length == 0 || blockerColliders.Length == 0)
            {
                ReleaseUnitPair(groupId, mover.Unit, blocker.Unit, "no-body-colliders", now);
                return;
            }

            // Records each collider pair whose bounds intersect during this call. The release step
            // at the end uses it.
            SeenColliderPairs.Clear();
            for (int a = 0; a < moverColliders.Length; a++)
            {
                Collider collider = moverColliders[a];
                if (!Usable(collider)) continue;
                for (int b = 0; b < blockerColliders.Length; b++)
                {
                    Collider other = blockerColliders[b];
                    if (!Usable(other) || collider == other) continue;
                    // Bounding-box overlap is used as the contact test, so boxes can intersect
                    // while the actual shapes do not.
                    if (!collider.bounds.Intersects(other.bounds))
                        continue;
                    ColliderPair pair = new ColliderPair(collider, other,
                        collider.GetInstanceID(), other.GetInstanceID());
                    // Each collider pair is handled once per call.
                    if (!SeenColliderPairs.Add(pair)) continue;

                    Lease lease;
                    // An existing lease is refreshed only when this group owns it and the rules
                    // helper allows it for the current stalled flag. A lease owned by another
                    // group is left alone.
                    if (Leases.TryGetValue(pair, out lease))
                    {
                        if (lease.GroupId == groupId
                            && FriendlyBodyPassageRules.ShouldRefreshLease(stalled, touching: true))
                        {
                            lease.LastSeenAt = now;
                            lease.LastError = FlatDistance(mover.Position, mover.Home);
                            lease.ReleasePending = false;
                        }
                        continue;
                    }
                    // Once 256 leases exist, new pairs are skipped.
                    if (Leases.Count >= MaxLeases)
                        continue;

                    // Layer-wide and per-pair ignore states are read first and passed to CanLease
                    // together with the team, possession and engagement facts, so pairs already
                    // ignored by other means can be refused.
                    bool alreadySystemIgnored = Physics.GetIgnoreLayerCollision(
                        collider.gameObject.layer, other.gameObject.layer);
                    bool alreadyIgnoredPair = Physics.GetIgnoreCollision(collider, other);
                    if (!FriendlyBodyPassageRules.CanLease(
                        groupId,
                        mover.GroupId,
                        blocker.GroupId,
                        (int)mover.Unit.Team,
                        (int)blocker.Unit.Team,
                        stalled,
                        bothLive: true,
                        IsPossessed(mover.Unit) || IsPossessed(blocker.Unit),
                        mover.Engaged || blocker.Engaged,
                        true,
                        alreadySystemIgnored,
                        pairIgnored: alreadyIgnoredPair))
                        continue;

                    // The lease is recorded only when the IgnoreCollision call returns normally.
                    // If it throws, nothing is stored.
                    try
                    {
                        Physics.IgnoreCollision(collider, other, true);
                        Leases[pair] = new Lease
                        {
                            First = collider,
                            Second = other,
                            Mover = mover.Unit,
                            Blocker = blocker.Unit,
                            GroupId = groupId,
                            LastSeenAt = now,
                            StartError = FlatDistance(mover.Position, mover.Home),
                            LastError = FlatDistance(mover.Position, mover.Home)
                        };
                        Log("begin", groupId, mover.Unit, blocker.Unit, 1, "stalled-body-contact", 0f);
                    }
                    catch (Exception ex)
                    {
                        // Failures are reported only when QA diagnostics are on.
                        if (QaDiagnostics)
                            Debug.Log("[FormationPassage] ignore-failed group=" + groupId + " error=" + ex.GetType().Name);
                    }
                }
            }

            // Releases this unit pair's leases in this group whose collider pair was not seen
            // touching in the loop above, logged as separated.
            ReleaseScratch.Clear();
            foreach (KeyValuePair<ColliderPair, Lease> pair in Leases)
            {
                Lease lease = pair.Value;
                if (lease.GroupId != groupId || !SameUnitPair(lease, mover.Unit, blocker.Unit)) continue;
                if (!SeenColliderPairs.Contains(pair.Key)) ReleaseScratch.Add(pair.Key);
            }
            for (int i = 0; i < ReleaseScratch.Count; i++)
                ReleaseLease(ReleaseScratch[i], "separated", now);
            ReleaseScratch.Clear();
        }

        /// <summary>
        /// Slot movers that are not engaged, alive, not possessed and not broken, in a valid group.
        /// </summary>
        private static bool IsEligible(MemberSample sample)
        {
            Unit unit = sample.Unit;
            return sample.GroupId >= 0
                && sample.EligibleSlotMover
                && !sample.Engaged
                && Live(unit)
                && !IsPossessed(unit)
                && !ArcherVolley.BattleOrders.IsBroken(unit);
        }

        /// <summary>
        /// Corpse version of ConsiderPair. The mover must be eligible and stalled, the other unit
        /// confirmed dead, and its position in the path corridor. The corpse's team is not checked.
        /// </summary>
        private static void ConsiderCorpsePair(int groupId, MemberSample mover, MemberSample corpse, float now)
        {
            long unitPairKey = UnitPairKey(mover.Unit, corpse.Unit);
            // Adding to ConsideredUnitPairs comes first, so a duplicate pair in the same call also
            // falls through to the release branch.
            if (!ConsideredUnitPairs.Add(unitPairKey)
                || mover.Unit == null || corpse.Unit == null || mover.GroupId != groupId || corpse.GroupId != groupId
                || !IsEligible(mover) || !IsStalled(groupId, mover, now)
                || !ConfirmedDead(corpse.Unit) || !BlocksPath(mover, corpse))
            {
                ReleaseUnitPair(groupId, mover.Unit, corpse.Unit, "corpse-ineligible", now);
                return;
            }

            // The collider arrays are not checked for emptiness here; empty arrays simply produce
            // no pairs.
            Collider[] moverColliders = GetBodyColliders(mover.Unit, now);
            Collider[] corpseColliders = GetBodyColliders(corpse.Unit, now);
            SeenColliderPairs.Clear();
            for (int a = 0; a < moverColliders.Length; a++)
            for (int b = 0; b < corpseColliders.Length; b++)
            {
                Collider collider = moverColliders[a];
                Collider other = corpseColliders[b];
                if (!Usable(collider) || !Usable(other) || collider == other || !collider.bounds.Intersects(other.bounds))
                    continue;
                ColliderPair pair = new ColliderPair(collider, other, collider.GetInstanceID(), other.GetInstanceID());
                if (!SeenColliderPairs.Add(pair))
                    continue;
                Lease lease;
                if (Leases.TryGetValue(pair, out lease))
                {
                    // Only corpse leases held by this group are refreshed. ReleasePending is left
                    // unchanged here.
                    if (lease.GroupId == groupId && lease.CorpseBlocker)
                    {
                        lease.LastSeenAt = now;
                        lease.LastError = FlatDistance(mover.Position, mover.Home);
                    }
                    continue;
                }
                if (Leases.Count >= MaxLeases)
                    continue;
                bool alreadySystemIgnored = Physics.GetIgnoreLayerCollision(collider.gameObject.layer, other.gameObject.layer);
                bool alreadyIgnoredPair = Physics.GetIgnoreCollision(collider, other);
                // Collects the corpse-specific facts and the existing ignore states for the rules
                // helper.
                if (!FriendlyBodyPassageRules.CanLeaseCorpse(
                    groupId,
                    mover.GroupId,
                    corpse.GroupId,
                    true,
                    Live(mover.Unit),
                    ConfirmedDead(corpse.Unit),
                    IsPossessed(mover.Unit),
                    true,
                    alreadySystemIgnored,
                    alreadyIgnoredPair))
                    continue;
                try
                {
                    Physics.IgnoreCollision(collider, other, true);
                    Leases[pair] = new Lease
                    {
                        First = collider,
                        Second = other,
                        Mover = mover.Unit,
                        Blocker = corpse.Unit,
                        GroupId = groupId,
                        LastSeenAt = now,
                        StartError = FlatDistance(mover.Position, mover.Home),
                        LastError = FlatDistance(mover.Position, mover.Home),
                        CorpseBlocker = true
                    };
                    Log("begin", groupId, mover.Unit, corpse.Unit, 1, "stalled-corpse-contact", 0f);
                }
                catch (Exception ex)
                {
                    if (QaDiagnostics)
                        Debug.Log("[FormationPassage] corpse-ignore-failed group=" + groupId + " error=" + ex.GetType().Name);
                }
            }
            // Releases this pair's corpse leases whose colliders stopped touching during this
            // call.
            ReleaseScratch.Clear();
            foreach (KeyValuePair<ColliderPair, Lease> pair in Leases)
            {
                Lease lease = pair.Value;
                if (lease.GroupId == groupId && lease.CorpseBlocker && SameUnitPair(lease, mover.Unit, corpse.Unit) && !SeenColliderPairs.Contains(pair.Key))
                    ReleaseScratch.Add(pair.Key);
            }
            for (int i = 0; i < ReleaseScratch.Count; i++)
                ReleaseLease(ReleaseScratch[i], "corpse-separated", now);
            ReleaseScratch.Clear();
        }

        /// <summary>
        /// Updates stall detection for one member. The first sample only creates state. Later
        /// samples reset the stall when progress occurs, and otherwise start it once
        /// StallDelaySeconds have passed without progress.
        /// </summary>
        private static void UpdateMotion(int groupId, MemberSample sample, float now)
        {
            long key = MemberStateKey(groupId, sample.Key);
            float error = FlatDistance(sample.Position, sample.Home);
            MotionState state;
            if (!MotionByMember.TryGetValue(key, out state))
            {
                MotionByMember[key] = new MotionState { LastError = error, LastProgressAt = now, LastSeenAt = now };
                return;
            }
            state.LastSeenAt = now;
            // Progress is measured against the previous sample. Errors of 1.00 then 0.98 drop by
            // 0.02 < 0.035, which is no progress; if no progress follows for 0.32 s, StallSince is
            // set.
            if (!sample.EligibleSlotMover || sample.Engaged || error <= MinSlotError
                || state.LastError - error >= ProgressEpsilon)
            {
                state.LastProgressAt = now;
                state.StallSince = -1f;
            }
            else if (now - state.LastProgressAt >= StallDelaySeconds && state.StallSince < 0f)
            {
                // The first detection time is kept and not moved forward while the stall lasts.
                state.StallSince = now;
            }
            // Stored every sample, so the next comparison uses this error.
            state.LastError = error;
        }

        /// <summary>
        /// A member with no motion state is never stalled. Otherwise the current error, stall start
        /// and thresholds are passed to the rules helper.
        /// </summary>
        private static bool IsStalled(int groupId, MemberSample sample, float now)
        {
            MotionState state;
            if (!MotionByMember.TryGetValue(MemberStateKey(groupId, sample.Key), out state)) return false;
            return FriendlyBodyPassageRules.IsStalled(
                FlatDistance(sample.Position, sample.Home),
                state.StallSince,
                now,
                MinSlotError,
                MinStallSeconds);
        }

        /// <summary>
        /// Flattens both samples to x/z and passes the mover's position, its slot, the blocker's
        /// position and the corridor size to the rules helper.
        /// </summary>
        private static bool BlocksPath(MemberSample mover, MemberSample blocker)
        {
            return FriendlyBodyPassageRules.BlocksPath(
                mover.Position.x,
                mover.Position.z,
                mover.Home.x,
                mover.Home.z,
                blocker.Position.x,
                blocker.Position.z,
                PathLookahead,
                PathWidth);
        }

        /// <summary>
        /// Returns the unit's body colliders, cached for CacheSeconds. The array is shared across
        /// callers and replaced, not edited, on refresh.
        /// </summary>
        private static Collider[] GetBodyColliders(Unit unit, float now)
        {
            UnitBodyCache cache;
            // Reuse also marks the cache as used, which keeps Sweep from evicting it.
            if (BodyCache.TryGetValue(unit, out cache) && now - cache.RefreshedAt < CacheSeconds)
            {
                cache.LastSeenAt = now;
                return cache.Colliders;
            }
            // A new cache entry is stored even if the unit turns out to have no colliders, so that
            // result is also cached.
            if (cache == null)
            {
                cache = new UnitBodyCache();
                BodyCache[unit] = cache;
            }
            List<Collider> colliders = new List<Collider>(16);
            // Starts from the unit's rigidbody list. A missing data or holder gives an empty
            // result.
            RigidbodyHolder holder = unit.data == null ? null : unit.data.allRigs;
            Rigidbody[] bodies = holder == null ? null : holder.AllRigs;
            if (bodies != null)
            for (int b = 0; b < bodies.Length && colliders.Count < MaxBodyCollidersPerUnit; b++)
            {
                Rigidbody body = bodies[b];
                // Rigidbodies under a Weapon are skipped entirely.
                if (body == null || body.GetComponentInParent<Weapon>() != null) continue;
                Collider[] found = body.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < found.Length && colliders.Count < MaxBodyCollidersPerUnit; i++)
                {
                    Collider collider = found[i];
                    // Inactive children are included in the search and then filtered out by
                    // Usable. Only colliders that move with this exact rigidbody are kept.
                    if (!Usable(collider) || collider.attachedRigidbody != body)
                        continue;
                    // Drops colliders that belong to a nested unit or weapon.
                    if (collider.GetComponentInParent<Unit>() != unit || collider.GetComponentInParent<Weapon>() != null)
                        continue;
                    if (!colliders.Contains(collider)) colliders.Add(collider);
                }
            }
            cache.Colliders = colliders.ToArray();
            cache.RefreshedAt = now;
            cache.LastSeenAt = now;
            return cache.Colliders;
        }

        /// <summary>
        /// A collider counts only if it exists, is enabled, is active in the hierarchy, and is
        /// solid rather than a trigger.
        /// </summary>
        private static bool Usable(Collider collider)
        {
            return collider != null && collider.enabled && collider.gameObject.activeInHierarchy && !collider.isTrigger;
        }

        /// <summary>
        /// Confirms that an overlap hit is one of the unit's body colliders. This may refresh the
        /// unit's cache.
        /// </summary>
        private static bool IsCachedBodyCollider(Unit unit, Collider candidate, float now)
        {
            Collider[] colliders = GetBodyColliders(unit, now);
            for (int i = 0; i < colliders.Length; i++)
                if (colliders[i] == candidate) return true;
            return false;
        }

        /// <summary>
        /// Releases invalid, separated or timed-out leases, then evicts body caches and motion
        /// states unused for 2 s.
        /// </summary>
        private static void Sweep(float now)
        {
            // Runs at most once per 0.10 s of now. A now earlier than the last sweep also skips.
            if (now < _lastSweepAt || now - _lastSweepAt < 0.10f) return;
            _lastSweepAt = now;
            ReleaseScratch.Clear();
            foreach (KeyValuePair<ColliderPair, Lease> pair in Leases)
            {
                Lease lease = pair.Value;
                // reactivatedCorpseBlocker is true when a corpse lease's blocker is no longer
                // confirmed dead.
                bool reactivatedCorpseBlocker = lease.CorpseBlocker && lease.Blocker != null && !ConfirmedDead(lease.Blocker);
                bool invalid = !Live(lease.Mover) || (!lease.CorpseBlocker && !Live(lease.Blocker)) || reactivatedCorpseBlocker
                    || lease.First == null || lease.Second == null;
                // The bounds test is only reached for valid leases, which also keeps it away from
                // null colliders.
                bool separated = !invalid && !lease.First.bounds.Intersects(lease.Second.bounds);
                // Corpse leases also end after 0.65 s without a refresh, even while the bodies
                // still touch.
                if (invalid || separated || (lease.CorpseBlocker && now - lease.LastSeenAt >= CorpseLeaseTimeout))
                    ReleaseScratch.Add(pair.Key);
            }
            for (int i = 0; i < ReleaseScratch.Count; i++)
            {
                ColliderPair key = ReleaseScratch[i];
                Lease lease = Leases[key];
                // Picks the logged reason. Non-corpse leases are reported as either unit-invalid
                // or separated.
                string reason = !Live(lease.Mover) || (!lease.CorpseBlocker && !Live(lease.Blocker))
                    ? "unit-invalid"
                    : (lease.CorpseBlocker && ConfirmedDead(lease.Blocker)
                        ? (now - lease.LastSeenAt >= CorpseLeaseTimeout ? "corpse-timeout" : "cleared")
                        : (lease.CorpseBlocker ? "corpse-reactivated" : "separated"));
                // Not forced, so a lease whose bodies still overlap may be deferred by
                // ReleaseLease and checked again on the next sweep.
                ReleaseLease(key, lease.CorpseBlocker || reason == "unit-invalid" ? reason : "separated", now);
            }
            ReleaseScratch.Clear();

            CacheRemovalScratch.Clear();
            // Units not touched by GetBodyColliders for 2 s lose their cached colliders.
            foreach (KeyValuePair<Unit, UnitBodyCache> pair in BodyCache)
                if (now - pair.Value.LastSeenAt >= 2.0f)
                    CacheRemovalScratch.Add(pair.Key);
            for (int i = 0; i < CacheRemovalScratch.Count; i++)
                BodyCache.Remove(CacheRemovalScratch[i]);
            CacheRemovalScratch.Clear();

            MotionRemovalScratch.Clear();
            // Members not sampled by any Update for 2 s lose their stall history.
            foreach (KeyValuePair<long, MotionState> pair in MotionByMember)
                if (now - pair.Value.LastSeenAt >= 2.0f)
                    MotionRemovalScratch.Add(pair.Key);
            for (int i = 0; i < MotionRemovalScratch.Count; i++)
                MotionByMember.Remove(MotionRemovalScratch[i]);
            MotionRemovalScratch.Clear();
        }

        /// <summary>
        /// Releases, without forcing, every lease the group holds between the two units, in either
        /// mover/blocker role.
        /// </summary>
        private static void ReleaseUnitPair(int groupId, Unit first, Unit second, string reason, float now)
        {
            ReleaseScratch.Clear();
            foreach (KeyValuePair<ColliderPair, Lease> pair in Leases)
            {
                Lease lease = pair.Value;
                if (lease.GroupId == groupId && SameUnitPair(lease, first, second))
                    ReleaseScratch.Add(pair.Key);
            }
            for (int i = 0; i < ReleaseScratch.Count; i++)
                ReleaseLease(ReleaseScratch[i], reason, now, force: false);
            ReleaseScratch.Clear();
        }

        /// <summary>
        /// Releases, without forcing, every lease in the group where the unit is the mover or the
        /// blocker.
        /// </summary>
        private static void ReleaseUnit(int groupId, Unit unit, string reason, float now)
        {
            ReleaseScratch.Clear();
            foreach (KeyValuePair<ColliderPair, Lease> pair in Leases)
            {
                Lease lease = pair.Value;
                if (lease.GroupId != groupId) continue;
                if (lease.Mover == unit || lease.Blocker == unit)
                    ReleaseScratch.Add(pair.Key);
            }
            for (int i = 0; i < ReleaseScratch.Count; i++)
                ReleaseLease(ReleaseScratch[i], reason, now, force: false);
            ReleaseScratch.Clear();
        }

        /// <summary>
        /// Restores the collision and removes the lease. If the rules helper defers because the
        /// colliders still overlap, the lease is kept and marked pending. force skips the deferral.
        /// </summary>
        private static void ReleaseLease(ColliderPair key, string reason, float now, bool force = false)
        {
            Lease lease;
            if (!Leases.TryGetValue(key, out lease)) return;
            try
            {
                // Destroyed colliders count as not overlapping.
                bool overlapping = lease.First != null && lease.Second != null &&
                    lease.First.bounds.Intersects(lease.Second.bounds);
                if (!force && FriendlyBodyPassageRules.ShouldDeferRestore(overlapping))
                {
                    lease.ReleasePending = true;
                    return;
                }
                // Collision is turned back on only if the pair is currently ignored and the rules
                // helper agrees, given the overlap and force flags.
                if (lease.First != null && lease.Second != null && Physics.GetIgnoreCollision(lease.First, lease.Second)
                    && FriendlyBodyPassageRules.ShouldRestore(true, true, overlapping, force))
                    Physics.IgnoreCollision(lease.First, lease.Second, false);
            }
            catch (Exception ex)
            {
                if (QaDiagnostics)
                    Debug.Log("[FormationPassage] restore-failed group=" + lease.GroupId + " error=" + ex.GetType().Name);
            }
            // The lease is removed even if the restore threw.
            Leases.Remove(key);
            // The logged delta is the change in slot error over the lease's life. A start of 1.2
            // and a last value of 0.4 logs -0.800, meaning the mover got closer to its slot.
            Log("end", lease.GroupId, lease.Mover, lease.Blocker, 1, reason, lease.LastError - lease.StartError);
        }

        /// <summary>
        /// Matches the pair regardless of which unit was the mover.
        /// </summary>
        private static bool SameUnitPair(Lease lease, Unit first, Unit second)
        {
            return (lease.Mover == first && lease.Blocker == second) || (lease.Mover == second && lease.Blocker == first);
        }

        /// <summary>
        /// Alive means present, active in the hierarchy and flagged alive in both places. An
        /// inactive unit that is not dead is neither Live nor ConfirmedDead.
        /// </summary>
        private static bool Live(Unit unit)
        {
            return unit != null && unit.gameObject != null && unit.gameObject.activeInHierarchy && !unit.dead
                && unit.data != null && !unit.data.Dead;
        }

        /// <summary>
        /// Dead by either flag. A null unit is not confirmed dead.
        /// </summary>
        private static bool ConfirmedDead(Unit unit)
        {
            return unit != null && (unit.dead || unit.data != null && unit.data.Dead);
        }

        /// <summary>
        /// Remotely controlled or possessed through its api.
        /// </summary>
        private static bool IsPossessed(Unit unit)
        {
            return unit != null && (unit.IsRemotelyControlled || unit.api != null && unit.api.IsPossessed);
        }

        /// <summary>
        /// A null unit contributes id 0 to the rules helper's pair key.
        /// </summary>
        private static long UnitPairKey(Unit first, Unit second)
        {
            int firstId = first == null ? 0 : first.GetInstanceID();
            int secondId = second == null ? 0 : second.GetInstanceID();
            return FriendlyBodyPassageRules.UnitPairKey(firstId, secondId);
        }

        /// <summary>
        /// Group in the upper 32 bits and member key in the lower. Group 2 with key 7 gives (2
        /// &lt;&lt; 32) | 7, and RemoveGroupMotion reads the group back with key &gt;&gt; 32.
        /// </summary>
        private static long MemberStateKey(int groupId, int key)
        {
            return ((long)(uint)groupId << 32) | (uint)key;
        }

        /// <summary>
        /// Floors to the cell index, so negative coordinates go to negative cells: -0.1 / 1.5
        /// floors to -1.
        /// </summary>
        private static int Grid(float value) { return Mathf.FloorToInt(value / CellSize); }
        private static long CellKey(Vector3 p) { return CellKey(Grid(p.x), Grid(p.z)); }
        /// <summary>
        /// Packs cell x into the upper bits and z, as unsigned, into the lower. Cell (1, -1) gives
        /// (1 &lt;&lt; 32) ^ 0xFFFFFFFF.
        /// </summary>
        private static long CellKey(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        /// <summary>
        /// Distance on the ground plane only. (0, 5, 0) to (3, 0, 4) is 5.
        /// </summary>
        private static float FlatDistance(Vector3 first, Vector3 second)
        {
            float dx = first.x - second.x;
            float dz = first.z - second.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Removes motion states whose upper key bits hold this group.
        /// </summary>
        private static void RemoveGroupMotion(int groupId)
        {
            MotionRemovalScratch.Clear();
            foreach (long key in MotionByMember.Keys)
                if ((int)(key >> 32) == groupId) MotionRemovalScratch.Add(key);
            for (int i = 0; i < MotionRemovalScratch.Count; i++)
                MotionByMember.Remove(MotionRemovalScratch[i]);
            MotionRemovalScratch.Clear();
        }

        /// <summary>
        /// Read once when the class is initialised. Any failure reading the environment leaves
        /// diagnostics off.
        /// </summary>
        private static bool ReadQaFlag()
        {
            try
            {
                return FriendlyBodyPassageRules.DiagnosticsEnabled(
                    Environment.GetEnvironmentVariable("FORMATION_PASSAGE_QA"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes a lease begin/end line only when QA diagnostics are enabled.
        /// </summary>
        private static void Log(string phase, int groupId, Unit mover, Unit blocker, int count, string reason, float errorDelta)
        {
            if (!QaDiagnostics) return;
            Debug.Log("[FormationPassage] " + phase + " group=" + groupId
                + " mover=" + Id(mover) + " blocker=" + Id(blocker)
                + " ownedColliderPairs=" + count + " reason=" + reason
                + " slotErrorDelta=" + errorDelta.ToString("0.000"));
        }

        /// <summary>
        /// Instance id for log output, or 0 for a missing unit.
        /// </summary>
        private static int Id(Unit unit) { return unit == null ? 0 : unit.GetInstanceID(); }
    }
}
