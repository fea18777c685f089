/*
 * Drives the carried angle and heading of one unit's held weapon by overwriting the axis vectors
 * of its holdable data, and puts the game's own axes back afterwards. TryCreate checks the
 * blueprint, the right-hand weapon, its holdable and the rig and PID objects read by reflection.
 * The constructor then captures the native axes, caches colliders and registers the rig with
 * SarissaShaftContactRelief. Each frame ApplyAngle revalidates through IsValid, slews a cached
 * angle and heading, converts the target axes into the character's local frame and writes them,
 * and for a pike may also turn the weapon's rigidbody. ReleasePose restores the axes and
 * resynchronizes the caches; Dispose restores them once and unregisters.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Testudo
{
	// Overrides the carried post angle only while Landfall still owns Sarissa's confirmed held release.
	// Every frame the target is revalidated against the unit, Holdable, rig and PID instance before
	// the already-authorized HoldableDataInstance axes are replaced. ReleasePose and Dispose restore
	// both saved native fields, also when the asset/instances fail validation.
	internal sealed class SarissaRig : IDisposable
	{
		/// <summary>
		/// Rate passed, together with Time.deltaTime, to SarissaPoseMath.AdvanceAngle when the
		/// carried angle is slewed.
		/// </summary>
		private const float AngleSpeed = 120f;
		/// <summary>
		/// Serves as the heading slew rate for AdvanceHeading and, multiplied by fixedDeltaTime, as
		/// the per-step cap on the upright swing: 240 × 0.02 s = 4.8 degrees per physics step.
		/// </summary>
		private const float HeadingSpeed = 240f;
		/// <summary>
		/// Reflection handles are resolved once. If a member is absent, its handle is null and both
		/// TryCreate and IsValid then fail instead of throwing.
		/// </summary>
		private static readonly FieldInfo WeaponHoldableField = AccessTools.Field(typeof(Weapon), "holdable");
		private static readonly FieldInfo HoldableRigField = AccessTools.Field(typeof(Holdable), "rig");
		private static readonly FieldInfo HoldablePidField = AccessTools.Field(typeof(Holdable), "pidData");

		private readonly Unit _unit;
		private readonly Weapon _weapon;
		private readonly Holdable _holdable;
		private readonly Rigidbody _body;
		private readonly PidDataInstance _pid;
		/// <summary>
		/// ApplyAngle writes into this same live instance, so its axes stay overridden until
		/// RestoreNativePose runs.
		/// </summary>
		private readonly HoldableDataInstance _nativeData;
		private readonly DataHandler _data;
		private readonly Collider[] _unitColliders;
		private readonly Collider[] _armHandColliders;
		private readonly Collider[] _shaftColliders;
		/// <summary>
		/// Captured before any write, so these are the game's own axes for this instance.
		/// ReleasePose and Dispose always restore them, and their lengths are reused when new axes
		/// are converted.
		/// </summary>
		private readonly Vector3 _nativeForward;
		private readonly Vector3 _nativeUp;
		/// <summary>
		/// The slewed state carried between frames. ReleasePose resets it from the weapon's actual
		/// pose.
		/// </summary>
		private float _currentAngle;
		private Vector3 _currentHeading;
		private bool _hasCurrentHeading;
		private bool _disposed;

		private SarissaRig(
			Unit unit, Weapon weapon, Holdable holdable, Rigidbody body,
			PidDataInstance pid, HoldableDataInstance nativeData)
		{
			_unit = unit;
			_weapon = weapon;
			_holdable = holdable;
			_body = body;
			_pid = pid;
			_nativeData = nativeData;
			_data = unit.data;
			// Inactive children are included, so colliders that are switched off now are still
			// listed.
			_unitColliders = unit.GetComponentsInChildren<Collider>(true);
			_armHandColliders = FindArmHandColliders(unit, _data, _unitColliders);

				// Shaft colliders are the weapon's solid colliders attached to the rigidbody the
				// holdable moves. Triggers and colliders on other bodies are left out.
				Collider[] weaponColliders = weapon.GetComponentsInChildren<Collider>(true);
				System.Collections.Generic.List<Collider> shaftColliders =
					new System.Collections.Generic.List<Collider>(weaponColliders.Length);
				for (int i = 0; i < weaponColliders.Length; i++)
				{
					Collider collider = weaponColliders[i];
					if (collider != null && !collider.isTrigger && collider.attachedRigidbody == body)
						shaftColliders.Add(collider);
				}
				_shaftColliders = shaftColliders.ToArray();

			_nativeForward = nativeData.forwardRotation;
			_nativeUp = nativeData.upRotation;
			_currentAngle = CurrentAngle;
			// Seeds the heading cache from the weapon's flattened forward axis, so the first
			// ApplyAngle slews from the current pose. A vertical shaft leaves the cache unset
			// until ApplyAngle fills it.
			_currentHeading = Vector3.ProjectOnPlane(
				weapon.transform.TransformDirection(Vector3.forward), Vector3.up);
			_hasCurrentHeading = _currentHeading.sqrMagnitude >= 0.001f;
			if (_hasCurrentHeading) _currentHeading.Normalize();
			// Registration comes last, after every field is set, and only Dispose undoes it, so
			// each created rig needs its Dispose call.
			SarissaShaftContactRelief.RegisterRig(unit, this);
		}

		internal Unit Unit { get { return _unit; } }
		internal Collider[] UnitColliders { get { return _unitColliders; } }
		internal Collider[] ArmHandColliders { get { return _armHandColliders; } }
		internal Collider[] ShaftColliders { get { return _shaftColliders; } }

		internal bool IsArmHandCollider(Collider collider)
		{
			// Membership is a linear scan by reference over the cached array; null or unlisted
			// colliders return false.
			if (collider == null) return false;
			for (int i = 0; i < _armHandColliders.Length; i++)
			{
				if (_armHandColliders[i] == collider) return true;
			}
			return false;
		}

		// Solid colliders whose rigidbody sits on an arm, elbow, wrist or hand bone.
		private static Collider[] FindArmHandColliders(Unit unit, DataHandler data, Collider[] colliders)
		{
			// Missing inputs give an empty array rather than null, so callers can iterate without
			// checks.
			if (unit == null || data == null || colliders == null || colliders.Length == 0)
				return new Collider[0];

			System.Collections.Generic.HashSet<Transform> roots =
				new System.Collections.Generic.HashSet<Transform>();
			AddRoot(roots, data.leftArm);
			AddRoot(roots, data.rightArm);
			AddRoot(roots, data.leftHand);
			AddRoot(roots, data.rightHand);
			// Bones are also matched by name, ignoring case, which adds elbows, wrists and any arm
			// or hand bone the data handler does not reference. The set drops duplicates.
			foreach (Transform bone in unit.GetComponentsInChildren<Transform>(true))
			{
				if (bone == null) continue;
				string name = bone.name;
				bool armOrHand =
					string.Equals(name, "armLeft", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(name, "elbowLeft", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(name, "wristLeft", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(name, "handLeft", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(name, "armRight", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(name, "elbowRight", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(name, "wristRight", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(name, "handRight", StringComparison.OrdinalIgnoreCase);
				if (armOrHand) roots.Add(bone);
			}
			if (roots.Count == 0) return new Collider[0];

			System.Collections.Generic.List<Collider> result =
				new System.Collections.Generic.List<Collider>();
			for (int i = 0; i < colliders.Length; i++)
			{
				Collider collider = colliders[i];
				// Only solid colliders that have a rigidbody can qualify.
				if (collider == null || collider.isTrigger || collider.attachedRigidbody == null)
					continue;
				Transform owner = collider.attachedRigidbody.transform;
				foreach (Transform root in roots)
				{
					// A collider counts when its rigidbody's transform is a root or lies under
					// one. The break stops at the first matching root, so no collider is added
					// twice.
					if (owner == root || owner.IsChildOf(root))
					{
						result.Add(collider);
						break;
					}
				}
			}
			return result.ToArray();
		}

		private static void AddRoot(System.Collections.Generic.HashSet<Transform> roots, Transform root)
		{
			if (root != null) roots.Add(root);
		}

		internal Vector3 ShaftAxis
		{
			get
			{
				if (_weapon == null) return Vector3.forward;
				Vector3 axis = _weapon.transform.TransformDirection(Vector3.forward);
				return axis.sqrMagnitude >= 0.001f ? axis.normalized : Vector3.forward;
			}
		}

		internal Vector3 Position
		{
			get
			{
				// Prefers the main rig, then the hip, then the unit's own transform. It returns
				// the world origin only when there is no unit.
				if (_data != null && _data.mainRig != null) return _data.mainRig.position;
				if (_data != null && _data.hip != null) return _data.hip.position;
				return _unit == null ? Vector3.zero : _unit.transform.position;
			}
		}

		internal bool IsValid
		{
			get
			{
				// Fails if anything captured at creation has been swapped or released. That covers
				// a disposed rig, a blueprint no longer managed, a holdable no longer held by this
				// unit's data in either hand, or a holdable now pointing at different data or a
				// different PID instance.
				if (_disposed || !IsSarissa(_unit) || _weapon == null || _holdable == null
					|| _body == null || _pid == null || _nativeData == null
					|| _unit.holdingHandler == null || !_holdable.held
					|| _holdable.holderData != _data || (
						_unit.holdingHandler.rightObject != _holdable
						&& _unit.holdingHandler.leftObject != _holdable)
					|| _holdable.holdableData != _nativeData || _holdable.pidData != _pid
					|| WeaponHoldableField == null
					|| WeaponHoldableField.GetValue(_weapon) != _holdable)
				{
					return false;
				}

				// The reflected rig and PID fields must still hold exactly the captured objects,
				// compared by reference, so a rebuilt or re-equipped weapon invalidates the rig.
				return HoldableRigField != null
					&& HoldableRigField.GetValue(_holdable) == (object)_body
					&& HoldablePidField != null
					&& HoldablePidField.GetValue(_holdable) == (object)_pid;
			}
		}

		internal float CurrentAngle
		{
			get
			{
				// Returns the shaft's elevation above the horizontal in degrees, from atan2 of its
				// vertical and horizontal parts. Axis (0, 0.707, 0.707) gives 45, straight up
				// gives 90 and a downward shaft gives a negative angle. With no weapon or a
				// degenerate axis, the cached value is returned.
				if (_weapon == null) return _currentAngle;
				Vector3 worldAxis = _weapon.transform.TransformDirection(Vector3.forward);
				Vector3 planarAxis = Vector3.ProjectOnPlane(worldAxis, Vector3.up);
				return worldAxis.sqrMagnitude < 0.001f ? _currentAngle :
					Mathf.Atan2(Vector3.Dot(worldAxis.normalized, Vector3.up),
						planarAxis.magnitude) * Mathf.Rad2Deg;
			}
		}

		internal static bool IsSarissa(Unit unit)
		{
			return StockFormationWeapons.IsManagedBearer(unit == null ? null : unit.unitBlueprint);
		}

		// The caller must have just confirmed Landfall's own held attack release.
		// Creation deliberately performs no load/attach/transform mutation.
		internal static bool TryCreate(Unit unit, out SarissaRig rig)
		{
			rig = null;
			// Every failed check returns false with rig left null; nothing is created unless all
			// checks pass.
			if (!IsSarissa(unit) || unit.data == null || unit.data.characterForwardObject == null
				|| unit.WeaponHandler == null || unit.holdingHandler == null)
			{
				return false;
			}

			UnitBlueprint blueprint = unit.unitBlueprint;
			// Only the right-hand weapon is considered, and it must match the blueprint's right
			// weapon.
			Weapon weapon = unit.WeaponHandler.rightWeapon;
			if (!StockFormationWeapons.MatchesWeapon(blueprint, blueprint.RightWeapon, weapon))
				return false;

			// The weapon's own holdable field must reference this same Holdable component, which
			// ties the component to this weapon.
			Holdable holdable = weapon.GetComponent<Holdable>();
			if (holdable == null || holdable.holdableData == null
				|| WeaponHoldableField == null
				|| WeaponHoldableField.GetValue(weapon) != (object)holdable)
			{
				return false;
			}

			Rigidbody body = HoldableRigField == null ? null :
				HoldableRigField.GetValue(holdable) as Rigidbody;
			PidDataInstance pid = HoldablePidField == null ? null :
				HoldablePidField.GetValue(holdable) as PidDataInstance;
			HoldableDataInstance nativeData = holdable.holdableData;
			if (body == null || pid == null || nativeData == null || nativeData.leftHand == null
				|| nativeData.rightHand == null)
			{
				return false;
			}

			rig = new SarissaRig(unit, weapon, holdable, body, pid, nativeData);
			return true;
		}

		internal bool ApplyAngle(float degrees)
		{
			// This overload aims along the character's current forward, or along world forward
			// when that object is missing.
			Vector3 heading = _data == null || _data.characterForwardObject == null
				? Vector3.forward : _data.characterForwardObject.forward;
			return ApplyAngle(degrees, heading);
		}

		internal bool ApplyAngle(
			float degrees, Vector3 heading, bool alignLegacyPike = false,
			bool nativeAttackCooldown = false, bool constrainFormationPlane = false)
		{
			// An invalid target is released before returning, so the game's own axes come back on
			// the first frame validation fails.
			if (!IsValid)
			{
				ReleasePose();
				return false;
			}

			float target = Mathf.Clamp(degrees, 0f, 90f);
			_currentAngle = SarissaPoseMath.AdvanceAngle(
				_currentAngle, target, AngleSpeed, Mathf.Max(Time.deltaTime, 0f));
			if (_data == null || _data.characterForwardObject == null)
				return false;

			heading.y = 0f;
			// An empty heading falls back to the character's forward. That vector may tilt, which
			// is why it is flattened again on the next line.
			if (heading.sqrMagnitude < 0.001f) heading = _data.characterForwardObject.forward;
			heading.y = 0f;
			if (!_hasCurrentHeading)
			{
				// First use of this cache starts from the weapon's current planar axis.
				// Later changes are still time-slewed below, so a moving formation
				// cannot snap abruptly.
				_currentHeading = Vector3.ProjectOnPlane(
					_weapon.transform.TransformDirection(Vector3.forward), Vector3.up);
				if (_currentHeading.sqrMagnitude < 0.001f) _currentHeading = heading;
				_currentHeading.Normalize();
				_hasCurrentHeading = true;
			}
			// The heading is slewed at HeadingSpeed rather than set, so a sudden change of
			// requested heading turns the weapon over several frames.
			_currentHeading = SarissaPoseMath.AdvanceHeading(
				_currentHeading, heading, HeadingSpeed, Mathf.Max(Time.deltaTime, 0f));
			Vector3 worldShaft;
			Vector3 worldUp;
			CalculateWorldAxes(_currentAngle, _currentHeading,
				_data.characterForwardObject.forward, out worldShaft, out worldUp);
			// A legacy pike asked for 89 degrees or more is carried exactly upright
			// (90 degrees) rather than at the slewed sample angle.
			bool straightUp = alignLegacyPike && degrees >= 89f;
			if (straightUp)
				CalculateWorldAxes(90f, _currentHeading,
					_data.characterForwardObject.forward, out worldShaft, out worldUp);

			Vector3 localShaft;
			Vector3 localUp;
			// Passing the captured native lengths keeps the written vectors as long as the game's
			// own; only their direction changes.
			ConvertAxesToLocal(
				_data.characterForwardObject.rotation, worldShaft, worldUp,
				_nativeForward.magnitude, _nativeUp.magnitude, out localShaft, out localUp);
			_nativeData.forwardRotation = localShaft;
			_nativeData.upRotation = localUp;
			// The axes are written before the rigidbody steps run. The plane correction is skipped
			// for the upright carry, leaving only the upright swing on a vertical shaft.
			ApplyLegacyPikeAxisVelocity(
				alignLegacyPike, nativeAttackCooldown, worldShaft, straightUp);
			ApplyLegacyPikeFormationPlane(
				constrainFormationPlane && !straightUp, nativeAttackCooldown, _currentHeading);
			return true;
		}

		private void ApplyLegacyPikeFormationPlane(
			bool eligible, bool nativeAttackCooldown, Vector3 targetHeading)
		{
			// Runs only for pike blueprints on a live, grounded unit with a non-kinematic body;
			// otherwise nothing is touched.
			if (!eligible || !StockFormationWeapons.IsPike(
				_unit == null ? null : _unit.unitBlueprint)
				|| _body == null || _body.isKinematic || _unit == null || _unit.dead
				|| _data == null || !_data.isGrounded)
			{
				return;
			}
			// During the native attack cooldown the yaw nudge is gentler: at most 1 degree with
			// gain 0.25, against 3 degrees and 0.4 otherwise.
			float maximumDegrees = nativeAttackCooldown ? 1f : 3f;
			float gain = nativeAttackCooldown ? 0.25f : 0.4f;
			float correction = SarissaFormationPlaneMath.CorrectionDegrees(
				ShaftAxis, targetHeading, 0.5f, gain, maximumDegrees);
			// The correction is applied as a rotation about world up on top of the body's current
			// rotation, and values of 0.001 or less are skipped.
			if (Mathf.Abs(correction) > 0.001f)
				_body.MoveRotation(Quaternion.AngleAxis(correction, Vector3.up) * _body.rotation);
		}

		private void ApplyLegacyPikeAxisVelocity(
			bool eligible, bool nativeAttackCooldown, Vector3 targetAxis, bool uprightCarry)
		{
			// Unlike the plane correction, the upright carry runs even when the unit is not
			// grounded.
			if (!eligible || !StockFormationWeapons.IsPike(
				_unit == null ? null : _unit.unitBlueprint)
				|| _body == null || _body.isKinematic || _unit == null || _unit.dead
				|| _data == null || !_data.isGrounded && !uprightCarry)
			{
				return;
			}
			if (uprightCarry)
			{
				ApplyUprightPikeSwing();
				return;
			}
			Vector3 velocity = _body.velocity;
			Vector3 angularVelocity = _body.angularVelocity;
			// Every cooldown value is smaller, so the step pushes less while the game's attack
			// recovers.
			float responseRate = nativeAttackCooldown ? 4f : 12f;
			float damping = nativeAttackCooldown ? 2f : 2.4f;
			float maximumSpeed = nativeAttackCooldown ? 0.75f : 3f;
			float maximumAcceleration = nativeAttackCooldown ? 18f : 80f;
			SarissaAxisVelocityMath.ApplyStep(
				ref velocity, ref angularVelocity, ShaftAxis, targetAxis,
				Time.fixedDeltaTime, responseRate, damping, maximumSpeed, maximumAcceleration);
			// Only the angular velocity is written back to the body.
			_body.angularVelocity = angularVelocity;
		}

		private void ApplyUprightPikeSwing()
		{
			Vector3 axis = ShaftAxis;
			if (axis.sqrMagnitude < 0.001f) return;
			axis.Normalize();
			Vector3 up = Vector3.up;
			// The angle between the shaft and world up: 0 when vertical and 180 when pointing
			// straight down.
			float direct = Mathf.Acos(Mathf.Clamp(Vector3.Dot(axis, up), -1f, 1f)) *
				Mathf.Rad2Deg;
			if (direct > 0.01f)
			{
				// Rotating about shaft × up tips the shaft toward vertical. When the two are
				// parallel or opposite the cross product vanishes, so the heading, then world
				// right, projected off the shaft supplies a perpendicular axis.
				Vector3 rotateAxis = Vector3.Cross(axis, up);
				if (rotateAxis.sqrMagnitude < 0.0001f)
				{
					rotateAxis = Vector3.ProjectOnPlane(_currentHeading, axis);
					if (rotateAxis.sqrMagnitude < 0.0001f)
						rotateAxis = Vector3.ProjectOnPlane(Vector3.right, axis);
				}
				// Example: a shaft 30 degrees off vertical with a 0.02 s step closes 4.8 degrees
				// per step and reaches upright in about seven steps.
				float maximum = HeadingSpeed * Mathf.Max(Time.fixedDeltaTime, 0f);
				float angle = Mathf.Min(direct, maximum);
				if (angle > 0.001f)
					_body.MoveRotation(
						Quaternion.AngleAxis(angle, rotateAxis.normalized) * _body.rotation);
			}

			// Keep the spin about the shaft and damp only the off-axis residual so the
			// uprighting converges instead of being fought by the stale ground pose.
			Vector3 angularVelocity = _body.angularVelocity;
			Vector3 axial = axis * Vector3.Dot(angularVelocity, axis);
			Vector3 residual = angularVelocity - axial;
			const float damping = 5f;
			// With damping 5 and a 0.02 s step the factor is exp(-0.1), about 0.905, so the
			// off-axis spin loses roughly 10% per step.
			float factor = Mathf.Exp(
				-damping * Mathf.Max(Time.fixedDeltaTime, 0f));
			_body.angularVelocity = axial + residual * factor;
		}

		// Normalized shaft (along the heading at 0 degrees, straight up at 90 degrees) so the
		// point leans outward above the interlocked shields. The up axis lies in the same
		// vertical plane; magnitudes are restored in ConvertAxesToLocal.
		internal static void CalculateWorldAxes(
			float degrees, Vector3 heading, Vector3 fallbackHeading,
			out Vector3 shaft, out Vector3 targetUp)
		{
			// The heading is flattened, then replaced by the flattened fallback, and finally by
			// world forward when it has no horizontal part.
			heading = Vector3.ProjectOnPlane(heading, Vector3.up);
			if (heading.sqrMagnitude < 0.001f)
				heading = Vector3.ProjectOnPlane(fallbackHeading, Vector3.up);
			if (heading.sqrMagnitude < 0.001f) heading = Vector3.forward;
			heading.Normalize();
			float radians = Mathf.Clamp(degrees, 0f, 90f) * Mathf.Deg2Rad;
			float vertical = Mathf.Sin(radians);
			float planar = Mathf.Cos(radians);
			shaft = (heading * planar + Vector3.up * vertical).normalized;
			// Example: 30 degrees with heading (0,0,1) gives shaft (0, 0.5, 0.866) and up (0,
			// 0.866, -0.5). Both have unit length and are perpendicular, and at 0 degrees up is
			// world up.
			targetUp = (-heading * vertical + Vector3.up * planar).normalized;
		}

		// Rotate the world axes by the inverse of the character rotation into its local
		// frame and restore the native axis magnitudes.
		internal static void ConvertAxesToLocal(
			Quaternion characterRotation, Vector3 worldShaft, Vector3 worldUp,
			float shaftMagnitude, float upMagnitude, out Vector3 localShaft,
			out Vector3 localUp)
		{
			// The conjugate of a unit quaternion is its inverse, so this rotates world vectors
			// into the character's frame. The inputs are normalized first and then scaled to the
			// given lengths.
			Quaternion worldToLocal = new Quaternion(
				-characterRotation.x, -characterRotation.y,
				-characterRotation.z, characterRotation.w);
			localShaft = Rotate(worldToLocal, worldShaft.normalized) * shaftMagnitude;
			localUp = Rotate(worldToLocal, worldUp.normalized) * upMagnitude;
		}

		private static Vector3 Rotate(Quaternion rotation, Vector3 value)
		{
			// Rotates a vector by a quaternion without building a matrix: with t = 2(q × v), the
			// result is v + w·t + q × t.
			Vector3 rotationVector = new Vector3(rotation.x, rotation.y, rotation.z);
			Vector3 cross = Vector3.Cross(rotationVector, value) * 2f;
			return value + cross * rotation.w + Vector3.Cross(rotationVector, cross);
		}

		internal void ReleasePose()
		{
			// Restoring happens even after Dispose or without a weapon; only the cache refresh
			// needs both.
			RestoreNativePose();
			if (!_disposed && _weapon != null)
			{
				// The caches are reset from the weapon's actual pose, so a later ApplyAngle slews
				// from where the weapon now is rather than from the last target.
				_currentAngle = CurrentAngle;
				_currentHeading = Vector3.ProjectOnPlane(
					_weapon.transform.TransformDirection(Vector3.forward), Vector3.up);
				_hasCurrentHeading = _currentHeading.sqrMagnitude >= 0.001f;
				if (_hasCurrentHeading) _currentHeading.Normalize();
			}
		}

		private void RestoreNativePose()
		{
			if (_nativeData != null)
			{
				_nativeData.forwardRotation = _nativeForward;
				_nativeData.upRotation = _nativeUp;
			}
		}

		public void Dispose()
		{
			// Repeated calls do nothing. Once the flag is set, IsValid is always false, so any
			// later ApplyAngle restores the axes and returns false.
			if (_disposed) return;
			// No Testudo load, replacement or blueprint transform exists here: restoring the
			// captured selected-asset axes is the clean native release/return boundary.
			RestoreNativePose();
			SarissaShaftContactRelief.UnregisterRig(_unit, this);
			_disposed = true;
		}
	}
}
