/*
 * Extends the attack range of volley archers when a UnitAPI prefix runs. The range is capped at
 * the level-ground maximum v²/g for the configured launch speed. Per-unit and per-weapon originals
 * live in weak tables, so every reapplication scales from the same base and never compounds. Melee
 * and ranged switches swap between fixed close distances and the base or extended values, then
 * resync the ECS copy, the ranged flag and the raycast mask. A second class leans the torso toward
 * an angle derived from launch elevation with spring-damper torque, and rotates PID holding axes
 * and force targets toward the launch direction, keeping three cross-linked pose maps consistent.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace ArcherVolley
{
    /// <summary>
    /// Original unit distances and raycast mask, captured the first time a unit is seen; all later
    /// range changes are computed from these values, not from the unit's current fields.
    /// </summary>
    internal sealed class ArcherRangeState
    {
        internal float BaseAttackDistance;
        internal float BasePreferredDistance;
        internal LayerMask BaseRaycastMask;
        /// <summary>
        /// Set only by CaptureRaycastMask; both restore paths skip the mask write while this is
        /// false, because a default LayerMask cannot say whether anything was captured.
        /// </summary>
        internal bool HasBaseRaycastMask;
    }

    /// <summary>
    /// Holds a weapon's maxRange as it was before the first scaling, so later multipliers always
    /// apply to that value.
    /// </summary>
    internal sealed class WeaponRangeState
    {
        internal float BaseRange;
    }

    internal static class ArcherRangePatch
    {
        /// <summary>
        /// Weak tables keyed by object identity: entries go away with their unit or weapon, so
        /// nothing here needs explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Unit, ArcherRangeState> UnitRanges = new ConditionalWeakTable<Unit, ArcherRangeState>();
        private static readonly ConditionalWeakTable<RangeWeapon, WeaponRangeState> WeaponRanges = new ConditionalWeakTable<RangeWeapon, WeaponRangeState>();
        private static readonly FieldInfo UnitField = AccessTools.Field(typeof(UnitAPI), "m_unit");
        private static readonly FieldInfo GoEntityField = AccessTools.Field(typeof(UnitAPI), "m_goEntity");
        private static readonly FieldInfo RaycastMaskField = AccessTools.Field(typeof(UnitAPI), "m_raycastMask");
        private static readonly FieldInfo IsRangedUnitField = AccessTools.Field(typeof(UnitAPI), "m_isRangedUnit");
        /// <summary>
        /// Used only when no FixedSpeed config entry exists; a present entry is clamped instead.
        /// </summary>
        private const float DefaultLaunchSpeed = 35f;
        /// <summary>
        /// Guards the one-time event subscription; it is never reset, so the handler stays attached
        /// for the process lifetime.
        /// </summary>
        private static bool _subscribed;

        /// <summary>
        /// Harmony prefix on a UnitAPI method, with its m_unit and m_raycastMask fields injected.
        /// Every volley archer is registered and has its mask captured before anything changes.
        /// Only non-firework archers then get the zeroed mask and extended range, and the ref write
        /// changes the instance's field before the original method runs.
        /// </summary>
        internal static void Prefix(Unit ___m_unit, ref LayerMask ___m_raycastMask)
        {
            if (!ArcherIdentity.IsVolleyArcher(___m_unit)) return;

            // Firework archers keep TABS's native line of sight so they don't
            // idle-fire at enemies out of their arc's zone.
            ArcherFormationRegistry.Register(___m_unit);
            // Must run before the mask is zeroed below, or the captured copy that SwitchToMelee
            // restores would already be zero.
            CaptureRaycastMask(___m_unit, ___m_raycastMask);
            if (ArcherIdentity.IsFireworkArcher(___m_unit)) return;

            // SwitchToMelee and the firework restore path write the captured mask back over this
            // zero.
            ___m_raycastMask = 0;
            // Deferred until the first non-firework archer appears; while FixedSpeed is null it
            // simply retries on every prefix call.
            SubscribeToSpeedChanges();
            ApplyRange(___m_unit);
        }

        private static void SubscribeToSpeedChanges()
        {
            if (_subscribed || ArcherConfig.FixedSpeed == null) return;
            ArcherConfig.FixedSpeed.SettingChanged += OnFixedSpeedChanged;
            _subscribed = true;
        }

        /// <summary>
        /// Reapplies range to every live non-firework volley archer when the launch speed setting
        /// changes, because the speed cap feeds directly into each unit's range.
        /// </summary>
        private static void OnFixedSpeedChanged(object sender, EventArgs args)
        {
            foreach (UnitAPI api in UnityEngine.Object.FindObjectsOfType<UnitAPI>())
            {
                var unit = UnitField == null ? null : UnitField.GetValue(api) as Unit;
                // Units with no ECS entity are skipped, since the loop pushes the new values
                // through UpdateECSValues right after ApplyRange.
                if (!ArcherIdentity.IsVolleyArcher(unit) || ArcherIdentity.IsFireworkArcher(unit) ||
                    !api.gameObject.activeInHierarchy ||
                    GoEntityField == null || GoEntityField.GetValue(api) == null) continue;

                // ApplyRange must come first so the ECS update copies the new distances rather
                // than the old ones.
                ApplyRange(unit);
                api.UpdateECSValues();
            }
        }

        /// <summary>
        /// Worked example: speed 35 and gravity 15 give a cap of 1225/15 ≈ 81.67. A base attack
        /// distance of 30 with multiplier 4 requests 120, so the range becomes 81.67 and the
        /// effective multiplier 81.67/30 ≈ 2.72. A base preferred distance of 20 becomes 71.67, and
        /// a weapon base maxRange of 50 becomes about 136.1.
        /// </summary>
        private static void ApplyRange(Unit unit)
        {
            if (unit == null || ArcherIdentity.IsFireworkArcher(unit)) return;

            ArcherRangeState state;
            // Lazily captures the untouched distances; once stored they are never refreshed, so
            // all later calls scale from the same originals.
            if (!UnitRanges.TryGetValue(unit, out state))
            {
                state = new ArcherRangeState
                {
                    BaseAttackDistance = unit.m_AttackDistance,
                    BasePreferredDistance = unit.m_PreferedDistance
                };
                UnitRanges.Add(unit, state);
            }

            // Configured speed is clamped to 10–150, so a setting of 200 is treated as 150.
            float requestedSpeed = ArcherConfig.FixedSpeed == null ? DefaultLaunchSpeed :
                Mathf.Clamp(ArcherConfig.FixedSpeed.Value, 10f, 150f);
            var handler = unit.WeaponHandler;
            // Falls back to searching children, including inactive ones, when the unit has no
            // handler reference.
            if (handler == null) handler = unit.GetComponentInChildren<WeaponHandler>(true);
            if (handler == null) return;

            // Cap the extended range at what the configured launch speed can
            // physically reach (maximum horizontal range on level ground).
            float gravityMagnitude = GetProjectileGravity(handler);
            // v²/g is the horizontal distance of a projectile launched at 45° over level ground.
            float maximumForwardRange = requestedSpeed * requestedSpeed / gravityMagnitude;
            float range = Mathf.Min(state.BaseAttackDistance *
                Mathf.Max(0.1f, ArcherConfig.RangeMultiplier.Value), maximumForwardRange);
            // A near-zero base would make range/base divide by zero, so the raw configured
            // multiplier is passed to the weapons instead.
            float multiplier = state.BaseAttackDistance < 0.001f ? Mathf.Max(0.1f, ArcherConfig.RangeMultiplier.Value) :
                range / state.BaseAttackDistance;

            unit.m_AttackDistance = range;
            // Preferred distance moves by the same absolute amount as attack distance, keeping
            // their gap, and is clamped at zero.
            unit.m_PreferedDistance = Mathf.Max(0f, state.BasePreferredDistance + range - state.BaseAttackDistance);

            var rightWeapon = handler.rightWeapon as RangeWeapon;
            var leftWeapon = handler.leftWeapon as RangeWeapon;
            ApplyWeaponRange(rightWeapon, multiplier);
            // A weapon held in both hands is processed only once.
            if (leftWeapon != rightWeapon) ApplyWeaponRange(leftWeapon, multiplier);
        }

        /// <summary>
        /// Stores the mask from the current call, overwriting any earlier capture. It also creates
        /// the base distance entry when missing; because Prefix calls this before ApplyRange, the
        /// distances recorded here are the unextended ones.
        /// </summary>
        private static void CaptureRaycastMask(Unit unit, LayerMask mask)
        {
            if (unit == null) return;
            ArcherRangeState state;
            if (!UnitRanges.TryGetValue(unit, out state))
            {
                state = new ArcherRangeState
                {
                    BaseAttackDistance = unit.m_AttackDistance,
                    BasePreferredDistance = unit.m_PreferedDistance
                };
                UnitRanges.Add(unit, state);
            }
            state.BaseRaycastMask = mask;
            state.HasBaseRaycastMask = true;
        }

        /// <summary>
        /// Switches the unit to fixed close-combat distances, restores each held weapon's original
        /// maxRange, marks the API non-ranged and restores the captured mask. A base entry is
        /// created if missing, so a later RestoreRanged still has originals to return to.
        /// </summary>
        internal static void SwitchToMelee(Unit unit)
        {
            if (unit == null) return;
            ArcherRangeState state;
            if (!UnitRanges.TryGetValue(unit, out state))
            {
                state = new ArcherRangeState
                {
                    BaseAttackDistance = unit.m_AttackDistance,
                    BasePreferredDistance = unit.m_PreferedDistance
                };
                UnitRanges.Add(unit, state);
            }

            // Fixed values, independent of the captured base distances.
            unit.m_AttackDistance = 2.5f;
            unit.m_PreferedDistance = 1.5f;
            RestoreWeaponRanges(unit);

            UnitAPI api = unit.api;
            if (api == null) return;
            // The ECS resync happens only when the API already has an entity object.
            if (GoEntityField != null && GoEntityField.GetValue(api) != null) api.UpdateECSValues();
            if (IsRangedUnitField != null) IsRangedUnitField.SetValue(api, false);
            if (RaycastMaskField != null && state.HasBaseRaycastMask)
                RaycastMaskField.SetValue(api, state.BaseRaycastMask);
            // The entity, or null, is passed on so movement can be switched with or without an ECS
            // entity.
            ArcherQuiver.SetMeleeMovement(api, GoEntityField == null ? null : GoEntityField.GetValue(api));
        }

        /// <summary>
        /// Firework archers return to their captured base distances and original mask, never the
        /// extended range. All others get the extended range reapplied and the mask zeroed again,
        /// mirroring Prefix.
        /// </summary>
        internal static void RestoreRanged(Unit unit)
        {
            if (unit == null || unit.api == null) return;

            if (ArcherIdentity.IsFireworkArcher(unit))
            {
                ArcherRangeState state;
                if (UnitRanges.TryGetValue(unit, out state))
                {
                    // Skipped when no base was captured, leaving the current distances untouched.
                    unit.m_AttackDistance = state.BaseAttackDistance;
                    unit.m_PreferedDistance = state.BasePreferredDistance;
                }
                object fireworkEntity = GoEntityField == null ? null : GoEntityField.GetValue(unit.api);
                if (fireworkEntity != null) unit.api.UpdateECSValues();
                if (IsRangedUnitField != null) IsRangedUnitField.SetValue(unit.api, true);
                if (RaycastMaskField != null && state != null && state.HasBaseRaycastMask)
                    RaycastMaskField.SetValue(unit.api, state.BaseRaycastMask);
                ArcherQuiver.SetRangedMovement(unit.api, fireworkEntity);
                return;
            }

            // Runs before UpdateECSValues so the entity receives the extended distances.
            ApplyRange(unit);
            object ecsEntity = GoEntityField == null ? null : GoEntityField.GetValue(unit.api);
            if (ecsEntity != null) unit.api.UpdateECSValues();
            if (IsRangedUnitField != null) IsRangedUnitField.SetValue(unit.api, true);
            if (RaycastMaskField != null) RaycastMaskField.SetValue(unit.api, (LayerMask)0);
            ArcherQuiver.SetRangedMovement(unit.api, ecsEntity);
        }

        /// <summary>
        /// Mirrors the per-hand walk in ApplyRange so the same weapons are restored that were
        /// scaled.
        /// </summary>
        private static void RestoreWeaponRanges(Unit unit)
        {
            var handler = unit.WeaponHandler;
            if (handler == null) handler = unit.GetComponentInChildren<WeaponHandler>(true);
            if (handler == null) return;
            RestoreWeaponRange(handler.rightWeapon as RangeWeapon);
            if (handler.leftWeapon != handler.rightWeapon) RestoreWeaponRange(handler.leftWeapon as RangeWeapon);
        }

        private static void RestoreWeaponRange(RangeWeapon weapon)
        {
            if (weapon == null) return;
            WeaponRangeState state;
            // Weapons that were never scaled keep their current maxRange.
            if (WeaponRanges.TryGetValue(weapon, out state)) weapon.maxRange = state.BaseRange;
        }

        private static void ApplyWeaponRange(RangeWeapon weapon, float multiplier)
        {
            if (weapon == null) return;
            WeaponRangeState state;
            if (!WeaponRanges.TryGetValue(weapon, out state))
            {
                // The first call records the base; later calls multiply that base, so calling
                // twice with 2.72 gives the same maxRange rather than 2.72².
                state = new WeaponRangeState { BaseRange = weapon.maxRange };
                WeaponRanges.Add(weapon, state);
            }
            weapon.maxRange = state.BaseRange * multiplier;
        }

        /// <summary>
        /// Takes the first hand, right before left, whose projectile prefab carries a MoveTransform
        /// with an effective gravity above 0.1. Effective gravity is |gravity × velocity
        /// multiplier|, so gravity 20 with multiplier 0.5 gives 10. When no hand qualifies the
        /// result falls back to 15.
        /// </summary>
        private static float GetProjectileGravity(WeaponHandler handler)
        {
            var weapons = new[] { handler.rightWeapon as RangeWeapon, handler.leftWeapon as RangeWeapon };
            foreach (var weapon in weapons)
            {
                if (weapon == null) continue;
                GameObject projectilePrefab = weapon.ObjectToSpawn;
                var transform = projectilePrefab == null ? null : projectilePrefab.GetComponentInChildren<MoveTransform>(true);
                if (transform == null) continue;
                float velocityMultiplier = BallisticArcSolver.GetVelocityMultiplier(transform);
                float gravity = Mathf.Abs(transform.gravity * velocityMultiplier);
                // Near-zero gravity would make v²/g enormous, so such weapons are skipped in
                // favour of the next hand or the fallback.
                if (gravity > 0.1f) return gravity;
            }
            return 15f;
        }
    }

    /// <summary>
    /// Lean target = elevation degrees × 0.38, capped at 30°, which is reached at about 79° of
    /// elevation. State is cross-indexed by rotation handler, weapon and weapon rig, and every
    /// removal first checks that a mapping still points at the same object.
    /// </summary>
    internal static class ArcherTorsoPose
    {
        private const float MaximumLeanDegrees = 30f;
        private const float LeanPerElevationDegree = 0.38f;
        /// <summary>
        /// Proportional and derivative gains used by CalculateLeanAcceleration.
        /// </summary>
        private const float Spring = 24f;
        private const float Damping = 6f;

        /// <summary>
        /// One pose per rotation handler; Owner is cleared when the handler's map entry is removed,
        /// which marks the state as detached.
        /// </summary>
        private sealed class PoseState
        {
            internal RotationHandler Owner;
            internal RangeWeapon Weapon;
            internal Rigidbody Target;
            internal Rigidbody WeaponRig;
            internal Vector3 LaunchDirection;
            internal float LeanDegrees;
        }

        /// <summary>
        /// Weapon-to-handler back link; it keeps the state so a link left over from an older pose
        /// can be detected and ignored.
        /// </summary>
        private sealed class HandlerReference
        {
            internal RotationHandler Handler;
            internal PoseState State;
        }

        private static readonly ConditionalWeakTable<RotationHandler, PoseState> Poses =
            new ConditionalWeakTable<RotationHandler, PoseState>();
        private static readonly ConditionalWeakTable<RangeWeapon, HandlerReference> Handlers =
            new ConditionalWeakTable<RangeWeapon, HandlerReference>();
        private static readonly ConditionalWeakTable<Rigidbody, PoseState> RigPoses =
            new ConditionalWeakTable<Rigidbody, PoseState>();
        /// <summary>
        /// Strong list of handlers with live poses, because ConditionalWeakTable cannot be
        /// enumerated on .NET Framework. ClearAll walks it, and the hot paths return early when it
        /// is empty.
        /// </summary>
        private static readonly System.Collections.Generic.List<RotationHandler> ActiveHandlers =
            new System.Collections.Generic.List<RotationHandler>();

        private static readonly FieldInfo HoldableRigField = AccessTools.Field(typeof(Holdable), "rig");
        private static readonly FieldInfo PidRigField = AccessTools.Field(typeof(PidDataInstance), "rig");
        /// <summary>
        /// Fast typed accessor; when it is null, TryGetState falls back to reflection GetValue.
        /// </summary>
        private static readonly AccessTools.FieldRef<PidDataInstance, Rigidbody> GetPidRig = CreatePidRigAccessor();

        /// <summary>
        /// If handler, weapon, target and rig all match the existing pose, only the direction and
        /// lean are refreshed. Otherwise any other owner of the weapon or rig is removed first. The
        /// handler's state is then reused or created, its old rig and weapon links are dropped, and
        /// all three maps are bound to the new state.
        /// </summary>
        internal static void SetVolleyPose(RangeWeapon weapon, Rigidbody target, Vector3 launchDirection)
        {
            // Any missing input or a near-zero direction clears the weapon's pose rather than
            // leaving a stale one.
            if (weapon == null || target == null || launchDirection.sqrMagnitude < 0.001f)
            {
                ClearVolleyPose(weapon);
                return;
            }

            var unit = weapon.connectedData == null ? null : weapon.connectedData.unit;
            if (!ArcherIdentity.UsesManagedBowAim(unit) || !CanPose(unit))
            {
                ClearVolleyPose(weapon);
                return;
            }

            var handler = unit.data == null ? null : unit.data.GetComponent<RotationHandler>();
            var holdable = weapon.GetComponent<Holdable>();
            var rig = holdable == null || HoldableRigField == null ? null : HoldableRigField.GetValue(holdable) as Rigidbody;
            if (handler == null || unit.data == null || rig == null)
            {
                ClearVolleyPose(weapon);
                return;
            }

            PoseState existingPose;
            if (Poses.TryGetValue(handler, out existingPose)
                && ReferenceEquals(existingPose.Owner, handler)
                && ReferenceEquals(existingPose.Weapon, weapon)
                && ReferenceEquals(existingPose.Target, target)
                && ReferenceEquals(existingPose.WeaponRig, rig))
            {
                existingPose.LaunchDirection = launchDirection.normalized;
                existingPose.LeanDegrees = CalculateLeanDegrees(existingPose.LaunchDirection);
                return;
            }

            // Runs before the new bindings are written, so a weapon or rig is never linked to two
            // states at once.
            RemoveDifferentWeaponOwner(weapon, handler);
            RemoveDifferentRigOwner(rig, existingPose);

            PoseState state;
            if (!Poses.TryGetValue(handler, out state))
            {
                state = new PoseState();
                Poses.Add(handler, state);
            }
            else
            {
                // A handler switching rig or weapon loses its old links, so old PID calls no
                // longer resolve to this pose.
                if (!ReferenceEquals(state.WeaponRig, rig) && !ReferenceEquals(state.WeaponRig, null))
                    RemoveRigMapping(state.WeaponRig, state);
                if (!ReferenceEquals(state.Weapon, weapon) && !ReferenceEquals(state.Weapon, null))
                    RemoveHandlerMapping(state.Weapon, handler, state);
            }

            // Linear scan keeps the list free of duplicates.
            if (!ContainsHandler(handler)) ActiveHandlers.Add(handler);
            state.Owner = handler;
            state.Weapon = weapon;
            state.Target = target;
            state.WeaponRig = rig;
            state.LaunchDirection = launchDirection.normalized;
            state.LeanDegrees = CalculateLeanDegrees(state.LaunchDirection);

            PoseState rigState;
            if (!RigPoses.TryGetValue(rig, out rigState))
            {
                RigPoses.Add(rig, state);
            }
            else if (!ReferenceEquals(rigState, state))
            {
                // Remove then Add, because ConditionalWeakTable.Add throws when the key already
                // exists.
                RigPoses.Remove(rig);
                RigPoses.Add(rig, state);
            }

            HandlerReference existingHandler;
            if (!Handlers.TryGetValue(weapon, out existingHandler))
            {
                Handlers.Add(weapon, new HandlerReference { Handler = handler, State = state });
            }
            else
            {
                existingHandler.Handler = handler;
                existingHandler.State = state;
            }
        }

        /// <summary>
        /// Removes the pose only when the whole chain agrees: the weapon's reference, the handler's
        /// pose and that pose's weapon. The weapon's own back link is dropped whenever it still
        /// matches, even if the pose belongs to something else.
        /// </summary>
        internal static void ClearVolleyPose(RangeWeapon weapon)
        {
            if (ReferenceEquals(weapon, null)) return;

            HandlerReference taggedHandler;
            PoseState state;
            if (Handlers.TryGetValue(weapon, out taggedHandler)
                && !ReferenceEquals(taggedHandler.Handler, null)
                && Poses.TryGetValue(taggedHandler.Handler, out state)
                && ReferenceEquals(state, taggedHandler.State)
                && ReferenceEquals(state.Weapon, weapon))
            {
                RemovePose(taggedHandler.Handler, state);
            }

            // The value may be null when the lookup failed; RemoveHandlerReference ignores null.
            RemoveHandlerReference(weapon, taggedHandler);
        }

        /// <summary>
        /// Harmony postfix on RotationHandler with its torso and data fields injected. It applies
        /// spring-damper angular acceleration about the character's lateral axis, driving the
        /// torso's measured pitch toward the pose's lean target. A pose whose unit can no longer be
        /// posed, whose torso is kinematic or whose target is gone is removed here.
        /// </summary>
        internal static void RotationPostfix(RotationHandler __instance, Rigidbody ___torso, DataHandler ___data)
        {
            if (ActiveHandlers.Count == 0 || __instance == null) return;
            PoseState state;
            if (!Poses.TryGetValue(__instance, out state)) return;

            Unit unit = state.Weapon == null || state.Weapon.connectedData == null ? null : state.Weapon.connectedData.unit;
            Rigidbody torso = ___torso;
            if (!CanPose(unit) || torso == null || torso.isKinematic || state.Target == null)
            {
                RemovePose(__instance, state);
                return;
            }

            Transform characterForward = ___data == null ? null : ___data.characterForwardObject;
            Vector3 characterHorizontal = characterForward == null
                ? __instance.transform.forward
                : characterForward.forward;
            characterHorizontal = Vector3.ProjectOnPlane(characterHorizontal, Vector3.up);
            if (characterHorizontal.sqrMagnitude < 0.001f) return;
            // For a character facing +Z, up × forward is +X, so the axis is −X. In Unity's
            // left-handed frame, positive torque about it tilts the torso's forward upward,
            // matching a positive lean target.
            Vector3 lateralAxis = -Vector3.Cross(Vector3.up, characterHorizontal.normalized).normalized;
            if (lateralAxis.sqrMagnitude < 0.001f) return;

            Vector3 torsoForward = Vector3.ProjectOnPlane(torso.transform.forward, lateralAxis).normalized;
            // Pitch of the torso within the vertical plane: a forward of (0, 0.5, 0.866) gives
            // 30°. The horizontal term is floored at 0.001, so leaning past vertical cannot flip
            // the angle's sign.
            float torsoLeanDegrees = Mathf.Atan2(
                Vector3.Dot(torsoForward, Vector3.up),
                Mathf.Max(0.001f, Vector3.Dot(torsoForward, characterHorizontal.normalized))) * Mathf.Rad2Deg;

            // Angular speed about the same axis supplies the damping term.
            float angularVelocity = Vector3.Dot(torso.angularVelocity, lateralAxis);
            // Example: target 20°, current 10° and angular speed 0.5 give 0.1745 × 24 − 0.5 × 6 ≈
            // 1.19.
            float acceleration = CalculateLeanAcceleration(state.LeanDegrees, torsoLeanDegrees, angularVelocity);
            torso.AddTorque(lateralAxis * acceleration, ForceMode.Acceleration);
        }

        /// <summary>
        /// Harmony prefix matched by argument position: the PID data and its torque axis, passed by
        /// ref and rotated toward the launch direction.
        /// </summary>
        internal static void AddTorquePrefix(PidDataInstance __0, ref Vector3 __1)
        {
            TransformNativeHoldingAxis(__0, ref __1);
        }

        internal static void AddTorqueUpPrefix(PidDataInstance __0, ref Vector3 __1)
        {
            TransformNativeHoldingAxis(__0, ref __1);
        }

        /// <summary>
        /// Moves the force target around the torso. The offset is first rotated back by the torso's
        /// current tilt and then rotated by the aim delta, so the held point follows the launch
        /// direction rather than the torso's pose.
        /// </summary>
        internal static void AddForcePrefix(PidDataInstance __0, ref Vector3 __1)
        {
            PoseState state;
            Unit unit;
            if (!TryGetState(__0, out state, out unit)) return;
            Quaternion aimDelta, torsoDelta;
            if (!TryGetAimDelta(unit, state.LaunchDirection, out aimDelta)
                || !TryGetTorsoRotationDelta(unit, out torsoDelta)) return;
            Transform torso = unit.data.torso;
            Quaternion translationDelta = aimDelta * Quaternion.Inverse(torsoDelta);
            __1 = torso.position + (translationDelta * (__1 - torso.position));
        }

        /// <summary>
        /// Zero-length axes are left alone; all others are rotated and renormalized.
        /// </summary>
        private static void TransformNativeHoldingAxis(PidDataInstance pidData, ref Vector3 axis)
        {
            PoseState state;
            Unit unit;
            if (!TryGetState(pidData, out state, out unit)) return;
            Quaternion aimDelta;
            if (TryGetAimDelta(unit, state.LaunchDirection, out aimDelta) && axis.sqrMagnitude > 0.001f)
                axis = (aimDelta * axis).normalized;
        }

        /// <summary>
        /// Resolves a pose from the rig a PID instance drives, accepting it only if the rig map and
        /// the state's own rig agree and a target is set. A unit that can no longer be posed has
        /// its pose cleared on the spot.
        /// </summary>
        private static bool TryGetState(PidDataInstance pidData, out PoseState state, out Unit unit)
        {
            state = null;
            unit = null;
            if (ActiveHandlers.Count == 0 || pidData == null || PidRigField == null) return false;
            Rigidbody rig = GetPidRig == null ? PidRigField.GetValue(pidData) as Rigidbody : GetPidRig(pidData);
            if (rig == null || !RigPoses.TryGetValue(rig, out state) || state.WeaponRig != rig
                || state.Target == null) return false;
            unit = state.Weapon == null || state.Weapon.connectedData == null ? null : state.Weapon.connectedData.unit;
            if (!CanPose(unit))
            {
                ClearVolleyPose(state.Weapon);
                state = null;
                unit = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// FieldRefAccess can throw when building the accessor; null then selects the reflection
        /// fallback.
        /// </summary>
        private static AccessTools.FieldRef<PidDataInstance, Rigidbody> CreatePidRigAccessor()
        {
            if (PidRigField == null) return null;
            try
            {
                return AccessTools.FieldRefAccess<PidDataInstance, Rigidbody>(PidRigField);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rotation from the character's horizontal heading to the launch direction, covering both
        /// yaw and pitch. Facing +Z with launch (0, 0.5, 0.866) gives a 30° upward pitch.
        /// </summary>
        private static bool TryGetAimDelta(Unit unit, Vector3 launchDirection, out Quaternion aimDelta)
        {
            aimDelta = Quaternion.identity;
            if (unit == null || unit.data == null || launchDirection.sqrMagnitude < 0.001f) return false;
            Transform characterForward = unit.data.characterForwardObject;
            Vector3 sourceForward = characterForward == null ? unit.transform.forward : characterForward.forward;
            sourceForward = Vector3.ProjectOnPlane(sourceForward, Vector3.up);
            if (sourceForward.sqrMagnitude < 0.001f) return false;
            aimDelta = Quaternion.FromToRotation(sourceForward.normalized, launchDirection.normalized);
            return true;
        }

        /// <summary>
        /// Examples: 45° of elevation gives 17.1°, 80° gives 30.4° capped to 30°, and any downward
        /// direction gives 0.
        /// </summary>
        internal static float CalculateLeanDegrees(Vector3 launchDirection)
        {
            if (launchDirection.sqrMagnitude < 0.001f) return 0f;
            // The y component is clamped before Asin so rounding slightly past ±1 cannot produce
            // NaN.
            float pitchDegrees = Mathf.Asin(Mathf.Clamp(launchDirection.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            return Mathf.Clamp(Mathf.Max(0f, pitchDegrees) * LeanPerElevationDegree, 0f, MaximumLeanDegrees);
        }

        internal static float CalculateLeanAcceleration(float targetLeanDegrees, float currentLeanDegrees, float angularSpeed)
        {
            // PD law: the error is converted to radians and scaled by Spring, and angular speed
            // times Damping is subtracted.
            return (targetLeanDegrees - currentLeanDegrees) * Mathf.Deg2Rad * Spring - angularSpeed * Damping;
        }

        /// <summary>
        /// Torso rotation relative to an upright frame facing the character's horizontal heading;
        /// identity means an unleaned torso.
        /// </summary>
        internal static bool TryGetTorsoRotationDelta(Unit unit, out Quaternion delta)
        {
            delta = Quaternion.identity;
            if (unit == null || unit.data == null || unit.data.torso == null) return false;
            Transform characterForward = unit.data.characterForwardObject;
            Vector3 sourceHorizontal = characterForward == null
                ? unit.transform.forward
                : characterForward.forward;
            sourceHorizontal = Vector3.ProjectOnPlane(sourceHorizontal, Vector3.up);
            if (sourceHorizontal.sqrMagnitude < 0.001f) return false;
            Quaternion characterRotation = Quaternion.LookRotation(sourceHorizontal.normalized, Vector3.up);
            delta = unit.data.torso.rotation * Quaternion.Inverse(characterRotation);
            return true;
        }

        /// <summary>
        /// Iterates backwards because RemovePose deletes from ActiveHandlers. Handlers whose pose
        /// has already gone are dropped directly.
        /// </summary>
        internal static void ClearAll()
        {
            for (int i = ActiveHandlers.Count - 1; i >= 0; i--)
            {
                var handler = ActiveHandlers[i];
                PoseState state;
                if (!ReferenceEquals(handler, null) && Poses.TryGetValue(handler, out state)) RemovePose(handler, state);
                else ActiveHandlers.RemoveAt(i);
            }
        }

        /// <summary>
        /// ragdollControl above 0.5 is the threshold used here; possessed, dead or missing units
        /// are never posed.
        /// </summary>
        private static bool CanPose(Unit unit)
        {
            return unit != null && !unit.dead && unit.data != null && !unit.data.Dead
                && unit.api != null && !unit.api.IsPossessed && unit.data.ragdollControl > 0.5f;
        }

        /// <summary>
        /// Unlinks the rig and weapon maps only where they still point at this state. The handler's
        /// map entry is removed only if it is this state. If the handler already maps to a
        /// different state, that state stays active.
        /// </summary>
        private static void RemovePose(RotationHandler handler, PoseState state)
        {
            if (state == null)
            {
                RemovePoseEntry(handler);
                return;
            }

            if (!ReferenceEquals(state.WeaponRig, null)) RemoveRigMapping(state.WeaponRig, state);
            if (!ReferenceEquals(state.Weapon, null)) RemoveHandlerMapping(state.Weapon, handler, state);
            if (ReferenceEquals(handler, null)) return;
            PoseState handlerState;
            bool remove = !Poses.TryGetValue(handler, out handlerState);
            if (!remove && ReferenceEquals(handlerState, state))
            {
                Poses.Remove(handler);
                remove = true;
            }
            if (remove)
            {
                RemoveActiveHandler(handler);
                if (ReferenceEquals(state.Owner, handler)) state.Owner = null;
            }
        }

        /// <summary>
        /// Removes the pose that currently holds this weapon under a different handler. A back link
        /// whose handler is null is simply discarded.
        /// </summary>
        private static void RemoveDifferentWeaponOwner(RangeWeapon weapon, RotationHandler handler)
        {
            HandlerReference reference;
            if (!Handlers.TryGetValue(weapon, out reference) || ReferenceEquals(reference.Handler, handler)) return;
            RotationHandler existingHandler = reference.Handler;
            PoseState existingState;
            if (!ReferenceEquals(existingHandler, null) && Poses.TryGetValue(existingHandler, out existingState)
                && ReferenceEquals(existingState.Weapon, weapon)
                && (reference.State == null || ReferenceEquals(existingState, reference.State)))
            {
                RemovePose(existingHandler, existingState);
                return;
            }
            if (ReferenceEquals(existingHandler, null)) RemoveHandlerReference(weapon, reference);
        }

        /// <summary>
        /// A rig claimed by another state is released through that state's owner when it has one;
        /// otherwise only the rig mapping is dropped.
        /// </summary>
        private static void RemoveDifferentRigOwner(Rigidbody rig, PoseState currentState)
        {
            PoseState rigState;
            if (!RigPoses.TryGetValue(rig, out rigState) || ReferenceEquals(rigState, currentState)) return;
            RotationHandler owner = rigState.Owner;
            if (!ReferenceEquals(owner, null)) RemovePose(owner, rigState);
            else RemoveRigMapping(rig, rigState);
        }

        /// <summary>
        /// This and the next two helpers are compare-and-remove: they delete only while the map
        /// still holds the given object, so an outdated call cannot drop a newer binding.
        /// </summary>
        private static void RemoveRigMapping(Rigidbody rig, PoseState state)
        {
            if (ReferenceEquals(rig, null)) return;
            PoseState mapped;
            if (RigPoses.TryGetValue(rig, out mapped) && ReferenceEquals(mapped, state)) RigPoses.Remove(rig);
        }

        private static void RemoveHandlerMapping(RangeWeapon weapon, RotationHandler handler, PoseState state)
        {
            if (ReferenceEquals(weapon, null)) return;
            HandlerReference reference;
            if (Handlers.TryGetValue(weapon, out reference) && ReferenceEquals(reference.Handler, handler)
                && ReferenceEquals(reference.State, state)) RemoveHandlerReference(weapon, reference);
        }

        private static void RemoveHandlerReference(RangeWeapon weapon, HandlerReference reference)
        {
            if (ReferenceEquals(weapon, null) || reference == null) return;
            HandlerReference mapped;
            if (Handlers.TryGetValue(weapon, out mapped) && ReferenceEquals(mapped, reference))
                Handlers.Remove(weapon);
        }

        /// <summary>
        /// ReferenceEquals is used throughout so destroyed Unity objects, which compare equal to
        /// null under Unity's == overload, still match by identity.
        /// </summary>
        private static bool ContainsHandler(RotationHandler handler)
        {
            for (int i = 0; i < ActiveHandlers.Count; i++)
                if (ReferenceEquals(ActiveHandlers[i], handler)) return true;
            return false;
        }

        private static void RemoveActiveHandler(RotationHandler handler)
        {
            for (int i = ActiveHandlers.Count - 1; i >= 0; i--)
                if (ReferenceEquals(ActiveHandlers[i], handler)) ActiveHandlers.RemoveAt(i);
        }

        /// <summary>
        /// With no pose object to unlink, the handler only leaves the active list once it no longer
        /// has any pose entry.
        /// </summary>
        private static void RemovePoseEntry(RotationHandler handler)
        {
            PoseState existing;
            if (!ReferenceEquals(handler, null) && !Poses.TryGetValue(handler, out existing)) RemoveActiveHandler(handler);
        }
    }
}
