/*
 * Pure march-speed rules shared by battle orders, hoplite walls, the testudo and the phalanx: the
 * front-pair pitch of a battle-order block, forward force regulated against measured speed, the
 * distance left to line contact with its latch band and unlatch delay, the lag-based march pace
 * (alone or raised by a coherent majority), bounded velocity feedback, and forward propulsion
 * faded as the body nears a speed limit. Forces keep their vertical and sideways parts; only the
 * push along the travel direction is ever reduced, and it is never reversed.
 */
using UnityEngine;

namespace ArcherVolley
{
    internal static class FormationMarchPace
    {
        /// <summary>
        /// The testudo seats its front pair of ranks 0.49 apart against a 0.68 column pitch; a
        /// battle-order front pair keeps that ratio to the order's spacing.
        /// </summary>
        private const float FrontPairRatio = 0.49f / 0.68f;
        /// <summary>
        /// Full pace while the worst lag is within 1.1 m, the near-home distance of the testudo and
        /// phalanx. From there the pace falls linearly to MinimumLagPace at 3 m, so one straggler
        /// slows the block but cannot stop it.
        /// </summary>
        private const float FullPaceLag = 1.1f, SlowestPaceLag = 3f, MinimumLagPace = 0.2f;
        /// <summary>
        /// The coherent floor needs at least 8 marchers with 75 % of them near home; it rises from
        /// 0.66 to 0.88 as that share goes from 0.75 to 0.98.
        /// </summary>
        private const int CoherentMinimumMarchers = 8;
        private const float CoherentMinimumRatio = 0.75f, CoherentFullRatio = 0.98f;
        private const float CoherentFloorLow = 0.66f, CoherentFloorHigh = 0.88f;
        /// <summary>
        /// A melee latch made at 1.6 m holds while the front stays within 2.4 m, and is released
        /// only after contact has been lost for 0.8 s.
        /// </summary>
        private const float ContactHysteresisDistance = 2.4f;
        private const float ContactUnlatchDelaySeconds = 0.8f;

        /// <summary>
        /// Example: a spacing of 0.68 gives 0.49, and the default 1.35 gives about 0.97.
        /// </summary>
        internal static float FrontPairSpacingForOrder(float spacing)
        {
            return spacing * FrontPairRatio;
        }

        /// <summary>
        /// Up to paceSpeed the force is unchanged. Above it the forward push shrinks by damping
        /// times the share of the band from paceSpeed to freeSpeed already used, and is gone once
        /// that product reaches 1. Example with pace 1.22, free 1.83 and damping 1.4: the push is
        /// halved at about 1.44 m/s and gone from about 1.66 m/s; damping 0.7 keeps it until 1.83.
        /// </summary>
        internal static Vector3 RegulateForwardForce(Vector3 force, Vector3 direction, Vector3 velocity,
            float paceSpeed, float damping, float freeSpeed)
        {
            Vector3 forward = Flat(direction).normalized;
            if (forward.sqrMagnitude < 0.5f || damping <= 0f) return force;
            float zeroAt = paceSpeed + Mathf.Max(0f, freeSpeed - paceSpeed) / damping;
            return FadeAlong(force, forward, Vector3.Dot(velocity, forward), paceSpeed, zeroAt);
        }

        /// <summary>
        /// Zero or less means the front is in contact; a positive value is the distance the anchor
        /// may still advance.
        /// </summary>
        internal static float DistanceToContact(float frontContactDistance, float releaseDistance)
        {
            return frontContactDistance - releaseDistance;
        }

        /// <summary>
        /// Example: a worst lag of 0.8 gives 1, 2.05 gives 0.6 and anything from 3 on gives 0.2.
        /// </summary>
        internal static float PaceForLag(float worstLag)
        {
            return Mathf.Lerp(1f, MinimumLagPace, Mathf.InverseLerp(FullPaceLag, SlowestPaceLag, worstLag));
        }

        /// <summary>
        /// The lag pace, raised toward a coherent floor when allowed and at least 8 marchers with
        /// 75 % near home. Example: 10 marchers with 9 near home give a share of 0.9, InverseLerp
        /// about 0.65 and SmoothStep about 0.82, so the pace is at least 0.82.
        /// </summary>
        internal static float PaceForLag(float worstLag, int measured, int nearHome, bool allowCoherentFloor)
        {
            float lagPace = PaceForLag(worstLag);
            if (!allowCoherentFloor || measured < CoherentMinimumMarchers) return lagPace;
            float coherentRatio = (float)nearHome / measured;
            if (coherentRatio < CoherentMinimumRatio) return lagPace;
            float completeness = Mathf.InverseLerp(CoherentMinimumRatio, CoherentFullRatio, coherentRatio);
            return Mathf.Max(lagPace, Mathf.SmoothStep(CoherentFloorLow, CoherentFloorHigh, completeness));
        }

        /// <summary>
        /// True while the measured contact distance stays inside the band; no enemy (infinity) is
        /// outside it.
        /// </summary>
        internal static bool IsWithinContactHysteresis(float distance)
        {
            return distance <= ContactHysteresisDistance;
        }

        /// <summary>
        /// A negative noContactSince is the "contact not lost" marker and never elapses.
        /// </summary>
        internal static bool HasContactUnlatchDelayElapsed(float noContactSince, float now)
        {
            return noContactSince >= 0f && now - noContactSince >= ContactUnlatchDelaySeconds;
        }

        /// <summary>
        /// The same bounded velocity error as SarissaReturnMath.CenterAcceleration: horizontal
        /// desired minus actual, capped at maximumAcceleration, and zero while the body moves
        /// faster than impactSpeedLimit.
        /// </summary>
        internal static Vector3 BoundedVelocityFeedback(Vector3 desiredVelocity, Vector3 actualVelocity,
            float maximumAcceleration, float impactSpeedLimit)
        {
            return Testudo.SarissaReturnMath.CenterAcceleration(
                desiredVelocity, actualVelocity, maximumAcceleration, impactSpeedLimit);
        }

        /// <summary>
        /// Along the requested direction, the push is kept in full up to the requested speed and
        /// fades linearly to nothing at speedLimit. Example: requested 1.22, limit 1.83 and a body
        /// at 1.525 m/s keep half the forward push.
        /// </summary>
        internal static Vector3 FadeForwardPropulsion(Vector3 force, Vector3 requestedVelocity, Vector3 velocity,
            float speedLimit)
        {
            Vector3 forward = Flat(requestedVelocity);
            float requestedSpeed = forward.magnitude;
            if (requestedSpeed < 0.0001f) return force;
            forward /= requestedSpeed;
            return FadeAlong(force, forward, Vector3.Dot(velocity, forward),
                Mathf.Min(requestedSpeed, speedLimit), speedLimit);
        }

        /// <summary>
        /// Scales only a positive push along forward: whole at or below fadeFrom, none at or above
        /// zeroAt.
        /// </summary>
        private static Vector3 FadeAlong(Vector3 force, Vector3 forward, float speed, float fadeFrom, float zeroAt)
        {
            float drive = Vector3.Dot(force, forward);
            if (drive <= 0f || speed <= fadeFrom) return force;
            float keep = zeroAt > fadeFrom ? Mathf.Clamp01((zeroAt - speed) / (zeroAt - fadeFrom)) : 0f;
            return force - forward * (drive * (1f - keep));
        }

        private static Vector3 Flat(Vector3 value)
        {
            return new Vector3(value.x, 0f, value.z);
        }
    }
}
