/*
 * PostureScale turns hip, torso and head uprightness readings into a smooth weight from 0 to 1.
 * MoveTowards moves a value toward a target by no more than a fixed rate per second. Both
 * functions accept non-finite input without producing NaN.
 */
using System;

namespace Testudo
{
    // Helper Unit joints can be visibly soft while remaining valid transform connections.
    // These helpers measure the complete axial line and limit a single upright-support frame
    // so formation assistance remains a recovery policy rather than a hard puppet constraint.
    internal static class SarissaFormUpMath
    {
        internal static float PostureScale(float hipUpDot, float torsoUpDot, float headRise, float hipToHeadLength)
        {
            // The least upright reading decides the weight. Non-finite dot products count as zero.
            // The head ratio is used only when the hip-to-head length is a usable positive number.
            float spineSupport = Math.Min(ClampDot(hipUpDot), ClampDot(torsoUpDot));
            if (Finite(headRise) && Finite(hipToHeadLength) && hipToHeadLength > 0.001f)
            {
                spineSupport = Math.Min(spineSupport, ClampDot(headRise / hipToHeadLength));
            }

            // A support of 0.45 maps to 0 and a support of 0.9 maps to 1, with a smoothstep curve
            // between them. Example: support 0.675 gives a weight of 0.5, and 0.5 * 0.5 * (3 - 1)
            // = 0.5.
            float weight = Clamp01((spineSupport - 0.45f) / 0.45f);
            return weight * weight * (3f - 2f * weight);
        }

        internal static float MoveTowards(float current, float target, float maximumChangePerSecond, float deltaTime)
        {
            // A non-finite current value restarts from zero, and a non-finite target holds the
            // current value, so the step never returns NaN.
            if (!Finite(current))
            {
                current = 0f;
            }

            if (!Finite(target))
            {
                target = current;
            }

            float maximumChange = Math.Max(0f, maximumChangePerSecond) * Math.Max(0f, deltaTime);
            float difference = target - current;
            if (Math.Abs(difference) <= maximumChange)
            {
                return target;
            }

            // Example: current 0, target 1, rate 2 per second and a step of 0.1 give 0.2.
            return current + Math.Sign(difference) * maximumChange;
        }

        private static float ClampDot(float value)
        {
            if (!Finite(value))
            {
                return 0f;
            }

            return Math.Max(-1f, Math.Min(1f, value));
        }

        private static float Clamp01(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
