/*
 * Harmony prefix that intercepts the delayed force animation of a stock sarissa pike whose spell
 * animation targets rig "All" and replaces it with a short forward step. When the owner is
 * grounded with a non-kinematic hip and PhalanxController does not suppress the step, it reuses or
 * adds a SarissaAttackStep on the unit and starts it; either way the original method is skipped.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    internal static class SarissaAttackPatches
    {
        private static readonly FieldInfo AnimationRigField = AccessTools.Field(typeof(SpellAnimation), "animationRig");

        internal static bool PlayAnimationAfterDelayPrefix(
            WeaponForceAnimation __instance,
            SpellAnimation animation,
            Vector3 position,
            Rigidbody targetRig,
            ref IEnumerator __result)
        {
            Weapon weapon = __instance == null ? null : __instance.GetComponentInParent<Weapon>();
            if (weapon == null || weapon.rigidbody == null || !StockSarissaPike.IsIncomingWeapon(weapon.rigidbody) ||
                animation == null || AnimationRigField == null ||
                !string.Equals(AnimationRigField.GetValue(animation).ToString(), "All",
                    System.StringComparison.Ordinal))
            {
                // Returning true lets the original method run unchanged for every other weapon or
                // animation.
                return true;
            }

            Unit owner = StockSarissaPike.GetOwner(weapon.rigidbody);
            Rigidbody hipBody = GetHipBody(owner);
            if (owner != null && owner.data != null && owner.data.isGrounded && hipBody != null &&
                !hipBody.isKinematic && !PhalanxController.ShouldSuppressAttackStep(owner, position))
            {
                SarissaAttackStep step = owner.GetComponent<SarissaAttackStep>();
                if (step == null)
                {
                    step = owner.gameObject.AddComponent<SarissaAttackStep>();
                }
                step.BeginAcceptedAttack(owner, position);
            }

            // The caller gets a coroutine that ends on its first MoveNext, so the native animation
            // never plays even when no step starts.
            __result = EmptyEnumerator.Instance;
            return false;
        }

        /// <summary>
        /// Prefers the hip body held in the unit's data and falls back to the Rigidbody on
        /// unit.Hip.
        /// </summary>
        private static Rigidbody GetHipBody(Unit unit)
        {
            if (unit == null || unit.data == null)
            {
                return null;
            }
            return unit.data.hip != null
                ? unit.data.hip
                : unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>();
        }

        private sealed class EmptyEnumerator : IEnumerator
        {
            internal static readonly EmptyEnumerator Instance = new EmptyEnumerator();
            public object Current { get { return null; } }
            public bool MoveNext() { return false; }
            public void Reset() { }
        }
    }
}
