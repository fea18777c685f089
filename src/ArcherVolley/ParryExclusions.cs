/*
 * Decides whether a unit is a defender excluded from parrying. It is excluded when its blueprint
 * entity matches one of two stored database IDs. It is also excluded when an item in either hand
 * of its weapon handler or holding handler resolves to a weapon whose entity matches the third ID.
 * A null unit is never excluded.
 */
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley;

internal static class ParryExclusions
{
    internal static bool IsExcludedDefender(Unit unit)
    {
        if (unit == null)
            return false;

        var blueprint = unit.unitBlueprint;
        if (blueprint != null && blueprint.Entity != null &&
            (blueprint.Entity.GUID == HalflingGuid || blueprint.Entity.GUID == ClubberGuid))
            return true;

        var weaponHandler = unit.WeaponHandler;
        if (HasPitchfork(weaponHandler == null ? null : weaponHandler.rightWeapon) ||
            HasPitchfork(weaponHandler == null ? null : weaponHandler.leftWeapon))
        {
            return true;
        }

        var holdingHandler = unit.holdingHandler;
        return holdingHandler != null &&
            (HasPitchfork(holdingHandler.rightObject) || HasPitchfork(holdingHandler.leftObject));
    }

    private static bool HasPitchfork(Component item)
    {
        if (item == null)
            return false;

        // The weapon component is searched on the item itself, then on its children including
        // inactive ones, then on its parents. A hand slot holding a child or wrapper object of the
        // weapon therefore still matches.
        var weapon = item as WeaponItem;
        if (weapon == null)
            weapon = item.GetComponent<WeaponItem>();
        if (weapon == null)
            weapon = item.GetComponentInChildren<WeaponItem>(true);
        if (weapon == null)
            weapon = item.GetComponentInParent<WeaponItem>();

        return weapon != null &&
            weapon.Entity != null &&
            weapon.Entity.GUID == PitchforkGuid;
    }

    private static readonly DatabaseID HalflingGuid = new DatabaseID(-1, 1349136291);
    private static readonly DatabaseID ClubberGuid = new DatabaseID(-1, 517591390);
    private static readonly DatabaseID PitchforkGuid = new DatabaseID(-1, 1168631710);
}
