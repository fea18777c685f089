/*
 * Turns a bow's state into launch directions by reading the weapon's muzzle transform and
 * projectile prefab through reflection and handing the prefab's MoveTransform to
 * BallisticArcSolver. Each weapon keeps an AimState: TryGetAimForRoot and CommitVolleyRoot record
 * a chosen arc root, direction and dispersion offset for a volley. TryGetAim then returns that
 * direction, re-solving the same root when half a second has passed, the target changes or the
 * configured speed changes. TryEvaluateRoots only reports which roots are clear and legal, and
 * firework archers skip the ballistic solve entirely.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace ArcherVolley
{
    internal static class ArcherBowAim
    {
        const float RefreshInterval = 0.5f;
        /// <summary>
        /// Per-weapon aim cache; the weak table keeps an entry only as long as its weapon key is
        /// alive, so no removal step is needed.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RangeWeapon, AimState> States = new System.Runtime.CompilerServices.ConditionalWeakTable<RangeWeapon, AimState>();
        /// <summary>
        /// Private RangeWeapon fields read by reflection: the muzzle transform and the projectile
        /// prefab whose MoveTransform the arc solver takes. A null FieldInfo makes the solver paths
        /// return false.
        /// </summary>
        static readonly FieldInfo ShootPositionField = AccessTools.Field(typeof(RangeWeapon), "shootPosition");
        static readonly FieldInfo ProjectilePrefabField = AccessTools.Field(typeof(RangeWeapon), "objectToSpawn");

        internal static bool TryEvaluateRoots(RangeWeapon weapon, Rigidbody target, out bool lowClear, out Vector3 lowDirection, out bool highClear, out Vector3 highDirection, out bool lowLegal, out bool highLegal)
        {
            lowClear = highClear = lowLegal = highLegal = false;
            lowDirection = highDirection = Vector3.zero;
            var archerUnit = weapon == null || weapon.connectedData == null ? null : weapon.connectedData.unit;
            if (ArcherIdentity.IsFireworkArcher(archerUnit))
            {
                // Fireworks own their own high projectile; the ballistic solver never runs.
                lowLegal = true;
                return true;
            }
            if (weapon == null || target == null
                || ShootPositionField == null || ProjectilePrefabField == null) return false;
            if (!ArcherIdentity.UsesManagedBowAim(archerUnit)) return false;
            var shootPosition = ShootPositionField.GetValue(weapon) as Transform;
            var prefab = ProjectilePrefabField.GetValue(weapon) as GameObject;
            var move = prefab == null ? null : prefab.GetComponentInChildren<MoveTransform>(true);
            if (shootPosition == null || move == null || !BallisticArcSolver.TryGetRootAvailability(move, shootPosition.position, target.position, target.velocity, target, archerUnit.transform, out lowClear, out lowLegal, out highClear, out highLegal)) return false;
            // Only availability is reported here; both direction outputs stay zero, and a
            // direction for a chosen root comes from TryGetCommittedDirection. True means at least
            // one root is legal, whether or not it is clear.
            lowDirection = highDirection = Vector3.zero;
            return lowLegal || highLegal;
        }
        internal static bool TryGetMuzzlePosition(RangeWeapon weapon, out Vector3 position)
        {
            position = Vector3.zero;
            if (weapon == null || ShootPositionField == null) return false;
            var shootPosition = ShootPositionField.GetValue(weapon) as Transform;
            if (shootPosition == null) return false;
            position = shootPosition.position;
            return true;
        }
        /// <summary>
        /// Distance on the ground plane only: a muzzle at (0, 2, 0) and a target at (3, 0, 4) give
        /// 5.
        /// </summary>
        internal static float GetHorizontalRange(RangeWeapon weapon, Rigidbody target)
        {
            Vector3 muzzle;
            if (target == null || !TryGetMuzzlePosition(weapon, out muzzle)) return 0f;
            Vector3 offset = target.position - muzzle;
            offset.y = 0f;
            return offset.magnitude;
        }

        internal static bool TryGetCommittedDirection(RangeWeapon weapon, Rigidbody target, BallisticArcSolver.ArcRoot root, out Vector3 direction)
        {
            return TryGetCommittedDirection(weapon, target, root, Vector3.zero, out direction);
        }
        internal static bool TryGetCommittedDirection(RangeWeapon weapon, Rigidbody target, BallisticArcSolver.ArcRoot root, Vector3 targetOffset, out Vector3 direction)
        {
            direction = Vector3.zero;
            Vector3 launchVelocity;
            float duration;
            if (!TryGetCommittedTrajectory(weapon, target, root, targetOffset, out launchVelocity, out duration)) return false;
            direction = launchVelocity.normalized;
            return direction.sqrMagnitude > 0.001f;
        }
        internal static bool TryGetCommittedTrajectory(RangeWeapon weapon, Rigidbody target, BallisticArcSolver.ArcRoot root, Vector3 targetOffset, out Vector3 launchVelocity, out float duration)
        {
            launchVelocity = Vector3.zero;
            duration = 0f;
            Vector3 muzzle;
            if (weapon == null || target == null || !TryGetMuzzlePosition(weapon, out muzzle) || ProjectilePrefabField == null) return false;
            var archerUnit = weapon.connectedData == null ? null : weapon.connectedData.unit;
            if (ArcherIdentity.IsFireworkArcher(archerUnit))
            {
                // ArcherFireworkArrow takes over the projectile and aims it at the committed cloud
                // itself; the "launch velocity" is an individual target offset marker, and
                // downstream scatter jitter never re-aims the firework.
                launchVelocity = target.position + targetOffset - muzzle;
                return launchVelocity.sqrMagnitude > 0.001f;
            }
            var prefab = ProjectilePrefabField.GetValue(weapon) as GameObject;
            var projectile = prefab == null ? null : prefab.GetComponentInChildren<MoveTransform>(true);
            if (projectile == null) return false;
            // Use the selected committed root itself. Native shooter scatter is applied later in
            // ModifiedWeaponOnShoot, so it cannot rewrite this formation root before it is logged.
            if (!BallisticArcSolver.TryCalculateForRootUnobstructedWithDuration(projectile, muzzle, target.position + targetOffset, target.velocity, root, out launchVelocity, out duration) || launchVelocity.sqrMagnitude <= 0.001f) return false;
            return true;
        }

        internal static Vector3 EstimateArrivalDirection(RangeWeapon weapon, Vector3 launchVelocity, float duration)
        {
            // Reads the same projectile MoveTransform as the launch solve; when the prefab or its
            // MoveTransform is missing, null is passed on to the solver.
            if (weapon == null || ProjectilePrefabField == null) return Vector3.zero;
            var prefab = ProjectilePrefabField.GetValue(weapon) as GameObject;
            var projectile = prefab == null ? null : prefab.GetComponentInChildren<MoveTransform>(true);
            return BallisticArcSolver.EstimateArrivalDirection(projectile, launchVelocity, duration);
        }

        internal static void CommitVolleyRoot(RangeWeapon weapon, Rigidbody target, BallisticArcSolver.ArcRoot root, Vector3 direction)
        {
            CommitVolleyRoot(weapon, target, root, direction, Vector3.zero);
        }

        internal static void CommitVolleyRoot(RangeWeapon weapon, Rigidbody target, BallisticArcSolver.ArcRoot root, Vector3 direction, Vector3 dispersionOffset)
        {
            // Missing weapon or target and near-zero directions are ignored, leaving any earlier
            // commitment in place.
            if (weapon == null || target == null || direction.sqrMagnitude < 0.001f) return;
            var state = GetState(weapon); state.Target = target; state.Root = root;
            state.Direction = direction.normalized; state.DispersionOffset = dispersionOffset; state.HasAim = true;
            // Stamping the solve time and the same clamped speed TryGetAim computes keeps
            // TryGetAim from re-solving for the next 0.5 seconds: committed at 10.0 s, a call at
            // 10.3 s returns the stored direction and one at 10.5 s re-solves.
            state.LastSolvedAt = Time.time; state.LastSpeed = ArcherConfig.FixedSpeed == null ? ArcherConfig.DefaultArrowSpeed : Mathf.Clamp(ArcherConfig.FixedSpeed.Value, 10f, 150f);
        }

        internal static bool TryGetAimForRoot(RangeWeapon weapon, Rigidbody target, BallisticArcSolver.ArcRoot root, out Vector3 direction)
        {
            // Computes the committed direction for this root and target, then records it, so later
            // TryGetAim calls start from this root and direction.
            if (!TryGetCommittedDirection(weapon, target, root, out direction)) return false;
            CommitVolleyRoot(weapon, target, root, direction); return true;
        }
        internal static bool TryGetAimForRoot(RangeWeapon weapon, Rigidbody target, BallisticArcSolver.ArcRoot root, Vector3 dispersionOffset, out Vector3 direction)
        {
            if (!TryGetCommittedDirection(weapon, target, root, dispersionOffset, out direction)) return false;
            CommitVolleyRoot(weapon, target, root, direction, dispersionOffset); return true;
        }

        internal static bool TryGetAim(RangeWeapon weapon, Rigidbody target, bool forceRefresh, out Vector3 direction)
        {
            direction = Vector3.zero;
            if (weapon == null || target == null) return false;
            var state = GetState(weapon);
            // A new target discards the old aim and dispersion offset, and the negative-infinity
            // timestamp forces a re-solve below.
            if (state.Target != target)
            {
                state.Target = target; state.HasAim = false; state.LastSolvedAt = float.NegativeInfinity;
                state.DispersionOffset = Vector3.zero;
            }
            // Speed is FixedSpeed clamped to 10–150, or 35 while config is unbound; a setting of
            // 200 becomes 150. A change above 0.01 forces a re-solve.
            float speed = ArcherConfig.FixedSpeed == null ? ArcherConfig.DefaultArrowSpeed : Mathf.Clamp(ArcherConfig.FixedSpeed.Value, 10f, 150f);
            bool speedChanged = Mathf.Abs(state.LastSpeed - speed) > 0.01f;
            // LastSpeed starts as NaN and comparisons with NaN are false, so speedChanged misses
            // the first call; the negative-infinity LastSolvedAt triggers that solve instead.
            if (forceRefresh || Time.time - state.LastSolvedAt >= RefreshInterval || speedChanged) Refresh(weapon, target, state, speed);
            if (!state.HasAim) return false;
            direction = state.Direction;
            return true;
        }

        static AimState GetState(RangeWeapon weapon)
        {
            AimState state;
            // Creates an empty state on first use; its Root holds the ArcRoot default until a
            // commit sets it.
            if (!States.TryGetValue(weapon, out state)) { state = new AimState(); States.Add(weapon, state); state.Weapon = weapon; }
            return state;
        }

        static void Refresh(RangeWeapon weapon, Rigidbody target, AimState state, float speed)
        {
            // HasAim is cleared first, so a skipped or failed solve leaves no aim and TryGetAim
            // returns false; the timestamp still moves, so the retry waits out the interval.
            state.LastSolvedAt = Time.time; state.LastSpeed = speed; state.HasAim = false;
            var archerUnit = weapon.connectedData == null ? null : weapon.connectedData.unit;
            if (!ArcherIdentity.UsesManagedBowAim(archerUnit) || ShootPositionField == null || ProjectilePrefabField == null) return;
            var shootPosition = ShootPositionField.GetValue(weapon) as Transform;
            var prefab = ProjectilePrefabField.GetValue(weapon) as GameObject;
            var move = prefab == null ? null : prefab.GetComponentInChildren<MoveTransform>(true);
            if (shootPosition == null || move == null) return;
            Vector3 direction;
			// Re-solves the stored root toward the target plus the stored dispersion offset,
			// passing the target rigidbody and the archer transform.
			if (BallisticArcSolver.TryCalculateForRoot(move, shootPosition.position, target.position + state.DispersionOffset, target.velocity, target, archerUnit.transform, state.Root, out direction) && direction.sqrMagnitude > 0.001f) { state.Direction = direction.normalized; state.HasAim = true; }
        }

        sealed class AimState { internal RangeWeapon Weapon; internal Rigidbody Target; internal Vector3 Direction; internal BallisticArcSolver.ArcRoot Root; internal bool HasAim; internal Vector3 DispersionOffset; internal float LastSolvedAt = float.NegativeInfinity; internal float LastSpeed = float.NaN; }
    }
}
