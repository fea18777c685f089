/*
 * Gives soldiers a temporary speed boost toward their formation slot, tracked per integer actor
 * key in shared static tables. There are two kinds of window: a refill window started by Begin,
 * and an impact window started by BeginImpact. An impact window only turns into a sprint after
 * IsImpactReady has seen the actor grounded and stable for long enough. Each frame,
 * TryGetDesiredVelocity builds a target velocity from the slot velocity plus a capped push along
 * the horizontal line to the slot. GetAcceleration then turns that target into a clamped
 * acceleration. Prune and the Clear methods drop entries whose windows have ended.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Testudo
{
    internal static class CasualtyRefillCatchup
    {
        /// <summary>
        /// Refill window end time per actor key; a missing key means no refill boost.
        /// </summary>
        private static readonly Dictionary<int, float> ExpiresAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> ImpactExpiresAt = new Dictionary<int, float>();
        /// <summary>
        /// Time of the first grounded-and-stable report in the current impact window; removed
        /// whenever that streak breaks.
        /// </summary>
        private static readonly Dictionary<int, float> ImpactGroundedSince = new Dictionary<int, float>();
        /// <summary>
        /// Keys that passed the stability wait; TryGetDesiredVelocity promotes them into
        /// ImpactSprintKeys, and a sprint needs a key in both sets.
        /// </summary>
        private static readonly HashSet<int> ImpactReadyKeys = new HashSet<int>();
        private static readonly HashSet<int> ImpactSprintKeys = new HashSet<int>();
        /// <summary>
        /// Scratch list reused by Prune, because removing dictionary entries while enumerating them
        /// would throw.
        /// </summary>
        private static readonly List<int> ExpiredKeys = new List<int>();

        internal const float DurationSeconds = 2f;
        internal const float MaximumMultiplier = 1.65f;
        /// <summary>
        /// Horizontal world distances: the boost blend is zero at NearDistance and full at
        /// FullBoostDistance.
        /// </summary>
        internal const float NearDistance = 0.65f;
        internal const float FullBoostDistance = 1.8f;
        internal const float ImpactSprintSpeed = 3f;
        internal const float ImpactDurationSeconds = 7f;
        internal const float ImpactStableSeconds = 0.45f;
        private const float ArrivalRadius = 0.075f;
        private const float SettledSpeed = 0.14f;
        private const float ApproachGain = 2.6f;
        private const float VelocityGapCutoff = 2.8f;
        private const float MaximumAcceleration = 5.6f;
        private const float ExpiryFadeSeconds = 0.4f;

        internal static void Begin(int actorKey, float now)
        {
            ExpiresAt[actorKey] = now + DurationSeconds;
        }

        internal static void Begin(int actorKey, float now, float durationSeconds)
        {
            // The duration is clamped to [2, 10], so 0.5 becomes 2 and 15 becomes 10; an existing
            // window is overwritten, not extended.
            ExpiresAt[actorKey] = now + Math.Max(2f, Math.Min(10f, durationSeconds));
        }

        internal static void BeginImpact(int actorKey, float now)
        {
            // Key 0 never starts an impact window.
            if (actorKey == 0) return;
            ImpactExpiresAt[actorKey] = now + ImpactDurationSeconds;
            // Restarting resets readiness and sprint, so the actor must settle again before
            // sprinting.
            ImpactGroundedSince.Remove(actorKey);
            ImpactReadyKeys.Remove(actorKey);
            ImpactSprintKeys.Remove(actorKey);
        }

        internal static bool IsImpactReady(int actorKey, float now, bool groundedAndStable)
        {
            float expiresAt;
            if (!ImpactExpiresAt.TryGetValue(actorKey, out expiresAt)) return false;
            if (expiresAt <= now)
            {
                ClearImpact(actorKey);
                return false;
            }

            if (!groundedAndStable)
            {
                ImpactGroundedSince.Remove(actorKey);
                ImpactReadyKeys.Remove(actorKey);
                return false;
            }

            float groundedSince;
            if (!ImpactGroundedSince.TryGetValue(actorKey, out groundedSince))
            {
                // The first stable call only records the start time. For example, stable from 10.0
                // means ready at 10.45 at the earliest, and any unstable call in between restarts
                // the wait.
                ImpactGroundedSince[actorKey] = now;
                return false;
            }
            bool ready = now - groundedSince >= ImpactStableSeconds;
            if (ready) ImpactReadyKeys.Add(actorKey);
            return ready;
        }

        internal static bool IsImpactPending(int actorKey, float now)
        {
            float expiresAt;
            return ImpactExpiresAt.TryGetValue(actorKey, out expiresAt) && expiresAt > now;
        }

        internal static bool IsImpactSprintActive(int actorKey, float now)
        {
            // Expired windows are cleared lazily here, as in IsImpactReady.
            if (!ImpactSprintKeys.Contains(actorKey) || !ImpactReadyKeys.Contains(actorKey)) return false;
            float expiresAt;
            if (ImpactExpiresAt.TryGetValue(actorKey, out expiresAt) && expiresAt > now) return true;
            ClearImpact(actorKey);
            return false;
        }
        internal static void ClearImpact(int actorKey)
        {
            ImpactExpiresAt.Remove(actorKey);
            ImpactGroundedSince.Remove(actorKey);
            ImpactReadyKeys.Remove(actorKey);
            ImpactSprintKeys.Remove(actorKey);
        }

        internal static void Clear(int actorKey)
        {
            ExpiresAt.Remove(actorKey);
            ClearImpact(actorKey);
        }

        internal static void ClearAll()
        {
            ExpiresAt.Clear();
            ImpactExpiresAt.Clear();
            ImpactGroundedSince.Clear();
            ImpactReadyKeys.Clear();
            ImpactSprintKeys.Clear();
        }

        internal static bool IsActive(int actorKey, float now)
        {
            float expiresAt;
            return ExpiresAt.TryGetValue(actorKey, out expiresAt) && expiresAt > now;
        }

        /// <summary>
        /// Collect the expired keys first, then remove them. ClearImpact also empties the other
        /// impact tables for those keys.
        /// </summary>
        internal static void Prune(float now)
        {
            ExpiredKeys.Clear();
            foreach (KeyValuePair<int, float> entry in ExpiresAt)
                if (entry.Value <= now) ExpiredKeys.Add(entry.Key);
            foreach (int key in ExpiredKeys) ExpiresAt.Remove(key);
            ExpiredKeys.Clear();
            foreach (KeyValuePair<int, float> entry in ImpactExpiresAt)
                if (entry.Value <= now) ExpiredKeys.Add(entry.Key);
            foreach (int key in ExpiredKeys) ClearImpact(key);
        }

        internal static bool TryGetDesiredVelocity(
            int actorKey,
            float now,
            Vector3 currentPosition,
            Vector3 movingSlotPosition,
            Vector3 slotVelocity,
            Vector3 currentVelocity,
            float baseSpeed,
            bool eligible,
            out Vector3 desiredVelocity)
        {
            return TryGetDesiredVelocity(
                actorKey, now, currentPosition, movingSlotPosition, slotVelocity, currentVelocity,
                baseSpeed, eligible, MaximumMultiplier, out desiredVelocity);
        }

        internal static bool TryGetDesiredVelocity(
            int actorKey,
            float now,
            Vector3 currentPosition,
            Vector3 movingSlotPosition,
            Vector3 slotVelocity,
            Vector3 currentVelocity,
            float baseSpeed,
            bool eligible,
            float refillMaximumMultiplier,
            out Vector3 desiredVelocity)
        {
            // The default is the flattened slot velocity, so callers still get a usable value when
            // false is returned.
            desiredVelocity = Flat(slotVelocity);
            float expiresAt = 0f;
            // A ready, live impact window takes priority; expiresAt then holds the impact expiry
            // instead of the refill expiry.
            bool impactSprint = ImpactReadyKeys.Contains(actorKey) && ImpactExpiresAt.TryGetValue(actorKey, out expiresAt) && expiresAt > now;
            if (!impactSprint)
            {
                if (!ExpiresAt.TryGetValue(actorKey, out expiresAt) || expiresAt <= now)
                {
                    ExpiresAt.Remove(actorKey);
                    return false;
                }
            }

            // An ineligible actor loses its refill window, but its impact state is kept.
            if (!eligible)
            {
                ExpiresAt.Remove(actorKey);
                return false;
            }

            // windowExpiresAt holds the live window's expiry time, which ComputeBlend needs for the
            // end-of-window fade.
            float windowExpiresAt = expiresAt;
            Vector3 errorVector = Flat(movingSlotPosition - currentPosition);
            float distance = errorVector.magnitude;
            // On the first frame after readiness, an actor already within NearDistance drops the
            // impact window and falls back to any live refill window; otherwise it is promoted to
            // sprint.
            if (impactSprint && !ImpactSprintKeys.Contains(actorKey))
            {
                if (distance <= NearDistance)
                {
                    ClearImpact(actorKey);
                    impactSprint = false;
                    if (!ExpiresAt.TryGetValue(actorKey, out windowExpiresAt) || windowExpiresAt <= now) return false;
                }
                else
                {
                    ImpactSprintKeys.Add(actorKey);
                }
            }
            Vector3 velocityError = Flat(currentVelocity) - desiredVelocity;
            // Inside the arrival radius, keep reporting true until the actor's velocity is within
            // 0.14 of the slot velocity, then clear all its state.
            if (distance <= ArrivalRadius)
            {
                if (velocityError.magnitude > SettledSpeed) return true;
                Clear(actorKey);
                return false;
            }
            float remaining = distance - ArrivalRadius;
            float impactExpiresAt;
            // While an impact window is live, the caller's refill maximum is ignored in favour of
            // MaximumMultiplier.
            float configuredMaximum = ImpactExpiresAt.TryGetValue(actorKey, out impactExpiresAt) && impactExpiresAt > now ? MaximumMultiplier : refillMaximumMultiplier;
            // Sprint blends baseSpeed toward 3: base 1.5 with blend 0.5 gives 2.25. Refill scales
            // baseSpeed: base 2 with multiplier 1.65 at full blend gives 3.3.
            float boostLimit = impactSprint ? Math.Max(0f, baseSpeed) + (ImpactSprintSpeed - Math.Max(0f, baseSpeed)) * ComputeBlend(now, windowExpiresAt, distance) : Math.Max(0f, baseSpeed) * ComputeRefillMultiplier(now, windowExpiresAt, distance, configuredMaximum);
            // With remaining 0.5, the braking limit is sqrt(2.8), about 1.67, and the approach
            // term is 1.3, so the desired speed is at most 1.3.
            float brakingLimit = (float)Math.Sqrt(MaximumAcceleration * remaining);
            float desiredSpeed = Math.Min(boostLimit, Math.Min(brakingLimit, remaining * ApproachGain));

            // Add only the missing local-axis component. Preserve any useful separation/velocity-
            // avoidance component instead of replacing the entire vector with the slot promise.
            Vector3 axis = errorVector * (1f / distance);
            float slotSpeed = desiredVelocity.magnitude;
            // Cap on total horizontal speed; it is never below the slot's own speed, so a
            // fast-moving slot is not slowed down.
            float postureLimit = Math.Max(slotSpeed, impactSprint ? Math.Max(0f, baseSpeed) + (ImpactSprintSpeed - Math.Max(0f, baseSpeed)) * ComputeBlend(now, windowExpiresAt, distance) : Math.Max(0f, baseSpeed) * Math.Max(1f, configuredMaximum));
            float axialComponent = desiredVelocity.x * axis.x + desiredVelocity.z * axis.z;
            // Solves |v + s·axis| = postureLimit for s, giving s = sqrt(L² − |v|² + a²) − a. For
            // example, v of 1 along the axis and L of 3 gives sqrt(9) − 1 = 2.
            float admissibleAdditional = (float)Math.Sqrt(Math.Max(0f, postureLimit * postureLimit - slotSpeed * slotSpeed + axialComponent * axialComponent)) - axialComponent;
            // Clamping at zero means the push never subtracts speed along the axis.
            desiredVelocity += axis * Math.Min(desiredSpeed, Math.Max(0f, admissibleAdditional));
            return true;
        }

        internal static Vector3 GetAcceleration(Vector3 desiredVelocity, Vector3 actualVelocity, Vector3 slotVelocity, float baseSpeed)
        {
            Vector3 actual = Flat(actualVelocity);
            // If the actor's velocity differs from the slot velocity by more than max(2.8, 2.5 ×
            // baseSpeed), for example 5 at base speed 2, no acceleration is applied.
            if ((actual - Flat(slotVelocity)).magnitude > Math.Max(VelocityGapCutoff, baseSpeed * 2.5f)) return Vector3.zero;
            // Gain of 7: a velocity gap of 1 gives 7, which is then scaled down to 5.6.
            Vector3 acceleration = (Flat(desiredVelocity) - actual) * 7f;
            float magnitude = acceleration.magnitude;
            if (magnitude <= MaximumAcceleration) return acceleration;
            return acceleration * (MaximumAcceleration / magnitude);
        }

        internal static float ComputeMultiplier(float now, float expiresAt, float distance, bool eligible)
        {
            // An ineligible actor gets the neutral multiplier 1.
            if (!eligible) return 1f;
            return ComputeRefillMultiplier(now, expiresAt, distance, MaximumMultiplier);
        }

        internal static float ComputeRefillMultiplier(float now, float expiresAt, float distance, float maximumMultiplier)
        {
            float blend = ComputeBlend(now, expiresAt, distance);
            // A maximum below 1 is treated as 1, so the result never slows the actor. For example,
            // blend 0.5 with maximum 1.65 gives 1.325.
            return 1f + (Math.Max(1f, maximumMultiplier) - 1f) * blend;
        }

        private static float ComputeBlend(float now, float expiresAt, float distance)
        {
            float remaining = expiresAt - now;
            if (remaining <= 0f || distance <= NearDistance) return 0f;
            // Distance 1.225 maps to 0.5, which smooths to 0.5; the fade does the same over the
            // last 0.4 seconds, and the smaller of the two blends wins.
            float distanceBlend = Smooth01((distance - NearDistance) / (FullBoostDistance - NearDistance));
            float fadeBlend = remaining >= ExpiryFadeSeconds ? 1f : Smooth01(remaining / ExpiryFadeSeconds);
            return Math.Min(distanceBlend, fadeBlend);
        }

        private static float Smooth01(float value)
        {
            float clamped = Math.Max(0f, Math.Min(1f, value));
            // Smoothstep 3x² − 2x³ on the clamped input, with zero slope at 0 and at 1.
            return clamped * clamped * (3f - 2f * clamped);
        }

        private static Vector3 Flat(Vector3 value)
        {
            // Height is dropped, so all distances and speeds here are horizontal.
            value.y = 0f;
            return value;
        }
    }
}
