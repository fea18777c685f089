/*
 * Checks SquireIdentity.IsStockSquire on blueprints built in memory: only one named "Squire" that
 * is neither a mod unit nor a custom unit counts as stock.
 */
using ArcherVolley;
using Landfall.TABS;
using Xunit;

namespace ArcherVolley.Tests
{
    public class SquireIdentityTests
    {
        /// <summary>
        /// Builds a blueprint with the two flags set and the entity name written afterwards.
        /// </summary>
        private static UnitBlueprint Blueprint(string name, bool mod = false, bool custom = false)
        {
            var blueprint = new UnitBlueprint { IsModUnit = mod, IsCustomUnit = custom };
            blueprint.Entity.Name = name;
            return blueprint;
        }

        [Fact]
        public void TheStockSquireIsRecognisedByName()
        {
            // The name decides the result when both flags are false.
            Assert.True(SquireIdentity.IsStockSquire(Blueprint("Squire")));
            Assert.False(SquireIdentity.IsStockSquire(Blueprint("Archer")));
        }

        [Fact]
        public void ModAndCustomSquiresAreNotStock()
        {
            Assert.False(SquireIdentity.IsStockSquire(Blueprint("Squire", mod: true)));
            Assert.False(SquireIdentity.IsStockSquire(Blueprint("Squire", custom: true)));
        }
    }
}
