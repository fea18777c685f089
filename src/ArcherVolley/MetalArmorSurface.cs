/*
 * Decides whether a hit on a unit lands on the metal parts of its visible armour, and if so
 * returns the world-space impact point and a surface normal facing the shot. TryHit and
 * TryArrowHit feed TryHitContact, which gets a per-unit UnitArmorCache and refreshes it. The cache
 * gathers the unit's equipped props, their renderers, meshes and materials, and keeps triangle
 * lists for submeshes that IsMetalMaterial classifies as metal. TryHitContact then tries a series
 * of short segments against those triangles, widening the search and restricting it by body region
 * as each attempt fails. Caches are rebuilt when an equipment signature changes or a watched prop
 * fires an equip or remove event, and are dropped when the unit is pooled, disabled or destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    /// <summary>
    /// Final damage surface for the helmet, torso armour and limbs.
    /// It samples the rendered visible mesh.
    /// </summary>
    internal static class MetalArmorSurface
    {
        /// <summary>
        /// Seconds of unscaled time between signature checks: a Refresh at 10.0 sets the next check
        /// to 10.25, so unforced calls at 10.1 or 10.2 return without touching the props.
        /// </summary>
        private const float RefreshInterval = 0.25f;
        /// <summary>
        /// How far behind the contact point the incoming segment starts, so armour lying just
        /// outside the body collider is still crossed by the segment.
        /// </summary>
        private const float IncomingRayBacktrack = 0.36f;
        /// <summary>
        /// Default reach past the contact point; with the backtrack the first segment is 0.36 +
        /// 0.015 = 0.375 long.
        /// </summary>
        private const float IncomingRayPastContact = 0.015f;
        /// <summary>
        /// Used as the widened reach past the contact, as the growth applied to renderer bounds in
        /// region searches, and as the slack behind the trunk box in the frontal chest test.
        /// </summary>
        private const float AdjacentContactBand = 0.06f;
        private const float MetallicThreshold = 0.25f;
        /// <summary>
        /// A material whose _Metallic reaches this value counts as metal whatever its name says;
        /// the lower MetallicThreshold above only applies when the name or shader already suggests
        /// armour.
        /// </summary>
        private const float AuthoredMetallicThreshold = 0.8f;
        /// <summary>
        /// Segment and triangle determinants smaller than this are treated as parallel and report
        /// no hit.
        /// </summary>
        private const float TriangleEpsilon = 0.000001f;
        /// <summary>
        /// Set before the first palette scan so EnsurePaletteMaterials runs its scan at most once
        /// per session.
        /// </summary>
        private static bool PaletteScanned;

        /// <summary>
        /// Per-unit state: the props found on the unit, the triangle surfaces built from them, and
        /// the signature that decides when those surfaces must be rebuilt.
        /// </summary>
        private sealed class UnitArmorCache
        {
            internal float NextRefresh;
            /// <summary>
            /// Hash of every equipped prop, eligible renderer, mesh, material and metal verdict
            /// seen at the last rebuild; only meaningful while HasSignature is true.
            /// </summary>
            internal int Signature;
            internal bool HasSignature;
            /// <summary>
            /// Props, Renderers and Materials are scratch lists refilled by each Refresh and
            /// BuildSurfaces pass; their contents are only valid inside one pass.
            /// </summary>
            internal readonly List<PropItem> Props = new List<PropItem>(8);
            internal readonly List<Renderer> Renderers = new List<Renderer>(16);
            internal readonly List<Material> Materials = new List<Material>(4);
            /// <summary>
            /// Props whose EOnEquip and EOnRemove events currently hold OnPropChanged, kept so the
            /// same props can be unsubscribed even if Props is later refilled.
            /// </summary>
            internal readonly List<PropItem> WatchedProps = new List<PropItem>(8);
            /// <summary>
            /// Each entry owns a baked mesh when skinned, which DisposeSurfaces destroys before the
            /// list is cleared.
            /// </summary>
            internal readonly List<ArmorSurface> Surfaces = new List<ArmorSurface>(8);

            /// <summary>
            /// Rate-limited to one check per RefreshInterval unless force is set; hashes the
            /// current equipment into a signature and rebuilds surfaces and event subscriptions
            /// only when it differs from the stored one.
            /// </summary>
            internal void Refresh(Unit victim, bool force)
            {
                if (!force && Time.unscaledTime < NextRefresh)
                {
                    return;
                }
                // The next check is scheduled before any work, so a rebuild that finds nothing
                // still waits a full interval before looking again.
                NextRefresh = Time.unscaledTime + RefreshInterval;

                CollectProps(victim, Props);
                // Order matters in the hash: props, renderers and materials are mixed in the order
                // they are found, so a reordering alone produces a new signature and a rebuild.
                int signature = 17;
                for (int p = 0; p < Props.Count; p++)
                {
                    PropItem prop = Props[p];
                    if (!IsEquippedAndActive(prop))
                    {
                        continue;
                    }
                    signature = Mix(signature, prop.GetInstanceID());
                    CollectPropRenderers(prop, Renderers);
                    for (int r = 0; r < Renderers.Count; r++)
                    {
                        Renderer renderer = Renderers[r];
                        if (!IsEligibleRenderer(renderer))
                        {
                            continue;
                        }
                        signature = Mix(signature, renderer.GetInstanceID());
                        Mesh mesh = GetSharedMesh(renderer);
                        signature = Mix(signature, mesh == null ? 0 : mesh.GetInstanceID());
                        // GetSharedMaterials refills the scratch list, so the count mixed next
                        // reflects only this renderer.
                        renderer.GetSharedMaterials(Materials);
                        signature = Mix(signature, Materials.Count);
                        for (int m = 0; m < Materials.Count; m++)
                        {
                            Material material = Materials[m];
                            signature = Mix(signature, material == null ? 0 : material.GetInstanceID());
                            // The metal verdict is part of the signature, so a material whose
                            // classification changes (for example once palette materials are
                            // registered) forces a rebuild even with identical objects.
                            signature = Mix(signature, IsMetalMaterial(material) ? 1 : 0);
                        }
                    }
                }

                // An unchanged signature keeps the existing surfaces; OnPropChanged clears
                // HasSignature so the next Refresh always rebuilds.
                if (HasSignature && signature == Signature)
                {
                    return;
                }

                // Old subscriptions are removed before the rebuild and new ones added after it, so
                // each watched prop holds exactly one OnPropChanged handler per event.
                UnsubscribeFromProps();
                DisposeSurfaces();
                Signature = signature;
                HasSignature = true;
                BuildSurfaces();
                SubscribeToProps();
            }

            /// <summary>
            /// Builds one ArmorSurface per eligible renderer that has at least one metal submesh
            /// with triangles; exact chest renderers also record every visible submesh with its
            /// material so the chest test can tell metal from cloth at the first triangle crossed.
            /// </summary>
            private void BuildSurfaces()
            {
                for (int p = 0; p < Props.Count; p++)
                {
                    PropItem prop = Props[p];
                    if (!IsEquippedAndActive(prop))
                    {
                        continue;
                    }
                    CollectPropRenderers(prop, Renderers);
                    for (int r = 0; r < Renderers.Count; r++)
                    {
                        Renderer renderer = Renderers[r];
                        if (!IsEligibleRenderer(renderer))
                        {
                            continue;
                        }
                        Mesh mesh = GetSharedMesh(renderer);
                        if (mesh == null || mesh.subMeshCount <= 0)
                        {
                            continue;
                        }
                        renderer.GetSharedMaterials(Materials);
                        if (Materials.Count == 0)
                        {
                            continue;
                        }

                        List<int[]> metalTriangles = new List<int[]>();
                        // The chest prefix is matched case-insensitively against the mesh,
                        // renderer or prop name; any one match is enough.
                        bool exactChestSurface = IsExactChestName(mesh.name) || IsExactChestName(renderer.name) || IsExactChestName(prop.name);
                        List<int[]> visibleTriangles = exactChestSurface ? new List<int[]>() : null;
                        List<Material> visibleMaterials = exactChestSurface ? new List<Material>() : null;
                        // Submesh i pairs with material i, so only as many submeshes as both the
                        // mesh and the material list provide are examined.
                        int subMeshCount = Math.Min(mesh.subMeshCount, Materials.Count);
                        Mesh bakedReader = null;
                        for (int sub = 0; sub < subMeshCount; sub++)
                        {
                            bool metal = IsMetalMaterial(Materials[sub]);
                            if (!metal && !exactChestSurface)
                            {
                                continue;
                            }
                            // Unreadable meshes cannot return indices, so skinned renderers fall
                            // back to a baked copy below; unreadable static meshes yield no
                            // triangles here.
                            int[] triangles = mesh.isReadable ? mesh.GetTriangles(sub) : null;
                            if (triangles == null || triangles.Length == 0)
                            {
                                SkinnedMeshRenderer readableSkin = renderer as SkinnedMeshRenderer;
                                if (readableSkin != null)
                                {
                                    try
                                    {
                                        // One baked copy per renderer serves every submesh of that
                                        // renderer and is destroyed after the submesh loop.
                                        if (bakedReader == null)
                                        {
                                            bakedReader = new Mesh();
                                            bakedReader.hideFlags = HideFlags.HideAndDontSave;
                                            readableSkin.BakeMesh(bakedReader);
                                        }
                                        if (sub < bakedReader.subMeshCount)
                                        {
                                            triangles = bakedReader.GetTriangles(sub);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // A failing bake skips only this submesh; the loop moves
                                        // on to the next one.
                                        continue;
                                    }
                                }
                            }
                            // Fewer than three indices cannot form a triangle; visible and metal
                            // lists receive the same array so the chest test and the metal test
                            // share indices.
                            if (triangles != null && triangles.Length >= 3)
                            {
                                if (exactChestSurface)
                                {
                                    visibleTriangles.Add(triangles);
                                    visibleMaterials.Add(Materials[sub]);
                                }
                                if (metal)
                                {
                                    metalTriangles.Add(triangles);
                                }
                            }
                        }
                        if (bakedReader != null)
                        {
                            UnityEngine.Object.Destroy(bakedReader);
                        }
                        // A renderer with only non-metal submeshes gets no surface at all, even if
                        // it is an exact chest, so non-metal chests never block hits through the
                        // chest test.
                        if (metalTriangles.Count == 0)
                        {
                            continue;
                        }
                        ArmorSurface surface = new ArmorSurface
                        {
                            Prop = prop,
                            Renderer = renderer,
                            SourceMesh = mesh,
                            Triangles = metalTriangles.ToArray(),
                            VisibleTriangles = visibleTriangles == null ? null : visibleTriangles.ToArray(),
                            VisibleMaterials = visibleMaterials == null ? null : visibleMaterials.ToArray()
                        };
                        // Skinned surfaces are re-baked on demand each frame, so they get their
                        // own hidden mesh and a vertex list sized from the source mesh to avoid
                        // growth.
                        SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                        if (skinned != null)
                        {
                            surface.Skinned = skinned;
                            surface.BakedMesh = new Mesh
                            {
                                name = "MetalArmorSurface_Baked",
                                hideFlags = HideFlags.HideAndDontSave
                            };
                            surface.Vertices = new List<Vector3>(mesh.vertexCount);
                        }
                        else
                        {
                            // A static renderer needs readable vertices; without them the surface
                            // is dropped even though triangles may have come from elsewhere.
                            if (!mesh.isReadable)
                            {
                                continue;
                            }
                            // The vertex array is captured once at build time, so later edits to
                            // the shared mesh are only seen after a rebuild.
                            surface.StaticVertices = mesh.vertices;
                        }
                        Surfaces.Add(surface);
                    }
                }
            }

            /// <summary>
            /// Destroys only the per-surface baked meshes; the shared source meshes belong to the
            /// renderers and are left alone.
            /// </summary>
            private void DisposeSurfaces()
            {
                for (int i = 0; i < Surfaces.Count; i++)
                {
                    Mesh baked = Surfaces[i].BakedMesh;
                    if (baked != null)
                    {
                        UnityEngine.Object.Destroy(baked);
                    }
                }
                Surfaces.Clear();
            }

            /// <summary>
            /// Only props that pass IsEquippedAndActive are watched, so an inactive prop that later
            /// becomes active is only noticed by the periodic signature check.
            /// </summary>
            private void SubscribeToProps()
            {
                for (int i = 0; i < Props.Count; i++)
                {
                    PropItem prop = Props[i];
                    if (!IsEquippedAndActive(prop))
                    {
                        continue;
                    }
                    prop.EOnEquip += OnPropChanged;
                    prop.EOnRemove += OnPropChanged;
                    WatchedProps.Add(prop);
                }
            }

            /// <summary>
            /// Prefers the prop's private game object array read by reflection, collecting
            /// renderers under each entry including inactive ones without duplicates; falls back to
            /// the prop's own children when that array is missing or empty.
            /// </summary>
            private static void CollectPropRenderers(PropItem prop, List<Renderer> output)
            {
                output.Clear();
                try
                {
                    // GameObjectsField is null when the reflected field does not exist, which
                    // sends every prop to the fallback path.
                    GameObject[] objects = GameObjectsField == null ? null : GameObjectsField.GetValue(prop) as GameObject[];
                    if (objects != null && objects.Length > 0)
                    {
                        HashSet<Renderer> seen = new HashSet<Renderer>();
                        for (int o = 0; o < objects.Length; o++)
                        {
                            if (objects[o] == null)
                            {
                                continue;
                            }
                            Renderer[] renderers = objects[o].GetComponentsInChildren<Renderer>(true);
                            for (int r = 0; r < renderers.Length; r++)
                            {
                                if (seen.Add(renderers[r]))
                                {
                                    output.Add(renderers[r]);
                                }
                            }
                        }
                        return;
                    }
                    // This overload fills the list it is given, reusing the caller's scratch list
                    // instead of allocating.
                    prop.GetComponentsInChildren(true, output);
                }
                catch (Exception)
                {
                    // Any exception during collection leaves the list empty, so the prop
                    // contributes no renderers instead of a partial set.
                    output.Clear();
                }
            }

            /// <summary>
            /// Gathers props from the private item collection of every UnitRig under the unit,
            /// deduplicated; when none are found that way, every PropItem under the unit, active or
            /// not, is used instead.
            /// </summary>
            private static void CollectProps(Unit victim, List<PropItem> output)
            {
                output.Clear();
                HashSet<PropItem> seen = new HashSet<PropItem>();
                // Inactive rigs are included; filtering by activity happens later in
                // IsEquippedAndActive.
                UnitRig[] rigs = victim.GetComponentsInChildren<UnitRig>(true);
                for (int r = 0; r < rigs.Length; r++)
                {
                    if (UnitRigItemsField == null)
                    {
                        continue;
                    }
                    System.Collections.IEnumerable enumerable = UnitRigItemsField.GetValue(rigs[r]) as System.Collections.IEnumerable;
                    if (enumerable == null)
                    {
                        continue;
                    }
                    foreach (object item in enumerable)
                    {
                        PropItem prop = item as PropItem;
                        if (prop != null && seen.Add(prop))
                        {
                            output.Add(prop);
                        }
                    }
                }
                // The fallback only runs when the rig route produced nothing, so a unit whose rigs
                // list some props never also picks up stray children.
                if (output.Count == 0)
                {
                    List<PropItem> fallback = new List<PropItem>();
                    victim.GetComponentsInChildren(true, fallback);
                    for (int f = 0; f < fallback.Count; f++)
                    {
                        if (seen.Add(fallback[f]))
                        {
                            output.Add(fallback[f]);
                        }
                    }
                }
            }

            /// <summary>
            /// Null entries are skipped because a destroyed prop compares equal to null in Unity
            /// and its events no longer matter.
            /// </summary>
            private void UnsubscribeFromProps()
            {
                for (int i = 0; i < WatchedProps.Count; i++)
                {
                    PropItem prop = WatchedProps[i];
                    if (prop == null)
                    {
                        continue;
                    }
                    prop.EOnEquip -= OnPropChanged;
                    prop.EOnRemove -= OnPropChanged;
                }
                WatchedProps.Clear();
            }

            /// <summary>
            /// Invoked from prop equip and remove events; it does no work itself but makes the next
            /// Refresh rebuild immediately regardless of the interval or signature.
            /// </summary>
            private void OnPropChanged()
            {
                NextRefresh = 0f;
                HasSignature = false;
            }

            /// <summary>
            /// Returns the cache to its freshly created state, releasing subscriptions and baked
            /// meshes; used when the unit leaves play.
            /// </summary>
            internal void Clear()
            {
                UnsubscribeFromProps();
                DisposeSurfaces();
                Props.Clear();
                Renderers.Clear();
                Materials.Clear();
                HasSignature = false;
                Signature = 0;
                NextRefresh = 0f;
            }
        }

        /// <summary>
        /// Triangle data for one renderer; either StaticVertices (static mesh) or Skinned,
        /// BakedMesh and Vertices (skinned mesh) are set, and triangle indices refer to whichever
        /// vertex set applies.
        /// </summary>
        private sealed class ArmorSurface
        {
            internal PropItem Prop;
            internal Renderer Renderer;
            internal Mesh SourceMesh;
            internal SkinnedMeshRenderer Skinned;
            internal Mesh BakedMesh;
            internal Vector3[] StaticVertices;
            internal List<Vector3> Vertices;
            /// <summary>
            /// One index array per metal submesh; the array position is not the submesh number
            /// because non-metal submeshes are skipped.
            /// </summary>
            internal int[][] Triangles;
            /// <summary>
            /// Set only for exact chest surfaces; VisibleTriangles and VisibleMaterials are filled
            /// together, so the same position pairs triangles with their material.
            /// </summary>
            internal int[][] VisibleTriangles;
            internal Material[] VisibleMaterials;
            /// <summary>
            /// Frame of the last bake; both triangle searches skip re-baking when it equals the
            /// current frame, so several hits in one frame share one bake.
            /// </summary>
            internal int LastBakeFrame = -1;
        }

        /// <summary>
        /// Attached to the unit's game object so that disabling or destroying the unit drops its
        /// cache and subscriptions.
        /// </summary>
        private sealed class ArmorCacheLifetime : MonoBehaviour
        {
            internal Unit Victim;

            private void OnDisable()
            {
                Invalidate(Victim);
            }

            private void OnDestroy()
            {
                Invalidate(Victim);
            }
        }

        /// <summary>
        /// Private fields read by reflection; either lookup can be null, and every user checks for
        /// that before reading.
        /// </summary>
        private static readonly FieldInfo GameObjectsField = typeof(PropItem).GetField("m_gameObjects", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo UnitRigItemsField = typeof(UnitRig).GetField("m_items", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Keyed weakly by unit, so a cache never keeps a destroyed unit alive; entries are removed
        /// explicitly on pooling, disable and destroy.
        /// </summary>
        private static readonly ConditionalWeakTable<Unit, UnitArmorCache> Caches = new ConditionalWeakTable<Unit, UnitArmorCache>();

        private static readonly string[] MetalNameSignals = { "metal", "iron", "bronze", "brass", "steel", "silver", "copper", "gold" };
        private static readonly string[] ArmorNameSignals = { "armor", "armour", "plate", "mail", "chain" };
        /// <summary>
        /// Any veto word in a material name wins over metal words, so a name containing both
        /// leather and iron counts as non-metal.
        /// </summary>
        private static readonly string[] NonMetalNameVetoes = { "wood", "leather", "cloth", "fabric", "fur", "hide", "bone", "stone", "skin", "flesh" };
        /// <summary>
        /// Instance IDs of materials found in metal palette categories, filled once by
        /// EnsurePaletteMaterials.
        /// </summary>
        private static readonly HashSet<int> PaletteMetalMaterials = new HashSet<int>();

        /// <summary>
        /// Entry for hits without a contact normal; passing a zero normal limits TryHitContact to
        /// its first segment test.
        /// </summary>
        internal static bool TryHit(Unit victim, Collider bodyContact, Vector3 point, Vector3 incoming, out Vector3 armorPoint, out Vector3 armorNormal)
        {
            return TryHitContact(victim, bodyContact, point, incoming, Vector3.zero, out armorPoint, out armorNormal);
        }

        /// <summary>
        /// Entry for arrow hits; a unit-length contact normal enables the fallback tests after the
        /// first segment misses.
        /// </summary>
        internal static bool TryArrowHit(Unit victim, Collider bodyContact, Vector3 point, Vector3 incoming, Vector3 contactNormal, out Vector3 armorPoint, out Vector3 armorNormal)
        {
            return TryHitContact(victim, bodyContact, point, incoming, contactNormal, out armorPoint, out armorNormal);
        }

        /// <summary>
        /// Tries progressively broader searches and returns on the first success: the incoming
        /// segment, a short segment across the contact normal, a frontal chest test for torso
        /// contacts, then region-restricted longer segments along the shot and into the body.
        /// </summary>
        private static bool TryHitContact(Unit victim, Collider bodyContact, Vector3 point, Vector3 incoming, Vector3 contactNormal, out Vector3 armorPoint, out Vector3 armorNormal)
        {
            armorPoint = Vector3.zero;
            armorNormal = Vector3.zero;
            // A near-zero incoming vector has no usable direction, and contacts on weapons, weapon
            // items or holdables never count as armour.
            if (victim == null || bodyContact == null || incoming.sqrMagnitude < 0.0001f || IsWeaponOrShield(bodyContact.transform))
            {
                return false;
            }

            // Dead units are inactive; leave weakened or corpse impacts to normal projectile damage.
            if (victim.IsInPool || victim.gameObject == null || !victim.gameObject.activeInHierarchy)
            {
                // A pooled or inactive unit loses its cache here, so a unit reused from the pool
                // starts from a new cache.
                UnitArmorCache stale;
                if (Caches.TryGetValue(victim, out stale))
                {
                    stale.Clear();
                }
                Caches.Remove(victim);
                return false;
            }

            // The first hit on a unit creates an empty cache; the forced rebuild follows from
            // HasSignature being false.
            UnitArmorCache cache = Caches.GetValue(victim, CreateCache);
            // The lifetime component is added once and reused; Victim is reassigned on every call
            // so it always points at this unit.
            ArmorCacheLifetime lifetime = victim.gameObject.GetComponent<ArmorCacheLifetime>();
            if (lifetime == null)
            {
                lifetime = victim.gameObject.AddComponent<ArmorCacheLifetime>();
            }
            lifetime.Victim = victim;
            // Not forced, so within RefreshInterval of the last check the existing surfaces are
            // used as they are.
            cache.Refresh(victim, false);
            if (cache.Surfaces.Count == 0)
            {
                return false;
            }

            // Example: contact point P, direction d; the segment runs from P - 0.36d to P + 0.015d
            // unless the body collider test below extends it.
            Vector3 direction = incoming.normalized;
            Vector3 rayStart = point - direction * IncomingRayBacktrack;
            float rayPastContact = IncomingRayPastContact;
            RaycastHit selfEntry;
            // The ray starts 0.36 before the contact; an entry into the contact collider at 0.34
            // or later means the collider surface lies within 0.02 of the contact point, and the
            // reach past the contact grows to 0.06, making the segment 0.42 long.
            if (bodyContact.Raycast(new Ray(rayStart, direction), out selfEntry, IncomingRayBacktrack + AdjacentContactBand) &&
                selfEntry.collider == bodyContact && selfEntry.distance >= 0.34f)
            {
                rayPastContact = AdjacentContactBand;
            }
            Vector3 rayEnd = point + direction * rayPastContact;
            // The nearest metal triangle crossed by the segment wins, across all surfaces of the
            // unit.
            if (TryHitSurface(cache, rayStart, rayEnd, direction, out armorPoint, out armorNormal))
            {
                return true;
            }

            // A contact normal shorter than about 0.71 (squared length under 0.5), including the
            // zero from TryHit, ends the search here.
            if (contactNormal.sqrMagnitude < 0.5f)
            {
                return false;
            }

            // Positive when the shot travels against the normal, that is into the surface; 1 for a
            // head-on hit, 0 for a grazing one.
            float normalAlignment = -Vector3.Dot(direction, contactNormal);
            Vector3 normalOffset = contactNormal.normalized * 0.045f;
            // Only for shots within roughly 75 degrees of head-on (alignment above 0.25): a
            // 0.09-long segment from 0.045 outside to 0.045 inside the contact surface catches
            // armour lying right at the contact.
            if (normalAlignment > 0.25f && TryHitSurface(cache, point + normalOffset, point - normalOffset, direction, out armorPoint, out armorNormal))
            {
                return true;
            }

            // The region test below and the final searches only run for contacts that
            // KnightPlateCoverage assigns to a region, and only if the shot is not nearly tangent
            // to the surface.
            KnightPlateCoverage.Region region = KnightPlateCoverage.GetContactRegion(victim, bodyContact);
            if (region == KnightPlateCoverage.Region.None || normalAlignment < 0.05f)
            {
                return false;
            }

            // Torso contacts first try the chest-specific test; a chest hit on non-metal ends the
            // search instead of falling through.
            if (region == KnightPlateCoverage.Region.Torso)
            {
                bool chestMaterialBlocked;
                if (TryHitFrontalChest(cache, victim, bodyContact, point, direction, out armorPoint, out armorNormal, out chestMaterialBlocked))
                {
                    return true;
                }
                if (chestMaterialBlocked)
                {
                    // The ray-based stab was classified as flesh. A chest-specific
                    // side/back contact must not recover the same overlapping mail
                    // submesh with a fake steel normal.
                    return false;
                }
            }

            Vector3 sideDirection = contactNormal.normalized;
            // Two region-restricted segments: along the shot from 0.36 before to 0.18 past the
            // contact (0.54 long), then from 0.045 outside the contact to 0.18 inside it along the
            // reversed contact normal.
            return TryHitSurface(cache, rayStart, point + direction * 0.18f, direction, out armorPoint, out armorNormal, region) ||
                   TryHitSurface(cache, point + normalOffset, point - sideDirection * 0.18f, direction, out armorPoint, out armorNormal, region);
        }

        /// <summary>
        /// Handles shots into the front of the torso: checks the contact lies inside a padded trunk
        /// box, then finds the nearest front-facing visible triangle of an exact chest surface and
        /// accepts it only if its material is metal and its position and normal fit the front of
        /// the trunk.
        /// </summary>
        private static bool TryHitFrontalChest(UnitArmorCache cache, Unit victim, Collider bodyContact, Vector3 point, Vector3 direction, out Vector3 armorPoint, out Vector3 armorNormal, out bool chestMaterialBlocked)
        {
            armorPoint = Vector3.zero;
            armorNormal = Vector3.zero;
            chestMaterialBlocked = false;
            // Without the unit's torso transform or a contact collider there is no front to test
            // against.
            Transform torso = victim == null || victim.data == null ? null : victim.data.torso;
            if (torso == null || bodyContact == null)
            {
                return false;
            }

            Vector3 forward = torso.forward.normalized;
            // Rejects shots that are not at least 0.55 head-on into the torso front, and contacts
            // more than 0.08 behind the torso origin along its forward axis.
            if (forward.sqrMagnitude < 0.5f || -Vector3.Dot(direction, forward) < 0.55f || Vector3.Dot(point - torso.position, forward) < -0.08f)
            {
                return false;
            }

            Vector3 hitLocal = torso.InverseTransformPoint(point);
            Bounds worldBounds = bodyContact.bounds;
            Vector3 center = torso.InverseTransformPoint(worldBounds.center);
            Vector3 extents = worldBounds.extents;
            Vector3 right = torso.right;
            Vector3 upAxis = torso.up;
            Vector3 forwardAxis = torso.forward;
            // Half size of the collider's axis-aligned world bounds measured along each torso
            // axis: the absolute components of the axis weight the box extents, giving the box's
            // reach in that direction.
            float xExtent = Mathf.Abs(right.x) * extents.x + Mathf.Abs(right.y) * extents.y + Mathf.Abs(right.z) * extents.z;
            float yExtent = Mathf.Abs(upAxis.x) * extents.x + Mathf.Abs(upAxis.y) * extents.y + Mathf.Abs(upAxis.z) * extents.z;
            float zExtent = Mathf.Abs(forwardAxis.x) * extents.x + Mathf.Abs(forwardAxis.y) * extents.y + Mathf.Abs(forwardAxis.z) * extents.z;
            // Padding is 0.12 sideways and vertically, 0.06 behind and 0.2 in front, so hits
            // slightly in front of the trunk still qualify.
            bool insideTrunk = Mathf.Abs(hitLocal.x - center.x) <= xExtent + 0.12f &&
                               Mathf.Abs(hitLocal.y - center.y) <= yExtent + 0.12f &&
                               hitLocal.z >= center.z - zExtent - AdjacentContactBand &&
                               hitLocal.z <= center.z + zExtent + 0.2f;
            if (!insideTrunk)
            {
                return false;
            }

            // The segment runs from 0.36 before to 0.32 past the contact, 0.68 in all.
            Vector3 rayStart = point - direction * IncomingRayBacktrack;
            Vector3 rayEnd = point + direction * 0.32f;
            Material firstTrianglePaint;
            bool triangleFound;
            if (!TryHitFirstChestTriangle(cache, rayStart, rayEnd, direction, out armorPoint, out armorNormal, out firstTrianglePaint, out triangleFound))
            {
                return false;
            }
            // The nearest triangle decides on its own: a cloth or mail-coloured non-metal triangle
            // in front of a metal one makes the whole stab count as flesh.
            if (!IsMetalMaterial(firstTrianglePaint))
            {
                // triangleFound is always true when the search succeeded, so this flag tells
                // TryHitContact to stop instead of trying the region searches.
                chestMaterialBlocked = triangleFound;
                armorPoint = Vector3.zero;
                armorNormal = Vector3.zero;
                return false;
            }
            // Rejects a metal hit whose normal faces less than 0.35 forward, lies outside the
            // trunk box plus 0.18 sideways or vertically, or is more than 0.5 from the contact
            // (squared distance 0.25).
            if (Vector3.Dot(armorNormal, forward) < 0.35f ||
                Mathf.Abs(torso.InverseTransformPoint(armorPoint).x - center.x) > xExtent + 0.18f ||
                Mathf.Abs(torso.InverseTransformPoint(armorPoint).y - center.y) > yExtent + 0.18f ||
                (armorPoint - point).sqrMagnitude > 0.25f)
            {
                armorPoint = Vector3.zero;
                armorNormal = Vector3.zero;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the nearest metal triangle crossed by the segment over all cached surfaces, with
        /// a normal turned to face the shot; a region restricts surfaces to props
        /// KnightPlateCoverage includes for it, grows their bounds and drops triangles facing away.
        /// </summary>
        private static bool TryHitSurface(UnitArmorCache cache, Vector3 rayStart, Vector3 rayEnd, Vector3 incoming, out Vector3 armorPoint, out Vector3 armorNormal, KnightPlateCoverage.Region region = KnightPlateCoverage.Region.None)
        {
            armorPoint = Vector3.zero;
            armorNormal = Vector3.zero;
            Vector3 segment = rayEnd - rayStart;
            // Segment length in world units; the triangle fraction is multiplied by it to compare
            // hits from different surfaces by distance.
            float segmentLength = segment.magnitude;
            // Ray normalizes its direction, so the bounds entry below is a world distance
            // comparable with the segment length.
            Ray segmentRay = new Ray(rayStart, segment);
            bool regionHit = region != KnightPlateCoverage.Region.None;
            // Holds the nearest hit distance found so far.
            float bestDistance = float.MaxValue;
            bool found = false;

            for (int s = 0; s < cache.Surfaces.Count; s++)
            {
                ArmorSurface surface = cache.Surfaces[s];
                Renderer renderer = surface.Renderer;
                PropItem prop = surface.Prop;
                if (renderer == null || prop == null || !IsEquippedAndActive(prop) || !IsEligibleRenderer(renderer) || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Surfaces are filtered by prop name only, so every renderer of an included prop
                // is tested.
                if (regionHit && !KnightPlateCoverage.Includes(region, prop.name))
                {
                    continue;
                }
                Bounds rendererBounds = renderer.bounds;
                if (regionHit)
                {
                    // Region searches accept armour near the body, so the bounds are grown by
                    // AdjacentContactBand before the cheap rejection test.
                    rendererBounds.Expand(AdjacentContactBand);
                }
                float boundsEntry;
                if (!rendererBounds.IntersectRay(segmentRay, out boundsEntry) || boundsEntry > segmentLength)
                {
                    continue;
                }

                List<Vector3> vertices;
                if (surface.Skinned != null)
                {
                    if (surface.SourceMesh == null || surface.BakedMesh == null)
                    {
                        continue;
                    }
                    // The skinned mesh is baked once per frame to follow the current pose; a
                    // failed bake skips this surface for the call.
                    if (surface.LastBakeFrame != Time.frameCount)
                    {
                        try
                        {
                            surface.Skinned.BakeMesh(surface.BakedMesh);
                            surface.Vertices.Clear();
                            surface.BakedMesh.GetVertices(surface.Vertices);
                            surface.LastBakeFrame = Time.frameCount;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                    vertices = surface.Vertices;
                }
                else
                {
                    vertices = null;
                }

                Transform transform = renderer.transform;
                // Vertices stay in the renderer's local space and the segment is moved into it
                // instead; since the transform is affine, a fraction along the local segment is
                // the same fraction along the world segment.
                Vector3 localOrigin = transform.InverseTransformPoint(rayStart);
                Vector3 localSegment = transform.InverseTransformPoint(rayEnd) - localOrigin;
                if (localSegment.sqrMagnitude < 0.0000001f)
                {
                    continue;
                }

                // Triangle arrays from BuildSurfaces are flat index lists, three indices per
                // triangle.
                for (int sub = 0; sub < surface.Triangles.Length; sub++)
                {
                    int[] triangles = surface.Triangles[sub];
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        int ai = triangles[t];
                        int bi = triangles[t + 1];
                        int ci = triangles[t + 2];
                        if (ai < 0 || bi < 0 || ci < 0)
                        {
                            continue;
                        }
                        // Indices beyond the vertex set are skipped, which covers a baked mesh
                        // whose vertex count differs from the one the indices came from.
                        bool outsideVertices = vertices != null
                            ? ai >= vertices.Count || bi >= vertices.Count || ci >= vertices.Count
                            : surface.StaticVertices == null || ai >= surface.StaticVertices.Length || bi >= surface.StaticVertices.Length || ci >= surface.StaticVertices.Length;
                        if (outsideVertices)
                        {
                            continue;
                        }

                        Vector3 a = vertices != null ? vertices[ai] : surface.StaticVertices[ai];
                        Vector3 b = vertices != null ? vertices[bi] : surface.StaticVertices[bi];
                        Vector3 c = vertices != null ? vertices[ci] : surface.StaticVertices[ci];
                        float fraction;
                        if (!IntersectSegmentTriangle(localOrigin, localSegment, a, b, c, out fraction))
                        {
                            continue;
                        }

                        // The world point is interpolated on the world segment with the fraction
                        // found in local space.
                        Vector3 worldPoint = Vector3.Lerp(rayStart, rayEnd, fraction);
                        float distance = fraction * segmentLength;
                        // Equal distances keep the earlier triangle; only a strictly nearer hit
                        // replaces the best.
                        if (distance >= bestDistance)
                        {
                            continue;
                        }
                        // Multiplying by the transpose of the world-to-local matrix carries the
                        // local face normal into world space correctly under non-uniform scale.
                        Vector3 normal = transform.worldToLocalMatrix.transpose.MultiplyVector(Vector3.Cross(b - a, c - a)).normalized;
                        if (normal.sqrMagnitude < 0.5f)
                        {
                            continue;
                        }
                        // Dot of the face normal with the shot direction: negative when the face
                        // looks back at the shooter; region searches tolerate up to 0.08 for faces
                        // seen edge-on.
                        float outwardAlignment = Vector3.Dot(normal, incoming);
                        if (regionHit && outwardAlignment > 0.08f)
                        {
                            // Do not defend the other side of the same torso.
                            continue;
                        }
                        // Triangles are tested from both sides, so a back-facing winding is
                        // reversed to keep the returned normal pointing against the shot.
                        if (outwardAlignment > 0.0f)
                        {
                            normal = -normal;
                        }

                        bestDistance = distance;
                        armorPoint = worldPoint;
                        armorNormal = normal;
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Searches only exact chest surfaces, including their non-metal submeshes, for the nearest
        /// front-facing triangle and reports its material; within 0.0001 of the nearest distance a
        /// metal triangle replaces a non-metal one, never the reverse.
        /// </summary>
        private static bool TryHitFirstChestTriangle(UnitArmorCache cache, Vector3 rayStart, Vector3 rayEnd, Vector3 incoming, out Vector3 armorPoint, out Vector3 armorNormal, out Material hitMaterial, out bool triangleFound)
        {
            armorPoint = Vector3.zero;
            armorNormal = Vector3.zero;
            hitMaterial = null;
            triangleFound = false;
            Vector3 segment = rayEnd - rayStart;
            float segmentLength = segment.magnitude;
            if (segmentLength < 0.0001f)
            {
                return false;
            }
            Vector3 bestPoint = Vector3.zero;
            Vector3 bestNormal = Vector3.zero;
            float bestDistance = float.MaxValue;
            bool found = false;

            for (int s = 0; s < cache.Surfaces.Count; s++)
            {
                ArmorSurface surface = cache.Surfaces[s];
                Renderer renderer = surface.Renderer;
                PropItem prop = surface.Prop;
                if (surface.VisibleTriangles == null || surface.VisibleMaterials == null || renderer == null || prop == null ||
                    !IsExactChestSurface(surface) || !IsEquippedAndActive(prop) || !IsEligibleRenderer(renderer) ||
                    !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Normalized direction for the bounds test, so the entry distance can be compared
                // with the segment length.
                Vector3 rayDirection = segment / segmentLength;
                Ray segmentRay = new Ray(rayStart, rayDirection);
                float boundsEntry;
                if (!renderer.bounds.IntersectRay(segmentRay, out boundsEntry) || boundsEntry > segmentLength)
                {
                    continue;
                }

                List<Vector3> vertices;
                if (surface.Skinned != null)
                {
                    if (surface.SourceMesh == null || surface.BakedMesh == null)
                    {
                        continue;
                    }
                    if (surface.LastBakeFrame != Time.frameCount)
                    {
                        try
                        {
                            surface.Skinned.BakeMesh(surface.BakedMesh);
                            surface.Vertices.Clear();
                            surface.BakedMesh.GetVertices(surface.Vertices);
                            surface.LastBakeFrame = Time.frameCount;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                    vertices = surface.Vertices;
                }
                else
                {
                    vertices = null;
                }

                Transform transform = renderer.transform;
                Vector3 localOrigin = transform.InverseTransformPoint(rayStart);
                Vector3 localSegment = transform.InverseTransformPoint(rayEnd) - localOrigin;
                if (localSegment.sqrMagnitude < 0.0000001f)
                {
                    continue;
                }

                for (int sub = 0; sub < surface.VisibleTriangles.Length; sub++)
                {
                    int[] triangles = surface.VisibleTriangles[sub];
                    if (triangles == null || triangles.Length < 3 || sub >= surface.VisibleMaterials.Length)
                    {
                        continue;
                    }
                    Material visibleMaterial = surface.VisibleMaterials[sub];
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        int ai = triangles[t];
                        int bi = triangles[t + 1];
                        int ci = triangles[t + 2];
                        if (ai < 0 || bi < 0 || ci < 0)
                        {
                            continue;
                        }
                        bool outsideVertices = vertices != null
                            ? ai >= vertices.Count || bi >= vertices.Count || ci >= vertices.Count
                            : surface.StaticVertices == null || ai >= surface.StaticVertices.Length || bi >= surface.StaticVertices.Length || ci >= surface.StaticVertices.Length;
                        if (outsideVertices)
                        {
                            continue;
                        }

                        Vector3 a = vertices != null ? vertices[ai] : surface.StaticVertices[ai];
                        Vector3 b = vertices != null ? vertices[bi] : surface.StaticVertices[bi];
                        Vector3 c = vertices != null ? vertices[ci] : surface.StaticVertices[ci];
                        float fraction;
                        if (!IntersectSegmentTriangle(localOrigin, localSegment, a, b, c, out fraction))
                        {
                            continue;
                        }
                        float distance = fraction * segmentLength;
                        // Example: best is cloth at 0.2000 and a metal triangle lies at 0.20005;
                        // the difference is within 0.0001 and the current material is not metal,
                        // so the metal triangle takes over. A cloth triangle at the same spot
                        // would be skipped.
                        if (distance > bestDistance + 0.0001f || (found && Mathf.Abs(distance - bestDistance) <= 0.0001f && (IsMetalMaterial(hitMaterial) || !IsMetalMaterial(visibleMaterial))))
                        {
                            continue;
                        }
                        Vector3 normal = transform.worldToLocalMatrix.transpose.MultiplyVector(Vector3.Cross(b - a, c - a)).normalized;
                        if (normal.sqrMagnitude < 0.5f)
                        {
                            continue;
                        }
                        // Faces that are edge-on or turned away (dot 0.03 below zero or higher)
                        // are ignored, so the inside of the chest never counts as the first
                        // triangle.
                        if (Vector3.Dot(normal, incoming) >= -0.03f)
                        {
                            continue;
                        }

                        bestDistance = distance;
                        bestPoint = Vector3.Lerp(rayStart, rayEnd, fraction);
                        bestNormal = normal;
                        hitMaterial = visibleMaterial;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                return false;
            }
            // triangleFound is only set once a triangle passed every test, which lets
            // TryHitFrontalChest separate a non-metal hit from no hit.
            triangleFound = true;
            armorPoint = bestPoint;
            armorNormal = bestNormal;
            return true;
        }

        /// <summary>
        /// A surface counts as an exact chest when the source mesh, renderer or prop name starts
        /// with the chest prefix; null objects count as no match.
        /// </summary>
        private static bool IsExactChestSurface(ArmorSurface surface)
        {
            return IsExactChestName(surface.SourceMesh == null ? null : surface.SourceMesh.name) ||
                   IsExactChestName(surface.Renderer == null ? null : surface.Renderer.name) ||
                   IsExactChestName(surface.Prop == null ? null : surface.Prop.name);
        }

        private static bool IsExactChestName(string value)
        {
            return StartsWithName(value, "CP_Medieval_ChestArmor001");
        }

        private static bool StartsWithName(string value, string prefix)
        {
            return !string.IsNullOrEmpty(value) && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears and forgets a unit's cache; the next hit on that unit starts over with a new
        /// cache and forced rebuild.
        /// </summary>
        internal static void Invalidate(Unit victim)
        {
            if (victim == null)
            {
                return;
            }
            UnitArmorCache cache;
            if (Caches.TryGetValue(victim, out cache))
            {
                cache.Clear();
            }
            Caches.Remove(victim);
        }

        /// <summary>
        /// Factory for ConditionalWeakTable.GetValue; the unit is not needed because Refresh
        /// receives it on each call.
        /// </summary>
        private static UnitArmorCache CreateCache(Unit victim)
        {
            return new UnitArmorCache();
        }

        /// <summary>
        /// When the prop's reflected object array is present and non-empty, one active entry is
        /// enough; otherwise the prop must report itself equipped and be active.
        /// </summary>
        private static bool IsEquippedAndActive(PropItem prop)
        {
            if (prop == null || prop.gameObject == null)
            {
                return false;
            }
            // An array whose entries are all null or inactive returns false without consulting
            // IsReallyEquipped.
            GameObject[] objects = GameObjectsField == null ? null : GameObjectsField.GetValue(prop) as GameObject[];
            if (objects != null && objects.Length > 0)
            {
                for (int i = 0; i < objects.Length; i++)
                {
                    if (objects[i] != null && objects[i].activeInHierarchy)
                    {
                        return true;
                    }
                }
                return false;
            }
            return prop.IsReallyEquipped && prop.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Renderers under a weapon, weapon item or holdable are never armour, even when they
        /// belong to a collected prop.
        /// </summary>
        private static bool IsEligibleRenderer(Renderer renderer)
        {
            return renderer != null && renderer.gameObject != null && renderer.gameObject.activeInHierarchy && !IsWeaponOrShield(renderer.transform);
        }

        private static bool IsWeaponOrShield(Transform transform)
        {
            return transform != null &&
                   (transform.GetComponentInParent<Weapon>() != null ||
                    transform.GetComponentInParent<WeaponItem>() != null ||
                    transform.GetComponentInParent<Holdable>() != null);
        }

        /// <summary>
        /// Skinned renderers carry their mesh directly; other renderers need a MeshFilter on the
        /// same object, and null means no mesh.
        /// </summary>
        private static Mesh GetSharedMesh(Renderer renderer)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                return skinned.sharedMesh;
            }
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter == null ? null : filter.sharedMesh;
        }

        /// <summary>
        /// Decides metal by a fixed order: stock palette number, scanned palette metal materials, a
        /// high authored _Metallic, name vetoes, metal words in the name, then metallic properties
        /// only when the name or shader suggests armour.
        /// </summary>
        internal static bool IsMetalMaterial(Material material)
        {
            if (material == null)
            {
                return false;
            }
            // Example: a material named colorPalette65 (Instance) is metal by its index and never
            // reaches the later checks, while colorPalette12 is rejected outright.
            string materialName = material.name ?? string.Empty;
            int stockPaletteIndex;
            if (TryGetStockPaletteIndex(materialName, out stockPaletteIndex))
            {
                // Stock palette indices 64-76 are the metal entries.
                return stockPaletteIndex >= 64 && stockPaletteIndex <= 76;
            }
            // The palette scan happens on the first classification that is not a stock palette
            // name.
            EnsurePaletteMaterials();
            if (PaletteMetalMaterials.Contains(material.GetInstanceID()))
            {
                return true;
            }
            // Example: Leather_Armor with _Metallic 0.9 is metal here, before the leather veto is
            // reached.
            if (material.HasProperty("_Metallic") && material.GetFloat("_Metallic") >= AuthoredMetallicThreshold)
            {
                return true;
            }
            // Example: Leather_Armor with _Metallic 0.5 stops here as non-metal.
            if (ContainsAny(materialName, NonMetalNameVetoes))
            {
                return false;
            }
            if (ContainsAny(materialName, MetalNameSignals))
            {
                return true;
            }

            string shaderName = material.shader == null ? string.Empty : material.shader.name;
            // Example: Plate_Dark with _Metallic 0.3 has armour context from plate and 0.3 meets
            // the 0.25 threshold, so it counts as metal; a name without armour words or a metal
            // shader name returns false.
            bool armourContext = ContainsAny(materialName, ArmorNameSignals) || ContainsAny(shaderName, MetalNameSignals);
            return armourContext &&
                ((material.HasProperty("_Metallic") && material.GetFloat("_Metallic") >= MetallicThreshold) ||
                 (material.HasProperty("_Metalness") && material.GetFloat("_Metalness") >= MetallicThreshold) ||
                 (material.HasProperty("_MetallicGlossMap") && material.GetTexture("_MetallicGlossMap") != null));
        }

        /// <summary>
        /// Accepts the palette prefix, one or more digits, and optionally nothing but a trimmed
        /// (Instance) suffix; any other trailing text means the name is not a stock palette entry.
        /// </summary>
        private static bool TryGetStockPaletteIndex(string name, out int index)
        {
            index = -1;
            const string prefix = "colorPalette";
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int digitsStart = prefix.Length;
            int digitsEnd = digitsStart;
            while (digitsEnd < name.Length && name[digitsEnd] >= '0' && name[digitsEnd] <= '9')
            {
                digitsEnd++;
            }
            if (digitsEnd == digitsStart)
            {
                return false;
            }
            // Example: colorPalette7_b fails here; colorPalette7 with no trailing text passes
            // straight to parsing.
            if (digitsEnd < name.Length && !name.Substring(digitsEnd).Trim().Equals("(Instance)", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Parsing can still fail on a digit run too long for an int, which reports no index.
            return int.TryParse(name.Substring(digitsStart, digitsEnd - digitsStart), out index);
        }

        /// <summary>
        /// Registers the materials of every palette category whose parent or own name contains a
        /// metal word, including both team colour variants.
        /// </summary>
        private static void EnsurePaletteMaterials()
        {
            if (PaletteScanned)
            {
                return;
            }
            // Only palettes loaded when the first scan runs are seen; later-loaded palettes are
            // not scanned because the flag stays set.
            PaletteScanned = true;
            UnitEditorColorPalette[] palettes = Resources.FindObjectsOfTypeAll<UnitEditorColorPalette>();
            for (int palette = 0; palette < palettes.Length; palette++)
            {
                UnitEditorColorPalette.ParentCatagories[] parents = palettes[palette].ColorPaletteParentCatagories;
                if (parents == null)
                {
                    continue;
                }
                for (int parent = 0; parent < parents.Length; parent++)
                {
                    UnitEditorColorPalette.ColorPaletteCatagory[] categories = parents[parent].colorPaletteCatagories;
                    if (categories == null)
                    {
                        continue;
                    }
                    for (int category = 0; category < categories.Length; category++)
                    {
                        string parentName = parents[parent].name;
                        string categoryName = categories[category].name;
                        // Category selection uses metal words only; a material in such a category
                        // can still be rejected by its own name in RegisterPaletteMaterial.
                        bool metalCategory = ContainsAny(parentName, MetalNameSignals) || ContainsAny(categoryName, MetalNameSignals);
                        if (!metalCategory)
                        {
                            continue;
                        }

                        ColorPaletteData[] data = categories[category].Colors;
                        if (data != null)
                        {
                            for (int i = 0; i < data.Length; i++)
                            {
                                RegisterPaletteMaterial(data[i].m_material);
                            }
                        }
                        TeamColorPaletteData[] teams = categories[category].TeamColors;
                        if (teams != null)
                        {
                            for (int i = 0; i < teams.Length; i++)
                            {
                                RegisterPaletteMaterial(teams[i].m_materialRed);
                                RegisterPaletteMaterial(teams[i].m_materialBlue);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null materials and names containing a veto word are left out of the metal set.
        /// </summary>
        private static void RegisterPaletteMaterial(Material material)
        {
            if (material != null && !ContainsAny(material.name, NonMetalNameVetoes))
            {
                PaletteMetalMaterials.Add(material.GetInstanceID());
            }
        }

        /// <summary>
        /// Case-insensitive substring test; a null or empty value never matches.
        /// </summary>
        private static bool ContainsAny(string value, string[] signals)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            for (int i = 0; i < signals.Length; i++)
            {
                if (value.IndexOf(signals[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Segment-triangle intersection: solves for barycentric coordinates u, v and the fraction
        /// t along the segment, accepting only points inside the triangle with t between 0 and 1.
        /// Example: triangle (0,0,0), (1,0,0), (0,1,0), origin (0.25,0.25,1), segment (0,0,-2)
        /// gives determinant 2, u = 0.25, v = 0.25 and t = 0.5.
        /// </summary>
        internal static bool IntersectSegmentTriangle(Vector3 origin, Vector3 segment, Vector3 a, Vector3 b, Vector3 c, out float fraction)
        {
            fraction = 0f;
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 p = Vector3.Cross(segment, ac);
            float determinant = Vector3.Dot(ab, p);
            // The sign of the determinant is not checked, so triangles are hit from either side;
            // only segments nearly parallel to the plane are rejected.
            if (Mathf.Abs(determinant) < TriangleEpsilon)
            {
                return false;
            }

            float inverseDeterminant = 1f / determinant;
            Vector3 fromVertex = origin - a;
            float u = Vector3.Dot(fromVertex, p) * inverseDeterminant;
            // u is the weight toward b; values outside 0 to 1 lie outside the triangle.
            if (u < 0f || u > 1f)
            {
                return false;
            }

            Vector3 q = Vector3.Cross(fromVertex, ab);
            float v = Vector3.Dot(segment, q) * inverseDeterminant;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }

            // t is measured in units of the segment vector, so 0 is the origin and 1 its far end.
            float t = Vector3.Dot(ac, q) * inverseDeterminant;
            if (t < 0f || t > 1f)
            {
                return false;
            }

            fraction = t;
            return true;
        }

        /// <summary>
        /// Order-sensitive hash step; unchecked lets the multiply wrap. Example: Mix(17, 5) = 17 *
        /// 16777619 = 285219523, XOR 5 = 285219526.
        /// </summary>
        private static int Mix(int current, int value)
        {
            unchecked
            {
                return current * 16777619 ^ value;
            }
        }
    }
}
