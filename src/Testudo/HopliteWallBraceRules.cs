/*
 * Decides whether front ranks should brace against an approaching enemy. The enemy must be within
 * a horizontal distance, 12 by default, and ahead with an alignment of at least 0.55, and at least
 * two shields must be formed.
 */
using UnityEngine;

namespace Testudo {
    internal static class HopliteWallBraceRules {
        internal const float ApproachRange = 12f;
        private const float MinimumForwardAlignment = 0.55f;

        internal static bool ShouldBraceApproach(float horizontalDistance,
                float forwardAlignment, int formedShieldCount) {
            return ShouldBraceApproach(horizontalDistance, forwardAlignment,
                    formedShieldCount, ApproachRange);
        }

        internal static bool ShouldBraceApproach(float horizontalDistance,
                float forwardAlignment, int formedShieldCount, float maximumDistance) {
            // NaN or infinite inputs fail here instead of slipping through the comparisons below,
            // and negative distances are rejected too.
            return Finite(horizontalDistance)
                && Finite(forwardAlignment)
                && formedShieldCount >= 2
                && horizontalDistance >= 0f
                && horizontalDistance <= maximumDistance
                && forwardAlignment >= MinimumForwardAlignment;
        }

        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
