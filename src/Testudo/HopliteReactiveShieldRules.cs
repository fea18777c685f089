/*
 * Small timing rules for hoplite shield reactions: transition progress, a cover window for planned
 * shots, and how long melee contact and guard are held.
 */
using System;

namespace Testudo
{
    internal static class HopliteReactiveShieldRules
    {
        /// <summary>
        /// Clamps progress to 1, and the duration is floored at 0.05. Progress 0.5 plus 0.1 over
        /// 0.4 gives 0.75.
        /// </summary>
        internal static float AdvanceTransition(float progress, float elapsedSeconds, float durationSeconds)
        {
            if (progress >= 1f) return 1f;
            return (float)Math.Min(1d, progress + Math.Max(0f, elapsedSeconds) / Math.Max(0.05f, durationSeconds));
        }

        /// <summary>
        /// The window is half-open: active from coverFrom up to, but not including, expiresAt.
        /// </summary>
        internal static bool IsPlannedShotCoverActive(bool launched, float now, float coverFrom, float expiresAt)
        {
            return launched && now >= coverFrom && now < expiresAt;
        }

        /// <summary>
        /// A negative secondsSinceAttack means no attack was recorded, so only distance can latch
        /// contact.
        /// </summary>
        internal static bool IsMeleeContactLatched(bool validHostileSource, bool withinReleaseDistance,
            float secondsSinceAttack, float disengageHoldSeconds)
        {
            if (!validHostileSource) return false;
            return withinReleaseDistance || (secondsSinceAttack >= 0f && secondsSinceAttack <= disengageHoldSeconds);
        }

        /// <summary>
        /// Guard holds during contact or within the retention time after the last command, when
        /// that time is not negative.
        /// </summary>
        internal static bool ShouldKeepMeleeGuard(bool actualMeleeContact, float secondsSinceLastGuardCommand,
            float retentionSeconds)
        {
            return actualMeleeContact || (secondsSinceLastGuardCommand >= 0f &&
                                         secondsSinceLastGuardCommand <= retentionSeconds);
        }
    }
}
