/*
 * Checks the two helpers of ShieldCorpseRules on string nodes: Excluding filters a sequence by a
 * set while keeping order, and IsWithinRoot walks parents through a supplied lookup to see if a
 * node sits under any root.
 */
using System.Collections.Generic;
using System.Linq;
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class ShieldCorpseRulesTests
    {
        /// <summary>
        /// A child-to-parent map; the null parent of body ends a walk.
        /// </summary>
        private static readonly Dictionary<string, string> Parents = new Dictionary<string, string>
        {
            { "shield", "hand" }, { "strap", "shield" }, { "hand", "body" }, { "body", null }
        };

        [Fact]
        public void ExcludingDropsTheShieldBodiesInOrder()
        {
            // The remaining items keep their input order.
            var kept = ShieldCorpseRules.Excluding(new[] { "hip", "shield", "head" }, new HashSet<string> { "shield" });
            Assert.Equal(new[] { "hip", "head" }, kept.ToArray());
        }

        [Fact]
        public void ExcludingWithoutASetKeepsEverything()
        {
            // A null set filters nothing.
            Assert.Equal(new[] { "hip", "shield" }, ShieldCorpseRules.Excluding(new[] { "hip", "shield" }, null).ToArray());
        }

        [Fact]
        public void ANodeUnderAShieldRootIsWithinIt()
        {
            var roots = new HashSet<string> { "shield" };
            // strap's parent is shield, so it is inside; the root itself counts, but hand, above
            // the root, does not.
            Assert.True(ShieldCorpseRules.IsWithinRoot("strap", roots, node => Parents[node]));
            Assert.True(ShieldCorpseRules.IsWithinRoot("shield", roots, node => Parents[node]));
            Assert.False(ShieldCorpseRules.IsWithinRoot("hand", roots, node => Parents[node]));
        }
    }
}
