/*
 * Tracks one native ranged-attack iterator through a volley's launch or abort.
 * VolleyScopedEnumerator wraps the iterator returned by the native attack and publishes a
 * VolleyLaunchContext as the thread's current context only while its inner MoveNext runs. Code
 * called during that step looks the context up through TryGetCurrent. When the iterator ends,
 * throws, is disposed or outlives a generation change, the context closes once, refunds its draw
 * reservation and clears the pose unless a launch or handoff was confirmed. The remaining static
 * predicates decide handoff, launch marking and when native AI attacks and cooldowns are allowed.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ArcherVolley
{
    /// <summary>
    /// Pure predicates for the handoff edge of a volley.
    ///
    /// Only an iterator that was neither launched nor confirmed handed off is closed.
    /// </summary>
    internal static class VolleyHandoffRules
    {
        /// <summary>
        /// For example, not launched but handed off gives false, so the reservation stays with the
        /// recipient.
        /// </summary>
        internal static bool ShouldCloseIterator(bool launched, bool handedOff)
        {
            return !launched && !handedOff;
        }

        internal static bool CanMarkLaunch(bool launched, bool aborted, bool closed)
        {
            return !launched && !aborted && !closed;
        }

        /// <summary>
        /// A callback without a plan matches any current plan.
        /// </summary>
        internal static bool IsCurrentPlan(object currentPlan, object callbackPlan)
        {
            return callbackPlan == null || ReferenceEquals(currentPlan, callbackPlan);
        }

        internal static bool ConfirmsSpawnedDraw(
            bool trackedDrawRemoved,
            bool launched,
            bool currentPlan)
        {
            return trackedDrawRemoved && launched && currentPlan;
        }
    }

    /// <summary>
    /// Context live for exactly one resumption of an iterator returned by vanilla
    /// Weapon.Attack. Generation invalidates enumerators that outlive a reset.
    /// </summary>
    internal sealed class VolleyLaunchContext
    {
        private static readonly FieldInfo HandlerUnitField = AccessTools.Field(typeof(WeaponHandler), "unit");
        /// <summary>
        /// Each thread has its own current context; Enter and RestoreScope nest so an inner Enter
        /// restores the outer one on dispose.
        /// </summary>
        [ThreadStatic] private static VolleyLaunchContext _current;

        internal readonly WeaponHandler Handler;
        internal readonly Rigidbody Target;
        internal readonly BallisticArcSolver.ArcRoot Root;
        /// <summary>
        /// Copied from LaunchGeneration at construction; once the global value moves, TryGetCurrent
        /// rejects this context and the wrapper stops resuming the iterator.
        /// </summary>
        internal int Generation;
        internal bool Launched;
        internal bool DrawStarted;
        internal bool Aborted;
        /// <summary>
        /// Makes CloseAsAborted run at most once, even though Finish and Abort may both reach it.
        /// </summary>
        private bool _closed;
        internal RangeWeapon Weapon;
        internal RangeWeapon PoseWeapon;
        internal bool Captured;
        internal ArcherQuiver.DrawReservation DrawReservation;
        internal Vector3 LaunchDirection;
        internal Vector3 TargetPosition;
        internal Vector3 TargetVelocity;
        internal float LaunchSpeed;
        internal Vector3 DispersionOffset;
        internal int FormationStableId;
        internal Unit Unit;
        internal object PlanToken;

        internal VolleyLaunchContext(WeaponHandler handler, Rigidbody target, BallisticArcSolver.ArcRoot root)
        {
            Handler = handler;
            Target = target;
            Root = root;
            Generation = VolleyCoordinator.LaunchGeneration;
        }

        /// <summary>
        /// A captured Weapon must match exactly; otherwise the weapon's owning unit must be the
        /// handler's unit, read from its private field.
        /// </summary>
        internal static bool TryGetCurrent(RangeWeapon weapon, Rigidbody target, out VolleyLaunchContext context)
        {
            context = _current;
            if (context == null || context.Generation != VolleyCoordinator.LaunchGeneration)
            {
                return false;
            }
            if (context.Weapon != null)
            {
                return context.Weapon == weapon;
            }
            var owner = weapon == null || weapon.connectedData == null ? null : weapon.connectedData.unit;
            var handlerUnit = context.Handler == null || HandlerUnitField == null
                ? null
                : HandlerUnitField.GetValue(context.Handler) as Unit;
            return owner != null && owner == handlerUnit;
        }

        /// <summary>
        /// This overload skips the generation and weapon checks.
        /// </summary>
        internal static bool TryGetCurrent(out VolleyLaunchContext context)
        {
            context = _current;
            return context != null;
        }

        /// <summary>
        /// The returned scope must be disposed to restore the previous context, so callers wrap it
        /// in using.
        /// </summary>
        internal static IDisposable Enter(VolleyLaunchContext context)
        {
            var previous = _current;
            _current = context;
            return new RestoreScope(previous);
        }

        internal void Finish()
        {
            // An iterator that stops without a launch or a confirmed handoff releases
            // its reservation.
            if (VolleyHandoffRules.ShouldCloseIterator(
                    Launched,
                    DrawReservation != null && DrawReservation.HandedOff))
            {
                CloseAsAborted();
            }
        }

        /// <summary>
        /// Unlike Finish, this ignores a handoff and closes any context that has neither launched
        /// nor aborted.
        /// </summary>
        internal void Abort()
        {
            if (Launched || Aborted)
            {
                return;
            }
            CloseAsAborted();
        }

        /// <summary>
        /// The first call succeeds; later calls, or calls after an abort or close, return false.
        /// </summary>
        internal bool TryMarkLaunched()
        {
            if (!VolleyHandoffRules.CanMarkLaunch(Launched, Aborted, _closed))
            {
                return false;
            }
            Launched = true;
            return true;
        }

        private void CloseAsAborted()
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            Aborted = true;
            // The reservation is refunded and dropped before the draw notifications run.
            ArcherQuiver.RefundDraw(DrawReservation);
            DrawReservation = null;
            // The weapon captured at launch takes precedence over the pose weapon.
            var drawWeapon = Weapon ?? PoseWeapon;
            // With a started draw, a known weapon reports an aborted projectile; without one, the
            // coordinator is told the draw finished unsuccessfully.
            if (DrawStarted)
            {
                if (drawWeapon != null)
                {
                    VolleyCoordinator.NotifyProjectileAborted(
                        drawWeapon, Target, FormationStableId, Unit, PlanToken);
                }
                else
                {
                    VolleyCoordinator.NotifyDrawFinished(FormationStableId, Unit, false, PlanToken);
                }
                DrawStarted = false;
            }
            // The pose is cleared whenever a weapon is known, even if no draw started.
            if (drawWeapon != null)
            {
                ArcherTorsoPose.ClearVolleyPose(drawWeapon);
            }
        }

        private sealed class RestoreScope : IDisposable
        {
            private readonly VolleyLaunchContext _previous;

            internal RestoreScope(VolleyLaunchContext previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                VolleyLaunchContext._current = _previous;
            }
        }
    }

    /// <summary>
    /// Wraps the native enumerator so launch-local state exists only while Unity executes
    /// native code, not while the coroutine is yielding between MoveNext calls.
    /// </summary>
    internal sealed class VolleyScopedEnumerator : IEnumerator, IDisposable
    {
        private readonly IEnumerator _inner;
        private readonly VolleyLaunchContext _context;

        internal VolleyScopedEnumerator(IEnumerator inner, VolleyLaunchContext context)
        {
            _inner = inner;
            _context = context;
        }

        public object Current
        {
            get { return _inner.Current; }
        }

        public bool MoveNext()
        {
            // A stale iterator closes without resuming the native code.
            if (_context.Generation != VolleyCoordinator.LaunchGeneration)
            {
                _context.Finish();
                return false;
            }
            try
            {
                bool more;
                // The scope covers only the inner step, so no context is current while Unity holds
                // the coroutine between steps.
                using (VolleyLaunchContext.Enter(_context))
                {
                    more = _inner.MoveNext();
                }
                if (!more)
                {
                    _context.Finish();
                }
                return more;
            }
            catch
            {
                _context.Finish();
                throw;
            }
        }

        public void Reset()
        {
            _inner.Reset();
        }

        /// <summary>
        /// Finish may run again after MoveNext already ended, which has no effect because a closed
        /// or launched context is left alone.
        /// </summary>
        public void Dispose()
        {
            if (_inner is IDisposable disposable)
            {
                disposable.Dispose();
            }
            _context.Finish();
        }
    }

    /// <summary>
    /// Pure counting rules that gate volleys against the configured cap and hand control back to
    /// native AI.
    /// </summary>
    internal static class VolleyLimitRules
    {
        /// <summary>
        /// -1 is the explicit uncapped setting. A nonnegative configured cap is reached at N.
        /// </summary>
        internal static bool LimitReached(int completedVolleys, int configuredLimit)
        {
            // A negative limit never gates.
            return configuredLimit >= 0 && completedVolleys >= configuredLimit;
        }

        /// <summary>
        /// Native AI may attack only when this AI volley is complete and no local volley
        /// is between queue and spawn.
        /// </summary>
        /// <param name="isArtemis">
        /// An Artemis shooter is never granted a native attack by this rule.
        /// </param>
        internal static bool CanUseNativeAttack(
            int completedVolleys,
            int configuredLimit,
            bool hasPendingVolley,
            int activeDraws,
            bool isArtemis)
        {
            // For example, 3 completed volleys with a limit of 3, nothing pending, no active draws
            // and no Artemis gives true; a limit of -1 never reaches the cap, so it always gives
            // false.
            return !isArtemis
                && LimitReached(completedVolleys, configuredLimit)
                && !hasPendingVolley
                && activeDraws == 0;
        }

        /// <summary>
        /// A capped, non-Artemis shooter stamps the native cooldown.
        /// </summary>
        internal static bool ShouldStampNativeCooldown(int configuredLimit, bool isArtemis)
        {
            // An uncapped limit of -1 never stamps.
            return configuredLimit >= 0 && !isArtemis;
        }

        internal static bool ConfirmsCompletedRelease(
            bool trackedDrawRemoved,
            bool launched,
            bool matchedEligibleRelease)
        {
            // All three conditions must hold; any one missing means the release is not counted.
            return trackedDrawRemoved && launched && matchedEligibleRelease;
        }

        internal static bool IsCompletedNonemptyVolley(
            bool nonempty,
            bool confirmedLaunch,
            bool allReleasesStarted,
            int activeDraws)
        {
            // An empty volley never counts as complete, whatever its other flags.
            return nonempty && confirmedLaunch && allReleasesStarted && activeDraws == 0;
        }
    }
}
