/*
 * Returns a signed yaw correction in degrees that turns a shaft's horizontal direction toward a
 * target heading. Both vectors are flattened onto the horizontal plane. The sign of the correction
 * comes from the up component of their cross product, and its size from atan2 of that component
 * against their dot product. Errors inside the dead zone return zero; larger errors are scaled by
 * the gain and clamped to the maximum step.
 */
using System;
using UnityEngine;

namespace Testudo
{
    // Rotate the group frame on its local up axis. This vertical-axis operation deliberately does
    // not share the axis/angle routine used to lift horizontally recumbent bodies upright.
    internal static class SarissaFormationPlaneMath
    {
        internal static float CorrectionDegrees(
            Vector3 currentShaftAxis,
            Vector3 targetHeading,
            float deadZoneDegrees,
            float responseGain,
            float maximumStepDegrees)
        {
            if (!Finite(currentShaftAxis) || !Finite(targetHeading))
            {
                return 0f;
            }

            currentShaftAxis.y = 0f;
            targetHeading.y = 0f;
            // A shaft whose horizontal length is under 0.05 is close to vertical, so its heading
            // is unreliable and no correction is returned.
            if (currentShaftAxis.sqrMagnitude < 0.0025f || targetHeading.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }

            currentShaftAxis.Normalize();
            targetHeading.Normalize();
            float side = Vector3.Dot(
                Vector3.up,
                Vector3.Cross(currentShaftAxis, targetHeading));
            float alignment = Clamp(Vector3.Dot(currentShaftAxis, targetHeading), -1f, 1f);
            // When the headings are nearly opposite and the side component is tiny, there is no
            // stable turning direction, so the function returns zero and the correction does not
            // flip from one step to the next.
            if (alignment < -0.99f && Math.Abs(side) < 0.02f)
            {
                return 0f;
            }

            // Example: an error of 30 degrees with gain 0.2 gives 6, which a maximum step of 4
            // clamps to 4.
            float error = (float)(Math.Atan2(side, alignment) * 57.29577951308232);
            if (Math.Abs(error) <= Math.Max(0f, deadZoneDegrees))
            {
                return 0f;
            }

            return Clamp(
                error * Math.Max(0f, responseGain),
                -Math.Max(0f, maximumStepDegrees),
                Math.Max(0f, maximumStepDegrees));
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
