/*
 * A Harmony prefix on the native weapon attack that decides whether the attack runs, and with
 * which arguments. It first checks the unit: roof, order and phalanx rules can cancel the attack,
 * and melee units may be switched to their melee weapon. For ranged units it can retarget a flank
 * attack, swap in a focus target, and write the result back into the attack arguments. It finally
 * offers the shot to the volley coordinator, which can take it over.
 */
using HarmonyLib;
using Landfall.TABS;
using System.Reflection;
using UnityEngine;

namespace ArcherVolley
{
    internal static class WeaponHandlerAttackPatch
    {
        /// <summary>
        /// Looked up once by reflection; if the field is absent the unit resolves to null for every
        /// call.
        /// </summary>
        private static readonly FieldInfo UnitField = AccessTools.Field(typeof(WeaponHandler), "unit");
        private static readonly FieldInfo MainRigField = AccessTools.Field(typeof(DataHandler), "mainRig");

        /// <summary>
        /// Returning false skips the native attack, and writes into __args change what the native
        /// method receives, assumed in the order target, rig, direction and force-weapon.
        /// </summary>
        internal static bool Prefix(WeaponHandler __instance, object[] __args)
        {
            var unit = __instance == null || UnitField == null
                ? null
                : UnitField.GetValue(__instance) as Unit;
            // The roof and order checks run before the melee branch, so they can cancel melee
            // attacks as well.
            if (Testudo.TestudoController.ShouldSuppressRoofAttack(unit))
            {
                return false;
            }
            if (BattleOrders.ShouldSuppressAttack(unit))
            {
                return false;
            }
            if (ArcherQuiver.IsMelee(unit))
            {
                // A melee unit that is neither possessed nor remotely controlled and holds
                // the depletion sword is forced to its melee weapon; every other attack
                // passes through untouched.
                if (__args != null && __args.Length >= 4 &&
                    (unit.api == null || !unit.api.IsPossessed) &&
                    !unit.IsRemotelyControlled &&
                    ArcherQuiver.IsEquippedDepletionSword(unit, __instance))
                {
                    __args[3] = WeaponHandler.ForceWeapon.Melee;
                }
                return true;
            }
            if (__args == null || __args.Length < 4)
            {
                return true;
            }

            var target = (Vector3)__args[0];
            var targetRig = __args[1] as Rigidbody;
            var direction = (Vector3)__args[2];
            // The unit is read before the flank retarget, so a focus target equal to the native
            // one keeps any flank retarget.
            var originalTargetUnit = targetRig == null
                ? null
                : targetRig.GetComponentInParent<Unit>();
            Testudo.PhalanxController.TryRetargetFlankAttack(unit, ref target, ref targetRig, ref direction);
            // A focus order may replace the target; without one the native target stays.
            var focusTarget = BattleOrders.OverrideTarget(unit, originalTargetUnit);
            if (focusTarget != null && focusTarget != originalTargetUnit &&
                focusTarget.data != null && MainRigField != null)
            {
                var focusRig = MainRigField.GetValue(focusTarget.data) as Rigidbody;
                if (focusRig != null)
                {
                    targetRig = focusRig;
                    target = focusRig.position;
                    // Aims from the hip, else from the transform; with no unit the shooter point
                    // is the target itself, giving a zero direction.
                    var shooter = unit == null || unit.Hip == null
                        ? (unit == null ? target : unit.transform.position)
                        : unit.Hip.position;
                    direction = (target - shooter).normalized;
                }
            }
            // Written back unconditionally so the native call sees any flank or focus retarget.
            __args[0] = target;
            __args[1] = targetRig;
            __args[2] = direction;
            // Runs on the final rig, after both retargets.
            if (Testudo.PhalanxController.ShouldSuppressAttack(unit, targetRig))
            {
                return false;
            }

            var forceWeapon = (WeaponHandler.ForceWeapon)__args[3];
            // A queued shot returns false, so the native attack is skipped.
            return !VolleyCoordinator.TryQueue(
                __instance, target, targetRig, direction, forceWeapon);
        }

    }
}
