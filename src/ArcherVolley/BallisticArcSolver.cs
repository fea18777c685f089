/*
 * Finds launch velocities that carry a projectile to a target moving at constant velocity, at a
 * fixed launch speed, using the same per-step gravity and drag as the projectile's MoveTransform.
 * Each public entry point reads gravity, drag and step settings from the projectile by reflection
 * and calls TrySolveBallisticRoots. That method scans flight durations for the low and high arcs
 * and refines each crossing it finds. The caller then checks the result against the shared
 * elevation limit and sweeps spheres along the simulated path to see whether it is clear. A cached
 * grid of motion coefficients, stored in static fields, is reused between solves while gravity,
 * drag, Y-drag and step stay the same, so the solver expects to be called from one thread.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    /// <summary>
    /// All state is static: the cast buffer and the coarse grid are shared by every call, and each
    /// solve can overwrite them.
    /// </summary>
    internal static class BallisticArcSolver
    {
        /// <summary>
        /// Low is the arc with the shorter flight found first in the duration scan; High is the
        /// later, longer-flight arc that lobs over.
        /// </summary>
        internal enum ArcRoot
        {
            Low,
            High
        }

        /// <summary>
        /// Step size used for path simulation and as the cap when the projectile uses capped delta
        /// time.
        /// </summary>
        private const float StepSeconds = 0.02f;
        /// <summary>
        /// Reused by every sphere cast, so its contents only hold until the next cast; a full
        /// buffer makes IsBlocked fall back to an allocating cast.
        /// </summary>
        private static readonly RaycastHit[] CastHits = new RaycastHit[32];
        private const float MinimumRootDuration = 0.0001f;
        /// <summary>
        /// Upper bound on scanned flight time.
        /// </summary>
        internal const float MaximumFlightSeconds = 35f;
        /// <summary>
        /// Upper bound on the effective gravity magnitude.
        /// </summary>
        private const float MaximumGravity = 35f;
        /// <summary>
        /// Drag, or a per-step drag loss, at or below this size is treated as no drag.
        /// </summary>
        private const float DragEpsilon = 0.0001f;
        /// <summary>
        /// Spacing of the coarse duration scan; it must match the spacing EnsureCoarseMotionGrid
        /// uses, or grid entries would belong to the wrong durations.
        /// </summary>
        private const float RootScanStepSeconds = 0.02f;
        /// <summary>
        /// A refined root is accepted only when its required speed is within 0.005 of the launch
        /// speed.
        /// </summary>
        private const float MaximumRootSpeedError = 0.005f;
        /// <summary>
        /// Caps the number of sphere casts per path check; longer flights merge several simulation
        /// steps into one cast.
        /// </summary>
        private const int MaximumCastSegments = 64;
        /// <summary>
        /// Entry i holds the coefficients for duration 0.0001 + 0.02 * (i + 1). The capacity of
        /// 1800 covers the longest possible scan (35 s / 0.02 = 1750 entries) without regrowing.
        /// </summary>
        private static readonly List<MotionCoefficient> CoarseMotionGrid = new List<MotionCoefficient>(1800);
        /// <summary>
        /// These fields are the key the grid was built for; any exact mismatch with a new request
        /// clears and rebuilds the grid.
        /// </summary>
        private static float CoarseGridGravity;
        private static float CoarseGridDrag;
        private static float CoarseGridStep;
        private static float CoarseGridLastDuration;
        private static bool CoarseGridUseYDrag;
        private static bool CoarseGridValid;

        /// <summary>
        /// Reflection handles for private MoveTransform fields. Each is null if the field is not
        /// found, and every entry point checks for that before reading.
        /// </summary>
        private static readonly FieldInfo VelocityMultiplierField = AccessTools.Field(typeof(MoveTransform), "velMultiplier");
        private static readonly FieldInfo UseYDragField = AccessTools.Field(typeof(MoveTransform), "useYDrag");
        private static readonly FieldInfo UseCappedDeltaTimeField = AccessTools.Field(typeof(MoveTransform), "UseCappedDeltaTime");

        /// <summary>
        /// Returns 0 when the projectile or field is missing; callers treat any magnitude below
        /// 0.001 as unusable and give up.
        /// </summary>
        internal static float GetVelocityMultiplier(MoveTransform projectile)
        {
            if (projectile == null || VelocityMultiplierField == null)
            {
                return 0f;
            }

            return (float) VelocityMultiplierField.GetValue(projectile);
        }

        /// <summary>
        /// Infers how long an already chosen launch velocity will fly. It solves both arcs at that
        /// velocity's speed and takes the duration of whichever root's velocity is nearer to the
        /// given one.
        /// </summary>
        internal static bool TryGetDurationForVelocity(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, Vector3 launchVelocity, out float duration)
        {
            duration = 0f;
            if (projectile == null || launchVelocity.sqrMagnitude < 0.001f ||
                VelocityMultiplierField == null || UseYDragField == null)
            {
                return false;
            }

            float velocityMultiplier = GetVelocityMultiplier(projectile);
            if (Mathf.Abs(velocityMultiplier) < 0.001f)
            {
                return false;
            }

            // Effective gravity is the projectile's gravity scaled by its velocity multiplier,
            // with the sign dropped, clamped to 0.1..35.
            float gravity = Mathf.Clamp(Mathf.Abs(projectile.gravity * velocityMultiplier), 0.1f,
                MaximumGravity);
            float drag = Mathf.Clamp(projectile.drag, 0f, 8f);
            bool useYDrag = (bool) UseYDragField.GetValue(projectile);
            // Mirrors the projectile's own stepping. Uncapped, the step is the frame time (at
            // least 0.001). Capped, it is the frame time limited to 0.02, and a frame time under
            // 0.001 (for example while paused) falls back to 0.02. Example: deltaTime 0.033 gives
            // 0.033 uncapped and 0.02 capped.
            float stepSeconds = Mathf.Max(0.001f, Time.deltaTime);
            if (UseCappedDeltaTimeField != null && (bool) UseCappedDeltaTimeField.GetValue(projectile))
            {
                stepSeconds = Mathf.Clamp(Time.deltaTime, 0f, StepSeconds);
                if (stepSeconds < 0.001f)
                {
                    stepSeconds = StepSeconds;
                }
            }

            Vector3 lowVelocity;
            Vector3 highVelocity;
            float lowDuration;
            float highDuration;
            if (!TrySolveBallisticRoots(start, targetPosition, targetVelocity, launchVelocity.magnitude, gravity,
                drag, useYDrag, stepSeconds, out lowVelocity, out lowDuration, out highVelocity, out highDuration))
            {
                return false;
            }

            // An unsolved high root leaves a zero velocity and zero duration. If that zero vector
            // is nearer than the low root, the chosen duration is 0 and the method returns false.
            float lowDifference = (lowVelocity - launchVelocity).sqrMagnitude;
            float highDifference = (highVelocity - launchVelocity).sqrMagnitude;
            duration = highDifference < lowDifference ? highDuration : lowDuration;
            return duration > 0f;
        }

        /// <summary>
        /// In-flight guidance: predicts where the arrow lands after the remaining time with no
        /// further change, and returns the correction that moves that prediction onto the target's
        /// extrapolated position.
        /// </summary>
        internal static Vector3 CalculateVelocityCorrection(MoveTransform projectile, Vector3 position,
            Vector3 currentWorldVelocity, Vector3 appliedCorrection, Vector3 targetPosition,
            Vector3 targetVelocity, float remaining)
        {
            // With 0.03 s or less left there are fewer than two 0.02 s steps, so no correction is
            // attempted.
            if (projectile == null || remaining <= 0.03f || UseYDragField == null)
            {
                return Vector3.zero;
            }

            float velocityMultiplier = GetVelocityMultiplier(projectile);
            if (Mathf.Abs(velocityMultiplier) < 0.001f)
            {
                return Vector3.zero;
            }

            float gravity = Mathf.Clamp(Mathf.Abs(projectile.gravity * velocityMultiplier), 0.1f,
                MaximumGravity);
            float drag = Mathf.Clamp(projectile.drag, 0f, 8f);
            bool useYDrag = (bool) UseYDragField.GetValue(projectile);
            // Unlike the launch solvers, the step here is always clamped to 0.001..0.02, whether
            // or not the projectile caps its delta time.
            float stepSeconds = Mathf.Clamp(Time.deltaTime, 0.001f, StepSeconds);
            float responseX;
            float responseY;
            float responseZ;
            Vector3 gravityOffset;
            GetMotionCoefficients(remaining, gravity, drag, useYDrag, stepSeconds, out responseX, out responseY,
                out responseZ, out gravityOffset);
            if (responseX <= 0.001f || responseY <= 0.001f || responseZ <= 0.001f)
            {
                return Vector3.zero;
            }

            // The coefficients describe motion from a launch velocity. The correction already
            // applied is subtracted so the same correction is not counted twice when it is
            // recomputed.
            Vector3 inferredLaunch = currentWorldVelocity - appliedCorrection;
            Vector3 predicted = position + new Vector3(inferredLaunch.x * responseX,
                inferredLaunch.y * responseY, inferredLaunch.z * responseZ) + gravityOffset;
            // The target is led linearly: with velocity (2, 0, 0) and 1.5 s remaining, the aim
            // point is 3 units ahead of its current position.
            Vector3 targetPoint = targetPosition + targetVelocity * remaining;
            return ElfGuidanceRules.CorrectionFromPrediction(predicted, targetPoint,
                responseX, responseY, responseZ, 18f);
        }

        internal static bool TryCalculate(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, Rigidbody targetRig, Transform shooter,
            out Vector3 launchVelocity)
        {
            float duration;
            return TryCalculateWithDuration(projectile, start, targetPosition, targetVelocity,
                targetRig, shooter, out launchVelocity, out duration);
        }

        /// <summary>
        /// Evaluates both arcs with obstruction checks and prefers the low arc whenever it is
        /// clear, falling back to the high arc. It returns zero velocity and zero duration if
        /// neither is clear.
        /// </summary>
        internal static bool TryCalculateWithDuration(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, Rigidbody targetRig, Transform shooter,
            out Vector3 launchVelocity, out float duration)
        {
            Vector3 lowVelocity;
            Vector3 highVelocity;
            float lowFlightSeconds;
            float highFlightSeconds;
            bool lowClear;
            bool highClear;
            bool lowLegal;
            bool highLegal;
            EvaluateRoots(projectile, start, targetPosition, targetVelocity, targetRig, shooter,
                out lowClear, out lowVelocity, out lowFlightSeconds,
                out highClear, out highVelocity, out highFlightSeconds,
                out lowLegal, out highLegal);
            launchVelocity = lowClear ? lowVelocity : highClear ? highVelocity : Vector3.zero;
            duration = lowClear ? lowFlightSeconds : highClear ? highFlightSeconds : 0f;
            return lowClear || highClear;
        }

        internal static bool TryCalculateForRoot(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, Rigidbody targetRig, Transform shooter,
            ArcRoot root, out Vector3 launchVelocity)
        {
            float arrivalSeconds;
            // Speed comes from configuration when it exists, and is always clamped to 10..150.
            float launchSpeed = Mathf.Clamp(ArcherConfig.FixedSpeed == null
                ? ArcherConfig.DefaultArrowSpeed
                : ArcherConfig.FixedSpeed.Value, 10f, 150f);
            return TryCalculateForRoot(projectile, start, targetPosition, targetVelocity, targetRig,
                shooter, root, launchSpeed, out launchVelocity, out arrivalSeconds);
        }

        /// <summary>
        /// Solves one chosen arc at the given speed, then rejects it if it is outside the elevation
        /// limit or its path is blocked. For Low, the solver is allowed to stop as soon as the low
        /// root is refined.
        /// </summary>
        internal static bool TryCalculateForRoot(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, Rigidbody targetRig, Transform shooter,
            ArcRoot root, float speed, out Vector3 launchVelocity, out float duration)
        {
            launchVelocity = Vector3.zero;
            duration = 0f;
            if (projectile == null || targetRig == null || VelocityMultiplierField == null ||
                UseYDragField == null)
            {
                return false;
            }

            float velocityMultiplier = GetVelocityMultiplier(projectile);
            if (Mathf.Abs(velocityMultiplier) < 0.001f)
            {
                return false;
            }

            speed = Mathf.Clamp(speed, 10f, 150f);
            float gravity = Mathf.Clamp(Mathf.Abs(projectile.gravity * velocityMultiplier), 0.1f,
                MaximumGravity);
            float drag = Mathf.Clamp(projectile.drag, 0f, 8f);
            bool useYDrag = (bool) UseYDragField.GetValue(projectile);
            float stepSeconds = Mathf.Max(0.001f, Time.deltaTime);
            if (UseCappedDeltaTimeField != null && (bool) UseCappedDeltaTimeField.GetValue(projectile))
            {
                stepSeconds = Mathf.Clamp(Time.deltaTime, 0f, StepSeconds);
                if (stepSeconds < 0.001f)
                {
                    stepSeconds = StepSeconds;
                }
            }

            Vector3 lowVelocity;
            Vector3 highVelocity;
            float lowDuration;
            float highDuration;
            if (!TrySolveBallisticRoots(start, targetPosition, targetVelocity, speed, gravity, drag,
                useYDrag, stepSeconds, out lowVelocity, out lowDuration, out highVelocity,
                out highDuration, root == ArcRoot.Low))
            {
                return false;
            }

            Vector3 candidate = root == ArcRoot.High ? highVelocity : lowVelocity;
            duration = root == ArcRoot.High ? highDuration : lowDuration;
            // High is accepted only when its duration exceeds the low duration. An unfound high
            // root has duration 0, so this also rejects that case.
            if (duration <= 0f || (root == ArcRoot.High && highDuration <= lowDuration) ||
                !IsWithinAiElevation(candidate))
            {
                return false;
            }

            Unit targetUnit = targetRig.GetComponentInParent<Unit>();
            Unit shooterUnit = shooter == null ? null : shooter.GetComponent<Unit>();
            bool hasShooterTeam = shooterUnit != null;
            // Team.Red is only a placeholder: when there is no shooter Unit, hasShooterTeam is
            // false and the team is never compared.
            Team shooterTeam = hasShooterTeam ? shooterUnit.Team : Team.Red;
            float clearance = Mathf.Clamp(ArcherConfig.ArcClearanceRadius.Value, 0.01f, 1.5f);
            if (!IsPathClear(candidate, start, duration, targetRig, targetUnit, shooter, shooterTeam,
                hasShooterTeam, GetRaycastMask(projectile), clearance, gravity, drag, useYDrag,
                stepSeconds))
            {
                return false;
            }

            launchVelocity = candidate;
            return true;
        }

        /// <summary>
        /// Same root selection as TryCalculateForRoot at the configured speed, but with no target,
        /// shooter or sphere-cast checks.
        /// </summary>
        internal static bool TryCalculateForRootUnobstructed(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, ArcRoot root, out Vector3 launchVelocity)
        {
            float arrivalSeconds;
            return TryCalculateForRootUnobstructedWithDuration(projectile, start, targetPosition,
                targetVelocity, root, out launchVelocity, out arrivalSeconds);
        }

        internal static bool TryCalculateForRootUnobstructedWithDuration(MoveTransform projectile,
            Vector3 start, Vector3 targetPosition, Vector3 targetVelocity, ArcRoot root,
            out Vector3 launchVelocity, out float duration)
        {
            launchVelocity = Vector3.zero;
            duration = 0f;
            if (projectile == null || VelocityMultiplierField == null ||
                UseYDragField == null)
            {
                return false;
            }

            float velocityMultiplier = GetVelocityMultiplier(projectile);
            if (Mathf.Abs(velocityMultiplier) < 0.001f)
            {
                return false;
            }

            float speed = Mathf.Clamp(ArcherConfig.FixedSpeed == null
                ? ArcherConfig.DefaultArrowSpeed : ArcherConfig.FixedSpeed.Value,
                10f, 150f);
            float gravity = Mathf.Clamp(Mathf.Abs(projectile.gravity * velocityMultiplier), 0.1f,
                MaximumGravity);
            float drag = Mathf.Clamp(projectile.drag, 0f, 8f);
            bool useYDrag = (bool) UseYDragField.GetValue(projectile);
            float stepSeconds = Mathf.Max(0.001f, Time.deltaTime);
            if (UseCappedDeltaTimeField != null && (bool) UseCappedDeltaTimeField.GetValue(projectile))
            {
                stepSeconds = Mathf.Clamp(Time.deltaTime, 0f, StepSeconds);
                if (stepSeconds < 0.001f)
                {
                    stepSeconds = StepSeconds;
                }
            }

            Vector3 lowVelocity;
            Vector3 highVelocity;
            float lowDuration;
            float highDuration;
            if (!TrySolveBallisticRoots(start, targetPosition, targetVelocity, speed, gravity,
                drag, useYDrag, stepSeconds, out lowVelocity, out lowDuration,
                out highVelocity, out highDuration))
            {
                return false;
            }

            // Both roots are always solved here, so High can be compared with the low duration to
            // confirm it is a distinct, later root.
            if (root == ArcRoot.High)
            {
                if (highDuration <= lowDuration || !IsWithinAiElevation(highVelocity))
                {
                    return false;
                }
                launchVelocity = highVelocity;
                duration = highDuration;
            }
            else
            {
                if (!IsWithinAiElevation(lowVelocity))
                {
                    return false;
                }
                launchVelocity = lowVelocity;
                duration = lowDuration;
            }
            return launchVelocity.sqrMagnitude > 0.001f && duration > 0f;
        }

        /// <summary>
        /// Estimates the arrow's flight direction at arrival with the continuous drag model rather
        /// than the stepped one, so it can differ slightly from the simulated path.
        /// </summary>
        internal static Vector3 EstimateArrivalDirection(MoveTransform projectile,
            Vector3 launchVelocity, float duration)
        {
            if (projectile == null || launchVelocity.sqrMagnitude < 0.001f || duration <= 0f ||
                VelocityMultiplierField == null || UseYDragField == null)
            {
                return Vector3.zero;
            }

            float velocityMultiplier = GetVelocityMultiplier(projectile);
            float gravity = Mathf.Clamp(Mathf.Abs(projectile.gravity * velocityMultiplier), 0.1f,
                MaximumGravity);
            float drag = Mathf.Clamp(projectile.drag, 0f, 8f);
            bool useYDrag = (bool) UseYDragField.GetValue(projectile);
            // Horizontal speed decays as exp(-drag * t). Example: drag 0.5 over 2 s leaves e^-1,
            // about 0.37 of the launch speed.
            float remainingVelocityFactor = Mathf.Exp(-drag * duration);
            Vector3 velocity = launchVelocity * remainingVelocityFactor;
            if (useYDrag && drag > 0.001f)
            {
                // With Y drag, vertical speed relaxes from its launch value toward the terminal
                // speed -gravity/drag by the same exponential factor; without it, gravity acts
                // linearly.
                velocity.y = (launchVelocity.y + gravity / drag) * remainingVelocityFactor
                    - gravity / drag;
            }
            else
            {
                velocity.y = launchVelocity.y - gravity * duration;
            }

            return velocity.sqrMagnitude > 0.001f ? velocity.normalized : Vector3.zero;
        }

        /// <summary>
        /// A zero velocity is always rejected. Otherwise the upward angle is judged by
        /// ArcherElevationRules from the vertical speed and the horizontal speed in the XZ plane.
        /// </summary>
        private static bool IsWithinAiElevation(Vector3 velocity)
        {
            if (velocity.sqrMagnitude < 0.001f)
            {
                return false;
            }
            float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            return ArcherElevationRules.IsWithinMaximumUpwardElevation(velocity.y, horizontalSpeed);
        }

        /// <summary>
        /// Shared core for the root queries. "Legal" means the root exists and meets the elevation
        /// limit; "clear" also requires an unobstructed path. Flight seconds are reported only for
        /// clear roots, and every output stays zero or false on early exit.
        /// </summary>
        private static void EvaluateRoots(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, Rigidbody targetRig, Transform shooter,
            out bool lowClear, out Vector3 lowVelocity, out float lowFlightSeconds,
            out bool highClear, out Vector3 highVelocity, out float highFlightSeconds,
            out bool lowLegal, out bool highLegal)
        {
            lowClear = false;
            highClear = false;
            lowLegal = false;
            highLegal = false;
            lowVelocity = Vector3.zero;
            highVelocity = Vector3.zero;
            lowFlightSeconds = 0f;
            highFlightSeconds = 0f;
            if (projectile == null || targetRig == null || VelocityMultiplierField == null ||
                UseYDragField == null)
            {
                return;
            }

            float velocityMultiplier = GetVelocityMultiplier(projectile);
            if (Mathf.Abs(velocityMultiplier) < 0.001f)
            {
                return;
            }

            float speed = Mathf.Clamp(ArcherConfig.FixedSpeed.Value, 10f, 150f);
            float gravity = Mathf.Clamp(Mathf.Abs(projectile.gravity * velocityMultiplier), 0.1f,
                MaximumGravity);
            float drag = Mathf.Clamp(projectile.drag, 0f, 8f);
            bool useYDrag = (bool) UseYDragField.GetValue(projectile);
            float stepSeconds = Mathf.Max(0.001f, Time.deltaTime);
            if (UseCappedDeltaTimeField != null && (bool) UseCappedDeltaTimeField.GetValue(projectile))
            {
                stepSeconds = Mathf.Clamp(Time.deltaTime, 0f, StepSeconds);
                if (stepSeconds < 0.001f)
                {
                    stepSeconds = StepSeconds;
                }
            }

            Unit targetUnit = targetRig.GetComponentInParent<Unit>();
            Unit shooterUnit = shooter == null ? null : shooter.GetComponent<Unit>();
            bool hasShooterTeam = shooterUnit != null;
            Team shooterTeam = hasShooterTeam ? shooterUnit.Team : Team.Red;
            float clearance = Mathf.Clamp(ArcherConfig.ArcClearanceRadius.Value, 0.01f, 1.5f);
            int raycastMask = GetRaycastMask(projectile);
            float lowDuration;
            float highDuration;
            if (!TrySolveBallisticRoots(start, targetPosition, targetVelocity, speed, gravity, drag,
                useYDrag, stepSeconds, out lowVelocity, out lowDuration, out highVelocity, out highDuration))
            {
                lowVelocity = Vector3.zero;
                highVelocity = Vector3.zero;
                return;
            }

            // A high root counts only when it is longer than the low root, which excludes the
            // unfound case where both durations are 0.
            lowLegal = lowDuration > 0f && IsWithinAiElevation(lowVelocity);
            highLegal = highDuration > lowDuration && IsWithinAiElevation(highVelocity);
            lowClear = lowLegal && IsPathClear(lowVelocity, start, lowDuration, targetRig, targetUnit,
                shooter, shooterTeam, hasShooterTeam, raycastMask, clearance, gravity, drag, useYDrag,
                stepSeconds);
            highClear = highLegal && IsPathClear(highVelocity, start, highDuration, targetRig, targetUnit,
                shooter, shooterTeam, hasShooterTeam, raycastMask, clearance, gravity, drag, useYDrag,
                stepSeconds);
            if (lowClear)
            {
                lowFlightSeconds = lowDuration;
            }
            if (highClear)
            {
                highFlightSeconds = highDuration;
            }
        }

        /// <summary>
        /// Reports per-arc clearance and velocities; the result is true if either arc can be fired.
        /// </summary>
        internal static bool TryGetClearRoots(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, Rigidbody targetRig, Transform shooter,
            out bool lowClear, out Vector3 lowVelocity, out bool highClear, out Vector3 highVelocity)
        {
            float lowFlightSeconds;
            float highFlightSeconds;
            bool lowLegal;
            bool highLegal;
            EvaluateRoots(projectile, start, targetPosition, targetVelocity, targetRig, shooter,
                out lowClear, out lowVelocity, out lowFlightSeconds,
                out highClear, out highVelocity, out highFlightSeconds,
                out lowLegal, out highLegal);
            return lowClear || highClear;
        }

        /// <summary>
        /// Unlike TryGetClearRoots, the result is true when either arc is legal, even if both are
        /// blocked; the clear flags still report obstruction.
        /// </summary>
        internal static bool TryGetRootAvailability(MoveTransform projectile, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, Rigidbody targetRig, Transform shooter,
            out bool lowClear, out bool lowLegal, out bool highClear, out bool highLegal)
        {
            Vector3 lowVelocity;
            Vector3 highVelocity;
            float lowFlightSeconds;
            float highFlightSeconds;
            EvaluateRoots(projectile, start, targetPosition, targetVelocity, targetRig, shooter,
                out lowClear, out lowVelocity, out lowFlightSeconds,
                out highClear, out highVelocity, out highFlightSeconds,
                out lowLegal, out highLegal);
            return lowLegal || highLegal;
        }

        /// <summary>
        /// Chooses the arc more volley members can fire clearly, and ties go to Low (3 vs 3 gives
        /// Low). It returns false when both counts are zero, though root is still set to Low.
        /// </summary>
        internal static bool ChooseVolleyRoot(int lowClearCount, int highClearCount, out ArcRoot root)
        {
            root = lowClearCount >= highClearCount ? ArcRoot.Low : ArcRoot.High;
            return lowClearCount > 0 || highClearCount > 0;
        }

        /// <summary>
        /// Convenience overload that simulates with the fixed 0.02 s step.
        /// </summary>
        internal static bool TrySolveBallisticRoots(Vector3 start, Vector3 targetPosition,
            Vector3 targetVelocity, float launchSpeed, float gravity, float drag, bool useYDrag,
            out Vector3 lowVelocity, out float lowDuration, out Vector3 highVelocity, out float highDuration)
        {
            return TrySolveBallisticRoots(start, targetPosition, targetVelocity, launchSpeed, gravity,
                drag, useYDrag, StepSeconds, out lowVelocity, out lowDuration,
                out highVelocity, out highDuration);
        }

        internal static bool TrySolveBallisticRoots(Vector3 start, Vector3 targetPosition,
            Vector3 targetVelocity, float launchSpeed, float gravity, float drag, bool useYDrag,
            float stepSeconds, out Vector3 lowVelocity, out float lowDuration,
            out Vector3 highVelocity, out float highDuration)
        {
            return TrySolveBallisticRoots(start, targetPosition, targetVelocity, launchSpeed,
                gravity, drag, useYDrag, stepSeconds, out lowVelocity, out lowDuration,
                out highVelocity, out highDuration, false);
        }

        /// <summary>
        /// Required launch speed as a function of flight time starts very high, drops to a minimum
        /// and rises again. The error (required speed minus launch speed) therefore goes from
        /// positive to negative at the low root and back to positive at the high root. The scan
        /// brackets each sign change at 0.02 s spacing and bisects it. If no crossing appears but
        /// the minimum comes within 1 of the launch speed, a tangent search looks for the single
        /// grazing solution.
        /// </summary>
        private static bool TrySolveBallisticRoots(Vector3 start, Vector3 targetPosition,
            Vector3 targetVelocity, float launchSpeed, float gravity, float drag, bool useYDrag,
            float stepSeconds, out Vector3 lowVelocity, out float lowDuration, out Vector3 highVelocity,
            out float highDuration, bool lowRootOnly)
        {
            lowVelocity = Vector3.zero;
            highVelocity = Vector3.zero;
            lowDuration = 0f;
            highDuration = 0f;
            launchSpeed = Mathf.Clamp(launchSpeed, 10f, 150f);
            gravity = Mathf.Clamp(Mathf.Abs(gravity), 0.1f, MaximumGravity);
            drag = Mathf.Clamp(drag, 0f, 8f);
            stepSeconds = Mathf.Clamp(stepSeconds, 0.001f, 1f);
            // Flights longer than about 2.1 * speed / gravity + 1 are not scanned. Example: speed
            // 40 and gravity 9.81 give 40 * 2.1 / 9.81 + 1, about 9.56 s, under the 35 s cap.
            float maximumDuration = Mathf.Min(MaximumFlightSeconds, launchSpeed * 2.1f / gravity + 1f);
            // This must run before the loop, because the loop indexes the grid directly and relies
            // on its entries matching these exact durations.
            EnsureCoarseMotionGrid(maximumDuration, gravity, drag, useYDrag, stepSeconds);
            // The scan starts at a tiny positive duration, where the required speed is enormous,
            // so the first error is normally positive.
            float previousDuration = MinimumRootDuration;
            Vector3 previousVelocity;
            float previousError;
            if (!TryGetRequiredVelocity(previousDuration, start, targetPosition, targetVelocity,
                launchSpeed, gravity, drag, useYDrag, stepSeconds, out previousVelocity, out previousError))
            {
                return false;
            }

            bool foundLow = false;
            float closestError = Mathf.Abs(previousError);
            float closestDuration = previousDuration;
            int coarseIndex = 0;
            // The loop uses the same start, spacing and end test as EnsureCoarseMotionGrid, so
            // coarseIndex stays in step with the grid and never runs past its end.
            for (float duration = previousDuration + RootScanStepSeconds;
                 duration <= maximumDuration + MinimumRootDuration;
                 duration += RootScanStepSeconds)
            {
                Vector3 velocity;
                float error;
                bool hasVelocity = TryGetRequiredVelocity(duration, start, targetPosition, targetVelocity,
                    launchSpeed, CoarseMotionGrid[coarseIndex++], out velocity, out error);
                if (!hasVelocity)
                {
                    // An unusable sample moves the bracket start forward but keeps the last valid
                    // error, so a sign change is still seen across the gap.
                    previousDuration = duration;
                    continue;
                }

                if (Mathf.Abs(error) < closestError)
                {
                    closestError = Mathf.Abs(error);
                    closestDuration = duration;
                }
                // A positive-to-non-positive change marks the low root. A Low-only request returns
                // right after a successful refinement, skipping the rest of the scan.
                if (!foundLow && previousError > 0f && error <= 0f)
                {
                    foundLow = TryRefineRoot(previousDuration, duration, launchSpeed, start, targetPosition,
                        targetVelocity, gravity, drag, useYDrag, stepSeconds, out lowVelocity, out lowDuration);
                    if (foundLow && lowRootOnly)
                    {
                        return true;
                    }
                }
                else if (foundLow && previousError < 0f && error >= 0f)
                {
                    // The first rise back through zero after the low root is the high root. The
                    // solve succeeds even if this refinement fails and leaves the high outputs
                    // zero.
                    TryRefineRoot(previousDuration, duration, launchSpeed, start, targetPosition,
                        targetVelocity, gravity, drag, useYDrag, stepSeconds, out highVelocity, out highDuration);
                    return foundLow;
                }

                previousDuration = duration;
                previousError = error;
            }

            // A target sitting exactly at maximum reach only touches zero at the speed minimum, so
            // no sign change appears; the closest coarse sample seeds a finer search.
            if (!foundLow && closestError <= 1f &&
                TryRefineTangent(closestDuration, maximumDuration, launchSpeed, start, targetPosition,
                    targetVelocity, gravity, drag, useYDrag, stepSeconds, out lowVelocity, out lowDuration))
            {
                foundLow = true;
            }
            return foundLow;
        }

        /// <summary>
        /// Bisects a 0.02 s bracket that holds a sign change, keeping the sample with the smallest
        /// absolute error rather than the last midpoint.
        /// </summary>
        private static bool TryRefineRoot(float lowerDuration, float upperDuration, float launchSpeed,
            Vector3 start, Vector3 targetPosition, Vector3 targetVelocity, float gravity, float drag,
            bool useYDrag, float stepSeconds, out Vector3 velocity, out float duration)
        {
            velocity = Vector3.zero;
            duration = 0f;
            Vector3 lowerVelocity;
            float lowerError;
            if (!TryGetRequiredVelocity(lowerDuration, start, targetPosition, targetVelocity, launchSpeed,
                gravity, drag, useYDrag, stepSeconds, out lowerVelocity, out lowerError))
            {
                return false;
            }

            float closestError = Mathf.Abs(lowerError);
            velocity = lowerVelocity;
            duration = lowerDuration;
            // Twenty halvings shrink a 0.02 s bracket to about 0.02 / 2^20, roughly 2e-8 s.
            for (int i = 0; i < 20; i++)
            {
                float middleDuration = (lowerDuration + upperDuration) * 0.5f;
                Vector3 middleVelocity;
                float middleError;
                if (!TryGetRequiredVelocity(middleDuration, start, targetPosition, targetVelocity,
                    launchSpeed, gravity, drag, useYDrag, stepSeconds, out middleVelocity, out middleError))
                {
                    break;
                }
                float middleAbsolute = Mathf.Abs(middleError);
                if (middleAbsolute < closestError)
                {
                    closestError = middleAbsolute;
                    velocity = middleVelocity;
                    duration = middleDuration;
                }
                // The midpoint replaces whichever end has the same sign, so the sign change always
                // stays inside the bracket.
                if ((middleError > 0f) == (lowerError > 0f))
                {
                    lowerDuration = middleDuration;
                    lowerError = middleError;
                }
                else
                {
                    upperDuration = middleDuration;
                }
            }
            // Convergence is judged by speed error, not bracket width; a bracket that never gets
            // below 0.005 fails and returns zeros.
            if (closestError > MaximumRootSpeedError || duration <= 0f)
            {
                velocity = Vector3.zero;
                duration = 0f;
                return false;
            }
            // The required velocity can still be off by up to 0.005 in magnitude, so it is
            // rescaled to exactly the launch speed.
            velocity = velocity.normalized * launchSpeed;
            return true;
        }

        /// <summary>
        /// Ternary search for the smallest absolute error within 0.02 s on either side of the
        /// closest coarse sample, limited by the minimum duration and the maximum duration.
        /// </summary>
        private static bool TryRefineTangent(float centerDuration, float maximumDuration,
            float launchSpeed, Vector3 start, Vector3 targetPosition, Vector3 targetVelocity,
            float gravity, float drag, bool useYDrag, float stepSeconds,
            out Vector3 velocity, out float duration)
        {
            float lower = Mathf.Max(MinimumRootDuration, centerDuration - RootScanStepSeconds);
            float upper = Mathf.Min(maximumDuration, centerDuration + RootScanStepSeconds);
            velocity = Vector3.zero;
            duration = 0f;
            // Each pass keeps two thirds of the interval. After 24 passes a 0.04 s window is about
            // 0.04 * (2/3)^24, roughly 2.4e-6 s.
            for (int i = 0; i < 24; i++)
            {
                float first = lower + (upper - lower) / 3f;
                float second = upper - (upper - lower) / 3f;
                Vector3 firstVelocity;
                Vector3 secondVelocity;
                float firstError;
                float secondError;
                if (!TryGetRequiredVelocity(first, start, targetPosition, targetVelocity, launchSpeed,
                    gravity, drag, useYDrag, stepSeconds, out firstVelocity, out firstError) ||
                    !TryGetRequiredVelocity(second, start, targetPosition, targetVelocity, launchSpeed,
                        gravity, drag, useYDrag, stepSeconds, out secondVelocity, out secondError))
                {
                    return false;
                }
                // The third with the larger error is dropped. This assumes the absolute error has
                // a single minimum inside the window.
                if (Mathf.Abs(firstError) <= Mathf.Abs(secondError))
                {
                    upper = second;
                }
                else
                {
                    lower = first;
                }
            }
            duration = (lower + upper) * 0.5f;
            float error;
            // The grazing solution is kept only if its speed error is within the same 0.005 limit
            // as bracketed roots.
            if (!TryGetRequiredVelocity(duration, start, targetPosition, targetVelocity, launchSpeed,
                gravity, drag, useYDrag, stepSeconds, out velocity, out error) ||
                Mathf.Abs(error) > MaximumRootSpeedError)
            {
                velocity = Vector3.zero;
                duration = 0f;
                return false;
            }
            velocity = velocity.normalized * launchSpeed;
            return true;
        }

        /// <summary>
        /// Computes coefficients on demand for durations that are not on the coarse grid, such as
        /// bisection midpoints.
        /// </summary>
        private static bool TryGetRequiredVelocity(float duration, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, float launchSpeed, float gravity,
            float drag, bool useYDrag, float stepSeconds, out Vector3 velocity, out float speedDifference)
        {
            float xResponse;
            float yResponse;
            float zResponse;
            Vector3 gravityOffset;
            GetMotionCoefficients(duration, gravity, drag, useYDrag, stepSeconds, out xResponse,
                out yResponse, out zResponse, out gravityOffset);
            return TryGetRequiredVelocity(duration, start, targetPosition, targetVelocity, launchSpeed,
                new MotionCoefficient
                {
                    X = xResponse,
                    Y = yResponse,
                    Z = zResponse,
                    GravityOffset = gravityOffset
                }, out velocity, out speedDifference);
        }

        /// <summary>
        /// The motion model is linear in launch velocity: displacement = response (per axis) *
        /// velocity + gravity offset. Each velocity component is found by dividing the needed
        /// displacement by its response. A response below 0.00001 would make that division blow up,
        /// so it is rejected.
        /// </summary>
        private static bool TryGetRequiredVelocity(float duration, Vector3 start,
            Vector3 targetPosition, Vector3 targetVelocity, float launchSpeed,
            MotionCoefficient coefficients, out Vector3 velocity, out float speedDifference)
        {
            velocity = Vector3.zero;
            speedDifference = float.PositiveInfinity;
            if (coefficients.X < 0.00001f || coefficients.Y < 0.00001f || coefficients.Z < 0.00001f)
            {
                return false;
            }

            // The needed displacement runs to where the target will be after this duration, minus
            // the drop gravity alone causes.
            Vector3 target = targetPosition + targetVelocity * duration - start - coefficients.GravityOffset;
            velocity = new Vector3(target.x / coefficients.X, target.y / coefficients.Y,
                target.z / coefficients.Z);
            float computedSpeed = velocity.magnitude;
            if (float.IsNaN(computedSpeed) || float.IsInfinity(computedSpeed))
            {
                return false;
            }

            // A positive difference means this duration needs more speed than is available, and a
            // negative one means less.
            speedDifference = computedSpeed - Mathf.Clamp(launchSpeed, 10f, 150f);
            return true;
        }

        /// <summary>
        /// Extends the grid in place when it is still valid for these parameters. Only a parameter
        /// change clears it, so a shorter request reuses entries that already cover it.
        /// </summary>
        private static void EnsureCoarseMotionGrid(float maxDuration, float gravity, float drag,
            bool useYDrag, float stepSeconds)
        {
            // The comparison is exact; a step taken from a changing frame time rebuilds the grid
            // whenever it differs by any amount.
            if (!CoarseGridValid || CoarseGridGravity != gravity || CoarseGridDrag != drag ||
                CoarseGridUseYDrag != useYDrag || CoarseGridStep != stepSeconds)
            {
                CoarseMotionGrid.Clear();
                CoarseGridGravity = gravity;
                CoarseGridDrag = drag;
                CoarseGridUseYDrag = useYDrag;
                CoarseGridStep = stepSeconds;
                CoarseGridLastDuration = MinimumRootDuration;
                CoarseGridValid = true;
            }

            // The grid already reaches this duration, so there is nothing to add.
            if (CoarseGridLastDuration + RootScanStepSeconds > maxDuration + MinimumRootDuration)
            {
                return;
            }

            float duration = CoarseGridLastDuration;
            // Appends entries one scan step at a time from the last stored duration, which keeps
            // each index tied to its duration.
            while (duration + RootScanStepSeconds <= maxDuration + MinimumRootDuration)
            {
                duration += RootScanStepSeconds;
                float xResponse;
                float yResponse;
                float zResponse;
                Vector3 gravityOffset;
                GetMotionCoefficients(duration, gravity, drag, useYDrag, stepSeconds, out xResponse,
                    out yResponse, out zResponse, out gravityOffset);
                CoarseMotionGrid.Add(new MotionCoefficient
                {
                    X = xResponse,
                    Y = yResponse,
                    Z = zResponse,
                    GravityOffset = gravityOffset
                });
            }
            // Records how far the grid reaches so a later call with a longer maximum continues
            // from here.
            CoarseGridLastDuration = duration;
        }

        /// <summary>
        /// Gives closed forms for the stepped motion IsPathClear simulates: each step adds gravity
        /// to velocity, moves by velocity * step, then multiplies velocity by (1 - step * drag).
        /// After the whole steps, a last partial step covers the remainder. Responses are the
        /// displacement per unit of launch velocity, and gravityOffset is the displacement gravity
        /// alone causes.
        /// </summary>
        private static void GetMotionCoefficients(float duration, float gravity, float drag, bool useYDrag,
            float stepSeconds, out float xResponse, out float yResponse, out float zResponse,
            out Vector3 gravityOffset)
        {
            // Without drag every axis moves exactly duration per unit of launch velocity. The
            // gravity sum is the stepped triangle sum, not the continuous g*t^2/2. Example:
            // duration 0.05 and step 0.02 give 2 steps with remainder 0.01, so the offset is -g *
            // 0.02 * (0.06 + 0.03) = -0.0018 * g.
            if (drag <= DragEpsilon)
            {
                xResponse = yResponse = zResponse = duration;
                int vacuumSteps = Mathf.FloorToInt(duration / stepSeconds);
                float vacuumRemainder = duration - vacuumSteps * stepSeconds;
                gravityOffset = new Vector3(0f, -gravity * stepSeconds * (stepSeconds * vacuumSteps *
                    (vacuumSteps + 1) * 0.5f + (vacuumSteps + 1) * vacuumRemainder), 0f);
                return;
            }

            // Example: duration 1.0, step 0.02 and drag 1 give 50 steps with dragFactor 0.98, so
            // the X response is 1 - 0.98^50, about 0.64. A horizontal launch of 10 covers about
            // 6.4 units.
            int steps = Mathf.FloorToInt(duration / stepSeconds);
            float remainder = duration - steps * stepSeconds;
            float dragFactor = 1f - stepSeconds * drag;
            xResponse = GetAxisResponse(steps, dragFactor, stepSeconds) +
                Mathf.Pow(dragFactor, steps) * remainder;
            zResponse = xResponse;
            yResponse = useYDrag
                ? GetAxisResponse(steps, dragFactor, stepSeconds) + Mathf.Pow(dragFactor, steps) * remainder
                : duration;
            // Velocity left after the whole steps, used by the gravity sums below.
            float postDragRemainder = Mathf.Pow(dragFactor, steps);
            // When dragFactor is within 0.0001 of 1, the geometric sums would divide by almost
            // zero, so the drag-free triangle sums are used instead.
            if (Mathf.Abs(1f - dragFactor) < DragEpsilon)
            {
                gravityOffset = new Vector3(0f, -gravity * stepSeconds * stepSeconds * steps *
                    (steps + 1) * 0.5f - gravity * stepSeconds * (steps + 1) * remainder, 0f);
                return;
            }
            // geometricSum is 1 + d + ... + d^(steps-1). velocityWeightedTime sums
            // the gravity-only velocity over the whole steps: (steps - d * geometricSum) / (1 - d)
            // with Y drag, and the triangle number without it.
            float geometricSum = (1f - postDragRemainder) / (1f - dragFactor);
            float velocityWeightedTime = useYDrag
                ? steps / (1f - dragFactor) - dragFactor * geometricSum / (1f - dragFactor)
                : steps * (steps + 1) * 0.5f;
            // The partial last step moves at the gravity velocity reached after steps + 1
            // additions, scaled by the fraction of a step that remains.
            float remainingTime = useYDrag
                ? (1f - Mathf.Pow(dragFactor, steps + 1)) / (1f - dragFactor) * remainder / stepSeconds
                : (steps + 1) * remainder / stepSeconds;
            gravityOffset = new Vector3(0f,
                -gravity * stepSeconds * stepSeconds * velocityWeightedTime - gravity * stepSeconds *
                stepSeconds * remainingTime,
                0f);
        }

        /// <summary>
        /// Sum of stepSeconds * dragFactor^k for k below steps, falling back to steps * stepSeconds
        /// when dragFactor is about 1.
        /// </summary>
        private static float GetAxisResponse(int steps, float dragFactor, float stepSeconds)
        {
            if (Mathf.Abs(1f - dragFactor) < DragEpsilon)
            {
                return steps * stepSeconds;
            }
            return stepSeconds * (1f - Mathf.Pow(dragFactor, steps)) / (1f - dragFactor);
        }

        /// <summary>
        /// Replays the stepped flight and sweeps spheres along chords of the path. The first
        /// blocking hit fails the check. A flight of zero duration has no steps and always counts
        /// as clear.
        /// </summary>
        private static bool IsPathClear(Vector3 initialVelocity, Vector3 start, float duration, Rigidbody targetRig,
            Unit targetUnit, Transform shooter, Team shooterTeam, bool hasShooterTeam, int raycastMask, float clearance,
            float gravity, float drag, bool useYDrag, float stepSeconds)
        {
            Vector3 begin = start;
            Vector3 velocity = initialVelocity;
            int steps = Mathf.CeilToInt(duration / stepSeconds);
            // Example: a 3 s flight at 0.02 s has 150 steps, so the stride is ceil(150 / 64) = 3
            // and 50 casts are made.
            int castStride = Mathf.Max(1, Mathf.CeilToInt(steps / (float) MaximumCastSegments));
            Vector3 segmentStart = start;
            // A parabolic segment of time T bulges at most g * T^2 / 8 from its chord, so the
            // radius grows by that much to keep the arc inside the swept sphere. With T = 0.06 and
            // g = 9.81 this adds about 0.0044.
            float castRadius = clearance + gravity * Mathf.Pow(castStride * stepSeconds, 2f) * 0.125f;

            for (int i = 0; i < steps; i++)
            {
                // Gravity is applied before moving and drag after, the same order
                // GetMotionCoefficients assumes, so the replay follows the solved trajectory.
                velocity += Vector3.down * (gravity * stepSeconds);
                // The last step is shortened to what is left of the duration, so the path ends at
                // the predicted arrival point.
                float step = Mathf.Min(stepSeconds, duration - i * stepSeconds);
                Vector3 end = begin + velocity * step;
                bool isLast = i == steps - 1;
                if (((i + 1) % castStride) == 0 || isLast)
                {
                    if (IsBlocked(segmentStart, end - segmentStart, castRadius, shooter, targetRig, targetUnit,
                        shooterTeam, hasShooterTeam, raycastMask))
                    {
                        return false;
                    }
                    segmentStart = end;
                }
                begin = end;
                // Horizontal drag always applies; vertical drag only when the projectile uses Y
                // drag, the same as the response formulas.
                velocity.x -= velocity.x * step * drag;
                velocity.z -= velocity.z * step * drag;
                if (useYDrag)
                {
                    velocity.y -= velocity.y * step * drag;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the layer mask of the projectile's RaycastTrail component by reflection, so casts
        /// test the same layers as the arrow. The field is looked up again on every call.
        /// </summary>
        private static int GetRaycastMask(MoveTransform projectile)
        {
            Component trail = projectile.GetComponent("RaycastTrail");
            if (trail != null)
            {
                FieldInfo maskField = AccessTools.Field(trail.GetType(), "mask");
                if (maskField != null && maskField.FieldType == typeof(LayerMask))
                {
                    return ((LayerMask) maskField.GetValue(trail)).value;
                }
            }
            // A fixed mask is used when no trail component or usable mask field is found.
            return -5;
        }

        /// <summary>
        /// A zero-length segment is never blocked. Trigger colliders are ignored.
        /// </summary>
        private static bool IsBlocked(Vector3 start, Vector3 segment, float radius, Transform shooter,
            Rigidbody targetRig, Unit targetUnit, Team shooterTeam, bool hasShooterTeam, int raycastMask)
        {
            float distance = segment.magnitude;
            if (distance < 0.001f)
            {
                return false;
            }
            Vector3 direction = segment / distance;
            int hitCount = Physics.SphereCastNonAlloc(start, radius, direction, CastHits, distance,
                raycastMask, QueryTriggerInteraction.Ignore);
            // A full buffer may mean hits were dropped, so the cast is repeated with the
            // allocating variant to see every hit.
            if (hitCount >= CastHits.Length)
            {
                RaycastHit[] allHits = Physics.SphereCastAll(start, radius, direction, distance, raycastMask,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < allHits.Length; i++)
                {
                    if (IsBlockingHit(allHits[i], shooter, targetRig, targetUnit, shooterTeam, hasShooterTeam))
                    {
                        return true;
                    }
                }
                return false;
            }
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = CastHits[i];
                if (hit.collider == null)
                {
                    continue;
                }
                if (IsBlockingHit(hit, shooter, targetRig, targetUnit, shooterTeam, hasShooterTeam))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A hit blocks unless it is the shooter or one of its children, a basic archer of the
        /// shooter's team in the same formation, or part of the target.
        /// </summary>
        private static bool IsBlockingHit(RaycastHit hit, Transform shooter, Rigidbody targetRig,
            Unit targetUnit, Team shooterTeam, bool hasShooterTeam)
        {
            Collider collider = hit.collider;
            if (collider == null)
            {
                return false;
            }
            Transform hitTransform = collider.transform;
            if (shooter != null && (hitTransform == shooter || hitTransform.IsChildOf(shooter)))
            {
                return false;
            }
            Unit hitUnit = collider.GetComponentInParent<Unit>();
            Unit shooterUnit = shooter == null ? null : shooter.GetComponentInParent<Unit>();
            // Archers in one formation may fire through each other, so volley ranks do not block
            // one another. This applies only when the shooter's team is known.
            if (hasShooterTeam && hitUnit != null && hitUnit.Team == shooterTeam &&
                ArcherIdentity.IsBasicArcher(hitUnit) &&
                ArcherFormationRegistry.AreSameFormation(shooterUnit, hitUnit))
            {
                return false;
            }
            // Reaching the target is not an obstruction, so target colliders never block.
            return !IsTargetCollider(collider, targetRig, targetUnit);
        }

        /// <summary>
        /// Matches the target by attached rigidbody, by owning Unit, or by transform hierarchy
        /// under the target rigidbody.
        /// </summary>
        private static bool IsTargetCollider(Collider collider, Rigidbody targetRig, Unit targetUnit)
        {
            if (collider.attachedRigidbody == targetRig)
            {
                return true;
            }
            if (targetUnit != null && collider.GetComponentInParent<Unit>() == targetUnit)
            {
                return true;
            }
            Transform targetTransform = targetRig == null ? null : targetRig.transform;
            return targetTransform != null && (collider.transform == targetTransform ||
                collider.transform.IsChildOf(targetTransform));
        }

        /// <summary>
        /// Coefficients for one duration: X, Y and Z scale the launch velocity into displacement,
        /// and GravityOffset is the drop caused by gravity alone.
        /// </summary>
        private struct MotionCoefficient
        {
            internal float X;
            internal float Y;
            internal float Z;
            internal Vector3 GravityOffset;
        }
    }
}
