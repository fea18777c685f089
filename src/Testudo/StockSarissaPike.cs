/*
 * Recognises the stock pike and uses that to drive two Harmony prefixes. GetOwner goes from a
 * rigidbody to its Weapon and reads the private holdable and rig fields by reflection. It accepts
 * the unit only when that rig is the queried rigidbody and the weapon sits in one of the unit's
 * hands. IsIncomingWeapon and IsStockPike add right-hand and blueprint checks. SarissaParryPatch
 * skips a parry against that weapon, and StockPikeDropPatch skips the drop while a living holder
 * carries it. SarissaPoseMath and SarissaPredictiveClearanceMath are separate pure step functions
 * for gait pose and vertical clearance.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    // Identify the original Sarissa only from native scene records. The rigidbody must still be
    // its holder's weapon rigidbody, and the blueprint must match the stock weapon; no weapon or
    // unit component is appended.
    internal static class StockSarissaPike
    {
        /// <summary>
        /// Both fields are looked up once by name. If either lookup comes back null, GetOwner
        /// returns null for every body, and nothing is recognised as a pike.
        /// </summary>
        private static readonly FieldInfo WeaponHoldableField =
            AccessTools.Field(typeof(Weapon), "holdable");
        private static readonly FieldInfo HoldableRigField =
            AccessTools.Field(typeof(Holdable), "rig");

        internal static Unit GetOwner(Rigidbody body)
        {
            if (body == null || WeaponHoldableField == null || HoldableRigField == null)
            {
                return null;
            }

            // Some TABS bearer setup paths aim a child/proxy rigidbody rather than the ancestor
            // rigidbody that owns the native Weapon component, so a missed lookup is resolved
            // through the rigidbody hierarchy.
            Weapon weapon = body.GetComponent<Weapon>();
            if (weapon == null)
            {
                weapon = body.GetComponentInParent<Weapon>();
            }

            if (weapon == null)
            {
                weapon = body.GetComponentInChildren<Weapon>();
            }

            if (weapon == null)
            {
                return null;
            }

            // Wherever the Weapon was found, the holdable's rig must be the queried rigidbody
            // itself, or no owner is returned.
            Holdable holdable = WeaponHoldableField.GetValue(weapon) as Holdable;
            if (holdable == null || holdable.holderData == null || holdable.holderData.unit == null
                || HoldableRigField.GetValue(holdable) != body)
            {
                return null;
            }

            Unit unit = holdable.holderData.unit;
            // The weapon must be the unit's current right or left weapon; otherwise null is
            // returned, even if holderData still names a unit.
            if (unit.WeaponHandler == null || (unit.WeaponHandler.rightWeapon != weapon
                && unit.WeaponHandler.leftWeapon != weapon))
            {
                return null;
            }

            return unit;
        }

        internal static bool IsIncomingWeapon(Rigidbody body)
        {
            Unit unit = GetOwner(body);
            if (unit == null)
            {
                return false;
            }

            // Only the right-hand weapon counts, and its rigidbody must be the queried body.
            Weapon weapon = unit.WeaponHandler.rightWeapon;
            if (weapon == null || weapon.rigidbody != body)
            {
                return false;
            }

            UnitBlueprint blueprint = unit.unitBlueprint;
            // Both StockFormationWeapons checks must pass: the blueprint must be a managed bearer,
            // and its right weapon must match this weapon.
            return StockFormationWeapons.IsManagedBearer(blueprint)
                && StockFormationWeapons.MatchesWeapon(blueprint, blueprint.RightWeapon, weapon);
        }

        internal static bool IsStockPike(Unit unit)
        {
            if (unit == null || unit.WeaponHandler == null || unit.WeaponHandler.rightWeapon == null)
            {
                return false;
            }

            UnitBlueprint blueprint = unit.unitBlueprint;
            Weapon weapon = unit.WeaponHandler.rightWeapon;
            // This check uses IsPike instead of IsManagedBearer, so it can accept a different set
            // of blueprints than IsIncomingWeapon.
            return StockFormationWeapons.IsPike(blueprint)
                && StockFormationWeapons.MatchesWeapon(blueprint, blueprint.RightWeapon, weapon);
        }
    }

    // TABS does not bind a separate Parry owner. Resolve the defending unit from the
    // ConditionalEvent data or the component hierarchy before deciding whether to parry.
    internal static class SarissaParryPatch
    {
        /// <summary>
        /// Harmony prefix: returning false skips the original parry. The defender is taken from the
        /// event data first, then from the Parry's parents, then from the event's parents.
        /// </summary>
        private static bool Prefix(Parry __instance, ConditionalEvent ___conditionalEvent)
        {
            Unit defender = ___conditionalEvent == null || ___conditionalEvent.data == null
                ? null : ___conditionalEvent.data.unit;
            if (defender == null && __instance != null)
            {
                defender = __instance.GetComponentInParent<Unit>();
            }

            if (defender == null && ___conditionalEvent != null)
            {
                defender = ___conditionalEvent.GetComponentInParent<Unit>();
            }

            // An excluded defender never parries, whatever weapon is incoming.
            if (ArcherVolley.ParryExclusions.IsExcludedDefender(defender))
            {
                return false;
            }

            // Without a conditional event the parry runs. Otherwise it is skipped only when the
            // cached enemy weapon is a stock pike's right-hand weapon.
            return ___conditionalEvent == null || !StockSarissaPike.IsIncomingWeapon(
                ___conditionalEvent.cachedEnemyWeapon);
        }
    }

    internal static class StockPikeDropPatch
    {
        /// <summary>
        /// Harmony prefix: returning true lets the original drop run. The Weapon is searched on the
        /// instance, then its parents, then its children, including inactive ones.
        /// </summary>
        internal static bool Prefix(Component __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            Weapon weapon = __instance.GetComponent<Weapon>();
            if (weapon == null)
            {
                weapon = __instance.GetComponentInParent<Weapon>();
            }

            if (weapon == null)
            {
                weapon = __instance.GetComponentInChildren<Weapon>(true);
            }

            if (weapon == null || weapon.rigidbody == null)
            {
                return true;
            }

            Unit unit = StockSarissaPike.GetOwner(weapon.rigidbody);
            // The drop is skipped only when the unit carries this weapon as its stock right-hand
            // pike and is still alive. A null owner makes IsStockPike false, so the drop proceeds.
            bool freezeWeapon = StockSarissaPike.IsStockPike(unit)
                && unit.WeaponHandler.rightWeapon == weapon;
            bool holderAlive = unit != null && unit.data != null && !unit.data.Dead;
            return !(freezeWeapon && holderAlive);
        }
    }

    // Finite, fixed-rate gait tilt angle and horizontal heading steps.
    internal static class SarissaPoseMath
    {
        /// <summary>
        /// The target is clamped to 0 to 90 degrees, but the current value is not. Example: current
        /// 10, target 40, 60 degrees per second and a step of 0.02 give a step of 1.2, so the
        /// result is 11.2.
        /// </summary>
        internal static float AdvanceAngle(float current, float target, float degreesPerSecond, float deltaTime)
        {
            target = Math.Max(0f, Math.Min(90f, target));
            float maximumStep = Math.Max(0f, degreesPerSecond) * Math.Max(0f, deltaTime);
            float error = target - current;
            return current + Math.Max(-maximumStep, Math.Min(maximumStep, error));
        }

        internal static bool ShouldKeepPoseForGait(
            bool eligible,
            bool grounded,
            float ungroundedSeconds,
            float graceSeconds,
            bool persistentUprightCarry = false)
        {
            // Eligibility is always required. A persistent upright carry then overrides grounding;
            // otherwise the pose is kept while grounded or within the grace time.
            return eligible && (persistentUprightCarry || grounded
                || ungroundedSeconds <= Math.Max(0f, graceSeconds));
        }

        internal static UnityEngine.Vector3 SelectGravityAxisTarget(
            float requestedAngle,
            UnityEngine.Vector3 targetAxis)
        {
            // At 89 degrees or more, the target becomes world up instead of the given axis.
            return requestedAngle >= 89f
                ? UnityEngine.Vector3.up
                : targetAxis;
        }

        internal static float SelectGaitAngle(
            bool ordinaryGaitUngrounded,
            bool hasLastPose,
            float lastAngle,
            float requestedAngle)
        {
            // While the ordinary gait is ungrounded and a last pose exists, the last angle is held
            // instead of following the request.
            return ordinaryGaitUngrounded && hasLastPose ? lastAngle : requestedAngle;
        }

        internal static UnityEngine.Vector3 SelectGaitHeading(
            bool ordinaryGaitUngrounded,
            bool hasLastPose,
            UnityEngine.Vector3 lastHeading,
            UnityEngine.Vector3 requestedHeading)
        {
            // Uses the same rule as SelectGaitAngle, so the heading and the angle are held or
            // released together.
            return ordinaryGaitUngrounded && hasLastPose ? lastHeading : requestedHeading;
        }

        internal static UnityEngine.Vector3 AdvanceHeading(
            UnityEngine.Vector3 current,
            UnityEngine.Vector3 desired,
            float degreesPerSecond,
            float deltaTime)
        {
            current.y = 0f;
            desired.y = 0f;
            // When the desired direction is degenerate, the current heading is kept normalized; if
            // both are degenerate, world forward is returned.
            if (desired.sqrMagnitude < 0.0001f)
            {
                return current.sqrMagnitude < 0.0001f
                    ? UnityEngine.Vector3.forward
                    : current.normalized;
            }

            desired.Normalize();
            if (current.sqrMagnitude < 0.0001f)
            {
                return desired;
            }

            current.Normalize();
            // Yaw is measured from +Z toward +X, which matches the Sin and Cos rebuild at the end.
            float currentAngle = (float)(Math.Atan2(current.x, current.z) * 57.29577951308232);
            float desiredAngle = (float)(Math.Atan2(desired.x, desired.z) * 57.29577951308232);
            float delta = desiredAngle - currentAngle;
            // Wraps the difference into -180 to 180 so the turn takes the shorter way; for
            // example, 170 to -170 gives -340, which becomes 20.
            while (delta > 180f)
            {
                delta -= 360f;
            }

            while (delta < -180f)
            {
                delta += 360f;
            }

            float maxStep = Math.Max(0f, degreesPerSecond) * Math.Max(0f, deltaTime);
            float appliedDelta = Math.Max(-maxStep, Math.Min(maxStep, delta));
            // The result is always a horizontal unit vector.
            float angle = (currentAngle + appliedDelta) * 0.017453292f;
            return new UnityEngine.Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle));
        }
    }

    // A fixed-update predictor opens countermovement before a jump removes ground clearance.
    // It never reads animation state and caps each velocity change.
    internal static class SarissaPredictiveClearanceMath
    {
        /// <summary>
        /// Returns a capped vertical velocity change: positive when the predicted clearance falls
        /// too low, negative to damp a rise. The out value is zero whenever the method returns
        /// false.
        /// </summary>
        internal static bool TryGetDeltaVelocity(
            float clearance,
            float verticalVelocity,
            float gravity,
            float bodyScale,
            float healthyHipClearance,
            float existingSupportAcceleration,
            float predictionSeconds,
            float maxDeltaVelocity,
            out float deltaVelocity)
        {
            deltaVelocity = 0f;
            // Accepted ranges are body scale 0.25 to 4, healthy clearance 0.35 to 1.5 body scales,
            // and a prediction horizon of 0.08 to 0.12 seconds.
            if (!Finite(clearance) || !Finite(verticalVelocity) || !Finite(gravity)
                || !Finite(bodyScale) || !Finite(healthyHipClearance)
                || !Finite(existingSupportAcceleration)
                || !Finite(predictionSeconds) || !Finite(maxDeltaVelocity)
                || clearance < 0f || bodyScale < 0.25f || bodyScale > 4f
                || healthyHipClearance < bodyScale * 0.35f
                || healthyHipClearance > bodyScale * 1.5f
                || predictionSeconds < 0.08f || predictionSeconds > 0.12f
                || maxDeltaVelocity <= 0f)
            {
                return false;
            }

            float minimumPredicted = Math.Max(bodyScale * 0.18f, healthyHipClearance * 0.8f);
            float maximumRecoverableClearance = healthyHipClearance * 1.5f;
            // Above 1.5 times the healthy clearance, no change is made.
            if (clearance > maximumRecoverableClearance)
            {
                return false;
            }

            // Existing support acceleration is fed forward, net of gravity and clamped.
            float authority = Math.Max(-30f, Math.Min(30f, existingSupportAcceleration - Math.Max(0f, gravity)));
            // Example: clearance 0.5, velocity -1, horizon 0.1 and authority -9.81 give 0.5 - 0.1
            // - 0.049, or 0.351.
            float predictedClearance = clearance + verticalVelocity * predictionSeconds
                + 0.5f * authority * predictionSeconds * predictionSeconds;
            if (!Finite(predictedClearance))
            {
                return false;
            }

            // Lift is applied only when the body is not rising faster than 0.05. Continuing the
            // example with healthy clearance 0.9: the minimum is max(0.18, 0.72) = 0.72, so (0.72
            // - 0.351) / 0.1 = 3.69, which is then capped at the maximum.
            if (predictedClearance < minimumPredicted && verticalVelocity < 0.05f)
            {
                float requiredDelta = (minimumPredicted - predictedClearance) / predictionSeconds;
                deltaVelocity = Math.Min(Math.Max(0f, requiredDelta), maxDeltaVelocity);
                return deltaVelocity > 0f;
            }

            // Soft damping prevents the trigger from tugging a body into an apex or counteracting
            // normal gravity once the root has a healthy predicted clearance.
            float dampingVelocityThreshold = Math.Min(0.8f, bodyScale * 0.55f);
            // A fast rise above 62% of the healthy clearance is damped by the excess over the
            // threshold.
            if (verticalVelocity > dampingVelocityThreshold
                && clearance > healthyHipClearance * 0.62f)
            {
                deltaVelocity = -Math.Min(verticalVelocity - dampingVelocityThreshold, maxDeltaVelocity);
                return deltaVelocity < 0f;
            }

            float maximumPredicted = healthyHipClearance * 1.05f;
            // A rise that is predicted to pass 105% of the healthy clearance is trimmed, and that
            // trim is capped at the maximum.
            if (verticalVelocity > 0.05f && predictedClearance > maximumPredicted)
            {
                float requiredDamping = (predictedClearance - maximumPredicted) / predictionSeconds;
                deltaVelocity = -Math.Min(Math.Max(0f, requiredDamping), maxDeltaVelocity);
                return deltaVelocity < 0f;
            }

            return false;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
