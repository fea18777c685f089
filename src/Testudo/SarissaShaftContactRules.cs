/*
 * Pure decision rules that take facts already sampled by the caller (flags, distances, angles,
 * timers) and return yes/no answers or sizes, with no state kept between calls. A pair of
 * colliders is ignored only when it is not already ignored for another reason and a relief reason
 * applies; it stays ignored while reasons persist or during a grace period, and is restored
 * afterward. Shaft contacts are first screened by geometry, then confirmed as tangles once contact
 * lasts long enough. A helper is then ranked to lift the shaft until lift-end rules release it.
 */
using System;

namespace Testudo
{
    internal static class SarissaShaftContactRules
    {
        internal static bool CanTemporarilyIgnorePair(
            bool layerPairIgnored,
            bool colliderPairIgnored)
        {
            // A pair disabled for an unrelated gameplay rule is not ours to restore.
            return !layerPairIgnored && !colliderPairIgnored;
        }

        internal static bool IsFriendlyShaftContact(
            bool sameFormation,
            bool boundsOverlap,
            bool ownIsShaft,
            bool otherIsShaft)
        {
            // One shaft is enough, so a shaft pressing into a body or arm of a formation mate also
            // counts.
            return sameFormation && boundsOverlap && (ownIsShaft || otherIsShaft);
        }

        internal static SarissaContactReliefReason AddReason(
            SarissaContactReliefReason existing,
            SarissaContactReliefReason added)
        {
            // Bitwise OR accumulates reasons, so adding a reason already present leaves the value
            // unchanged.
            return existing | added;
        }

        internal static bool IsAssemblyReasonActive(
            bool groupActive,
            bool hasManualOrder,
            bool engagedOrContact,
            bool assemblyComplete,
            float elapsed,
            float maximumSeconds)
        {
            // The assembly window is half-open: elapsed 0 counts, elapsed equal to maximumSeconds
            // does not, a negative elapsed is rejected, and a maximumSeconds of zero or less never
            // activates.
            return groupActive
                && !hasManualOrder
                && !engagedOrContact
                && !assemblyComplete
                && elapsed >= 0f
                && elapsed < maximumSeconds;
        }

        internal static bool CanRelieveFriendlyContact(
            bool sameFormation,
            bool distinctMembers,
            bool activeGroup,
            bool bothAlive,
            bool bothEligible,
            bool combatOrContact,
            bool boundsOverlap,
            bool ownIsArmOrWeapon,
            bool otherIsArmOrWeapon,
            SarissaContactReliefReason reasons)
        {
            // Combat or contact blocks relief even when reasons exist, and at least one reason is
            // required.
            return sameFormation
                && distinctMembers
                && activeGroup
                && bothAlive
                && bothEligible
                && !combatOrContact
                && boundsOverlap
                && (ownIsArmOrWeapon || otherIsArmOrWeapon)
                && reasons != SarissaContactReliefReason.None;
        }

        internal static bool ShouldRetainIgnoredPair(
            SarissaContactReliefReason observedReasons,
            bool boundsOverlap,
            float unneededSeconds,
            float releaseGraceSeconds)
        {
            // Any reason observed now keeps the pair ignored regardless of overlap or timer.
            if (observedReasons != SarissaContactReliefReason.None)
                return true;
            // Once the bounds separate, the pair is restored at once with no grace.
            if (!boundsOverlap)
                return false;

            // An overlapping pair stays ignored for the release grace period
            // before the collision state is restored.
            return unneededSeconds < releaseGraceSeconds;
        }

        internal static int NextOverlapBufferSize(int currentSize, int maximumSize)
        {
            // Non-positive sizes give 0 rather than a doubled value.
            if (currentSize <= 0 || maximumSize <= 0)
                return 0;

            // Example with a maximum of 100: 32 gives 64, 64 gives 100, and 100 stays 100, so
            // repeated calls at the cap return the same size.
            return Math.Min(maximumSize, currentSize * 2);
        }

        internal static bool ShouldIgnoreFormationShaftContact(
            bool formationReason,
            bool ownerIsShaft,
            bool peerIsCurrentMember,
            float separation,
            float maximumSeparation)
        {
            // A negative maximum is clamped to 0, so only pairs with separation of 0 or less pass
            // in that case.
            return formationReason
                && ownerIsShaft
                && peerIsCurrentMember
                && separation <= Math.Max(0f, maximumSeparation);
        }

