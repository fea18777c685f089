/*
 * A Harmony prefix and postfix around a HealthHandler method detect a damaging hit and start a
 * regroup. Prefix stores the current health in Harmony's __state, and Postfix reads health again
 * afterwards. If the drop exceeds 0.01 and the unit is alive, Postfix checks for a heavy blow, a
 * throw or a fall, then calls CasualtyRefillCatchup.BeginImpact with the unit's instance ID and
 * the time. Private fields are reached by reflection, and a field that is missing makes the patch
 * do nothing instead of throwing.
 */
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Testudo {
    internal static class ImpactRegroupDamagePatch {
        private static readonly FieldInfo HealthUnit = AccessTools.Field(
                typeof(HealthHandler), "unit");
        private static readonly FieldInfo HealthData = AccessTools.Field(
                typeof(HealthHandler), "data");
        private static readonly FieldInfo DataHealth = AccessTools.Field(
                typeof(DataHandler), "health");
        private static readonly FieldInfo DataMaxHealth = AccessTools.Field(
                typeof(DataHandler), "maxHealth");
        private static readonly FieldInfo DataHip = AccessTools.Field(
                typeof(DataHandler), "hip");

        internal static void Prefix(HealthHandler __instance, out float __state) {
            __state = ReadHealth(__instance);
        }

        internal static void Postfix(HealthHandler __instance, float __state) {
            // Units whose health was already zero before the call are ignored.
            if (__instance == null || __state <= 0f) return;
            object data = HealthData == null ? null : HealthData.GetValue(__instance);
            float current = ReadHealth(__instance);
            float damage = __state - current;
            if (data == null || damage <= 0.01f) return;
            float maximum = DataMaxHealth == null
                ? 0f : System.Convert.ToSingle(DataMaxHealth.GetValue(data));
            Unit unit = HealthUnit == null
                ? null : HealthUnit.GetValue(__instance) as Unit;
            if (unit == null || unit.data == null || unit.data.Dead || maximum <= 0f) return;

            // A heavy blow is at least 27% of maximum health: with a maximum of 200, a 54-point
            // hit qualifies.
            bool heavyBlow = damage >= maximum * 0.27f;
            Rigidbody hip = DataHip == null ? null : DataHip.GetValue(data) as Rigidbody;
            // A hip rigidbody that is not kinematic and moves at 7.5 or faster counts as thrown.
            bool throwHit = hip != null && !hip.isKinematic
                && hip.velocity.magnitude >= 7.5f;
            // A dot product below 0.45 means the hip's up axis leans more than about 63 degrees
            // from vertical.
            bool falling = unit.Hip != null && Vector3.Dot(unit.Hip.up, Vector3.up) < 0.45f;
            if (heavyBlow || throwHit || falling) {
                CasualtyRefillCatchup.BeginImpact(unit.GetInstanceID(), Time.time);
            }
        }

        private static float ReadHealth(HealthHandler handler) {
            if (handler == null || HealthData == null || DataHealth == null) {
                // Zero doubles as an unknown reading, and Postfix skips any call whose earlier
                // reading was zero.
                return 0f;
            }
            object data = HealthData.GetValue(handler);
            return data == null ? 0f : System.Convert.ToSingle(DataHealth.GetValue(data));
        }
    }
}
