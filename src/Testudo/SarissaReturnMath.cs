/*
 * Pure decision and steering math for a formation member's return to its slot. Predicates decide
 * when a return starts and when it continues, which carry pose and heading to use, and how fast
 * and in which direction to move. Nothing here keeps state: callers pass each frame's flags and
 * measurements, and they carry any hysteresis themselves by feeding values such as alreadyUpright
 * back in. Vectors are flattened to the ground plane before use. Negative gains, limits and
 * thresholds are treated as zero through Mathf.Max.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Testudo
{
	internal static class SarissaReturnMath
	{
		// The native board order is the single coherent retreat signal. Use only its own
		// high-level state, never its current target/movement: a passing enemy makes that
		// movement fields momentarily/plausibly zero and should leave an assembled or
		// boarded home under native control. The displacement test rescues a real board
		// audit order when native has already settled without moving a previously
		// displaced body.
		internal static bool ShouldEnter(
			bool eligible,
			bool wrapReturning,
			bool hasRallyTarget,
			bool previouslySettled,
			bool displaced,
			float displacementSeconds,
			float minimumDisplacementSeconds)
		{
			// Because && binds tighter than ||, the displacement clause is one conjunction. Take
			// an eligible member with no wrap or rally that was settled and is displaced: at 0.4 s
			// against a 0.5 s minimum it stays out, and it enters once the time reaches 0.5 s. A
			// negative minimum acts as zero.
			return eligible && (wrapReturning || hasRallyTarget || previouslySettled && displaced &&
				displacementSeconds >= Mathf.Max(0f, minimumDisplacementSeconds));
		}

	// A real, not-yet-reached assignment outside the formation's own staying
	// plane is a native stage order (typically the 7 m mixed/opening advance to a
	// pre-close stage). Testudo may measure the member's longitudinal club-axis
	// choice and speed the catch-up walk, but must not override TABS' facing,
	// trigger the retreat pose or drive Holdable.aimBy toward the distant
	// assignment. A close slot is ordinary line correction; keep that on the
	// native attack pose/control owner. The eligibility predicate is already narrow
	// (alive, standing, finite, native move order, 2 m mixed manager, the actual
	// assignment and no combat), and its 2.5 m distance is two native steps above
	// its 1 m arrival state.
	internal static bool ShouldEnterInitialAssembly(
		bool eligible, bool hasSlot, bool reachedSlot, float slotDistance, float enterDistance)
	{
		// The distance test is strict. With enterDistance 2.5, a slot 2.5 m away does not enter
		// but one 2.6 m away does. A reached slot never enters, whatever its distance.
		return eligible && hasSlot && !reachedSlot && slotDistance > Mathf.Max(0f, enterDistance);
	}

		// The unit already faces native's move target. Never guess another side: when
		// the rank majority supports the turn but this unit's heading and desired target
		// are opposite, stop advancing without emitting a lateral command or otherwise
		// overriding native turn ownership. Otherwise follow the desired direction.
		internal static Vector3 ForwardAdvanceDirection(
			Vector3 heading, Vector3 desired, bool majoritySupportsTurn)
		{
			// Both inputs are flattened first, so a tilted body or a target on a slope cannot
			// change the dot product below.
			heading.y = 0f;
			desired.y = 0f;
			if (heading.sqrMagnitude < 0.001f)
			{
				// With no usable heading there is nothing to compare. The desired direction wins,
				// or world forward when both vectors are degenerate.
				return desired.sqrMagnitude >= 0.001f ? desired.normalized : Vector3.forward;
			}
			heading.Normalize();
			if (desired.sqrMagnitude < 0.001f) return heading;
			desired.Normalize();
			// Example: heading (0,0,1) and desired (0,0,-1) give a dot of -1. The result is zero
			// when the majority supports the turn and (0,0,-1) otherwise. Any dot at or above zero
			// returns the normalized desired direction.
			return majoritySupportsTurn && Vector3.Dot(heading, desired) < 0f ? Vector3.zero : desired;
		}

	// An acquired major difference between facing and travel is a turn-management
	// boundary. Keep the arm/weapon posture in control; never ease the club while the
	// body is still to reach a steering transition. Small PID turns remain blended.
	internal static bool ShouldHoldForTurn(Vector3 facing, Vector3 travel, float maximumAngle)
	{
		facing.y = 0f;
		travel.y = 0f;
		// If either vector's squared length is at or below 0.001, the result is false, so a
		// standing member never holds. Example: facing north while travelling east is 90 degrees,
		// which holds for maximumAngle 60 but not for 120.
		return facing.sqrMagnitude > 0.001f && travel.sqrMagnitude > 0.001f &&
			Vector3.Angle(facing, travel) > Mathf.Max(0f, maximumAngle);
	}

	internal static bool ShouldContinue(
		bool active, bool eligible, bool hasTarget, bool slotlessRally,
		bool wrapReturning, float homeDistance, float exitDistance)
	{
		// All three conditions are required before any other case is considered. Losing the target
		// ends the return even during a rally or wrap.
		if (!active || !eligible || !hasTarget) return false;
		// A slotless native rally: the native destination IS the steering point, so it
		// stays authoritative — the home-arrival exit applies only to real slot assignments.
		if (slotlessRally || wrapReturning) return true;
		// Example: with exitDistance 1, the return ends at a homeDistance of 1 or less, while 1.01
		// keeps it running.
		return homeDistance > Mathf.Max(0f, exitDistance);
	}
	// Native owns the moving-arm direction; Testudo owns the pinned-house wrap. One
	// shared switch supplies the upright and neutral poses without adding another
	// weaponsHandler argument or a second, divergent comparison angle.
	internal static float PoseAngle(bool returning, float normalAngle)
	{
		// Returning always gives exactly 90. Otherwise the normal angle is clamped into 0..90, so
		// 120 becomes 90 and -10 becomes 0.
		return returning ? 90f : Mathf.Clamp(normalAngle, 0f, 90f);
	}

	internal static bool ShouldUseUprightReturnPose(
		bool returning, bool slotlessRally, bool assignmentReassigned,
		bool wrappingHome, bool alreadyUpright,
		float longitudinalHomeError, float enterLongitudinalError, float exitLongitudinalError)
	{
		// Not returning always ends the upright pose, even for a rally, a reassignment or a wrap.
		if (!returning) return false;
		if (slotlessRally || assignmentReassigned || wrappingHome)
			return true;
		// Hysteresis is carried by alreadyUpright. Example with enter 1.5 and exit 0.5: an error
		// of 1.0 stays lowered when not yet upright but stays upright when already upright, and
		// only an error below 0.5 releases it.
		float threshold = Mathf.Max(0f, alreadyUpright ?
			exitLongitudinalError : enterLongitudinalError);
		// The sign is dropped, so lagging and leading by the same distance count equally.
		return Mathf.Abs(longitudinalHomeError) >= threshold;
	}

	// Keep this identical to the production attack/return/combat-hold pose choice; it
	// is the only point that decides legacy native's sticky 90 degree last-frame aim.
	// Every other full mode preserves its own existing attack, return or hold aim.
	internal static bool SelectReturnPose(
		bool legacyPike, bool existingReturningPose, bool returning,
		bool slotlessRally, bool assignmentReassigned, bool wrappingHome,
		bool alreadyUpright, float longitudinalHomeError,
		float enterLongitudinalError, float exitLongitudinalError)
	{
		// Only the legacy pike mode is recomputed here. Every other mode passes its existing pose
		// flag straight through and ignores the remaining arguments.
		return legacyPike ? ShouldUseUprightReturnPose(
			returning, slotlessRally, assignmentReassigned, wrappingHome, alreadyUpright,
			longitudinalHomeError, enterLongitudinalError, exitLongitudinalError) :
			existingReturningPose;
	}

	/// <summary>
	/// Returns the signed length of the home error along the flattened formation heading, positive
	/// when the error points along the heading. Only the heading is normalized, so homeError
	/// (0,0,-2) with heading (0,0,5) gives -2.
	/// </summary>
	internal static float LongitudinalHomeError(Vector3 homeError, Vector3 formationHeading)
	{
		homeError.y = 0f;
		formationHeading.y = 0f;
		// A degenerate heading reports no error instead of normalizing a near-zero vector.
		if (formationHeading.sqrMagnitude < 0.001f) return 0f;
		formationHeading.Normalize();
		return Vector3.Dot(homeError, formationHeading);
	}

	// A corrected rank may face a new successor while one abreast comrade still
	// reports a small rear error and would nearly cancel a spacing signal with
	// opposite sign. Subtracting only that comrade's own-rank median removes that
	// abreast acquisition spread but preserves a member whose longitudinal spacing
	// really lags or leads as a whole rank.
	internal static float RankRelativeLongitudinalError(float individualLag, float rankMedianLag)
	{
		// Example: an individual lag of -0.3 in a rank whose median is -0.2 gives -0.1, so an
		// offset the whole rank shares does not count against the member.
		return individualLag - rankMedianLag;
	}

	internal static bool ShouldEnterMinorCorrection(
		bool otherwiseEligible, float rankRelativeLongitudinalError, float minimumError)
	{
		// The test uses the absolute value and >=, so an error exactly at minimumError enters in
		// either direction. A negative minimum lets every otherwise eligible member enter.
		return otherwiseEligible && Mathf.Abs(rankRelativeLongitudinalError) >=
			Mathf.Max(0f, minimumError);
	}

	/// <summary>
	/// Sorts the caller's list in place, so its order has changed after the call. [3,1,2] sorts to
	/// [1,2,3] and returns 2, while [4,1,3,2] sorts to [1,2,3,4] and averages the middle pair to
	/// 2.5. Null or empty input returns 0.
	/// </summary>
	internal static float Median(List<float> values)
	{
		if (values == null || values.Count == 0) return 0f;
		values.Sort();
		int index = values.Count / 2;
		if (values.Count % 2 != 0) return values[index];
		return (values[index - 1] + values[index]) * 0.5f;
	}

	// One comparison angle for both postures: the requested heading when it is to be
	// preserved, else the formation heading; the other one is the fallback when the
	// first is degenerate, and world forward is the last resort.
	internal static Vector3 SelectPoseHeading(
		Vector3 formationHeading, Vector3 requestedHeading, bool preserveRequestedHeading)
	{
		Vector3 heading = preserveRequestedHeading ? requestedHeading : formationHeading;
		heading.y = 0f;
		if (heading.sqrMagnitude < 0.001f)
		{
			heading = preserveRequestedHeading ? formationHeading : requestedHeading;
			heading.y = 0f;
		}
		// The result is always flat and of unit length. World forward is returned only when both
		// candidates are degenerate.
		if (heading.sqrMagnitude < 0.001f) return Vector3.forward;
		heading.Normalize();
		return heading;
	}

	// Native legacy Pike out of combat already computes its own clamped return
	// heading. That vector is also the 90 degree club axis target after the
	// last-frame attack/combat posture above; reapplying Testudo's anchored
	// formation heading would discard it and keep the rank's own facing target
	// (including its 180 degree North/South lanes) from reaching that pose.
	// Preserve exactly that one native vector when Legacy Pike reaches the
	// existing returning-steering branch; every other mode and state keeps the
	// existing Testudo heading (native-first in normal steering, then the
	// unit-local cache and formation 90 degree mathematical fallback).
	internal static Vector3 SelectLegacyPikeHeading(
		bool legacyPike, Vector3 formationHeading, Vector3 requestedHeading,
		bool preserveRequestedHeading)
	{
		// The non-legacy branch returns requestedHeading unchanged, neither flattened nor
		// normalized. Callers of that path receive its vertical component and length as they are.
		return legacyPike ? SelectPoseHeading(
			formationHeading, requestedHeading, preserveRequestedHeading) :
			requestedHeading;
	}

	/// <summary>
	/// Catch-up applies whenever returning, unless an enemy is in the envelope and the member is
	/// also moving toward it. An enemy in the envelope while moving away still gets catchupSpeed.
	/// Negative speeds become 0.
	/// </summary>
	internal static float TargetSpeed(
		float normalSpeed, float catchupSpeed, bool returning,
		bool enemyInWeaponEnvelope, bool movingTowardEnemy)
	{
		// Never catch up through the picture that triggered the returning sprint.
		if (returning && !(enemyInWeaponEnvelope && movingTowardEnemy))
			return Mathf.Max(0f, catchupSpeed);
		return Mathf.Max(0f, normalSpeed);
	}

		// Once a unit is back outside its enemy-wait envelope, the next enemy inside
		// that arc becomes a real collision/contact threat rather than a return waypoint.
		// Let native's own vector NPC combat/movement own the whole attack so sarissa
		// reach, reposition cadence and an already committed swing are uninterrupted.
		// Everything that is not a settled, threatened unit keeps the normal return.
		internal static bool ThreatPreemptsReturn(
			bool recoveryPending, bool hasEnemy, float enemyDistance, float weaponReach)
		{
			// Requires a positive reach and uses <=. An enemy at 3 m preempts with a reach of 3 m,
			// while a zero or negative reach never does. With no recovery pending, the return is
			// never preempted.
			return recoveryPending && hasEnemy && weaponReach > 0f && enemyDistance <= weaponReach;
		}
		internal static bool ShouldResumeAfterCombatHold(
			bool hadCombatHold, bool threatStillInReach,
			bool recoverySettled, bool wrapping)
		{
			// Resumes only when all four hold: a hold actually happened, the threat has left
			// reach, recovery has not already settled and no wrap is running.
			return hadCombatHold && !threatStillInReach && !recoverySettled && !wrapping;
		}

		// Damped local PD law around the moving frame velocity: the position term pulls
		// toward home, the damping term removes drift relative to the frame, and only the
		// correction is clamped to the maximum speed.
		internal static Vector3 CenterVelocity(
			Vector3 positionError, Vector3 actualVelocity, Vector3 frameVelocity,
			float maximumSpeed, float positionGain, float damping)
		{
			positionError.y = 0f;
			actualVelocity.y = 0f;
			frameVelocity.y = 0f;
			Vector3 driftVelocity = actualVelocity - frameVelocity;
			Vector3 command = positionError * Mathf.Max(0f, positionGain) -
				driftVelocity * Mathf.Max(0f, damping);
			float magnitude = Mathf.Sqrt(command.sqrMagnitude);
			float limit = Mathf.Max(0f, maximumSpeed);
			// The second test avoids dividing by a near-zero magnitude; such a command is returned
			// unscaled.
			if (magnitude > limit && magnitude > 0.0001f) command *= limit / magnitude;
			// Only the correction is limited, and frameVelocity is added back unclamped. Example:
			// positionError (2,0,0) with gain 1.5 and no drift gives command (3,0,0). With
			// maximumSpeed 2 it scales to (2,0,0), and a frame velocity of (0,0,1) makes the
			// result (2,0,1).
			return frameVelocity + command;
		}

		// Limit the desired correction acceleration, not only its speed. A detached
		// comrade already carrying a large minus-`Ahead` drift can otherwise ask for
		// the same +`Ahead` speed at the same instant as an on-formation neighbour.
		// The impulse test gates the final authority while TABS is still actively
		// refusing a contact: hold native motion with zero legacy velocity rather than
		// adding residual/correction force into the protected file.
		internal static Vector3 CenterAcceleration(
			Vector3 desiredVelocity, Vector3 actualVelocity,
			float maximumAcceleration, float impactSpeedLimit)
		{
			desiredVelocity.y = 0f;
			actualVelocity.y = 0f;
			// Only horizontal speed is tested, since y was cleared. Above impactSpeedLimit the
			// whole correction is zero rather than scaled. A negative limit acts as zero, so then
			// any horizontal motion suppresses it.
			if (actualVelocity.magnitude > Mathf.Max(0f, impactSpeedLimit))
				return Vector3.zero;
			Vector3 acceleration = desiredVelocity - actualVelocity;
			float magnitude = Mathf.Sqrt(acceleration.sqrMagnitude);
			float limit = Mathf.Max(0f, maximumAcceleration);
			// Example: desired (2,0,0), actual (0,0,0) and maximumAcceleration 1 give (1,0,0). A
			// difference already under the limit passes unchanged.
			return magnitude > limit && magnitude > 0.0001f ?
				acceleration * (limit / magnitude) : acceleration;
		}

		// Keep the settled speed-correction filter in m/s of relative speed. Convert
		// that lag once into the exact walk-tree pulse multiplier (the same value the
		// old divide/clamp pair produced immediately afterwards), so native step timing
		// still owns cadence instead of stacking Animator-speed procedural motion.
		internal static float MovingGaitPulseMultiplier(
			float longitudinalError, float smoothedRelativeSpeed, float positionGain,
			float velocityDamping, float maximumBoost, float maximumBrake)
		{
			// Example: error 0.5 with gain 0.4, and relative speed 0.1 with damping 1, give 0.2 -
			// 0.1 = 0.1, so the multiplier is 1.1.
			float adjustment = longitudinalError * Mathf.Max(0f, positionGain) -
				smoothedRelativeSpeed * Mathf.Max(0f, velocityDamping);
			// With boost 0.25 and brake 0.3 the range is 0.7..1.25, so 1.1 passes, while an
			// adjustment of -0.5 would stop at 0.7.
			return Mathf.Clamp(1f + adjustment,
				1f - Mathf.Max(0f, maximumBrake), 1f + Mathf.Max(0f, maximumBoost));
		}

		// Frame velocity plus the signed position term, limited to the given speed.
		internal static Vector3 BuildCommand(
			Vector3 homeError, float speed, Vector3 frameVelocity, float positionGain)
		{
			homeError.y = 0f;
			frameVelocity.y = 0f;
			// Unlike CenterVelocity, the frame velocity sits inside the clamp, so speed caps the
			// total. Example: frame (1,0,0), homeError (0,0,2) and gain 1 give (1,0,2), about 2.24
			// long. With speed 1.5 this scales to about (0.67,0,1.34).
			return ClampMagnitude(
				frameVelocity + homeError * Mathf.Max(0f, positionGain),
				Mathf.Max(0f, speed));
		}

		// Deliberately not Vector3.ClampMagnitude: the Mono SDK referenced by CI may
		// predate that Unity 2017.3 helper. Return a zero command untouched.
		private static Vector3 ClampMagnitude(Vector3 value, float limit)
		{
			float magnitude = Mathf.Sqrt(value.sqrMagnitude);
			// Scaling keeps the direction and only shortens vectors: a length of 4 with limit 2 is
			// halved, and anything at or under the limit is returned as is.
			return magnitude > limit && magnitude > 0.0001f ? value * (limit / magnitude) : value;
		}
	}
}
