/*
 * Decides whether a unit is one of the two supported stock spear bearers, and whether its weapons
 * belong to that bearer's weapon family. A blueprint qualifies only when IsVanilla passes and its
 * entity GUID equals one of the two fixed IDs. WeaponPrefix maps the bearer to a name prefix, and
 * MatchesWeapon requires both the spawned and the held weapon name to start with that prefix.
 */
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
    /// <summary>
    /// Exact stock-formation weapon admission.
    /// </summary>
    internal static class StockFormationWeapons
    {
        internal const string SarissaWeaponPrefix = "Spear_Greek_1 Weapons_VB";

        // Keep the long-shaft posture to the stock units, not to every
        // custom wielder that happens to use this heavy spear family.
        internal static readonly DatabaseID SarissaGuid =
            new DatabaseID(-1, 1444337532);
        internal static readonly DatabaseID PikeGuid =
            new DatabaseID(-1, 1368680706);
        internal const string PikeWeaponPrefix = "Leg_Pike_1 Weapons_VB";

        internal static bool IsSarissa(UnitBlueprint blueprint)
        {
            // IsVanilla runs first and short-circuits, so Entity is never read from a null
            // blueprint or a null entity.
            return IsVanilla(blueprint) && blueprint.Entity.GUID == SarissaGuid;
        }

        internal static bool IsPike(UnitBlueprint blueprint)
        {
            return IsVanilla(blueprint) && blueprint.Entity.GUID == PikeGuid;
        }

        internal static bool IsManagedBearer(UnitBlueprint blueprint)
        {
            return IsSarissa(blueprint) || IsPike(blueprint);
        }

        /// <summary>
        /// The exact stock weapon family for a supported formation bearer.
        /// </summary>
        internal static string WeaponPrefix(UnitBlueprint blueprint)
        {
            if (IsSarissa(blueprint)) return SarissaWeaponPrefix;
            if (IsPike(blueprint)) return PikeWeaponPrefix;
            // Any other unit gets null, which MatchesWeapon treats as no match.
            return null;
        }

        internal static bool IsVanilla(UnitBlueprint blueprint)
        {
            // Mod and custom units are rejected here even if their entity carries one of the fixed
            // GUIDs.
            return blueprint != null && !blueprint.IsModUnit &&
                   !blueprint.IsCustomUnit && blueprint.Entity != null;
        }

        /// <summary>
        /// Both the blueprint's spawned weapon and the held weapon must carry
        /// the bearer's weapon family prefix (case-insensitive).
        /// </summary>
        internal static bool MatchesWeapon(UnitBlueprint blueprint,
                                           GameObject blueprintWeapon,
                                           Weapon heldWeapon)
        {
            string prefix = WeaponPrefix(blueprint);
            // A null prefix or a null weapon returns false before any name is read. The match is
            // ordinal and ignores case, and because it tests only the start, names with extra text
            // after the prefix still qualify.
            return prefix != null && blueprintWeapon != null &&
                   heldWeapon != null &&
                   blueprintWeapon.name.StartsWith(prefix,
                       System.StringComparison.OrdinalIgnoreCase) &&
                   heldWeapon.name.StartsWith(prefix,
                       System.StringComparison.OrdinalIgnoreCase);
        }

    }
}
