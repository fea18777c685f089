/*
 * Keeps each formation member moving toward its place by pushing its physics bodies.
 * UpdateFormationReturnState runs per member and decides whether it is returning to its slot,
 * holding to fight an enemy in weapon reach, or left to the unit's own close combat. The flags it
 * sets on the Member are then read by ApplyFallbackSteering, which tries several motors in a fixed
 * priority: casualty refill, startup assembly, fine centering, and finally a march or return
 * command turned into bounded force. Per-member timestamps and cached samples live on Member, and
 * per-group state lives in _motion keyed by group id. Target and threat lookups are refreshed at
 * most every 0.1 s.
 */
namespace Testudo;

using HarmonyLib;
using System.Linq;
using UnityEngine;

internal sealed partial class PhalanxController : MonoBehaviour
{
    /// <summary>
    /// Takes over a grounded, non-kinematic member that is close to its target and nudges it onto
    /// the target. Returns true while it holds the member, so the caller skips other steering.
    /// Entry and exit use different distances: a member 0.8 m away is held only if centering was
    /// already active.
    /// </summary>
    private bool ApplyFineCentering(Member member,
        Rigidbody body, Vector3 target, Vector3 frameVelocity)
    {
        // Any missing piece, a kinematic body or an airborne unit ends centering. Clearing the
        // flag means the next attempt must again come within the tighter 0.72 m entry distance.
        if (member == null || body == null || body.isKinematic ||
            member.Unit == null || member.Unit.data == null ||
            !member.Unit.data.isGrounded)
        {
            if (member != null) member.FineCenteringActive = false;
            return false;
        }
        // The error is flattened to the horizontal, so a height gap between the target and the
        // hips never counts toward the release distance.
        var error = Flat(target - Position(member.Unit));
        var distance = Mathf.Sqrt(error.sqrMagnitude);
        // Hysteresis: a member engages at 0.72 m or less but stays held until it passes 0.95 m.
        // This keeps a unit hovering near 0.8 m from toggling every step.
        var releaseDistance = member.FineCenteringActive ? FineCenterExitDistance : FineCenterEnterDistance;
        if (distance > releaseDistance)
        {
            member.FineCenteringActive = false;
            // A negative sample time is the "no sample" marker, so SampleFineCenterFrameVelocity
            // restarts from zero on the next engagement instead of blending with stale motion.
            member.FineCenterSampleAt = -1f;
            return false;
        }
        member.FineCenteringActive = true;
        // OwnsFineCentering compares callers' targets against this stored value, allowing a 0.2 m
        // tolerance.
        member.FineCenteringTarget = target;
        // Only the horizontal part of the measured velocity feeds the correction, so vertical
        // bobbing of the body is ignored.
        var actual = body.GetPointVelocity(Position(member.Unit));
        actual.y = 0f;
        // The command combines the positional error, the measured velocity and the sampled frame
        // velocity, and is bounded using MarchSpeed. The acceleration step then limits it by
        // FineCenterImpactSpeedLimit.
        var command = SarissaReturnMath.CenterVelocity(error, actual,
            frameVelocity, MarchSpeed, FineCenterPositionGain, FineCenterDamping);
        var acceleration = SarissaReturnMath.CenterAcceleration(command,
            actual, FineCenterAcceleration, FineCenterImpactSpeedLimit);
        // Accelerations below 1e-7 squared are skipped so a settled body is not woken every step.
        // The method still returns true, because centering keeps ownership.
        if (acceleration.sqrMagnitude > .0000001f)
        {
            if (body.IsSleeping()) body.WakeUp();
            body.AddForce(acceleration, ForceMode.Acceleration);
        }
        return true;
    }
    /// <summary>
    /// Estimates how fast a member's target is moving from successive fixed-time calls, smoothed
    /// over steps. The cache is keyed by slot id, formation id and order type, and any change in
    /// these restarts the estimate.
    /// </summary>
    private Vector3 SampleFineCenterFrameVelocity(Member member,
        Vector3 target, int slotId, int formationId, int orderType)
    {
        var now = Time.fixedTime;
        // The first call after a reset or a key change only records the target and returns zero,
        // since one sample gives no velocity.
        if (member.FineCenterSampleAt < 0f ||
            member.FineCenterSampleSlotId != slotId ||
            member.FineCenterSampleFormationId != formationId ||
            member.FineCenterSampleOrder != orderType)
        {
            member.FineCenterSampleAt = now;
            member.FineCenterSampleTarget = target;
            member.FineCenterFrameVelocity = Vector3.zero;
            member.FineCenterSampleSlotId = slotId;
            member.FineCenterSampleFormationId = formationId;
            member.FineCenterSampleOrder = orderType;
            // The gait sample time is marked unset together with the rest of the sample state.
            member.FineCenterGaitSampleAt = -1f;
            return Vector3.zero;
        }
        var delta = now - member.FineCenterSampleAt;
        // Two calls within 0.1 ms, such as twice in the same fixed step, reuse the last estimate
        // instead of dividing by a near-zero interval.
        if (delta < .0001f) return member.FineCenterFrameVelocity;
        var targetMove = Flat(target - member.FineCenterSampleTarget);
        member.FineCenterSampleAt = now;
        member.FineCenterSampleTarget = target;
        // Large jumps of the target are not travel and feed nothing forward.
        if (targetMove.sqrMagnitude > 4f)
        {
            // The 4 is compared against a squared length, so a jump of more than 2 m between
            // samples zeroes the estimate.
            member.FineCenterFrameVelocity = Vector3.zero;
            return Vector3.zero;
        }
        // Example: the target moved 0.02 m over a 0.02 s step, which gives 1 m/s.
        var instant = targetMove / delta;
        // Below 0.05 m/s the target counts as standing still, and the estimate is zeroed outright
        // rather than decaying slowly through the blend.
        if (instant.magnitude < .05f)
        {
            member.FineCenterFrameVelocity = Vector3.zero;
            return Vector3.zero;
        }
        // Clamping to MarchSpeed first stops one spike from pushing the estimate past march pace.
        instant = Vector3.ClampMagnitude(instant, MarchSpeed);
        // Exponential blend of 55% old and 45% new. For example, a stored 1 m/s and a new 2 m/s
        // give 1.45 m/s.
        member.FineCenterFrameVelocity = member.FineCenterFrameVelocity * .55f +
                                         instant * .45f;
        return member.FineCenterFrameVelocity;
    }
    /// <summary>
    /// Tells other code whether fine centering currently controls this unit at this target. It
    /// requires a sarissa unit whose member is actively centering within 0.2 m of the given target.
    /// An active tangle lift wins outright. Otherwise centering gives way to returning, wrapping,
    /// forward combat, a local slot offset over 0.1 m, a nearby flank target, an enemy in weapon
    /// reach, or yielding. When no controller instance exists, the yielding check is skipped.
    /// </summary>
    internal static bool OwnsFineCentering(Landfall.TABS.Unit unit,
        Vector3 target)
    {
        if (unit == null || !SarissaRig.IsSarissa(unit) ||
            !TryGetAnyMember(unit, out var member) ||
            !member.FineCenteringActive ||
            FlatDistance(target, member.FineCenteringTarget) > .2f)
        {
            return false;
        }
        if (member.TangleLiftActive) return true;
        return !member.ReturningToFormation && member.WrapPhase == PhalanxRanks.WrapPhase.None &&
               !member.ForwardCombatPriority &&
               member.LocalSlotOffset.sqrMagnitude < .01f &&
               !IsNearbyFlankTarget(member, member.FlankTarget) &&
               !HasNativeWeaponReachTarget(unit) &&
               (_instance == null || !_instance.IsYielding(member));
    }
    /// <summary>
    /// Reads the unit's own targeting state through the reflected fields. It is true only when the
    /// targeted rigidbody belongs to a live unit of another team, the unit's target data is that
    /// same enemy's data, and the flat distance is within attack distance. If the reflected fields
    /// are missing, it is false.
    /// </summary>
    private static bool HasNativeWeaponReachTarget(Landfall.TABS.Unit unit)
    {
        if (unit == null || unit.data == null ||
            TargetMainRigField == null || TargetDataField == null)
        {
            return false;
        }
        var door = TargetMainRigField.GetValue(unit.data) as Rigidbody;
        var enemy = door == null ? null : door.GetComponentInParent<Landfall.TABS.Unit>();
        var unitTarget = TargetDataField.GetValue(unit.data);
        // Negative attack distances clamp to zero, and zero reach never counts as a target in
        // reach.
        var reach = Mathf.Max(0f, unit.m_AttackDistance);
        return reach > 0f && Live(enemy) && enemy.Team != unit.Team &&
               unitTarget != null && ReferenceEquals(unitTarget, enemy.data) &&
               FlatDistance(Position(unit), Position(enemy)) <= reach;
    }
    private void ApplyFallbackSteering(Member member, FormationLayout.Slot slot)
    {
        //Drives a formation member by applying steering forces on the rig's Rigidbody.
        if (member.Unit == null || member.Unit.Hip == null) return;
        var body = member.Unit.Hip.GetComponent<Rigidbody>();
        if (body == null || body.isKinematic || member.Unit.data == null ||
            !member.Unit.data.isGrounded) return;
        var position = Position(member.Unit);
        // Slotless members fall back to their deployment group. Without motion data for that
        // group, no steering is applied.
        var groupId = slot == null ? member.DeploymentGroupId : slot.GroupId;
        if (!_motion.TryGetValue(groupId, out var motion)) return;
        // A casualty refill motor that takes the member ends the step before any other motor runs.
        if (ApplyCasualtyRefillFixedMotor(member, motion, body, position))
        {
            return;
        }
        if (ShouldUseStartupAssemblyMotor(member, slot, motion))
        {
            // Startup assembly pulls the member to the slot's world position using the slot's
            // sampled velocity. The result is scaled by posture and applied equally to every rig.
            // If the motor declines, or the scaled result is negligible (squared below 1e-4),
            // control falls through to the later motors.
            var assignedTarget = SlotWorld(slot);
            var targetVelocity = SampleAssemblyTargetVelocity(member, slot.Id, assignedTarget);
            if (FormationAssemblyMotor.TryGetAcceleration(position, body.GetPointVelocity(position),
                assignedTarget, targetVelocity, StartupAssemblyMotorRadius, FormationAssemblyMotor.MaxVelocityCorrection,
                FormationAssemblyMotor.MaxAcceleration, FormationAssemblyMotor.PositionGain,
                FormationAssemblyMotor.VelocityDamping, out var assemblyAcceleration))
            {
                assemblyAcceleration *= UpdateStartupMotorPostureScale(member);
                if (assemblyAcceleration.sqrMagnitude > .0001f)
                {
                    ApplyStartupAccelerationToRigs(member.Unit, assemblyAcceleration);
                    return;
                }
            }
        }
        // When fine centering takes the member, march steering is skipped for this step.
        if (TryFineCenterControlled(member, slot, body)) return;
        // A returning, non-wrapping member with a slot heads straight to the slot centre.
        // Otherwise GetMovementTarget picks the slot's motion target or the stored rally point.
        var rawTarget = member.ReturningToFormation && slot != null &&
                        member.WrapPhase == PhalanxRanks.WrapPhase.None
            ? SlotWorld(slot)
            : GetMovementTarget(member, slot);
        var target = GetHandoffTarget(member, rawTarget);
        var destinationChange = target - member.SteeringTarget;
        destinationChange.y = 0f;
        // Progress tracking restarts when there is no sample yet, or when the destination's
        // squared horizontal change exceeds 0.25. The infinite distance
        // keeps any earlier measurement from carrying over.
        if (member.SteeringSampleAt < 0f || destinationChange.sqrMagnitude > .25f)
        {
            member.SteeringTarget = target;
            member.SteeringSampleAt = Time.time;
            member.SteeringProgressAt = Time.time;
            member.SteeringDistance = float.PositiveInfinity;
        }
        var remaining = target - position;
        remaining.y = 0f;
        // Within MovementFacingMinimumDistance of the target, no force is applied and the member
        // is treated as arrived.
        if (remaining.magnitude <= MovementFacingMinimumDistance) return;
        if (member.SteeringSampleAt < 0f)
        {
            member.SteeringSampleAt = Time.time;
            member.SteeringProgressAt = Time.time;
            member.SteeringDistance = remaining.magnitude;
        }
        else if (Time.time - member.SteeringSampleAt >= .12f)
        {
            if (PhalanxRanks.HasMadeDisplacementProgress(
                member.SteeringDistance, remaining.magnitude, .05f))
            {
                member.SteeringProgressAt = Time.time;
            }
            member.SteeringDistance = remaining.magnitude;
            member.SteeringSampleAt = Time.time;
        }
        var actual = body.GetPointVelocity(position);
        actual.y = 0f;
        // along is the part of the measured speed that points toward the target.
        var along = Vector3.Dot(actual, remaining.normalized);
        // Force is added only when steering looks stalled. That means no progress for 0.18 s,
        // NativeMoveAt not updated for 0.08 s, or 0.35 m/s or less directed at the target. A
        // member already moving well on its own is left alone.
        if (Time.time - member.SteeringProgressAt >= .18f ||
            Time.time - member.NativeMoveAt >= .08f || along <= .35f)
        {
            // Returning members get a return command at formation speed on top of the group's
            // travel. Others get a march command, whose final flag is true only for a slotted
            // member that is not wrapping.
            var command = member.ReturningToFormation
                ? SarissaReturnMath.BuildCommand(remaining,
                    GetFormationCommandSpeed(member, remaining), motion.Travel * MarchSpeed, 1.8f)
                : FormationGridMath.BuildMarchCommand(remaining, motion.Travel, MarchSpeed, SlotCorrectionLimit, FallbackSlotCorrectionSpeed,
                    slot != null && member.WrapPhase == PhalanxRanks.WrapPhase.None);
            var yielding = !member.ForwardCombatPriority && IsYielding(member);
            var combatPressure = member.ForwardCombatPriority;
            // Forward combat priority replaces the command, unless a tangle lift is active. The
            // member keeps pace with group travel, or stands still while the group is engaged.
            if (combatPressure && !member.TangleLiftActive)
            {
                command = motion.Engaged ? Vector3.zero : motion.Travel * MarchSpeed;
            }
            // A yielding member trails the group's travel plus a catch-up of 1.8 per metre
            // remaining, both capped at FormationCatchupSpeed. For example, 1 m remaining asks for
            // 1.8 m/s before the cap.
            if (yielding)
            {
                var trailing = motion.Engaged ? Vector3.zero : motion.Travel * MarchSpeed;
                var catchUp = Vector3.ClampMagnitude(remaining * FormationCatchupPositionGain,
                    FormationCatchupSpeed);
                command = Vector3.ClampMagnitude(trailing + catchUp,
                    FormationCatchupSpeed);
            }
            if (!combatPressure)
            {
                // Facing follows the command only when the handoff target differs from the raw
                // target by more than 0.1 m. Members under combat pressure keep their facing.
                if (Flat(target - rawTarget).sqrMagnitude > .01f &&
                    command.sqrMagnitude > .01f)
                    member.DesiredLook = command.normalized;
            }
            // When this member's travel look is in charge and it faces too far from the command,
            // force is withheld so the unit turns before it moves.
            if (!combatPressure && OwnsTravelLook(member, motion, command) &&
                SarissaReturnMath.ShouldHoldForTurn(Facing(member.Unit), command,
                NativeTurnStopAngle))
            {
                return;
            }
            // Returning or yielding members are bounded by FineCenterImpactSpeedLimit. All others
            // are bounded at 1.83.
            var maxForce = member.ReturningToFormation || yielding
                ? FineCenterImpactSpeedLimit : 1.83f;
            var force = FormationGridMath.BoundedMarchFeedback(command, actual,
                FallbackSteeringAcceleration, maxForce, 2.5f);
            // Forces with a squared size of 0.02 or less are skipped, so sleeping bodies are not
            // woken for negligible pushes.
            if (force.sqrMagnitude > .02f)
            {
                if (body.IsSleeping()) body.WakeUp();
                body.AddForce(force, ForceMode.Acceleration);
            }
        }
    }
    /// <summary>
    /// Missing unit data or a missing rig array does nothing, and kinematic rigs are skipped
    /// individually.
    /// </summary>
    private static void ApplyStartupAccelerationToRigs(Landfall.TABS.Unit unit, Vector3 acceleration)
    {
        // Every rig gets the same acceleration so the whole body moves together.
        var holder = unit == null || unit.data == null ? null : unit.data.allRigs;
        var bodies = holder == null ? null : holder.AllRigs;
        if (bodies == null) return;
        for (var i = 0; i < bodies.Length; i++)
        {
            var body = bodies[i];
            if (body == null || body.isKinematic) continue;
            if (body.IsSleeping()) body.WakeUp();
            body.AddForce(acceleration, ForceMode.Acceleration);
        }
    }
    /// <summary>
    /// Measures how upright the unit stands and returns a scale for the startup motor. Hip and body
    /// up vectors are dotted with world up, giving 1 upright and 0 lying on the side. Head height
    /// above the hips and head distance are also measured. The stored scale is then eased toward
    /// the new value by SarissaFormUpMath.MoveTowards at rate 4 over the fixed step, so a stumble
    /// does not cut force abruptly. Missing member data returns 1 without touching the stored
    /// scale.
    /// </summary>
    private static float UpdateStartupMotorPostureScale(Member member)
    {
        if (member == null || member.Unit == null || member.Unit.data == null) return 1f;
        var data = member.Unit.data;
        // These are fallbacks: the hip comes from data or Unit.Hip, and the body from the main rig
        // or the forward object. A missing hip reads as upright, a missing body copies the hip
        // reading, and a missing head leaves both head measures at zero.
        var hip = data.hip != null ? data.hip.transform : member.Unit.Hip;
        var body = data.mainRig != null ? data.mainRig.transform : data.characterForwardObject;
        var head = data.head;
        var hipUp = hip == null ? 1f : Vector3.Dot(hip.up, Vector3.up);
        var bodyUp = body == null ? hipUp : Vector3.Dot(body.up, Vector3.up);
        var headHeight = 0f;
        var headDistance = 0f;
        if (head != null && hip != null)
        {
            var fromHips = head.position - hip.position;
            headHeight = Vector3.Dot(fromHips, Vector3.up);
            headDistance = fromHips.magnitude;
        }
        var rawTarget = SarissaFormUpMath.PostureScale(hipUp, bodyUp,
            headHeight, headDistance);
        member.StartupMotorPostureScale = SarissaFormUpMath.MoveTowards(
            member.StartupMotorPostureScale, rawTarget, StartupMotorPostureResponse,
            Time.fixedDeltaTime);
        return member.StartupMotorPostureScale;
    }
    /// <summary>
    /// Allows the startup motor only during the first 8 s after the group's assembly start, before
    /// assembly completes and before engagement. The member must be active, grounded, upright, free
    /// of manual orders and possession, not wrapping, not in forward combat, not tangled, without a
    /// flank or reach target, and not yielding. Failing any one of these hands the member to the
    /// later motors.
    /// </summary>
    private bool ShouldUseStartupAssemblyMotor(Member member,
        FormationLayout.Slot slot, GroupMotion motion)
    {
        return member != null && slot != null && motion != null &&
            motion.GroupActive && !motion.AssemblyComplete &&
            !motion.Engaged && Time.time >= motion.AssemblyStartedAt &&
            Time.time - motion.AssemblyStartedAt < StartupAssemblyMotorWindow &&
            IsMemberActive(member) && member.Unit.data != null &&
            member.Unit.data.isGrounded && !KnockedDown(member.Unit) &&
            !ArcherVolley.BattleOrders.HasManualOrder(member.Unit) && !IsPossessed(member.Unit) &&
            Time.time - motion.AssemblyStartedAt < StartupAssemblyMotorWindow &&
            member.WrapPhase == PhalanxRanks.WrapPhase.None &&
            !member.ForwardCombatPriority && !Live(member.FlankTarget) &&
            !member.TangleLiftActive && !member.TangleManualLowering &&
            !IsNearbyFlankTarget(member, member.FlankTarget) &&
            !HasNativeWeaponReachTarget(member.Unit) &&
            !IsYielding(member);
    }
    /// <summary>
    /// Gives a slotless, active member with no manual order a place to head for. It picks the
    /// nearest free slot of its own team, or else the nearest point just outside the formation's
    /// edge. Squared distances are compared, which ranks candidates the same as plain distances.
    /// </summary>
    private void UpdateRallyTarget(Member member)
    {
        if (member == null || member.Slot != null || !IsMemberActive(member) ||
            ArcherVolley.BattleOrders.HasManualOrder(member.Unit)) return;
        var groupId = member.DeploymentGroupId;
        if (!_motion.TryGetValue(groupId, out var motion) || !motion.GroupActive ||
            !_groups.TryGetValue(groupId, out var groupSlots)) return;
        FormationLayout.Slot rallySlot = null;
        var bestDistance = float.PositiveInfinity;
        var position = Position(member.Unit);
        foreach (var candidate in groupSlots)
        {
            // A slot is free when MemberKey is negative. Slots of another team are never chosen.
            if (candidate.MemberKey >= 0 || candidate.Team != (int)member.Unit.Team) continue;
            var distance = FlatDistanceSquared(position, SlotWorld(candidate));
            if (distance < bestDistance)
            {
                bestDistance = distance;
                rallySlot = candidate;
            }
        }
        if (rallySlot != null)
        {
            member.MovementTarget = SlotWorld(rallySlot);
        }
        else
        {
            FormationLayout.Slot nearestBoundary = null;
            var boundaryPosition = Position(member.Unit);
            var boundaryDistance = float.PositiveInfinity;
            // Edges come from the extreme rows and columns. A corner slot adds two outward
            // directions: for a front-left slot, forward minus sideways normalizes to a diagonal,
            // placing the boundary 0.55 m out on that diagonal.
            var first = groupSlots.Min(candidate => candidate.Row);
            var last = groupSlots.Max(candidate => candidate.Row);
            var leftColumn = groupSlots.Min(candidate => candidate.Column);
            var rightColumn = groupSlots.Max(candidate => candidate.Column);
            foreach (var candidate in groupSlots)
            {
                var front = candidate.Row == first;
                var rear = candidate.Row == last;
                var left = candidate.Column == leftColumn;
                var right = candidate.Column == rightColumn;
                if (!front && !rear && !left && !right) continue;
                var outward = Vector3.zero;
                var forward = Flat(candidate.Forward).normalized;
                if (front) outward += forward;
                if (rear) outward -= forward;
                if (left || right)
                {
                    var sideways = Vector3.Cross(Vector3.up, forward).normalized;
                    outward += left ? -sideways : sideways;
                }
                // Outward directions can cancel. In a one-row group, an interior slot is both
                // front and rear, so the forward parts cancel and the slot is skipped.
                if (outward.sqrMagnitude < .01f) continue;
                outward.Normalize();
                var boundary = SlotWorld(candidate) + outward * .55f;
                var distance = FlatDistanceSquared(Position(member.Unit), boundary);
                if (distance >= boundaryDistance) continue;
                boundaryDistance = distance;
                nearestBoundary = candidate;
                boundaryPosition = boundary;
            }
            // If every edge candidate was skipped, the member's own position becomes its target,
            // holding it in place.
            member.MovementTarget = nearestBoundary == null
                ? Position(member.Unit) : boundaryPosition;
        }
        // A slot id of -1 marks this target as not tied to any slot. Facing is set to the group
        // heading.
        member.MovementTargetSlotId = -1;
        member.DesiredLook = motion.Heading;
    }
    /// <summary>
    /// A slotted member, given a slot, gets SlotMotionTarget. Otherwise it gets the stored
    /// MovementTarget, such as the rally point. A null member falls back to the slot's world
    /// position or zero.
    /// </summary>
    private Vector3 GetMovementTarget(Member member, FormationLayout.Slot slot)
    {
        if (member == null) return slot == null ? Vector3.zero : SlotWorld(slot);
        if (slot == null || member.Slot == null) return member.MovementTarget;
        return SlotMotionTarget(member, slot);
    }
    /// <summary>
    /// Decides each step whether a member returns to its slot, holds to fight an enemy in reach, or
    /// is left to the unit's own close combat. ApplyFallbackSteering and OwnsFineCentering read the
    /// flags set here. An inactive group, an uncontrolled or airborne unit, or a knocked-down unit
    /// clears every return and combat flag.
    /// </summary>
    private void UpdateFormationReturnState(Member member)
    {
        if (member == null || member.Unit == null) return;
        var groupId = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
        var hasMotion = _motion.TryGetValue(groupId, out var motion);
        if (!(hasMotion && motion.GroupActive && IsControlled(member) &&
            member.Unit.data != null && member.Unit.data.isGrounded &&
            !KnockedDown(member.Unit)))
        {
            member.ReturningToFormation = false;
            member.ForwardCombatPriority = false;
            member.ForwardCombatTarget = null;
            member.CombatHoldForRecovery = false;
            member.MinorSlotDisplacementSince = -1f;
            return;
        }
        var wrapReturn = member.WrapPhase == PhalanxRanks.WrapPhase.Return;
        var wrapping = member.WrapPhase == PhalanxRanks.WrapPhase.Outward ||
                       member.WrapPhase == PhalanxRanks.WrapPhase.Rearward;
        // A member counts as front of line when it stands more than FormationCatchupEnterDistance
        // ahead of the group's front plane, measured along the heading.
        var frontOfLine = hasMotion && Vector3.Dot(
            Flat(Position(member.Unit) - motion.FrontPlanePoint),
            Flat(motion.Heading).normalized) > FormationCatchupEnterDistance;
        // Returning destination is the slot center.
        var returnTarget = member.Slot == null ? GetMovementTarget(member, null)
            : SlotWorld(member.Slot);
        var distance = FlatDistance(Position(member.Unit), returnTarget);
        var reachedSlot = member.Slot != null && distance <= .72f;
        // shouldReturn only gates the threat search. Wrapping members and members with no reason
        // to return never search.
        var shouldReturn = member.ReturningToFormation ||
                           member.Slot == null || member.DisplacementSince >= 0f ||
                           distance > DisplacementDistance ||
                           frontOfLine;
        var threat = wrapReturn || wrapping || !shouldReturn
            ? null : GetWeaponReachThreat(member, groupId);
        var reach = Mathf.Max(0f, member.Unit.m_AttackDistance);
        var threatDistance = threat == null
            ? float.PositiveInfinity
            : FlatDistance(Position(member.Unit), Position(threat));
        // A threat counts only within the unit's attack reach, so zero reach means no threat.
        var hasWeaponReachThreat = threat != null && reach > 0f && threatDistance <= reach;
        var combatThreatPreempts = SarissaReturnMath.ThreatPreemptsReturn(
            !reachedSlot && (member.ReturningToFormation || frontOfLine ||
            member.CombatHoldForRecovery), hasWeaponReachThreat, threatDistance, reach);
        // When combat preempts return, the member holds for recovery, stops returning, takes
        // forward combat priority, and faces the threat if it is not on top of it.
        if (combatThreatPreempts)
        {
            member.CombatHoldForRecovery = true;
            member.ReturningToFormation = false;
            member.ForwardCombatPriority = true;
            member.ForwardCombatTarget = threat;
            var threatDirection = Flat(Position(threat) - Position(member.Unit));
            if (threatDirection.sqrMagnitude > .001f)
                member.DesiredLook = threatDirection.normalized;
            member.MinorSlotDisplacementSince = -1f;
            return;
        }
        // Combat flags are always cleared once no preemption applies. ShouldResumeAfterCombatHold
        // decides whether an earlier hold turns back into a return.
        var resumeRecovery = SarissaReturnMath.ShouldResumeAfterCombatHold(
            member.CombatHoldForRecovery, hasWeaponReachThreat, reachedSlot,
            wrapReturn || wrapping);
        member.CombatHoldForRecovery = false;
        member.ForwardCombatPriority = false;
        member.ForwardCombatTarget = null;
        if (resumeRecovery) member.ReturningToFormation = true;
        // A settled or reassigned member that is beyond catch-up distance or ahead of the line
        // must re-rank. This applies when it was reassigned, or has been displaced for at least
        // 0.18 s.
        var rerank = member.Slot != null &&
                    (member.HasSettledSlot || member.AssignmentReassigned) &&
                    (distance > FormationCatchupEnterDistance || frontOfLine) &&
                    (member.AssignmentReassigned || member.DisplacementSince >= 0f &&
                     Time.time - member.DisplacementSince >= FormationCatchupDisplacementSeconds);
        var returning = member.ReturningToFormation || rerank;
        // The member is left to its own combat when it has a nearby flank target, a slot offset
        // over 0.1 m, or a native close target. Returning or re-ranking overrides this.
        var nativeCloseTarget = IsNearbyFlankTarget(member, member.FlankTarget) ||
                                member.LocalSlotOffset.sqrMagnitude > .01f ||
                                GetNativeCloseTarget(member) != null;
        nativeCloseTarget = nativeCloseTarget && !returning;
        if (wrapping || (!combatThreatPreempts && nativeCloseTarget && !wrapReturn && !returning))
        {
            member.ReturningToFormation = false;
            member.MinorSlotDisplacementSince = -1f;
            return;
        }
        var entirePath = member.Slot == null;
        var commandTarget = returnTarget;
        var commandDistance = distance;
        // This method only ever sets HasReachedAssignedSlot to true. It does so once a slotted,
        // non-wrapping member without a native target comes within InitialAssemblyReachedDistance.
        var returnlessFrontApproach = member.Slot != null && !wrapReturn &&
            member.WrapPhase == PhalanxRanks.WrapPhase.None && !nativeCloseTarget;
        if (returnlessFrontApproach && commandDistance <= InitialAssemblyReachedDistance)
            member.HasReachedAssignedSlot = true;
        var initialReturn = SarissaReturnMath.ShouldEnterInitialAssembly(true,
            returnlessFrontApproach, member.HasReachedAssignedSlot, commandDistance, InitialAssemblyEnterDistance);
        // A minor approach applies after the slot was reached, while not engaged, and when the
        // member is more than 0.95 m from the slot.
        var minorApproach = member.Slot != null && member.HasReachedAssignedSlot &&
            member.WrapPhase == PhalanxRanks.WrapPhase.None &&
            !nativeCloseTarget && !motion.Engaged && commandDistance > MinorSlotReturnDistance;
        // The error is taken along the heading. When the row has a median lag, the error is made
        // relative to that rank, so a whole rank lagging evenly does not send every member back.
        // Slotless members look up key -1.
        var homeError = SarissaReturnMath.LongitudinalHomeError(
            commandTarget - Position(member.Unit), motion.Heading);
        if (motion.RankMedianLongitudinalLag.TryGetValue(
            member.Slot == null ? -1 : member.Slot.Row, out var rankLag))
        {
            homeError = SarissaReturnMath.RankRelativeLongitudinalError(homeError, rankLag);
        }
        var minorCorrection = SarissaReturnMath.ShouldEnterMinorCorrection(
            minorApproach, homeError, MinorSlotReturnDistance);
        // A minor correction must persist for 0.3 s before it starts a return. The start time is
        // stamped once and cleared as soon as the condition lapses.
        if (minorCorrection)
        {
            if (member.MinorSlotDisplacementSince < 0f)
                member.MinorSlotDisplacementSince = Time.time;
        }
        else
        {
            member.MinorSlotDisplacementSince = -1f;
        }
        var minorEntry = minorCorrection &&
            Time.time - member.MinorSlotDisplacementSince >= MinorSlotReturnDelay;
        var wasSettled = member.HasSettledSlot || member.AssignmentReassigned;
        var returnEntry = member.Slot != null && wasSettled &&
            distance > FormationCatchupEnterDistance &&
            (member.AssignmentReassigned || member.DisplacementSince >= 0f);
        // Measures time since reassignment when a timestamp exists, else since displacement, else
        // zero. Example: displaced at 10.0, now 10.25, gives 0.25, which passes the 0.18 threshold
        // given to ShouldEnter.
        var authoritativeSince = member.AssignmentReassigned &&
                                 member.AssignmentReassignedAt >= 0f
            ? Time.time - member.AssignmentReassignedAt
            : member.DisplacementSince < 0f ? 0f
            : Time.time - member.DisplacementSince;
        if (!member.ReturningToFormation &&
            (SarissaReturnMath.ShouldEnter(true, wrapReturn, entirePath, wasSettled,
                                           returnEntry, authoritativeSince, FormationCatchupDisplacementSeconds) ||
             initialReturn || minorEntry))
        {
            member.ReturningToFormation = true;
        }
        // Returning always cancels forward combat and the minor-correction timer.
        if (member.ReturningToFormation)
        {
            member.ForwardCombatPriority = false;
            member.ForwardCombatTarget = null;
        }
        if (member.ReturningToFormation) member.MinorSlotDisplacementSince = -1f;
        // The return ends at the same 0.72 m at which fine centering engages. Ending it also
        // clears the reassignment flag and its time.
        if (member.ReturningToFormation &&
            !SarissaReturnMath.ShouldContinue(true, true, true, entirePath,
                wrapReturn, commandDistance, .72f))
        {
            member.ReturningToFormation = false;
            member.AssignmentReassigned = false;
            member.AssignmentReassignedAt = -1f;
        }
        // While returning and far enough away, the member faces along its return command.
        if (member.ReturningToFormation && commandDistance >= MovementFacingMinimumDistance)
        {
            var direction = commandTarget - Position(member.Unit);
            direction.y = 0f;
            var command = SarissaReturnMath.BuildCommand(direction,
                GetFormationCommandSpeed(member, direction), motion.Travel * MarchSpeed, 1.8f);
            if (command.sqrMagnitude > .01f) member.DesiredLook = command.normalized;
        }
    }
    /// <summary>
    /// Returns MarchSpeed unless the member is returning. The enemy is chosen in order: flank
    /// target, native close target, then the group's target. nearEnemy means within attack
    /// distance. recrossingLine means the way home points toward that enemy with a cosine above
    /// 0.35, about 70 degrees. TargetSpeed then picks between march and catch-up speed.
    /// </summary>
    private float GetFormationCommandSpeed(Member member, Vector3 homeError)
    {
        if (member == null || !member.ReturningToFormation) return MarchSpeed;
        var groupId = member.Slot == null ? member.DeploymentGroupId : member.Slot.GroupId;
        _motion.TryGetValue(groupId, out var motion);
        var enemy = Live(member.FlankTarget) ? member.FlankTarget : GetNativeCloseTarget(member);
        if (enemy == null && motion != null && Live(motion.TargetEnemy))
            enemy = motion.TargetEnemy;
        var nearEnemy = enemy != null && FlatDistance(
            Position(member.Unit), Position(enemy)) <= Mathf.Max(0f,
            member.Unit.m_AttackDistance);
        var advancingOwnLine = enemy == null
            ? Vector3.zero
            : Flat(Position(enemy) - Position(member.Unit)).normalized;
        homeError.y = 0f;
        var recrossingLine = homeError.sqrMagnitude > .001f &&
                             advancingOwnLine.sqrMagnitude > .1f &&
                             Vector3.Dot(homeError.normalized,
                                 advancingOwnLine) > .35f;
        return SarissaReturnMath.TargetSpeed(MarchSpeed,
            FormationCatchupSpeed, true, nearEnemy, recrossingLine);
    }
    /// <summary>
    /// A unit is possessed when it is remotely controlled or its api reports possession.
    /// </summary>
    private static bool IsPossessed(Landfall.TABS.Unit u) =>
        u != null && (u.IsRemotelyControlled || u.api != null && u.api.IsPossessed);

