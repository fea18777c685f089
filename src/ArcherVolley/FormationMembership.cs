/*
 * Splits units into formation components for battle orders and the archer registry. Two samples
 * are linked when they share team and blueprint (blueprints compare by reference), stand within
 * ArcherFormationRegistry.GroupRadius of each other on the ground plane, and face alike: the cosine
 * between their flat facings is at least the threshold passed in. A component is every sample
 * reachable through such links, and it is named by the smallest Key among its samples, so the ids
 * do not depend on the input order.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    internal static class FormationMembership
    {
        internal struct Sample
        {
            internal int Key;
            internal int Team;
            internal UnitBlueprint Blueprint;
            internal Vector3 Position;
            internal Vector3 Forward;
        }

        /// <summary>
        /// Returns one component id per sample, in input order. Example: three archers of one team
        /// in a line 6 m apart, all facing north, form one component, although the outer two are
        /// 12 m apart; turning the middle one east splits all three.
        /// </summary>
        internal static int[] BuildComponents(IList<Sample> samples, float facingCosine)
        {
            int count = samples.Count;
            var parent = new int[count];
            for (int i = 0; i < count; i++) parent[i] = i;
            for (int i = 0; i < count; i++)
                for (int j = i + 1; j < count; j++)
                    if (AreLinked(samples[i], samples[j], facingCosine))
                        parent[Find(parent, i)] = Find(parent, j);

            var lowestKey = new Dictionary<int, int>();
            for (int i = 0; i < count; i++)
            {
                int root = Find(parent, i);
                int key;
                if (!lowestKey.TryGetValue(root, out key) || samples[i].Key < key)
                    lowestKey[root] = samples[i].Key;
            }
            var components = new int[count];
            for (int i = 0; i < count; i++) components[i] = lowestKey[Find(parent, i)];
            return components;
        }

        private static bool AreLinked(Sample a, Sample b, float facingCosine)
        {
            if (a.Team != b.Team || !ReferenceEquals(a.Blueprint, b.Blueprint)) return false;
            Vector3 offset = Flat(a.Position - b.Position);
            if (offset.sqrMagnitude > ArcherFormationRegistry.GroupRadius * ArcherFormationRegistry.GroupRadius)
                return false;
            return Vector3.Dot(Flat(a.Forward).normalized, Flat(b.Forward).normalized) >= facingCosine;
        }

        private static int Find(int[] parent, int index)
        {
            while (parent[index] != index) index = parent[index] = parent[parent[index]];
            return index;
        }

        private static Vector3 Flat(Vector3 value)
        {
            return new Vector3(value.x, 0f, value.z);
        }
    }
}
