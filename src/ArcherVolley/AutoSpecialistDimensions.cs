/*
 * Copies captured width and spacing into the caller's ref values unless the user set them by hand,
 * and reports whether anything changed. manualShape blocks both kinds of change; manualWidth and
 * manualSpacing each block only their own.
 */
using System;

namespace ArcherVolley
    {
    /// <summary>
    /// Dependency-free adoption of already-locked capture dimensions. Width and spacing are only
    /// taken over where the user has not set them manually.
    /// </summary>
    internal static class AutoSpecialistDimensions
        {
        internal static bool Apply(int aliveCount, int requestedWidth, float requestedLateralSpacing,
            float requestedRankSpacing, bool manualWidth, bool manualSpacing, bool manualShape,
            ref int width, ref float lateralSpacing, ref float rankSpacing)
            {
            bool changed = false;
            if (!manualWidth && !manualShape && aliveCount > 0 && requestedWidth > 0)
                {
                // Width is clamped to 1..aliveCount, so a request of 10 with 7 alive sets 7; a
                // request of zero or less, or no living soldiers, leaves width as it is.
                int constrained = Math.Max(1, Math.Min(aliveCount, requestedWidth));
                if (width != constrained)
                    {
                    width = constrained;
                    changed = true;
                    }
                }
            if (!manualSpacing && !manualShape)
                {
                // A spacing changes only for a finite positive request that differs by more than
                // 0.001, so tiny float drift does not count as a change.
                if (FinitePositive(requestedLateralSpacing) &&
                    Math.Abs(lateralSpacing - requestedLateralSpacing) > 0.001f)
                    {
                    lateralSpacing = requestedLateralSpacing;
                    changed = true;
                    }
                if (FinitePositive(requestedRankSpacing) &&
                    Math.Abs(rankSpacing - requestedRankSpacing) > 0.001f)
                    {
                    rankSpacing = requestedRankSpacing;
                    changed = true;
                    }
                }
            return changed;
            }

        private static bool FinitePositive(float value)
            {
            // Rejects zero, negative, NaN and infinite values.
            return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
            }
        }
    }
