/*
 * Decides how a shield squad should answer a projectile. TryEvaluate tests whether a projectile on
 * a straight path will pass close to a target soon, and IsOverheadTrajectory flags steep descents.
 * ShouldHoldOverhead keeps an overhead stance for a grace window after the last such threat, and
 * SelectResponse combines the flags, with overhead ranking above aiming. Every method is
 * stateless, so callers must keep the last threat time themselves.
 */
using UnityEngine;

namespace Testudo {
    // Pure threat predicates for the squad director.
    internal static class HopliteThreatMath {
        private const float MinimumThreatSpeed = 2.5f;

        internal static bool IsOverheadTrajectory(Vector3 velocity,
                float minimumDescentFraction) {
            float speed = velocity.magnitude;
            // Dividing y by speed gives the descent fraction: velocity (3, -4, 0) has speed 5 and
            // fraction -0.8, which passes a required fraction of 0.5. Speeds below 2.5 are
            // rejected first, which also avoids dividing by zero.
            return speed >= MinimumThreatSpeed
                && velocity.y / speed <= -Mathf.Clamp01(minimumDescentFraction);
        }

        internal static bool ShouldHoldOverhead(float lastThreatTime, float now,
                float holdSeconds) {
            // A threat time later than now never holds, and a negative hold counts as zero.
            return now >= lastThreatTime
                && now - lastThreatTime <= Mathf.Max(0f, holdSeconds);
        }

        internal static HopliteThreatResponse SelectResponse(bool overheadThreat,
                bool holdOverhead, bool directThreat) {
            if (overheadThreat || holdOverhead) return HopliteThreatResponse.Overhead;
            return directThreat ? HopliteThreatResponse.Aim : HopliteThreatResponse.None;
        }

        internal static bool IsHostile(int projectileTeam, int targetTeam) {
            return projectileTeam != targetTeam;
        }

        internal static bool TryEvaluate(Vector3 projectilePosition, Vector3 velocity,
                Vector3 targetPosition,
                float maximumRange, float maximumTime, float maximumMissDistance,
                float minimumClosingSpeed,
                out float closestTime, out float missDistanceSquared) {
            closestTime = 0f;
            // Outputs are reset so that a false return reports zero time and an infinite miss
            // distance.
            missDistanceSquared = Mathf.Infinity;
            float speedSquared = velocity.sqrMagnitude;
            if (speedSquared < minimumClosingSpeed * minimumClosingSpeed) return false;

            Vector3 toTarget = targetPosition - projectilePosition;
            float rangeSquared = toTarget.sqrMagnitude;
            if (rangeSquared > maximumRange * maximumRange) return false;

            float range = Mathf.Sqrt(rangeSquared);
            float closingSpeed = Vector3.Dot(velocity, toTarget)
                    / Mathf.Max(0.001f, range);
            if (closingSpeed < minimumClosingSpeed) return false;

            // Projecting the target offset onto the velocity gives the time of closest approach:
            // an offset (10,0,0) with velocity (20,0,0) gives 0.5 seconds, and the predicted point
            // lands on the target with zero miss.
            closestTime = Vector3.Dot(toTarget, velocity) / speedSquared;
            if (closestTime <= 0f || closestTime > maximumTime) return false;

            Vector3 predictedTarget = projectilePosition + velocity * closestTime;
            Vector3 miss = predictedTarget - targetPosition;
            missDistanceSquared = miss.sqrMagnitude;
            return missDistanceSquared <= maximumMissDistance * maximumMissDistance;
        }
    }
}