        internal static bool ShouldUseCachedGeometryFallback(
            int hitCount,
            int bufferSize,
            int maximumSize)
        {
            // A full buffer only means more colliders may exist; this also escapes a
            // degenerate zero-size buffer rather than stalling forever.
            return bufferSize >= maximumSize && hitCount >= bufferSize;
        }

        internal static bool IsCrossedShafts(
            float absoluteAxisDot,
            float parallelDotThreshold)
        {
            // A value near 1 means near-parallel axes; for unit axes, a threshold of 0.9 with a
            // value of 0.5 (axes about 60 degrees apart) counts as crossed.
            return absoluteAxisDot < parallelDotThreshold;
        }

        internal static bool ShouldConfirmTangle(
            bool penetrating,
            float penetrationDepth,
            float elapsedContact,
            float minimumContactSeconds,
            bool bothShafts,
            float absoluteAxisDot,
            float parallelDotThreshold,
            float minimumDepth)
        {
            // Geometry is checked before duration, so a shallow or parallel contact never confirms
            // however long it lasts.
            return IsPhysicalTangleGeometry(
                       penetrating,
                       penetrationDepth,
                       bothShafts,
                       absoluteAxisDot,
                       parallelDotThreshold,
                       minimumDepth)
                && HasSustainedContact(elapsedContact, minimumContactSeconds);
        }

        internal static bool IsPhysicalTangleGeometry(
            bool penetrating,
            float penetrationDepth,
            bool bothShafts,
            float absoluteAxisDot,
            float parallelDotThreshold,
            float minimumDepth)
        {
            // The angle test applies only when both colliders are shafts; a shaft against a
            // non-shaft needs only enough penetration.
            return penetrating
                && penetrationDepth >= minimumDepth
                && (!bothShafts || IsCrossedShafts(
                    absoluteAxisDot,
                    parallelDotThreshold));
        }

        internal static bool ShouldConsiderTangleContact(
            bool collisionIgnored,
            bool penetrating,
            float penetrationDepth,
            bool bothShafts,
            float absoluteAxisDot,
            float parallelDotThreshold,
            float minimumDepth)
        {
            // Pairs whose collision is already ignored are excluded before any geometry test.
            return !collisionIgnored
                && IsPhysicalTangleGeometry(
                    penetrating,
                    penetrationDepth,
                    bothShafts,
                    absoluteAxisDot,
                    parallelDotThreshold,
                    minimumDepth);
        }

        internal static bool HasSustainedContact(
            float elapsedContact,
            float minimumContactSeconds)
        {
            return elapsedContact >= minimumContactSeconds;
        }

        internal static bool ShouldKeepTangleLift(
            bool helperEligible,
            bool contactSuppressed,
            bool actualContact,
            float elapsedLift,
            float currentAngle,
            float minimumLiftSeconds,
            float releaseAngle,
            float maximumLiftSeconds)
        {
            // Hard stops are checked first, so the maximum lift time ends a lift even while
            // contact continues.
            if (!helperEligible || contactSuppressed || elapsedLift >= maximumLiftSeconds)
                return false;
            if (actualContact)
                return true;
            // Without contact the lift holds until both the minimum time has passed and the angle
            // has reached the release angle; with a minimum of 0.5 s and release at 30, elapsed
            // 0.7 at 20 keeps lifting and 0.7 at 35 releases.
            return elapsedLift < minimumLiftSeconds || currentAngle < releaseAngle;
        }

        internal static bool IsPreferredHelper(bool preferredShaftOwner, bool fighting, bool returning)
        {
            // This matches the case where HelperPreferenceScore returns 0.
            return preferredShaftOwner && !returning && !fighting;
        }

        internal static int HelperPreferenceScore(
            bool eligible,
            bool returning,
            bool fighting,
            bool preferredShaftOwner)
        {
            if (!eligible || returning)
                return int.MaxValue;

            // Lower is better, from 0 to 3: fighting adds 2 and outweighs not owning the preferred
            // shaft, so an idle non-owner (1) beats a fighting owner (2).
            return (fighting ? 2 : 0) + (preferredShaftOwner ? 0 : 1);
        }
    }
}
