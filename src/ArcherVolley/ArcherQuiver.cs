/*
 * Gives a finite archer a limited supply of shots and shows that supply on its quiver model, by
 * cutting individual arrow faces out of a per-unit copy of the quiver mesh or by hiding separate
 * prop renderers. A shot goes through a reservation: TryBeginDraw reserves a slot in the unit's
 * ArrowDrawLedger and hides it at once, then CommitDraw or RefundDraw settles it, while EnterDraw
 * makes it the current draw on the calling thread for code running inside the shot. When a commit
 * leaves no arrows, LateUpdate keeps trying until it removes the bows, equips a sword taken from a
 * stock blueprint, doubles that sword's cooldown and switches the unit's AI movement profile to
 * melee. Mesh analysis groups triangles into connected pieces, matches feathers to shafts and
 * caches a face-ownership bitmask per shared mesh, so each later redraw only filters triangles.
 * ResetBattleState, OnDisable and OnEnable refill the ledger and put the bow back on reused or
 * reset units.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using HarmonyLib;

namespace ArcherVolley
{
    /// <summary>
    /// Lives on a unit's GameObject and is added on demand by TryBeginDraw or OnArrowLaunched. All
    /// per-unit state is instance fields; only the current draw and the topology cache are static.
    /// </summary>
    internal sealed class ArcherQuiver : MonoBehaviour
    {
        // Draw reservation active on the calling thread. Each scope restores the
        // previous reservation when it ends.
        [ThreadStatic] private static DrawReservation _currentDraw;

        /// <summary>
        /// Number of arrows the quiver models can show, one bit per arrow in the face-owner masks,
        /// so the cached result tables hold 1 &lt;&lt; 6 = 64 entries.
        /// </summary>
        private const int QuiverCapacity = 6;
        /// <summary>
        /// Real shots per supply, twice the visible arrows: 6 * 2 = 12. The ledger is built with
        /// this capacity and refills to it.
        /// </summary>
        private const int RealShotCapacity = QuiverCapacity * 2;
        private const int SwordDonorEntityId = 2091056717; // Stock "Sword" blueprint.
        /// <summary>
        /// Factor applied once to every Weapon cooldown inside the depletion sword, e.g. an
        /// internalCooldown of 1.5 becomes 3.
        /// </summary>
        private const float MeleeCooldownMultiplier = 2f;
        /// <summary>
        /// One entry per quiver renderer whose mesh was analysed; each holds its own runtime mesh
        /// copy.
        /// </summary>
        private readonly System.Collections.Generic.List<MeshPlan> _meshPlans = new System.Collections.Generic.List<MeshPlan>();
        /// <summary>
        /// Separate "Cylinder" renderers under a Quiver_Snake parent, hidden one per arrow slot by
        /// list position.
        /// </summary>
        private readonly System.Collections.Generic.List<Renderer> _snakeProps = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// Enabled state each snake prop had when cached, so a prop that started hidden stays
        /// hidden when its arrow is back.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Renderer, bool> _snakePropEnabled = new System.Collections.Generic.Dictionary<Renderer, bool>();
        private readonly ArrowDrawLedger _ledger = new ArrowDrawLedger(RealShotCapacity);
        /// <summary>
        /// Mirrors the ledger's Remaining after each commit; zero here makes IsMelee report true
        /// before the sword is even equipped.
        /// </summary>
        private int _arrowsRemaining = RealShotCapacity;
        /// <summary>
        /// Set by refunds and aborts so the next LateUpdate redraws the quiver instead of the
        /// caller doing it.
        /// </summary>
        private bool _visualUpdatePending;
        /// <summary>
        /// Set when a commit empties the ledger; it stays set until TrySwitchToMelee succeeds, so
        /// the switch is retried every frame.
        /// </summary>
        private bool _meleeSwitchPending;
        /// <summary>
        /// Set when a reset or disable finds the unit in melee; cleared only once a bow is back in
        /// hand.
        /// </summary>
        private bool _needsRangedRestore;
        /// <summary>
        /// Marks that the bows were already removed during a melee switch that has not finished, so
        /// a retry does not remove them again.
        /// </summary>
        private bool _bowReleasedForSwitch;
        private bool _isMelee;
        private bool _warnedMesh;
        /// <summary>
        /// The sword whose cooldown was already multiplied; also identifies the depletion sword in
        /// IsEquippedDepletionSword.
        /// </summary>
        private Weapon _cooldownAdjustedSword;
        private Unit _unit;

        /// <summary>
        /// Returns true with a reservation when a slot was taken, true with a null reservation for
        /// an IsArtemis unit (unlimited shots, nothing tracked), and false when the unit is not a
        /// finite archer, has no weapon, is in melee or switching, or the ledger has no free slot.
        /// </summary>
        internal static bool TryBeginDraw(Unit unit, RangeWeapon weapon,
            out DrawReservation reservation)
        {
            reservation = null;
            if (!ArcherIdentity.IsVolleyArcher(unit) || weapon == null)
                return false;

            if (ArcherIdentity.IsArtemis(unit))
                return true;

            if (!ArcherIdentity.IsFiniteArcher(unit))
                return false;

            // The component is created on first draw; AddComponent on an active unit runs Awake,
            // which finds the quiver meshes before ApplyRemainingArrows uses them.
            var quiver = unit.GetComponent<ArcherQuiver>();
            if (quiver == null)
                quiver = unit.gameObject.AddComponent<ArcherQuiver>();

            // A unit that has run dry or is mid-switch gets no more shots, even if a bow is still
            // in hand for this frame.
            if (quiver._isMelee || quiver._meleeSwitchPending)
                return false;

            // Reserve the projectile slot immediately.
            if (!quiver._ledger.TryReserve(Time.time, out ArrowDrawLedger.Reservation reserved))
                return false;

            reservation = new DrawReservation
            {
                Owner = quiver,
                Weapon = weapon,
                Slot = reserved.Slot,
                StartedAt = reserved.StartedAt,
                LedgerReservation = reserved
            };

            // Hide the reserved arrow right away.
            quiver.ApplyRemainingArrows();
            return true;
        }

        /// <summary>
        /// Returns the reservation entered on this thread only while it is still live and was made
        /// for this weapon, or made without a weapon; otherwise null.
        /// </summary>
        internal static DrawReservation CurrentDraw(RangeWeapon weapon)
        {
            return IsDrawReservationActive(_currentDraw) &&
                (_currentDraw.Weapon == null || _currentDraw.Weapon == weapon)
                ? _currentDraw
                : null;
        }

        /// <summary>
        /// A reservation is live when it is not resolved, its quiver still exists (the Unity
        /// equality check treats a destroyed component as null) and the ledger still holds it; a
        /// ledger reset or abort therefore ends it even if it was never resolved.
        /// </summary>
        internal static bool IsDrawReservationActive(DrawReservation reservation)
        {
            return reservation != null && !reservation.Resolved &&
                reservation.Owner != null &&
                reservation.Owner._ledger.IsActive(reservation.LedgerReservation);
        }

        /// <summary>
        /// Makes the reservation current for the calling thread and returns a scope whose Dispose
        /// puts back whatever was current before, so nested draws unwind in order when used with
        /// using blocks.
        /// </summary>
        internal static IDisposable EnterDraw(DrawReservation reservation)
        {
            DrawReservation previous = _currentDraw;
            _currentDraw = reservation;
            return new Scope(previous);
        }

        /// <summary>
        /// Settles a reservation as a spent shot; a second call, or a call after a refund, does
        /// nothing because Resolved is checked first.
        /// </summary>
        internal static void CommitDraw(DrawReservation reservation)
        {
            if (reservation == null || reservation.Resolved) return;
            ArcherQuiver quiver = reservation.Owner;
            // Resolved is set before the unit checks, so a shot whose unit is gone or inactive is
            // settled without a commit; its ledger slot is then cleared by the abort in LateUpdate
            // or the reset in OnDisable.
            reservation.Resolved = true;
            if (quiver == null || quiver._unit == null || !quiver._unit ||
                !quiver._unit.gameObject.activeInHierarchy)
            {
                return;
            }

            // A commit the ledger rejects (for example a reservation already cancelled) leaves the
            // count and melee state unchanged.
            if (!quiver._ledger.Commit(reservation.LedgerReservation))
                return;
            quiver._arrowsRemaining = quiver._ledger.Remaining;

            // Only the commit that brings the count to exactly zero requests the switch;
            // LateUpdate carries it out.
            if (quiver._arrowsRemaining == 0)
                quiver._meleeSwitchPending = true;
        }

        /// <summary>
        /// Settles a reservation as an unfired shot: the ledger returns the slot and the arrow is
        /// redrawn on the next LateUpdate. Ignored when already resolved.
        /// </summary>
        internal static void RefundDraw(DrawReservation reservation)
        {
            if (reservation == null || reservation.Resolved) return;
            reservation.Resolved = true;
            ArcherQuiver quiver = reservation.Owner;
            if (quiver == null) return;
            quiver._ledger.Refund(reservation.LedgerReservation);
            quiver._visualUpdatePending = true;
        }

        /// <summary>
        /// Cancels every pending reservation of this quiver at once, used when the unit dies or a
        /// draw has hung too long.
        /// </summary>
        internal static void AbortDraws(ArcherQuiver quiver)
        {
            if (quiver == null) return;
            quiver._ledger.CancelPending();
            quiver._visualUpdatePending = true;
        }

        /// <summary>
        /// Counts the unit as melee from the moment its supply hits zero, through the pending
        /// switch, to after the sword is equipped; units without a quiver are never melee.
        /// </summary>
        internal static bool IsMelee(Unit unit)
        {
            if (unit == null) return false;
            ArcherQuiver quiver = unit.GetComponent<ArcherQuiver>();
            return quiver != null &&
                (quiver._isMelee || quiver._meleeSwitchPending ||
                    quiver._arrowsRemaining == 0);
        }

        /// <summary>
        /// True only after the melee switch finished and the right hand still holds the exact sword
        /// this quiver adjusted, and that sword is not a ranged weapon.
        /// </summary>
        internal static bool IsEquippedDepletionSword(Unit unit, WeaponHandler handler)
        {
            if (unit == null || handler == null) return false;
            ArcherQuiver quiver = unit.GetComponent<ArcherQuiver>();
            Weapon firstSword = quiver == null ? null : quiver._cooldownAdjustedSword;
            return quiver != null && quiver._isMelee && firstSword != null &&
                handler.rightWeapon == firstSword &&
                !(firstSword is RangeWeapon);
        }

        /// <summary>
        /// Records a projectile that actually left the bow. It commits the given reservation, else
        /// the thread's current draw if it belongs to this quiver; with neither, it reserves and
        /// commits in one step so unreserved shots still use up the supply.
        /// </summary>
        internal static void OnArrowLaunched(Unit unit, RangeWeapon weapon,
            GameObject projectile, DrawReservation reservation = null)
        {
            if (unit == null || weapon == null || projectile == null ||
                !ArcherIdentity.IsFiniteArcher(unit))
            {
                return;
            }

            var quiver = unit.GetComponent<ArcherQuiver>();
            if (quiver == null)
                quiver = unit.gameObject.AddComponent<ArcherQuiver>();
            // Re-links the unit every launch, since a component added to a child object may have
            // found no Unit in Awake.
            quiver._unit = unit;

            if (reservation == null)
                reservation = CurrentDraw(weapon);
            // A reservation from another quiver is not committed here; the fallback path below
            // charges this unit instead.
            if (reservation != null && reservation.Owner == quiver)
            {
                CommitDraw(reservation);
                return;
            }

            // No reservation was captured: reserve and commit the launched arrow now.
            if (quiver._arrowsRemaining > 0 && !quiver._isMelee &&
                TryBeginDraw(unit, weapon, out DrawReservation lateReservation))
            {
                CommitDraw(lateReservation);
            }
        }

        /// <summary>
        /// Looks for the Unit on this object and then on its parents, and caches the quiver meshes
        /// once; the plans live until OnDestroy.
        /// </summary>
        private void Awake()
        {
            _unit = GetComponent<Unit>();
            if (_unit == null) _unit = GetComponentInParent<Unit>();
            CacheQuiverMeshes();
        }

        private void LateUpdate()
        {
            // Pending reservations of a dead or destroyed unit are cancelled so they neither hide
            // arrows nor block a later reset.
            if (_ledger.ReservedCount > 0 &&
                (_unit == null || !_unit || _unit.dead ||
                    (_unit.data != null && _unit.data.Dead)))
            {
                AbortDraws(this);
            }

            // A reservation that started more than 20 seconds ago is treated as hung. Example:
            // oldest start 10.0, Time.time 31.0, difference 21 > 20, so all pending draws are
            // aborted.
            if (_ledger.ReservedCount > 0 &&
                Time.time - GetOldestReservationStart() > 20f)
            {
                AbortDraws(this);
            }

            // Restore runs before the redraw so a unit that regains its bow this frame also shows
            // its refilled quiver this frame.
            if (_needsRangedRestore && TryRestorePooledArcher())
                _needsRangedRestore = false;

            if (_visualUpdatePending)
            {
                _visualUpdatePending = false;
                ApplyRemainingArrows();
            }

            // Runs last so aborts and redraws of this frame are done first; a failed switch leaves
            // the flag set and is retried next frame.
            if (_meleeSwitchPending && TrySwitchToMelee())
            {
                _meleeSwitchPending = false;
                _isMelee = true;
            }
        }

        /// <summary>
        /// Sorts the unit's renderers, inactive ones included, into snake props and analysable
        /// quiver meshes by mesh name; unknown meshes are left alone.
        /// </summary>
        private void CacheQuiverMeshes()
        {
            if (_unit == null) return;
            Renderer[] renderers = _unit.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                Mesh mesh = GetRendererMesh(renderer);
                if (mesh == null || mesh.name == null) continue;

                string name = mesh.name;
                // Snake props are matched by any ancestor name containing "Quiver_Snake",
                // case-insensitive, and keep their list order as arrow order.
                if (name == "Cylinder" && HasParentName(renderer.transform, "Quiver_Snake"))
                {
                    _snakeProps.Add(renderer);
                    _snakePropEnabled[renderer] = renderer.enabled;
                    continue;
                }

                // Known quiver meshes, identified by name and LOD.
                if (name.StartsWith("CP_Viking_ArcherBelt001_LOD", StringComparison.Ordinal))
                {
                    MeshPlan plan;
                    if (TryCreateDirectMeshPlan(renderer, mesh, 1, 6, out plan))
                        _meshPlans.Add(plan);
                    continue;
                }

                // This quiver shows only five arrows, in submesh 0; the sixth slot has no faces,
                // so removing it changes nothing visible.
                if (name.StartsWith("CP_legacy_poacher_quiver001_LOD", StringComparison.Ordinal))
                {
                    MeshPlan plan;
                    if (TryCreateDirectMeshPlan(renderer, mesh, 0, 5, out plan))
                        _meshPlans.Add(plan);
                    continue;
                }

                if (!name.StartsWith("CP_Medieval_Archer_Belt_LOD", StringComparison.Ordinal))
                    continue;

                // LOD0 and LOD1 keep shafts in submesh 4 and feathers in 3; LOD2 uses 3 and 2;
                // every other LOD of this belt is skipped and stays fully visible.
                bool canonicalLod =
                    mesh.name.EndsWith("LOD0", StringComparison.Ordinal) ||
                    mesh.name.EndsWith("LOD1", StringComparison.Ordinal);
                bool simpleLod = mesh.name.EndsWith("LOD2", StringComparison.Ordinal);
                if (!canonicalLod && !simpleLod)
                    continue;

                MeshPlan meshPlan;
                if (TryCreateMeshPlan(renderer, mesh,
                    shaftSubmesh: canonicalLod ? 4 : 3,
                    featherSubmesh: canonicalLod ? 3 : 2,
                    plan: out meshPlan))
                {
                    _meshPlans.Add(meshPlan);
                }
            }
        }

        /// <summary>
        /// Builds a plan for a mesh whose shafts and feathers sit in separate submeshes. It reuses
        /// a cached topology when one exists for the same mesh and submesh pair; otherwise it finds
        /// the shafts, assigns each feather piece to a shaft and caches the result. Any exception
        /// is reported once and the stock mesh stays in use.
        /// </summary>
        private bool TryCreateMeshPlan(Renderer renderer, Mesh mesh, int shaftSubmesh,
            int featherSubmesh, out MeshPlan plan)
        {
            plan = null;
            try
            {
                MeshTopology topology;
                if (TryGetMeshTopology(mesh, shaftSubmesh, featherSubmesh, QuiverCapacity,
                        out topology))
                {
                    plan = CreateMeshPlan(renderer, mesh, topology);
                    return true;
                }
                // Shafts are the connected pieces whose height lies strictly between 0.15 and 0.4
                // mesh units, e.g. a piece from y 0.10 to 0.35 (0.25 tall) qualifies. Sorting by z
                // then x gives each arrow the same index on every unit using this mesh.
                List<MeshComponent> shafts = FindComponents(mesh, shaftSubmesh)
                    .Where(component => component.MaxY - component.MinY > 0.15f &&
                        component.MaxY - component.MinY < 0.4f)
                    .OrderBy(component => component.Center.z)
                    .ThenBy(component => component.Center.x)
                    .ToList();
                // Exactly six shafts are required; any other count means the mesh cannot be mapped
                // arrow by arrow.
                if (shafts.Count != QuiverCapacity)
                {
                    WarnMeshOnce("Could not identify six arrow shafts in " + mesh.name +
                        " (found " + shafts.Count + "). The stock quiver will stay visible.");
                    return false;
                }

                List<MeshComponent> featherComponents = FindComponents(mesh, featherSubmesh);
                List<ArrowAxis> axes = shafts.Select(BuildAxis).ToList();
                var shaftFaces = new List<int>[QuiverCapacity];
                var featherFaces = new List<int>[QuiverCapacity];
                for (int i = 0; i < QuiverCapacity; i++)
                {
                    shaftFaces[i] = shafts[i].Faces;
                    featherFaces[i] = new List<int>();
                }
                // Each feather piece goes to the one shaft whose axis its nearest third of points
                // lies closest to, so every feather face belongs to exactly one arrow.
                foreach (MeshComponent component in featherComponents)
                {
                    int nearest = 0;
                    float nearestDistance = float.MaxValue;
                    for (int i = 0; i < axes.Count; i++)
                    {
                        float distance = MeanNearestThirdDistance(component.Points, axes[i]);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = i;
                        }
                    }
                    featherFaces[nearest].AddRange(component.Faces);
                }

                topology = CreateMeshTopology(mesh, shaftSubmesh, featherSubmesh, QuiverCapacity,
                    shaftFaces, featherFaces);
                // Cached per shared mesh so every other unit using the same mesh skips the
                // component search.
                StoreMeshTopology(mesh, topology);
                plan = CreateMeshPlan(renderer, mesh, topology);
                return true;
            }
            catch (Exception ex)
            {
                WarnMeshOnce("Could not prepare the stock Basic Archer quiver mesh: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a plan for a mesh whose arrows are each one connected piece of a single submesh.
        /// It requires exactly visibleCount pieces, sorted by z then x, and passes -1 as the
        /// feather submesh so only the shaft triangles are filtered. Slots at or beyond
        /// visibleCount get empty face lists.
        /// </summary>
        private bool TryCreateDirectMeshPlan(Renderer renderer, Mesh mesh, int submesh,
            int visibleCount, out MeshPlan plan)
        {
            plan = null;
            if (renderer == null || mesh == null || submesh < 0 || submesh >= mesh.subMeshCount)
                return false;
            try
            {
                MeshTopology topology;
                if (TryGetMeshTopology(mesh, submesh, -1, visibleCount,
                        out topology))
                {
                    plan = CreateMeshPlan(renderer, mesh, topology);
                    return true;
                }
                List<MeshComponent> components = FindComponents(mesh, submesh)
                    .OrderBy(component => component.Center.z)
                    .ThenBy(component => component.Center.x)
                    .ToList();
                if (components.Count != visibleCount)
                {
                    WarnMeshOnce("Could not identify " + visibleCount + " visible shafts in " +
                        mesh.name + " submesh " + submesh + " (found " + components.Count +
                        "). This quiver will stay visible.");
                    return false;
                }

                var shaftFaces = new List<int>[QuiverCapacity];
                var featherFaces = new List<int>[QuiverCapacity];
                for (int i = 0; i < QuiverCapacity; i++)
                {
                    shaftFaces[i] = i < visibleCount ? components[i].Faces : new List<int>();
                    featherFaces[i] = new List<int>();
                }
                topology = CreateMeshTopology(mesh, submesh, -1, visibleCount,
                    shaftFaces, featherFaces);
                StoreMeshTopology(mesh, topology);
                plan = CreateMeshPlan(renderer, mesh, topology);
                return true;
            }
            catch (Exception ex)
            {
                WarnMeshOnce("Could not prepare visible arrows in " + mesh.name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks up a topology cached for this mesh under the same shaft submesh, feather submesh
        /// and expected count; unreadable meshes never hit the cache.
        /// </summary>
        private static bool TryGetMeshTopology(Mesh mesh, int shaftSubmesh,
            int featherSubmesh, int expectedCount, out MeshTopology topology)
        {
            topology = null;
            if (mesh == null || !mesh.isReadable) return false;
            MeshTopologySet set;
            if (!MeshTopologies.TryGetValue(mesh, out set)) return false;
            return set.Plans.TryGetValue(new MeshPlanKey
            {
                ShaftSubmesh = shaftSubmesh,
                FeatherSubmesh = featherSubmesh,
                ExpectedCount = expectedCount
            }, out topology);
        }

        /// <summary>
        /// ConditionalWeakTable ties the cache entry to the Mesh object, so the entry goes away
        /// with the mesh and is not held alive by the cache.
        /// </summary>
        private static void StoreMeshTopology(Mesh mesh, MeshTopology topology)
        {
            MeshTopologySet set = MeshTopologies.GetValue(mesh, _ => new MeshTopologySet());
            set.Plans[new MeshPlanKey
            {
                ShaftSubmesh = topology.ShaftSubmesh,
                FeatherSubmesh = topology.FeatherSubmesh,
                ExpectedCount = topology.ExpectedCount
            }] = topology;
        }

        /// <summary>
        /// Records, for each triangle of the shaft submesh and optionally the feather submesh,
        /// which arrows own it as a bitmask. When feathers share the shaft submesh their bits are
        /// merged into the shaft owners and both sides point to the same arrays.
        /// </summary>
        private static MeshTopology CreateMeshTopology(Mesh mesh, int shaftSubmesh,
            int featherSubmesh, int expectedCount, List<int>[] shaftFaces,
            List<int>[] featherFaces)
        {
            int[] shaftTriangles = mesh.GetTriangles(shaftSubmesh);
            var topology = new MeshTopology
            {
                ShaftSubmesh = shaftSubmesh,
                FeatherSubmesh = featherSubmesh,
                ExpectedCount = expectedCount,
                ShaftTriangles = shaftTriangles,
                ShaftOwners = CreateFaceOwners(shaftTriangles.Length / 3, shaftFaces)
            };
            if (featherSubmesh >= 0)
            {
                if (featherSubmesh == shaftSubmesh)
                {
                    AddFaceOwners(topology.ShaftOwners, featherFaces);
                    topology.FeatherTriangles = shaftTriangles;
                    topology.FeatherOwners = topology.ShaftOwners;
                }
                else
                {
                    topology.FeatherTriangles = mesh.GetTriangles(featherSubmesh);
                    topology.FeatherOwners = CreateFaceOwners(
                        topology.FeatherTriangles.Length / 3, featherFaces);
                }
            }
            return topology;
        }

        /// <summary>
        /// Allocates one owner mask per triangle, all zero, so faces no arrow claims are never
        /// removed.
        /// </summary>
        private static int[] CreateFaceOwners(int faceCount, List<int>[] faces)
        {
            var owners = new int[faceCount];
            AddFaceOwners(owners, faces);
            return owners;
        }

        /// <summary>
        /// Sets bit 1 &lt;&lt; arrow on each listed face; e.g. a face listed for arrows 0 and 2
        /// ends with mask 0b101. The unsigned comparison drops negative and too-large face indices
        /// in one test.
        /// </summary>
        private static void AddFaceOwners(int[] owners, List<int>[] faces)
        {
            for (int arrow = 0; arrow < faces.Length; arrow++)
            {
                int bit = 1 << arrow;
                List<int> arrowFaces = faces[arrow];
                for (int j = 0; j < arrowFaces.Count; j++)
                {
                    if ((uint)arrowFaces[j] < (uint)owners.Length)
                        owners[arrowFaces[j]] |= bit;
                }
            }
        }

        /// <summary>
        /// Instantiate copies the shared mesh so triangle edits affect only this unit; the renderer
        /// is switched to the copy and the original is kept for OnDestroy.
        /// </summary>
        private static MeshPlan CreateMeshPlan(Renderer renderer, Mesh original,
            MeshTopology topology)
        {
            var runtime = UnityEngine.Object.Instantiate(original);
            runtime.name = original.name + "_ArcherVolleyInstance";
            SetRendererMesh(renderer, runtime);
            return new MeshPlan
            {
                Renderer = renderer,
                Filter = renderer is SkinnedMeshRenderer
                    ? null
                    : renderer.GetComponent<MeshFilter>(),
                Original = original,
                Runtime = runtime,
                ShaftSubmesh = topology.ShaftSubmesh,
                FeatherSubmesh = topology.FeatherSubmesh,
                Topology = topology
            };
        }

        /// <summary>
        /// Skinned renderers carry their mesh directly; other renderers read it from a MeshFilter
        /// on the same object, and a renderer with neither yields null.
        /// </summary>
        private static Mesh GetRendererMesh(Renderer renderer)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null) return skinned.sharedMesh;
            MeshFilter filter = renderer == null ? null : renderer.GetComponent<MeshFilter>();
            return filter == null ? null : filter.sharedMesh;
        }

        private static void SetRendererMesh(Renderer renderer, Mesh mesh)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                skinned.sharedMesh = mesh;
                return;
            }
            MeshFilter filter = renderer == null ? null : renderer.GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = mesh;
        }

        /// <summary>
        /// Checks the transform itself and every ancestor for the substring, ignoring case.
        /// </summary>
        private static bool HasParentName(Transform transform, string part)
        {
            while (transform != null)
            {
                if (transform.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                transform = transform.parent;
            }
            return false;
        }

        /// <summary>
        /// Groups the submesh's triangles into connected pieces with a union-find over face
        /// indices, joining any two faces that share a corner position; positions are compared
        /// after rounding, so split vertices at the same spot still join. Each piece gets its
        /// faces, its distinct points, their average as Center, and its vertical extent.
        /// </summary>
        private static List<MeshComponent> FindComponents(Mesh mesh, int submesh)
        {
            int[] triangles = mesh.GetTriangles(submesh);
            Vector3[] vertices = mesh.vertices;
            int faceCount = triangles.Length / 3;
            var parents = new int[faceCount];
            for (int i = 0; i < faceCount; i++) parents[i] = i;

            var faceByPosition = new Dictionary<PositionKey, int>();
            for (int face = 0; face < faceCount; face++)
            {
                for (int corner = 0; corner < 3; corner++)
                {
                    Vector3 position = vertices[triangles[face * 3 + corner]];
                    var key = new PositionKey(position);
                    int other;
                    // The first face seen at a position is stored; every later face touching that
                    // position is unioned with it, which links all faces around the point.
                    if (faceByPosition.TryGetValue(key, out other)) Union(parents, face, other);
                    else faceByPosition.Add(key, face);
                }
            }

            var byRoot = new Dictionary<int, MeshComponent>();
            var distinctPoints = new Dictionary<int, HashSet<PositionKey>>();
            for (int face = 0; face < faceCount; face++)
            {
                int root = Find(parents, face);
                MeshComponent component;
                if (!byRoot.TryGetValue(root, out component))
                {
                    component = new MeshComponent();
                    byRoot.Add(root, component);
                    distinctPoints.Add(root, new HashSet<PositionKey>());
                }
                component.Faces.Add(face);
                for (int corner = 0; corner < 3; corner++)
                {
                    Vector3 position = vertices[triangles[face * 3 + corner]];
                    var key = new PositionKey(position);
                    // Only a point's first appearance in its piece adds to Points and Center, so
                    // shared vertices do not pull the average toward themselves.
                    if (distinctPoints[root].Add(key))
                    {
                        component.Points.Add(position);
                        component.Center += position;
                    }
                    component.MinY = Mathf.Min(component.MinY, position.y);
                    component.MaxY = Mathf.Max(component.MaxY, position.y);
                }
            }
            // Mathf.Max guards the division for a piece with no points, leaving its Center at
            // zero.
            foreach (MeshComponent component in byRoot.Values)
                component.Center /= Mathf.Max(1, component.Points.Count);
            return byRoot.Values.ToList();
        }

        /// <summary>
        /// Estimates an arrow's axis by averaging points below and above the piece's mean height.
        /// Example: points at y 0, 0.1, 0.3 and 0.4 give a mean of 0.2, so Bottom averages the
        /// first two and Top the last two. If all points fall on one side, both ends collapse to
        /// the center.
        /// </summary>
        private static ArrowAxis BuildAxis(MeshComponent shaft)
        {
            float midpoint = shaft.Center.y;
            Vector3 lower = Vector3.zero;
            Vector3 upper = Vector3.zero;
            int lowerCount = 0;
            int upperCount = 0;
            foreach (Vector3 point in shaft.Points)
            {
                if (point.y <= midpoint)
                {
                    lower += point;
                    lowerCount++;
                }
                else
                {
                    upper += point;
                    upperCount++;
                }
            }
            if (lowerCount == 0 || upperCount == 0)
                return new ArrowAxis { Bottom = shaft.Center, Top = shaft.Center };
            return new ArrowAxis
            {
                Bottom = lower / lowerCount,
                Top = upper / upperCount
            };
        }

        /// <summary>
        /// Scores how close a feather piece lies to an axis: each point's squared distance to the
        /// nearest point on the axis segment, then the mean of the smallest third. Example: 10
        /// points give ceil(10 / 3) = 4 distances averaged. An empty piece scores float.MaxValue so
        /// it never wins over a real score.
        /// </summary>
        private static float MeanNearestThirdDistance(List<Vector3> points, ArrowAxis axis)
        {
            if (points == null || points.Count == 0) return float.MaxValue;
            Vector3 axisVector = axis.Top - axis.Bottom;
            float denominator = axisVector.sqrMagnitude;
            var distances = new List<float>(points.Count);
            foreach (Vector3 point in points)
            {
                // An axis shorter than 0.001 (squared length below 0.000001) is treated as the
                // single point Bottom, which avoids dividing by nearly zero.
                float t = denominator < 0.000001f ? 0f :
                    Mathf.Clamp01(Vector3.Dot(point - axis.Bottom, axisVector) / denominator);
                Vector3 nearest = axis.Bottom + axisVector * t;
                distances.Add((point - nearest).sqrMagnitude);
            }
            distances.Sort();
            int take = Mathf.Max(1, Mathf.CeilToInt(distances.Count / 3f));
            float total = 0f;
            for (int i = 0; i < take; i++) total += distances[i];
            return total / take;
        }

        /// <summary>
        /// Builds a bitmask with bit i set for each of the six slots the ledger marks removed, then
        /// rebuilds each plan's triangle lists without the faces those arrows own. Plans already
        /// showing that mask are skipped, and LastAppliedMask starting at -1 forces the first
        /// apply.
        /// </summary>
        private void ApplyRemainingArrows()
        {
            int removedMask = 0;
            for (int i = 0; i < QuiverCapacity; i++)
            {
                if (_ledger.IsArrowRemoved(i))
                    removedMask |= 1 << i;
            }

            foreach (MeshPlan plan in _meshPlans)
            {
                if (plan.Renderer == null || plan.Runtime == null || plan.Original == null)
                    continue;
                if (plan.LastAppliedMask == removedMask) continue;
                // Triangles are set without bounds recalculation and the bounds are recalculated
                // once after both submeshes are updated.
                plan.Runtime.SetTriangles(GetMaskTriangles(plan.Topology,
                    removedMask, false), plan.ShaftSubmesh, false);
                // When feathers share the shaft submesh, the shaft list already had feather faces
                // removed through the merged owners, so no second call is made.
                if (plan.FeatherSubmesh >= 0 &&
                    plan.FeatherSubmesh != plan.ShaftSubmesh)
                {
                    plan.Runtime.SetTriangles(GetMaskTriangles(
                        plan.Topology, removedMask, true), plan.FeatherSubmesh, false);
                }
                plan.LastAppliedMask = removedMask;
                plan.Runtime.RecalculateBounds();
            }

            // Snake prop index i follows ledger slot i; a prop is shown only if its slot is not
            // removed and it was enabled when cached.
            for (int index = 0; index < _snakeProps.Count; index++)
            {
                Renderer snake = _snakeProps[index];
                bool lifetimeVisible;
                if (snake != null && _snakePropEnabled.TryGetValue(snake, out lifetimeVisible))
                    snake.enabled = !_ledger.IsArrowRemoved(index) && lifetimeVisible;
            }

        }

        /// <summary>
        /// Returns the triangle list with every face owned by an arrow in the mask removed, built
        /// once per mask and then served from the 64-entry table. Example: mask 0b000011 drops
        /// every face owned by arrow 0 or 1. Mask 0 returns the stored triangle array itself.
        /// </summary>
        private static int[] GetMaskTriangles(MeshTopology topology, int mask, bool feather)
        {
            // A shared submesh has only one owner array, so feather requests are served from the
            // shaft side.
            if (feather && topology.FeatherSubmesh == topology.ShaftSubmesh)
                feather = false;
            var results = feather
                ? topology.FeatherResults
                : topology.ShaftResults;
            int[] cached = results[mask];
            if (cached != null) return cached;

            int[] triangles = feather ? topology.FeatherTriangles : topology.ShaftTriangles;
            int[] owners = feather ? topology.FeatherOwners : topology.ShaftOwners;
            if (mask == 0)
                cached = triangles;
            else
            {
                var retained = new List<int>(triangles.Length);
                int faceCount = triangles.Length / 3;
                for (int face = 0; face < faceCount; face++)
                {
                    if ((owners[face] & mask) != 0)
                        continue;
                    retained.Add(triangles[face * 3]);
                    retained.Add(triangles[face * 3 + 1]);
                    retained.Add(triangles[face * 3 + 2]);
                }
                cached = retained.ToArray();
            }
            results[mask] = cached;
            return cached;
        }

        /// <summary>
        /// Returns the ledger's start time of its oldest reservation; LateUpdate subtracts it from
        /// Time.time.
        /// </summary>
        private float GetOldestReservationStart()
        {
            return _ledger.OldestReservationStartedAt;
        }

        /// <summary>
        /// Replaces the unit's bows with a stock sword. It returns false, to be retried next frame,
        /// when the unit is dead or inactive, has no WeaponHandler, its AI entity is not set up
        /// yet, the donor blueprint or SetWeapon lookup is missing, or equipping fails.
        /// </summary>
        private bool TrySwitchToMelee()
        {
            if (_unit == null || !_unit || _unit.dead || !_unit.gameObject.activeInHierarchy)
                return false;
            WeaponHandler handler = _unit.WeaponHandler;
            if (handler == null) handler = _unit.GetComponentInChildren<WeaponHandler>(true);
            if (handler == null) return false;

            // Only non-ranged held objects are remembered for destruction here; bows are removed
            // by RemoveHeldBow below.
            GameObject oldRight = handler.rightWeapon == null || handler.rightWeapon is RangeWeapon
                ? null
                : handler.rightWeapon.gameObject;
            GameObject oldLeft = handler.leftWeapon == null || handler.leftWeapon is RangeWeapon
                ? null
                : handler.leftWeapon.gameObject;

            // Remove the held bows once, before the sword is equipped.
            if (!_bowReleasedForSwitch)
            {
                HoldingHandler reservedHolding = _unit.GetComponentInChildren<HoldingHandler>(true);
                RemoveHeldBow(handler.rightWeapon as RangeWeapon, reservedHolding);
                // A two-handed bow referenced by both hands is removed only once.
                if (handler.leftWeapon != handler.rightWeapon)
                    RemoveHeldBow(handler.leftWeapon as RangeWeapon, reservedHolding);
                _bowReleasedForSwitch = true;
            }

            // The AI entity field must be set before equipping, as the movement switch at the end
            // needs it.
            if (_unit.api == null || UnitApiEntityField == null ||
                UnitApiEntityField.GetValue(_unit.api) == null)
            {
                return false;
            }

            UnitBlueprint donor = GetSwordDonor();
            if (donor == null || donor.RightWeapon == null || donor.RightWeaponData == null ||
                BlueprintSetWeapon == null)
            {
                return false;
            }

            Weapon sword;
            try
            {
                // Equips the donor blueprint's right weapon into this unit's right hand for its
                // team; the empty list is passed as the last object list argument.
                sword = donor.SetWeapon(_unit, _unit.Team, donor.RightWeapon,
                    donor.RightWeaponData, HoldingHandler.HandType.Right,
                    Quaternion.identity, new List<GameObject>(), false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ArcherVolley could not equip the short sword: " + ex.Message);
                return false;
            }
            if (sword == null) return false;
            ApplyMeleeCooldown(sword);
            GameObject replacement = sword.gameObject;
            HoldingHandler holding = _unit.GetComponentInChildren<HoldingHandler>(true);

            // Any other non-ranged item still held is let go and destroyed, except the sword
            // itself if SetWeapon reused that object.
            if (oldRight != null && oldRight != replacement)
            {
                if (holding != null) holding.LetGoOfWeapon(oldRight);
                UnityEngine.Object.Destroy(oldRight);
            }
            if (oldLeft != null && oldLeft != oldRight && oldLeft != replacement)
            {
                if (holding != null) holding.LetGoOfWeapon(oldLeft);
                UnityEngine.Object.Destroy(oldLeft);
            }

            ReleaseSwordSupportHand(sword, holding);
            RefreshLowestAttackTime(_unit, handler);
            // The melee switch is applied only after the hands and attack time are settled, and
            // _bowReleasedForSwitch is cleared so a later switch removes bows again.
            ArcherRangePatch.SwitchToMelee(_unit);
            _bowReleasedForSwitch = false;
            return true;
        }

        /// <summary>
        /// Undoes a two-handed grip on the new sword: when the right hand holds the sword body and
        /// the left hand is Boosted without holding it, the left-hand joint attached to the sword's
        /// rigidbody is destroyed and its field cleared, then the left hand is set to no activity.
        /// </summary>
        private static void ReleaseSwordSupportHand(Weapon sword, HoldingHandler holding)
        {
            if (sword == null || holding == null) return;
            Holdable body = sword.GetComponent<Holdable>();
            if (body == null || holding.rightObject != body || holding.leftObject == body ||
                holding.leftHandActivity != HoldingHandler.HandActivity.Boosted)
            {
                return;
            }

            ConfigurableJoint leftJoint = HoldingLeftHandJointField == null ? null :
                HoldingLeftHandJointField.GetValue(holding) as ConfigurableJoint;
            if (leftJoint != null && body.rig != null &&
                leftJoint.connectedBody == body.rig)
            {
                HoldingLeftHandJointField.SetValue(holding, null);
                UnityEngine.Object.Destroy(leftJoint);
            }
            holding.leftHandActivity = HoldingHandler.HandActivity.None;
        }

        /// <summary>
        /// Removes a bow's death callbacks before releasing it, then deactivates it at once because
        /// Destroy only takes effect at the end of the frame.
        /// </summary>
        private static void RemoveHeldBow(RangeWeapon weapon, HoldingHandler holding)
        {
            if (weapon == null) return;
            DetachBowDeathCallbacks(weapon);
            GameObject gameObject = weapon.gameObject;
            if (holding != null) holding.LetGoOfWeapon(gameObject);
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Unregisters the ResetPos callback of every UnitBowAnimation that points at this bow from
        /// its HealthHandler's DieAction, so a destroyed bow is not touched when the unit dies.
        /// Does nothing if any reflection lookup failed or no owning unit is found.
        /// </summary>
        private static void DetachBowDeathCallbacks(RangeWeapon weapon)
        {
            if (weapon == null || BowAnimationWeaponField == null ||
                BowAnimationHealthHandlerField == null ||
                BowAnimationResetPosition == null ||
                HealthHandlerDieActionField == null ||
                HealthHandlerRemoveDieAction == null)
            {
                return;
            }

            Unit owner = weapon.connectedData == null ? null : weapon.connectedData.unit;
            if (owner == null) owner = weapon.GetComponentInParent<Unit>();
            if (owner == null) return;

            // Bow animations are collected from both the unit and the bow, and the set removes
            // duplicates found through both paths.
            var animations = new HashSet<UnitBowAnimation>(
                owner.GetComponentsInChildren<UnitBowAnimation>(true));
            animations.UnionWith(weapon.GetComponentsInChildren<UnitBowAnimation>(true));
            foreach (UnitBowAnimation animation in animations)
            {
                if (animation == null || BowAnimationWeaponField.GetValue(animation) != weapon)
                    continue;
                var health = BowAnimationHealthHandlerField.GetValue(animation) as HealthHandler;
                if (health == null) continue;
                var callback = Delegate.CreateDelegate(typeof(Action),
                    animation, BowAnimationResetPosition) as Action;
                if (callback == null) continue;
                Action registered = HealthHandlerDieActionField.GetValue(health) as Action;
                // Removes the callback repeatedly while the invocation list still contains
                // ResetPos for this animation, since it may have been registered more than once.
                while (registered != null && registered.GetInvocationList()
                    .Any(existing => existing.Method == BowAnimationResetPosition &&
                        existing.Target == animation))
                {
                    HealthHandlerRemoveDieAction.Invoke(health, new object[] { callback });
                    registered = HealthHandlerDieActionField.GetValue(health) as Action;
                }
            }
        }

        /// <summary>
        /// Refills and unhides the quivers of every component FindObjectsOfType returns (active
        /// objects only); inactive units were already reset by OnDisable. Units that were in melee
        /// or mid-switch get their bow back now when active and enabled, otherwise on OnEnable or
        /// the next LateUpdate.
        /// </summary>
        internal static void ResetBattleState()
        {
            var quivers = UnityEngine.Object.FindObjectsOfType<ArcherQuiver>();
            for (int i = 0; i < quivers.Length; i++)
            {
                ArcherQuiver quiver = quivers[i];
                if (quiver == null) continue;
                quiver._arrowsRemaining = RealShotCapacity;
                quiver._ledger.Reset();
                // Pending redraw and switch requests are dropped because the redraw is done
                // directly at the end of this loop.
                quiver._visualUpdatePending = false;
                quiver._meleeSwitchPending = false;
                if (quiver._isMelee || quiver._bowReleasedForSwitch)
                {
                    quiver._needsRangedRestore = true;
                    if (quiver.isActiveAndEnabled &&
                        quiver.TryRestorePooledArcher())
                        quiver._needsRangedRestore = false;
                }
                quiver._isMelee = false;
                quiver.ApplyRemainingArrows();
            }
        }

        /// <summary>
        /// Resets the supply while the unit is inactive so a reused unit starts with a full quiver;
        /// units never linked to a Unit are skipped.
        /// </summary>
        private void OnDisable()
        {
            if (_unit == null) return;
            // Remember any melee state so a pooled unit regains its bow when
            // it is activated again.
            _needsRangedRestore = _needsRangedRestore || _isMelee || _bowReleasedForSwitch;
            _isMelee = false;
            _meleeSwitchPending = false;
            _visualUpdatePending = false;
            _arrowsRemaining = RealShotCapacity;
            _ledger.Reset();
            ApplyRemainingArrows();
        }

        private void OnEnable()
        {
            if (_needsRangedRestore && TryRestorePooledArcher())
                _needsRangedRestore = false;
        }

        /// <summary>
        /// Returns a reset unit to ranged state. With no active bow in either hand, or one only in
        /// the left hand, it re-equips the blueprint's weapon; with a bow in the right hand it
        /// keeps that bow, drops whatever the left hand holds, and reapplies the ranged behavior.
        /// </summary>
        private bool TryRestorePooledArcher()
        {
            if (_unit == null || !_unit || !_unit.gameObject.activeInHierarchy ||
                _unit.api == null)
                return false;

            WeaponHandler handler = _unit.WeaponHandler;
            if (handler == null) handler = _unit.GetComponentInChildren<WeaponHandler>(true);
            if (handler == null) return false;

            // A bow counts only while its object is active, so a bow deactivated by RemoveHeldBow
            // but not yet destroyed is treated as absent.
            bool rightIsBow = handler.rightWeapon is RangeWeapon &&
                handler.rightWeapon.gameObject.activeInHierarchy;
            bool leftIsBow = handler.leftWeapon is RangeWeapon &&
                handler.leftWeapon.gameObject.activeInHierarchy;
            if (!rightIsBow && !leftIsBow)
            {
                if (!TrySwitchBackToBow()) return false;
                return true;
            }
            if (!rightIsBow)
                return TrySwitchBackToBow();

            GameObject bow = handler.rightWeapon.gameObject;
            GameObject staleOther = handler.leftWeapon == null
                ? null
                : handler.leftWeapon.gameObject;
            // Keep the bow in the right hand and remove any other held object.
            if (staleOther != null && staleOther != bow)
            {
                DetachBowDeathCallbacks(handler.leftWeapon as RangeWeapon);
                HoldingHandler staleHolding = _unit.GetComponentInChildren<HoldingHandler>(true);
                if (staleHolding != null) staleHolding.LetGoOfWeapon(staleOther);
                UnityEngine.Object.Destroy(staleOther);
            }

            RefreshLowestAttackTime(_unit, handler);
            ArcherRangePatch.RestoreRanged(_unit);
            _bowReleasedForSwitch = false;
            return true;
        }

        /// <summary>
        /// Re-equips the unit's own blueprint right weapon. Old items are let go of before
        /// SetWeapon and destroyed afterward, except an object SetWeapon returned again. Returns
        /// false when the unit is inactive, the blueprint or SetWeapon lookup is missing, no
        /// WeaponHandler exists, or equipping throws or returns null.
        /// </summary>
        private bool TrySwitchBackToBow()
        {
            if (_unit == null || !_unit.gameObject.activeInHierarchy) return false;
            UnitBlueprint blueprint = _unit == null ? null : _unit.unitBlueprint;
            if (blueprint == null || blueprint.RightWeapon == null ||
                blueprint.RightWeaponData == null || BlueprintSetWeapon == null)
                return false;

            WeaponHandler handler = _unit.WeaponHandler;
            if (handler == null) handler = _unit.GetComponentInChildren<WeaponHandler>(true);
            if (handler == null) return false;
            GameObject oldRight = handler.rightWeapon == null
                ? null
                : handler.rightWeapon.gameObject;
            GameObject oldLeft = handler.leftWeapon == null
                ? null
                : handler.leftWeapon.gameObject;
            HoldingHandler holding = _unit.GetComponentInChildren<HoldingHandler>(true);
            // Detach bow death callbacks from the outgoing weapons before
            // letting go of them.
            DetachBowDeathCallbacks(handler.rightWeapon as RangeWeapon);
            if (handler.leftWeapon != handler.rightWeapon)
                DetachBowDeathCallbacks(handler.leftWeapon as RangeWeapon);
            if (holding != null)
            {
                if (oldRight != null) holding.LetGoOfWeapon(oldRight);
                if (oldLeft != null && oldLeft != oldRight) holding.LetGoOfWeapon(oldLeft);
            }
            object restored;
            try
            {
                restored = _unit.unitBlueprint.SetWeapon(_unit, _unit.Team,
                    _unit.unitBlueprint.RightWeapon,
                    _unit.unitBlueprint.RightWeaponData,
                    HoldingHandler.HandType.Right,
                    Quaternion.identity,
                    new List<GameObject>(), false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ArcherVolley could not restore the stock bow: " + ex.Message);
                return false;
            }
            if (restored == null) return false;

            // SetWeapon's result is typed as object here; it is treated as a Component to find its
            // GameObject, and anything else leaves restoredObject null.
            GameObject restoredObject = restored as Component == null
                ? null
                : ((Component)restored).gameObject;
            if (oldRight != null && oldRight != restoredObject)
                UnityEngine.Object.Destroy(oldRight);
            if (oldLeft != null && oldLeft != oldRight && oldLeft != restoredObject)
                UnityEngine.Object.Destroy(oldLeft);
            RefreshLowestAttackTime(_unit, handler);
            ArcherRangePatch.RestoreRanged(_unit);
            _bowReleasedForSwitch = false;
            return true;
        }

        /// <summary>
        /// Multiplies internalCooldown on the sword and every Weapon below it, only the first time
        /// a given sword instance is seen, so retries or repeated calls do not stack the factor.
        /// </summary>
        private void ApplyMeleeCooldown(Weapon sword)
        {
            if (sword == null) return;
            if (_cooldownAdjustedSword != sword)
            {
                // Lengthen the cooldown once per newly equipped sword.
                Weapon[] components = sword.GetComponentsInChildren<Weapon>(true);
                for (int i = 0; i < components.Length; i++)
                {
                    if (components[i] != null)
                        components[i].internalCooldown *= MeleeCooldownMultiplier;
                }
                _cooldownAdjustedSword = sword;
            }
        }

        /// <summary>
        /// Sets the unit's lowest attack time to the smallest cooldown among its active held
        /// weapons. Example: an active sword at 2.0 and a right-hand bow already deactivated give
        /// 2.0.
        /// </summary>
        private static void RefreshLowestAttackTime(Unit unit, WeaponHandler handler)
        {
            if (unit == null || handler == null) return;
            float lowest = float.PositiveInfinity;
            IncludeLowestAttackTime(handler.rightWeapon, ref lowest);
            IncludeLowestAttackTime(handler.leftWeapon, ref lowest);
            // If no active weapon remains, keep the existing value instead of
            // leaving infinity on the unit.
            if (!float.IsInfinity(lowest))
                unit.lowestAttackTimeOfWeapons = lowest;
        }

        /// <summary>
        /// Inactive or missing weapons are ignored; a compound weapon uses the smallest cooldown in
        /// its weaponList, falling back to its own when every entry is null.
        /// </summary>
        private static void IncludeLowestAttackTime(Weapon weapon, ref float lowestAttackTime)
        {
            if (weapon == null || weapon.gameObject == null ||
                !weapon.gameObject.activeInHierarchy)
            {
                return;
            }

            float cooldown = weapon.internalCooldown;
            if (weapon.weaponList != null && weapon.weaponList.Length > 0)
            {
                float compoundLowest = float.PositiveInfinity;
                foreach (Weapon child in weapon.weaponList)
                {
                    if (child != null && child.internalCooldown < compoundLowest)
                        compoundLowest = child.internalCooldown;
                }
                if (!float.IsInfinity(compoundLowest)) cooldown = compoundLowest;
            }
            if (cooldown < lowestAttackTime) lowestAttackTime = cooldown;
        }

        /// <summary>
        /// Looks up the donor blueprint by a DatabaseID made from -1 and the sword entity id; any
        /// exception is logged and yields null, which makes TrySwitchToMelee retry later.
        /// </summary>
        private static UnitBlueprint GetSwordDonor()
        {
            try
            {
                DatabaseID id = new DatabaseID(-1, SwordDonorEntityId);
                return DM.ContentDatabase.Instance().GetUnitBlueprint(id);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ArcherVolley could not find the stock sword donor: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Switches the unit's AI to melee approach by removing the ranged-distance and flee
        /// modifiers and adding preferred distance on its entity. Entity types are found by name at
        /// run time and the EntityManager and Entity are read from the given object; failures are
        /// logged and leave the components as they were.
        /// </summary>
        internal static void SetMeleeMovement(UnitAPI api, object gameObjectEntity)
        {
            if (api == null || gameObjectEntity == null) return;
            try
            {
                Type entityType = FindLoadedType("Unity.Entities.Entity");
                Type managerType = FindLoadedType("Unity.Entities.EntityManager");
                if (entityType == null || managerType == null) return;
                object manager = ReadMember(gameObjectEntity, "EntityManager");
                object entity = ReadMember(gameObjectEntity, "Entity");
                if (manager == null || entity == null || !entityType.IsInstanceOfType(entity))
                    return;

                // Melee profile: no ranged spacing, no fleeing, keep preferred distance.
                SetComponent(manager, entity, entityType, managerType,
                    FindLoadedType("Landfall.TABS.AI.Components.Modifiers.KeepRangedDistance"), false);
                SetComponent(manager, entity, entityType, managerType,
                    FindLoadedType("Landfall.TABS.AI.Components.Modifiers.FleeDistance"), false);
                SetComponent(manager, entity, entityType, managerType,
                    FindLoadedType("Landfall.TABS.AI.Components.Modifiers.KeepPreferredDistance"), true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ArcherVolley could not update melee approach behavior: " + ex.Message);
            }
        }

        /// <summary>
        /// Reverses SetMeleeMovement: removes preferred distance and adds back flee and
        /// ranged-distance modifiers. Missing types or members make it return without change.
        /// </summary>
        internal static void SetRangedMovement(UnitAPI api, object gameObjectEntity)
        {
            if (api == null || gameObjectEntity == null) return;
            try
            {
                Type entityType = FindLoadedType("Unity.Entities.Entity");
                Type managerType = FindLoadedType("Unity.Entities.EntityManager");
                if (entityType == null || managerType == null) return;
                object manager = ReadMember(gameObjectEntity, "EntityManager");
                object entity = ReadMember(gameObjectEntity, "Entity");
                if (manager == null || entity == null || !entityType.IsInstanceOfType(entity))
                    return;

                // Ranged profile: no preferred distance, fleeing and ranged spacing.
                SetComponent(manager, entity, entityType, managerType,
                    FindLoadedType("Landfall.TABS.AI.Components.Modifiers.KeepPreferredDistance"), false);
                SetComponent(manager, entity, entityType, managerType,
                    FindLoadedType("Landfall.TABS.AI.Components.Modifiers.FleeDistance"), true);
                SetComponent(manager, entity, entityType, managerType,
                    FindLoadedType("Landfall.TABS.AI.Components.Modifiers.KeepRangedDistance"), true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("ArcherVolley could not restore ranged approach behavior: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes the component's presence match shouldExist using the generic HasComponent,
        /// RemoveComponent and AddComponentData overloads that take an Entity first. Calls that
        /// already match do nothing, so it is safe to repeat; an added component holds default
        /// field values from Activator.CreateInstance. A null component type or missing
        /// HasComponent leaves the entity untouched.
        /// </summary>
        private static void SetComponent(object manager, object entity, Type entityType,
            Type managerType, Type componentType, bool shouldExist)
        {
            if (componentType == null) return;
            MethodInfo has = managerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(method => method.Name == "HasComponent" &&
                    method.IsGenericMethodDefinition &&
                    method.GetParameters().Length == 1 &&
                    method.GetParameters()[0].ParameterType == entityType);
            MethodInfo remove = managerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(method => method.Name == "RemoveComponent" &&
                    method.IsGenericMethodDefinition &&
                    method.GetParameters().Length == 1 &&
                    method.GetParameters()[0].ParameterType == entityType);
            MethodInfo add = managerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(method => method.Name == "AddComponentData" &&
                    method.IsGenericMethodDefinition &&
                    method.GetParameters().Length == 2 &&
                    method.GetParameters()[0].ParameterType == entityType);
            if (has == null) return;

            bool exists = (bool)has.MakeGenericMethod(componentType).Invoke(manager, new object[] { entity });
            if (shouldExist && !exists && add != null)
            {
                add.MakeGenericMethod(componentType).Invoke(
                    manager, new object[] { entity, Activator.CreateInstance(componentType) });
            }
            else if (!shouldExist && exists && remove != null)
            {
                remove.MakeGenericMethod(componentType).Invoke(manager, new object[] { entity });
            }
        }

        /// <summary>
        /// Returns the first match across the loaded assemblies in load order, or null when no
        /// assembly defines the name.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Reads a property first and then a field of that name, public or not; returns null when
        /// neither exists.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (instance == null) return null;
            Type type = instance.GetType();
            PropertyInfo property = type.GetProperty(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null) return property.GetValue(instance, null);
            FieldInfo field = type.GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : field.GetValue(instance);
        }

        /// <summary>
        /// Logs only the first mesh problem per quiver component, so one bad mesh does not flood
        /// the log.
        /// </summary>
        private void WarnMeshOnce(string message)
        {
            if (_warnedMesh) return;
            _warnedMesh = true;
            Debug.LogWarning("ArcherVolley: " + message);
        }

        /// <summary>
        /// Puts the original shared mesh back only on renderers still showing this quiver's copy,
        /// then destroys the copies, which were created per unit and are not shared.
        /// </summary>
        private void OnDestroy()
        {
            foreach (MeshPlan plan in _meshPlans)
            {
                if (plan.Renderer != null && GetRendererMesh(plan.Renderer) == plan.Runtime)
                    SetRendererMesh(plan.Renderer, plan.Original);
                if (plan.Runtime != null) UnityEngine.Object.Destroy(plan.Runtime);
            }
            _meshPlans.Clear();
        }

        /// <summary>
        /// Reflection handles resolved once per type load; AccessTools yields null for members it
        /// cannot find, and the methods using them check for null before use.
        /// </summary>
        private static readonly FieldInfo HandlerUnitField = AccessTools.Field(typeof(WeaponHandler), "unit");
        private static readonly FieldInfo UnitApiEntityField = AccessTools.Field(typeof(UnitAPI), "m_goEntity");
        private static readonly FieldInfo UnitApiRaycastMaskField = AccessTools.Field(typeof(UnitAPI), "m_raycastMask");
        private static readonly FieldInfo UnitApiRangedFlagField = AccessTools.Field(typeof(UnitAPI), "m_isRangedUnit");
        private static readonly FieldInfo HoldingLeftHandJointField = AccessTools.Field(typeof(HoldingHandler), "leftHandJoint");
        private static readonly MethodInfo BlueprintSetWeapon = AccessTools.Method(typeof(UnitBlueprint), "SetWeapon");
        private static readonly FieldInfo BowAnimationWeaponField = AccessTools.Field(typeof(UnitBowAnimation), "bow");
        private static readonly FieldInfo BowAnimationHealthHandlerField = AccessTools.Field(typeof(UnitBowAnimation), "healthHandler");
        private static readonly MethodInfo BowAnimationResetPosition = AccessTools.Method(typeof(UnitBowAnimation), "ResetPos");
        private static readonly FieldInfo HealthHandlerDieActionField = AccessTools.Field(typeof(HealthHandler), "DieAction");
        private static readonly MethodInfo HealthHandlerRemoveDieAction = AccessTools.Method(typeof(HealthHandler), "RemoveDieAction", new[] { typeof(Action) });
        private static readonly ConditionalWeakTable<Mesh, MeshTopologySet> MeshTopologies =
            new ConditionalWeakTable<Mesh, MeshTopologySet>();

        /// <summary>
        /// Ticket for one reserved shot. Resolved turns true on commit or refund and makes any
        /// later commit or refund a no-op; Slot and StartedAt copy the ledger reservation.
        /// </summary>
        internal sealed class DrawReservation
        {
            internal ArcherQuiver Owner;
            internal RangeWeapon Weapon;
            internal int Slot;
            internal bool Resolved;
            internal float StartedAt;
            internal bool ManagedVolley;
            internal bool HandedOff;
            internal ArrowDrawLedger.Reservation LedgerReservation;
        }

        /// <summary>
        /// Returned by EnterDraw; disposing it restores the reservation that was current before.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private readonly DrawReservation _previous;
            internal Scope(DrawReservation previous) { _previous = previous; }
            public void Dispose() { _currentDraw = _previous; }
        }

        /// <summary>
        /// Per-renderer link between the original and runtime mesh, with the topology used to
        /// filter it and the last mask applied.
        /// </summary>
        private sealed class MeshPlan
        {
            internal Renderer Renderer;
            internal MeshFilter Filter;
            internal int LastAppliedMask = -1;
            internal Mesh Original;
            internal Mesh Runtime;
            internal int ShaftSubmesh;
            internal int FeatherSubmesh;
            internal MeshTopology Topology;
        }

        /// <summary>
        /// Identifies a cached topology inside one mesh's set; the same mesh can be analysed under
        /// different submesh choices or expected counts.
        /// </summary>
        private struct MeshPlanKey : IEquatable<MeshPlanKey>
        {
            internal int ShaftSubmesh;
            internal int FeatherSubmesh;
            internal int ExpectedCount;
            public bool Equals(MeshPlanKey other)
            {
                return ShaftSubmesh == other.ShaftSubmesh &&
                    FeatherSubmesh == other.FeatherSubmesh &&
                    ExpectedCount == other.ExpectedCount;
            }
            public override bool Equals(object obj)
            {
                return obj is MeshPlanKey && Equals((MeshPlanKey)obj);
            }
            public override int GetHashCode()
            {
                unchecked
                {
                    return ((ShaftSubmesh * 397) ^ FeatherSubmesh) * 397 ^
                        ExpectedCount;
                }
            }
        }

        private sealed class MeshTopologySet
        {
            internal readonly Dictionary<MeshPlanKey, MeshTopology> Plans =
                new Dictionary<MeshPlanKey, MeshTopology>();
        }

        /// <summary>
        /// Shared per mesh and key: triangle lists, per-face owner masks and the 64-entry tables of
        /// filtered lists for both submeshes, filled lazily by GetMaskTriangles.
        /// </summary>
        private sealed class MeshTopology
        {
            internal int ShaftSubmesh;
            internal int FeatherSubmesh;
            internal int ExpectedCount;
            internal int[] ShaftTriangles;
            internal int[] FeatherTriangles;
            internal int[] ShaftOwners;
            internal int[] FeatherOwners;
            internal readonly int[][] ShaftResults = new int[1 << QuiverCapacity][];
            internal readonly int[][] FeatherResults = new int[1 << QuiverCapacity][];
        }

        /// <summary>
        /// One connected piece of a submesh. MinY and MaxY start at the extreme floats so the first
        /// point sets both.
        /// </summary>
        private sealed class MeshComponent
        {
            internal Vector3 Center;
            internal readonly System.Collections.Generic.List<int> Faces = new System.Collections.Generic.List<int>();
            internal readonly System.Collections.Generic.List<Vector3> Points = new System.Collections.Generic.List<Vector3>();
            internal float MinY = float.MaxValue;
            internal float MaxY = float.MinValue;
        }

        private sealed class ArrowAxis
        {
            internal Vector3 Bottom;
            internal Vector3 Top;
        }

        /// <summary>
        /// Rounds each coordinate to a 0.0001 grid so nearly equal positions match. Example: x =
        /// 0.12344 and x = 0.12341 both become 1234.
        /// </summary>
        private struct PositionKey : IEquatable<PositionKey>
        {
            private readonly int _x;
            private readonly int _y;
            private readonly int _z;

            internal PositionKey(Vector3 value)
            {
                _x = Mathf.RoundToInt(value.x * 10000f);
                _y = Mathf.RoundToInt(value.y * 10000f);
                _z = Mathf.RoundToInt(value.z * 10000f);
            }

            public bool Equals(PositionKey other)
            {
                return _x == other._x && _y == other._y && _z == other._z;
            }

            public override bool Equals(object obj)
            {
                return obj is PositionKey && Equals((PositionKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = _x;
                    hash = (hash * 397) ^ _y;
                    return (hash * 397) ^ _z;
                }
            }
        }

        /// <summary>
        /// Finds the root of a face's set, then points every face on the walked path straight at
        /// the root so later lookups are short.
        /// </summary>
        private static int Find(int[] parents, int index)
        {
            int root = index;
            while (parents[root] != root) root = parents[root];
            while (parents[index] != index)
            {
                int next = parents[index];
                parents[index] = root;
                index = next;
            }
            return root;
        }

        /// <summary>
        /// Joins two sets by hanging the second root under the first; faces already in one set are
        /// left as they are.
        /// </summary>
        private static void Union(int[] parents, int first, int second)
        {
            int a = Find(parents, first);
            int b = Find(parents, second);
            if (a != b) parents[b] = a;
        }
    }
}
