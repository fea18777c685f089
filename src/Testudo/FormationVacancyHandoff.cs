/*
 * Opens temporary sideways lanes in a formation. Each call first re-checks the existing yield
 * groups and keeps or releases them, then scans a few far-from-home members for a settled teammate
 * standing on their route home and shifts that teammate's row aside. State between calls lives in
 * caller-owned dictionaries keyed by member key (blocker to seeker, start time, side sign) and in
 * a scan cursor passed by reference; offsets is cleared and rebuilt on every call, so only live
 * yields carry a displacement. FindCorridorBlocker picks the blocker, ChooseShiftFlank and
 * InferSidePitch read the row layout to choose a side, FlankClear checks the landing spot, and
 * AddShiftChain writes the records. Scratch collections are static and shared, so calls must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Testudo
{
    // View-level hand-off around a blocked row. The strict queue is formation<->order state;
    // this only bends render offsets so the nearest team member nods into a pocket beside
    // the blocked one. It never writes /tc targets and expires after a bounded yield.
    internal static class FormationVacancyHandoff
    {
        /// <summary>
        /// Per-frame snapshot of one formation member; Resolve only reads these values and reports
        /// its results through the dictionaries it is given.
        /// </summary>
        internal struct Member
        {
            /// <summary>
            /// Identity used to match members across frames; every state dictionary is keyed by it,
            /// so it must stay stable while a yield is live.
            /// </summary>
            internal int Key;
            internal Vector3 Position;
            // Target position the member is heading for.
            internal Vector3 Home;
            /// <summary>
            /// Required for a member to become a seeker, a blocker or part of a shifted chain.
            /// </summary>
            internal bool CanMove;
            /// <summary>
            /// A live yield survives when either this or CanMove is true; only when both are false
            /// is the group released.
            /// </summary>
            internal bool CanResume;
        }

        // Bounded fallback only. Ordinary passing is released as soon as the seeker has
        // moved past its blockers; this timeout merely prevents an unbounded queue if
        // coordinates refuse to advance.
        private const float MaxYieldSeconds = 2.5f;
        /// <summary>
        /// Caps how far ahead along the route home a blocker is searched, so a long march only
        /// considers teammates close in front.
        /// </summary>
        private const float LocalLookahead = 2.6f;
        /// <summary>
        /// Serves both as the front-back band that counts as the same row and as the snap tolerance
        /// onto the inferred lateral grid.
        /// </summary>
        private const float RowTolerance = 0.38f;
        /// <summary>
        /// Limits how many eligible seekers one call examines, whether or not they find a blocker.
        /// </summary>
        private const int CandidateSeekerBudget = 4;
        /// <summary>
        /// Reused scratch list; in validation it first holds indices of blockers to keep, then keys
        /// to remove.
        /// </summary>
        private static readonly List<int> RemoveBuffer = new List<int>();
        /// <summary>
        /// Key to list index, rebuilt at the start of each Resolve; Find reads it.
        /// </summary>
        private static readonly Dictionary<int, int> IndexByKey = new Dictionary<int, int>();
        /// <summary>
        /// Members already claimed this call, as seeker, shifted blocker or released member; none
        /// may be claimed again until the next call.
        /// </summary>
        private static readonly HashSet<int> ReservedKeys = new HashSet<int>();
        /// <summary>
        /// Members freed this call; they are kept out of new seeking until the next call.
        /// </summary>
        private static readonly HashSet<int> ReleasedKeys = new HashSet<int>();
        private static readonly List<int> LeaseSeekers = new List<int>();
        /// <summary>
        /// Occupancy cells by lateral step from the blocker's home: 0 empty, 1 movable and settled,
        /// 2 occupied but not movable; index 0 is unused.
        /// </summary>
        private static int[] PositiveCells = new int[0];
        private static int[] NegativeCells = new int[0];

        /// <summary>
        /// activeYields maps blocker key to seeker key, yieldSince holds each blocker's start time
        /// and yieldSides its side sign, all kept by the caller between calls; offsets is output
        /// only. The distances come in unclamped and are sanitised below.
        /// </summary>
        internal static void Resolve(
            IList<Member> members,
            IDictionary<int, int> activeYields,
            IDictionary<int, float> yieldSince,
            IDictionary<int, int> yieldSides,
            IDictionary<int, Vector3> offsets,
            ref int scanCursor,
            float bodyClearance,
            float yieldDistance,
            float slotSpacing,
            float activationDistance,
            float enterDistance,
            float releaseDistance,
            float now)
        {
            if (members == null || activeYields == null || yieldSince == null ||
                yieldSides == null || offsets == null)
            {
                throw new ArgumentNullException();
            }
            offsets.Clear();
            // Floors keep distances positive so the later divisions and comparisons stay
            // meaningful; the shift is always at least 0.20 wider than a body.
            bodyClearance = Mathf.Max(0.05f, bodyClearance);
            yieldDistance = Mathf.Max(bodyClearance + 0.20f, yieldDistance);
            slotSpacing = Mathf.Max(0.10f, slotSpacing);
            // With a non-negative enterDistance, a member close enough to count as settled is
            // never far enough to be a seeker.
            activationDistance = Mathf.Max(enterDistance, activationDistance);
            enterDistance = Mathf.Max(0f, enterDistance);
            // Keeps release strictly below activation, leaving a band between them. Example:
            // activation 1.0 and release 2.0 give a release of 0.95, so a seeker freed at 0.95
            // cannot start a new job until it is more than 1.0 away again.
            releaseDistance = Mathf.Clamp(releaseDistance, 0.05f, Mathf.Max(0.05f, activationDistance - 0.05f));
            int count = members.Count;
            // With no members, every stored yield is dropped, since none of its keys can be found
            // any more.
            if (count == 0)
            {
                Clear(activeYields, yieldSince, yieldSides);
                return;
            }
            IndexByKey.Clear();
            // If a key repeats in the list, the last index wins.
            for (int i = 0; i < count; i++) IndexByKey[members[i].Key] = i;
            ReservedKeys.Clear();
            ReleasedKeys.Clear();

            // 1) Validate active yields. One seeker can be blocked by several soldiers at
            // once, so all blockers yielding to the same seeker are checked together. The
            // whole group is released as soon as any of them is no longer valid.
            int activeRecords = 0;
            LeaseSeekers.Clear();
            // Yields are grouped by seeker because a group is kept or released as a whole.
            foreach (KeyValuePair<int, int> record in activeYields)
            {
                // Collect each seeker only once; several blocker records can point to it.
                if (!LeaseSeekers.Contains(record.Value)) LeaseSeekers.Add(record.Value);
            }
            for (int li = 0; li < LeaseSeekers.Count; li++)
            {
                int seekerKey = LeaseSeekers[li];
                int si = Find(members, seekerKey);
                bool invalid = si < 0;
                RemoveBuffer.Clear();
                if (!invalid)
                {
                    Member seeker = members[si];
                    // A seeker that cannot move or resume, or that is already within
                    // releaseDistance of home, ends its group.
                    invalid = (!seeker.CanMove && !seeker.CanResume) ||
                              FlatDistance(seeker.Position, seeker.Home) <= releaseDistance;
                    foreach (KeyValuePair<int, int> record in activeYields)
                    {
                        if (record.Value != seekerKey) continue;
                        int bi = Find(members, record.Key);
                        float since;
                        // A missing start time counts as expired. Example: a start at 10.0 and now
                        // at 12.5 gives 2.5, which reaches MaxYieldSeconds and releases the group.
                        if (bi < 0 || !yieldSince.TryGetValue(record.Key, out since) ||
                            now - since >= MaxYieldSeconds)
                        {
                            invalid = true;
                            break;
                        }
                        Member blocker = members[bi];
                        // The group also ends once the seeker is more than a body clearance past
                        // any one of its blockers.
                        if (!blocker.CanMove && !blocker.CanResume || HasPassed(seeker, blocker, bodyClearance))
                        {
                            invalid = true;
                            break;
                        }
                        RemoveBuffer.Add(bi);
                    }
                }
                if (invalid)
                {
                    // The buffer held kept indices; it is reused for the keys to delete, which are
                    // collected first so the dictionary is not changed while it is enumerated.
                    RemoveBuffer.Clear();
                    foreach (KeyValuePair<int, int> record in activeYields)
                    {
                        if (record.Value == seekerKey) RemoveBuffer.Add(record.Key);
                    }
                    for (int r = 0; r < RemoveBuffer.Count; r++)
                    {
                        int blockerKey = RemoveBuffer[r];
                        activeYields.Remove(blockerKey);
                        yieldSince.Remove(blockerKey);
                        yieldSides.Remove(blockerKey);
                        // Released blockers get no offset this call, so they return straight to
                        // their slot, and they cannot be re-shifted before the next call.
                        ReservedKeys.Add(blockerKey);
                        ReleasedKeys.Add(blockerKey);
                    }
                    // A seeker that has left the list has no index and needs no reservation.
                    if (si >= 0)
                    {
                        ReservedKeys.Add(seekerKey);
                        ReleasedKeys.Add(seekerKey);
                    }
                    continue;
                }

                // For a group that is still valid, offsets are recomputed from the seeker's
                // current route using the stored sign, so the pocket turns as the seeker does; a
                // missing sign falls back to +1.
                Member activeSeeker = members[si];
                for (int r = 0; r < RemoveBuffer.Count; r++)
                {
                    Member b = members[RemoveBuffer[r]];
                    int bSign;
                    if (!yieldSides.TryGetValue(b.Key, out bSign)) bSign = 1;
                    offsets[b.Key] = Flat(SideOf(activeSeeker, bSign) * yieldDistance);
                    ReservedKeys.Add(b.Key);
                }
                ReservedKeys.Add(seekerKey);
                // Counts seeker groups, both kept and new, against the per-call cap below.
                activeRecords++;
            }

            int inspected = 0;
            int candidateSeekers = 0;
            // Normalises the cursor into range even if it is negative or stale. Example: cursor -1
            // with 5 members gives 4; cursor 12 gives 2.
            int starting = ((scanCursor % count) + count) % count;
            // A vacancy can be adjacent to a whole file, not only centred behind one
            // person. Group the contiguous downstream blockers instead of assuming a
            // single-cell corridor so a wide chain shifts as one measured pocket.
            const int maxSeekerGroupsPerFrame = 3;
            // If validation already kept three groups, the scan does nothing and the cursor is
            // left as it was.
            for (int probe = 0; probe < count &&
                 candidateSeekers < CandidateSeekerBudget && activeRecords < maxSeekerGroupsPerFrame;
                 probe++)
            {
                int candidateIndex = (starting + probe) % count;
                inspected = probe + 1;
                Member seeker = members[candidateIndex];
                // Only movable members that were not claimed or released this call, and are
                // farther than activationDistance from home, count as seekers.
                if (!seeker.CanMove || ReservedKeys.Contains(seeker.Key) ||
                    ReleasedKeys.Contains(seeker.Key) ||
                    FlatDistance(seeker.Position, seeker.Home) <= activationDistance) continue;
                candidateSeekers++;
                // The next refresh continues after this seeker, so later teammates are
                // considered too.
                scanCursor = (candidateIndex + 1) % count;
                // Blockers are chosen among members settled within enterDistance of their own
                // home.
                int blocker = FindCorridorBlocker(members, candidateIndex, bodyClearance,
                                                  enterDistance, ReservedKeys);
                if (blocker < 0) continue;
                int sign, chainLength;
                float pitch;
                // Returns the side sign, how many row neighbours must move with the blocker, and
                // the lateral spacing of the row.
                if (!ChooseShiftFlank(members, blocker, candidateIndex, bodyClearance,
                                      yieldDistance, slotSpacing, enterDistance, ReservedKeys,
                                      out sign, out chainLength, out pitch))
                {
                    continue;
                }
                // The same signed side vector is used by AddShiftChain for both the row test and
                // the offset, so the chain and its displacement agree.
                Vector3 side = SideOf(seeker, sign);
                // Active jobs share this per-frame budget, so a large breakdown cannot do
                // unbounded path work in one frame.
                if (AddShiftChain(
                    members, blocker, candidateIndex, seeker.Key, sign, activeYields, yieldSince, yieldSides,
                    offsets, side, yieldDistance, pitch, chainLength, enterDistance, now, ReservedKeys) > 0)
                {
                    // Only a seeker that actually shifted someone is reserved and counted; a
                    // failed attempt still used up one slot of the seeker budget.
                    ReservedKeys.Add(seeker.Key);
                    activeRecords++;
                }
            }
            // No candidate was found: skip past the inspected teammates on the next refresh.
            if (candidateSeekers == 0)
            {
                // Example: starting at 2 with all 5 members inspected gives 2 again, so a full
                // fruitless pass leaves the cursor where it began.
                scanCursor = (starting + inspected) % count;
            }
        }

        /// <summary>
        /// Find the settled teammate nearest along the seeker's route to its home that
        /// stands within the body clearance of that route. Never returns the seeker itself.
        /// </summary>
        private static int FindCorridorBlocker(IList<Member> members, int seekerIndex,
                                              float clearance, float settled,
                                              ISet<int> reserved)
        {
            Member seeker = members[seekerIndex];
            // Project the queue corridor onto the member's home route instead of its
            // current facing, so lateral wander does not change the corridor.
            Vector3 toHome = Flat(seeker.Home - seeker.Position);
            // A seeker already on its home point has no route, so it can have no blocker.
            float homeDistance = toHome.magnitude;
            if (homeDistance <= 0.001f) return -1;
            Vector3 route = toHome / homeDistance;
            float corridor = Mathf.Min(homeDistance, LocalLookahead);
            int best = -1;
            float bestForward = float.PositiveInfinity;
            for (int i = 0; i < members.Count; i++)
            {
                if (i == seekerIndex) continue;
                Member candidate = members[i];
                if (!candidate.CanMove || reserved.Contains(candidate.Key) || FlatDistance(candidate.Position, candidate.Home) > settled) continue;
                float forward = Vector3.Dot(Flat(candidate.Position - seeker.Position), route);
                // Candidates up to one clearance behind the seeker or past the corridor end still
                // count, so a body overlapping either end is not missed.
                if (forward < -clearance || forward > corridor + clearance) continue;
                // The lateral test measures against the nearest point on the clamped route
                // segment. Example: seeker at the origin heading to (0,0,5) with clearance 0.5: a
                // teammate at (0.3,0,1.5) is 0.3 from the route and is accepted; one at (0,0,3.2)
                // lies beyond 2.6+0.5 and is skipped.
                Vector3 onRoute = seeker.Position + route * Mathf.Clamp(forward, 0f, corridor);
                if (FlatDistance(candidate.Position, onRoute) > clearance) continue;
                // Choose the smallest queue coordinate; ties go to the lower key so the
                // choice stays stable between frames.
                if (forward < bestForward ||
                    (Mathf.Abs(forward - bestForward) < 0.001f &&
                     (best < 0 || candidate.Key < members[best].Key)))
                {
                    bestForward = forward;
                    best = i;
                }
            }
            return best;
        }

        private static bool ChooseShiftFlank(IList<Member> members, int blockerIndex,
                                             int seekerIndex, float clearance,
                                             float shiftDistance, float spacingHint,
                                             float settled, ISet<int> reserved,
                                             out int sign, out int chainLength, out float pitch)
        {
            Member blocker = members[blockerIndex];
            Member seeker = members[seekerIndex];
            // Row geometry is measured along the seeker's route home; for a route along +z the
            // cross product gives +x as the positive side.
            Vector3 route = Flat(seeker.Home - seeker.Position).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, route).normalized;
            // A zero route gives a zero side, so a fixed axis is used instead.
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            pitch = InferSidePitch(members, blocker, route, side, spacingHint);
            // Two spare cells leave room for steps up to count+1; steps past the array are
            // ignored.
            EnsureCells(members.Count + 2);
            Array.Clear(PositiveCells, 0, PositiveCells.Length);
            Array.Clear(NegativeCells, 0, NegativeCells.Length);
            for (int i = 0; i < members.Count; i++)
            {
                // Rows are built from home positions around the blocker's home, so members still
                // on the move are placed where they belong, not where they stand.
                if (i == blockerIndex || i == seekerIndex) continue;
                Member candidate = members[i];
                Vector3 offset = Flat(candidate.Home - blocker.Home);
                float lateral = Vector3.Dot(offset, side);
                if (Mathf.Abs(Vector3.Dot(offset, route)) > RowTolerance) continue;
                // Snaps each row member to a whole number of pitches; anyone between grid points
                // or at step 0 is ignored.
                int step = Mathf.RoundToInt(lateral / pitch);
                if (Mathf.Abs(lateral - step * pitch) > RowTolerance) continue;
                int value = candidate.CanMove && !reserved.Contains(candidate.Key) &&
                            FlatDistance(candidate.Position, candidate.Home) <= settled ? 1 : 2;
                if (step > 0 && step < PositiveCells.Length) PositiveCells[step] = value;
                else if (step < 0 && -step < NegativeCells.Length) NegativeCells[-step] = value;
            }
            // A side counts as clear when the run from step 1 outwards is all movable up to the
            // first empty cell. Example: cells 1,1,0,2 give a chain of 2; cells 1,2 give -1 and
            // that side is ruled out.
            int plus = ContiguousMovable(PositiveCells);
            int minus = ContiguousMovable(NegativeCells);
            bool plusClear = plus >= 0;
            bool minusClear = minus >= 0;
            if (!plusClear && !minusClear)
            {
                sign = 0;
                chainLength = 0;
                return false;
            }
            // The whole row on the chosen side must shift together to remain lined up.
            // Prefer the side with the shorter chain to move; on a tie pick a side from
            // the keys. If the preferred side is not clear, try the other one.
            int preferred = plusClear && minusClear
                ? (plus == minus ? (((blocker.Key ^ seeker.Key) & 1) == 0 ? 1 : -1)
                   : (plus < minus ? 1 : -1))
                : (plusClear ? 1 : -1);
            // Example of the tie rule: keys 4 and 7 XOR to 3, which is odd, so -1 is preferred and
            // +1 becomes the fallback.
            int fallback = -preferred;
            int preferredLength = preferred > 0 ? plus : minus;
            int fallbackLength = fallback > 0 ? plus : minus;
            if (FlankClear(members, blocker, seeker, preferred, preferredLength, side,
                           shiftDistance, pitch, clearance))
            {
                sign = preferred;
                chainLength = preferredLength;
                return true;
            }
            // The fallback is only tried if its row test also passed.
            if (((fallback > 0 && plusClear) || (fallback < 0 && minusClear)) &&
                FlankClear(members, blocker, seeker, fallback, fallbackLength, side,
                           shiftDistance, pitch, clearance))
            {
                sign = fallback;
                chainLength = fallbackLength;
                return true;
            }
            sign = 0;
            chainLength = 0;
            return false;
        }

        private static int AddShiftChain(IList<Member> members, int blockerIndex,
                                         int seekerIndex, int seekerKey, int sign,
                                         IDictionary<int, int> active,
                                         IDictionary<int, float> since,
                                         IDictionary<int, int> sides,
                                         IDictionary<int, Vector3> offsets, Vector3 side,
                                         float shiftDistance, float spacing, int chainLength,
                                         float settled, float now, ISet<int> reserved)
        {
            Member blocker = members[blockerIndex];
            // Uses the same route basis as ChooseShiftFlank, so the rows found here match the
            // cells counted there.
            Vector3 route = Flat(members[seekerIndex].Home - members[seekerIndex].Position).normalized;
            int added = 0;
            for (int i = 0; i < members.Count; i++)
            {
                Member member = members[i];
                // Members must still pass the settled and reserved tests, so a cell counted
                // earlier may be skipped here.
                if (!member.CanMove || reserved.Contains(member.Key) ||
                    FlatDistance(member.Position, member.Home) > settled) continue;
                Vector3 relation = Flat(member.Home - blocker.Home);
                float lateral = Vector3.Dot(relation, side);
                if (Mathf.Abs(Vector3.Dot(relation, route)) > RowTolerance ||
                    lateral < -RowTolerance) continue;
                int step = Mathf.RoundToInt(lateral / spacing);
                if (Mathf.Abs(lateral - step * spacing) > RowTolerance ||
                    step < 0 || step > chainLength) continue;
                // Step 0 is reserved for the blocker, so a different member sharing its grid point
                // is not moved.
                if (step == 0 && i != blockerIndex) continue;
                active[member.Key] = seekerKey;
                since[member.Key] = now;
                sides[member.Key] = sign;
                // Every member of the chain gets the same displacement, so the row stays evenly
                // spaced as it slides.
                offsets[member.Key] = Flat(side * shiftDistance);
                // Only one seeker can consume a shifted flank in this frame.
                reserved.Add(member.Key);
                added++;
            }
            return added;
        }

        private static float InferSidePitch(IList<Member> members, Member blocker,
                                            Vector3 route, Vector3 side, float fallback)
        {
            // Every member, settled or not, helps infer the row spacing.
            float best = float.PositiveInfinity;
            for (int i = 0; i < members.Count; i++)
            {
                Member other = members[i];
                if (other.Key == blocker.Key) continue;
                Vector3 relation = Flat(other.Home - blocker.Home);
                if (Mathf.Abs(Vector3.Dot(relation, route)) > RowTolerance) continue;
                // Use the lateral distance to the nearest same-row neighbour as the pitch.
                float value = Mathf.Abs(Vector3.Dot(relation, side));
                // Gaps of 0.35 or less are ignored as overlapping bodies. Example: neighbours at
                // lateral 0.9 and 1.8 give a pitch of 0.9; with no same-row neighbour the caller's
                // slotSpacing is used.
                if (value > 0.35f && value < best) best = value;
            }
            return float.IsInfinity(best) ? fallback : best;
        }

        private static bool FlankClear(IList<Member> members, Member blocker,
                                       Member seeker, int sign, int chainLength, Vector3 side,
                                       float shiftDistance, float pitch, float clearance)
        {
            Vector3 chosenSide = SideOf(seeker, sign);
            // Tests the spot just beyond the far end of the shifted chain. Example: chain 2, pitch
            // 0.8 and shift 0.9 put it 2.5 sideways from the blocker's home.
            Vector3 target = blocker.Home + chosenSide * (chainLength * pitch + shiftDistance);
            for (int i = 0; i < members.Count; i++)
            {
                Member member = members[i];
                if (member.Key == blocker.Key || member.Key == seeker.Key) continue;
                // Current positions are used here, not homes, so anyone standing or passing in the
                // landing spot blocks that side.
                if (FlatDistance(member.Position, target) < clearance) return false;
            }
            return true;
        }

        /// <summary>Lateral unit chosen from the seeker's route home: left or right.</summary>
        private static Vector3 SideOf(Member seeker, int sign)
        {
            Vector3 route = Flat(seeker.Home - seeker.Position).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, route).normalized;
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            return side * (sign < 0 ? -1f : 1f);
        }

        private static bool HasPassed(Member seeker, Member blocker, float clearance)
        {
            Vector3 route = Flat(seeker.Home - seeker.Position);
            // A seeker within 0.01 of home counts as having passed everyone, which ends its group.
            if (route.sqrMagnitude < 0.0001f) return true;
            route.Normalize();
            // True once the blocker lies more than clearance behind the seeker along its route.
            // Example: with clearance 0.5, a blocker 0.6 behind has been passed.
            return Vector3.Dot(Flat(seeker.Position - blocker.Position), route) > clearance;
        }

        private static int Find(IList<Member> members, int key)
        {
            int index;
            // Valid only after Resolve has rebuilt IndexByKey for the current list.
            return IndexByKey.TryGetValue(key, out index) ? index : -1;
        }

        private static int FirstValue(IDictionary<int, int> values)
        {
            foreach (KeyValuePair<int, int> item in values) return item.Value;
            return -1;
        }

        private static void Clear(IDictionary<int, int> active, IDictionary<int, float> since,
                                  IDictionary<int, int> sides)
        {
            active.Clear();
            since.Clear();
            sides.Clear();
        }

        private static void EnsureCells(int size)
        {
            // The arrays only grow and are always resized together, so checking one length covers
            // both.
            if (PositiveCells.Length >= size) return;
            PositiveCells = new int[size];
            NegativeCells = new int[size];
        }

        private static int ContiguousMovable(int[] cells)
        {
            int moving = 0;
            for (int i = 1; i < cells.Length; i++)
            {
                if (cells[i] == 1) moving++;
                else if (cells[i] == 2) return -1;
                else break;
            }
            return moving;
        }

        private static Vector3 Flat(Vector3 value)
        {
            // All geometry here is on the ground plane; height differences never count towards
            // distance or direction.
            value.y = 0f;
            return value;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return Flat(a - b).magnitude;
        }

        /// <summary>
        /// Slot target for a member. Yielding members add the vacancy offset, entrants
        /// use the bare slot, and all others add the order offset.
        /// </summary>
        internal static Vector3 OrderTarget(Vector3 anchor, Quaternion rotation,
                                            Vector3 localSlot, Vector3 orderOffset,
                                            Vector3 vacancyOffset, bool yielding,
                                            bool entrant)
        {
            // The yielding flag wins over entrant, so a yielding member never gets the order
            // offset even if it is also an entrant.
            Vector3 slot = anchor + rotation * localSlot;
            if (yielding) return slot + vacancyOffset;
            if (entrant) return slot;
            return slot + orderOffset;
        }
    }
}
