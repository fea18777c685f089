/*
 * CanAcquire allows a form-up joint only in an eligible context with a healthy pose, when the
 * height offset is within a fraction of the healthy height and the vertical speed is within a
 * multiple of body scale. VerticalTravelLimit bounds how far that joint may move vertically.
 */
using System;

namespace Testudo
{
    internal static class SarissaFormUpJointRules
    {
        internal static bool CanAcquire(
            bool eligibleContext,
            bool healthyPose,
            float heightDifference,
            float healthyHeight,
            float maximumHeightFraction,
            float verticalSpeed,
            float bodyScale,
            float maximumSpeedScale)
        {
            // Body scale must exceed 0.05, and healthy height must exceed a tenth of it. Negative
            // fraction or speed limits count as zero, so in that case only an exactly zero offset
            // and speed pass.
            return eligibleContext && healthyPose
                && Finite(heightDifference) && Finite(healthyHeight) && Finite(verticalSpeed)
                && Finite(bodyScale) && Finite(maximumHeightFraction) && Finite(maximumSpeedScale)
                && bodyScale > 0.05f && healthyHeight > bodyScale * 0.1f
                && Math.Abs(heightDifference)
                    <= healthyHeight * Math.Max(0f, maximumHeightFraction)
                && Math.Abs(verticalSpeed) <= bodyScale * Math.Max(0f, maximumSpeedScale);
        }

        internal static float VerticalTravelLimit(
            float healthyHeight,
            float bodyScale,
            float healthyHeightFraction,
            float bodyScaleCap)
        {
            if (!Finite(healthyHeight) || !Finite(bodyScale) || !Finite(healthyHeightFraction)
                || !Finite(bodyScaleCap) || healthyHeight <= 0f || bodyScale <= 0f)
            {
                return 0f;
            }

            // The smaller of the two caps is used, but never less than 0.04. Example: healthy
            // height 1.2 with fraction 0.1 gives 0.12, and scale 1 with cap 0.08 gives 0.08, so
            // the result is 0.08. Invalid input returns 0, not that floor.
            return Math.Max(
                0.04f,
                Math.Min(
                    healthyHeight * Math.Max(0f, healthyHeightFraction),
                    bodyScale * Math.Max(0f, bodyScaleCap)));
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
