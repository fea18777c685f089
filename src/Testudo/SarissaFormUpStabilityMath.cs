/*
 * Gates and sizes form-up support. IsEligible requires a calm, unordered, undamaged living unit.
 * HasSupportedGround checks that the hip lies within a band above the ground. ShouldStabilize
 * decides whether the posture or the fall needs help. SupportAcceleration gives a clamped lift
 * that is never negative, and RightingAxisAcceleration gives a symmetric, clamped
 * proportional-damped righting acceleration.
 */
using System;

namespace Testudo
{
    internal static class SarissaFormUpStabilityMath
    {
        internal static bool IsEligible(
            bool alive,
            bool groupActive,
            bool formUpContext,
            bool hasManualOrder,
            bool engaged,
            bool enemyThreat,
            bool possessed,
            bool recentDamage,
            bool highImpact,
            bool alreadyFalling,
            bool knockedDown)
        {
            // Every positive flag must be true and every disturbance flag false; any single
            // combat, damage, impact or fall condition blocks support.
            return alive && groupActive && formUpContext && !hasManualOrder && !engaged && !enemyThreat
                && !possessed && !recentDamage && !highImpact && !alreadyFalling && !knockedDown;
        }

        internal static bool HasSupportedGround(
            float hipHeight,
            float baselineHeight,
            float bodyScale,
            float maximumRiseFraction)
        {
            return Finite(hipHeight) && Finite(baselineHeight) && Finite(bodyScale)
                && bodyScale > 0.05f && baselineHeight > bodyScale * 0.1f
                && hipHeight >= 0f && hipHeight <= baselineHeight + bodyScale * Math.Max(0f, maximumRiseFraction);
        }

        internal static bool ShouldStabilize(
            float postureScale,
            float predictedHipHeight,
            float baselineHeight,
            float bodyScale,
            float downwardSpeed)
        {
            if (!Finite(postureScale) || !Finite(predictedHipHeight) || !Finite(baselineHeight)
                || !Finite(bodyScale) || !Finite(downwardSpeed) || baselineHeight <= 0f || bodyScale <= 0f)
            {
                return false;
            }

            // Any one condition triggers help: posture below 0.9, a predicted hip below 86% of the
            // baseline, or a fall faster than 0.55 body scales per second.
            return postureScale < 0.9f
                || predictedHipHeight < baselineHeight * 0.86f
                || downwardSpeed > bodyScale * 0.55f;
        }

        internal static float SupportAcceleration(
            float hipHeight,
            float baselineHeight,
            float downwardSpeed,
            float deltaTime,
            float positionGain,
            float damping,
            float maximumAcceleration)
        {
            if (!Finite(hipHeight) || !Finite(baselineHeight) || !Finite(downwardSpeed) || baselineHeight <= 0f)
            {
                return 0f;
            }

            float time = Math.Max(0f, Finite(deltaTime) ? deltaTime : 0f);
            // Estimated drop during this tick from the current downward speed plus gravity; for
            // example, speed 1 and step 0.02 give 0.02 + 0.00196, about 0.022.
            float distancePerFixedTick = Math.Max(0f, downwardSpeed) * time + 0.5f * 9.81f * time * time;
            float stopHeight = baselineHeight * 0.86f;
            // Example: baseline 1 gives a stop height of 0.86. Hip 0.85 with a drop of 0.022
            // leaves a deficit of 0.032, which gain 100 turns into 3.2. Speed 1 with damping 5
            // adds 5, for 8.2 before the cap. Upward speed adds nothing.
            float acceleration = Math.Max(0f, stopHeight - (hipHeight - distancePerFixedTick))
                * Math.Max(0f, positionGain) + Math.Max(0f, downwardSpeed) * Math.Max(0f, damping);
            return Math.Max(0f, Math.Min(Math.Max(0f, maximumAcceleration), acceleration));
        }

        internal static float RightingAxisAcceleration(
            float tiltError,
            float angularVelocity,
            float positionGain,
            float damping,
            float maximumAcceleration)
        {
            if (!Finite(tiltError) || !Finite(angularVelocity))
            {
                return 0f;
            }

            // The tilt error drives the result and the angular velocity brakes it; a negative
            // gain, damping or limit counts as zero.
            float acceleration = tiltError * Math.Max(0f, positionGain)
                - angularVelocity * Math.Max(0f, damping);
            float limit = Math.Max(0f, maximumAcceleration);
            return Math.Max(-limit, Math.Min(limit, acceleration));
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
