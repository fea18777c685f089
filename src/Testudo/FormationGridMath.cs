/*
 * Holds stateless formation math: it widens single-rank groups sideways and recomputes their world
 * deploy points, turns a slot offset plus travel direction into a flat velocity command, scales
 * and caps a velocity feedback term, and decides when footwork applies. Only ApplySingleRankPitch
 * mutates anything, writing the layout's slots in place, so call order among the methods does not
 * matter.
 */
using System.Linq;
using UnityEngine;

namespace Testudo
{
    internal static class FormationGridMath
    {
        internal static void ApplySingleRankPitch(
            FormationLayout.Layout layout,
            float authoredPitch,
            float shoulderPitch)
        {
            if (layout == null)
            {
                return;
            }

            if (authoredPitch <= 0f || shoulderPitch <= 0f)
            {
                return;
            }

            foreach (var group in layout.Slots.GroupBy(slot => slot.GroupId))
            {
                // Any slot beyond row zero marks a multi-rank group, which keeps its authored
                // spacing.
                if (group.Any(slot => slot.Row > 0))
                {
                    continue;
                }

                // Groups without a frame are skipped untouched, since no world position could be
                // rebuilt.
                if (!layout.GroupFrames.TryGetValue(group.Key, out var frame))
                {
                    continue;
                }

                foreach (var slot in group)
                {
                    var local = slot.LocalPosition;
                    // Only x is rescaled; with authored pitch 1 and shoulder pitch 1.5, a slot at
                    // x 2 moves to x 3.
                    local.x *= shoulderPitch / authoredPitch;
                    slot.LocalPosition = local;
                    slot.DeployPosition = FormationLayout.GetSlotWorld(
                        local,
                        frame.Anchor,
                        frame.Heading);
                }
            }
        }

        internal static Vector3 BuildMarchCommand(
            Vector3 slotError,
            Vector3 travel,
            float marchSpeed,
            float slotCorrectionLimit,
            float correctionSpeed,
            bool useFormationSlot)
        {
            // Vertical parts are dropped so the command stays on the ground plane.
            slotError.y = 0f;
            travel.y = 0f;
            var errorDistance = Mathf.Sqrt(slotError.sqrMagnitude);
            if (!useFormationSlot)
            {
                // Steers straight at the slot at march speed but never past it: error 0.5 with
                // speed 2 gives a 0.5-long step.
                return errorDistance < 0.0001f
                    ? Vector3.zero
                    : slotError / errorDistance * Mathf.Min(
                        Mathf.Max(0f, marchSpeed),
                        errorDistance);
            }

            // Error length 3 with limit 1 yields 1, boosted to 1.1, then capped by a correction
            // speed of 0.8 to 0.8.
            var correction = ClampMagnitude(
                slotError,
                Mathf.Max(0f, slotCorrectionLimit)) * 1.1f;
            correction = ClampMagnitude(correction, Mathf.Max(0f, correctionSpeed));
            return travel * Mathf.Max(0f, marchSpeed) + correction;
        }

        internal static Vector3 BoundedMarchFeedback(
            Vector3 desiredVelocity,
            Vector3 actualVelocity,
            float maximumAcceleration,
            float impactSpeedLimit,
            float proportionalGain)
        {
            // Negative gain or acceleration act as zero, so the result can shrink to nothing but
            // never reverse.
            return ClampMagnitude(
                ArcherVolley.FormationMarchPace.BoundedVelocityFeedback(
                    desiredVelocity,
                    actualVelocity,
                    maximumAcceleration,
                    impactSpeedLimit) * Mathf.Max(0f, proportionalGain),
                Mathf.Max(0f, maximumAcceleration));
        }

        internal static bool ShouldUseGroupFootwork(
            bool groupEngaged,
            bool hasEnemy,
            float distanceToEnemy,
            float weaponRange)
        {
            return groupEngaged
                && hasEnemy
                && distanceToEnemy >= 0f
                && distanceToEnemy <= Mathf.Max(0f, weaponRange) + 1f;
        }

        internal static bool ShouldTrackDisplacement(bool hasSettledSlot)
        {
            return hasSettledSlot;
        }

        private static Vector3 ClampMagnitude(Vector3 value, float limit)
        {
            var magnitude = Mathf.Sqrt(value.sqrMagnitude);
            // Tiny vectors pass unchanged to avoid dividing by a near-zero length.
            return magnitude > limit && magnitude > 0.0001f
                ? value * (limit / magnitude)
                : value;
        }
    }
}
