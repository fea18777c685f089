/*
 * Supplies two helpers for moving a freshly formed group into place: a test for whether the group
 * should still hold its startup anchor, and a bounded steering acceleration that drives a soldier
 * toward a moving target's position and velocity on the ground plane. Both are pure functions with
 * no shared state.
 */
using UnityEngine;

namespace Testudo
{
    // Enters a newly committed formation gradually before that group is allowed to engage.
    internal static class FormationAssemblyMotor
    {
        internal const float ArrivalRadius = 0.28f;
        internal const float MaxVelocityCorrection = 2.75f;
        internal const float MaxAcceleration = 8.0f;
        internal const float PositionGain = 2.4f;
        internal const float VelocityDamping = 6.5f;
        private const float NearStopSpeed = 0.16f;

        /// <summary>
        /// True only while elapsed lies in [0, window), window is positive, both are finite, and
        /// there is no manual order, no engagement and no finished assembly.
        /// </summary>
        internal static bool ShouldHoldStartupAnchor(
            bool hasManualOrder,
            bool engaged,
            bool assemblyComplete,
            float elapsed,
            float window)
        {
            return !hasManualOrder && !engaged && !assemblyComplete &&
                   Finite(elapsed) && Finite(window) && elapsed >= 0f && window > 0f && elapsed < window;
        }

        /// <summary>
        /// Returns false with zero acceleration for non-finite or non-positive tuning, when already
        /// inside the arrival radius and nearly matching the target's velocity, or when the result
        /// is negligible.
        /// </summary>
        internal static bool TryGetAcceleration(
            Vector3 position,
            Vector3 velocity,
            Vector3 targetPosition,
            Vector3 targetVelocity,
            float arrivalRadius,
            float maxRelativeSpeed,
            float maxAcceleration,
            float positionGain,
            float damping,
            out Vector3 acceleration)
        {
            acceleration = Vector3.zero;
            if (!Finite(position) || !Finite(velocity) || !Finite(targetPosition) ||
                !Finite(targetVelocity) || !Finite(arrivalRadius) || !Finite(maxRelativeSpeed) ||
                !Finite(maxAcceleration) || !Finite(positionGain) || !Finite(damping) ||
                maxRelativeSpeed <= 0f || maxAcceleration <= 0f || positionGain <= 0f || damping <= 0f)
            {
                return false;
            }

            Vector3 offset = targetPosition - position;
            // Height is zeroed so steering works on the ground plane only.
            offset.y = 0f;
            Vector3 relative = velocity - targetVelocity;
            relative.y = 0f;
            // A negative arrival radius counts as zero; the near-stop speed test keeps a unit that
            // is still drifting from being treated as arrived.
            if (offset.magnitude <= Mathf.Max(0f, arrivalRadius) &&
                relative.magnitude <= NearStopSpeed)
            {
                return false;
            }

            // Seek the target's position+velocity state rather than merely acquiring its terminal speed.
            // This lets a live formation lag behind a marching commander and later reenter the rectangle
            // ahead of its now-moved assignment with the same velocity.
            Vector3 desiredRelative = ClampMagnitude(offset * positionGain, maxRelativeSpeed);
            // Example with the constants above: a 2 unit offset times gain 2.4 wants 4.8, clamped
            // to 2.75; from rest relative to the target the correction is 2.75 * 6.5 = 17.9,
            // clamped to 8.
            Vector3 corrective = (desiredRelative - relative) * damping;
            corrective = ClampMagnitude(corrective, maxAcceleration);
            corrective.y = 0f;
            // Below a magnitude of 0.01 (squared 0.0001) the push is treated as none.
            if (!Finite(corrective) || corrective.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            acceleration = corrective;
            return true;
        }

        /// <summary>
        /// Shrinks value to the given length keeping its direction; callers pass only positive
        /// maximums, so the divisor is never zero.
        /// </summary>
        private static Vector3 ClampMagnitude(Vector3 value, float maximum)
        {
            float squared = value.sqrMagnitude;
            if (squared <= maximum * maximum)
            {
                return value;
            }
            return value * (maximum / Mathf.Sqrt(squared));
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
