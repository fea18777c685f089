/*
 * Deflects arrows and bolts off metal armor and knight shields. TryDeflect checks the projectile,
 * finds the struck unit or shield and asks the surface helpers for an armor point and normal. It
 * then moves the projectile just outside the surface with a slower sideways velocity. A
 * ContactState, held weakly per ProjectileHit, records the last deflection so that repeat contacts
 * are swallowed instead of deflecting again. ArmorArrowTumble spins the visible shaft for a moment
 * after each deflection, and ReleaseProjectile ends the spin and forgets the state. Install only
 * forwards to the melee gate.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    internal static class MetalArmorDeflection
    {
        /// <summary>
        /// These are the speed fractions kept after a deflection: CalculateDeflectionVelocity
        /// blends from the glancing value on a grazing hit to the direct value on a head-on hit.
        /// </summary>
        private const float DirectHitSpeedRetention = 0.32f;
        private const float GlancingHitSpeedRetention = 0.50f;
        /// <summary>
        /// SeparationDistance is how far off the surface the projectile is placed, and
        /// ExitContactTime is how many seconds repeat contacts are swallowed.
        /// ExitContactRadiusSquared is compared with squared distances, so it marks a 0.45-unit
        /// radius around the last impact.
        /// </summary>
        private const float SeparationDistance = 0.045f;
        private const float ExitContactTime = 0.045f;
        private const float ExitContactRadiusSquared = 0.2025f;
        /// <summary>
        /// Holds the memory of a projectile's most recent deflection; one instance is reused for
        /// every later deflection of the same projectile.
        /// </summary>
        private sealed class ContactState
        {
            internal Collider Collider;
            internal Unit Victim;
            internal int Frame;
            internal float IgnoreUntil;
            internal Vector3 ImpactPoint;
            internal ArmorArrowTumble Tumble;
        }
        /// <summary>
        /// ConditionalWeakTable does not keep the projectile alive, so an entry vanishes with its
        /// projectile even when ReleaseProjectile is never called.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileHit, ContactState> Deflected =
            new ConditionalWeakTable<ProjectileHit, ContactState>();
        /// <summary>
        /// This flag is static, so the armor-surface warning is written at most once per session.
        /// </summary>
        private static bool _loggedMeshError;
        private static readonly FieldInfo TrailLastPosition =
            AccessTools.Field(typeof(RaycastTrail), "lastPos");
        private static readonly FieldInfo TrailDelta =
            AccessTools.Field(typeof(RaycastTrail), "deltaPos");

        internal static void Install(Harmony harmony)
        {
            MetalArmorMelee.Install(harmony);
        }

        /// <summary>
        /// Returns true when the projectile was deflected or a repeat contact was swallowed, and
        /// false to leave the hit alone; when managed is false, a team check also applies.
        /// </summary>
        internal static bool TryDeflect(ProjectileHit __instance, RaycastHit sentHit, bool managed)
        {
            if (!ArcherConfig.MetalArmorDeflectionEnabled ||
                __instance == null || __instance.done ||
                !IsRegularProjectile(__instance.gameObject)) return false;

            Collider collider = sentHit.collider;
            ContactState exiting;
            // A second hit reported in the same frame as a deflection is swallowed outright,
            // before any surface test.
            if (Deflected.TryGetValue(__instance, out exiting) &&
                exiting.Frame == Time.frameCount) return true;

            Weapon shield;
            Unit shieldOwner;
            bool shieldContact = KnightShieldDeflectionCoverage.TryGetShield(collider,
                out shield, out shieldOwner);
            Unit victim = shieldContact
                ? shieldOwner
                : ArcherFriendlyFirePatch.ResolveUnit(collider);

            // Shortly after a deflection, hits on the same collider or victim
            // near the previous impact point are swallowed.
            Vector3 currentPoint = sentHit.point;
            // Example: a deflection at time 10.000 sets IgnoreUntil to 10.045. A hit at 10.020 on
            // the same collider 0.3 units away (0.09 squared, under 0.2025) is swallowed, while
            // one 0.5 units away (0.25) is tested as a new hit.
            if (exiting != null && Time.time < exiting.IgnoreUntil &&
                (exiting.Collider == collider ||
                 (victim != null && victim == exiting.Victim)))
            {
                Vector3 offsetFromImpact = currentPoint - exiting.ImpactPoint;
                if (offsetFromImpact.sqrMagnitude <= ExitContactRadiusSquared) return true;
            }

            // Prefer a directly attached MoveTransform; Rigidbody is a fallback.
            MoveTransform move = __instance.GetComponent<MoveTransform>();
            if (move == null) move = __instance.GetComponentInChildren<MoveTransform>(true);
            Rigidbody rigidbody = __instance.GetComponent<Rigidbody>();
            Vector3 velocity = move != null ? move.velocity :
                (rigidbody == null ? Vector3.zero : rigidbody.velocity);
            // A squared speed under 1e-3, about 0.03 units per second, counts as stopped and is
            // left to the normal hit.
            if (velocity.sqrMagnitude < 1e-3f) return false;

            // For an unmanaged projectile, a hit on a unit deflects only if
            // EnemyForUnmanagedProjectile allows it, and a hit with no resolved unit deflects only
            // if it struck a knight shield.
            if (!managed &&
                (victim != null
                    ? !EnemyForUnmanagedProjectile(__instance, victim)
                    : !shieldContact))
                return false;

            if (move == null)
            {
                // Without a MoveTransform, changing the velocity needs a non-kinematic Rigidbody;
                // a kinematic one is left to the normal hit.
                if (rigidbody == null || rigidbody.isKinematic) return false;
            }

            Vector3 armorPoint, normal;
            try
            {
                if (!(shieldContact
                        ? KnightShieldDeflectionCoverage.TryHit(shield, currentPoint, velocity,
                            out armorPoint, out normal)
                        : MetalArmorSurface.TryArrowHit(victim, collider, currentPoint, velocity,
                            sentHit.normal, out armorPoint, out normal))) return false;
            }
            catch (System.Exception e)
            {
                // A failure to read the surface counts as no armor, so the normal hit proceeds.
                if (!_loggedMeshError)
                    Debug.LogWarning("Formation Mod could not read an armor surface: " + e.Message);
                _loggedMeshError = true;
                return false;
            }

            // The side axis is Cross(up, normal), oriented away from the
            // hit-collider centre; on the centreline the projectile's instance
            // id breaks the tie.
            Vector3 side = Vector3.Cross(Vector3.up, normal);
            // Cross(up, normal) is near zero when the normal points straight up or down, so
            // forward is used as the second reference.
            if (side.sqrMagnitude < 1e-3f)
                side = Vector3.Cross(Vector3.forward, normal);
            float sideOffset = Vector3.Dot(armorPoint - collider.bounds.center, side);
            // Example: if the armor point lies 0.2 units on the negative side of the collider
            // centre, the dot is -0.2 and the axis flips. Within 0.005 of the centre, an even
            // instance id flips it, so the choice stays fixed for each projectile.
            if (sideOffset < -0.005f ||
                (Mathf.Abs(sideOffset) <= 0.005f &&
                 (__instance.GetInstanceID() & 1) == 0)) side = -side;

            Vector3 deflected = CalculateDeflectionVelocity(velocity, normal, side);
            // This runs after the velocity is chosen because it may push the position further out
            // along the reported hit normal and also bend the new velocity away from that surface.
            ClearCollisionSurface(ref deflected, armorPoint, normal,
                sentHit.point, sentHit.normal, out Vector3 separated);

            Transform movingTransform = move != null ? move.transform : rigidbody.transform;
            // On the Rigidbody path, both the transform and the body position are set so the next
            // physics step starts from the separated point.
            movingTransform.position = separated;
            if (move != null) move.velocity = deflected;
            else
            {
                rigidbody.velocity = deflected;
                rigidbody.position = separated;
            }
            RaycastTrail trail = __instance.GetComponent<RaycastTrail>();
            if (trail == null) trail = movingTransform.GetComponentInChildren<RaycastTrail>();
            if (trail != null)
            {
                // The trail's private last position and delta are re-seeded at the moved position
                // so its next step starts there; either field is skipped if it could not be
                // resolved.
                if (TrailLastPosition != null)
                    TrailLastPosition.SetValue(trail, trail.transform.position);
                if (TrailDelta != null)
                    TrailDelta.SetValue(trail, Vector3.zero);
            }

            ElfProjectileGuidancePatch.DisablePostfix(__instance);

            // Existing state is updated in place, and a new entry is added only on the first
            // deflection, because ConditionalWeakTable.Add throws on a duplicate key.
            ContactState state = exiting;
            if (state == null)
            {
                state = new ContactState();
                Deflected.Add(__instance, state);
            }
            state.Collider = collider;
            state.Victim = victim;
            state.Frame = Time.frameCount;
            state.IgnoreUntil = Time.time + ExitContactTime;
            // The raw reported hit point is stored rather than the armor point, since later hit
            // points are measured against it.
            state.ImpactPoint = currentPoint;
            // Only projectiles with a child named Mid tumble. The tumble component is found or
            // added once and then reused from the state, and its axis is perpendicular to the old
            // and new velocities.
            Transform shaft = __instance.transform.Find("Mid");
            if (shaft != null)
            {
                if (state.Tumble == null)
                {
                    state.Tumble = __instance.GetComponent<ArmorArrowTumble>();
                    if (state.Tumble == null)
                        state.Tumble = __instance.gameObject.AddComponent<ArmorArrowTumble>();
                }
                state.Tumble.Begin(__instance, shaft, Vector3.Cross(velocity, deflected));
            }
            return true;
        }

        internal static void ClearCollisionSurface(ref Vector3 velocity, Vector3 armorPoint, Vector3 armorNormal,
            Vector3 collisionPoint, Vector3 collisionNormal, out Vector3 position)
        {
            // Places the projectile SeparationDistance out along the armor normal. If the
            // collision normal is usable, the position is pushed until it is also that far in
            // front of the collision plane; for example, a separation of 0.01 adds 0.035 along
            // that normal.
            position = armorPoint + armorNormal * SeparationDistance;
            if (collisionNormal.sqrMagnitude < 0.5f) return;
            collisionNormal.Normalize();
            float separation = Vector3.Dot(position - collisionPoint, collisionNormal);
            if (separation < SeparationDistance)
                position += collisionNormal * (SeparationDistance - separation);
            float speed = velocity.magnitude;
            // The velocity is adjusted only when the speed is non-zero and the two normals roughly
            // agree, with a dot of at least 0.05.
            if (speed < 1e-3f ||
                Vector3.Dot(armorNormal, collisionNormal) < 0.05f) return;
            // Makes sure the velocity leaves the collision surface. With speed 5 and no outward
            // component, inward is 0.9, which is added along the normal before the result is
            // scaled back to speed 5.
            float inward = speed * 0.18f - Vector3.Dot(velocity, collisionNormal);
            if (inward > 0f) velocity = (velocity + collisionNormal * inward).normalized * speed;
        }

        internal static Vector3 CalculateDeflectionVelocity(Vector3 velocity, Vector3 armorNormal, Vector3 side)
        {
            // Builds the outgoing direction from the incoming direction's part along the surface
            // plus a small push out along the normal, rather than by mirroring the velocity.
            float speed = velocity.magnitude;
            if (speed < 1e-3f) return Vector3.zero;
            Vector3 incoming = velocity / speed;
            // directness is 0 for a grazing hit and 1 for a head-on hit.
            float directness = Mathf.Clamp01(-Vector3.Dot(incoming, armorNormal));
            Vector3 tangent = Vector3.ProjectOnPlane(incoming, armorNormal);
            // A head-on hit has no tangent, so the caller's side axis is used instead.
            Vector3 sideAxis = tangent.sqrMagnitude > 1e-4f ? tangent.normalized : side.normalized;
            // Above 0.8 directness, the direction is blended toward the side axis, turned into the
            // tangent's half-space, and reaches it fully at 1.
            if (directness > 0.8f)
            {
                Vector3 alignedSide = side.normalized;
                if (Vector3.Dot(sideAxis, alignedSide) < 0f) alignedSide = -alignedSide;
                sideAxis = Vector3.Lerp(sideAxis, alignedSide,
                    Mathf.InverseLerp(0.8f, 1f, directness)).normalized;
            }
            // Example: a head-on hit at speed 10 gives directness 1, direction normalize(side +
            // 0.26 normal) and retention 0.32, so the new speed is 3.2. A grazing hit keeps its
            // tangent with a bias of 0.11 and half its speed.
            float outwardBias = Mathf.Lerp(0.11f, 0.26f, directness);
            Vector3 reflected = (sideAxis + armorNormal * outwardBias).normalized;
            float retention = Mathf.Lerp(GlancingHitSpeedRetention,
                DirectHitSpeedRetention, directness);
            return reflected * (speed * retention);
        }

        private static bool EnemyForUnmanagedProjectile(ProjectileHit projectile, Unit victim)
        {
            if (victim == null) return false;

            // A projectile without a TeamHolder counts as hostile, and one never deflects off the
            // unit that spawned it. Otherwise it deflects off enemies, or off teammates when it
            // can hit them.
            TeamHolder holder = projectile.GetComponentInParent<TeamHolder>() ??
                projectile.GetComponentInChildren<TeamHolder>();
            if (holder == null) return true;
            if (holder.spawner != null && holder.spawner.GetComponentInParent<Unit>() == victim)
                return false;
            return holder.team != victim.Team ||
                projectile.alwaysHitTeamMates || !projectile.ignoreTeamMates;
        }

        private static bool IsRegularProjectile(GameObject obj)
        {
            // Projectiles are sorted by case-insensitive name: names containing arrow, p_bow,
            // crossbow or bolt qualify unless they also contain harpoon, bomb, explos or firework.
            string name = obj == null ? "" : obj.name;
            bool projectile = name.IndexOf("arrow", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("p_bow", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("crossbow", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("bolt", System.StringComparison.OrdinalIgnoreCase) >= 0;
            return projectile &&
                   name.IndexOf("harpoon", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                   name.IndexOf("bomb", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                   name.IndexOf("explos", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                   name.IndexOf("firework", System.StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Stops any running tumble, which restores the shaft, and drops the projectile's state so
        /// a later hit starts fresh.
        /// </summary>
        internal static void ReleaseProjectile(ProjectileHit projectile)
        {
            ContactState state;
            if (projectile == null || !Deflected.TryGetValue(projectile, out state)) return;
            if (state.Tumble != null) state.Tumble.End();
            Deflected.Remove(projectile);
        }
    }

    /// <summary>
    /// Spins the projectile's visible shaft one full turn over 0.2 seconds while easing it back to
    /// its resting local rotation.
    /// </summary>
    internal sealed class ArmorArrowTumble : MonoBehaviour
    {
        private const float Duration = 0.20f;
        private ProjectileHit _projectile;
        private Transform _shaft;
        private Quaternion _standingRotation;
        private Quaternion _startRotation;
        private Vector3 _axis;
        private float _elapsed;

        internal void Begin(ProjectileHit projectile, Transform shaft, Vector3 axis)
        {
            // The world rotation is read before End, because End snaps the shaft back to its
            // stored local rotation. Reading localRotation after End therefore gives the resting
            // rotation, not a mid-spin one.
            Quaternion startWorldRotation = shaft.rotation;
            End();
            _projectile = projectile;
            _shaft = shaft;
            _standingRotation = shaft.localRotation;
            _startRotation = startWorldRotation;
            // A zero axis, which occurs when the old and new velocities are parallel, falls back
            // to the shaft's right axis.
            _axis = axis.sqrMagnitude > 1e-3f ? axis.normalized : shaft.right;
            _elapsed = 0f;
            enabled = true;
        }

        private void LateUpdate()
        {
            // The tumble ends early once the projectile is done or the shaft or its parent is
            // gone.
            if (_projectile == null || _projectile.done || _shaft == null ||
                _shaft.parent == null)
            {
                End();
                return;
            }
            _elapsed += Time.deltaTime;
            if (_elapsed >= Duration) { End(); return; }
            float time = _elapsed / Duration;
            // The turn eases out: at halfway, 1 - 0.5^1.5 is about 0.65, giving about 233 degrees,
            // and it reaches 360 at the end. The parent's current rotation keeps the target
            // following the moving projectile.
            float roughlyOneTurn = 360f * (1f - Mathf.Pow(1f - time, 1.5f));
            Quaternion standingLinearDestination = _shaft.parent.rotation * _standingRotation;
            _shaft.rotation = Quaternion.AngleAxis(roughlyOneTurn, _axis) *
                Quaternion.Slerp(_startRotation, standingLinearDestination, Mathf.SmoothStep(0f, 1f, time));
        }

        internal void End()
        {
            if (_shaft != null) _shaft.localRotation = _standingRotation;
            _shaft = null;
            _projectile = null;
            enabled = false;
        }

        /// <summary>
        /// Disabling the component also restores the shaft.
        /// </summary>
        private void OnDisable() { End(); }
    }
}
