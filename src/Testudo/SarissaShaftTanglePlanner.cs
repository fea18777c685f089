/*
 * Tracks overlaps between the colliders of allied pike-carrying units in each formation and turns
 * the ones that persist into lift orders. Each Update call rebuilds the member index, prunes
 * stored contacts, expires cooldowns, runs a budgeted physics scan for new pairs, and then groups
 * units with union-find in BuildActions, which emits at most one action per group. Contact, lift
 * and cooldown data lives in a FormationState that a static dictionary keeps between calls.
 * Results therefore depend on Update being called repeatedly as Time.time advances.
 * ClearForFormation and ClearAll reset that state.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    internal static class SarissaShaftTanglePlanner
    {
        /// <summary>
        /// Number of members queried per update. Together with the rotating ScanCursor, a formation
        /// larger than this is covered over several updates instead of all at once.
        /// </summary>
        private const int MaxQueriesPerUpdate = 12;
        /// <summary>
        /// Shared budget of shaft-versus-collider tests for one update. Every scanning loop,
        /// including the cached-geometry fallback, stops once this count is reached.
        /// </summary>
        private const int MaxCandidateTestsPerUpdate = 256;
        /// <summary>
        /// Once a formation stores this many contacts, AddContact drops new pairs. Contacts already
        /// stored are kept and refreshed as usual.
        /// </summary>
        private const int MaxTrackedContacts = 512;
        /// <summary>
        /// Ceiling for the overlap buffer. The growth loop in ScanForContacts never allocates past
        /// it, and the same value goes to the fallback rule.
        /// </summary>
        private const int MaximumOverlapBufferSize = 4096;
        /// <summary>
        /// Seconds a shaft-into-body contact must last before it can group units, start a lift or
        /// count as confirmed.
        /// </summary>
        private const float ConfirmSeconds = 0.18f;
        /// <summary>
        /// Confirmation window for two crossed shafts, used by ConfirmSecondsFor in place of
        /// ConfirmSeconds.
        /// </summary>
        private const float CrossedShaftConfirmSeconds = 0.20f;
        /// <summary>
        /// Minimum penetration depth, in world units, for a shaft pressing into a non-shaft
        /// collider.
        /// </summary>
        private const float MinimumBodyShaftPenetration = 0.025f;
        /// <summary>
        /// Much smaller depth floor for two shafts touching, since thin shafts can only overlap
        /// slightly.
        /// </summary>
        private const float MinimumCrossedShaftPenetration = 0.0035f;
        /// <summary>
        /// Threshold on the absolute dot product of two shaft axes, handed to the contact rule.
        /// 0.94 corresponds to roughly 20 degrees between the axes.
        /// </summary>
        private const float ParallelAxisDot = 0.94f;
        /// <summary>
        /// Lift timing and angle limits, passed unchanged to ShouldKeepTangleLift.
        /// MaximumLiftSeconds also decides when a whole group is cooled and suppressed.
        /// </summary>
        private const float MinimumLiftSeconds = 0.42f;
        private const float LiftReleaseAngle = 65f;
        private const float MaximumLiftSeconds = 1.05f;
        /// <summary>
        /// Time added to the current time when a lift ends. The result is stored as the cooldown
        /// deadline for the cause pair, or for a whole group on timeout.
        /// </summary>
        private const float RetriggerCooldownSeconds = 0.65f;
        /// <summary>
        /// Angle copied into every emitted SarissaTangleAction.
        /// </summary>
        private const float LiftAngle = 80f;

        /// <summary>
        /// Per-formation state keyed by formationId. It persists across Update calls until
        /// ClearAll, and ClearForFormation empties an entry but keeps it.
        /// </summary>
        private static readonly Dictionary<int, FormationState> Formations =
            new Dictionary<int, FormationState>();

        /// <summary>
        /// Order-independent key for two colliders. Both constructor argument orders produce the
        /// same First, Second and hash, so a contact found from either unit's side maps to one
        /// entry.
        /// </summary>
        private struct ColliderPair : System.IEquatable<ColliderPair>
        {
            internal readonly Collider First;
            internal readonly Collider Second;
            private readonly int _firstId;
            private readonly int _secondId;

            /// <summary>
            /// Sorts the pair by instance ID. For colliders with IDs 7 and 3, in either order,
            /// First becomes the collider with ID 3 and _firstId is 3.
            /// </summary>
            internal ColliderPair(Collider first, Collider second)
            {
                int firstId = first.GetInstanceID();
                int secondId = second.GetInstanceID();
                if (firstId <= secondId)
                {
                    First = first;
                    Second = second;
                    _firstId = firstId;
                    _secondId = secondId;
                    return;
                }

                First = second;
                Second = first;
                _firstId = secondId;
                _secondId = firstId;
            }

            /// <summary>
            /// Equality compares only the cached IDs, never the Collider references, so it still
            /// works after a collider is destroyed.
            /// </summary>
            public bool Equals(ColliderPair other)
            {
                return _firstId == other._firstId && _secondId == other._secondId;
            }

            public override bool Equals(object obj)
            {
                return obj is ColliderPair && Equals((ColliderPair)obj);
            }

            /// <summary>
            /// Multiplication wraps in unchecked int arithmetic. For IDs 3 and 7 the hash is
            /// (3*397)^7 = 1191^7 = 1184.
            /// </summary>
            public override int GetHashCode()
            {
                return (_firstId * 397) ^ _secondId;
            }
        }

        /// <summary>
        /// A tracked overlap. First is always a shaft of FirstOwner. Second belongs to SecondOwner
        /// and is a shaft only when BothShafts is true. StartedAt stays fixed while the contact
        /// survives refreshes, so the confirmation timer keeps accumulating.
        /// </summary>
        private sealed class Contact
        {
            internal Collider First;
            internal Collider Second;
            internal Unit FirstOwner;
            internal Unit SecondOwner;
            internal Unit ShaftOwner;
            internal bool BothShafts;
            internal float StartedAt;
            internal float CooldownUntil;
        }

        /// <summary>
        /// An ongoing lift, stored in Lifts keyed by Helper, so a unit holds at most one lift.
        /// Cause is the pair that started it and gets the retrigger cooldown when the lift ends.
        /// </summary>
        private sealed class Lift
        {
            internal Unit Helper;
            internal Unit Partner;
            internal ColliderPair Cause;
            internal float StartedAt;
        }

        /// <summary>
        /// Scratch and persistent data for one formation. The arrays are indexed by the member
        /// index from Indices and are refilled for the first count slots in BuildActions, so their
        /// contents between calls don't matter.
        /// </summary>
        private sealed class FormationState
        {
            internal readonly Dictionary<Unit, SarissaTangleMember> Members =
                new Dictionary<Unit, SarissaTangleMember>();
            internal readonly Dictionary<Unit, int> Indices = new Dictionary<Unit, int>();
            internal readonly Dictionary<ColliderPair, Contact> Contacts =
                new Dictionary<ColliderPair, Contact>();
            internal readonly Dictionary<ColliderPair, float> Cooldowns =
                new Dictionary<ColliderPair, float>();
            internal readonly Dictionary<Unit, Lift> Lifts = new Dictionary<Unit, Lift>();
            /// <summary>
            /// Pairs already tested in the current scan. It stops the same pair being evaluated
            /// twice when both units' queries, or the physics scan and the fallback, find it.
            /// </summary>
            internal readonly HashSet<ColliderPair> Seen = new HashSet<ColliderPair>();
            internal readonly List<ColliderPair> RemovePairs = new List<ColliderPair>();
            internal readonly List<Unit> RemoveLifts = new List<Unit>();
            internal readonly List<ColliderPair> RemoveCooldowns = new List<ColliderPair>();
            /// <summary>
            /// Union-find parents, plus per-root flags and selections. The Selected* slots start at
            /// int.MaxValue and null and hold the best helper found so far for each group.
            /// </summary>
            internal int[] Parent = new int[16];
            internal bool[] HasContact = new bool[16];
            internal bool[] Suppressed = new bool[16];
            internal Unit[] SelectedHelper = new Unit[16];
            internal Unit[] SelectedPartner = new Unit[16];
            internal int[] SelectedSlot = new int[16];
            internal int[] SelectedScore = new int[16];
            /// <summary>
            /// Starts as the caller's buffer, so the caller and this class share it until growth
            /// replaces it with a privately allocated larger array.
            /// </summary>
            internal Collider[] QueryBuffer;
            /// <summary>
            /// Position in the caller's member list where the next update's queries begin.
            /// </summary>
            internal int ScanCursor;
        }

        /// <summary>
        /// Entry point, called once per update per formation. The actions list is always emptied
        /// first and receives one entry per group that should lift. Invalid input resets the
        /// formation instead of failing.
        /// </summary>
        internal static void Update(
            int formationId,
            IList<SarissaTangleMember> members,
            Collider[] overlapBuffer,
            List<SarissaTangleAction> actions)
        {
            if (actions == null)
            {
                return;
            }

            actions.Clear();
            // Fewer than two members or no buffer means nothing can tangle, so stored contacts,
            // lifts and cooldowns for this formation are dropped.
            if (
                formationId < 0
                || members == null
                || members.Count < 2
                || overlapBuffer == null
                || overlapBuffer.Length == 0)
            {
                ClearForFormation(formationId);
                return;
            }

            FormationState state;
            if (!Formations.TryGetValue(formationId, out state))
            {
                state = new FormationState { QueryBuffer = overlapBuffer };
                Formations.Add(formationId, state);
            }
            else if (state.QueryBuffer == null)
            {
                state.QueryBuffer = overlapBuffer;
            }

            // Rebuilds the index from scratch each call, keeping only active sarissa units. A unit
            // listed twice keeps its later index. The earlier index then maps to no unit, stays
            // its own root with no contact, and is skipped when actions are built.
            state.Members.Clear();
            state.Indices.Clear();
            int count = 0;
            for (int i = 0; i < members.Count; i++)
            {
                SarissaTangleMember member = members[i];
                if (
                    member.Unit == null
                    || !member.Unit.gameObject.activeInHierarchy
                    || !SarissaRig.IsSarissa(member.Unit))
                {
                    continue;
                }

                state.Members[member.Unit] = member;
                state.Indices[member.Unit] = count++;
            }

            // Grows the scratch arrays before BuildActions indexes them by member index up to
            // count.
            EnsureCapacity(state, count);
            if (count < 2)
            {
                ClearContactsAndLifts(state);
                return;
            }

            // Order matters. Stale contacts are pruned first, so a pair that is still overlapping
            // remains stored and AddContact keeps its original StartedAt. Expired cooldowns are
            // removed before the scan, so new contacts don't copy an outdated deadline.
            float now = Time.time;
            RefreshContacts(state, count, now);
            RemoveExpiredCooldowns(state, now);
            ScanForContacts(state, members, overlapBuffer, now);
            BuildActions(state, count, now, actions);
        }

        /// <summary>
        /// Removes every stored contact whose colliders are destroyed, whose owners left the member
        /// set or went inactive, whose rig can't be found, or whose geometry no longer passes the
        /// tangle test at the required depth. Surviving contacts keep their StartedAt.
        /// </summary>
        private static void RefreshContacts(FormationState state, int memberCount, float now)
        {
            state.RemovePairs.Clear();
            foreach (KeyValuePair<ColliderPair, Contact> pair in state.Contacts)
            {
                Contact contact = pair.Value;
                SarissaTangleMember firstMember;
                SarissaTangleMember secondMember;
                if (
                    contact.First == null
                    || contact.Second == null
                    || !TryGetMember(state, contact.FirstOwner, out firstMember)
                    || !TryGetMember(state, contact.SecondOwner, out secondMember)
                    || !firstMember.Unit.gameObject.activeInHierarchy
                    || !secondMember.Unit.gameObject.activeInHierarchy)
                {
                    state.RemovePairs.Add(pair.Key);
                    continue;
                }

                SarissaRig firstRig;
                SarissaRig secondRig;
                if (
                    !SarissaShaftContactRelief.TryGetRig(contact.FirstOwner, out firstRig)
                    || !SarissaShaftContactRelief.TryGetRig(contact.SecondOwner, out secondRig))
                {
                    state.RemovePairs.Add(pair.Key);
                    continue;
                }

                float depth;
                float axisDot;
                if (
                    !IsTangleGeometry(
                        contact.First,
                        contact.Second,
                        firstRig,
                        secondRig,
                        contact.BothShafts,
                        out depth,
                        out axisDot)
                    || depth < MinimumPenetration(contact.BothShafts))
                {
                    state.RemovePairs.Add(pair.Key);
                }
            }

            // Removal is deferred because a Dictionary cannot be modified while it is being
            // enumerated.
            for (int i = 0; i < state.RemovePairs.Count; i++)
            {
                state.Contacts.Remove(state.RemovePairs[i]);
            }
        }

        /// <summary>
        /// Queries up to MaxQueriesPerUpdate members in round-robin order. Each shaft's combined
        /// bounds are overlapped against the physics scene, and hits are turned into contacts
        /// through AddContact. It walks the caller's raw list, so entries missing from Indices use
        /// up a query slot but are skipped.
        /// </summary>
        private static void ScanForContacts(
            FormationState state,
            IList<SarissaTangleMember> members,
            Collider[] initialBuffer,
            float now)
        {
            state.Seen.Clear();
            int memberCount = members.Count;
            if (memberCount <= 0)
            {
                return;
            }

            // Brings the cursor back into range when the list has shrunk. For example, cursor 25
            // with 20 members becomes 5.
            if (state.ScanCursor >= memberCount)
            {
                state.ScanCursor %= memberCount;
            }

            int queriesThisUpdate = Mathf.Min(MaxQueriesPerUpdate, memberCount);
            int candidateTests = 0;
            // With 30 members and the cursor at 25, one update queries indices 25 to 29 and then 0
            // to 6, leaving the cursor at 7.
            for (int q = 0; q < queriesThisUpdate && candidateTests < MaxCandidateTestsPerUpdate; q++)
            {
                SarissaTangleMember moving = members[state.ScanCursor];
                state.ScanCursor = (state.ScanCursor + 1) % memberCount;
                if (moving.Unit == null || !state.Indices.ContainsKey(moving.Unit))
                {
                    continue;
                }

                SarissaRig movingRig;
                if (!SarissaShaftContactRelief.TryGetRig(moving.Unit, out movingRig) || movingRig == null)
                {
                    continue;
                }

                Bounds movingShaftBounds;
                if (!TryGetShaftBounds(movingRig, out movingShaftBounds))
                {
                    continue;
                }

                // The grown private buffer is preferred. initialBuffer is only used if QueryBuffer
                // was never set.
                Collider[] buffer = state.QueryBuffer ?? initialBuffer;
                int hits = Physics.OverlapBoxNonAlloc(
                    movingShaftBounds.center,
                    movingShaftBounds.extents,
                    buffer,
                    Quaternion.identity,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                // A completely full buffer may mean hits were cut off. The old array is cleared, a
                // larger one is obtained through NextOverlapBufferSize, and the query is repeated,
                // stopping at MaximumOverlapBufferSize.
                while (hits >= buffer.Length && buffer.Length < MaximumOverlapBufferSize)
                {
                    System.Array.Clear(buffer, 0, buffer.Length);
                    buffer = new Collider[
                        SarissaShaftContactRules.NextOverlapBufferSize(
                            buffer.Length,
                            MaximumOverlapBufferSize)];
                    state.QueryBuffer = buffer;
                    hits = Physics.OverlapBoxNonAlloc(
                        movingShaftBounds.center,
                        movingShaftBounds.extents,
                        buffer,
                        Quaternion.identity,
                        ~0,
                        QueryTriggerInteraction.Ignore);
                }

                // Each slot is nulled after it is read, so the buffer holds no collider references
                // between queries.
                for (int h = 0; h < hits && candidateTests < MaxCandidateTestsPerUpdate; h++)
                {
                    Collider collider = buffer[h];
                    buffer[h] = null;
                    if (
                        collider == null
                        || !collider.enabled
                        || collider.isTrigger
                        || !collider.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // The hit must belong to another active sarissa member of the same team.
                    // Colliders of enemies, non-members and the moving unit itself are skipped.
                    Unit peer = collider.GetComponentInParent<Unit>();
                    if (
                        peer == null
                        || peer == moving.Unit
                        || !state.Indices.ContainsKey(peer)
                        || peer.Team != moving.Unit.Team)
                    {
                        continue;
                    }

                    SarissaRig peerRig;
                    if (!SarissaShaftContactRelief.TryGetRig(peer, out peerRig) || peerRig == null)
                    {
                        continue;
                    }

                    Collider[] movingShafts = movingRig.ShaftColliders;
                    for (int s = 0; s < movingShafts.Length && candidateTests < MaxCandidateTestsPerUpdate; s++)
                    {
                        Collider shaft = movingShafts[s];
                        // Each of the moving unit's shafts is tested only against hits whose world
                        // bounds it actually intersects, which avoids the precise penetration test
                        // for distant pairs.
                        if (shaft == null || !shaft.enabled || shaft.isTrigger || !shaft.bounds.Intersects(collider.bounds))
                        {
                            continue;
                        }

                        bool otherIsShaft =
                            SarissaShaftContactRelief.IsShaftCollider(peerRig, collider);
                        // The first three arguments are the constant true, so only otherIsShaft
                        // varies in this check.
                        if (
                            !SarissaShaftContactRules.IsFriendlyShaftContact(
                                true,
                                true,
                                true,
                                otherIsShaft))
                        {
                            continue;
                        }

                        // The budget is spent before AddContact runs, so pairs rejected inside
                        // AddContact still count against it.
                        candidateTests++;
                        AddContact(
                            state,
                            moving.Unit,
                            peer,
                            shaft,
                            collider,
                            otherIsShaft,
                            movingRig,
                            peerRig,
                            now);
                    }
                }

                // When the rule judges the overlap result incomplete for this buffer size, the
                // peer colliders cached on each rig are tested directly instead, while any test
                // budget remains.
                if (
                    SarissaShaftContactRules.ShouldUseCachedGeometryFallback(
                        hits,
                        buffer.Length,
                        MaximumOverlapBufferSize)
                    && candidateTests < MaxCandidateTestsPerUpdate)
                {
                    ScanCachedGeometry(
                        state,
                        moving.Unit,
                        movingRig,
                        movingShaftBounds,
                        now,
                        ref candidateTests);
                }
            }
        }

        /// <summary>
        /// Fallback that skips the physics query. Each of owner's shafts that touches ownerBounds
        /// is paired with every enabled, active, non-trigger collider in each allied member's
        /// UnitColliders whose bounds it intersects, and each pair goes through AddContact.
        /// </summary>
        private static void ScanCachedGeometry(
            FormationState state,
            Unit owner,
            SarissaRig rig,
            Bounds ownerBounds,
            float now,
            ref int candidateTests)
        {
            Collider[] movingShafts = rig.ShaftColliders;
            foreach (KeyValuePair<Unit, SarissaTangleMember> other in state.Members)
            {
                Unit peer = other.Key;
                if (
                    peer == owner
                    || peer.Team != owner.Team
                    || !SarissaShaftContactRelief.TryGetRig(peer, out SarissaRig peerRig)
                    || peerRig == null)
                {
                    continue;
                }

                Collider[] peerBodies = peerRig.UnitColliders;
                for (
                    int shaftIndex = 0;
                    shaftIndex < movingShafts.Length && candidateTests < MaxCandidateTestsPerUpdate;
                    shaftIndex++)
                {
                    Collider shaft = movingShafts[shaftIndex];
                    if (shaft == null || !shaft.enabled || !shaft.bounds.Intersects(ownerBounds))
                    {
                        continue;
                    }

                    for (
                        int bodyIndex = 0;
                        bodyIndex < peerBodies.Length && candidateTests < MaxCandidateTestsPerUpdate;
                        bodyIndex++)
                    {
                        Collider body = peerBodies[bodyIndex];
                        if (
                            body == null
                            || !body.enabled
                            || body.isTrigger
                            || !body.gameObject.activeInHierarchy
                            || !shaft.bounds.Intersects(body.bounds))
                        {
                            continue;
                        }

                        // UnitColliders may include shaft colliders, so the flag is worked out per
                        // collider and sets whether the crossed-shaft thresholds apply.
                        bool bodyIsShaft =
                            SarissaShaftContactRelief.IsShaftCollider(peerRig, body);
                        candidateTests++;
                        AddContact(
                            state,
                            owner,
                            peer,
                            shaft,
                            body,
                            bodyIsShaft,
                            rig,
                            peerRig,
                            now);
                    }
                }
            }
        }

        /// <summary>
        /// Records a new contact only if the pair hasn't been tested during this scan, passes the
        /// precise tangle test at the needed depth, isn't already stored, and there is room under
        /// MaxTrackedContacts. In every other case it returns without changing state.
        /// </summary>
        private static void AddContact(
            FormationState state,
            Unit owner,
            Unit peer,
            Collider shaft,
            Collider other,
            bool otherIsShaft,
            SarissaRig rig,
            SarissaRig peerRig,
            float now)
        {
            ColliderPair pair = new ColliderPair(shaft, other);
            // HashSet.Add returns false for a pair already tested this scan, so each pair is
            // evaluated at most once per update.
            if (!state.Seen.Add(pair))
            {
                return;
            }

            float depth;
            float axisDot;
            if (
                !IsTangleGeometry(
                    shaft,
                    other,
                    rig,
                    peerRig,
                    otherIsShaft,
                    out depth,
                    out axisDot)
                || depth < MinimumPenetration(otherIsShaft))
            {
                return;
            }

            Contact existing;
            // An existing entry is left alone, so its StartedAt and cooldown are not reset by
            // being found again.
            if (state.Contacts.TryGetValue(pair, out existing))
            {
                return;
            }

            if (state.Contacts.Count >= MaxTrackedContacts)
            {
                return;
            }

            // TryGetValue leaves 0 when no cooldown is stored, so the new contact can be confirmed
            // as soon as its time window passes.
            float cooldownUntil;
            state.Cooldowns.TryGetValue(pair, out cooldownUntil);
            // ShaftOwner is owner for shaft-into-body contacts and null for crossed shafts.
            // BuildActions uses it as the preferred flag in ConsiderHelper.
            state.Contacts.Add(
                pair,
                new Contact
                {
                    First = shaft,
                    Second = other,
                    FirstOwner = owner,
                    SecondOwner = peer,
                    ShaftOwner = otherIsShaft ? null : owner,
                    BothShafts = otherIsShaft,
                    StartedAt = now,
                    CooldownUntil = cooldownUntil,
                });
        }

        /// <summary>
        /// Precise overlap test for two colliders, using their current transforms. It outputs
        /// penetration depth and, for crossed shafts, the absolute dot product of the two rigs'
        /// ShaftAxis. The final decision is delegated to ShouldConsiderTangleContact.
        /// </summary>
        private static bool IsTangleGeometry(
            Collider first,
            Collider second,
            SarissaRig firstRig,
            SarissaRig secondRig,
            bool bothShafts,
            out float depth,
            out float axisDot)
        {
            depth = 0f;
            axisDot = 1f;
            if (
                first == null
                || second == null
                || !first.enabled
                || !second.enabled
                || first.isTrigger
                || second.isTrigger
                || !first.gameObject.activeInHierarchy
                || !second.gameObject.activeInHierarchy)
            {
                return false;
            }

            // Pairs whose collision is disabled, either per pair or by layer, are rejected here.
            // The flag passed to the rule below is therefore always false.
            bool ignoresGeometry =
                Physics.GetIgnoreCollision(first, second)
                || Physics.GetIgnoreLayerCollision(first.gameObject.layer, second.gameObject.layer);
            if (ignoresGeometry)
            {
                return false;
            }

            // Depth is the separation distance reported by ComputePenetration, and stays 0 when
            // the colliders don't overlap.
            bool touching = Physics.ComputePenetration(
                first,
                first.transform.position,
                first.transform.rotation,
                second,
                second.transform.position,
                second.transform.rotation,
                out _,
                out depth);
            // axisDot keeps its default of 1 for shaft-into-body contacts, because only crossed
            // shafts compare axes.
            if (bothShafts)
            {
                axisDot = Mathf.Abs(Vector3.Dot(firstRig.ShaftAxis, secondRig.ShaftAxis));
            }

            return SarissaShaftContactRules.ShouldConsiderTangleContact(
                ignoresGeometry,
                touching,
                depth,
                bothShafts,
                axisDot,
                ParallelAxisDot,
                MinimumPenetration(bothShafts));
        }

        private static float MinimumPenetration(bool bothShafts)
        {
            return bothShafts ? MinimumCrossedShaftPenetration : MinimumBodyShaftPenetration;
        }

        private static float ConfirmSecondsFor(Contact contact)
        {
            return contact.BothShafts ? CrossedShaftConfirmSeconds : ConfirmSeconds;
        }

        /// <summary>
        /// Merges the world bounds of every enabled, active, non-trigger shaft into one
        /// axis-aligned box, which is why the query uses an identity rotation. Returns false when
        /// no shaft qualifies, and the unit is then not queried.
        /// </summary>
        private static bool TryGetShaftBounds(SarissaRig rig, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool initialized = false;
            Collider[] shafts = rig.ShaftColliders;
            for (int i = 0; i < shafts.Length; i++)
            {
                Collider shaft = shafts[i];
                if (shaft == null || !shaft.enabled || shaft.isTrigger || !shaft.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!initialized)
                {
                    bounds = shaft.bounds;
                    initialized = true;
                    continue;
                }

                bounds.Encapsulate(shaft.bounds);
            }

            return initialized;
        }

        /// <summary>
        /// Groups units linked by confirmed, non-cooling contacts and by active lifts into
        /// union-find components. It then ends or keeps lifts, picks one helper per component,
        /// starts lifts where needed, and adds one action per selected component.
        /// </summary>
        private static void BuildActions(
            FormationState state,
            int count,
            float now,
            List<SarissaTangleAction> actions)
        {
            state.Seen.Clear();
            // Every member starts as its own root with no contact, not suppressed, and no
            // selection.
            for (int i = 0; i < count; i++)
            {
                state.Parent[i] = i;
                state.HasContact[i] = false;
                state.Suppressed[i] = false;
                state.SelectedHelper[i] = null;
                state.SelectedPartner[i] = null;
                state.SelectedScore[i] = int.MaxValue;
                state.SelectedSlot[i] = int.MaxValue;
            }

            // First pass: only contacts past their confirmation window and not cooling join their
            // two owners.
            foreach (KeyValuePair<ColliderPair, Contact> pair in state.Contacts)
            {
                Contact contact = pair.Value;
                if (
                    !SarissaShaftContactRules.HasSustainedContact(
                        now - contact.StartedAt,
                        ConfirmSecondsFor(contact))
                    || contact.CooldownUntil > now
                    || !state.Indices.TryGetValue(contact.FirstOwner, out int first)
                    || !state.Indices.TryGetValue(contact.SecondOwner, out int second))
                {
                    continue;
                }

                Union(state.Parent, first, second);
            }

            // Checks existing lifts. A lift is dropped if its units left, its helper is no longer
            // eligible or is returning, or its rig is gone.
            state.RemoveLifts.Clear();
            foreach (KeyValuePair<Unit, Lift> lift in state.Lifts)
            {
                Lift activeLift = lift.Value;
                SarissaTangleMember helperMember;
                SarissaTangleMember partnerMember;
                if (
                    !TryGetMember(state, activeLift.Helper, out helperMember)
                    || !TryGetMember(state, activeLift.Partner, out partnerMember)
                    || !helperMember.IsLiftEligible
                    || helperMember.IsReturning)
                {
                    state.RemoveLifts.Add(lift.Key);
                    continue;
                }

                SarissaRig helperRig;
                if (
                    !SarissaShaftContactRelief.TryGetRig(activeLift.Helper, out helperRig)
                    || helperRig == null)
                {
                    state.RemoveLifts.Add(lift.Key);
                    continue;
                }

                bool helperStillContacts = HasConfirmedContact(
                    state,
                    activeLift.Helper,
                    now);
                // A lift with no recorded cause has null colliders here, so this is false for it.
                bool causeIgnoresGeometry = activeLift.Cause.First != null
                    && activeLift.Cause.Second != null
                    && Physics.GetIgnoreCollision(activeLift.Cause.First, activeLift.Cause.Second);
                bool keepLift = SarissaShaftContactRules.ShouldKeepTangleLift(
                    true,
                    causeIgnoresGeometry,
                    helperStillContacts,
                    now - activeLift.StartedAt,
                    helperRig.CurrentAngle,
                    MinimumLiftSeconds,
                    LiftReleaseAngle,
                    MaximumLiftSeconds);
                if (!keepLift)
                {
                    // A lift that ran for the full MaximumLiftSeconds cools every contact in its
                    // component and suppresses that root for this update. For a lift started at
                    // 3.00 and checked at 4.10, elapsed 1.10 is at least 1.05, so the group is
                    // held until 4.75.
                    if (
                        now - activeLift.StartedAt >= MaximumLiftSeconds
                        && state.Indices.TryGetValue(activeLift.Helper, out int timedOutHelper))
                    {
                        int root = Find(state.Parent, timedOutHelper);
                        CoolComponentContacts(
                            state,
                            root,
                            state.Parent,
                            state.Indices,
                            now + RetriggerCooldownSeconds);
                        state.Suppressed[root] = true;
                    }

                    // Every lift that ends puts its cause pair on cooldown, so the same contact
                    // cannot start a new lift right away.
                    state.Cooldowns[activeLift.Cause] = now + RetriggerCooldownSeconds;
                    if (state.Contacts.TryGetValue(activeLift.Cause, out Contact causeContact))
                    {
                        causeContact.CooldownUntil = System.Math.Max(
                            causeContact.CooldownUntil,
                            now + RetriggerCooldownSeconds);
                    }

                    state.RemoveLifts.Add(lift.Key);
                    continue;
                }

                // A lift that is kept holds its helper and partner in one component, even if the
                // contact that linked them has been pruned.
                if (
                    state.Indices.TryGetValue(activeLift.Helper, out int helper)
                    && state.Indices.TryGetValue(activeLift.Partner, out int partner))
                {
                    Union(state.Parent, helper, partner);
                }
            }

            // Lifts rejected above are removed now so they don't take part in helper selection.
            // The list is then reused for the later removals.
            for (int i = 0; i < state.RemoveLifts.Count; i++)
            {
                state.Lifts.Remove(state.RemoveLifts[i]);
            }

            // Second pass over the same confirmed contacts. Each contact marks its component as
            // tangled unless the component was suppressed, and offers both owners as helper
            // candidates.
            foreach (KeyValuePair<ColliderPair, Contact> pair in state.Contacts)
            {
                Contact contact = pair.Value;
                if (
                    !SarissaShaftContactRules.HasSustainedContact(
                        now - contact.StartedAt,
                        ConfirmSecondsFor(contact))
                    || contact.CooldownUntil > now
                    || !state.Indices.TryGetValue(contact.FirstOwner, out int first)
                    || !state.Indices.TryGetValue(contact.SecondOwner, out int second))
                {
                    continue;
                }

                // Roots can change once ConsiderHelper is called, so the component is found after
                // all unions have been done.
                int root = Find(state.Parent, first);
                if (state.Suppressed[root])
                {
                    continue;
                }

                state.HasContact[root] = true;
                ConsiderHelper(
                    state,
                    root,
                    contact.FirstOwner,
                    contact.SecondOwner,
                    contact.ShaftOwner == contact.FirstOwner);
                ConsiderHelper(
                    state,
                    root,
                    contact.SecondOwner,
                    contact.FirstOwner,
                    contact.ShaftOwner == contact.SecondOwner);
            }

            // A unit already lifting is given score -1, so it keeps its role unless a candidate
            // scored lower. Ties go to the lower SlotId.
            foreach (KeyValuePair<Unit, Lift> lift in state.Lifts)
            {
                if (!state.Indices.TryGetValue(lift.Value.Helper, out int index))
                {
                    continue;
                }

                int root = Find(state.Parent, index);
                SarissaRig helperRig;
                if (
                    !SarissaShaftContactRelief.TryGetRig(lift.Value.Helper, out helperRig)
                    || helperRig == null)
                {
                    continue;
                }

                SarissaTangleMember helperMember;
                if (!TryGetMember(state, lift.Value.Helper, out helperMember))
                {
                    continue;
                }

                int slot = helperMember.SlotId;
                int score = -1;
                if (score < state.SelectedScore[root]
                    || (score == state.SelectedScore[root] && slot < state.SelectedSlot[root]))
                {
                    state.SelectedScore[root] = score;
                    state.SelectedSlot[root] = slot;
                    state.SelectedHelper[root] = lift.Value.Helper;
                    state.SelectedPartner[root] = lift.Value.Partner;
                }
            }

            // Only roots with a confirmed contact or a lifting member produce an action.
            // Suppressed roots with no kept lift are skipped because neither flag was set for
            // them.
            for (int index = 0; index < count; index++)
            {
                if (
                    Find(state.Parent, index) != index
                    || (!state.HasContact[index] && state.SelectedHelper[index] == null))
                {
                    continue;
                }

                Unit helper = state.SelectedHelper[index];
                Unit partner = state.SelectedPartner[index];
                // ChooseHelperForComponent reads the same selection slots, so an unselected
                // component yields no action.
                if (helper == null)
                {
                    helper = ChooseHelperForComponent(state, index, out partner);
                    if (helper == null)
                    {
                        continue;
                    }
                }

                Lift activeLift;
                // A newly chosen helper gets a fresh lift starting now, with its cause taken from
                // the confirmed contacts it shares with the partner.
                if (!state.Lifts.TryGetValue(helper, out activeLift))
                {
                    ColliderPair cause = FindCause(state, helper, partner, now);
                    state.Lifts[helper] = new Lift
                    {
                        Helper = helper,
                        Partner = partner,
                        Cause = cause,
                        StartedAt = now,
                    };
                }
                else
                {
                    // When the chosen helper is already lifting, other lifts in the same component
                    // are marked for removal, leaving one lifter per group.
                    foreach (KeyValuePair<Unit, Lift> otherLift in state.Lifts)
                    {
                        if (
                            otherLift.Key == helper
                            || !state.Indices.TryGetValue(otherLift.Key, out int otherIndex)
                            || Find(state.Parent, otherIndex) != index)
                        {
                            continue;
                        }

                        state.RemoveLifts.Add(otherLift.Key);
                    }
                }

                actions.Add(
                    new SarissaTangleAction
                    {
                        Helper = helper,
                        Partner = partner,
                        LiftAngle = LiftAngle,
                    });
            }

            // Removing a key that is already gone does nothing, so entries left in the list from
            // the earlier pass do no harm.
            for (int i = 0; i < state.RemoveLifts.Count; i++)
            {
                state.Lifts.Remove(state.RemoveLifts[i]);
            }
        }

        /// <summary>
        /// Offers one unit as its component's helper. A lower preference score wins, and ties go to
        /// the smaller SlotId. For example, with score 2 and slot 5 already held, a candidate with
        /// score 2 and slot 3 replaces it, but one with score 2 and slot 5 does not.
        /// </summary>
        private static void ConsiderHelper(
            FormationState state,
            int root,
            Unit unit,
            Unit partner,
            bool preferred)
        {
            SarissaTangleMember member;
            if (!TryGetMember(state, unit, out member))
            {
                return;
            }

            int score = SarissaShaftContactRules.HelperPreferenceScore(
                member.IsLiftEligible,
                member.IsReturning,
                member.IsFighting,
                preferred);
            // int.MaxValue from the scoring rule means the unit cannot help, and it also equals
            // the reset value, so it could never win.
            if (score == int.MaxValue)
            {
                return;
            }

            if (
                score > state.SelectedScore[root]
                || (score == state.SelectedScore[root] && member.SlotId >= state.SelectedSlot[root]))
            {
                return;
            }

            state.SelectedScore[root] = score;
            state.SelectedSlot[root] = member.SlotId;
            state.SelectedHelper[root] = unit;
            state.SelectedPartner[root] = partner;
        }

        private static Unit ChooseHelperForComponent(FormationState state, int root, out Unit partner)
        {
            partner = state.SelectedPartner[root];
            return state.SelectedHelper[root];
        }

        /// <summary>
        /// Returns the key of the first confirmed, non-cooling contact between helper and partner,
        /// in either owner order. If none exists, it returns the default pair, whose colliders are
        /// null.
        /// </summary>
        private static ColliderPair FindCause(
            FormationState state,
            Unit helper,
            Unit partner,
            float now)
        {
            foreach (KeyValuePair<ColliderPair, Contact> pair in state.Contacts)
            {
                Contact contact = pair.Value;
                if (
                    now - contact.StartedAt < ConfirmSecondsFor(contact)
                    || contact.CooldownUntil > now)
                {
                    continue;
                }

                if (
                    (contact.FirstOwner == helper && contact.SecondOwner == partner)
                    || (contact.FirstOwner == partner && contact.SecondOwner == helper))
                {
                    return pair.Key;
                }
            }

            return default(ColliderPair);
        }

        /// <summary>
        /// Reports whether the unit is an owner of any contact past its confirmation window and not
        /// cooling. It decides whether a lifting helper still counts as tangled.
        /// </summary>
        private static bool HasConfirmedContact(FormationState state, Unit owner, float now)
        {
            foreach (Contact contact in state.Contacts.Values)
            {
                if (contact.FirstOwner != owner && contact.SecondOwner != owner)
                {
                    continue;
                }

                if (
                    SarissaShaftContactRules.HasSustainedContact(
                        now - contact.StartedAt,
                        ConfirmSecondsFor(contact))
                    && contact.CooldownUntil <= now)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Raises the cooldown of every contact whose two owners both fall in the given component.
        /// The new deadline is also stored in Cooldowns, so a contact that is pruned and found
        /// again inherits it.
        /// </summary>
        private static void CoolComponentContacts(
            FormationState state,
            int root,
            int[] parent,
            Dictionary<Unit, int> indices,
            float until)
        {
            foreach (KeyValuePair<ColliderPair, Contact> pair in state.Contacts)
            {
                int first;
                int second;
                if (
                    !indices.TryGetValue(pair.Value.FirstOwner, out first)
                    || !indices.TryGetValue(pair.Value.SecondOwner, out second)
                    || Find(parent, first) != root
                    || Find(parent, second) != root)
                {
                    continue;
                }

                // Max keeps any longer cooldown the contact already had.
                pair.Value.CooldownUntil = System.Math.Max(pair.Value.CooldownUntil, until);
                state.Cooldowns[pair.Key] = pair.Value.CooldownUntil;
            }
        }

        private static bool TryGetMember(
            FormationState state,
            Unit unit,
            out SarissaTangleMember member)
        {
            return state.Members.TryGetValue(unit, out member);
        }

        /// <summary>
        /// Drops deadlines that have passed, using the same deferred removal as RefreshContacts. A
        /// deadline equal to now counts as expired.
        /// </summary>
        private static void RemoveExpiredCooldowns(FormationState state, float now)
        {
            state.RemoveCooldowns.Clear();
            foreach (KeyValuePair<ColliderPair, float> cooldown in state.Cooldowns)
            {
                if (cooldown.Value <= now)
                {
                    state.RemoveCooldowns.Add(cooldown.Key);
                }
            }

            for (int i = 0; i < state.RemoveCooldowns.Count; i++)
            {
                state.Cooldowns.Remove(state.RemoveCooldowns[i]);
            }
        }

        /// <summary>
        /// Grows all scratch arrays together to the same power-of-two-style capacity with a floor
        /// of 16. For example, 40 members grow 16 to 32 to 64. Old contents are not copied because
        /// BuildActions rewrites every slot it uses.
        /// </summary>
        private static void EnsureCapacity(FormationState state, int count)
        {
            if (state.Parent.Length >= count)
            {
                return;
            }

            int capacity = state.Parent.Length;
            while (capacity < count)
            {
                capacity = System.Math.Max(capacity * 2, 16);
            }

            state.Parent = new int[capacity];
            state.HasContact = new bool[capacity];
            state.Suppressed = new bool[capacity];
            state.SelectedHelper = new Unit[capacity];
            state.SelectedPartner = new Unit[capacity];
            state.SelectedSlot = new int[capacity];
            state.SelectedScore = new int[capacity];
        }

        /// <summary>
        /// Union-find root lookup with path compression. With parent [0,0,1], Find(2) returns 0 and
        /// sets parent[2] to 0, so later lookups take one step.
        /// </summary>
        private static int Find(int[] parent, int index)
        {
            int root = index;
            while (parent[root] != root)
            {
                root = parent[root];
            }

            while (parent[index] != index)
            {
                int next = parent[index];
                parent[index] = root;
                index = next;
            }

            return root;
        }

        /// <summary>
        /// Attaches the second root under the first. Repeated or self unions do nothing.
        /// </summary>
        private static void Union(int[] parent, int first, int second)
        {
            int firstRoot = Find(parent, first);
            int secondRoot = Find(parent, second);
            if (firstRoot != secondRoot)
            {
                parent[secondRoot] = firstRoot;
            }
        }

        /// <summary>
        /// Forgets contacts, lifts and cooldowns but keeps the members, buffers and scratch arrays.
        /// </summary>
        private static void ClearContactsAndLifts(FormationState state)
        {
            state.Contacts.Clear();
            state.Lifts.Clear();
            state.Cooldowns.Clear();
        }

        /// <summary>
        /// Resets one formation's tracking and scan position while keeping its entry and buffers.
        /// Unknown IDs are ignored.
        /// </summary>
        internal static void ClearForFormation(int formationId)
        {
            FormationState state;
            if (!Formations.TryGetValue(formationId, out state))
            {
                return;
            }

            ClearContactsAndLifts(state);
            state.Members.Clear();
            state.Indices.Clear();
            state.Seen.Clear();
            state.ScanCursor = 0;
        }

        /// <summary>
        /// Drops every formation entry, including its buffers, so the next Update for any ID starts
        /// from new state.
        /// </summary>
        internal static void ClearAll()
        {
            Formations.Clear();
        }
    }
}
