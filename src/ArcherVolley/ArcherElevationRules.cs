/*
 * Decides whether a launch velocity's upward elevation is acceptable from its vertical and
 * horizontal speed components, rejecting non-finite or negative inputs.
 */
namespace ArcherVolley
{
    internal static class ArcherElevationRules
    {
        // Tangent of 65 degrees: the steepest upward launch elevation allowed.
        const float MaxUpwardSlope = 2.144507f;

        internal static bool IsWithinMaximumUpwardElevation(float verticalSpeed, float horizontalSpeed)
        {
            if (float.IsNaN(verticalSpeed) || float.IsNaN(horizontalSpeed)
                || float.IsInfinity(verticalSpeed) || float.IsInfinity(horizontalSpeed)
                || horizontalSpeed < 0f) return false;
            // A near-zero horizontal speed cannot use the slope ratio, so such shots pass only
            // when not climbing.
            if (horizontalSpeed < 0.001f) return verticalSpeed <= 0f;
            return verticalSpeed <= horizontalSpeed * MaxUpwardSlope;
        }
    }
}
