/*
 * Uses a Harmony transpiler on the game's Balance.DoBalance(BalanceDataInstance) to multiply the
 * value read from its single forceMultiplier field by WalkingGain(data). WalkingGain returns 1.15
 * for grounded, upright, living, locally controlled units in supported battles, and 1 otherwise,
 * which keeps the original force in every other case. Install resolves every member by name and
 * checks its type before patching. It returns false on any mismatch or patch failure, and Harmony
 * leaves the method unpatched when the transpiler throws. The supported-battle result is cached
 * per frame because WalkingGain runs on every balance call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    /// <summary>
    /// Uses the implementation's owned Balance multiplier to improve ordinary walking recovery.
    /// </summary>
    internal static class UnitLocomotion
    {
        /// <summary>
        /// Example: a forceMultiplier of 2 becomes 2.3 for a qualifying unit.
        /// </summary>
        internal const float WalkingBalanceGain = 1.15f;
        private static FieldInfo _balanceDataField;
        private static FieldInfo _forceMultiplierField;
        private static MethodInfo _fallMethod;
        /// <summary>
        /// Starts at -1 so the first call in any frame always evaluates the battle state.
        /// </summary>
        private static int _battleStateFrame = -1;
        private static bool _supportedBattleThisFrame;

        internal static float WalkingGain(DataHandler data)
        {
            // The negated form also returns 1 when fallTime is NaN; ragdollControl must be above
            // 0.5, and inactive objects get no boost.
            if (data == null || data.Dead || !data.isGrounded || !(data.fallTime <= 0f) ||
                data.ragdollControl <= 0.5f || !data.gameObject.activeInHierarchy) return 1f;
            Unit unit = data.unit;
            // Requiring unit.data to be this same handler keeps a handler from boosting a unit it
            // does not belong to.
            return unit != null && unit.data == data && !unit.dead && !unit.IsRemotelyControlled &&
                IsSupportedBattleThisFrame() ? WalkingBalanceGain : 1f;
        }

        private static bool IsSupportedBattleThisFrame()
        {
            int frame = UnityEngine.Time.frameCount;
            if (_battleStateFrame != frame)
            {
                _supportedBattleThisFrame = BattleOrders.IsSupportedBattle;
                _battleStateFrame = frame;
            }
            return _supportedBattleThisFrame;
        }

        /// <summary>
        /// Requires exactly one DoBalance overload taking a BalanceDataInstance, a DataHandler
        /// field named data, a float field named forceMultiplier and a parameterless bool Fall
        /// method.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            Type balanceType = AccessTools.TypeByName("Balance");
            Type balanceDataType = AccessTools.TypeByName("BalanceDataInstance");
            if (balanceType == null || balanceDataType == null) return false;
            MethodInfo[] methods = AccessTools.GetDeclaredMethods(balanceType).Where(method => method.Name == "DoBalance" &&
                method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == balanceDataType).ToArray();
            if (methods.Length != 1) return false;
            _balanceDataField = AccessTools.Field(balanceType, "data");
            _forceMultiplierField = AccessTools.Field(balanceType, "forceMultiplier");
            _fallMethod = AccessTools.Method(balanceType, "Fall");
            if (_balanceDataField == null || _balanceDataField.FieldType != typeof(DataHandler) ||
                _forceMultiplierField == null || _forceMultiplierField.FieldType != typeof(float) ||
                _fallMethod == null || _fallMethod.ReturnType != typeof(bool) || _fallMethod.GetParameters().Length != 0) return false;
            try
            {
                harmony.Patch(methods[0],
                    transpiler: new HarmonyMethod(AccessTools.Method(typeof(UnitLocomotion), nameof(BalanceTranspiler))));
                return true;
            }
            catch
            {
                // Clears the handles after a failed patch so no resolved members are kept for an
                // unpatched method.
                _balanceDataField = null; _forceMultiplierField = null; _fallMethod = null;
                return false;
            }
        }

        /// <summary>
        /// Accepts the IL only if forceMultiplier is read exactly once, the last Fall call comes
        /// before that read, and a conditional branch lies within the four instructions before
        /// Fall; otherwise it throws, so Install returns false.
        /// </summary>
        private static IEnumerable<CodeInstruction> BalanceTranspiler(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = source.ToList();
            int reads = 0, read = -1, fall = -1;
            for (int index = 0; index < code.Count; index++)
            {
                CodeInstruction instruction = code[index];
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, _forceMultiplierField))
                {
                    read = index;
                    reads++;
                }
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                    Equals(instruction.operand, _fallMethod))
                    fall = index;
            }
            bool guarded = false;
            if (fall >= 0)
            {
                for (int index = Math.Max(0, fall - 4); index < fall; index++)
                    if (code[index].opcode.FlowControl == FlowControl.Cond_Branch) guarded = true;
            }
            if (reads != 1 || read < 0 || fall < 0 || fall >= read || !guarded)
                throw new InvalidOperationException("Balance IL no longer has one forceMultiplier read after its native fall check.");

            // After the original load leaves the float on the stack, this pushes the Balance
            // instance, loads its data field, calls WalkingGain and multiplies, so the stack again
            // holds a single float.
            List<CodeInstruction> patched = new List<CodeInstruction>(code.Count + 4);
            for (int index = 0; index < code.Count; index++)
            {
                CodeInstruction instruction = code[index];
                patched.Add(instruction);
                if (index != read) continue;
                patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                patched.Add(new CodeInstruction(OpCodes.Ldfld, _balanceDataField));
                patched.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnitLocomotion), nameof(WalkingGain))));
                patched.Add(new CodeInstruction(OpCodes.Mul));
            }
            return patched;
        }
    }
}
