/*
 * Holds the whole-unit shield-wall decisions as pure functions over plain bools and numbers. These
 * cover whether a unit marches by default, whether a rear rank halts at contact, and whether
 * steering applies. They also size march and lateral corrections and apply a speed multiplier
 * once, then restore it. ApplyHoldingGain and ShouldRestoreHoldingMultiplier share a contract: the
 * caller keeps the value it wrote and the captured original, and both compare the live value with
 * that written value using the same relative tolerance.
 */
using System;
using UnityEngine;

namespace Testudo
{
    /// <summary>
    /// Pure decisions and calculations for whole-unit shield-wall control.
    /// Unity objects and transforms stay in the orchestration class so these
    /// calculations can be tested directly offline.
    /// </summary>
    internal static class ShieldCohesionMath
    {
        /// <summary>One-handed units use the default march unless one of these paths applies.</summary>
        internal static bool ShouldUseDefaultMarch(
            bool oneHanded, bool optionalWallEnabled, bool manualOrder, bool broken)
        {
            return oneHanded && !optionalWallEnabled && !manualOrder && !broken;
        }

        /// <summary>Only undisturbed ground ranks yield at melee contact.</summary>
        internal static bool ShouldHoldRearRankAtContact(
            bool defaultMarch, bool contact, int row, bool combatSlot,
            bool personallyThreatened, bool eligible, bool manualOrder)
        {
            // row > 0 excludes the front rank, so row 0 never yields. Any manual order, threat to
            // the unit itself, or combat slot also keeps the rank moving.
            return defaultMarch && contact && row > 0 && !combatSlot && !personallyThreatened && eligible && !manualOrder;
        }

        /// <summary>Cap horizontal correction after removing height from the error.</summary>
        internal static Vector3 BuildMarchSlotCorrection(Vector3 slotError, float gain, float maximumSpeed)
        {
            // Height is cleared before the finite check, so a NaN or infinite y alone does not
            // zero the correction.
            slotError.y = 0f;
            if (!Finite(slotError) || !Finite(gain) || !Finite(maximumSpeed))
                return Vector3.zero;
            // A negative gain or cap counts as zero. Example: error (3,0,4) with gain 2 gives
            // (6,0,8), length 10. A cap of 5 scales it to (3,0,4).
            return Vector3.ClampMagnitude(
                slotError * Math.Max(0f, gain), Math.Max(0f, maximumSpeed));
        }

        /// <summary>
        /// Multiply vanilla's current speed only once. If vanilla wrote the
        /// expected scaled value, preserve its true original value for restore.
        /// </summary>
        internal static float ApplyHoldingGain(
            float current, float original, float applied, bool hasOriginal, float gain, out float nextOriginal)
        {
            // On the first call, or when vanilla has written something new since, the current
            // value becomes the original and is scaled. Example: current 4 and gain 0.5 return 2
            // with original 4. A later call that still sees 2 returns 2 and keeps 4, so the gain
            // never stacks.
            if (!hasOriginal || !Approximately(current, applied))
            {
                nextOriginal = current;
                return current * gain;
            }

            nextOriginal = original;
            return applied;
        }

        /// <summary>Restore only if vanilla did not write a different value since it was applied.
        /// This prevents a stale original from replacing an intentional engagement/retreat change.</summary>
        internal static bool ShouldRestoreHoldingMultiplier(float current, float applied)
        {
            // A match means vanilla has not touched the value, so restoring the saved original is
            // expected. Any mismatch leaves vanilla's newer value in place.
            return Approximately(current, applied);
        }

        internal static bool ShouldSteer(
            bool alive, bool held, bool grounded, bool hasNeighbor,
            bool manualOrder, bool broken, bool possessed, bool remotelyControlled, bool roofActive)
        {
            return alive && held && grounded && hasNeighbor && !manualOrder &&
                !broken && !possessed && !remotelyControlled && !roofActive;
        }

        /// <summary>This whole-unit elasticity applies only to one-handed walls
        /// that are not under a manual order.</summary>
        internal static bool ShouldSteerWallBody(
            bool oneHanded, bool activeMeleeWall, bool controlled, bool grounded,
            bool manualOrder, bool broken, bool possessed, bool remotelyControlled)
        {
            return oneHanded && activeMeleeWall && controlled && grounded && !manualOrder &&
                !broken && !possessed && !remotelyControlled;
        }

        /// <summary>Spring/damper with slack tolerance and a symmetric limit.
        /// The values are accelerations.</summary>
        internal static float LateralAcceleration(
            float lateralError, float lateralVelocity, float slack,
            float spring, float damping, float maximum)
        {
            if (float.IsNaN(lateralError) || float.IsInfinity(lateralError) ||
                float.IsNaN(lateralVelocity) || float.IsInfinity(lateralVelocity))
                return 0f;
            // Errors inside the slack band give no force. Outside it, the spring acts only on the
            // excess.
            float excess = Math.Abs(lateralError) - Math.Max(0f, slack);
            if (excess <= 0f) return 0f;

            float acceleration = -Math.Sign(lateralError) * excess * Math.Max(0f, spring) -
                lateralVelocity * Math.Max(0f, damping);
            float limit = Math.Abs(maximum);
            // Example: error 1.5, slack 0.5, spring 10, velocity 2, damping 1 gives -10 - 2 = -12,
            // which a maximum of 8 clamps to -8. Abs lets a negative maximum still act as a
            // symmetric cap.
            return Math.Max(-limit, Math.Min(limit, acceleration));
        }

        private static bool Approximately(float left, float right)
        {
            // Relative tolerance of one part in a million, with an absolute floor of 1e-6 so
            // values near zero still compare equal.
            return Math.Abs(left - right) <= Math.Max(1e-6f, Math.Max(
                Math.Abs(left), Math.Abs(right)) * 1e-6f);
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        private static bool Finite(float value)
        {
            // NaN and both infinities fail. Any such component makes BuildMarchSlotCorrection
            // return zero.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
