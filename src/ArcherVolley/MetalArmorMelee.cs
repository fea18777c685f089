/*
 * Cancels melee damage on metal armor by rewriting CollisionWeapon.OnCollisionEnter with a Harmony
 * transpiler. Install first checks that the private fields and Damagable.TakeDamage resolve with
 * the expected types. The transpiler finds the single call that damages the last-hit target and
 * inserts a call to Blocks in front of it. When Blocks returns true, execution jumps past that one
 * call, so the rest of the method still runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    // CollisionWeapon damages Damagable directly in OnCollisionEnter. The
    // victim-damage call is gated so that hits on metal armor surfaces skip it.
    internal static class MetalArmorMelee
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        private static readonly FieldInfo LastHitHealthField = AccessTools.Field(typeof(CollisionWeapon), "lastHitHealth");
        private static readonly FieldInfo DamageField = AccessTools.Field(typeof(CollisionWeapon), "damage");
        private static readonly FieldInfo OwnUnitField = AccessTools.Field(typeof(CollisionWeapon), "ownUnit");
        private static readonly MethodInfo TakeDamageMethod = AccessTools.Method(typeof(Damagable), "TakeDamage",
            new Type[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) });
        private static readonly MethodInfo BlocksMethod = typeof(MetalArmorMelee).GetMethod(nameof(Blocks), Flags);
        private static readonly MethodInfo TranspilerMethod = typeof(MetalArmorMelee).GetMethod(nameof(Transpiler), Flags);

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            var original = AccessTools.Method(typeof(CollisionWeapon), "OnCollisionEnter", new Type[] { typeof(Collision) });
            // The field types are checked because the inserted instructions pass these loads
            // straight to the Damagable and float parameters of Blocks.
            if (original == null || LastHitHealthField == null || DamageField == null || OwnUnitField == null ||
                LastHitHealthField.FieldType != typeof(Damagable) || DamageField.FieldType != typeof(float) ||
                OwnUnitField.FieldType != typeof(Unit) || TakeDamageMethod == null ||
                BlocksMethod == null || TranspilerMethod == null)
                throw new MissingMethodException("CollisionWeapon.OnCollisionEnter armor gate signature");
            // Priority.First makes this transpiler run before lower-priority ones, so it sees the
            // method before they change it.
            var transpiler = new HarmonyMethod(TranspilerMethod) { priority = Priority.First };
            harmony.Patch(original, transpiler: transpiler);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            var matches = new List<int>();
            // Looks for the eleven instructions of lastHitHealth.TakeDamage(damage * local, local,
            // ownUnit, 0); the loop bound keeps the whole window inside the list.
            for (int i = 0; i + 10 < code.Count; i++)
            {
                FieldInfo targetField = code[i + 1].operand as FieldInfo;
                FieldInfo damageField = code[i + 3].operand as FieldInfo;
                FieldInfo ownField = code[i + 8].operand as FieldInfo;
                MethodInfo takeDamage = code[i + 10].operand as MethodInfo;
                if (IsOpcode(code[i], OpCodes.Ldarg_0) && IsFieldLoad(code[i + 1], LastHitHealthField) &&
                    IsOpcode(code[i + 2], OpCodes.Ldarg_0) && IsFieldLoad(code[i + 3], DamageField) &&
                    IsLocalLoad(code[i + 4]) && IsOpcode(code[i + 5], OpCodes.Mul) &&
                    IsLocalLoad(code[i + 6]) && IsOpcode(code[i + 7], OpCodes.Ldarg_0) &&
                    IsFieldLoad(code[i + 8], OwnUnitField) && IsIntZero(code[i + 9]) &&
                    IsTakeDamage(takeDamage) && targetField != null && damageField != null && ownField != null)
                    matches.Add(i);
            }
            // Zero or several matches throw, so the patch fails rather than gating the wrong call.
            if (matches.Count != 1)
                throw new InvalidOperationException("Expected one native CollisionWeapon victim-damage sequence; found " +
                    matches.Count + ".");

            int start = matches[0];
            // continuation is the instruction right after the TakeDamage call, and the new label
            // there is where a blocked hit resumes.
            int continuation = start + 11;
            if (continuation >= code.Count)
                throw new InvalidOperationException("CollisionWeapon victim-damage sequence had no continuation instruction.");
            var pass = generator.DefineLabel();
            code[continuation].labels.Add(pass);
            var gate = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception-block markers move from the first matched instruction to the
            // gate, so branches into the sequence, and any block starting there, now begin with
            // the check.
            gate.labels.AddRange(code[start].labels);
            gate.blocks.AddRange(code[start].blocks);
            code[start].labels.Clear();
            code[start].blocks.Clear();

            var guarded = new List<CodeInstruction>();
            guarded.Add(gate);
            guarded.Add(new CodeInstruction(OpCodes.Ldarg_1)); // Collision
            guarded.Add(new CodeInstruction(OpCodes.Ldarg_0));
            guarded.Add(new CodeInstruction(OpCodes.Ldfld, LastHitHealthField));
            guarded.Add(new CodeInstruction(OpCodes.Ldarg_0));
            guarded.Add(new CodeInstruction(OpCodes.Ldfld, DamageField));
            // Reuses the matched local load so Blocks receives the same damage * local product
            // that TakeDamage would.
            guarded.Add(new CodeInstruction(code[start + 4].opcode, code[start + 4].operand));
            guarded.Add(new CodeInstruction(OpCodes.Mul));
            guarded.Add(new CodeInstruction(OpCodes.Call, BlocksMethod));
            guarded.Add(new CodeInstruction(OpCodes.Brtrue, pass));
            code.InsertRange(start, guarded);
            return code;
        }

        /// <summary>
        /// Returns true only for a hit on a living unit's HealthHandler with a finite amount above
        /// 0 and at most 100, where at least one contact on that unit lands on metal armor. Any
        /// other case, including an exception, returns false and leaves the damage unchanged.
        /// </summary>
        private static bool Blocks(CollisionWeapon weapon, Collision collision, Damagable target, float amount)
        {
            try
            {
                if (!ArcherConfig.MetalArmorDeflectionEnabled || weapon == null || collision == null ||
                    target == null || !(target is HealthHandler) || float.IsNaN(amount) ||
                    float.IsInfinity(amount) || amount <= 0f || amount > 100f) return false;
                Unit victim = target.GetComponentInParent<Unit>();
                if (victim == null || victim.dead || victim.data == null || victim.data.Dead) return false;
                for (int i = 0; i < collision.contactCount; i++)
                {
                    ContactPoint c = collision.GetContact(i);
                    Collider collider = c.otherCollider;
                    // Contacts on colliders that belong to other units or to scenery are ignored.
                    if (collider == null || collider.GetComponentInParent<Unit>() != victim) continue;
                    Vector3 ray = -c.normal;
                    // The probe points into the surface. If the contact normal is missing, the
                    // relative velocity is used instead, flipped when it points from the contact
                    // back toward the weapon.
                    if (ray.sqrMagnitude < 0.0001f)
                    {
                        ray = collision.relativeVelocity;
                        Vector3 toCollider = c.point - weapon.transform.position;
                        if (toCollider.sqrMagnitude > 0.0001f && Vector3.Dot(ray, toCollider) < 0f) ray = -ray;
                    }
                    Vector3 unusedNormal, unusedSide;
                    if (MetalArmorSurface.TryHit(victim, collider, c.point, ray, out unusedNormal, out unusedSide)) return true;
                }
            }
            catch
            {
                // Preserve vanilla melee damage when an armor surface cannot be proven.
            }
            return false;
        }

        /// <summary>
        /// Compares the loaded field by reference with the resolved one.
        /// </summary>
        private static bool IsFieldLoad(CodeInstruction instruction, FieldInfo field)
        {
            if (IsOpcode(instruction, OpCodes.Ldfld))
            {
                FieldInfo loaded = instruction.operand as FieldInfo;
                if (loaded != null) return loaded == field;
            }
            return false;
        }

        private static bool IsTakeDamage(MethodInfo method)
        {
            // Compares the name, declaring type, return type and parameter types rather than the
            // MethodInfo itself, and does not check the call opcode.
            return method != null && method.Name == TakeDamageMethod.Name &&
                method.DeclaringType == TakeDamageMethod.DeclaringType && method.ReturnType == TakeDamageMethod.ReturnType &&
                ParametersMatch(method, TakeDamageMethod);
        }

        private static bool ParametersMatch(MethodInfo actual, MethodInfo expected)
        {
            ParameterInfo[] actualParameters = actual.GetParameters();
            ParameterInfo[] expectedParameters = expected.GetParameters();
            if (actualParameters.Length != expectedParameters.Length) return false;
            for (int i = 0; i < actualParameters.Length; i++)
                if (actualParameters[i].ParameterType != expectedParameters[i].ParameterType) return false;
            return true;
        }

        private static bool IsOpcode(CodeInstruction instruction, OpCode opcode) { return instruction != null && instruction.opcode == opcode; }
        /// <summary>
        /// Accepts every local-load form, since the matched locals may sit in any slot.
        /// </summary>
        private static bool IsLocalLoad(CodeInstruction instruction)
        {
            return instruction != null && (instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Ldloc_1 ||
                instruction.opcode == OpCodes.Ldloc_2 || instruction.opcode == OpCodes.Ldloc_3 ||
                instruction.opcode == OpCodes.Ldloc_S || instruction.opcode == OpCodes.Ldloc);
        }
        /// <summary>
        /// Accepts zero in the short form or as an explicit int operand.
        /// </summary>
        private static bool IsIntZero(CodeInstruction instruction)
        {
            if (instruction == null) return false;
            if (instruction.opcode == OpCodes.Ldc_I4_0) return true;
            if (instruction.opcode == OpCodes.Ldc_I4 || instruction.opcode == OpCodes.Ldc_I4_S)
            {
                object value = instruction.operand;
                if (value is int) return (int)value == 0;
            }
            return false;
        }
    }
}
