/*
 * Skips the game's delayed whole-body force animation when a one-handed shield's bash fires while
 * its unit is being held in a formed line, and leaves every other case to the original method. The
 * prefix asks IsFormedShieldBodyImpulse. That method reads the animation's rig setting by
 * reflection, resolves the weapon and owner through IsHeldShieldWeapon, and rejects dead, broken,
 * possessed or remotely controlled owners. It then defers to the two controllers'
 * ShouldHoldBashLine checks. On a match the prefix returns a shared enumerator that finishes at
 * once, so the coroutine does nothing.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    /// <summary>
    /// A one-handed shield's front plate is also its most-used bash weapon.
    /// Vanilla plays that plate's whole-body force animation through a delayed
    /// coroutine. This prefix replaces that coroutine with an empty one for held
    /// shields only while this mod is deliberately holding the unit in a formed line.
    /// Every other weapon, arm, and impulse mode retains vanilla behavior.
    /// </summary>
    internal static class ShieldBashPatches
    {
        /// <summary>
        /// Looked up once. If the field is not found, this stays null and IsFormedShieldBodyImpulse
        /// returns false, so vanilla always runs.
        /// </summary>
        private static readonly FieldInfo AnimationRigField =
            AccessTools.Field(typeof(SpellAnimation), "animationRig");

        /// <summary>
        /// Returning true lets Harmony run the original method. Returning false with __result set
        /// hands the caller the empty enumerator instead of the wind-up coroutine.
        /// </summary>
        internal static bool PlayAnimationAfterDelayPrefix(
            WeaponForceAnimation __instance,
            SpellAnimation animation,
            Vector3 position,
            Rigidbody targetRig,
            ref IEnumerator __result)
        {
            if (!IsFormedShieldBodyImpulse(__instance, animation, out Unit attacker, out Weapon weapon))
                return true;

            // Skip vanilla's delayed wind-up coroutine for a shield held in a formed line.
            __result = EmptyEnumerator.Instance;
            return false;
        }

        private static bool IsFormedShieldBodyImpulse(
            WeaponForceAnimation effect, SpellAnimation animation, out Unit attacker, out Weapon weapon)
        {
            attacker = null;
            weapon = null;
            // Only the "All" rig mode qualifies. The field's value is converted to its string form
            // and compared ordinally, so any other mode, or a null value, lets vanilla run.
            if (effect == null || animation == null || AnimationRigField == null ||
                !string.Equals(Convert.ToString(AnimationRigField.GetValue(animation)),
                    "All", StringComparison.Ordinal))
                return false;
            weapon = effect.GetComponentInParent<Weapon>();
            // The attacker null test comes before any member access on it. A possessed or remotely
            // controlled unit keeps vanilla bashing even inside a line.
            if (!IsHeldShieldWeapon(weapon, out attacker) || attacker == null ||
                attacker.dead || attacker.data == null || attacker.data.Dead ||
                ArcherVolley.BattleOrders.IsBroken(attacker) ||
                attacker.IsRemotelyControlled || (attacker.api != null && attacker.api.IsPossessed))
                return false;
            // Either controller may claim the line. A unit held by neither bashes normally.
            return TestudoController.ShouldHoldBashLine(attacker) ||
                HopliteShieldAimController.ShouldHoldBashLine(attacker);
        }

        private static bool IsHeldShieldWeapon(Weapon weapon, out Unit attacker)
        {
            attacker = null;
            if (weapon == null || weapon.rigidbody == null ||
                weapon.GetComponentInChildren<MeleeWeapon>(true) == null ||
                !ShieldRig.IsShieldCandidate(weapon))
                return false;
            Unit owner = StockSarissaPike.GetOwner(weapon.rigidbody);
            // The owner must hold this exact weapon in its right or left hand. A shield that
            // resolves to an owner but is not currently equipped does not qualify.
            if (owner == null || owner.WeaponHandler == null ||
                owner.WeaponHandler.rightWeapon != weapon && owner.WeaponHandler.leftWeapon != weapon)
                return false;
            attacker = owner;
            return true;
        }

        private sealed class EmptyEnumerator : IEnumerator
        {
            /// <summary>
            /// One shared instance is enough: MoveNext always returns false and Reset changes
            /// nothing, so no state carries between uses.
            /// </summary>
            internal static readonly EmptyEnumerator Instance = new EmptyEnumerator();
            public object Current { get { return null; } }
            public bool MoveNext() { return false; }
            public void Reset() { }
        }
    }
}
