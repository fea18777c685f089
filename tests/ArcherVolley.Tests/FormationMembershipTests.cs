/*
 * Checks FormationMembership.BuildComponents, which returns for each sample, in input order, the
 * id of its connected component, named by the lowest key in it. Samples link only when they share
 * team and blueprint, stand close enough and face alike, with 0.72 as the facing cosine threshold.
 * Links chain, so units too far apart to link directly can share a component through a neighbour.
 */
using System.Collections.Generic;
using ArcherVolley;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class FormationMembershipTests
    {
        /// <summary>
        /// One shared blueprint instance; a separately created instance counts as a different
        /// blueprint.
        /// </summary>
        private static readonly UnitBlueprint Archer = new UnitBlueprint();

        private static FormationMembership.Sample At(int key, float x, Vector3 forward, int team = 0,
            UnitBlueprint blueprint = null)
        {
            // Every sample stands on the x axis, so only spacing, facing, team and blueprint vary
            // between them.
            return new FormationMembership.Sample
            {
                Key = key, Team = team, Blueprint = blueprint ?? Archer,
                Position = new Vector3(x, 0f, 0f), Forward = forward
            };
        }

        private static int[] Build(params FormationMembership.Sample[] samples)
        {
            return FormationMembership.BuildComponents(new List<FormationMembership.Sample>(samples), 0.72f);
        }

        [Fact]
        public void NeighboursChainIntoOneComponentNamedByTheLowestKey()
        {
            // The outer two stand 12 m apart, beyond GroupRadius, but the middle one links them.
            int[] ids = Build(At(7, 0f, Vector3.forward), At(3, 6f, Vector3.forward), At(5, 12f, Vector3.forward));
            Assert.Equal(new[] { 3, 3, 3 }, ids);
        }

        [Fact]
        public void DistantBlocksSplit()
        {
            int[] ids = Build(At(1, 0f, Vector3.forward), At(2, 11f, Vector3.forward));
            // Eleven apart with nothing between them, the two stay in separate components.
            Assert.Equal(new[] { 1, 2 }, ids);
        }

        [Fact]
        public void UnlikeFacingSplits()
        {
            // 60 degrees apart: cosine 0.5, below 0.72. Height and tilt of the facing do not count.
            int[] ids = Build(At(1, 0f, Vector3.forward),
                At(2, 1f, new Vector3(Mathf.Sin(1.047f), 0f, Mathf.Cos(1.047f))),
                At(3, 2f, new Vector3(0f, 5f, 1f)));
            // Key 3's tilted facing counts as straight ahead, so it joins key 1 two metres away,
            // while key 2 stands alone.
            Assert.Equal(new[] { 1, 2, 1 }, ids);
        }

        [Fact]
        public void TeamsAndBlueprintsStayApart()
        {
            int[] ids = Build(At(1, 0f, Vector3.forward), At(2, 1f, Vector3.forward, team: 1),
                At(3, 2f, Vector3.forward, blueprint: new UnitBlueprint()));
            // Key 3's blueprint is built the same way but is a separate instance, and that alone
            // splits it.
            Assert.Equal(new[] { 1, 2, 3 }, ids);
        }
    }
}
