/*
 * Reshapes how controlled spear units move, face and attack so they hold their formation slots.
 * Prefix hooks swap in a grounded member's desired look and speed, and ApplyMovementForce turns
 * the native walk force toward the member's slot target. The attack hooks decide when rear ranks
 * hold their strikes and when side files retarget onto nearby flankers. Every static entry point
 * finds its Member through ByUnit or ByApi and checks IsControlled, which needs the shared
 * _instance and an active GroupMotion in _motion. ShouldUseCasualtyRefillFixedMotor is the single
 * gate for casualty refill: when it holds, the native force is zeroed and
 * ApplyCasualtyRefillFixedMotor drives the hip body instead. Reset and Remove tear down the shared
 * registries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcherVolley;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace Testudo {
	internal sealed partial class PhalanxController : MonoBehaviour {
		/// <summary>
		/// Reuses the cached MovementTarget only when it was computed for this same slot id.
		/// Otherwise it starts from the slot's world position, passed through the handoff target
		/// while yielding. Members in rows 0 and 1 with no flank target also keep their local
		/// offset, limited by ClampSlotOffset at 0.45.
		/// </summary>
		private Vector3 SlotMotionTarget(Member member, FormationLayout.Slot slot) {
			if (member != null && member.MovementTargetSlotId == slot.Id) return member.MovementTarget;
			Vector3 basic = IsYielding(member) ? GetHandoffTarget(member, SlotWorld(slot)) : SlotWorld(slot);
			if (member != null && member.FlankTarget == null && slot.Row <= 1) basic += PhalanxRanks.ClampSlotOffset(member.LocalSlotOffset, LocalSlotOffset);
			return basic;
		}
		/// <summary>
		/// Swaps the look argument for DesiredLook only on grounded controlled members. It always
		/// returns true, so the original method still runs with the new argument.
		/// </summary>
		internal static bool LookDirectionPrefix(UnitAPI __instance, ref Vector3 __0) {
			Member member;
			if (__instance != null && ByApi.TryGetValue(__instance, out member) && IsControlled(member) && member.Unit.data != null && member.Unit.data.isGrounded) __0 = member.DesiredLook;
			return true;
		}
		/// <summary>
		/// Forces full speed (1) while the member is returning to formation or its group is
		/// marching unengaged (travel sqrMagnitude above 0.1). When the casualty refill motor owns
		/// the unit, the native speed is left alone. It always returns true.
		/// </summary>
		internal static bool MovementSpeedPrefix(UnitAPI __instance, ref float __0) {
			Member member;
			if (__instance == null || !ByApi.TryGetValue(__instance, out member) || !IsControlled(member) || member.Unit.data == null || !member.Unit.data.isGrounded) return true;
			GroupMotion motion = null;
			// Unslotted members fall back to their deployment group when looking up group motion;
			// the same rule is used throughout.
			int deploymentGroup = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
			_instance._motion.TryGetValue(deploymentGroup, out motion);
			bool suppressInput = ShouldUseCasualtyRefillFixedMotor(member, motion);
			bool casualtyResponse = member.ReturningToFormation;
			if (!casualtyResponse) casualtyResponse = motion != null && !motion.Engaged && motion.Travel.sqrMagnitude > 0.1f;
			if (casualtyResponse && !suppressInput) __0 = 1f;
			return true;
		}
		/// <summary>
		/// Rewrites the native walk force in place. It picks a target, builds a command velocity
		/// from the position error, may hold the unit to turn, rescales the native walk along the
		/// command, fades propulsion and adds the fine-centering gait pulse.
		/// </summary>
		internal static void ApplyMovementForce(ref Vector3 force, Unit unit) {
			Member member;
			if (unit == null || !ByUnit.TryGetValue(unit, out member) || !IsControlled(member) || _instance == null || unit.data == null || !unit.data.isGrounded) return;
			Vector3 fastForward = force;
			fastForward.y = 0f;
			// A squared threshold of 0.0004 means a horizontal force above 0.02 counts as native
			// movement and stamps NativeMoveAt.
			if (fastForward.sqrMagnitude > 0.0004f) member.NativeMoveAt = Time.time;
			FormationLayout.Slot slot = member.Slot;
			// A returning member that is not wrapping heads straight for its slot's world position
			// and bypasses GetMovementTarget.
			Vector3 slotTarget = ((member.ReturningToFormation && slot != null && member.WrapPhase == PhalanxRanks.WrapPhase.None) ? SlotWorld(slot) : _instance.GetMovementTarget(member, slot));
			Vector3 target = _instance.GetHandoffTarget(member, slotTarget);
			Vector3 error = target - Position(unit); error.y = 0f;
			int fastDeploymentGroup = slot == null ? member.DeploymentGroupId : slot.GroupId;
			// Without a group motion the native force is left untouched. This guarantees motion is
			// non-null inside BuildMemberMovementCommand.
			GroupMotion fastMotion; if (!_instance._motion.TryGetValue(fastDeploymentGroup, out fastMotion)) return;
			// Only the vertical part is kept, because ApplyCasualtyRefillFixedMotor supplies the
			// horizontal push through the rigidbody.
			if (ShouldUseCasualtyRefillFixedMotor(member, fastMotion)) { force = new Vector3(0f, force.y, 0f); return; }
			float requestedSpeed = _instance.GetFormationCommandSpeed(member, error);
			Vector3 command = BuildMemberMovementCommand(member, slot, fastMotion, error, requestedSpeed);
			bool yielding = _instance.IsYielding(member);
			// Keeps the unnormalized command for FadeForwardPropulsion, since command is
			// normalized below.
			Vector3 directTravelCommand = command;
			// When the handoff target sits more than 0.1 units from the slot target, the member
			// looks along its command instead.
			if (!member.ForwardCombatPriority && Flat(target - slotTarget).sqrMagnitude > 0.01f && command.sqrMagnitude > 0.01f)
				member.DesiredLook = command.normalized;
			// If facing is still too far from the command, measured against NativeTurnStopAngle,
			// the horizontal force is zeroed so the unit turns in place before walking.
			if (!member.ForwardCombatPriority && OwnsTravelLook(member, fastMotion, command) &&
				SarissaReturnMath.ShouldHoldForTurn(Facing(unit), command, NativeTurnStopAngle)) {
				force = new Vector3(0f, force.y, 0f);
				return;
			}
			Vector3 authored = force; float walking = new Vector2(authored.x, authored.z).magnitude;
			// A command under 0.05 in magnitude, or no native walking, leaves only the vertical
			// force.
			if (command.sqrMagnitude < 0.0025f || walking < 0.001f) { force = new Vector3(0f, authored.y, 0f); }
			else {
				// Scales the native walk by the command's share of MarchSpeed. For example, a
				// native walk of 2 with a command of half MarchSpeed becomes 1. Returning or
				// yielding members may reach 1.75 times; others are capped at 1.
				walking *= (member.ReturningToFormation || yielding ? Mathf.Clamp(command.magnitude / MarchSpeed, 0f, 1.75f) : Mathf.Clamp01(command.magnitude / MarchSpeed));
				command.Normalize();
				force = new Vector3(command.x * walking, authored.y, command.z * walking);
			}
			Rigidbody hipBody = unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>();
			Vector3 hipVelocity = hipBody == null ? Vector3.zero : hipBody.GetPointVelocity(Position(unit));
			// Returning or yielding members fade against FineCenterImpactSpeedLimit; all others
			// use 1.83.
			float fadeSpeedLimit = member.ReturningToFormation || yielding ? FineCenterImpactSpeedLimit : 1.83f;
			force = ArcherVolley.FormationMarchPace.FadeForwardPropulsion(force, directTravelCommand, hipVelocity, fadeSpeedLimit);
			ApplyFineCenterGaitPulse(ref force, member, hipBody, slot, fastMotion, yielding);
		}
		/// <summary>
		/// Boosts or brakes forward force along the travel heading so a fine-centering member in a
		/// marching group matches its moving slot. When any guard fails, FineCenterGaitSampleAt is
		/// set to -1 so the next active call reseeds the speed filter.
		/// </summary>
		private static void ApplyFineCenterGaitPulse(ref Vector3 force, Member member, Rigidbody body, FormationLayout.Slot slot, GroupMotion motion, bool yielding) {
			if (member == null || !member.FineCenteringActive || slot == null || motion == null || motion.Engaged || motion.Travel.sqrMagnitude < 0.1f || member.ReturningToFormation || member.WrapPhase != PhalanxRanks.WrapPhase.None || member.ForwardCombatPriority || member.TangleLiftActive || yielding || (_instance != null && _instance.IsYielding(member)) || IsNearbyFlankTarget(member, member.FlankTarget) || HasNativeWeaponReachTarget(member.Unit) || !OwnsFineCentering(member.Unit, member.FineCenteringTarget)) {
				if (member != null) member.FineCenterGaitSampleAt = -1f;
				return;
			}
			Vector3 heading = motion.Travel; heading.y = 0f;
			if (heading.sqrMagnitude < 0.1f) return;
			heading.Normalize();
			Vector3 authored = force; authored.y = 0f;
			float forwardCommand = Vector3.Dot(authored, heading);
			if (forwardCommand <= 0.001f || body == null || body.isKinematic || member.Unit.data == null || !member.Unit.data.isGrounded) return;
			float forward = Vector3.Dot(Flat(member.FineCenteringTarget - Position(member.Unit)), heading);
			Vector3 bodyHorizontal = body.GetPointVelocity(Position(member.Unit)); bodyHorizontal.y = 0f;
			// Velocity relative to the slot frame (FineCenterFrameVelocity), projected on the
			// heading, is the raw sample for the filter below.
			float sampledForward = Vector3.Dot(bodyHorizontal - member.FineCenterFrameVelocity, heading);
			float instant = Time.fixedTime;
			if (member.FineCenterGaitSampleAt < 0f) {
				member.FineCenterGaitRelativeSpeed = sampledForward;
				member.FineCenterGaitSampleAt = instant;
			} else if (instant > member.FineCenterGaitSampleAt) {
				// Blends exponentially by elapsed time over FineCenterGaitVelocitySmoothSeconds.
				// Half that window moves the stored speed halfway toward the sample. Calls within
				// the same fixed step do not update it.
				float smoothing = Mathf.Clamp01((instant - member.FineCenterGaitSampleAt) / FineCenterGaitVelocitySmoothSeconds);
				member.FineCenterGaitRelativeSpeed += (sampledForward - member.FineCenterGaitRelativeSpeed) * smoothing;
				member.FineCenterGaitSampleAt = instant;
			}
			float impact = bodyHorizontal.magnitude;
			// A body moving faster than FineCenterImpactSpeedLimit gets no pulse.
			if (impact > FineCenterImpactSpeedLimit) return;
			float multiplier = SarissaReturnMath.MovingGaitPulseMultiplier(forward, member.FineCenterGaitRelativeSpeed, FineCenterGaitPositionGain, FineCenterGaitDamping, FineCenterGaitMaximumBoost, FineCenterGaitMaximumBrake);
			// A multiplier of 1 leaves the force unchanged. For example, a forward component of 2
			// with a multiplier of 1.3 adds 0.6 along the heading.
			force += heading * (forwardCommand * (multiplier - 1f));
		}
		/// <summary>
		/// Returns the desired horizontal velocity, chosen in priority order: tangle lift, forward
		/// combat, yielding, returning, slotted and not wrapping, then a plain approach.
		/// </summary>
		private static Vector3 BuildMemberMovementCommand(Member member, FormationLayout.Slot slot, GroupMotion motion, Vector3 error, float requestedSpeed) {
			if (member.TangleLiftActive) {
				Vector3 travel = motion == null || motion.Engaged ? Vector3.zero : motion.Travel * MarchSpeed;
				// A gain of 1.8 capped at 0.68: an error of 0.5 asks for 0.9, which is clamped to
				// 0.68.
				Vector3 correction = Vector3.ClampMagnitude(error * 1.8f, 0.68f);
				return Vector3.ClampMagnitude(travel + correction, MarchSpeed);
			}
			if (member.ForwardCombatPriority) {
				return motion != null && !motion.Engaged ? motion.Travel * MarchSpeed : Vector3.zero;
			}
			if (_instance != null && _instance.IsYielding(member)) {
				Vector3 travel = motion == null || motion.Engaged ? Vector3.zero : motion.Travel * MarchSpeed;
				// The catch-up shares FormationCatchupSpeed as both its own cap and the cap on
				// travel plus catch-up.
				Vector3 catchup = Vector3.ClampMagnitude(error * FormationCatchupPositionGain, FormationCatchupSpeed);
				return Vector3.ClampMagnitude(travel + catchup, FormationCatchupSpeed);
			}
			if (member.ReturningToFormation) {
				return SarissaReturnMath.BuildCommand(error, requestedSpeed, motion.Travel * MarchSpeed, 1.8f);
			}
			if (slot != null && member.WrapPhase == PhalanxRanks.WrapPhase.None)
				return motion.Travel * MarchSpeed + Vector3.ClampMagnitude(PhalanxRanks.ClampSlotOffset(error, 1.25f) * 1.25f, 0.55f);
			// Moves toward the target at min(MarchSpeed, distance), so the unit slows once it is
			// within MarchSpeed units. A zero error gives a zero vector.
			return error.normalized * Mathf.Min(MarchSpeed, error.magnitude);
		}
		/// <summary>
		/// Holds only for a grounded, slotted, ordinary member of a marching group with a
		/// non-kinematic hip body. It also needs CasualtyRefillCatchup to report the unit as
		/// impact-ready or active. Flank targets, wrapping, tangle lift, forward combat, weapon
		/// reach targets, possession, manual orders, broken or knocked-down states all exclude it.
		/// </summary>
		private static bool ShouldUseCasualtyRefillFixedMotor(Member member, GroupMotion motion) {
			if (member == null || member.Unit == null || motion == null || motion.Engaged || !IsControlled(member) || member.Unit.data == null || !member.Unit.data.isGrounded || member.Unit.Hip == null || IsPossessed(member.Unit) || BattleOrders.HasManualOrder(member.Unit) || BattleOrders.IsBroken(member.Unit) || KnockedDown(member.Unit) || member.ForwardCombatPriority || Live(member.FlankTarget) || member.WrapPhase != PhalanxRanks.WrapPhase.None || member.TangleLiftActive || HasNativeWeaponReachTarget(member.Unit) || member.Slot == null) return false;
			int unitId = member.Unit.GetInstanceID();
			bool impactReady = CasualtyRefillCatchup.IsImpactReady(unitId, Time.time, member.Unit.data.isGrounded && !KnockedDown(member.Unit));
			if (!impactReady && !CasualtyRefillCatchup.IsActive(unitId, Time.time)) return false;
			Rigidbody body = member.Unit.Hip.GetComponent<Rigidbody>();
			if (body == null || body.isKinematic) return false;
			return member.RefillFixedMotorOwnsFrame == Time.frameCount || impactReady || CasualtyRefillCatchup.IsActive(unitId, Time.time);
		}
		/// <summary>
		/// Returns true whenever the refill motor owns the unit, even when no force is added this
		/// step. It stamps RefillFixedMotorOwnsFrame with the current frame.
		/// </summary>
		private static bool ApplyCasualtyRefillFixedMotor(Member member, GroupMotion motion, Rigidbody body, Vector3 position) {
			if (!ShouldUseCasualtyRefillFixedMotor(member, motion) || body == null) return false;
			bool casualtyOwns = CasualtyRefillCatchup.IsActive(member.Unit.GetInstanceID(), Time.time);
			bool impactReady = casualtyOwns || CasualtyRefillCatchup.IsImpactReady(member.Unit.GetInstanceID(), Time.time, member.Unit.data.isGrounded && !KnockedDown(member.Unit));
			if (!casualtyOwns && !impactReady) return true;
			Vector3 motionTarget = member.ReturningToFormation && member.Slot != null && member.WrapPhase == PhalanxRanks.WrapPhase.None ?
				SlotWorld(member.Slot) : _instance.GetMovementTarget(member, member.Slot);
			Vector3 target = _instance.GetHandoffTarget(member, motionTarget);
			Vector3 commandedTravel = motion.Engaged ? Vector3.zero : motion.Travel * MarchSpeed;
			Vector3 measured = body.GetPointVelocity(position); measured.y = 0f;
			Vector3 desired;
			// Ownership is stamped even when no desired velocity is produced, so the frame stays
			// claimed without a push.
			if (!CasualtyRefillCatchup.TryGetDesiredVelocity(member.Unit.GetInstanceID(), Time.time, position, target, commandedTravel, measured, MarchSpeed, true, out desired)) {
				member.RefillFixedMotorOwnsFrame = Time.frameCount;
				return true;
			}
			member.RefillFixedMotorOwnsFrame = Time.frameCount;
			Vector3 acceleration = CasualtyRefillCatchup.GetAcceleration(desired, measured, commandedTravel, MarchSpeed);
			// Acceleration mode ignores mass. Tiny corrections (squared magnitude 0.02 or less)
			// are skipped, and a sleeping body is woken first so the force takes effect.
			if (acceleration.sqrMagnitude > 0.02f) {
				if (body.IsSleeping()) body.WakeUp();
				body.AddForce(acceleration, ForceMode.Acceleration);
			}
			return true;
		}
		/// <summary>
		/// Decides whether travel direction governs facing. Returning members always own it.
		/// Otherwise the member must be unwrapped, have no flank target, belong to a marching
		/// group, and its command direction's dot with travel must reach 0.8.
		/// </summary>
		private static bool OwnsTravelLook(Member member, GroupMotion motion, Vector3 command) {
			if (member == null || command.sqrMagnitude < 0.001f) return false;
			if (member.ReturningToFormation) return true;
			return member.WrapPhase == PhalanxRanks.WrapPhase.None &&
				member.FlankTarget == null &&
				motion != null && !motion.Engaged && motion.Travel.sqrMagnitude > 0.1f &&
				Vector3.Dot(command.normalized, motion.Travel.normalized) >=
					0.8f;
		}
		/// <summary>
		/// Checks in order: tangle lift suppresses, returning suppresses, forward combat priority
		/// allows, uncontrolled or unslotted allows, nearby flank target allows. Otherwise it
		/// suppresses only rows 2 and deeper. For example, a row 2 slot whose column has both row 0
		/// and row 1 filled holds its strike; if one of those falls, it may attack.
		/// </summary>
		internal static bool ShouldSuppressAttack(Unit unit) {
			if (unit == null) return false;
			Member lifted;
			// TryGetAnyMember also finds units dropped from ByUnit but still held in _keys and
			// _byKey, such as those released for battle orders.
			if (TryGetAnyMember(unit, out lifted) && lifted.TangleLiftActive && IsTangleManaged(lifted)) return true;
			Member member;
			if (!ByUnit.TryGetValue(unit, out member)) return false;
			if (member.ReturningToFormation) return true;
			if (HasForwardCombatPriority(member, null)) return false;
			if (!IsControlled(member) || member.SlotId < 0) return false;
			if (IsNearbyFlankTarget(member, member.FlankTarget)) return false;
			FormationLayout.Slot slot = member.Slot;
			return slot != null && slot.Row >= 2 && HasTwoForwardRanks(slot.GroupId, slot.Column);
		}
		/// <summary>
		/// Same as the other overload, but priority attacks are allowed only against the member's
		/// own forward combat target, and only the member's own flank target counts for the flank
		/// exception.
		/// </summary>
		internal static bool ShouldSuppressAttack(Unit unit, Rigidbody targetRig) {
			Member lifted;
			if (unit != null && TryGetAnyMember(unit, out lifted) && lifted.TangleLiftActive && IsTangleManaged(lifted)) return true;
			if (unit != null && ByUnit.TryGetValue(unit, out lifted) && lifted.ReturningToFormation) return true;
			if (unit != null && ByUnit.TryGetValue(unit, out lifted) && targetRig != null) {
				Unit targetUnit = targetRig.GetComponentInParent<Unit>();
				if (HasForwardCombatPriority(lifted, targetUnit)) return false;
				if (targetUnit != null && targetUnit == lifted.FlankTarget && IsNearbyFlankTarget(lifted, lifted.FlankTarget)) return false;
			} else if (unit != null && ByUnit.TryGetValue(unit, out lifted) && HasForwardCombatPriority(lifted, null)) return false;
			Member member;
			if (unit == null || !ByUnit.TryGetValue(unit, out member) || !IsControlled(member) || member.SlotId < 0) return false;
			FormationLayout.Slot slot = member.Slot;
			return slot != null && slot.Row >= 2 && HasTwoForwardRanks(slot.GroupId, slot.Column);
		}
		/// <summary>
		/// Redirects the attack at the member's nearby flank target, aiming at its torso or else
		/// its main rig, with a flattened force direction. On false the ref arguments are left
		/// unchanged.
		/// </summary>
		internal static bool TryRetargetFlankAttack(Unit unit, ref Vector3 position, ref Rigidbody targetRig, ref Vector3 forceDirection) {
			Member member;
			if (unit == null || !ByUnit.TryGetValue(unit, out member) || member.ReturningToFormation ||
				member.TangleLiftActive || member.ForwardCombatPriority || !IsControlled(member) || !IsNearbyFlankTarget(member, member.FlankTarget))
				return false;
			Rigidbody rig = member.FlankTarget.data == null ? null : member.FlankTarget.data.mainRig;
			if (rig == null) return false;
			targetRig = rig;
			position = member.FlankTarget.data.torso == null ? rig.position : member.FlankTarget.data.torso.position;
			forceDirection = Flat(position - Position(unit)).normalized;
			return true;
		}
		/// <summary>
		/// Unlike attack suppression, forward combat priority blocks the attack step here. With a
		/// nearby flank target, an unwrapped member steps only when the target lies within about 57
		/// degrees of the heading (dot 0.55). Wrapping members never step.
		/// </summary>
		internal static bool ShouldSuppressAttackStep(Unit unit, Vector3 targetPosition) {
			if (unit == null) return false;
			Member lifted;
			if (TryGetAnyMember(unit, out lifted) && lifted.TangleLiftActive && IsTangleManaged(lifted)) return true;
			Member member;
			if (!ByUnit.TryGetValue(unit, out member)) return false;
			if (member.TangleLiftActive && IsTangleManaged(member)) return true;
			if (member.ReturningToFormation) return true;
			if (!IsControlled(member)) return false;
			if (HasForwardCombatPriority(member, null)) return true;
			if (!IsNearbyFlankTarget(member, member.FlankTarget)) return false;
			int group = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
			GroupMotion motion;
			if (_instance == null || !_instance._motion.TryGetValue(group, out motion)) return false;
			Vector3 towardTarget = Flat(targetPosition - Position(unit)).normalized;
			if (member.WrapPhase == PhalanxRanks.WrapPhase.None)
				return Vector3.Dot(towardTarget, Flat(motion.Heading).normalized) < 0.55f;
			return true;
		}
		/// <summary>
		/// A priority attack needs the forward combat target within weapon reach; otherwise the
		/// target must be a nearby flank target. Attempts are throttled to one per 0.18 seconds and
		/// wait for the range cooldown.
		/// </summary>
		private static void TryAttackFlankTarget(Member member, Unit target) {
			bool priorityAttack = member != null && member.ForwardCombatPriority &&
				target != null && target == member.ForwardCombatTarget;
			float reach = member == null || member.Unit == null ? 0f : Mathf.Max(0f, member.Unit.m_AttackDistance);
			if (member == null || member.Unit == null || member.Unit.WeaponHandler == null || member.ReturningToFormation ||
				member.TangleLiftActive || !(priorityAttack ? IsWeaponReachThreat(member, target, reach) : IsNearbyFlankTarget(member, target)) ||
				Time.time - member.FlankAttackAttemptAt < 0.18f || member.Unit.InRangeAttackCooldown > 0f) return;
			Rigidbody rig = target.data == null ? null : target.data.mainRig;
			if (rig == null) return;
			Vector3 aim = target.data.torso == null ? rig.position : target.data.torso.position;
			Vector3 dir = Flat(aim - Position(member.Unit)).normalized;
			if (dir.sqrMagnitude < 0.001f) return;
			// The attempt time is stamped only after a usable aim direction is found.
			member.FlankAttackAttemptAt = Time.time;
			member.Unit.Attack(aim, rig, dir);
		}
		/// <summary>
		/// Counts as a nearby flanker only when both units are alive, on opposite teams and within
		/// 4.8 flat units.
		/// </summary>
		private static bool IsNearbyFlankTarget(Member member, Unit target) { return member != null && target != null && Live(member.Unit) && Live(target) && target.Team != member.Unit.Team && FlatDistance(Position(member.Unit), Position(target)) <= 4.8f; }
		private static bool HasForwardCombatPriority(Member member, Unit explicitTarget) {
			if (member == null || member.Unit == null || !member.ForwardCombatPriority || !IsControlled(member) ||
				!Live(member.ForwardCombatTarget) || (explicitTarget != null && explicitTarget != member.ForwardCombatTarget))
				return false;
			float reach = Mathf.Max(0f,member.Unit.m_AttackDistance);
			return reach > 0f && IsWeaponReachThreat(member, member.ForwardCombatTarget, reach);
		}
		/// <summary>
		/// Counts occupied slots (MemberKey of 0 or more) in rows 0 and 1 of the column and stops
		/// at 2. A column missing from _columns returns false.
		/// </summary>
		private static bool HasTwoForwardRanks(int group, int col) {
			List<FormationLayout.Slot> values;
			if (_instance == null || !_instance._columns.TryGetValue(ColumnKey(group, col), out values)) return false;
			int count = 0;
			foreach (var slot in values) if (slot.Row < 2 && slot.MemberKey >= 0 && ++count >= 2) return true;
			return false;
		}
		internal static void BattleStartedPrefix() {
			if (_instance == null) return;
			_instance._battle = true;
			// When the battle starts before any layout exists, the roster is synced and a capture
			// is scheduled for once positions settle.
			if (_instance._layout == null && _hooksAvailable) { _instance.SyncRoster(); _instance.CaptureWhenStable(); }
		}
		internal static void PlacementStartedPrefix() { Reset("placement started"); }
		/// <summary>
		/// Clears the unit's formation state, releases its pose and drops it from ByUnit and ByApi
		/// so the hooks ignore it. It stays in _members, _keys and _byKey.
		/// </summary>
		internal static void ReleaseForBattleOrder(Unit unit) { Member member; if (unit != null && ByUnit.TryGetValue(unit, out member) && member != null) { member.ReturningToFormation = false; member.ForwardCombatPriority = false; member.ForwardCombatTarget = null; member.CombatHoldForRecovery = false; member.AssignmentReassigned = false; member.FlankTarget = null; member.DesiredLook = Vector3.zero; if (member.Rig != null) member.Rig.ReleasePose(); ByUnit.Remove(unit); if (unit.api != null) ByApi.Remove(unit.api); } }
		/// <summary>
		/// Clears the static helper caches first, then disposes rigs before _members is emptied and
		/// resets every collection and timer. _nextKey returns to 1. ByUnit and ByApi are cleared
		/// even when no instance exists.
		/// </summary>
		internal static void Reset(string reason) {
			CasualtyRefillCatchup.ClearAll();
			SarissaShaftContactRelief.ClearAll();
			SarissaShaftTanglePlanner.ClearAll();
			FriendlyBodyPassageRelief.ClearAll(Time.time);
			if (_instance != null) {
				foreach (Member member in _instance._members) if (member.Rig != null) member.Rig.Dispose();
				_instance._members.Clear(); _instance._keys.Clear(); _instance._byKey.Clear(); _instance._motion.Clear();
				_instance._vacancyPlans.Clear();
				_instance._rearBalancePendingGroups.Clear();
				_instance._columns.Clear(); _instance._groups.Clear(); _instance._lastLivingKeys.Clear();
				_instance._longFrontGroups.Clear();
				_instance._autoDimensionsByDeployment.Clear();
				_instance._enemyLineUnits.Clear(); _instance._enemyLinePositions.Clear();
				_instance._layout = null; _instance._battle = false; _instance._stableAt = -1f; _instance._lateStableAt = -1f; _instance._nextVacancyPlanAt = 0f;
				_instance._nextRearBalanceAt = 0f; _instance._lastRearBalanceGroupId = -1;
				_instance._signature = null; _instance._lateSignature = null; _instance._nextKey = 1; _instance._scanAt = 0f; _instance._roster = new Unit[0];
			}
			ByUnit.Clear();
			ByApi.Clear();
		}
		internal static IList<TestudoOverlay.MemberView> GetOverlayViews() {
			List<TestudoOverlay.MemberView> values = new List<TestudoOverlay.MemberView>();
			if (!IsActive) return values;
			// Lists only occupied slots whose member is alive, with 1-based row and column.
			foreach (var slot in _instance._layout.Slots.Where(x => x.MemberKey >= 0))
				if (_instance._byKey.TryGetValue(slot.MemberKey, out var member) && Live(member.Unit)) {
					values.Add(new TestudoOverlay.MemberView { Unit = member.Unit, GroupId = slot.GroupId, Team = member.Unit.Team.ToString(), Row = slot.Row + 1, Column = slot.Column + 1, LabelPrefix = "P", PredecessorKey = -1, Requested = member.ReturningToFormation ? "90° return" : member.FlankTarget == null ? RankAngle(slot.Row).ToString("0") + "°" : "side 0°", Measured = member.Rig == null || !member.Rig.IsValid ? "" : member.Rig.CurrentAngle.ToString("0") + "°", Position = Position(member.Unit), SlotPosition = SlotWorld(slot), Reason = member.ReturningToFormation ? "returning to formation" : member.FlankTarget == null ? "" : "flank" });
				}
			return values;
		}
		/// <summary>
		/// Clears this unit's refill state, then the shaft contact relief and tangle plans for its
		/// whole formation group. It then unregisters the member everywhere and disposes its rig.
		/// </summary>
		private void Remove(Member m) {
			if (m != null && m.Unit != null) CasualtyRefillCatchup.Clear(m.Unit.GetInstanceID());
			int deploymentGroup = m == null ? -1 : (m.Slot == null ? m.DeploymentGroupId : m.Slot.GroupId);
			if (deploymentGroup >= 0) { SarissaShaftContactRelief.ClearForFormation(deploymentGroup, Time.time); SarissaShaftTanglePlanner.ClearForFormation(deploymentGroup); }
			ByUnit.Remove(m.Unit); if (m.Unit != null && m.Unit.api != null) ByApi.Remove(m.Unit.api); _keys.Remove(m.Unit); _byKey.Remove(m.Key); _members.Remove(m); if (m.Rig != null) m.Rig.Dispose();
		}
		/// <summary>
		/// Requires an active controller with hooks available, a supported battle, an active member
		/// with no manual order, and an active group motion for the member's group.
		/// </summary>
		private static bool IsControlled(Member m) { int deploymentGroup=m==null||m.Slot==null?(m==null?-1:m.DeploymentGroupId):m.Slot.GroupId; return IsActive && _hooksAvailable && IsSupportedBattle() && IsMemberActive(m) && !BattleOrders.HasManualOrder(m.Unit) && deploymentGroup>=0 && _instance._motion.TryGetValue(deploymentGroup, out var motion) && motion.GroupActive; }
		/// <summary>
		/// Same requirements as IsControlled, except a manual order is also accepted, so tangle
		/// lift keeps managing units released for battle orders.
		/// </summary>
		private static bool IsTangleManaged(Member m) {
			if (m == null || !IsMemberActive(m) || !_hooksAvailable || !IsSupportedBattle()) return false;
			int deploymentGroup = m.Slot == null ? m.DeploymentGroupId : m.Slot.GroupId;
			GroupMotion motion;
			if (_instance == null || !_instance._motion.TryGetValue(deploymentGroup, out motion) ||
				motion == null || !motion.GroupActive) return false;
			return IsControlled(m) || BattleOrders.HasManualOrder(m.Unit);
		}
		private static bool TryGetAnyMember(Unit unit, out Member member) {
			if (unit != null && ByUnit.TryGetValue(unit, out member)) return true;
			member = null;
			int key;
			return unit != null && _instance != null && _instance._keys.TryGetValue(unit, out key) && _instance._byKey.TryGetValue(key, out member) && member != null;
		}
		/// <summary>
		/// Active means alive, not broken, possessed or knocked down, and holding a valid rig.
		/// </summary>
		private static bool IsMemberActive(Member m) { return m != null && Live(m.Unit) && !BattleOrders.IsBroken(m.Unit) && m.Rig != null && m.Rig.IsValid && !IsPossessed(m.Unit) && !KnockedDown(m.Unit); }
		/// <summary>
		/// Fine-centers a grounded, controlled member that is not wrapping and not returning, when
		/// it is either tangle-lifted or settled. Settled means not yielding, no forward combat
		/// priority, local offset under 0.1, no nearby flank target and no known weapon reach
		/// threat. On refusal it clears FineCenteringActive and the sample time. The slot's frame
		/// velocity is sampled so centering follows a moving slot.
		/// </summary>
		private bool TryFineCenterControlled(Member member, FormationLayout.Slot slot, Rigidbody body) {
			bool tangleLift = member != null && member.TangleLiftActive && IsTangleManaged(member);
			if (member == null || slot == null || !IsControlled(member) || member.Unit.data == null || !member.Unit.data.isGrounded || member.WrapPhase != PhalanxRanks.WrapPhase.None || member.ReturningToFormation || (!tangleLift && !(!IsYielding(member) && !member.ForwardCombatPriority && member.LocalSlotOffset.sqrMagnitude < 0.01f && !IsNearbyFlankTarget(member, member.FlankTarget) && GetKnownWeaponReachThreat(member, slot.GroupId, Mathf.Max(0f, member.Unit.m_AttackDistance)) == null))) {
				if (member != null) { member.FineCenteringActive = false; member.FineCenterSampleAt = -1f; }
				return false;
			}
			Vector3 target = SlotWorld(slot);
			Vector3 targetVelocity = SampleFineCenterFrameVelocity(member, target, slot.Id, slot.GroupId, -1);
			return ApplyFineCentering(member, body, target, targetVelocity);
		}
	}
}
