/*
 * Stateless geometry and rule checks for a spear formation: when edge soldiers may swing around an
 * enemy line's end, where that swing goes and how its phases advance, which enemy ends a line,
 * what facing ranks and soldiers may take, when a slot is released, and how survivors are packed
 * into slots. Every vector is flattened by zeroing y, and every side test uses outward =
 * Cross(Vector3.up, heading), the heading's right, flipped by the sign of side. ShouldBeginWrap
 * starts a wrap, TryCalculateWrapOffsets gives its waypoints, AdvanceWrapPhase steps it back to
 * None, and IsWrapRearmed gates the next start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Testudo
{
    internal static class PhalanxRanks
    {
        /// <summary>
        /// A wing is a soldier in row 0 or 1 standing in the leftmost or rightmost occupied column.
        /// An empty formation (leftmost &gt; rightmost) has no wings, and in a one-column formation
        /// that column is both ends.
        /// </summary>
        internal static bool IsEligibleWrapWing(int row, int column, int leftmost, int rightmost)
        {
            return row <= 1 && leftmost <= rightmost && (column == leftmost || column == rightmost);
        }

        /// <summary>
        /// Requiring phase None keeps a soldier from restarting a wrap already under way; rearmed
        /// is expected from IsWrapRearmed.
        /// </summary>
        internal static bool ShouldBeginWrap(bool eligibleWing, bool hasEnemyLineEnd, WrapPhase phase, bool rearmed)
        {
            return eligibleWing && hasEnemyLineEnd && phase == WrapPhase.None && rearmed;
        }

        /// <summary>
        /// None is idle; a wrap goes Outward to the first waypoint, Rearward to the second, then
        /// Return to its home slot, as AdvanceWrapPhase steps it.
        /// </summary>
        internal enum WrapPhase
        {
            None,
            Idle = None,
            Outward,
            Rearward,
            Return
        }

        /// <summary>
        /// Builds both waypoints relative to home as (component along the unsigned Cross(up,
        /// heading) direction, component along heading). Example: home at the origin, heading +z,
        /// side +1, endpoint (2,0,3) give outward (2.8, 3) and rearward (2.8, 4), so maximumOffset
        /// must be at least about 4.88.
        /// </summary>
        internal static bool TryCalculateWrapOffsets(
            Vector3 home,
            Vector3 enemyEndpoint,
            Vector3 heading,
            int side,
            float maximumOffset,
            out Vector2 outward,
            out Vector2 rearward)
        {
            outward = Vector2.zero;
            rearward = Vector2.zero;
            heading.y = 0f;
            // A zero side or a near-vertical heading leaves no outward direction, so no wrap is
            // offered and both outs stay zero.
            if (side == 0 || heading.sqrMagnitude < 0.001f)
            {
                return false;
            }

            heading.Normalize();
            Vector3 outwardDirection = Vector3.Cross(Vector3.up, heading).normalized;
            Vector3 endpointOffset = enemyEndpoint - home;
            endpointOffset.y = 0f;
            // Signed distance of the enemy end beyond home on the wrapping side; when the end lies
            // inward of home, the max below still puts the waypoint 0.8 outward of the soldier's
            // own position.
            float endpointOutwardDistance = Vector3.Dot(endpointOffset, outwardDirection) * Math.Sign(side);
            float lateralDistance = Mathf.Max(0f, endpointOutwardDistance) + 0.8f;
            // Keeps the endpoint's depth along heading but sets its lateral part to
            // lateralDistance, so the waypoint sits level with the enemy end and 0.8 outside it.
            Vector3 outwardOffset = endpointOffset +
                outwardDirection * (Math.Sign(side) * (lateralDistance - endpointOutwardDistance));
            // The second waypoint is one unit farther along heading than the first, past the enemy
            // end's depth.
            Vector3 rearwardOffset = outwardOffset + heading * 1f;
            float safeMaximum = Mathf.Max(0f, maximumOffset);
            // If either waypoint is farther from home than the cap (a negative cap counts as
            // zero), the wrap is refused rather than shortened.
            if (outwardOffset.magnitude > safeMaximum || rearwardOffset.magnitude > safeMaximum)
            {
                return false;
            }

            outward = new Vector2(Vector3.Dot(outwardOffset, outwardDirection), Vector3.Dot(outwardOffset, heading));
            rearward = new Vector2(Vector3.Dot(rearwardOffset, outwardDirection), Vector3.Dot(rearwardOffset, heading));
            // A waypoint within 0.1 of home (squared 0.01) means no real movement, so that also
            // refuses the wrap.
            return outward.sqrMagnitude > 0.01f && rearward.sqrMagnitude > 0.01f;
        }

        /// <summary>
        /// Any single reason ends the wrap; a negative timeout counts as zero, so the wrap ends at
        /// once.
        /// </summary>
        internal static bool ShouldReturnFromWrap(
            float elapsed,
            float timeout,
            bool targetValid,
            bool frameStable,
            bool assignmentStable,
            bool hasManualOrder,
            bool isBroken,
            bool isPossessed)
        {
            return elapsed >= Mathf.Max(0f, timeout) || !targetValid || !frameStable || !assignmentStable ||
                hasManualOrder || isBroken || isPossessed;
        }

        internal static bool IsWrapRearmed(bool atHome, bool cooldownElapsed)
        {
            return atHome && cooldownElapsed;
        }

        /// <summary>
        /// Can pass several phases in one call: with tolerance 0.2 and distances 0.1, 0.15 and 0.1,
        /// Outward becomes Rearward, then Return, and comes back as None. Each distance is read
        /// only while its own phase is being tested.
        /// </summary>
        internal static WrapPhase AdvanceWrapPhase(
            WrapPhase phase,
            float outwardDistance,
            float rearwardDistance,
            float homeDistance,
            bool returnRequested,
            float elapsed,
            float timeout,
            float arrivalTolerance)
        {
            if (phase == WrapPhase.None)
            {
                return WrapPhase.None;
            }
            // A return request or an expired timeout overrides Outward and Rearward, skipping any
            // waypoint not yet reached.
            if (returnRequested || elapsed >= Math.Max(0f, timeout))
            {
                phase = WrapPhase.Return;
            }
            if (phase == WrapPhase.Outward && outwardDistance <= arrivalTolerance)
            {
                phase = WrapPhase.Rearward;
            }
            if (phase == WrapPhase.Rearward && rearwardDistance <= arrivalTolerance)
            {
                phase = WrapPhase.Return;
            }
            // Return ends only once the soldier is back within tolerance of home; until then the
            // phase is kept.
            return phase == WrapPhase.Return && homeDistance <= arrivalTolerance ? WrapPhase.None : phase;
        }

        /// <summary>
        /// A line end needs a neighbour on its inward side and none outward, which rules out lone
        /// soldiers and points inside a line.
        /// </summary>
        internal static bool IsEnemyLineEnd(bool hasLineMate, bool targetAtOutermostSide)
        {
            return hasLineMate && targetAtOutermostSide;
        }

        /// <summary>
        /// Picks the enemy farthest out on the given side of center and then checks that it ends a
        /// line; endpointIndex is -1 whenever false is returned. A null list, zero side or flat
        /// heading finds nothing.
        /// </summary>
        internal static bool TryFindEnemyLineEnd(
            IList<Vector3> positions,
            Vector3 center,
            Vector3 wingPosition,
            Vector3 heading,
            int side,
            float maximumTargetDistance,
            float frontDepth,
            float minimumLateral,
            float lineMateDepth,
            float lineMateLateral,
            out int endpointIndex)
        {
            endpointIndex = -1;
            if (positions == null || side == 0)
            {
                return false;
            }

            heading.y = 0f;
            if (heading.sqrMagnitude < 0.001f)
            {
                return false;
            }
            heading.Normalize();
            Vector3 outward = Vector3.Cross(Vector3.up, heading).normalized;
            // Candidates must lie strictly beyond minimumLateral (negative counts as zero); the
            // bar rises to each accepted lateral, so the loop ends on the outermost, keeping the
            // first of equal ones.
            float maximumLateral = Mathf.Max(0f, minimumLateral);
            for (int i = 0; i < positions.Count; i++)
            {
                Vector3 offset = positions[i] - center;
                offset.y = 0f;
                float lateral = Vector3.Dot(offset, outward) * Math.Sign(side);
                Vector3 wingOffset = positions[i] - wingPosition;
                wingOffset.y = 0f;
                // A candidate is also skipped when it is farther than maximumTargetDistance from
                // the wing on the ground plane, or more than frontDepth ahead of or behind center.
                if (lateral <= maximumLateral || wingOffset.sqrMagnitude > maximumTargetDistance * maximumTargetDistance ||
                    Mathf.Abs(Vector3.Dot(offset, heading)) > frontDepth)
                {
                    continue;
                }
                maximumLateral = lateral;
                endpointIndex = i;
            }
            if (endpointIndex < 0)
            {
                return false;
            }
            Vector3 endpoint = positions[endpointIndex];
            bool hasInwardLineMate = false;
            bool hasOutwardLineMate = false;
            // Second pass: other enemies within lineMateDepth of the end's depth and between 0.45
            // and lineMateLateral to either side count as line-mates. With lineMateLateral below
            // 0.45 no mate can be found and the search fails.
            for (int i = 0; i < positions.Count; i++)
            {
                if (i == endpointIndex)
                {
                    continue;
                }
                Vector3 offset = positions[i] - endpoint;
                offset.y = 0f;
                float lateral = Vector3.Dot(offset, outward) * Math.Sign(side);
                if (Mathf.Abs(Vector3.Dot(offset, heading)) > lineMateDepth)
                {
                    continue;
                }
                if (lateral <= -0.45f && lateral >= -lineMateLateral)
                {
                    hasInwardLineMate = true;
                }
                if (lateral >= 0.45f && lateral <= lineMateLateral)
                {
                    hasOutwardLineMate = true;
                }
            }
            // An outward mate can exist here only among points the first pass skipped for distance
            // or depth; finding one rejects the end.
            if (!IsEnemyLineEnd(hasInwardLineMate, !hasOutwardLineMate))
            {
                endpointIndex = -1;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the search of TryFindEnemyLineEnd for both sides in one pass, left being the
        /// negated outward side and right the outward side, each bounded by its own wing's
        /// distance. Both indices start as -1 and are reset to -1 on failure.
        /// </summary>
        internal static void FindEnemyLineEnds(
            IList<Vector3> positions,
            Vector3 center,
            Vector3 leftWing,
            Vector3 rightWing,
            Vector3 heading,
            float maximumTargetDistance,
            float frontDepth,
            float minimumLateral,
            float lineMateDepth,
            float lineMateLateral,
            out int leftIndex,
            out int rightIndex)
        {
            leftIndex = -1;
            rightIndex = -1;
            if (positions == null)
            {
                return;
            }
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.001f)
            {
                return;
            }
            heading.Normalize();
            Vector3 outward = Vector3.Cross(Vector3.up, heading).normalized;
            // Each side keeps its own running best, both starting from minimumLateral clamped to
            // zero.
            float leftBest = Mathf.Max(0f, minimumLateral);
            float rightBest = leftBest;
            float maximumDistanceSquared = maximumTargetDistance * maximumTargetDistance;
            for (int i = 0; i < positions.Count; i++)
            {
                Vector3 offset = positions[i] - center;
                offset.y = 0f;
                // The depth filter is measured from center, so it limits both sides alike.
                if (Mathf.Abs(Vector3.Dot(offset, heading)) > frontDepth)
                {
                    continue;
                }
                Vector3 leftOffset = positions[i] - leftWing;
                leftOffset.y = 0f;
                float leftLateral = Vector3.Dot(offset, outward) * -1f;
                if (leftOffset.sqrMagnitude <= maximumDistanceSquared && leftLateral > leftBest)
                {
                    leftBest = leftLateral;
                    leftIndex = i;
                }
                Vector3 rightOffset = positions[i] - rightWing;
                rightOffset.y = 0f;
                float rightLateral = Vector3.Dot(offset, outward);
                if (rightOffset.sqrMagnitude <= maximumDistanceSquared && rightLateral > rightBest)
                {
                    rightBest = rightLateral;
                    rightIndex = i;
                }
            }
            bool hasLeftInwardLineMate = false;
            bool hasLeftOutwardLineMate = false;
            bool hasRightInwardLineMate = false;
            bool hasRightOutwardLineMate = false;
            if (leftIndex >= 0 && rightIndex >= 0 && leftIndex == rightIndex)
            {
                leftIndex = -1;
                rightIndex = -1;
                return;
            }
            Vector3 leftEndpoint = leftIndex >= 0 ? positions[leftIndex] : Vector3.zero;
            Vector3 rightEndpoint = rightIndex >= 0 ? positions[rightIndex] : Vector3.zero;
            // Line-mate tests for both ends share one loop with the same 0.45 to lineMateLateral
            // band and lineMateDepth limit; each side failing them is cleared on its own, so one
            // side may survive.
            for (int i = 0; i < positions.Count; i++)
            {
                Vector3 position = positions[i];
                position.y = 0f;
                if (leftIndex >= 0 && i != leftIndex)
                {
                    Vector3 offset = position - leftEndpoint;
                    offset.y = 0f;
                    float lateral = Vector3.Dot(offset, outward) * -1f;
                    if (Mathf.Abs(Vector3.Dot(offset, heading)) <= lineMateDepth)
                    {
                        if (lateral <= -0.45f && lateral >= -lineMateLateral)
                        {
                            hasLeftInwardLineMate = true;
                        }
                        if (lateral >= 0.45f && lateral <= lineMateLateral)
                        {
                            hasLeftOutwardLineMate = true;
                        }
                    }
                }
                if (rightIndex >= 0 && i != rightIndex)
                {
                    Vector3 offset = position - rightEndpoint;
                    offset.y = 0f;
                    float lateral = Vector3.Dot(offset, outward);
                    if (Mathf.Abs(Vector3.Dot(offset, heading)) <= lineMateDepth)
                    {
                        if (lateral <= -0.45f && lateral >= -lineMateLateral)
                        {
                            hasRightInwardLineMate = true;
                        }
                        if (lateral >= 0.45f && lateral <= lineMateLateral)
                        {
                            hasRightOutwardLineMate = true;
                        }
                    }
                }
            }
            if (leftIndex >= 0 && !IsEnemyLineEnd(hasLeftInwardLineMate, !hasLeftOutwardLineMate))
            {
                leftIndex = -1;
            }
            if (rightIndex >= 0 && !IsEnemyLineEnd(hasRightInwardLineMate, !hasRightOutwardLineMate))
            {
                rightIndex = -1;
            }
        }

        /// <summary>
        /// Ranks 0 and 1 face straight ahead, rank 2 angles 45 degrees, and every rank from 3 back
        /// angles 90; negative ranks count as front.
        /// </summary>
        internal static float AngleForRank(int rank)
        {
            if (rank <= 1)
            {
                return 0f;
            }
            return rank == 2 ? 45f : 90f;
        }

        /// <summary>
        /// Attacking a target on an exposed side sets the angle to 0 for every rank.
        /// </summary>
        internal static float AngleForAttack(int rank, bool exposedSideTarget)
        {
            return exposedSideTarget ? 0f : AngleForRank(rank);
        }


        internal static bool ShouldPivotToNearestEnemy(bool hasFrontOpponent, bool hasActiveFlankDefender)
        {
            return !hasFrontOpponent && !hasActiveFlankDefender;
        }

        /// <summary>
        /// A candidate is taken when there is no target, it is the same target, or the old one is
        /// lost; otherwise it must be closer by more than replacementAdvantage. Example: tracked at
        /// 5 with advantage 1, a candidate at 3.9 is taken, one at 4.0 is not.
        /// </summary>
        internal static bool ShouldTrackEnemy(
            bool hasHeadingTarget,
            bool sameTarget,
            bool targetLost,
            float candidateDistance,
            float trackedDistance,
            float replacementAdvantage)
        {
            return !hasHeadingTarget || sameTarget || targetLost ||
                candidateDistance + replacementAdvantage < trackedDistance;
        }

        /// <summary>
        /// Same edge test as IsEligibleWrapWing without the row limit.
        /// </summary>
        internal static bool IsExposedEdgeColumn(int column, int leftmostOccupied, int rightmostOccupied)
        {
            return leftmostOccupied <= rightmostOccupied &&
                (column == leftmostOccupied || column == rightmostOccupied);
        }

        /// <summary>
        /// Accepts targets on the given side whose sideways distance is at least
        /// minimumSideDistance and at least 0.75 of their distance ahead or behind, about 36.9
        /// degrees or more off the heading axis. Example: offset (3,0,4), heading +z, side +1 gives
        /// 3 against 0.75 × 4 = 3, accepted on the boundary.
        /// </summary>
        internal static bool IsFlankTarget(Vector3 offset, Vector3 heading, int side, float minimumSideDistance, float maximumDistance)
        {
                offset.y = 0f;
                heading.y = 0f;
            // Offsets almost on top of the soldier or beyond maximumDistance are rejected, as are
            // a zero side or a flat heading.
            if (side == 0 || heading.sqrMagnitude < 0.001f || offset.sqrMagnitude < 0.001f ||
                offset.sqrMagnitude > maximumDistance * maximumDistance)
            {
                return false;
            }
            heading.Normalize();
            Vector3 outward = Vector3.Cross(Vector3.up, heading).normalized;
            float lateralDistance = Vector3.Dot(offset, outward) * Math.Sign(side);
            float frontDistance = Math.Abs(Vector3.Dot(offset, heading));
            return lateralDistance >= Math.Max(0f, minimumSideDistance) &&
                lateralDistance >= frontDistance * 0.75f;
        }

        /// <summary>
        /// Turns heading toward target on the ground plane by at most turnRateRadians × deltaTime
        /// and returns a unit vector; a negative rate or time gives no turn. Example: 90 degrees
        /// apart, a rate of π per second and 0.1 s give an 18-degree turn.
        /// </summary>
        internal static Vector3 TurnHeading(Vector3 heading, Vector3 target, float turnRateRadians, float deltaTime)
        {
            heading.y = 0f;
            target.y = 0f;
            float targetMagnitude = target.magnitude;
            float headingMagnitude = heading.magnitude;
            if (targetMagnitude < 0.1f)
            {
                // Without a usable target the heading is only normalized, or becomes
                // Vector3.forward if it is also too short; without a usable heading the target is
                // taken outright.
                return headingMagnitude < 0.1f ? Vector3.forward : heading / headingMagnitude;
            }
            target /= targetMagnitude;
            if (headingMagnitude < 0.1f)
            {
                return target;
            }
            heading /= headingMagnitude;
            // Clamped because rounding can push the dot product of unit vectors just past ±1,
            // where Acos returns NaN.
            double cosine = Math.Max(-1d, Math.Min(1d, heading.x * target.x + heading.z * target.z));
            double angle = Math.Acos(cosine);
            double allowed = Math.Max(0f, turnRateRadians) * Math.Max(0f, deltaTime);
            if (angle <= allowed)
            {
                return target;
            }
            // For flat vectors the cross product is vertical and its sign picks the turning
            // direction; exactly opposite vectors give no axis, so up is used and the turn goes
            // toward Cross(up, heading).
            Vector3 axis = Vector3.Cross(heading, target);
            float axisMagnitude = axis.magnitude;
            if (axisMagnitude < 0.0001f)
            {
                axis = Vector3.up;
            }
            else
            {
                axis /= axisMagnitude;
            }
            double partial = allowed;
            double currentCosine = Math.Cos(partial);
            double currentSine = Math.Sin(partial);
            // Rodrigues rotation of heading about axis by the allowed angle; the last term
            // vanishes for a flat heading and vertical axis, and the result is renormalized
            // against float drift.
            Vector3 result = heading * (float)currentCosine +
                Vector3.Cross(axis, heading) * (float)currentSine +
                axis * (Vector3.Dot(axis, heading) * (float)(1d - currentCosine));
            return result.normalized;
        }

        /// <summary>
        /// True when candidate differs from current by more than deadbandDegrees. A degenerate
        /// candidate never refreshes, a degenerate current always does, and a deadband of 180 never
        /// refreshes since no dot product is below -1. Example: 10 degrees needs a dot under about
        /// 0.985.
        /// </summary>
        internal static bool ShouldRefreshHeading(Vector3 current, Vector3 candidate, float deadbandDegrees)
        {
            current.y = 0f;
            candidate.y = 0f;
            if (candidate.sqrMagnitude < 0.001f)
            {
                return false;
            }
            if (current.sqrMagnitude < 0.001f)
            {
                return true;
            }

            float minimumCosine = Mathf.Cos(Mathf.Clamp(deadbandDegrees, 0f, 180f) * Mathf.Deg2Rad);
            return Vector3.Dot(current.normalized, candidate.normalized) < minimumCosine;
        }

        /// <summary>
        /// A new front needs both the angle test and a dwell of at least requiredStableSeconds
        /// (negative counts as zero).
        /// </summary>
        internal static bool ShouldAcceptNewFront(Vector3 currentHeading, Vector3 candidateHeading, float stableSeconds, float requiredStableSeconds, float minimumAngleDegrees)
        {
            return ShouldRefreshHeading(currentHeading, candidateHeading, minimumAngleDegrees) &&
                stableSeconds >= Math.Max(0f, requiredStableSeconds);
        }

        /// <summary>
        /// The dwell timer restarts whenever the candidate is untrackable or back inside the
        /// deadband, so ShouldAcceptNewFront only sees unbroken time outside it.
        /// </summary>
        internal static bool ShouldResetHeadingDwell(bool candidateTrackable, bool headingOutsideDeadband)
        {
            return !candidateTrackable || !headingOutsideDeadband;
        }

        /// <summary>
        /// A knocked or unavailable soldier is released after its grace time regardless of
        /// displacement; otherwise release needs displacement, no closing in, and the displacement
        /// grace. Negative grace times count as zero.
        /// </summary>
        internal static bool ShouldReleaseUnstableSlot(
            bool knockedOrUnavailable,
            bool displaced,
            bool closing,
            float elapsedSeconds,
            float knockdownGraceSeconds,
            float displacementGraceSeconds)
        {
            if (knockedOrUnavailable)
            {
                return elapsedSeconds >= Math.Max(0f, knockdownGraceSeconds);
            }
            return displaced && !closing && elapsedSeconds >= Math.Max(0f, displacementGraceSeconds);
        }

        /// <summary>
        /// A hard breakaway releases the slot on its own timer, before the ordinary rules are
        /// consulted.
        /// </summary>
        internal static bool ShouldReleaseUnstableSlot(
            bool knockedOrUnavailable,
            bool displaced,
            bool closing,
            float elapsedSeconds,
            float knockdownGraceSeconds,
            float displacementGraceSeconds,
            bool hardBreakaway,
            float hardBreakawaySeconds,
            float hardBreakawayGraceSeconds)
        {
            return (hardBreakaway && hardBreakawaySeconds >= Math.Max(0f, hardBreakawayGraceSeconds)) ||
                ShouldReleaseUnstableSlot(knockedOrUnavailable, displaced, closing, elapsedSeconds, knockdownGraceSeconds, displacementGraceSeconds);
        }

        /// <summary>
        /// Progress means currentDistance fell at least minimumProgress below the best so far, with
        /// 0.0005 slack for float error. Example: best 2 and minimum 0.1 accept 1.9 and 1.9004 but
        /// not 1.901.
        /// </summary>
        internal static bool HasMadeDisplacementProgress(float bestDistance, float currentDistance, float minimumProgress)
        {
            return currentDistance <= bestDistance - Math.Max(0f, minimumProgress) + 0.0005f;
        }

        /// <summary>
        /// A negative limit becomes zero and yields a zero vector.
        /// </summary>
        internal static Vector3 ClampSlotOffset(Vector3 offset, float maximumDistance)
        {
            offset.y = 0f;
            return Vector3.ClampMagnitude(offset, Mathf.Max(0f, maximumDistance));
        }

        /// <summary>
        /// A soldier may face its own target when it lies within maximumAngleDegrees of the group
        /// heading; beyond that it gets the group heading turned exactly that angle toward the
        /// target, since deltaTime 1 lets TurnHeading use the full angle. A missing direction falls
        /// back to the other, then to Vector3.forward.
        /// </summary>
        internal static Vector3 AllowLocalFacing(Vector3 groupHeading, Vector3 localTarget, float maximumAngleDegrees)
        {
            groupHeading.y = 0f;
            localTarget.y = 0f;
            if (groupHeading.sqrMagnitude < 0.001f)
            {
                return localTarget.sqrMagnitude < 0.001f ? Vector3.forward : localTarget.normalized;
            }
            if (localTarget.sqrMagnitude < 0.001f)
            {
                return groupHeading.normalized;
            }
            groupHeading.Normalize();
            localTarget.Normalize();
            float minimumCosine = Mathf.Cos(Mathf.Clamp(maximumAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
            return Vector3.Dot(groupHeading, localTarget) >= minimumCosine
                ? localTarget
                : TurnHeading(groupHeading, localTarget, Mathf.Clamp(maximumAngleDegrees, 0f, 180f) * Mathf.Deg2Rad, 1f);
        }

        /// <summary>
        /// Travel is flattened but not normalized, so its length scales the step together with
        /// speed × deltaTime × pace; negatives give no movement and pace above 1 counts as 1.
        /// </summary>
        internal static Vector3 AdvanceAnchor(Vector3 anchor, Vector3 travel, float speed, float deltaTime, float pace)
        {
            travel.y = 0f;
            return anchor + travel * (Math.Max(0f, speed) * Math.Max(0f, deltaTime) * Math.Max(0f, Math.Min(1f, pace)));
        }

        /// <summary>
        /// Keeps the keys of deploymentOrder found in livingKeys in their original order; a key
        /// repeated in the order is kept each time it appears.
        /// </summary>
        internal static List<int> Compact(IList<int> deploymentOrder, ISet<int> livingKeys)
        {
            if (deploymentOrder == null)
            {
                throw new ArgumentNullException("deploymentOrder");
            }
            if (livingKeys == null)
            {
                throw new ArgumentNullException("livingKeys");
            }
            List<int> result = new List<int>(deploymentOrder.Count);
            for (int i = 0; i < deploymentOrder.Count; i++)
            {
                int key = deploymentOrder[i];
                if (livingKeys.Contains(key))
                {
                    result.Add(key);
                }
            }
            return result;
        }

        /// <summary>
        /// Lays the compacted keys into exactly slotCount slots, filling the rest with -1 and
        /// dropping keys past the count. Example: order [4, 7, 2], living {2, 4}, 3 slots give [4,
        /// 2, -1].
        /// </summary>
        internal static List<int> CompactSlots(IList<int> deploymentOrder, ISet<int> livingKeys, int slotCount)
        {
            if (slotCount < 0)
            {
                throw new ArgumentOutOfRangeException("slotCount");
            }
            List<int> compact = Compact(deploymentOrder, livingKeys);
            List<int> result = new List<int>(slotCount);
            for (int i = 0; i < slotCount; i++)
            {
                result.Add(i < compact.Count ? compact[i] : -1);
            }
            return result;
        }
    }
}
