/*
 * Stops the standard Medieval Knight from spawning its charge helper by adding a Harmony prefix to
 * UnitBlueprint.TrySpawnAdditionalObjects. Install resolves that overload and the private
 * child-object field through reflection, and throws if either is missing. The prefix cancels the
 * spawn only when the knight ID and the single charge prefab both match.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    // Skips the additional-object spawn of the shipped Medieval Knight when its
    // only child object is the KnightCharge prefab.
    internal static class MedievalKnightBehaviorPatches
    {
        private static readonly DatabaseID MedievalKnightGuid =
            new DatabaseID(-1, 1186604180);
        private static readonly FieldInfo ChildObjectsField = AccessTools.Field(
            typeof(UnitBlueprint), "objectsToSpawnAsChildren");
        private const string ChargeObjectName = "KnightCharge";

        internal static bool Install(Harmony harmony)
        {
            if (harmony == null) return false;
            var original = AccessTools.Method(typeof(UnitBlueprint),
                nameof(UnitBlueprint.TrySpawnAdditionalObjects),
                new[] { typeof(Team), typeof(Unit) });
            if (original == null || ChildObjectsField == null)
                throw new MissingMethodException(
                    "Could not resolve UnitBlueprint.TrySpawnAdditionalObjects(Team, Unit).");
            harmony.Patch(original,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(MedievalKnightBehaviorPatches),
                    nameof(TrySpawnAdditionalObjectsPrefix))));
            return true;
        }

        /// <summary>
        /// Returning false cancels the original spawn, and every unmatched case returns true so the
        /// game's method runs. Both the patched blueprint and the unit's own blueprint must carry
        /// the knight ID. The child array must hold exactly one entry, so a knight blueprint with
        /// extra or different children still spawns them.
        /// </summary>
        private static bool TrySpawnAdditionalObjectsPrefix(UnitBlueprint __instance, Team __0, Unit __1)
        {
            if (__instance == null || __1 == null || __1.unitBlueprint == null) return true;

            Entity instanceEntity = __instance.Entity;
            if (instanceEntity == null || instanceEntity.GUID != MedievalKnightGuid)
                return true;

            Entity unitEntity = __1.unitBlueprint.Entity;
            if (unitEntity == null || unitEntity.GUID != MedievalKnightGuid) return true;

            GameObject[] children = ChildObjectsField.GetValue(__instance) as GameObject[];
            if (children == null || children.Length != 1 || !IsChargePrefab(children[0]))
                return true;

            return false;
        }

        /// <summary>
        /// The name match is ordinal and case-sensitive, and the true argument makes the component
        /// searches include inactive children.
        /// </summary>
        private static bool IsChargePrefab(GameObject candidate)
        {
            return candidate != null &&
                   string.Equals(candidate.name, ChargeObjectName, StringComparison.Ordinal) &&
                   candidate.GetComponentInChildren<ConditionalEvent>(true) != null &&
                   candidate.GetComponentInChildren<DodgeMove>(true) != null;
        }
    }
}
