/*
 * Pure decision functions with no engine state, used by the balance controller for tracking,
 * release, height and acquisition checks. Every numeric test first rejects NaN and infinity, so a
 * bad measurement always fails a check and never passes it.
 */
using System;

namespace Testudo
{
    internal static class GroundRelativeBalanceRules
    {
        /// <summary>
        /// A unit is tracked only when all conditions hold and it has no air or riding movement.
        /// </summary>
        internal static bool CanTrackUnit(bool battleActive, bool alive, bool combatTeam,
            bool hasStandingRig, bool authoredAirOrRideMovement)
        {
            return battleActive && alive && combatTeam && hasStandingRig && !authoredAirOrRideMovement;
        }

        /// <summary>
        /// Any single true hazard, or any single false requirement, forces a release.
        /// </summary>
        internal static bool ShouldRelease(bool battleActive, bool alive, bool groundRigCapable, bool safeOrderState,
            bool hostileContact, bool recentDamage, bool nativeFall, bool highImpulse, bool unsupportedGround,
            bool authoredTakeoff)
        {
            return !battleActive || !alive || !groundRigCapable || !safeOrderState || hostileContact ||
                   recentDamage || nativeFall || highImpulse || unsupportedGround || authoredTakeoff;
        }

        /// <summary>
        /// The allowed range is 0 up to the healthy height plus bodyScale × maximumRiseScale. For a
        /// height of 1.0, a body scale of 1.5 and 0.2, that is 0 to 1.3. The healthy height must
        /// also exceed 10% of the body scale.
        /// </summary>
        internal static bool IsWithinSupportedHeight(float currentHeight, float healthyHeight, float bodyScale,
            float maximumRiseScale)
        {
            return Finite(currentHeight) && Finite(healthyHeight) && Finite(bodyScale) && Finite(maximumRiseScale) &&
                   bodyScale > 0.05f && healthyHeight > bodyScale * 0.1f && currentHeight >= 0f &&
                   currentHeight <= healthyHeight + bodyScale * Math.Max(0f, maximumRiseScale);
        }

        /// <summary>
        /// For a healthy height of 1.0 with band 0.1, the difference may be at most 0.1. The
        /// vertical speed may be at most bodyScale × maximumSpeedScale. Negative scale factors are
        /// treated as zero.
        /// </summary>
        internal static bool CanAcquire(bool upright, bool standingHeight, float heightDifference,
            float healthyHeight, float heightBandFraction, float verticalSpeed, float bodyScale,
            float maximumSpeedScale)
        {
            return upright && standingHeight && Finite(heightDifference) && Finite(healthyHeight) &&
                   Finite(heightBandFraction) && Finite(verticalSpeed) && Finite(bodyScale) && Finite(maximumSpeedScale) &&
                   bodyScale > 0.05f && healthyHeight > bodyScale * 0.1f &&
                   Math.Abs(heightDifference) <= healthyHeight * Math.Max(0f, heightBandFraction) &&
                   Math.Abs(verticalSpeed) <= bodyScale * Math.Max(0f, maximumSpeedScale);
        }

        /// <summary>
        /// Returns 0 for invalid or non-positive inputs and otherwise never less than 0.04. For a
        /// height of 1.0, a body scale of 1.5 and fractions of 0.2 and 0.32, the result is 0.2.
        /// </summary>
        internal static float VerticalTravelLimit(float healthyHeight, float bodyScale,
            float healthyHeightFraction, float bodyScaleCap)
        {
            if (!Finite(healthyHeight) || !Finite(bodyScale) || !Finite(healthyHeightFraction) ||
                !Finite(bodyScaleCap) || healthyHeight <= 0f || bodyScale <= 0f) return 0f;
            return Math.Max(0.04f, Math.Min(healthyHeight * Math.Max(0f, healthyHeightFraction),
                bodyScale * Math.Max(0f, bodyScaleCap)));
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
