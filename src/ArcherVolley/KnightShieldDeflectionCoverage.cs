/*
 * Decides whether a strike meets the metal part of a stock medieval knight's shield and, if it
 * does, where and with what surface normal. TryGetShield resolves a collider to the shield and its
 * bearer. TryHit casts a short segment through the hit point against the shield mesh's triangles
 * and accepts the result only when the nearest triangle crossed lies in a submesh with a metal
 * material. Each weapon's renderer and copied mesh data are cached and refreshed only when its
 * mesh changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Testudo;

namespace ArcherVolley
{
    internal static class KnightShieldDeflectionCoverage
    {
        /// <summary>
        /// Mesh records which mesh the copied vertices and per-submesh triangle indices came from.
        /// </summary>
        private sealed class Surface
        {
            internal MeshRenderer Renderer;
            internal MeshFilter Filter;
            internal Mesh Mesh;
            internal Vector3[] Vertices;
            internal int[][] Submeshes;
            internal readonly List<Material> Materials = new List<Material>();
        }

        private static readonly ConditionalWeakTable<Weapon, Surface> Surfaces =
            new ConditionalWeakTable<Weapon, Surface>();

        /// <summary>
        /// Returns true for any stock knight shield, even when no bearer is found. The bearer is
        /// sought through the holder, then the scene parents, then the spawner.
        /// </summary>
        internal static bool TryGetShield(Collider collider, out Weapon shield, out Unit bearer)
        {
            shield = null; bearer = null;
            if (collider == null) return false;
            var body = collider.attachedRigidbody;
            shield = body != null ? body.GetComponent<Weapon>() : null;
            if (shield == null) shield = collider.GetComponentInParent<Weapon>();
            if (!ShieldRig.IsStockMedievalKnightShield(shield)) return false;
            var holdable = shield.GetComponent<Holdable>();
            bearer = holdable != null && holdable.holderData != null ? holdable.holderData.unit : null;
            if (bearer == null) bearer = shield.GetComponentInParent<Unit>();
            if (bearer == null)
            {
                var holder = shield.GetComponent<TeamHolder>();
                if (holder != null && holder.spawner != null) bearer = holder.spawner.GetComponentInParent<Unit>();
            }
            return true;
        }

        internal static bool TryHit(Weapon shield, Vector3 point, Vector3 incoming,
            out Vector3 armorPoint, out Vector3 armorNormal)
        {
            armorPoint = Vector3.zero; armorNormal = Vector3.zero;
            // The surface is built once per shield; a shield with no matching renderer gets an
            // empty Surface and always returns false.
            var surface = Surfaces.GetValue(shield, FindSurface);
            if (surface.Renderer == null || !surface.Renderer.enabled
                || !surface.Renderer.gameObject.activeInHierarchy || !RefreshMesh(surface)) return false;
            surface.Renderer.GetSharedMaterials(surface.Materials);

            var direction = incoming.normalized;
            // The segment runs from 0.33 units before the point to 0.20 units past it, so faces a
            // little off the reported point are still found.
            var sourceStart = point - direction * 0.33f;
            var sourceEnd = point + direction * 0.20f;
            var local = surface.Renderer.transform;
            // Working in the renderer's local space leaves the vertices untransformed, and t keeps
            // its meaning because an affine map preserves positions along a segment.
            var localStart = local.InverseTransformPoint(sourceStart);
            var localSegment = local.InverseTransformPoint(sourceEnd) - localStart;
            int hitSubmesh = -1; Vector3 hitNormal = Vector3.zero; float bestT = float.PositiveInfinity;
            for (var s = 0; s < surface.Submeshes.Length; s++)
            {
                var triangles = surface.Submeshes[s];
                for (var i = 0; i + 2 < triangles.Length; i += 3)
                {
                    var a = surface.Vertices[triangles[i]];
                    var b = surface.Vertices[triangles[i + 1]];
                    var c = surface.Vertices[triangles[i + 2]];
                    float t;
                    // Keeps the nearest crossing, its submesh and its unnormalised face normal.
                    if (!MetalArmorSurface.IntersectSegmentTriangle(localStart, localSegment, a, b, c, out t)
                        || t >= bestT) continue;
                    bestT = t; hitSubmesh = s;
                    hitNormal = Vector3.Cross(b - a, c - a);
                }
            }
            // The submesh index doubles as the material index.
            if (hitSubmesh < 0 || hitSubmesh >= surface.Materials.Count
                || !MetalArmorSurface.IsMetalMaterial(surface.Materials[hitSubmesh])) return false;
            // Normals go to world space through the inverse-transpose of the local-to-world
            // matrix, which keeps them perpendicular to the surface under non-uniform scale.
            var normalMatrix = local.worldToLocalMatrix.transpose;
            armorNormal = normalMatrix.MultiplyVector(hitNormal).normalized;
            // The normal is flipped to face against the incoming direction.
            if (Vector3.Dot(armorNormal, direction) > 0f) armorNormal = -armorNormal;
            armorPoint = Vector3.Lerp(sourceStart, sourceEnd, bestT);
            return armorNormal.sqrMagnitude > 0.5f;
        }

        /// <summary>
        /// Accepts the shield mesh by name, or a renderer named LOD0 under the shield object.
        /// </summary>
        private static Surface FindSurface(Weapon shield)
        {
            foreach (var renderer in shield.GetComponentsInChildren<MeshRenderer>())
            {
                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = filter == null ? null : filter.sharedMesh;
                if (mesh == null) continue;
                var parent = renderer.transform.parent;
                if (!mesh.name.StartsWith("CP_Medieval_Shield001_LOD0", StringComparison.OrdinalIgnoreCase)
                    && (renderer.name != "LOD0" || parent == null || parent.name != "CP_Medieval_Shield001")) continue;
                return new Surface { Renderer = renderer, Filter = filter };
            }
            return new Surface();
        }

        /// <summary>
        /// Copies vertex and triangle data only when the shared mesh changes; an unreadable mesh
        /// returns false because its data cannot be read on the CPU.
        /// </summary>
        private static bool RefreshMesh(Surface surface)
        {
            var mesh = surface.Filter == null ? null : surface.Filter.sharedMesh;
            if (mesh == null || !mesh.isReadable) return false;
            if (mesh == surface.Mesh) return true;
            surface.Vertices = mesh.vertices;
            surface.Submeshes = new int[mesh.subMeshCount][];
            for (var i = 0; i < surface.Submeshes.Length; i++)
                surface.Submeshes[i] = mesh.GetTriangles(i);
            surface.Mesh = mesh;
            return true;
        }
    }
}
