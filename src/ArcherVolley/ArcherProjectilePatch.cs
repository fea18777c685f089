/*
 * Harmony hooks that take over the arrows launched by volley archers. DelayShootPostfix runs first
 * and wraps the game's delayed-shot enumerator, so a finite archer's stored arrow is reserved
 * before any projectile exists; when no arrow can be reserved, the shot becomes an empty
 * enumerator. Postfix runs once the projectile is spawned: it tags the projectile, clears stale
 * per-projectile state, and then records a trajectory request, a free-aim record or a salvo speed
 * for the projectile's MoveTransform. InitializeVelocityPostfix runs when MoveTransform sets up
 * its velocity and uses whichever record is pending. Each record sits in a weak table and is
 * removed before it is acted on, so it takes effect only once.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley;

/// <summary>
/// All state is static and shared by every archer. The enumerator wrappers, the spawn postfix and
/// the velocity postfix communicate only through the tables at the end of the class, keyed by the
/// projectile's MoveTransform or ProjectileHit.
/// </summary>
internal static class ArcherProjectilePatch
    {
        /// <summary>
        /// Harmony passes the spawn call's arguments untyped, so each one is cast and
        /// length-checked before use; __args[0] is the spawned projectile. Any instance that is not
        /// a RangeWeapon leaves the shot untouched.
        /// </summary>
        internal static void Postfix(object __instance, object[] __args)
        {
            RangeWeapon weapon = __instance as RangeWeapon;
            if (weapon == null || __args == null || __args.Length == 0) return;

            GameObject projectile = __args[0] as GameObject;
            // The shooter is null when the weapon has no connected data, and that null is passed
            // on to the identity checks and tagging calls below.
            Unit shooter = weapon.connectedData == null ? null : weapon.connectedData.unit;
            if (projectile == null)
            {
                // Never strand a reserved ammo item when the game chooses not to
                // instantiate a projectile for a shot.
                ArcherQuiver.RefundDraw(ArcherQuiver.CurrentDraw(weapon));
                return;
            }

            // Friendly-fire tagging applies to every shooter; the bow flag is true only for a
            // volley archer firing an archer bow weapon.
            bool volleyArcher = ArcherIdentity.IsVolleyArcher(shooter);
            ArcherFriendlyFirePatch.TagProjectile(
                projectile,
                shooter,
                volleyArcher && ArcherIdentity.IsArcherBowWeapon(weapon),
                projectile.transform.position);

            bool finiteArcher = ArcherIdentity.IsFiniteArcher(shooter);
            bool fireworkArcher = ArcherIdentity.IsFireworkArcher(shooter);
            // Only non-firework finite archers whose projectile carries both MoveTransform and
            // ProjectileHit, inactive children included, count as managed; the trajectory rewrite
            // further down depends on this.
            bool managedProjectile = finiteArcher && !fireworkArcher &&
                IsManagedProjectile(projectile);
            // Once a contact arrow has actually embedded, corpse/lifetime cleanup
            // must never touch its shaft. Managed arrows still sink into the floor
            // through MoveTransform's disabled-arrow path; registering the flag here
            // lets that existing movement pass reset the sink position.
            bool safeArrowForLifetime = managedProjectile && IsSafeArrowForLifetime(projectile);
            // Every projectile is tagged, and those that fail the checks are tagged false, so a
            // pooled object that was earlier tagged true gets its flag reset.
            EmbeddedArrowLifetime.TagProjectile(projectile, safeArrowForLifetime);

            // A shield caster can complete a shot behind shared Hoplite cover. The
            // projectile instance is the unambiguous bridge from the held pre-shot
            // aim back to the matching weapon component and Shooting animator.
            Testudo.HopliteShieldAimController.RegisterProjectile(projectile, shooter, weapon);

            // The original fourth argument is the lead-compensation rigidbody.
            // The advanced overload also exposes the desired bullet destination and
            // target velocity as the 6th and 7th arguments.
            Rigidbody target = __args.Length > 3 ? __args[3] as Rigidbody : null;
            VolleyLaunchContext launchContext;
            // When a launch context exists, its target and launch direction replace the spawn
            // arguments. Without one, the aim is the destination argument minus the spawn point,
            // left unnormalised: destination (10,0,0) from spawn (0,1,0) gives (10,-1,0). With
            // five or fewer arguments the aim is zero.
            bool hasLaunchContext =
                VolleyLaunchContext.TryGetCurrent(weapon, target, out launchContext);
            if (hasLaunchContext) target = launchContext.Target;
            Vector3 projectileAimDirection = hasLaunchContext ? launchContext.LaunchDirection :
                (__args.Length > 5 ? (Vector3)__args[5] - projectile.transform.position : Vector3.zero);
            // A guided-shot roll is offered only to a managed arrow fired by a finite archer from
            // an actual bow weapon.
            bool eligibleElfBowShot = finiteArcher && managedProjectile &&
                ArcherIdentity.IsArcherBowWeapon(weapon);
            // The result is null when no roll applies; a roll already stored for the same
            // ProjectileHit is returned as it is, not re-rolled.
            ElfProjectileRoll elfRoll = RegisterElfRoll(
                projectile, shooter, weapon, target, eligibleElfBowShot, projectileAimDirection,
                hasLaunchContext, launchContext);

            // The reservation comes from the planned volley when a context exists; otherwise it is
            // whatever draw the weapon currently holds, which may be null.
            ArcherQuiver.DrawReservation drawReservation = hasLaunchContext
                ? launchContext.DrawReservation
                : ArcherQuiver.CurrentDraw(weapon);
            MoveTransform move = projectile.GetComponentInChildren<MoveTransform>();
            // A projectile with no MoveTransform gets no velocity pass, so its ammo and volley
            // slot are settled here at once.
            if (move == null)
            {
                // Keep the hook non-intrusive for modded projectile pool types.
                if (finiteArcher) ArcherQuiver.OnArrowLaunched(shooter, weapon, projectile, drawReservation);
                // An unlaunched volley slot is closed without touching the arrow. Only a
                // non-finite archer's leftover reservation is refunded, because a finite archer's
                // was already counted as launched.
                if (hasLaunchContext && launchContext != null && !launchContext.Launched)
                {
                    CompleteManagedNativeVolley(weapon, target, launchContext);
                    return;
                }
                if (drawReservation != null && !finiteArcher) ArcherQuiver.RefundDraw(drawReservation);
                return;
            }

            TrajectoryRequest staleRequest;
            // Pooled projectiles reuse their MoveTransform, so an entry may survive from an
            // earlier shot. If it holds this same still-active reservation, the call repeats the
            // current shot and is left alone. Otherwise the old request is removed and aborted,
            // which releases its context or refunds its arrow.
            if (Requests.TryGetValue(move, out staleRequest))
            {
                // Harmony postfix and constructor lifecycle means the constructor
                // should win if ever observed, but stale state must not survive.
                if (finiteArcher && staleRequest.DrawReservation != null &&
                    ReferenceEquals(staleRequest.DrawReservation, drawReservation) &&
                    ArcherQuiver.IsDrawReservationActive(drawReservation))
                {
                    return;
                }
                Requests.Remove(move);
                FinishAborted(staleRequest);
            }
            NativeFreeAimArrow staleFreeAim;
            // Same stale-entry rule for free-aim records: a matching active reservation means a
            // repeat call; anything else is dropped and its reserved arrow refunded.
            if (FreeAimArrows.TryGetValue(move, out staleFreeAim))
            {
                if (finiteArcher && staleFreeAim.DrawReservation != null &&
                    ReferenceEquals(staleFreeAim.DrawReservation, drawReservation) &&
                    ArcherQuiver.IsDrawReservationActive(drawReservation))
                {
                    return;
                }
                FreeAimArrows.Remove(move);
                ArcherQuiver.RefundDraw(staleFreeAim.DrawReservation);
            }
            // Archers outside the volley feature stop here with native velocity, after stale state
            // has been cleared.
            if (!volleyArcher) return;

            // Non-finite volley archers keep the game's aim. Only the launch speed is overridden,
            // and their volley slot is closed.
            if (!finiteArcher)
            {
                if (hasLaunchContext && launchContext != null)
                {
                    RegisterNativeSalvoSpeed(move, launchContext.LaunchSpeed);
                    // If the native initialiser has already run, the speed is applied now;
                    // otherwise InitializeVelocityPostfix applies it when velocity is set.
                    if (IsVelocityInitialized(move)) ApplyNativeSalvoSpeed(move);
                    if (!launchContext.Launched)
                        CompleteManagedNativeVolley(weapon, target, launchContext);
                }
                return;
            }

            if (!managedProjectile)
            {
                // A finite archer is active here but the launched actor is not one
                // of TABS' ordinary managed arrows. Count it as a graceful fallback
                // rather than waiting forever for a managed native MoveTransform.
                if (drawReservation != null)
                    ArcherQuiver.OnArrowLaunched(shooter, weapon, projectile, drawReservation);
                if (hasLaunchContext && launchContext != null && !launchContext.Launched)
                {
                    // Unsupported modded projectile types cannot be rewritten by
                    // the native MoveTransform lifecycle. Completing while no arrow
                    // is affected still returns the candidate and starts cooldown,
                    // preventing a visible unscoped shot from strobing forever.
                    if (!launchContext.TryMarkLaunched()) return;
                    // Clearing DrawStarted before the notifications lets the next planned draw for
                    // this unit announce itself again.
                    launchContext.DrawStarted = false;
                    VolleyCoordinator.NotifyProjectileLaunched(weapon, target);
                    VolleyCoordinator.NotifyDrawFinished(
                        launchContext.FormationStableId,
                        launchContext.Unit,
                        true,
                        launchContext.PlanToken);
                }
                return;
            }

            if (hasLaunchContext) target = launchContext.Target;
            // A planned shot with no target is destroyed and its context finished. An unplanned
            // shot with no target is left on the game's own aim and ammo is settled once its
            // velocity is known.
            if (target == null)
            {
                if (hasLaunchContext)
                {
                    // Preferred drawing enemies may all have moved out of range
                    // between enumeration and release. Cancel before cooldown.
                    CancelProjectile(move);
                    launchContext.Finish();
                    return;
                }
                if (managedProjectile)
                {
                    QueueNativeFreeAim(
                        move,
                        shooter,
                        weapon,
                        projectile,
                        drawReservation);
                    // The constructor is already inside the original native
                    // velocity initialiser. Do not wait for a later update that
                    // this object-pooled arrow may never receive.
                    if (IsVelocityInitialized(move)) CompleteNativeFreeAim(move);
                }
                return;
            }
            // Without a context, the destination and target velocity must be present at arguments
            // 5 and 6. If the private velocityInitialized field could not be found, no pass below
            // can tell when velocity is ready, so a planned shot is cancelled and an unplanned one
            // falls back to free aim.
            if ((!hasLaunchContext && __args.Length < 7) || VelocityInitializedField == null)
            {
                if (hasLaunchContext)
                {
                    CancelProjectile(move);
                    launchContext.Finish();
                    return;
                }
                if (managedProjectile)
                {
                    QueueNativeFreeAim(
                        move,
                        shooter,
                        weapon,
                        projectile,
                        drawReservation);
                    if (IsVelocityInitialized(move)) CompleteNativeFreeAim(move);
                }
                return;
            }

            if (hasLaunchContext)
            {
                // Native WillShoot has already returned by now. Re-read its final,
                // now-current target before the managed wrapper's delayed shot.
                launchContext.Weapon = weapon;
                target = launchContext.Target;
                if (target == null)
                {
                    CancelProjectile(move);
                    launchContext.Finish();
                    return;
                }
                // A target whose unit died between planning and release cancels the shot instead
                // of firing at a corpse.
                Unit targetUnit =
                    target.GetComponentInParent<Unit>();
                if (targetUnit != null && targetUnit.data != null &&
                    targetUnit.data.Dead)
                {
                    CancelProjectile(move);
                    launchContext.Finish();
                    return;
                }
            }

            // The game has now created the pooled projectile actor. Replace its
            // launch direction exactly once, before MoveTransform integrates.
            // The request carries enough information to complete a deliberately
            // cancellation-safe final aim pass: one ground ray, direct/calculus/
            // parabola intercept, then ordinary arc fallback for stationary and
            // misleading target roots.
            FreeAimArrows.Remove(move);
            // ConditionalWeakTable.Add throws on an existing key; the stale-request removal above
            // guarantees the key is absent here. The request is marked Committed whenever a
            // context exists, but ApplyPending also needs a non-zero direction and a positive
            // speed before it uses the planned launch as given.
            Requests.Add(move, new TrajectoryRequest
            {
                TargetRig = hasLaunchContext ? launchContext.Target : __args[3] as Rigidbody,
                TargetPosition = hasLaunchContext ? launchContext.TargetPosition : (Vector3)__args[5],
                TargetVelocity = hasLaunchContext ? launchContext.TargetVelocity : (Vector3)__args[6],
                Shooter = shooter.transform,
                HasRoot = hasLaunchContext,
                Root = hasLaunchContext ? launchContext.Root : default(BallisticArcSolver.ArcRoot),
                Committed = hasLaunchContext,
                LaunchDirection = hasLaunchContext ? launchContext.LaunchDirection : Vector3.zero,
                LaunchSpeed = hasLaunchContext ? launchContext.LaunchSpeed : 0f,
                ShooterUnit = shooter,
                Weapon = weapon,
                Projectile = projectile,
                LaunchContext = hasLaunchContext ? launchContext : null,
                DrawReservation = drawReservation,
                ElfRoll = elfRoll
            });
            // Register before MoveTransform initialises so the postfix catches
            // the first velocity packet of this projectile's lifecycle.
            if (elfRoll != null && elfRoll.Success && target != null)
            {
                // Only a successful roll registers guidance; without a context the direction,
                // speed and root are passed as zero or default.
                ElfProjectileGuidancePatch.RegisterPending(
                    move,
                    projectile,
                    shooter,
                    target,
                    hasLaunchContext ? launchContext.LaunchDirection : Vector3.zero,
                    hasLaunchContext ? launchContext.LaunchSpeed : 0f,
                    hasLaunchContext ? launchContext.Root : default(BallisticArcSolver.ArcRoot));
            }

            // A managed projectile now owns the stored normal arrow. An early
            // abort or completed free-fire pass refunds it (or reports a manual
            // one-shot item action) exactly once.
            if (drawReservation != null) drawReservation.HandedOff = true;
            // When the native initialiser has already run, the request is applied at once;
            // otherwise InitializeVelocityPostfix applies it.
            if (IsVelocityInitialized(move)) ApplyPending(move);
        }

        /// <summary>
        /// One roll per ProjectileHit. The roll is made only for a real bow shot with a target, and
        /// only when the mode is enabled or a RollObserved listener exists. Keying by hit keeps a
        /// repeated postfix for the same projectile from rolling twice.
        /// </summary>
        private static ElfProjectileRoll RegisterElfRoll(
            GameObject projectile,
            Unit shooter,
            RangeWeapon weapon,
            Rigidbody target,
            bool actualBow,
            Vector3 aimDirection,
            bool hasLaunchContext,
            VolleyLaunchContext launchContext)
        {
            bool modeEnabled = ArcherConfig.ElfModeEnabled;
            bool observing = ElfProjectileGuidancePatch.RollObserved != null;
            if (projectile == null || !actualBow || target == null || (!modeEnabled && !observing)) return null;
            ProjectileHit hit = projectile.GetComponentInChildren<ProjectileHit>(true);
            if (hit == null) return null;
            ElfProjectileRoll existing;
            if (ElfRolls.TryGetValue(hit, out existing)) return existing;

            float sample = float.NaN;
            if (modeEnabled)
            {
                // System.Random is not thread-safe, so sampling is locked. With the mode off, the
                // sample stays NaN and the roll is recorded as not evaluated, so an observer sees
                // an eligible shot that was never rolled.
                lock (ElfRandom) sample = (float)ElfRandom.NextDouble();
            }
            bool success = ElfGuidanceRules.IsSuccessfulRoll(sample, modeEnabled);
            ElfProjectileRoll roll = new ElfProjectileRoll
            {
                Sample = sample,
                ModeEnabled = modeEnabled,
                RollEvaluated = modeEnabled,
                Eligible = true,
                Success = success,
                Shooter = shooter,
                Weapon = weapon,
                Target = target,
                Hit = hit,
                AimDirection = aimDirection,
                HasLaunchContext = hasLaunchContext,
                ManagedVolley = hasLaunchContext && launchContext != null &&
                    launchContext.DrawReservation != null &&
                    launchContext.DrawReservation.ManagedVolley,
                FormationStableId = hasLaunchContext && launchContext != null
                    ? launchContext.FormationStableId
                    : 0
            };
            // The weak table cannot be enumerated, so the same key also goes into a strong set
            // that ResetElfRolls can walk; that set keeps each hit referenced until it is
            // forgotten or reset.
            ElfRolls.Add(hit, roll);
            ElfRollHits.Add(hit);
            return roll;
        }

        /// <summary>
        /// Removes the hit from both the weak table and the strong set so they stay in step; a null
        /// hit does nothing.
        /// </summary>
        internal static void ForgetElfRoll(ProjectileHit hit)
        {
            if (hit == null) return;
            ElfRolls.Remove(hit);
            ElfRollHits.Remove(hit);
        }

        internal static void ResetElfRolls()
        {
            // The keys are copied out first because ForgetElfRoll removes from the set, and
            // changing a HashSet while enumerating it throws.
            ProjectileHit[] hits = new ProjectileHit[ElfRollHits.Count];
            ElfRollHits.CopyTo(hits);
            for (int i = 0; i < hits.Length; i++) ForgetElfRoll(hits[i]);
            ElfRollHits.Clear();
        }

        /// <summary>
        /// Both lookups include inactive children, so a pooled projectile that is still inactive
        /// can qualify.
        /// </summary>
        private static bool IsManagedProjectile(GameObject projectile)
        {
            return projectile != null &&
                projectile.GetComponentInChildren<MoveTransform>(true) != null &&
                projectile.GetComponentInChildren<ProjectileHit>(true) != null;
        }

        /// <summary>
        /// True only when the projectile has a ProjectileStick, some transform whose name contains
        /// "arrow" in any case (for example "Arrow_LOD0"), and no MonoBehaviour outside the listed
        /// type names.
        /// </summary>
        private static bool IsSafeArrowForLifetime(GameObject projectile)
        {
            if (projectile == null || projectile.GetComponentInChildren<ProjectileStick>(true) == null)
                return false;

            Transform[] transforms = projectile.GetComponentsInChildren<Transform>(true);
            bool hasArrowModel = false;
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null &&
                    transforms[i].name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hasArrowModel = true;
                    break;
                }
            }
            if (!hasArrowModel) return false;

            // Only ordinary arrow logic may use the existing cleanup. Unknown
            // components leave ownership to their mod.
            MonoBehaviour[] behaviours = projectile.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                // Destroyed components compare equal to null in Unity and are skipped instead of
                // failing the check.
                if (behaviours[i] == null) continue;
                string typeName = behaviours[i].GetType().Name;
                // Types are matched by short name only, so a type with one of these names from any
                // namespace is accepted.
                if (typeName != "ArrowIdlePosition" &&
                    typeName != "Compensation" &&
                    typeName != "LodGroupMaterialIndexer" &&
                    typeName != "MoveTransform" &&
                    typeName != "Projectile" &&
                    typeName != "ProjectileEntity" &&
                    typeName != "ProjectileHit" &&
                    typeName != "ProjectileSound" &&
                    typeName != "ProjectileStick" &&
                    typeName != "PooledProjectile" &&
                    typeName != "TeamHolder" &&
                    typeName != "Level" &&
                    typeName != "RaycastTrail" &&
                    typeName != "RemoveAfterSeconds" &&
                    typeName != "SetTeamColorOnStart" &&
                    typeName != "TeamColor")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Closes a volley slot without affecting any arrow; it is used when the projectile cannot
        /// be steered.
        /// </summary>
        private static void CompleteManagedNativeVolley(
            RangeWeapon weapon,
            Rigidbody target,
            VolleyLaunchContext context)
        {
            // Native AI cannot safely be rewritten here; count this missed/error
            // case as a finished slot so the formation does not stall visibly. A
            // stale planning pass can no longer mark itself released.
            if (!context.TryMarkLaunched()) return;
            // Clearing DrawStarted first means the coordinator sees the unit as no longer drawing
            // when the finish notification arrives.
            context.DrawStarted = false;
            VolleyCoordinator.NotifyProjectileLaunched(weapon, target);
            VolleyCoordinator.NotifyDrawFinished(
                context.FormationStableId,
                context.Unit,
                true,
                context.PlanToken);
        }

        /// <summary>
        /// A non-positive speed records nothing, so the native speed stays. Any older entry is
        /// removed first because Add throws on a duplicate key.
        /// </summary>
        private static void RegisterNativeSalvoSpeed(MoveTransform move, float launchSpeed)
        {
            if (move == null || launchSpeed <= 0f) return;
            NativeSalvoSpeeds.Remove(move);
            NativeSalvoSpeeds.Add(move, new NativeSalvoSpeed { LaunchSpeed = launchSpeed });
        }

        /// <summary>
        /// The entry is removed before use so the speed applies once. Direction is kept and the
        /// magnitude is set so that stored velocity times the multiplier equals the planned speed:
        /// a launch speed of 60 with a multiplier of 2 stores 30. A near-zero velocity or
        /// multiplier leaves the native value.
        /// </summary>
        private static void ApplyNativeSalvoSpeed(MoveTransform move)
        {
            NativeSalvoSpeed speed;
            if (move == null || !NativeSalvoSpeeds.TryGetValue(move, out speed)) return;
            NativeSalvoSpeeds.Remove(move);

            float multiplier = BallisticArcSolver.GetVelocityMultiplier(move);
            if (move.velocity.magnitude < 0.001f || Mathf.Abs(multiplier) < 0.001f) return;
            move.velocity = move.velocity.normalized * (speed.LaunchSpeed / multiplier);
        }

        /// <summary>
        /// Runs after the game builds the delayed-shot coroutine; it swaps __result for a wrapper,
        /// or for an empty enumerator when a finite archer cannot reserve an arrow.
        /// </summary>
        internal static void DelayShootPostfix(
            RangeWeapon __instance,
            Vector3 position,
            Rigidbody targetRig,
            Vector3 forcedDirection,
            ref IEnumerator __result)
        {
            if (__result == null) return;
            Unit unit = __instance == null || __instance.connectedData == null ?
                null : __instance.connectedData.unit;
            if (!ArcherIdentity.IsVolleyArcher(unit)) return;

            // Native WillShoot completed immediately before this wrapper. When it
            // refuses, preserve the candidate plan but defer the native lifecycle
            // until current finite ammo can back the call. Drawing proceeds
            // immediately at normal speed with no restock pause.
            VolleyLaunchContext context;
            bool hasContext = VolleyLaunchContext.TryGetCurrent(
                __instance,
                targetRig,
                out context);
            // Non-finite archers reserve no ammo. The context is captured, the draw start is
            // announced only once per draw, and the coroutine is scoped to the volley.
            if (!ArcherIdentity.IsFiniteArcher(unit))
            {
                if (!hasContext) return;
                context.Weapon = __instance;
                context.Captured = true;
                if (!context.DrawStarted)
                {
                    context.DrawStarted = true;
                    VolleyCoordinator.NotifyDrawStarted(
                        context.FormationStableId,
                        context.Unit);
                }
                __result = new VolleyScopedEnumerator(__result, context);
                return;
            }

            // Finite ammunition is supervised by this same native delayed shot.
            // Claim the one stored item before the game creates the arrow. The
            // context/backup depth describes units beyond the limited remainder,
            // not a second source of arrows. A voluntary context reuses the exact
            // native/preferred item its planning attempt has held.
            ArcherQuiver.DrawReservation drawReservation = hasContext
                ? context.DrawReservation
                : null;
            // A reservation taken from the context was already claimed during planning, so it is
            // not claimed again here.
            bool sharedVolleyDraw = drawReservation != null;
            if (drawReservation == null &&
                !ArcherQuiver.TryBeginDraw(unit, __instance, out drawReservation))
            {
                // With no arrow available, the native coroutine is discarded and nothing is fired.
                // A context still receives a scoped empty enumerator so its own lifecycle can run.
                __result = hasContext
                    ? (IEnumerator)new VolleyScopedEnumerator(
                        new EmptyArcherEnumerator(),
                        context)
                    : (IEnumerator)new EmptyArcherEnumerator();
                return;
            }

            // A reservation that is no longer active belongs to another wrapper, so this shot does
            // nothing and leaves that reservation untouched.
            if (!ArcherQuiver.IsDrawReservationActive(drawReservation))
            {
                // Another delayed-shot wrapper no-oped after claiming this same
                // mutable state. Never modify or refund the visible occupant.
                __result = hasContext
                    ? (IEnumerator)new VolleyScopedEnumerator(
                        new EmptyArcherEnumerator(),
                        context)
                    : (IEnumerator)new EmptyArcherEnumerator();
                return;
            }

            // ManagedVolley is what RegisterElfRoll later reads through the context to mark a roll
            // as part of a managed volley.
            drawReservation.ManagedVolley = hasContext;
            if (hasContext) context.DrawReservation = drawReservation;
            if (hasContext)
            {
                context.Weapon = __instance;
                context.Captured = true;
                if (!context.DrawStarted)
                {
                    context.DrawStarted = true;
                    // Only a reservation claimed in this call announces the draw start; a shared
                    // one came from the planned volley.
                    if (!sharedVolleyDraw)
                    {
                        VolleyCoordinator.NotifyDrawStarted(
                            context.FormationStableId,
                            context.Unit);
                    }
                }
                // The draw scope sits inside the volley scope, wrapping the native coroutine
                // directly.
                __result = new VolleyScopedEnumerator(
                    new ArcherDrawScopedEnumerator(__result, drawReservation),
                    context);
                return;
            }

            __result = new ArcherDrawScopedEnumerator(__result, drawReservation);
        }

        /// <summary>
        /// ApplyPending returns true whenever a trajectory request existed, whether the arrow was
        /// launched or cancelled. Only when there was none do the free-aim and salvo-speed passes
        /// run, and guidance then gets the world-scale velocity, stored velocity times multiplier.
        /// </summary>
        internal static void InitializeVelocityPostfix(MoveTransform __instance)
        {
            if (!ApplyPending(__instance))
            {
                CompleteNativeFreeAim(__instance);
                ApplyNativeSalvoSpeed(__instance);
                // A non-positive compatibility fallback also means ordinary
                // physics, not an indefinite GROUND search. Currently an
                // observed Elf fallback is rejected by the Core roll guard.
                if (__instance != null)
                    ElfProjectileGuidancePatch.LaunchReady(
                        __instance,
                        __instance.velocity * BallisticArcSolver.GetVelocityMultiplier(__instance));
            }
        }

        /// <summary>
        /// Reads MoveTransform's private flag by reflection; it is false when the field was not
        /// found, so callers then wait for the initialiser postfix.
        /// </summary>
        private static bool IsVelocityInitialized(MoveTransform move)
        {
            return move != null && VelocityInitializedField != null &&
                (bool)VelocityInitializedField.GetValue(move);
        }

        /// <summary>
        /// The request is removed first so it is applied at most once. It always returns true once
        /// a request was found, so the caller skips the other passes.
        /// </summary>
        private static bool ApplyPending(MoveTransform move)
        {
            TrajectoryRequest request;
            if (move == null || !Requests.TryGetValue(move, out request)) return false;
            Requests.Remove(move);

            // A launch stamp changed between enumeration and native release. The
            // context has already restored or spent its ammunition exactly once;
            // never retarget a shot from the old stamp.
            if (request.LaunchContext != null &&
                request.LaunchContext.Generation !=
                    VolleyCoordinator.LaunchGeneration)
            {
                CancelProjectile(move);
                FinishAborted(request);
                return true;
            }

            // A planned launch is used as given only with a direction whose squared length exceeds
            // 0.001 and a positive speed; otherwise the arc is solved from the live target.
            bool committed = request.Committed &&
                request.LaunchDirection.sqrMagnitude > 0.001f &&
                request.LaunchSpeed > 0f;
            // A solved arc needs a live target rig and a shooter transform. Without them the arrow
            // is destroyed and its context or arrow is released.
            if (!committed && (request.TargetRig == null || request.Shooter == null))
            {
                CancelProjectile(move);
                FinishAborted(request);
                return true;
            }
            if (!committed)
            {
                Unit targetUnit =
                    request.TargetRig.GetComponentInParent<Unit>();
                if (targetUnit != null && targetUnit.data != null &&
                    targetUnit.data.Dead)
                {
                    CancelProjectile(move);
                    FinishAborted(request);
                    return true;
                }
            }

            float intercept_seconds = 0f;
            bool can_report_intercept = false;
            bool exact_elf_roll = request.ElfRoll != null && request.ElfRoll.Success;
            Vector3 launch;
            bool solved;
            if (committed)
            {
                // The planned speed is clamped to 10..150, so 200 fires at 150 and 5 at 10. The
                // guided-shot solve below still receives the unclamped speed.
                launch = request.LaunchDirection.normalized *
                    Mathf.Clamp(request.LaunchSpeed, 10f, 150f);
                solved = true;
                Vector3 interceptVelocity;
                float elfSeconds;
                if (exact_elf_roll && BallisticArcSolver.TryCalculateForRoot(
                        move,
                        move.transform.position,
                        request.TargetRig.position,
                        request.TargetRig.velocity,
                        request.TargetRig,
                        request.Shooter,
                        request.Root,
                        request.LaunchSpeed,
                        out interceptVelocity,
                        out elfSeconds))
                {
                    // For a successful roll, the guidance rules choose between the planned launch
                    // and the solved intercept velocity, and the intercept time is kept for
                    // guidance.
                    launch = ElfGuidanceRules.SelectReleaseVelocity(
                        launch,
                        interceptVelocity,
                        true);
                    intercept_seconds = elfSeconds;
                    can_report_intercept = true;
                }
            }
            else if (exact_elf_roll)
            {
                // An unplanned successful roll solves an arc with its flight time so guidance can
                // be told when the intercept happens.
                solved = BallisticArcSolver.TryCalculateWithDuration(
                    move,
                    move.transform.position,
                    request.TargetRig.position,
                    request.TargetRig.velocity,
                    request.TargetRig,
                    request.Shooter,
                    out launch,
                    out intercept_seconds);
                can_report_intercept = solved;
            }
            else
            {
                Vector3 original_target = request.TargetRig.position;
                Vector3 original_velocity = request.TargetRig.velocity;
                // Ordinary arrows use the planned arc root when one was recorded; otherwise a
                // fresh arc is solved.
                solved = request.HasRoot
                    ? BallisticArcSolver.TryCalculateForRoot(
                        move,
                        move.transform.position,
                        original_target,
                        original_velocity,
                        request.TargetRig,
                        request.Shooter,
                        request.Root,
                        out launch)
                    : BallisticArcSolver.TryCalculate(
                        move,
                        move.transform.position,
                        original_target,
                        original_velocity,
                        request.TargetRig,
                        request.Shooter,
                        out launch);
            }

            // An arc that cannot be solved destroys the arrow instead of letting it fly on the
            // native aim.
            if (!solved)
            {
                CancelProjectile(move);
                FinishAborted(request);
                return true;
            }

            // The solved launch is in world units; it is divided by the multiplier to get
            // MoveTransform's stored velocity. A near-zero multiplier would blow up that division,
            // so the shot is cancelled instead.
            float multiplier = BallisticArcSolver.GetVelocityMultiplier(move);
            if (Mathf.Abs(multiplier) < 0.001f)
            {
                CancelProjectile(move);
                FinishAborted(request);
                return true;
            }

            move.velocity = launch / multiplier;
            // The arrow is turned to face its new velocity so its model lines up with the arc from
            // the first frame.
            move.transform.rotation = Quaternion.LookRotation(launch);
            if (can_report_intercept)
            {
                ElfProjectileGuidancePatch.LaunchReady(move, launch, intercept_seconds);
            }
            else
            {
                // No intercept exists; release normally immediately.
                ElfProjectileGuidancePatch.LaunchReady(move, launch, 0f);
            }
            // Ammo is counted as spent before the context is marked launched, so an arrow that has
            // actually flown is always counted.
            ArcherQuiver.OnArrowLaunched(
                request.ShooterUnit,
                request.Weapon,
                request.Projectile,
                request.DrawReservation);
            if (request.LaunchContext != null)
            {
                // Release requires the exact shooter, weapon and stamp to still
                // match the retained candidate. Otherwise cancel before cooldown.
                if (!request.LaunchContext.TryMarkLaunched()) return true;
                request.LaunchContext.DrawStarted = false;
                VolleyCoordinator.NotifyProjectileLaunched(request.Weapon, request.TargetRig);
                VolleyCoordinator.NotifyDrawFinished(
                    request.LaunchContext.FormationStableId,
                    request.LaunchContext.Unit,
                    true,
                    request.LaunchContext.PlanToken);
            }
            if (request.ElfRoll != null)
            {
                ElfProjectileGuidancePatch.ObserveRoll(
                    request.Projectile,
                    request.ElfRoll,
                    launch);
            }
            return true;
        }

        /// <summary>
        /// Settles a free-aim arrow's reservation once its velocity is known; the record is removed
        /// first so this happens only once.
        /// </summary>
        private static void CompleteNativeFreeAim(MoveTransform move)
        {
            NativeFreeAimArrow arrow;
            if (move == null || !FreeAimArrows.TryGetValue(move, out arrow)) return;
            FreeAimArrows.Remove(move);

            // Never spend a stored arrow on a pooled object that Harmony observed
            // but whose original initialiser did not leave active/launched.
            if (move.enabled && move.gameObject.activeInHierarchy &&
                move.velocity.sqrMagnitude > 0.001f)
            {
                // Example: an active, enabled arrow moving at any speed above about 0.03 spends
                // the reserved arrow; a disabled or stationary one refunds it.
                ArcherQuiver.OnArrowLaunched(
                    arrow.Shooter,
                    arrow.Weapon,
                    arrow.Projectile,
                    arrow.DrawReservation);
            }
            else
            {
                ArcherQuiver.RefundDraw(arrow.DrawReservation);
            }
        }

        /// <summary>
        /// Any null argument records nothing, so the reservation is then not marked handed off.
        /// Otherwise the record takes ownership of the reservation until CompleteNativeFreeAim
        /// spends or refunds it.
        /// </summary>
        private static void QueueNativeFreeAim(
            MoveTransform move,
            Unit shooter,
            RangeWeapon weapon,
            GameObject projectile,
            ArcherQuiver.DrawReservation reservation)
        {
            if (move == null || shooter == null || weapon == null || projectile == null) return;

            FreeAimArrows.Remove(move);
            if (reservation != null) reservation.HandedOff = true;
            FreeAimArrows.Add(move, new NativeFreeAimArrow
            {
                Shooter = shooter,
                Weapon = weapon,
                Projectile = projectile,
                DrawReservation = reservation
            });
        }

        /// <summary>
        /// A context abort releases the reservation through the context. Only a request with no
        /// context refunds its own reservation, and a null request does nothing.
        /// </summary>
        private static void FinishAborted(TrajectoryRequest request)
        {
            if (request != null && request.LaunchContext != null)
            {
                request.LaunchContext.Abort();
            }
            else if (request != null)
            {
                ArcherQuiver.RefundDraw(request.DrawReservation);
            }
        }

        /// <summary>
        /// Stops the arrow, clears its embedded-lifetime tag and disables it. A pooled projectile
        /// is returned to its pool; otherwise the ProjectileHit's object, which may be a parent of
        /// the MoveTransform, is destroyed. With no ProjectileHit, only the MoveTransform's object
        /// is destroyed.
        /// </summary>
        private static void CancelProjectile(MoveTransform move)
        {
            if (move == null) return;
            move.velocity = Vector3.zero;
            ProjectileHit hit = move.GetComponentInParent<ProjectileHit>();
            if (hit != null)
            {
                EmbeddedArrowLifetime.ClearProjectile(hit);
                hit.DisableProjectile();
                // Respect pooled lifecycle when construction Prefix aborts.
                if (hit.IsManagedByPool && hit.ReleaseSelf != null) hit.ReleaseSelf();
                else UnityEngine.Object.Destroy(hit.gameObject);
            }
            else
            {
                UnityEngine.Object.Destroy(move.gameObject);
            }
        }
        /// <summary>
        /// Pending trajectory rewrites keyed by MoveTransform, consumed by ApplyPending. Weak keys
        /// let an entry disappear when its component is destroyed, but pooled components live on,
        /// which is why Postfix clears stale entries.
        /// </summary>
        private static readonly ConditionalWeakTable<MoveTransform, TrajectoryRequest> Requests =
            new ConditionalWeakTable<MoveTransform, TrajectoryRequest>();
        /// <summary>
        /// Free-aim shots whose reserved arrow is spent or refunded once velocity is initialised.
        /// </summary>
        private static readonly ConditionalWeakTable<MoveTransform, NativeFreeAimArrow> FreeAimArrows =
            new ConditionalWeakTable<MoveTransform, NativeFreeAimArrow>();
        /// <summary>
        /// Planned launch speeds for non-finite volley archers, applied once by
        /// ApplyNativeSalvoSpeed.
        /// </summary>
        private static readonly ConditionalWeakTable<MoveTransform, NativeSalvoSpeed> NativeSalvoSpeeds =
            new ConditionalWeakTable<MoveTransform, NativeSalvoSpeed>();
        /// <summary>
        /// One guided-shot roll per ProjectileHit, looked up again so a repeated spawn postfix
        /// reuses it.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileHit, ElfProjectileRoll> ElfRolls =
            new ConditionalWeakTable<ProjectileHit, ElfProjectileRoll>();
        /// <summary>
        /// Strong copy of the roll keys, existing only so ResetElfRolls can enumerate them.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<ProjectileHit> ElfRollHits =
            new System.Collections.Generic.HashSet<ProjectileHit>();
        /// <summary>
        /// Shared by every roll and always sampled under its own lock.
        /// </summary>
        private static readonly System.Random ElfRandom = new System.Random();
        /// <summary>
        /// AccessTools.Field returns null when the private field is absent, and the callers treat
        /// that as velocity never being known to be initialised.
        /// </summary>
        private static readonly FieldInfo VelocityInitializedField =
            AccessTools.Field(typeof(MoveTransform), "velocityInitialized");
}
