/*
 * Computes one fixed step of angular velocity that turns a body's axis toward a target axis.
 * CalculateStep splits the incoming angular velocity into a spin about the current axis and a
 * lateral part. The spin is kept unchanged. The lateral part is steered toward a damped
 * proportional rate about the rotation axis, then limited by the acceleration budget and capped at
 * the speed limit. ApplyStep only writes that result back through its ref parameter. Invalid,
 * degenerate or exactly opposite axes leave the velocity as it was.
 */
using System;
using UnityEngine;

namespace Testudo
{
    // Axis rotation is the fundamental spatial operation used by formation upright support, so this
    // helper preserves forward and side angular momentum and corrects only the requested axis.
    internal static class SarissaAxisVelocityMath
    {
        internal static Vector3 CalculateStep(
            Vector3 currentAxis,
            Vector3 targetAxis,
            Vector3 angularVelocity,
            float fixedDeltaTime,
            float responseRate,
            float angularDamping,
            float maximumAngularSpeed,
            float maximumAngularAcceleration)
        {
            // Non-finite values, a non-positive step, or an axis shorter than 0.01 all return the
            // incoming velocity unchanged, so bad data never alters the body.
            if (!Finite(currentAxis) || !Finite(targetAxis) || !Finite(angularVelocity)
                || !Finite(fixedDeltaTime) || fixedDeltaTime <= 0f
                || currentAxis.sqrMagnitude < 0.0001f || targetAxis.sqrMagnitude < 0.0001f)
            {
                return angularVelocity;
            }

            currentAxis.Normalize();
            targetAxis.Normalize();
            float cosine = Clamp(Vector3.Dot(currentAxis, targetAxis), -1f, 1f);
            Vector3 cross = Vector3.Cross(currentAxis, targetAxis);
            float crossMagnitude = Sqrt(cross.sqrMagnitude);
            if (crossMagnitude < 0.0001f && cosine < 0f)
            {
                // No deterministic global rotation direction exists for an exact antipode.
                return angularVelocity;
            }

            // The projection onto the current axis is spin about the body's own axis; it is added
            // back untouched at the end, so only tilting motion is corrected.
            Vector3 preservedAxial = currentAxis * Vector3.Dot(angularVelocity, currentAxis);
            Vector3 lateral = angularVelocity - preservedAxial;
            Vector3 desired = Vector3.zero;
            // When the axes are already parallel, desired stays zero, so the lateral rate is
            // simply braked toward zero within the acceleration limit.
            if (crossMagnitude >= 0.0001f)
            {
                // The angle is in radians, 0 to pi. Example: responseRate 4, angle 0.5,
                // lateralRate 1 and damping 0.5 give a speed of 2 - 0.5 = 1.5 rad/s before the
                // clamp.
                float angle = (float)Math.Atan2(crossMagnitude, cosine);
                cross *= 1f / crossMagnitude;
                // The part of the current tilting rate already heading toward the target is
                // subtracted through damping, which brakes the approach and prevents overshoot.
                float lateralRate = Vector3.Dot(lateral, cross);
                float speed = Clamp(
                    angle * Math.Max(0f, responseRate) - lateralRate * Math.Max(0f, angularDamping),
                    -Math.Max(0f, maximumAngularSpeed),
                    Math.Max(0f, maximumAngularSpeed));
                desired = cross * speed;
            }

            Vector3 velocityChange = desired - lateral;
            float changeSpeed = Sqrt(velocityChange.sqrMagnitude);
            // The whole change is limited to acceleration times step; for example, 20 * 0.02
            // allows 0.4 rad/s per fixed step.
            float maximumChange = Math.Max(0f, maximumAngularAcceleration) * fixedDeltaTime;
            if (changeSpeed > maximumChange && changeSpeed > 0.000001f)
            {
                velocityChange *= maximumChange / changeSpeed;
            }

            Vector3 correctedLateral = lateral + velocityChange;
            float lateralLimit = Math.Max(0f, maximumAngularSpeed);
            float correctedSpeed = Sqrt(correctedLateral.sqrMagnitude);
            // The cap is applied only when the lateral rate started within the limit, so a body
            // already spinning faster is slowed through the acceleration limit and not snapped
            // down to the cap.
            if (Sqrt(lateral.sqrMagnitude) <= lateralLimit && correctedSpeed > lateralLimit
                && correctedSpeed > 0.000001f)
            {
                correctedLateral *= lateralLimit / correctedSpeed;
            }

            return preservedAxial + correctedLateral;
        }

        // Writes the corrected angular velocity for one fixed step; the linear velocity is left unchanged.
        internal static void ApplyStep(
            ref Vector3 linearVelocity,
            ref Vector3 angularVelocity,
            Vector3 currentAxis,
            Vector3 targetAxis,
            float fixedDeltaTime,
            float responseRate,
            float angularDamping,
            float maximumAngularSpeed,
            float maximumAngularAcceleration)
        {
            angularVelocity = CalculateStep(
                currentAxis,
                targetAxis,
                angularVelocity,
                fixedDeltaTime,
                responseRate,
                angularDamping,
                maximumAngularSpeed,
                maximumAngularAcceleration);
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        private static float Sqrt(float value)
        {
            return (float)Math.Sqrt(Math.Max(0f, value));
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
