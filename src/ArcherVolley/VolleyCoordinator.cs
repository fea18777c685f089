/*
 * Coordinates volleys for computer-controlled archer formations. Update sheds melee members,
 * rescans targets every 0.2 s, plans a volley once the formation's next-volley time arrives, and
 * releases each planned shot at its own timestamp through the bow's native DelayShoot coroutine.
 * The static entry points let Harmony hooks queue shots and report draw start, draw finish and
 * projectile launch or abort back into the per-formation state, which is keyed by formation
 * StableId. After the configured number of completed volleys the native weapon logic takes over,
 * with its cooldown counters preset. Resets and battle end refund outstanding draw reservations
 * and bump a launch generation counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    // Plans one arrow per friendly archer in a formation, then releases it
    // through the weapon's native DelayShoot coroutine so animation, SFX,
    // arrow pool behavior, and projectile data remain native.
    internal sealed partial class VolleyCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Shared wind-up length for a formation's draw, in seconds.
        /// </summary>
        private const float SharedWindupSeconds = 0.35f;
        /// <summary>
        /// Upper bound of the random per-shot release stagger that SampleReleaseDelay produces.
        /// </summary>
        private const double MaximumReleaseDelaySeconds = 0.20;
        /// <summary>
        /// How long engagement state survives without a fresh sighting before Update drops the
        /// engagement target and member targets.
        /// </summary>
        private const float EngagementGraceSeconds = 8f;
        /// <summary>
        /// One archer's planned arrow within a volley, holding its bow, its target, its aim data
        /// and its release state.
        /// </summary>
        private sealed class VolleyShot
        {
            internal Unit Unit;
            internal WeaponHandler Handler;
            /// <summary>
            /// Set at planning time and replaced in ReleaseShot by the bow found at release,
            /// because the unit's weapon may differ by then.
            /// </summary>
            internal RangeWeapon Weapon;
            internal WeaponHandler.ForceWeapon ForceWeapon;
            internal Rigidbody Target;
            /// <summary>
            /// Horizontal offset added to the aim point, drawn from SampleVolleyOffset so arrows
            /// spread over a disk instead of stacking.
            /// </summary>
            internal Vector3 DispersionOffset;
            internal Vector3 PlannedArrivalDirection;
            internal float PlannedFlightSeconds;
            /// <summary>
            /// Time.time at or after which Update releases this shot.
            /// </summary>
            internal float ReleaseAt;
            /// <summary>
            /// Set before any release work is done, so a shot whose release fails is still counted
            /// as started and is never retried.
            /// </summary>
            internal bool ReleaseStarted;
            /// <summary>
            /// Arrow reservation refunded if the shot is cancelled, and nulled afterward so the
            /// same reservation is not refunded twice.
            /// </summary>
            internal ArcherQuiver.DrawReservation DrawReservation;
        }

        /// <summary>
        /// One planned volley: its shots, the shared arc root and the identity token that draw and
        /// launch notifications are matched against.
        /// </summary>
        private sealed class PlannedVolley
        {
            /// <summary>
            /// No shot of this volley is released before this time, even if its own ReleaseAt has
            /// passed.
            /// </summary>
            internal float SignalAt;
            internal BallisticArcSolver.ArcRoot Root;
            /// <summary>
            /// A fresh object per plan. Its identity tells notifications that belong to this plan
            /// apart from those of a plan that was already discarded.
            /// </summary>
            internal readonly object PlanToken = new object();
            /// <summary>
            /// Units whose release began. NotifyDrawFinished confirms a completed release only for
            /// units in this set.
            /// </summary>
            internal readonly HashSet<Unit> ReleaseStartedUnits = new HashSet<Unit>();
            internal readonly Dictionary<Unit, VolleyShot> ShotsByUnit = new Dictionary<Unit, VolleyShot>();
            internal readonly List<VolleyShot> Shots = new List<VolleyShot>();
            /// <summary>
            /// Set once a draw of this plan finishes as launched. It is passed to the
            /// completed-volley check before CompletedVolleys is incremented.
            /// </summary>
            internal bool HasCompletedRelease;
        }

        /// <summary>
        /// The last managed release per unit. PrepareNativeHandoff reads it to carry elapsed time
        /// into the native cooldown once the formation switches to fire-at-will.
        /// </summary>
        private sealed class ManagedLaunch
        {
            internal Weapon Weapon;
            internal float ReleasedAt;
            /// <summary>
            /// True once the native cooldown counters were written for this launch, which prevents
            /// a second write at handoff.
            /// </summary>
            internal bool CooldownStamped;
        }

        /// <summary>
        /// Per-formation coordination state. It lives in _formations and persists across volleys
        /// until a reset, battle end or destroy.
        /// </summary>
        private sealed class FormationState
        {
            internal Rigidbody EngagementTarget;
            internal bool HasEngagement;
            internal float LastEngagementAt;
            /// <summary>
            /// Throttles RefreshFormationTargets to once every 0.20 s per formation.
            /// </summary>
            internal float NextTargetScanAt;
            internal float NextVolleyTime;
            /// <summary>
            /// Latest valid target each member reported. It is the fallback pool for
            /// GetEngagementTarget.
            /// </summary>
            internal readonly Dictionary<Unit, Rigidbody> MemberTargets = new Dictionary<Unit, Rigidbody>();
            /// <summary>
            /// Units with a draw in progress. Because the set rejects duplicates, ActiveDraws
            /// counts each unit once however often a draw start is reported.
            /// </summary>
            internal readonly HashSet<Unit> DrawingUnits = new HashSet<Unit>();
            /// <summary>
            /// Count of in-progress draws. Completion of the current volley and status changes wait
            /// for it to reach zero.
            /// </summary>
            internal int ActiveDraws;
            internal readonly Dictionary<Unit, ManagedLaunch> LastManagedLaunches = new Dictionary<Unit, ManagedLaunch>();
            internal int CompletedVolleys;
            /// <summary>
            /// Set once a representative member has been classified. Until then IsArtemisFormation
            /// is just the default false.
            /// </summary>
            internal bool HasUnitClassification;
            /// <summary>
            /// Artemis formations never switch to fire-at-will (see CanUseFireAtWill).
            /// </summary>
            internal bool IsArtemisFormation;
            /// <summary>
            /// The volley currently being released, or null between volleys.
            /// </summary>
            internal PlannedVolley Current;
        }

        /// <summary>
        /// The reflection handles below are null when the named member is absent.
        /// </summary>
        private static readonly FieldInfo HandlerUnitField = AccessTools.Field(typeof(WeaponHandler), "unit");
        private static readonly System.Random DispersionRandom = new System.Random();
        /// <summary>
        /// Formation state keyed by ArcherFormation.StableId.
        /// </summary>
        private readonly Dictionary<int, FormationState> _formations = new Dictionary<int, FormationState>();
        private static readonly FieldInfo MainRigField = AccessTools.Field(typeof(DataHandler), "mainRig");
        private static readonly FieldInfo TargetMainRigField = AccessTools.Field(typeof(DataHandler), "targetMainRig");
        private static readonly FieldInfo TargetDataField = AccessTools.Field(typeof(DataHandler), "targetData");
        private static readonly FieldInfo SpawnDelayCounterField = AccessTools.Field(typeof(RangeWeapon), "spawnDelayCounter");
        private static readonly FieldInfo SpawnDelayField = AccessTools.Field(typeof(RangeWeapon), "spawnDelay");
        /// <summary>
        /// Picks DelayShoot by its exact (Vector3, Rigidbody, Vector3) signature, so an overload
        /// with other parameters is never matched.
        /// </summary>
        private static readonly MethodInfo DelayShootMethod = AccessTools.GetDeclaredMethods(typeof(RangeWeapon))
            .FirstOrDefault(method => method.Name == "DelayShoot"
                && method.GetParameters().Length == 3
                && method.GetParameters()[0].ParameterType == typeof(Vector3)
                && method.GetParameters()[1].ParameterType == typeof(Rigidbody)
                && method.GetParameters()[2].ParameterType == typeof(Vector3));
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Every static entry point returns early while it
        /// is null.
        /// </summary>
        private static VolleyCoordinator _instance;
        /// <summary>
        /// Incremented on every reset and at battle end, so a value read through LaunchGeneration
        /// before that point no longer matches afterward.
        /// </summary>
        private static int _launchGeneration;
        /// <summary>
        /// Radius is 5% of horizontal range clamped to [0.8, 4]: range 10 gives 0.8, range 40 gives
        /// 2, and range 100 gives 4.
        /// </summary>
        internal static float GetDispersionRadius(float horizontalRange)
        {
            return Mathf.Clamp(horizontalRange * 0.05f, 0.8f, 4f);
        }

        /// <summary>
        /// Maps two samples in [0, 1] to a point on a flat disk of the dispersion radius.
        /// Out-of-range samples are clamped first.
        /// </summary>
        internal static Vector3 SampleHorizontalDisk(float horizontalRange, double radialSample, double angleSample)
        {
            double radiusSample = Math.Max(0.0, Math.Min(1.0, radialSample));
            double angle = Math.Max(0.0, Math.Min(1.0, angleSample)) * Math.PI * 2.0;
            // The square root spreads points evenly over the disk's area instead of crowding the
            // center. With radius 2 and radialSample 0.25 the point lies at 2 × 0.5 = 1.
            float radius = GetDispersionRadius(horizontalRange) * (float)Math.Sqrt(radiusSample);
            // angleSample 0.25 gives an angle of π/2, so the offset points along +z. y is always
            // zero, keeping the offset horizontal.
            return new Vector3(
                radius * (float)Math.Cos(angle),
                0f,
                radius * (float)Math.Sin(angle));
        }

        /// <summary>
        /// Draws two samples, the radial one first, then the angle. A null sampler gives no offset.
        /// </summary>
        internal static Vector3 SampleVolleyOffset(BallisticArcSolver.ArcRoot root, float horizontalRange, Func<double> randomSample)
        {
            if (randomSample == null)
            {
                return Vector3.zero;
            }
            return SampleHorizontalDisk(horizontalRange, randomSample(), randomSample());
        }

        /// <summary>
        /// Maps one sample to a stagger of 0 to 0.20 s. For example, 0.5 gives 0.10 s, while NaN,
        /// infinity or a null sampler give 0.
        /// </summary>
        internal static float SampleReleaseDelay(Func<double> randomSample)
        {
            if (randomSample == null)
            {
                return 0f;
            }

            double sample = randomSample();
            if (double.IsNaN(sample) || double.IsInfinity(sample))
            {
                sample = 0.0;
            }

            double clamped = Math.Max(0.0, Math.Min(1.0, sample));
            return (float)(clamped * MaximumReleaseDelaySeconds);
        }

        /// <summary>
        /// Full reset that also resyncs the formation registry.
        /// </summary>
        internal static void ResetFormations()
        {
            ResetInternal(true);
        }

        /// <summary>
        /// Ends the battle without touching the registry. Every shot of a current plan has its
        /// reservation refunded and its volley pose cleared, then all formation state and all torso
        /// poses are dropped.
        /// </summary>
        internal static void OnBattleEnded()
        {
            // The generation is bumped even with no live instance.
            _launchGeneration++;
            if (_instance == null)
            {
                return;
            }

            foreach (FormationState state in _instance._formations.Values)
            {
                if (state.Current != null)
                {
                    foreach (VolleyShot shot in state.Current.Shots)
                    {
                        ArcherQuiver.RefundDraw(shot.DrawReservation);
                        ClearDecision(shot.Weapon);
                    }
                }
            }
            _instance._formations.Clear();
            ArcherTorsoPose.ClearAll();
        }

        /// <summary>
        /// Scene-level reset that resets the registry without resyncing it.
        /// </summary>
        internal static void ClearSceneState()
        {
            ResetInternal(false);
        }

        /// <summary>
        /// Bumps the generation, refunds every current shot's reservation and clears its pose,
        /// drops all formation state, and then resets the registry with or without resync.
        /// </summary>
        private static void ResetInternal(bool resync)
        {
            _launchGeneration++;
            if (_instance != null)
            {
                foreach (FormationState state in _instance._formations.Values)
                {
                    if (state.Current != null)
                    {
                        foreach (VolleyShot shot in state.Current.Shots)
                        {
                            ArcherQuiver.RefundDraw(shot.DrawReservation);
                            ClearDecision(shot.Weapon);
                        }
                    }
                }
                _instance._formations.Clear();
            }
            if (resync)
            {
                ArcherFormationRegistry.ResetAndResync();
            }
            else
            {
                ArcherFormationRegistry.Reset();
            }
        }

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Per-frame order: sync battle state, shed melee members, yield to fire-at-will when
        /// allowed, rescan targets, release due shots, close a finished volley, and plan the next
        /// one.
        /// </summary>
        private void Update()
        {
            ArcherFormationRegistry.UpdateBattleState();
            if (!ArcherFormationRegistry.BattleActive)
            {
                return;
            }
            float now = Time.time;
            foreach (ArcherFormation currentFormation in ArcherFormationRegistry.GetActiveFormations())
            {
                FormationState currentState = GetFormationState(currentFormation);
                // The removals are collected first because the Members collection cannot be
                // changed while the LINQ query is enumerating it.
                Unit[] revalidatedMelee = currentFormation.Members
                    .Where(ArcherQuiver.IsMelee)
                    .ToArray();
                foreach (Unit meleeUnit in revalidatedMelee)
                {
                    currentFormation.Members.Remove(meleeUnit);
                    currentState.MemberTargets.Remove(meleeUnit);
                    currentState.LastManagedLaunches.Remove(meleeUnit);
                }
                // Once fire-at-will is allowed and no volley is in flight, the formation is left
                // to native firing, and a stale Pending or Scheduled status is reset to Idle.
                if (currentState.Current == null && CanUseFireAtWill(currentState))
                {
                    if (currentFormation.Status == FormationStatus.Pending
                        || currentFormation.Status == FormationStatus.Scheduled)
                    {
                        currentFormation.Status = FormationStatus.Idle;
                    }
                    continue;
                }
                if (now >= currentState.NextTargetScanAt)
                {
                    currentState.NextTargetScanAt = now + 0.20f;
                    RefreshFormationTargets(currentState, currentFormation);
                }

                // Release only the planned shots whose timestamp has arrived.
                // The center may change while those shots are in flight; it is
                // sampled again only for the next full planned volley.
                if (currentState.Current != null)
                {
                    // Only the release loop waits for SignalAt. The completion check below runs
                    // every frame.
                    if (now >= currentState.Current.SignalAt)
                    foreach (VolleyShot shot in currentState.Current.Shots)
                    {
                        if (!shot.ReleaseStarted && now >= shot.ReleaseAt)
                        {
                            ReleaseShot(currentState, currentFormation, currentState.Current, shot);
                        }
                    }

                    // A volley closes only when every shot has started release and no draw is
                    // still in progress. Current is cleared even when the completed-volley check
                    // refuses to count it.
                    if (currentState.Current.Shots.All(shot => shot.ReleaseStarted)
                        && currentState.ActiveDraws == 0)
                    {
                        if (VolleyLimitRules.IsCompletedNonemptyVolley(
                            currentState.Current.Shots.Count > 0,
                            currentState.Current.HasCompletedRelease,
                            currentState.Current.Shots.All(shot => shot.ReleaseStarted),
                            currentState.ActiveDraws))
                        {
                            currentState.CompletedVolleys++;
                        }
                        currentState.Current = null;
                        if (currentFormation.Status == FormationStatus.Scheduled)
                        {
                            currentFormation.Status = FormationStatus.Idle;
                        }
                    }
                }

                // Plans only when no volley is current and fire-at-will is not yet allowed.
                if (currentState.Current == null && !CanUseFireAtWill(currentState))
                {
                    // With no engagement, or more than 8 s since the last one, all targets are
                    // dropped and pending status returns to Idle.
                    if (!currentState.HasEngagement || now - currentState.LastEngagementAt > EngagementGraceSeconds)
                    {
                        currentState.HasEngagement = false;
                        currentState.EngagementTarget = null;
                        currentState.MemberTargets.Clear();
                        if (currentFormation.Status == FormationStatus.Pending
                            || currentFormation.Status == FormationStatus.Scheduled)
                        {
                            currentFormation.Status = FormationStatus.Idle;
                        }
                    }
                    else
                    {
                        // A snapshot of the keys, so entries can be removed during the loop.
                        foreach (Unit unit in currentState.MemberTargets.Keys.ToArray())
                        {
                            if (!IsValidTarget(currentState.MemberTargets[unit], currentFormation.Team))
                            {
                                currentState.MemberTargets.Remove(unit);
                            }
                        }
                        if (!IsValidTarget(currentState.EngagementTarget, currentFormation.Team))
                        {
                            currentState.EngagementTarget = GetEngagementTarget(currentState, currentFormation.Team);
                        }
                        // PlanVolley runs only after the scheduled NextVolleyTime.
                        if (now >= currentState.NextVolleyTime)
                        {
                            PlanVolley(currentState, currentFormation, now);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the state on first use. It classifies the formation once, from the candidate or
        /// else the first non-null member, and retries on later calls while no member is available.
        /// </summary>
        private FormationState GetFormationState(ArcherFormation formation, Unit candidate = null)
        {
            FormationState state;
            if (!_formations.TryGetValue(formation.StableId, out state))
            {
                state = new FormationState();
                _formations.Add(formation.StableId, state);
            }
            if (!state.HasUnitClassification)
            {
                Unit representative = candidate;
                if (representative == null)
                {
                    representative = formation.Members.FirstOrDefault(member => member != null);
                }
                if (representative != null)
                {
                    state.IsArtemisFormation = ArcherIdentity.IsArtemis(representative);
                    state.HasUnitClassification = true;
                }
            }
            return state;
        }

        internal static int LaunchGeneration
        {
            get { return _launchGeneration; }
        }

        /// <summary>
        /// Called in place of a native shot. True keeps the archer under volley management and
        /// false leaves the shot to the native path.
        /// </summary>
        internal static bool TryQueue(WeaponHandler handler, Vector3 position, Rigidbody target,
            Vector3 forceDirection, WeaponHandler.ForceWeapon forceWeapon)
        {
            if (_instance == null)
            {
                return false;
            }
            ArcherFormationRegistry.UpdateBattleState();
            if (!ArcherFormationRegistry.BattleActive)
            {
                return false;
            }
            // The owning unit is read from the handler's private unit field. A missing handler or
            // field means the shot is not managed.
            Unit unit = handler == null || HandlerUnitField == null
                ? null
                : HandlerUnitField.GetValue(handler) as Unit;
            if (!ArcherIdentity.IsVolleyArcher(unit) || !IsAiControlled(unit)
                || !BattleOrders.CanVolley(unit) || BattleOrders.IsBroken(unit))
            {
                return false;
            }
            // An ordered target replaces the weapon's own pick, using that unit's main rig.
            Unit ordered = BattleOrders.OverrideTarget(unit, target == null ? null : target.GetComponentInParent<Unit>());
            if (ordered != null)
            {
                target = GetMainRig(ordered);
            }
            ArcherFormation formation = ArcherFormationRegistry.GetFormation(unit);
            // Archers with no formation are suppressed or left native according to the registry's
            // rule.
            if (formation == null)
            {
                return ArcherFormationRegistry.ShouldSuppressUnassigned(unit);
            }

            FormationState state = _instance.GetFormationState(formation, unit);
            // Once the scheduled volleys have completed, the native weapon owns
            // target selection and timing again. A destroyed handoff target also
            // remains native instead of being pulled back into a managed volley.
            if (CanUseFireAtWill(state))
            {
                if (formation.Status == FormationStatus.Pending
                    || formation.Status == FormationStatus.Scheduled)
                {
                    formation.Status = FormationStatus.Idle;
                }
                PrepareNativeHandoff(state, unit, handler);
                return false;
            }

            // A valid target refreshes the engagement. The shared engagement target is replaced
            // only when it is missing, invalid or older than the grace period.
            if (IsValidTarget(target, unit.Team))
            {
                state.MemberTargets[unit] = target;
                if (!state.HasEngagement
                    || !IsValidTarget(state.EngagementTarget, formation.Team)
                    || Time.time - state.LastEngagementAt > EngagementGraceSeconds)
                {
                    state.EngagementTarget = target;
                }
                state.HasEngagement = true;
                state.LastEngagementAt = Time.time;
                formation.Status = FormationStatus.Pending;
            }
            // Every formation member remains managed even during the initial
            // detection delay, so the shared interception plan cannot be
            // bypassed by an individually "ready" archer.
            return true;
        }

        /// <summary>
        /// Collects each member's tracked target while it is within attack range. Members without
        /// an AI bow, without a tracked target or with an invalid ordered target are skipped.
        /// </summary>
        private static void RefreshFormationTargets(FormationState state, ArcherFormation formation)
        {
            bool sawAnyManagedMember = false;
            foreach (Unit unit in formation.Members)
            {
                WeaponHandler handler;
                RangeWeapon weapon;
                WeaponHandler.ForceWeapon forceWeapon;
                Rigidbody target;
                if (TryGetAiBow(unit, out handler, out weapon, out forceWeapon)
                    && TryGetInRangeTrackedTarget(unit, formation.Team, out target))
                {
                    Unit orderedTarget = BattleOrders.OverrideTarget(unit, target == null ? null : target.GetComponentInParent<Unit>());
                    if (orderedTarget != null)
                    {
                        target = GetMainRig(orderedTarget);
                    }
                    if (!IsValidTarget(target, formation.Team))
                    {
                        continue;
                    }
                    state.MemberTargets[unit] = target;
                    // Unlike TryQueue, this scan replaces the engagement target only when it is
                    // invalid, never because of age.
                    if (!state.HasEngagement || !IsValidTarget(state.EngagementTarget, formation.Team))
                    {
                        state.EngagementTarget = target;
                    }
                    state.HasEngagement = true;
                    sawAnyManagedMember = true;
                }
            }
            // LastEngagementAt advances only when at least one member reported a valid target.
            if (sawAnyManagedMember)
            {
                state.LastEngagementAt = Time.time;
                // Pending marks a formation that has targets but is still waiting out its volley
                // interval.
                if (state.Current == null && Time.time < state.NextVolleyTime)
                {
                    formation.Status = FormationStatus.Pending;
                }
            }
        }

        /// <summary>
        /// Succeeds only when the unit's tracked target rig is a valid enemy, its Unit's data is
        /// the same object as the tracked target data, and it lies within attack distance on the
        /// horizontal plane.
        /// </summary>
        private static bool TryGetInRangeTrackedTarget(Unit unit, Team ownTeam, out Rigidbody target)
        {
            target = null;
            if (unit == null || unit.data == null
                || TargetMainRigField == null
                || TargetDataField == null)
            {
                return false;
            }
            Rigidbody candidate = TargetMainRigField.GetValue(unit.data) as Rigidbody;
            if (!IsValidTarget(candidate, ownTeam))
            {
                return false;
            }
            Unit candidateUnit = candidate.GetComponentInParent<Unit>();
            object trackedData = TargetDataField.GetValue(unit.data);
            if (candidateUnit == null || trackedData == null || trackedData != candidateUnit.data)
            {
                return false;
            }
            Rigidbody ownRig = MainRigField.GetValue(unit.data) as Rigidbody;
            // Range is measured from the hip, falling back to the main rig and then to the
            // transform.
            Vector3 origin = unit.Hip != null
                ? unit.Hip.position
                : (ownRig != null ? ownRig.position : unit.transform.position);
            Vector3 flat = candidate.position - origin;
            flat.y = 0f;
            // Squared distances avoid a square root. For example, range 30 with a flat offset of
            // (20, 25) gives 1025 > 900, which is out of range. A negative attack distance is
            // treated as 0.
            float range = Mathf.Max(0f, unit.m_AttackDistance);
            if (flat.sqrMagnitude > range * range)
            {
                return false;
            }
            target = candidate;
            return true;
        }

        /// <summary>
        /// Releases one planned shot. Every failure path refunds the draw and clears the pose, so
        /// no reservation outlives a shot that never fires.
        /// </summary>
        private static void ReleaseShot(FormationState state, ArcherFormation formation, PlannedVolley volley, VolleyShot shot)
        {
            shot.ReleaseStarted = true;
            volley.ReleaseStartedUnits.Add(shot.Unit);
            RangeWeapon draftedWeapon = shot.Weapon;
            WeaponHandler handler;
            RangeWeapon releaseWeapon;
            WeaponHandler.ForceWeapon forceWeapon;
            // The bow is fetched again because the unit may have died, switched weapons or lost
            // eligibility since planning.
            if (!TryGetAiBow(shot.Unit, out handler, out releaseWeapon, out forceWeapon))
            {
                CancelShotDraw(formation, shot);
                ClearDecision(draftedWeapon);
                return;
            }
            shot.Handler = handler;
            shot.Weapon = releaseWeapon;
            shot.ForceWeapon = forceWeapon;

            Rigidbody target = shot.Target;
            // If the planned target died, the shot is retargeted to the engagement target, or to
            // the first valid member target when that is gone too.
            if (!IsValidTarget(target, formation.Team))
            {
                target = GetEngagementTarget(state, formation.Team);
                if (target == null)
                {
                    CancelShotDraw(formation, shot);
                    ClearDecision(shot.Weapon);
                    return;
                }
                shot.Target = target;
            }
            Vector3 direction;
            if (!ArcherBowAim.TryGetCommittedDirection(
                    shot.Weapon, target, volley.Root, shot.DispersionOffset, out direction)
                || !ArcherBowAim.TryGetMuzzlePosition(shot.Weapon, out Vector3 muzzle))
            {
                CancelShotDraw(formation, shot);
                ClearDecision(shot.Weapon);
                return;
            }
            // The root, direction and dispersion are committed and the torso pose is set before
            // the native coroutine starts, so the shot follows the planned aim.
            ArcherBowAim.CommitVolleyRoot(shot.Weapon, target, volley.Root, direction, shot.DispersionOffset);
            ArcherTorsoPose.SetVolleyPose(shot.Weapon, target, direction);
            if (!StartNativeShot(shot, formation, volley.Root, muzzle, direction, volley.PlanToken))
            {
                CancelShotDraw(formation, shot);
                Testudo.HopliteShieldAimController.NotifyVolleyShotAborted(volley.PlanToken, shot.Unit);
                ClearDecision(shot.Weapon);
                // Holding marks a formation whose native shot could not start.
                formation.Status = FormationStatus.Holding;
                return;
            }
            Testudo.HopliteShieldAimController.NotifyVolleyShotLaunched(volley.PlanToken, shot.Unit);
        }

        /// <summary>
        /// Returns false when a reflection handle, the shot, weapon or target is missing, or when
        /// the direction is near zero (squared length under 0.001).
        /// </summary>
        private static bool StartNativeShot(VolleyShot shot, ArcherFormation formation, BallisticArcSolver.ArcRoot root,
            Vector3 muzzle, Vector3 direction, object planToken)
        {
            if (DelayShootMethod == null || SpawnDelayCounterField == null || SpawnDelayField == null
                || shot == null || shot.Weapon == null || shot.Target == null
                || direction.sqrMagnitude < 0.001f)
            {
                return false;
            }
            try
            {
                // The original RangeWeapon.Shoot owns projectile creation, spawn delay,
                // SFX, pooled arrow reuse, and sniper zoom. Bypass only its target scanner.
                SpawnDelayCounterField.SetValue(shot.Weapon, SpawnDelayField.GetValue(shot.Weapon));
                if (shot.DrawReservation != null)
                {
                    // The reservation is bound to the bow actually firing, which may differ from
                    // the one drafted at planning.
                    shot.DrawReservation.Weapon = shot.Weapon;
                }
                var launchContext = new VolleyLaunchContext(shot.Handler, shot.Target, root)
                {
                    Weapon = shot.Weapon,
                    PoseWeapon = shot.Weapon,
                    FormationStableId = formation.StableId,
                    Unit = shot.Unit,
                    PlanToken = planToken,
                    DrawReservation = shot.DrawReservation,
                    DrawStarted = shot.DrawReservation != null,
                    LaunchDirection = direction.normalized,
                    TargetPosition = shot.Target.position,
                    TargetVelocity = shot.Target.velocity,
                    DispersionOffset = shot.DispersionOffset
                };
                // With no configured speed the launch uses 35. A configured value is clamped to
                // [10, 150], so 200 becomes 150.
                launchContext.LaunchSpeed = ArcherConfig.FixedSpeed == null
                    ? ArcherConfig.DefaultArrowSpeed
                    : Mathf.Clamp(ArcherConfig.FixedSpeed.Value, 10f, 150f);
                // The context is active only inside this scope. Unity's StartCoroutine runs the
                // routine up to its first yield immediately, so that part still runs inside the
                // scope.
                using (VolleyLaunchContext.Enter(launchContext))
                {
                    IEnumerator routine = DelayShootMethod.Invoke(shot.Weapon,
                        new object[] { muzzle, shot.Target, direction.normalized }) as IEnumerator;
                    if (routine == null)
                    {
                        return false;
                    }
                    shot.Weapon.StartCoroutine(routine);
                }
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        private static void CancelShotDraw(ArcherFormation formation, VolleyShot shot)
        {
            if (shot == null || shot.DrawReservation == null)
            {
                return;
            }
            ArcherQuiver.RefundDraw(shot.DrawReservation);
            shot.DrawReservation = null;
            // With no formation the id is -1, which reaches the formation only if a formation uses
            // that id.
            NotifyDrawFinished(formation == null ? -1 : formation.StableId, shot.Unit, false);
        }

        /// <summary>
        /// Fills the handler, the ranged weapon and which hand holds it. It succeeds only for a
        /// living, active, AI-controlled volley archer that is not melee, can volley and is not
        /// broken.
        /// </summary>
        private static bool TryGetAiBow(Unit unit, out WeaponHandler handler, out RangeWeapon weapon, out WeaponHandler.ForceWeapon forceWeapon)
        {
            handler = null;
            weapon = null;
            forceWeapon = WeaponHandler.ForceWeapon.both;
            if (!IsAiControlled(unit) || !unit.gameObject.activeInHierarchy || unit.dead
                || (unit.data != null && unit.data.Dead)
                || !ArcherIdentity.IsVolleyArcher(unit) || ArcherQuiver.IsMelee(unit)
                || !BattleOrders.CanVolley(unit) || BattleOrders.IsBroken(unit))
            {
                return false;
            }
            handler = unit.WeaponHandler;
            if (handler == null)
            {
                // Falls back to a search that includes inactive children, but the handler's object
                // must still be active to pass the next check.
                handler = unit.GetComponentInChildren<WeaponHandler>(true);
            }
            if (handler == null || !handler.gameObject.activeInHierarchy)
            {
                return false;
            }
            // The right hand wins when both hands hold ranged weapons. forceWeapon stays both on
            // failure.
            weapon = handler.rightWeapon as RangeWeapon;
            if (weapon != null)
            {
                forceWeapon = WeaponHandler.ForceWeapon.rightWeapon;
            }
            else
            {
                weapon = handler.leftWeapon as RangeWeapon;
                if (weapon != null)
                {
                    forceWeapon = WeaponHandler.ForceWeapon.leftWeapon;
                }
            }
            return weapon != null && weapon.gameObject.activeInHierarchy && !ArcherQuiver.IsMelee(unit);
        }

        /// <summary>
        /// Possessed and remotely controlled units are never managed.
        /// </summary>
        private static bool IsAiControlled(Unit unit)
        {
            return unit != null && unit.api != null && !unit.api.IsPossessed && !unit.IsRemotelyControlled;
        }

        private static Rigidbody GetMainRig(Unit unit)
        {
            return unit == null || unit.data == null || MainRigField == null
                ? null
                : MainRigField.GetValue(unit.data) as Rigidbody;
        }

        /// <summary>
        /// A valid target is an active rigidbody whose parent Unit is active, alive, has data and
        /// belongs to another team.
        /// </summary>
        private static bool IsValidTarget(Rigidbody target, Team ownTeam)
        {
            if (target == null || !target.gameObject.activeInHierarchy)
            {
                return false;
            }
            Unit targetUnit = target.GetComponentInParent<Unit>();
            return targetUnit != null && targetUnit.gameObject.activeInHierarchy
                && !targetUnit.dead && targetUnit.data != null && !targetUnit.data.Dead
                && targetUnit.Team != ownTeam;
        }

        /// <summary>
        /// Keeps the current engagement target while valid. Otherwise it takes the first valid
        /// member target in dictionary order, which may be null and is stored either way.
        /// </summary>
        private static Rigidbody GetEngagementTarget(FormationState state, Team team)
        {
            if (IsValidTarget(state.EngagementTarget, team))
            {
                return state.EngagementTarget;
            }
            state.EngagementTarget = state.MemberTargets.Values.FirstOrDefault(target => IsValidTarget(target, team));
            return state.EngagementTarget;
        }

        private static void ClearDecision(RangeWeapon weapon)
        {
            if (weapon != null)
            {
                ArcherTorsoPose.ClearVolleyPose(weapon);
            }
        }

        /// <summary>
        /// A launched projectile ends the volley pose for that bow.
        /// </summary>
        internal static void NotifyProjectileLaunched(RangeWeapon weapon, Rigidbody target)
        {
            if (weapon != null)
            {
                ArcherTorsoPose.ClearVolleyPose(weapon);
            }
        }

        /// <summary>
        /// Ignores unknown formations instead of creating state, per the comment below. A repeated
        /// start for the same unit is ignored, and the first one marks the formation Scheduled.
        /// </summary>
        internal static void NotifyDrawStarted(int formationStableId, Unit unit)
        {
            if (_instance == null)
            {
                return;
            }
            // Field-spawned units can instantiate their weapons before the
            // one-time setup delay elapses. Never create formation state or
            // load scene configuration from inside a native Harmony prefix.
            if (unit == null)
            {
                return;
            }
            FormationState state;
            if (!_instance._formations.TryGetValue(formationStableId, out state))
            {
                return;
            }
            if (!state.DrawingUnits.Add(unit))
            {
                return;
            }
            state.ActiveDraws++;
            ArcherFormation formation = ArcherFormationRegistry.GetActiveFormations()
                .FirstOrDefault(candidate => candidate.StableId == formationStableId);
            if (formation != null)
            {
                formation.Status = FormationStatus.Scheduled;
            }
        }

        /// <summary>
        /// Counts a draw as finished only if it belongs to the current plan and the unit was
        /// drawing. When the draw launched from a started release, it records a managed launch and
        /// marks the volley as having a completed release.
        /// </summary>
        internal static void NotifyDrawFinished(int formationStableId, Unit unit, bool launched, object planToken = null)
        {
            if (_instance == null)
            {
                return;
            }
            FormationState state;
            if (!_instance._formations.TryGetValue(formationStableId, out state))
            {
                return;
            }
            if (ReferenceEquals(unit, null)) return;
            bool currentPlan = VolleyHandoffRules.IsCurrentPlan(
                state.Current == null ? null : state.Current.PlanToken,
                planToken);
            if (!currentPlan) return;
            bool removed = state.DrawingUnits.Remove(unit);
            if (!removed) return;
            // Clamped so ActiveDraws never goes below zero.
            state.ActiveDraws = Mathf.Max(0, state.ActiveDraws - 1);
            VolleyShot releasedShot = null;
            bool releaseStarted = state.Current != null
                && state.Current.ReleaseStartedUnits.Contains(unit)
                && state.Current.ShotsByUnit.TryGetValue(unit, out releasedShot);
            if (VolleyHandoffRules.ConfirmsSpawnedDraw(removed, launched, currentPlan)
                && releaseStarted)
            {
                state.Current.HasCompletedRelease = true;
                RecordManagedLaunch(state, unit, releasedShot.Weapon);
            }
            ArcherFormation formation = ArcherFormationRegistry.GetActiveFormations()
                .FirstOrDefault(candidate => candidate.StableId == formationStableId);
            // Status changes only once no draws remain and no volley is current: Idle after a
            // launch, Holding after an abort.
            if (formation != null && state.ActiveDraws == 0 && state.Current == null)
            {
                formation.Status = launched ? FormationStatus.Idle : FormationStatus.Holding;
            }
        }

        /// <summary>
        /// False until the configured volley limit is reached, and always false for Artemis
        /// formations. After that the limit rules decide, given whether a volley is current and how
        /// many draws are active.
        /// </summary>
        private static bool CanUseFireAtWill(FormationState state)
        {
            if (state == null) return false;
            int limit = ArcherConfig.VolleysBeforeFireAtWillValue;
            if (!VolleyLimitRules.LimitReached(state.CompletedVolleys, limit)) return false;
            if (state.IsArtemisFormation) return false;
            return VolleyLimitRules.CanUseNativeAttack(
                state.CompletedVolleys,
                limit,
                state.Current != null,
                state.ActiveDraws,
                state.IsArtemisFormation);
        }

        /// <summary>
        /// Stores this unit's latest managed release, replacing any earlier one. When the rules
        /// call for it, the native cooldown counters are stamped right away and the launch is
        /// marked so handoff will not stamp it again.
        /// </summary>
        private static void RecordManagedLaunch(FormationState state, Unit unit, Weapon weapon)
        {
            if (state == null || unit == null || weapon == null) return;
            bool limitCooldown = VolleyLimitRules.ShouldStampNativeCooldown(
                ArcherConfig.VolleysBeforeFireAtWillValue,
                state.IsArtemisFormation);
            var launch = new ManagedLaunch
            {
                Weapon = weapon,
                ReleasedAt = Time.time,
                CooldownStamped = limitCooldown
            };
            if (limitCooldown)
            {
                StampNativeAttackCooldown(weapon);
            }
            state.LastManagedLaunches[unit] = launch;
        }

        /// <summary>
        /// At handoff the weapon's cooldown counter carries the time since the last managed
        /// release. This runs only when the launch was not yet stamped and the weapon is still in
        /// one of the handler's hands.
        /// </summary>
        private static void PrepareNativeHandoff(FormationState state, Unit unit, WeaponHandler handler)
        {
            if (state == null || unit == null || handler == null || state.IsArtemisFormation) return;
            ManagedLaunch launch;
            if (!state.LastManagedLaunches.TryGetValue(unit, out launch)
                || launch == null || launch.CooldownStamped || launch.Weapon == null)
            {
                return;
            }
            if (handler.rightWeapon != launch.Weapon && handler.leftWeapon != launch.Weapon)
            {
                return;
            }
            Weapon weapon = launch.Weapon;
            // Elapsed time is scaled by attack speed. For example, 2 s since release with
            // attackSpeedM 1.5 gives 3.
            float elapsed = Mathf.Max(0f, Time.time - launch.ReleasedAt) * Mathf.Max(0f, weapon.attackSpeedM);
            SetNativeCooldownCounters(weapon, elapsed, true);
            launch.CooldownStamped = true;
        }

        private static void StampNativeAttackCooldown(Weapon weapon)
        {
            if (weapon == null) return;
            SetNativeCooldownCounters(weapon, 0f, false);
        }

        /// <summary>
        /// Writes the counter on every non-null child of weaponList and then on the weapon itself,
        /// or on the weapon alone when the list is empty. All of them share one random factor from
        /// [-0.8, 0.2], drawn only when some weapon uses a random cooldown.
        /// </summary>
        private static void SetNativeCooldownCounters(Weapon weapon, float elapsed, bool includeElapsed)
        {
            Weapon[] list = weapon == null ? null : weapon.weaponList;
            bool hasList = list != null && list.Length > 0;
            bool hasRandomCooldown = hasList
                ? list.Any(child => child != null && child.randomCooldown)
                : weapon != null && weapon.randomCooldown;
            // Preload the native Weapon.randomFactor before it is consumed by
            // the subsequent Attack, instead of calling private Combat code here.
            float randomFactor = hasRandomCooldown
                ? UnityEngine.Random.Range(-0.8f, 0.2f)
                : 0f;
            if (!hasList)
            {
                SetNativeCooldownCounter(weapon, randomFactor, elapsed, includeElapsed);
                return;
            }
            foreach (Weapon child in list)
            {
                if (child != null)
                {
                    SetNativeCooldownCounter(child, randomFactor, elapsed, includeElapsed);
                }
            }
            SetNativeCooldownCounter(weapon, randomFactor, elapsed, includeElapsed);
        }

        /// <summary>
        /// The random part is randomFactor × internalCooldown clamped to [-1, 1]. For example, -0.5
        /// × 1.2 gives -0.6, and 0.6 elapsed makes the counter 0.0.
        /// </summary>
        private static void SetNativeCooldownCounter(Weapon weapon, float randomFactor, float elapsed, bool includeElapsed)
        {
            float random = weapon.randomCooldown
                ? Mathf.Clamp(randomFactor * weapon.internalCooldown, -1f, 1f)
                : 0f;
            weapon.internalCounter = random + (includeElapsed ? elapsed : 0f);
        }

        /// <summary>
        /// Reports a declined projectile: it clears the pose, tells the shield controller the shot
        /// was aborted, and closes the draw as not launched for the given plan.
        /// </summary>
        internal static void NotifyProjectileAborted(
            RangeWeapon weapon,
            Rigidbody target,
            int formationStableId,
            Unit unit,
            object planToken = null)
        {
            // This prefix intentionally declines projectile creation. Clear any
            // decision that was recorded but will not actually consume an arrow.
            if (weapon != null)
            {
                ArcherTorsoPose.ClearVolleyPose(weapon);
            }
            Testudo.HopliteShieldAimController.NotifyVolleyShotAborted(planToken, unit);
            NotifyDrawFinished(formationStableId, unit, false, planToken);
        }

        /// <summary>
        /// Only the live instance cleans up, so a stray second coordinator being destroyed leaves
        /// the live state alone. It refunds every current shot's reservation and clears its pose,
        /// then drops all formations.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance != this)
            {
                return;
            }
            foreach (FormationState state in _formations.Values)
            {
                if (state.Current != null)
                {
                    foreach (VolleyShot shot in state.Current.Shots)
                    {
                        ArcherQuiver.RefundDraw(shot.DrawReservation);
                        ClearDecision(shot.Weapon);
                    }
                }
            }
            _formations.Clear();
            _instance = null;
        }
    }
}