    /// <summary>
    /// Null or dead units count as knocked down. So does a hip whose up vector dotted with world up
    /// falls below 0.45, roughly 63 degrees from vertical.
    /// </summary>
    private static bool KnockedDown(Landfall.TABS.Unit u) =>
        u == null || u.data == null || u.data.Dead ||
        u.Hip != null && Vector3.Dot(u.Hip.up, Vector3.up) < .45f;
    /// <summary>
    /// A unit is live only when it exists, is active in the hierarchy, and is flagged alive on both
    /// the unit and its data.
    /// </summary>
    private static bool Live(Landfall.TABS.Unit u) =>
        u != null && u.gameObject != null && u.gameObject.activeInHierarchy &&
        !u.dead && u.data != null && !u.data.Dead;
    /// <summary>
    /// Returns the unit's own combat target when it lies within attack distance plus 1 m of slack.
    /// The result is cached per member for 0.1 s. Inside that window it is only rechecked for
    /// liveness.
    /// </summary>
    private static Landfall.TABS.Unit GetNativeCloseTarget(Member member)
    {
        if (member == null) return null;
        if (Time.time < member.NativeTargetSampleAt)
        {
            return Live(member.NativeCloseTarget) ? member.NativeCloseTarget : null;
        }
        // The cache is cleared before the checks, so any failed lookup keeps returning null until
        // the next refresh.
        member.NativeTargetSampleAt = Time.time + NativeTargetSampleInterval;
        member.NativeCloseTarget = null;
        if (member == null || member.Unit == null || member.Unit.data == null ||
            TargetMainRigField == null || TargetDataField == null) return null;
        var door = TargetMainRigField.GetValue(member.Unit.data) as Rigidbody;
        if (door == null) return null;
        var enemy = door.GetComponentInParent<Landfall.TABS.Unit>();
        var unitTarget = TargetDataField.GetValue(member.Unit.data);
        if (!Live(enemy) || enemy.Team == member.Unit.Team ||
            unitTarget == null || !ReferenceEquals(unitTarget, enemy.data)) return null;
        var closeRange = Mathf.Max(0f, member.Unit.m_AttackDistance);
        if (closeRange <= 0f || FlatDistance(Position(member.Unit),
            Position(enemy)) > closeRange + 1f) return null;
        member.NativeCloseTarget = enemy;
        return member.NativeCloseTarget;
    }
    /// <summary>
    /// Finds an enemy within weapon reach, trying cheap candidates first: flank target, cached
    /// native target, then the group's target. After that it runs a physical overlap, sampled every
    /// 0.1 s into the member's own collider buffer. A buffer filled to its length may have dropped
    /// colliders, so the whole roster is then scanned. The final recheck drops a cached threat that
    /// has since died or left reach between samples.
    /// </summary>
    private Landfall.TABS.Unit GetWeaponReachThreat(Member member, int groupId)
    {
        if (member == null || member.Unit == null) return null;
        var reach = Mathf.Max(0f, member.Unit.m_AttackDistance);
        if (reach <= 0f) return null;
        var flank = Live(member.FlankTarget) ? member.FlankTarget : null;
        if (IsWeaponReachThreat(member, flank, reach)) return flank;
        var close = Live(member.NativeCloseTarget) ? member.NativeCloseTarget : null;
        if (IsWeaponReachThreat(member, close, reach)) return close;
        var hasMotion = _motion.TryGetValue(groupId, out var motion);
        var engaged = hasMotion && Live(motion.TargetEnemy) ? motion.TargetEnemy : null;
        if (IsWeaponReachThreat(member, engaged, reach)) return engaged;
        if (Time.time >= member.PhysicalThreatSampleAt)
        {
            member.PhysicalThreatSampleAt = Time.time + .1f;
            member.PhysicalReachThreat = null;
            // ~0 queries every layer, and trigger colliders are ignored.
            var count = Physics.OverlapSphereNonAlloc(Position(member.Unit), reach,
                member.NearbyThreatColliders, ~0, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var collider = member.NearbyThreatColliders[i];
                var candidate = collider == null ? null : collider.GetComponentInParent<Landfall.TABS.Unit>();
                if (!IsWeaponReachThreat(member, candidate, reach)) continue;
                member.PhysicalReachThreat = candidate;
                break;
            }
            if (member.PhysicalReachThreat == null &&
                count == member.NearbyThreatColliders.Length && _roster != null)
            {
                for (var i = 0; i < _roster.Count; i++)
                {
                    var candidate = _roster[i];
                    if (!IsWeaponReachThreat(member, candidate, reach)) continue;
                    member.PhysicalReachThreat = candidate;
                    break;
                }
            }
        }
        return IsWeaponReachThreat(member, member.PhysicalReachThreat, reach)
            ? member.PhysicalReachThreat : null;
    }
}
