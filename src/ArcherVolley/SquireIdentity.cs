/*
 * Recognises the stock squire blueprint. Its database id is not known to the plug-in, so the check
 * rejects mod and custom blueprints first, as StockFormationWeapons.IsVanilla does, and then
 * compares the blueprint entity's name, ignoring letter case.
 */
using System;
using Landfall.TABS;

namespace ArcherVolley
{
    internal static class SquireIdentity
    {
        private const string SquireName = "Squire";

        internal static bool IsStockSquire(UnitBlueprint blueprint)
        {
            // IsVanilla short-circuits, so Entity is never read from a null blueprint or entity.
            return Testudo.StockFormationWeapons.IsVanilla(blueprint) &&
                string.Equals(blueprint.Entity.Name, SquireName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
