/*
 * Keeps pike units in rank slots during a supported battle and drives their spear poses and
 * corrective motion each physics step. Update syncs the roster on an unscaled-time timer and
 * captures the layout once the roster is stable. FixedUpdate then runs a fixed order. It rebuilds
 * ranks, reconciles assignments and updates group motion and per-member wrap, rally and return
 * state. Next it gathers shaft contacts, which fill each group's tangle list for the tangle
 * planner in the same step. It then plans vacancy hand-offs and applies poses, steering and fine
 * centering. Groups share GroupMotion and VacancyPlan state keyed by group id, and the static
 * helpers reach it through the single live instance.
 */
using System.Collections.Generic;
using ArcherVolley;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace Testudo
{
    // Owns a battle's live formation roster. Roster scans and casualty refill may change it;
    // every FixedUpdate rebuilds compact ranks and reconciles live slot assignments.
    internal sealed partial class PhalanxController : MonoBehaviour
    {
        /// <summary>
        /// Default slot pitch between files and between ranks. The long-front pair below is a
        /// tighter alternative spacing.
        /// </summary>
        private const float ColumnSpacing = 0.72f;
        private const float RankSpacing = 1.05f;
        private const float LongFrontColumnSpacing = 0.68f;
        private const float LongFrontRankSpacing = 0.9f;
        private const float RecruitmentRadius = 3.8f;
        private const float GroupingBand = 0.78f;
        private const float FacingCosine = 0.72f;
        /// <summary>
        /// Roster scan period in unscaled seconds, so scanning keeps running while the game is
        /// paused and FixedUpdate is idle.
        /// </summary>
        private const float ScanInterval = 0.35f;
        private const float EnemyChoiceInterval = 0.14f;
        private const float NativeTargetSampleInterval = 0.1f;
        private const float ShaftContactRefreshInterval = 0.1f;
        /// <summary>
        /// Relaxed shaft-contact refresh periods, used only for quiet formations of at least
        /// LargeShaftRefreshMemberThreshold members. Material changes still refresh at once.
        /// </summary>
        private const float LargeAssemblyShaftRefreshInterval = 0.145f;
        private const float LargeFormationShaftRefreshInterval = 0.17f;
        private const int LargeShaftRefreshMemberThreshold = 32;
        /// <summary>
        /// How long a member stays in its group's shaft "returning" set after the last step that
        /// gave it a reason to be there. This keeps brief flickers from changing the grant set.
        /// </summary>
        private const float ShaftReturnReasonGrace = 0.3f;
        /// <summary>
        /// Minimum game-time gap between tangle re-plans for one group.
        /// </summary>
        private const float TangleScanInterval = 0.1f;
        // Hysteresis keeps borderline sampling jitter from toggling between damped and recovery gains.
        private const float FineCenterEnterDistance = 0.72f;
        /// <summary>
        /// With Enter at 0.72, the damped regime is entered inside 0.72 and left only beyond 0.95.
        /// A distance of 0.8 keeps whichever regime was active.
        /// </summary>
        private const float FineCenterExitDistance = 0.95f;
        private const float FineCenterPositionGain = 1.8f;
        private const float FineCenterDamping = 1.8f;
        private const float FineCenterAcceleration = 1.5f;
        private const float FineCenterImpactSpeedLimit = 2.66875f;
        private const float FineCenterGaitPositionGain = 0.8f;
        private const float FineCenterGaitDamping = 0.18f;
        private const float FineCenterGaitMaximumBoost = 0.42f;
        private const float FineCenterGaitMaximumBrake = 0.3f;
        private const float FineCenterGaitVelocitySmoothSeconds = 0.22f;
        private const float StableSeconds = 0.85f;
        private const float InitialRosterStableSeconds = 0.15f;
        private const float StartupSlotReservationSeconds = 8f;
        private const float DynamicAssignmentInterval = 0.16f;
        private const float StopAtReach = 3.7f;
        private const float PikeStopReachBuffer = 1.3f;
        private const float MarchSpeed = 1.22f;
        private const float TurnRate = 7.9f;
        private const float HeadingDeadband = 25f;
        private const float NewFrontStableSeconds = 1.25f;
        private const float LocalFacingLimit = 24f;
        private const float LocalSlotOffset = 0.45f;
        private const float LocalSideOffset = 0.34f;
        private const float FrontFootworkOffset = 0.3f;
        private const float SlotCorrectionLimit = 1.25f;
        private const float FrontThreatConeCosine = 0.6f; // about +/-53 degrees
        private const float DisplacementDistance = 2.4f;
        private const float DisplacementGraceSeconds = 0.9f;
        private const float KnockdownGraceSeconds = 0.55f;
        private const float HardBreakawayDistance = 6.5f;
        private const float HardBreakawayGraceSeconds = 0.45f;
        private const float WrapMaximumOffset = 5.8f;
        private const float WrapTimeoutSeconds = 7f;
        private const float WrapHomeTolerance = 0.55f;
        private const float WrapCooldownSeconds = 1.1f;
        private const float FallbackSlotCorrectionSpeed = 0.68f;
        private const float FallbackSteeringAcceleration = 1.5f;
        private const float FormationCatchupSpeed = 2.135f;
        /// <summary>
        /// Straggler test in UpdateShaftContactRelief. A unit more than 2.8 ahead of the front
        /// plane and more than 0.72 from its target counts as a far straggler.
        /// </summary>
        private const float FormationCatchupEnterDistance = 2.8f;
        private const float FormationCatchupExitDistance = 0.72f;
        private const float FormationCatchupDisplacementSeconds = 0.18f;
        private const float FormationCatchupPositionGain = 1.8f;
        private const float InitialAssemblyEnterDistance = 0.9f;
        private const float StartupAssemblyWindow = 8f;
        private const float StartupAssemblyMotorWindow = 8f;
        private const float StartupAssemblyDwell = 2f;
        private const float StartupAssemblyRadius = 0.5f;
        private const float StartupAssemblyMotorRadius = 0.28f;
        private const float StartupMotorPostureResponse = 4f;
        private const float InitialAssemblyReachedDistance = 0.62f;
        /// <summary>
        /// Airborne time for which a grounded pose may still be held. After 0.12 s in the air the
        /// value passed is 0.12, which is still inside the 0.18 s grace.
        /// </summary>
        private const float PoseUngroundedGraceSeconds = 0.18f;
        private const float MovementFacingMinimumDistance = 0.12f;
        private const float NativeTurnStopAngle = 30f;
        private const float MinorSlotReturnDistance = 0.95f;
        private const float MinorSlotReturnDelay = 0.3f;
        /// <summary>
        /// Hysteresis pair for the upright return pose of legacy pikes. The larger value is passed
        /// as the enter threshold and the smaller as the exit threshold.
        /// </summary>
        private const float ReturnPoseLongitudinalEnter = 0.65f;
        private const float ReturnPoseLongitudinalExit = 0.35f;
        private const float RankPoseLagRefreshInterval = 0.25f;
        /// <summary>
        /// Vacancy hand-off planning period in game seconds. Between plans, the offsets from the
        /// last plan stay in force.
        /// </summary>
        private const float VacancyPlanInterval = 0.16f;

        /// <summary>
        /// The most recently awakened controller. Every static query reads group and slot data
        /// through it.
        /// </summary>
        private static PhalanxController _instance;
        private static bool _hooksAvailable;
        private float _nextRearBalanceAt;
        private FormationLayout.Layout _layout;
        private bool _battle;
        /// <summary>
        /// Unscaled-time deadline for the next roster scan.
        /// </summary>
        private float _scanAt;
        /// <summary>
        /// Game-time deadline for the next vacancy hand-off plan.
        /// </summary>
        private float _nextVacancyPlanAt;
        private float _nextDynamicAssignmentAt;
        private string _signature;
        private string _lateSignature;

        /// <summary>
        /// True only while a controller exists, a supported battle is running and a layout has been
        /// captured. FixedUpdate does nothing until all three hold.
        /// </summary>
        internal static bool IsActive
        {
            get { return _instance != null && _instance._battle && _instance._layout != null; }
        }

        internal static void SetHooksAvailable(bool available)
        {
            _hooksAvailable = available;
        }

        /// <summary>
        /// True when the unit is grounded, active, holds a slot, and its slot group is active with
        /// at least two active members. Any missing link yields false, so lone or slotless units
        /// are never counted as grouped walkers.
        /// </summary>
        internal static bool IsGroupedWalkingMember(Unit unit)
        {
            return unit != null
                && unit.data != null
                && unit.data.isGrounded
                && ByUnit.TryGetValue(unit, out Member member)
                && IsMemberActive(member)
                && member.Slot != null
                && _instance != null
                && _instance._motion.TryGetValue(member.Slot.GroupId, out GroupMotion motion)
                && motion.GroupActive
                && motion.ActiveMembers.Count >= 2;
        }

        /// <summary>
        /// Auto formation owns a unit only when it is live, not possessed, under no manual order,
        /// and in an active deployment group. That group must also have two or more slots. IsActive
        /// is tested before the first _instance dereference, so _instance is known non-null below.
        /// </summary>
        internal static bool OwnsAutoFormation(Unit unit)
        {
            if (unit == null || !IsActive || IsPossessed(unit) || BattleOrders.HasManualOrder(unit)
                || !ByUnit.TryGetValue(unit, out Member member) || member == null
                || !_instance._motion.TryGetValue(member.DeploymentGroupId, out GroupMotion motion) || !motion.GroupActive)
            {
                return false;
            }

            return _instance._groups.TryGetValue(member.DeploymentGroupId, out List<FormationLayout.Slot> slots)
                && slots != null
                && slots.Count >= 2
                && Live(unit);
        }

        /// <summary>
        /// A later controller replaces an earlier one as the static instance.
        /// </summary>
        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Runs every rendered frame. Leaving a supported battle resets once, guarded by _battle,
        /// so repeated frames outside battle do nothing.
        /// </summary>
        private void Update()
        {
            if (!IsSupportedBattle())
            {
                if (_battle)
                {
                    Reset("battle ended");
                }
                return;
            }

            _battle = true;
            // The scan deadline moves before SyncRoster runs, so a scan runs at most once per
            // ScanInterval.
            if (Time.unscaledTime >= _scanAt)
            {
                _scanAt = Time.unscaledTime + ScanInterval;
                SyncRoster();
            }

            CaptureWhenStable();
            // Late-roster capture only makes sense once a layout exists to extend.
            if (_layout != null)
            {
                CaptureLateRoster();
            }
        }

        /// <summary>
        /// Skips while inactive or paused. The order of steps matters. Ranks and assignments are
        /// rebuilt before group motion reads them. Shaft contact relief fills TangleMembers before
        /// UpdateShaftTangles consumes them. Tangle flags are settled before the pose passes read
        /// them.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsActive || Time.timeScale <= 0f)
            {
                return;
            }

            // Expired casualty-refill entries are dropped first, using game time, so the rank
            // rebuild does not see stale refills.
            CasualtyRefillCatchup.Prune(Time.time);
            RebuildCompactRanks();
            ReconcileLiveAssignments();
            foreach (KeyValuePair<int, List<FormationLayout.Slot>> group in _groups)
            {
                UpdateGroup(group.Key, group.Value);
            }

            foreach (Member member in _members)
            {
                if (!Live(member.Unit))
                {
                    continue;
                }
                if (member.Slot != null)
                {
                    UpdateWrapState(member);
                }
                else
                {
                    UpdateRallyTarget(member);
                }
                UpdateFormationReturnState(member);
            }

            UpdateShaftContactRelief();
            UpdateShaftTangles();
            UpdateVacancyHandoffs();

            // Pose pass for slotted members, walked in slot order. Slots whose member key no
            // longer maps to a live, rigged member are skipped.
            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                if (!_byKey.TryGetValue(slot.MemberKey, out Member member) || !Live(member.Unit) || member.Rig == null)
                {
                    continue;
                }

                bool controlled = IsControlled(member);
                // A tangle pose counts only while the member is still tangle-managed. Otherwise a
                // stale lift flag would keep posing it.
                bool tangle_pose = (member.TangleLiftActive || member.TangleManualLowering) && IsTangleManaged(member);
                // Neither controlled nor tangle-posed: the pose is handed back to the game. The
                // stored gait command is cleared so it cannot be replayed later.
                if ((!controlled && !tangle_pose) || member.Unit.data == null)
                {
                    member.HasPoseGaitCommand = false;
                    member.Rig.ReleasePose();
                    continue;
                }

                // A tangle pose is treated as grounded, so a lifted spear is held even mid-air.
                bool airborne = !tangle_pose && !member.Unit.data.isGrounded;
                if (!airborne)
                {
                    // PoseUngroundedSince uses -1 as its grounded marker. The first airborne step
                    // records the start time, and later steps measure from it.
                    member.PoseUngroundedSince = -1f;
                }
                else if (member.PoseUngroundedSince < 0f)
                {
                    member.PoseUngroundedSince = Time.time;
                }
                float ungrounded_for = airborne ? Time.time - member.PoseUngroundedSince : 0f;

                // An uncontrolled, tangle-posed member keeps looking where it already faces.
                // Otherwise the computed DesiredLook is used.
                Vector3 look = tangle_pose && !controlled ? Facing(member.Unit) : member.DesiredLook;
                // Flank combat needs a live flank target, or forward-combat priority with a live
                // forward target. It is never used while lifting a tangled shaft or returning to
                // formation.
                bool flank_combat = !member.TangleLiftActive && !member.ReturningToFormation
                    && (Live(member.FlankTarget) || (member.ForwardCombatPriority && Live(member.ForwardCombatTarget)));
                bool has_heading = _motion.TryGetValue(slot.GroupId, out GroupMotion motion)
                    && motion != null && motion.Heading.sqrMagnitude >= 0.001f;
                bool wrapping = member.WrapPhase != PhalanxRanks.WrapPhase.Idle;
                bool legacy_pike = StockFormationWeapons.IsPike(member.Unit.unitBlueprint);
                bool return_pose = ShouldUseReturnPose(member, slot, has_heading ? motion : null, legacy_pike);
                float pose_angle = SarissaReturnMath.PoseAngle(return_pose, PhalanxRanks.AngleForAttack(slot.Row, flank_combat));
                // Angle precedence: the tangle lift angle first, then the plain rank angle while
                // manually lowering, then the rank or attack pose angle.
                float angle = member.TangleLiftActive
                    ? member.TangleLiftAngle
                    : member.TangleManualLowering ? PhalanxRanks.AngleForRank(slot.Row) : pose_angle;
                // A legacy pike at 89 degrees or more, outside any tangle handling, counts as
                // upright.
                bool upright_pike = legacy_pike && angle >= 89f && !tangle_pose && !member.TangleManualLowering;

                if (!SarissaPoseMath.ShouldKeepPoseForGait(controlled || tangle_pose || upright_pike, !airborne, ungrounded_for, PoseUngroundedGraceSeconds, upright_pike))
                {
                    member.HasPoseGaitCommand = false;
                    member.Rig.ReleasePose();
                    continue;
                }

                // Group heading is ignored whenever the member has its own reason to face
                // elsewhere, or the group has no usable heading.
                bool keep_own_look = tangle_pose || flank_combat || wrapping || return_pose || !has_heading;
                look = SarissaReturnMath.SelectLegacyPikeHeading(legacy_pike, has_heading ? motion.Heading : Vector3.zero, look, keep_own_look);
                // The gait command stored on the last grounded step is passed with the fresh
                // heading, and the helper chooses between them based on airborne state.
                Vector3 gait_look = SarissaPoseMath.SelectGaitHeading(airborne, member.HasPoseGaitCommand, member.PoseGaitCommandLook, look);
                // Posture is locked for upright pikes, and for controlled pikes in plain formation
                // work: no tangle, lowering, flank fight, wrap or live forward target.
                bool lock_posture = upright_pike
                    || (legacy_pike && controlled && !tangle_pose && !member.TangleManualLowering && !flank_combat && !wrapping
                        && (!member.ForwardCombatPriority || !Live(member.ForwardCombatTarget)));
                bool pike_pose = legacy_pike && (controlled || tangle_pose);
                angle = SarissaPoseMath.SelectGaitAngle(airborne, member.HasPoseGaitCommand, member.PoseGaitCommandAngle, angle);
                member.Rig.ApplyAngle(angle, gait_look, lock_posture, member.Unit.InRangeAttackCooldown > 0f, pike_pose);

                // Tangle poses never become the remembered gait command. Only grounded, non-tangle
                // steps overwrite it.
                if (tangle_pose)
                {
                    member.HasPoseGaitCommand = false;
                }
                else if (!airborne)
                {
                    member.PoseGaitCommandAngle = angle;
                    member.PoseGaitCommandLook = gait_look;
                    member.HasPoseGaitCommand = true;
                }

                // Manual lowering ends once the rig has come down to within 1 degree of the rank
                // angle. If the rank angle is 20, a current angle of 20.8 ends it.
                if (member.TangleManualLowering && !member.TangleLiftActive
                    && member.Rig.CurrentAngle <= PhalanxRanks.AngleForRank(slot.Row) + 1f)
                {
                    member.TangleManualLowering = false;
                }
                if (flank_combat)
                {
                    // A live forward-combat target with priority is attacked in preference to the
                    // flank target.
                    TryAttackFlankTarget(member, member.ForwardCombatPriority && Live(member.ForwardCombatTarget)
                        ? member.ForwardCombatTarget
                        : member.FlankTarget);
                }
                // Only controlled members are steered. Tangle-only poses change the spear but not
                // movement.
                if (controlled)
                {
                    ApplyFallbackSteering(member, slot);
                }
            }

            // Pose pass for slotless members. In order of priority they take a tangle angle, an
            // upright return pose, a level forward-combat pose, or release. Controlled members
            // must be grounded, while tangle-managed ones may be airborne.
            foreach (Member member in _members)
            {
                if (member.Slot != null || member.Rig == null)
                {
                    continue;
                }

                bool controlled = IsControlled(member);
                bool tangle_pose = (member.TangleLiftActive || member.TangleManualLowering) && IsTangleManaged(member);
                if ((controlled || tangle_pose) && member.Unit.data != null
                    && (tangle_pose || member.Unit.data.isGrounded))
                {
                    if (member.TangleLiftActive || member.TangleManualLowering)
                    {
                        // TangleLiftAngle is used for manual lowering here too, since a slotless
                        // member has no rank angle.
                        member.Rig.ApplyAngle(member.TangleLiftAngle, tangle_pose && !controlled ? Facing(member.Unit) : member.DesiredLook, false, false, false);
                    }
                    else if (member.ReturningToFormation)
                    {
                        member.Rig.ApplyAngle(SarissaReturnMath.PoseAngle(true, 0f), member.DesiredLook, false, false, false);
                    }
                    else if (member.ForwardCombatPriority && Live(member.ForwardCombatTarget))
                    {
                        member.Rig.ApplyAngle(0f, member.DesiredLook, false, false, false);
                        TryAttackFlankTarget(member, member.ForwardCombatTarget);
                    }
                    else
                    {
                        member.Rig.ReleasePose();
                    }

                    if (controlled)
                    {
                        ApplyFallbackSteering(member, null);
                    }
                    continue;
                }

                // Everything not handled above releases the pose, so no slotless member keeps a
                // stale override.
                member.Rig.ReleasePose();
            }

            // Fine-centering pass. It covers only slotted members not under direct control, and
            // only those still tangle-managed with a fine-center state from BattleOrders.
            foreach (Member member in _members)
            {
                if (member == null || member.Slot == null || IsControlled(member))
                {
                    continue;
                }

                if (!BattleOrders.TryGetSarissaFineCenterState(member.Unit, out Vector3 center, out _, out int center_group, out int center_frame)
                    || !IsTangleManaged(member))
                {
                    // Resetting the sample time to -1 makes the next eligible step start a fresh
                    // velocity sample instead of differencing against an old one.
                    member.FineCenteringActive = false;
                    member.FineCenterSampleAt = -1f;
                    continue;
                }

                Rigidbody hip = member.Unit.Hip == null ? null : member.Unit.Hip.GetComponent<Rigidbody>();
                // Centering needs a non-kinematic hip body and a grounded unit. While not lifting,
                // a unit with a native weapon-reach target is also left alone.
                if (hip == null || hip.isKinematic || !member.Unit.data.isGrounded
                    || (!member.TangleLiftActive && HasNativeWeaponReachTarget(member.Unit)))
                {
                    member.FineCenteringActive = false;
                    member.FineCenterSampleAt = -1f;
                    continue;
                }

                // The frame velocity is sampled against the slot, group and frame reported by
                // BattleOrders before the hip is pushed toward the center.
                Vector3 frame_velocity = SampleFineCenterFrameVelocity(member, center, member.Slot.Id, center_group, center_frame);
                ApplyFineCentering(member, hip, center, frame_velocity);
            }
        }

        /// <summary>
        /// Decides whether the returning pose is used and updates ReturnPoseUprightActive as a side
        /// effect. That flag is the previous state the next call's hysteresis depends on. Non-pikes
        /// simply mirror ReturningToFormation. Pikes stay upright whenever there is no slot or
        /// heading. Otherwise the choice rests on how far the pike lags its home along the heading.
        /// </summary>
        private bool ShouldUseReturnPose(Member member, FormationLayout.Slot slot, GroupMotion motion, bool legacyPike)
        {
            if (member == null)
            {
                return false;
            }
            if (!legacyPike)
            {
                member.ReturnPoseUprightActive = false;
                return member.ReturningToFormation;
            }
            if (!member.ReturningToFormation)
            {
                member.ReturnPoseUprightActive = false;
                return false;
            }
            if (slot == null || motion == null || motion.Heading.sqrMagnitude < 0.001f)
            {
                member.ReturnPoseUprightActive = true;
                return true;
            }

            // The home offset is flattened so height differences do not count as lag.
            Vector3 to_home = SlotWorld(slot) - Position(member.Unit);
            to_home.y = 0f;
            float longitudinal_error = SarissaReturnMath.LongitudinalHomeError(to_home, motion.Heading);
            // With a rank median lag recorded, the error is measured relative to the rank, so a
            // whole rank trailing together does not hold every pike upright.
            if (motion.RankMedianLongitudinalLag.TryGetValue(slot.Row, out float rank_lag))
            {
                longitudinal_error = SarissaReturnMath.RankRelativeLongitudinalError(longitudinal_error, rank_lag);
            }

            member.ReturnPoseUprightActive = SarissaReturnMath.SelectReturnPose(
                true, false, true, false,
                member.AssignmentReassigned,
                member.WrapPhase == PhalanxRanks.WrapPhase.Return,
                member.ReturnPoseUprightActive,
                longitudinal_error,
                ReturnPoseLongitudinalEnter,
                ReturnPoseLongitudinalExit);
            return member.ReturnPoseUprightActive;
        }

        /// <summary>
        /// Rebuilds each group's hand-off and body-passage samples on a 0.16 s timer, then resolves
        /// yields. Plans persist per group id, and their lists are emptied rather than reallocated.
        /// </summary>
        private void UpdateVacancyHandoffs()
        {
            if (Time.time < _nextVacancyPlanAt)
            {
                return;
            }

            _nextVacancyPlanAt = Time.time + VacancyPlanInterval;
            foreach (VacancyPlan plan in _vacancyPlans.Values)
            {
                plan.Members.Clear();
                plan.PassageMembers.Clear();
                plan.HasReturner = false;
            }

            // First pass marks groups with a returner and creates missing plans. A returner in the
            // engaged front rank does not open a passage.
            foreach (Member member in _members)
            {
                int groupId = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
                if (groupId < 0)
                {
                    continue;
                }
                if (!_vacancyPlans.TryGetValue(groupId, out VacancyPlan plan))
                {
                    _vacancyPlans[groupId] = plan = new VacancyPlan();
                }
                _motion.TryGetValue(groupId, out GroupMotion source);
                bool member_is_engaged_row_zero = source != null && source.Engaged && member.Slot != null && member.Slot.Row == 0;
                if (member.ReturningToFormation && !member_is_engaged_row_zero)
                {
                    plan.HasReturner = true;
                }
            }

            // Every group id reaching this pass had its plan created by the previous loop under
            // the same test, so the direct indexer cannot miss.
            foreach (Member member in _members)
            {
                int groupId = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
                if (groupId < 0)
                {
                    continue;
                }
                VacancyPlan plan = _vacancyPlans[groupId];
                _motion.TryGetValue(groupId, out GroupMotion source);
                bool member_is_engaged_row_zero = source != null && source.Engaged && member.Slot != null && member.Slot.Row == 0;
                // A group offers an opening when someone is returning, or it is unengaged and
                // travelling, with Travel's squared length above 0.1.
                bool has_opening = plan.HasReturner || (source != null && !source.Engaged && source.Travel.sqrMagnitude > 0.1f);
                bool member_combat_suppresses_attack = member.Slot != null && member.Slot.Row >= 2 && ShouldSuppressAttack(member.Unit);
                // In an engaged group, only returners and rear-rank members (row 2 or more) whose
                // attack is suppressed may step aside.
                bool may_move = has_opening && (source == null || !source.Engaged || member.ReturningToFormation || member_combat_suppresses_attack);
                bool movable = may_move && Live(member.Unit) && IsControlled(member)
                    && member.Unit.data != null
                    && member.WrapPhase == PhalanxRanks.WrapPhase.Idle && !Live(member.FlankTarget)
                    && !(source != null && source.Engaged && member.Slot != null && member.Slot.Row == 0);
                bool grounded = movable && member.Unit.data.isGrounded;
                // An airborne member may still resume if it is not knocked down and sinceGrounded
                // is within 0.15 s, so brief hops do not drop it from planning.
                bool resumable_early = movable && !grounded && !KnockedDown(member.Unit)
                    && member.Unit.data.sinceGrounded <= 0.15f;
                // A slotless member's home is its movement target.
                Vector3 home_position = member.Slot == null ? member.MovementTarget : SlotWorld(member.Slot);
                plan.Members.Add(new FormationVacancyHandoff.Member
                {
                    Key = member.Key,
                    Position = Position(member.Unit),
                    Home = home_position,
                    CanMove = grounded,
                    CanResume = resumable_early
                });
                plan.PassageMembers.Add(new FriendlyBodyPassageRelief.MemberSample
                {
                    Key = member.Key,
                    GroupId = FriendlyBodyPassageRelief.ScopedGroupId(1, groupId),
                    Unit = member.Unit,
                    Position = Position(member.Unit),
                    Home = home_position,
                    EligibleSlotMover = movable && !member_is_engaged_row_zero,
                    Engaged = source != null && source.Engaged
                });
            }

            foreach (KeyValuePair<int, VacancyPlan> pair in _vacancyPlans)
            {
                VacancyPlan plan = pair.Value;
                // With no motion, or an engaged or stationary group without a returner, all
                // yields, timers, offsets and the scan cursor are cleared, and passage relief is
                // released.
                if (!_motion.TryGetValue(pair.Key, out GroupMotion source) || source == null || ((source.Engaged || source.Travel.sqrMagnitude <= 0.1f) && !plan.HasReturner))
                {
                    plan.ActiveYields.Clear();
                    plan.YieldSince.Clear();
                    plan.YieldSides.Clear();
                    plan.Offsets.Clear();
                    plan.ScanCursor = 0;
                    FriendlyBodyPassageRelief.ClearForFormation(FriendlyBodyPassageRelief.ScopedGroupId(1, pair.Key), Time.time);
                    continue;
                }
                // ScanCursor is passed by ref so successive plans resume scanning where the last
                // one stopped.
                FormationVacancyHandoff.Resolve(
                    plan.Members, plan.ActiveYields, plan.YieldSince, plan.YieldSides, plan.Offsets,
                    ref plan.ScanCursor,
                    0.82f, GroupingBand, ColumnSpacing, SlotCorrectionLimit, FallbackSlotCorrectionSpeed, 0.4f,
                    Time.time);
                FriendlyBodyPassageRelief.Update(
                    FriendlyBodyPassageRelief.ScopedGroupId(1, pair.Key),
                    plan.PassageMembers, plan.ActiveYields, Time.time, false);
            }
        }

        /// <summary>
        /// Classifies each live member for shaft contact relief and decides when each group's
        /// contact grants are refreshed. The first loop clears per-group scratch and moves last
        /// step's returning keys into the previous set, for change detection.
        /// </summary>
        private void UpdateShaftContactRelief()
        {
            foreach (GroupMotion motion in _motion.Values)
            {
                motion.ShaftFormationUnits.Clear();
                motion.ShaftProtectedUnits.Clear();
                motion.ShaftReturningUnits.Clear();
                motion.ShaftAssemblingUnits.Clear();
                motion.TangleMembers.Clear();
                motion.ShaftHasManualOrder = false;
                motion.ShaftHasCombat = false;
                motion.ShaftPreviousReturningKeys.Clear();
                motion.ShaftPreviousReturningKeys.UnionWith(motion.ShaftReturningKeys);
                motion.ShaftReturningKeys.Clear();
            }

            foreach (Member member in _members)
            {
                if (member == null || !Live(member.Unit))
                {
                    continue;
                }

                int group_id = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
                if (!_motion.TryGetValue(group_id, out GroupMotion motion) || motion == null)
                {
                    continue;
                }
                if (BattleOrders.HasManualOrder(member.Unit))
                {
                    // A manual directive disables every assembly reason for the whole group.
                    motion.ShaftHasManualOrder = true;
                }

                bool controlled = IsControlled(member);
                if (member.Slot != null && member.WrapPhase == PhalanxRanks.WrapPhase.Idle && IsTangleManaged(member))
                {
                    motion.ShaftProtectedUnits.Add(member.Unit);
                }

                bool known_weapon_threat = false;
                // A negative attack distance is clamped to zero before it is used as a reach.
                float attack_distance = Mathf.Max(0f, member.Unit.m_AttackDistance);
                if (controlled)
                {
                    // A member is treated as fighting when a known weapon-reach threat exists or
                    // an in-range attack cooldown is still running.
                    known_weapon_threat = GetKnownWeaponReachThreat(
                        member,
                        group_id,
                        attack_distance) != null || member.Unit.InRangeAttackCooldown > 0f;
                    if (known_weapon_threat)
                    {
                        motion.ShaftHasCombat = true;
                    }
                    if (!motion.Engaged && !known_weapon_threat)
                    {
                        motion.ShaftFormationUnits.Add(member.Unit);
                    }
                }

                bool contact_combat = !member.ReturningToFormation && known_weapon_threat;
                // Slotless members are treated as upright at 90 degrees. Only poses below 76
                // degrees are low enough for a tangle lift.
                float contact_pose_angle = member.Slot == null
                    ? 90f
                    : PhalanxRanks.AngleForAttack(member.Slot.Row, contact_combat);
                bool can_lift = member.Slot != null
                    && IsTangleManaged(member)
                    && member.Unit.data != null
                    && !member.ReturningToFormation
                    && member.WrapPhase == PhalanxRanks.WrapPhase.Idle
                    && contact_pose_angle < 76f;
                motion.TangleMembers.Add(new SarissaTangleMember
                {
                    Unit = member.Unit,
                    SlotId = member.Slot == null ? -1 : member.Slot.Id,
                    IsFighting = known_weapon_threat,
                    IsReturning = member.ReturningToFormation,
                    IsLiftEligible = can_lift
                });

                // Signed distance ahead of the group's front plane along the flattened heading. A
                // positive value means the unit has moved past the front.
                float pass_forward = Vector3.Dot(
                    Flat(Position(member.Unit) - motion.FrontPlanePoint), Flat(motion.Heading).normalized);
                Vector3 formation_target = member.Slot == null
                    ? GetMovementTarget(member, null)
                    : SlotWorld(member.Slot);
                bool is_far_straggler = pass_forward > FormationCatchupEnterDistance
                    && FlatDistance(Position(member.Unit), formation_target) > FormationCatchupExitDistance;
                // A returning member or far straggler renews its grace window. One that starts
                // returning at t=5 stays in the returning set until t=5.3, even if its reason ends
                // at 5.1.
                if (controlled && !motion.Engaged && !known_weapon_threat && (member.ReturningToFormation || is_far_straggler))
                {
                    member.ShaftReturnReliefUntil = Time.time + ShaftReturnReasonGrace;
                }
                // Losing control, engagement, a threat or an expired window clears the timer to
                // -1, so the grace never outlasts its conditions.
                if ((!controlled || motion.Engaged) || known_weapon_threat
                    || member.ShaftReturnReliefUntil < Time.time)
                {
                    member.ShaftReturnReliefUntil = -1f;
                }
                if (controlled && !motion.Engaged && !known_weapon_threat
                    && member.ShaftReturnReliefUntil >= Time.time)
                {
                    motion.ShaftReturningUnits.Add(member.Unit);
                    motion.ShaftReturningKeys.Add(member.Key);
                }
            }

            foreach (KeyValuePair<int, GroupMotion> pair in _motion)
            {
                GroupMotion motion = pair.Value;
                if (motion == null || !motion.GroupActive)
                {
                    SarissaShaftContactRelief.ClearForFormation(pair.Key, Time.time);
                    continue;
                }

                // Protection grants need an unengaged group with no manual order anywhere in it.
                bool may_protect = !motion.ShaftHasManualOrder && !motion.Engaged;
                if (!may_protect)
                {
                    // Never keep a stale startup exception across combat/manual suppression.
                    motion.ShaftPreviousAssemblyActive = false;
                    motion.ShaftReturningKeys.Clear();
                }
                // Assembly protection applies only after an assembly start time was recorded, and
                // while the rule helper still reports the startup reason as active within the
                // window.
                bool assembly_protection = may_protect
                    && motion.AssemblyStartedAt >= 0f
                    && SarissaShaftContactRules.IsAssemblyReasonActive(
                        motion.GroupActive, false, motion.Engaged, motion.AssemblyComplete,
                        Time.time - motion.AssemblyStartedAt, StartupAssemblyWindow);
                if (assembly_protection)
                {
                    motion.ShaftAssemblingUnits.AddRange(motion.ShaftFormationUnits);
                }
                // The returning set counts as changed when its size differs, or when any current
                // key was absent last step.
                bool returning_changed = motion.ShaftReturningKeys.Count != motion.ShaftPreviousReturningKeys.Count;
                if (!returning_changed)
                {
                    foreach (int member_key in motion.ShaftReturningKeys)
                    {
                        if (!motion.ShaftPreviousReturningKeys.Contains(member_key))
                        {
                            returning_changed = true;
                            break;
                        }
                    }
                }
                bool assembly_changed = assembly_protection != motion.ShaftPreviousAssemblyActive;
                motion.ShaftPreviousAssemblyActive = assembly_protection;
                bool material_change = returning_changed || assembly_changed;
                // A formation of 32 or more members counts as large and quiet only with no
                // engagement, combat, manual order or returners. Such formations use the slower
                // refresh periods.
                bool large_quiet_formation = Mathf.Max(motion.ActiveMembers.Count,
                        motion.ShaftFormationUnits.Count + motion.ShaftProtectedUnits.Count)
                        >= LargeShaftRefreshMemberThreshold
                    && !motion.Engaged && !motion.ShaftHasCombat && !motion.ShaftHasManualOrder
                    && motion.ShaftReturningKeys.Count == 0;
                float quiet_interval = ShaftContactRefreshInterval;
                if (large_quiet_formation)
                {
                    // Fighting/manual contacts and all material grant changes remain on the 0.1 s freshness budget.
                    quiet_interval = assembly_protection
                        ? LargeAssemblyShaftRefreshInterval
                        : LargeFormationShaftRefreshInterval;
                }

                if (material_change || Time.time >= motion.NextShaftContactRefreshAt)
                {
                    // Large quiet groups are staggered by a fraction of a physics step so their
                    // refreshes do not all land on one step. With 3 groups and key 4, the slot is
                    // 1 and the offset is fixedDeltaTime/3. The double modulo maps key -1 to slot
                    // 2.
                    int battalion_count = System.Math.Max(1, _motion.Count);
                    int battalion_slot = ((pair.Key % battalion_count) + battalion_count) % battalion_count;
                    float battalion_offset = large_quiet_formation
                        ? Mathf.Max(0f, Time.fixedDeltaTime) * (battalion_slot / (float)battalion_count)
                        : 0f;
                    motion.NextShaftContactRefreshAt = Time.time + quiet_interval + battalion_offset;
                    // Without permission to protect, the formation, returning and assembling sets
                    // are passed as null, while protected units are still reported.
                    SarissaShaftContactRelief.Update(
                        pair.Key,
                        may_protect ? motion.ShaftFormationUnits : null,
                        may_protect ? motion.ShaftReturningUnits : null,
                        may_protect ? motion.ShaftAssemblingUnits : null,
                        motion.ShaftProtectedUnits,
                        motion.ShaftOverlapBuffer, Time.time);
                }
            }
        }

        /// <summary>
        /// Clears tangle state that is no longer valid, then re-plans lifts per group on a 0.1 s
        /// timer. By C# precedence, the skip test reads "no tangle state, or (managed, not
        /// returning, not wrapping, and slotted or not lowering)".
        /// </summary>
        private void UpdateShaftTangles()
        {
            foreach (Member member in _members)
            {
                if (!(member.TangleLiftActive || member.TangleManualLowering) || IsTangleManaged(member)
                    && !member.ReturningToFormation && member.WrapPhase == PhalanxRanks.WrapPhase.Idle
                    && (member.Slot != null || !member.TangleManualLowering))
                {
                    continue;
                }
                member.TangleLiftActive = false;
                member.TangleManualLowering = false;
                member.TanglePartner = null;
                member.Rig?.ReleasePose();
            }

            // Inactive groups drop planner state and every member's tangle flags. The rig pose is
            // left for the pose passes to release.
            foreach (KeyValuePair<int, GroupMotion> pair in _motion)
            {
                GroupMotion motion = pair.Value;
                if (motion == null || !motion.GroupActive)
                {
                    SarissaShaftTanglePlanner.ClearForFormation(pair.Key);
                    if (motion != null)
                    {
                        for (int i = 0; i < motion.TangleMembers.Count; i++)
                        {
                            if (TryGetAnyMember(motion.TangleMembers[i].Unit, out Member member))
                            {
                                member.TangleLiftActive = false;
                                member.TangleManualLowering = false;
                                member.TanglePartner = null;
                            }
                        }
                    }
                    continue;
                }
                if (Time.time < motion.NextTangleScanAt)
                {
                    continue;
                }
                motion.NextTangleScanAt = Time.time + TangleScanInterval;
                // All lifts in the group are cleared before planning. A lifter now under a manual
                // order switches to manual lowering, so the pose pass brings its spear down to the
                // rank angle.
                for (int helper_index = 0; helper_index < motion.TangleMembers.Count; helper_index++)
                {
                    if (TryGetAnyMember(motion.TangleMembers[helper_index].Unit, out Member previous))
                    {
                        if (previous.TangleLiftActive && BattleOrders.HasManualOrder(previous.Unit) && IsTangleManaged(previous))
                        {
                            previous.TangleManualLowering = true;
                        }
                        previous.TangleLiftActive = false;
                        previous.TanglePartner = null;
                    }
                }
                SarissaShaftTanglePlanner.Update(
                    pair.Key,
                    motion.TangleMembers,
                    motion.TangleOverlapBuffer,
                    motion.TangleActions);
                // Planner actions are applied only to helpers that are still managed, slotted, not
                // returning and not wrapping.
                for (int i = 0; i < motion.TangleActions.Count; i++)
                {
                    SarissaTangleAction action = motion.TangleActions[i];
                    if (action.Helper == null || !TryGetAnyMember(action.Helper, out Member helper)
                        || !IsTangleManaged(helper) || helper.Slot == null || helper.ReturningToFormation
                        || helper.WrapPhase != PhalanxRanks.WrapPhase.Idle)
                    {
                        continue;
                    }
                    helper.TangleLiftActive = true;
                    helper.TangleManualLowering = false;
                    helper.TanglePartner = action.Partner;
                    helper.TangleLiftAngle = action.LiftAngle;
                }
            }
        }

        /// <summary>
        /// Adds a member's current yield offset to its home. A slotted member's home is recomputed
        /// from its slot, so the offset follows the moving formation. Without a planned offset, the
        /// given home is returned unchanged.
        /// </summary>
        private Vector3 GetHandoffTarget(Member member, Vector3 home)
        {
            if (member == null)
            {
                return home;
            }
            int group_id = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
            if (_vacancyPlans.TryGetValue(group_id, out VacancyPlan plan) && plan.Offsets.TryGetValue(member.Key, out Vector3 offset))
            {
                if (member.Slot != null)
                {
                    home = SlotWorld(member.Slot);
                }
                return home + offset;
            }
            return home;
        }

        /// <summary>
        /// A member is yielding only while its planned offset's flat length exceeds 0.1, which is a
        /// squared length of 0.01.
        /// </summary>
        private bool IsYielding(Member member)
        {
            if (member == null)
            {
                return false;
            }
            int group_id = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
            return _vacancyPlans.TryGetValue(group_id, out VacancyPlan plan)
                && plan.Offsets.TryGetValue(member.Key, out Vector3 offset)
                && Flat(offset).sqrMagnitude > 0.01f;
        }
    }
}
