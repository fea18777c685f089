/*
 * Lowers shield-carrying spearmen into a crouch by adding a smoothed offset to their standing
 * height after each physics step. A postfix on the standing handler's batched fixed update asks
 * IsCrouchRequested whether the unit has a cover cue and is able to crouch, and
 * HopliteCrouchRules.Step eases a per-handler contribution toward the matching target. The
 * contribution is tracked apart from the game's own offset, so each step can take it off and put
 * it back on without it building up.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Testudo;

namespace ArcherVolley
{
    internal static class HopliteCrouchRules
    {
        internal const float ArrowOffsetPerBodyScale = 0.12f;
        internal const float MeleeWallOffsetPerBodyScale = 0.50f;
        internal const float BlendPerSecond = 4f;

        /// <summary>
        /// Each call closes deltaTime times 4 of the gap to the target, at most all of it. With
        /// bodyScale 1.5, a melee-wall target of 0.75, contribution 0 and deltaTime 0.02, the
        /// result is 0.06. A melee wall outranks arrow cover; an ineligible unit eases back to 0;
        /// non-finite or non-positive inputs return contribution unchanged.
        /// </summary>
        internal static float Step(float contribution, float bodyScale,
            bool eligible, bool projectileCover, bool frontlineMeleeWall, float deltaTime)
        {
            if (!Finite(contribution) || !Finite(bodyScale) || !Finite(deltaTime)
                || bodyScale <= 0f || deltaTime <= 0f) return contribution;
            float offsetPerScale = frontlineMeleeWall ? MeleeWallOffsetPerBodyScale
                : projectileCover ? ArrowOffsetPerBodyScale : 0f;
            float target = eligible ? bodyScale * offsetPerScale : 0f;
            float amount = Math.Min(1f, deltaTime * BlendPerSecond);
            return contribution + (target - contribution) * amount;
        }

        internal static bool ShouldCrouch(bool isHoplite, bool grounded, bool alive, bool possessed,
            bool falling, bool knockedBack, bool shieldEquipped, bool projectileCover, bool frontlineMeleeWall)
        {
            return isHoplite && grounded && alive && !possessed && !falling && !knockedBack
                && shieldEquipped && (projectileCover || frontlineMeleeWall);
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    internal static class HopliteCrouchPose
    {
        /// <summary>
        /// LastApplied is the offset this code last wrote; Contribution is the crouch part of that
        /// offset.
        /// </summary>
        private sealed class State { internal float LastApplied; internal float Contribution; }
        private static readonly ConditionalWeakTable<object, State> States = new ConditionalWeakTable<object, State>();
        private static AccessTools.FieldRef<StandingHandler, DataHandler> GetStandingData;

        /// <summary>
        /// Patches only when the update method takes no parameters and the data field has the
        /// expected type; otherwise returns false and patches nothing.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            var update = AccessTools.Method(typeof(StandingHandler), "BatchedFixedUpdate");
            if (update == null || update.GetParameters().Length != 0) return false;
            var field = AccessTools.Field(typeof(StandingHandler), "data");
            if (field == null || field.FieldType != typeof(DataHandler)) return false;
            try { GetStandingData = AccessTools.FieldRefAccess<StandingHandler, DataHandler>(field); }
            catch { return false; }
            harmony.Patch(update, postfix: new HarmonyMethod(AccessTools.Method(
                typeof(HopliteCrouchPose), nameof(Postfix))));
            return true;
        }

        internal static void Postfix(StandingHandler __instance)
        {
            if (__instance == null || GetStandingData == null) return;
            var data = GetStandingData(__instance);
            if (data == null) return;
            var unit = data.unit;
            if (!ShieldRig.IsHoplite(unit)) return;
            float current = __instance.selfOffset;
            var state = States.GetOrCreateValue(__instance);
            // If selfOffset still equals the value written last step, the old contribution is
            // subtracted to get back the game's value; if the game has since written something
            // else, that value is taken as it stands.
            float natural = Math.Abs(current - state.LastApplied) < 0.00001f
                ? current - state.Contribution : current;
            bool projectileCover, frontlineMeleeWall;
            bool requested = IsCrouchRequested(unit, out projectileCover, out frontlineMeleeWall);
            float bodyScale = BodyScale(data);
            float contribution = HopliteCrouchRules.Step(state.Contribution, bodyScale,
                requested, projectileCover, frontlineMeleeWall, Time.fixedDeltaTime);
            float applied = natural + contribution;
            __instance.selfOffset = applied; state.Contribution = contribution; state.LastApplied = applied;
        }

        internal static bool IsCrouchRequested(Unit unit)
        {
            bool projectileCover, frontlineMeleeWall;
            return IsCrouchRequested(unit, out projectileCover, out frontlineMeleeWall);
        }

        /// <summary>
        /// Needs a cue from the shield aim controller; the cue itself stands in for a shield being
        /// equipped, and a hip speed above five body scales counts as knocked back.
        /// </summary>
        internal static bool IsCrouchRequested(Unit unit, out bool projectileCover, out bool frontlineMeleeWall)
        {
            projectileCover = false; frontlineMeleeWall = false;
            if (unit == null || unit.data == null) return false;
            return HopliteShieldAimController.TryGetHopliteCrouchBraceCue(unit,
                out projectileCover, out frontlineMeleeWall)
                && HopliteCrouchRules.ShouldCrouch(true, unit.data.isGrounded,
                !unit.dead && !unit.data.Dead, unit.IsRemotelyControlled || (unit.api != null && unit.api.IsPossessed),
                unit.data.fallTime > 0f, unit.data.hip != null && unit.data.hip.velocity.magnitude > 5f * BodyScale(unit.data),
                projectileCover || frontlineMeleeWall, projectileCover, frontlineMeleeWall);
        }

        /// <summary>
        /// Hip-to-head distance, clamped to 0.2 to 10, or 1 when either bone is missing.
        /// </summary>
        private static float BodyScale(DataHandler data)
        {
            if (data == null || data.hip == null || data.head == null) return 1f;
            return Mathf.Clamp(Vector3.Distance(data.hip.position, data.head.position), 0.2f, 10f);
        }
    }
}
