/*
 * Decides, per projectile, whether an archer's arrow may damage what it strikes. TagProjectile
 * stores the shooter's instance id, team and launch point in a weak table keyed by each
 * ProjectileHit under the projectile. HitPrefix looks that record up when a hit arrives and
 * resolves the struck unit and team. It then cancels the hit for a same-team non-shooter within 5
 * units of the launch point, lets metal-armour deflection cancel it, or briefly sets the
 * component's team-mate flags so that a farther ally can be hit. HitFinalizer restores those flags
 * and reports the outcome; ArcherFriendlyFireRules holds the decisions as plain-number functions,
 * and ArcherIdentity recognises archer units by blueprint id and bow name.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    internal static class ArcherFriendlyFirePatch
    {
        /// <summary>
        /// Weak keys let an entry disappear once its ProjectileHit is collected, so untagged or
        /// destroyed arrows need no extra cleanup. ConditionalWeakTable.Add throws on a duplicate
        /// key, which is why TagProjectile removes the old entry before adding.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileHit, ArcherArrowOwner> Owners =
            new ConditionalWeakTable<ProjectileHit, ArcherArrowOwner>();
        /// <summary>
        /// AccessTools.Field returns null when the private field is absent, and ResolveUnit checks
        /// for that before reading either field.
        /// </summary>
        private static readonly FieldInfo HealthUnitField = AccessTools.Field(typeof(HealthHandler), "unit");
        private static readonly FieldInfo HealthDataField = AccessTools.Field(typeof(HealthHandler), "data");

        /// <summary>
        /// Tags every ProjectileHit under the projectile, inactive children included. Any earlier
        /// tag is dropped first, so a retagged object either gets the new owner or, for a non-bow
        /// shot or a null shooter, ends up untracked.
        /// </summary>
        internal static void TagProjectile(GameObject projectile, Unit shooter, bool isArcherBowShot, Vector3 launchOrigin)
        {
            if (projectile == null) return;

            ProjectileHit[] hits = projectile.GetComponentsInChildren<ProjectileHit>(true);
            for (int i = 0; i < hits.Length; i++)
            {
                ProjectileHit hit = hits[i];
                if (hit == null) continue;
                Forget(hit);
                // The third argument is always true here, so tracking depends only on the bow-shot
                // flag and a non-null shooter; this check is what keeps the shooter dereferences
                // below from seeing null.
                if (!ArcherFriendlyFireRules.ShouldTrackProjectile(isArcherBowShot, shooter != null, true)) continue;
                // HasTeam is set only for Red or Blue. HasLaunchOrigin is false if any coordinate
                // is NaN or infinite, and that later turns off both near-ally suppression and
                // far-ally permission for this arrow.
                Owners.Add(hit, new ArcherArrowOwner
                {
                    ShooterInstanceId = shooter.GetInstanceID(),
                    Team = shooter.Team,
                    HasTeam = IsCombatTeam(shooter.Team),
                    LaunchOrigin = launchOrigin,
                    HasLaunchOrigin = IsFinite(launchOrigin.x) && IsFinite(launchOrigin.y) && IsFinite(launchOrigin.z)
                });
            }
        }

        /// <summary>
        /// Uses the same search as TagProjectile, inactive children included, so every component
        /// that could have been tagged is untagged.
        /// </summary>
        internal static void ForgetProjectile(GameObject projectile)
        {
            if (projectile == null) return;
            ProjectileHit[] hits = projectile.GetComponentsInChildren<ProjectileHit>(true);
            for (int i = 0; i < hits.Length; i++) Forget(hits[i]);
        }

        internal static void Forget(ProjectileHit hit)
        {
            if (hit != null) Owners.Remove(hit);
        }

        internal static void ClearProjectile(ProjectileHit hit)
        {
            Forget(hit);
        }

        /// <summary>
        /// Returning false skips the game's own hit handling. Untracked projectiles only go through
        /// armour deflection, with false as its last argument. Tracked ones are checked in a fixed
        /// order: near-ally suppression, then deflection with true, then far-ally permission.
        /// __state is cleared first so the finalizer never reads flags left over from an earlier
        /// call.
        /// </summary>
        internal static bool HitPrefix(ProjectileHit __instance, RaycastHit sentHit, ref NativeHitFlagRestore __state)
        {
            __state = default;
            if (__instance == null) return true;

            ArcherArrowOwner owner;
            if (!Owners.TryGetValue(__instance, out owner) || owner == null)
                return !MetalArmorDeflection.TryDeflect(__instance, sentHit, false);

            Unit hitUnit;
            Team hitTeam;
            bool hasHitTeam = TryGetHitUnit(sentHit, out hitUnit, out hitTeam);
            // The instance-id match keeps the shooter out of ally protection, so a hit on the
            // shooter itself is neither cancelled nor force-permitted by these rules.
            bool isShooter = hitUnit != null && hitUnit.GetInstanceID() == owner.ShooterInstanceId;

            Vector3 impact = sentHit.point;
            // Example: launch at (0,0,0) and an ally hit at (3,0,4) gives a squared distance of
            // 25, equal to 5 squared, so the hit is cancelled.
            if (ArcherFriendlyFireRules.ShouldSuppressHit(true, owner.HasTeam, (int)owner.Team,
                hasHitTeam, (int)hitTeam, isShooter, owner.HasLaunchOrigin,
                owner.LaunchOrigin.x, owner.LaunchOrigin.y, owner.LaunchOrigin.z,
                impact.x, impact.y, impact.z, 5f))
            {
                // Makes the finalizer pass false as the "applied" argument to HitResolved.
                __state.Suppressed = true;
                return false;
            }

            if (MetalArmorDeflection.TryDeflect(__instance, sentHit, true))
            {
                __state.Suppressed = true;
                return false;
            }

            // Example: the same launch point with an ally hit at (6,0,0) gives 36, which is more
            // than 25, so the game is told to hit team-mates for this one call.
            if (ArcherFriendlyFireRules.ShouldTemporarilyPermitFarFriendlyHit(true, owner.HasTeam, (int)owner.Team,
                hasHitTeam, (int)hitTeam, isShooter, owner.HasLaunchOrigin,
                owner.LaunchOrigin.x, owner.LaunchOrigin.y, owner.LaunchOrigin.z,
                impact.x, impact.y, impact.z, 5f))
            {
                // The original flag values are saved before they are overwritten; Harmony runs
                // finalizers whether or not the patched method throws, so they are put back on
                // both paths.
                __state.Restore = true;
                __state.IgnoreTeamMates = __instance.ignoreTeamMates;
                __state.AlwaysHitTeamMates = __instance.alwaysHitTeamMates;
                __instance.ignoreTeamMates = false;
                __instance.alwaysHitTeamMates = true;
            }
            return true;
        }

        /// <summary>
        /// Returns the exception it receives, so an exception from hit handling still propagates
        /// after the flags are restored and the outcome is reported. HitResolved gets true as its
        /// second argument unless the prefix cancelled the hit, and true as its third only when
        /// nothing was thrown.
        /// </summary>
        internal static Exception HitFinalizer(ProjectileHit __instance, NativeHitFlagRestore __state, Exception __exception)
        {
            if (__state.Restore && __instance != null)
            {
                __instance.ignoreTeamMates = __state.IgnoreTeamMates;
                __instance.alwaysHitTeamMates = __state.AlwaysHitTeamMates;
            }
            ElfProjectileGuidancePatch.HitResolved(__instance, !__state.Suppressed, __exception == null);
            return __exception;
        }

        /// <summary>
        /// Looks for the struck unit on the rigidbody, then the collider, then the transform, then,
        /// when metal-armour deflection is on, a shield that owns the collider. Without a unit, it
        /// falls back to a TeamHolder on an object that also has health or data, preferring the
        /// team of the holder's spawner unit. Returns true only for a Red or Blue team; the Red
        /// default means nothing when false is returned.
        /// </summary>
        private static bool TryGetHitUnit(RaycastHit hit, out Unit unit, out Team team)
        {
            unit = null;
            team = Team.Red;
            Collider collider = hit.collider;
            Rigidbody body = hit.rigidbody;
            unit = ResolveUnit(body);
            if (unit == null) unit = ResolveUnit(collider);
            if (unit == null && hit.transform != null) unit = ResolveUnit(hit.transform);
            if (unit == null && ArcherConfig.MetalArmorDeflectionEnabled)
            {
                Weapon shieldWeapon;
                KnightShieldDeflectionCoverage.TryGetShield(collider, out shieldWeapon, out unit);
            }
            if (unit != null)
            {
                team = unit.Team;
                return IsCombatTeam(team);
            }

            HealthHandler health = GetComponentInParents<HealthHandler>(body) ??
                                   GetComponentInParents<HealthHandler>(collider);
            DataHandler data = GetComponentInParents<DataHandler>(body) ??
                               GetComponentInParents<DataHandler>(collider);
            TeamHolder holder = GetComponentInParents<TeamHolder>(body) ??
                                GetComponentInParents<TeamHolder>(collider);
            // Requires a team holder plus health or data, so objects that only carry a team are
            // not treated as targets.
            if (holder == null || (health == null && data == null)) return false;

            // A spawned object counts as its spawner unit, so it is matched as the shooter when
            // that unit fired the arrow.
            Unit spawnerUnit = holder.spawner != null
                ? holder.spawner.GetComponent<Unit>() ?? holder.spawner.GetComponentInParent<Unit>()
                : null;
            if (spawnerUnit != null)
            {
                unit = spawnerUnit;
                team = spawnerUnit.Team;
                return IsCombatTeam(team);
            }

            team = holder.team;
            return IsCombatTeam(team);
        }

        /// <summary>
        /// Walks up from the component: a Unit in a parent wins, then the HealthHandler's private
        /// unit field, then the unit on its private data field, then a parent DataHandler's unit.
        /// Reflection failures are caught and fall through to the next source.
        /// </summary>
        internal static Unit ResolveUnit(Component component)
        {
            if (component == null) return null;
            Unit unit = component.GetComponentInParent<Unit>();
            if (unit != null) return unit;

            HealthHandler health = component.GetComponentInParent<HealthHandler>();
            if (health != null)
            {
                if (HealthUnitField != null)
                {
                    try { unit = HealthUnitField.GetValue(health) as Unit; }
                    catch { unit = null; }
                }
                if (unit != null) return unit;

                if (HealthDataField != null)
                {
                    try
                    {
                        DataHandler data = HealthDataField.GetValue(health) as DataHandler;
                        if (data != null && data.unit != null) return data.unit;
                    }
                    catch { }
                }
            }

            DataHandler componentData = component.GetComponentInParent<DataHandler>();
            return componentData == null ? null : componentData.unit;
        }

        private static T GetComponentInParents<T>(Component component) where T : Component
        {
            return component == null ? null : component.GetComponentInParent<T>();
        }

        /// <summary>
        /// Any Team value other than Red or Blue leaves the team unknown, which turns off both ally
        /// protection and ally permission.
        /// </summary>
        private static bool IsCombatTeam(Team team)
        {
            return team == Team.Red || team == Team.Blue;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Works only on booleans, ints and floats, with no game objects involved.
    /// </summary>
    internal static class ArcherFriendlyFireRules
    {
        internal static bool ShouldTrackProjectile(bool isArcher, bool hasShooter, bool hasImpactHandler)
        {
            return isArcher && hasShooter && hasImpactHandler;
        }

        /// <summary>
        /// An ally is protected only when both teams are known and equal and the target is not the
        /// shooter.
        /// </summary>
        internal static bool IsProtectedAlly(bool trackedArcherShot, bool shooterTeamKnown, int shooterTeam,
            bool targetTeamKnown, int targetTeam, bool targetIsShooter)
        {
            return trackedArcherShot && shooterTeamKnown && targetTeamKnown &&
                   shooterTeam == targetTeam && !targetIsShooter;
        }

        /// <summary>
        /// Compares squared lengths, so no square root is needed, and a distance exactly equal to
        /// the bound counts as inside. A missing origin, a negative distance or any non-finite
        /// input returns false.
        /// </summary>
        internal static bool IsWithinLaunchRadius(bool hasLaunchOrigin,
            float originX, float originY, float originZ,
            float impactX, float impactY, float impactZ,
            float maximumDistance)
        {
            if (!hasLaunchOrigin || maximumDistance < 0f ||
                !IsFinite(originX) || !IsFinite(originY) || !IsFinite(originZ) ||
                !IsFinite(impactX) || !IsFinite(impactY) || !IsFinite(impactZ) ||
                !IsFinite(maximumDistance))
            {
                return false;
            }

            float dx = impactX - originX;
            float dy = impactY - originY;
            float dz = impactZ - originZ;
            float maximumSquared = maximumDistance * maximumDistance;
            return dx * dx + dy * dy + dz * dz <= maximumSquared;
        }

        internal static bool ShouldSuppressHit(bool trackedArcherShot, bool shooterTeamKnown, int shooterTeam,
            bool targetTeamKnown, int targetTeam, bool targetIsShooter,
            bool hasLaunchOrigin,
            float originX, float originY, float originZ,
            float impactX, float impactY, float impactZ,
            float protectedDistance)
        {
            return IsProtectedAlly(trackedArcherShot, shooterTeamKnown, shooterTeam,
                                   targetTeamKnown, targetTeam, targetIsShooter) &&
                   IsWithinLaunchRadius(hasLaunchOrigin, originX, originY, originZ,
                                       impactX, impactY, impactZ, protectedDistance);
        }

        /// <summary>
        /// The counterpart of ShouldSuppressHit for allies outside the radius. IsWithinLaunchRadius
        /// also returns false on bad input, so the explicit finite and non-negative checks make
        /// sure invalid data produces neither suppression nor permission.
        /// </summary>
        internal static bool ShouldTemporarilyPermitFarFriendlyHit(bool trackedArcherShot, bool shooterTeamKnown,
            int shooterTeam, bool targetTeamKnown, int targetTeam, bool targetIsShooter,
            bool hasLaunchOrigin,
            float originX, float originY, float originZ,
            float impactX, float impactY, float impactZ,
            float protectedDistance)
        {
            return IsProtectedAlly(trackedArcherShot, shooterTeamKnown, shooterTeam,
                                   targetTeamKnown, targetTeam, targetIsShooter) &&
                   hasLaunchOrigin &&
                   !IsWithinLaunchRadius(true, originX, originY, originZ,
                                        impactX, impactY, impactZ, protectedDistance) &&
                   IsFinite(originX) && IsFinite(originY) && IsFinite(originZ) &&
                   IsFinite(impactX) && IsFinite(impactY) && IsFinite(impactZ) &&
                   IsFinite(protectedDistance) && protectedDistance >= 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Basic and firework archers are matched by exact built-in blueprint id, with mod and custom
    /// units excluded; volley archers can also be matched by an active bow-named or artemis-named
    /// ranged weapon in either hand.
    /// </summary>
    internal static class ArcherIdentity
    {
        private static readonly DatabaseID BasicArcherGuid = new DatabaseID(-1, 1456402892);
        private static readonly DatabaseID FireworkArcherGuid = new DatabaseID(-1, 1428441229);
        private static readonly FieldInfo HandlerUnitField = AccessTools.Field(typeof(WeaponHandler), "unit");

        internal static bool IsBasicArcher(Unit unit)
        {
            return unit != null && IsBasicArcherBlueprint(unit.unitBlueprint);
        }

        internal static bool IsFireworkArcher(Unit unit)
        {
            return unit != null &&
                   unit.unitBlueprint != null &&
                   !unit.unitBlueprint.IsModUnit &&
                   !unit.unitBlueprint.IsCustomUnit &&
                   unit.unitBlueprint.Entity != null &&
                   unit.unitBlueprint.Entity.GUID == FireworkArcherGuid;
        }

        internal static bool UsesManagedBowAim(Unit unit)
        {
            return IsBasicArcher(unit) || IsFireworkArcher(unit);
        }

        /// <summary>
        /// Basic archers qualify on their blueprint alone. Other units need a matching weapon,
        /// found through WeaponHandler or, if that is null, the first handler among the children,
        /// inactive ones included.
        /// </summary>
        internal static bool IsVolleyArcher(Unit unit)
        {
            if (unit == null || unit.unitBlueprint == null) return false;
            if (IsBasicArcher(unit)) return true;

            WeaponHandler weaponHandler = unit.WeaponHandler;
            if (weaponHandler == null) weaponHandler = unit.GetComponentInChildren<WeaponHandler>(true);
            return IsArcherBowWeapon(weaponHandler == null ? null : weaponHandler.rightWeapon as RangeWeapon) ||
                   IsArcherBowWeapon(weaponHandler == null ? null : weaponHandler.leftWeapon as RangeWeapon);
        }

        /// <summary>
        /// Volley archers, minus any unit holding an artemis-named weapon in either hand.
        /// </summary>
        internal static bool IsFiniteArcher(Unit unit)
        {
            return IsVolleyArcher(unit) && !IsArtemis(unit);
        }

        internal static bool IsArtemis(Unit unit)
        {
            if (unit == null) return false;

            WeaponHandler weaponHandler = unit.WeaponHandler;
            if (weaponHandler == null) weaponHandler = unit.GetComponentInChildren<WeaponHandler>(true);
            return IsNamedArtemis(weaponHandler == null ? null : weaponHandler.rightWeapon as RangeWeapon) ||
                   IsNamedArtemis(weaponHandler == null ? null : weaponHandler.leftWeapon as RangeWeapon);
        }

        /// <summary>
        /// Inactive weapons never count. The match is a case-insensitive substring of the object
        /// name, so a name such as "Crossbow" also matches.
        /// </summary>
        private static bool IsBow(RangeWeapon weapon)
        {
            if (weapon == null || !weapon.gameObject.activeInHierarchy) return false;
            return weapon.gameObject.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsArcherBowWeapon(RangeWeapon weapon)
        {
            return IsBow(weapon) || IsNamedArtemis(weapon);
        }

        /// <summary>
        /// Checks both the weapon's own name and the name of the object it spawns; unlike IsBow, it
        /// does not require the weapon to be active.
        /// </summary>
        private static bool IsNamedArtemis(RangeWeapon weapon)
        {
            return weapon != null &&
                   (weapon.gameObject.name.IndexOf("artemis", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (weapon.ObjectToSpawn != null &&
                     weapon.ObjectToSpawn.name.IndexOf("artemis", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Mod and custom blueprints never match, even if their entity id is equal.
        /// </summary>
        internal static bool IsBasicArcherBlueprint(UnitBlueprint blueprint)
        {
            return blueprint != null &&
                   !blueprint.IsModUnit &&
                   !blueprint.IsCustomUnit &&
                   blueprint.Entity != null &&
                   blueprint.Entity.GUID == BasicArcherGuid;
        }

        /// <summary>
        /// Returns null when the reflected field is missing or does not hold a Unit.
        /// </summary>
        internal static Unit GetUnit(WeaponHandler handler)
        {
            if (handler == null || HandlerUnitField == null) return null;
            return HandlerUnitField.GetValue(handler) as Unit;
        }
    }

    /// <summary>
    /// Holds one shot's target, solved arc, launch values and quiver reservation; it has no
    /// behaviour of its own.
    /// </summary>
    internal sealed class TrajectoryRequest
    {
        internal Vector3 TargetPosition;
        internal Vector3 TargetVelocity;
        internal Rigidbody TargetRig;
        internal Transform Shooter;
        internal bool HasRoot;
        internal BallisticArcSolver.ArcRoot Root;
        internal bool Committed;
        internal Vector3 LaunchDirection;
        internal float LaunchSpeed;
        internal Unit ShooterUnit;
        internal RangeWeapon Weapon;
        internal GameObject Projectile;
        internal VolleyLaunchContext LaunchContext;
        internal ArcherQuiver.DrawReservation DrawReservation;
        internal ElfProjectileRoll ElfRoll;
    }

    internal sealed class NativeFreeAimArrow
    {
        internal Unit Shooter;
        internal RangeWeapon Weapon;
        internal GameObject Projectile;
        internal ArcherQuiver.DrawReservation DrawReservation;
    }

    internal sealed class NativeSalvoSpeed
    {
        internal float LaunchSpeed;
    }

    /// <summary>
    /// Holds one projectile's roll sample, its result and the context it was evaluated in.
    /// </summary>
    internal sealed class ElfProjectileRoll
    {
        internal float Sample;
        internal bool ModeEnabled;
        internal bool Eligible;
        internal bool Success;
        internal Unit Shooter;
        internal RangeWeapon Weapon;
        internal Rigidbody Target;
        internal bool HasLaunchContext;
        internal bool ManagedVolley;
        internal int FormationStableId;
        internal bool RollEvaluated;
        internal Vector3 AimDirection;
        internal ProjectileHit Hit;
    }
}
