/*
 * Halves the physics rate in large battles and undoes it afterwards. Tick is called repeatedly
 * with whether the current battle qualifies. It tracks when a battle starts and counts live units
 * at most once per second. When the count reaches the minimum, it calls TryActivate, which
 * switches Time.fixedDeltaTime from 1/60 to 1/30 and invokes the service's UpdateForceCoefficients
 * through reflection. Restore reverts the change only while the 30 Hz step it set is still in
 * place. Static fields hold the saved timing, and SetStatus logs only when the status changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace ArcherVolley
{
    // Optional native performance policy for very large local battles.
    internal static class LargeBattlePhysics
    {
        /// <summary>
        /// Also used as the count's early-stop point, so the reported live count never exceeds this
        /// value.
        /// </summary>
        const int MinimumCombatants = 200;
        const float NativeSixtyHz = 1f / 60f;
        const float NativeThirtyHz = 1f / 30f;
        /// <summary>
        /// Measured in unscaled seconds, so the scan interval still holds when timeScale is slowed
        /// or zero.
        /// </summary>
        const float ThresholdScanInterval = 1f;

        /// <summary>
        /// Resolved once and null if the method is not found; every invoke site checks for null
        /// first.
        /// </summary>
        static readonly MethodInfo UpdateForceCoefficients =
            AccessTools.Method(typeof(FixedTimeStepService), "UpdateForceCoefficients");

        static ConfigEntry<bool> _enabled;
        static ManualLogSource _log;
        static FixedTimeStepService _service;
        static bool _active;
        static bool _inBattle;
        /// <summary>
        /// Once true, no more activation attempts until the battle ends or the setting is
        /// re-enabled. Failure outcomes also set it, so a failing refresh is not retried every
        /// second.
        /// </summary>
        static bool _attemptedThisBattle;
        static float _nextThresholdScan;
        static float _savedFixedDeltaTime;
        static float _savedMaximumDeltaTime;
        /// <summary>
        /// The value written at activation, which lets Restore tell whether something else has
        /// changed maximumDeltaTime since then.
        /// </summary>
        static float _appliedMaximumDeltaTime;
        static string _status = "Off";

        internal static string Status { get { return _status; } }

        internal static bool Enabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        internal static void Initialize(ConfigEntry<bool> enabled, ManualLogSource log)
        {
            _enabled = enabled;
            _log = log;
            if (_enabled == null) { return; }

            // Removing the handler before adding it keeps repeated Initialize calls from
            // subscribing twice.
            _enabled.SettingChanged -= OnSettingChanged;
            _enabled.SettingChanged += OnSettingChanged;
        }

        static void OnSettingChanged(object sender, EventArgs args)
        {
            if (Enabled)
            {
                _attemptedThisBattle = false;
                // Zero lets the next Tick scan at once, because unscaledTime is never below zero.
                _nextThresholdScan = 0f;
            }
            else
            {
                Restore("Off");
                _inBattle = false;
                _attemptedThisBattle = false;
            }
        }

        internal static void Tick(bool supportedBattle)
        {
            if (_enabled == null || !_enabled.Value)
            {
                Restore("Off");
                _inBattle = false;
                _attemptedThisBattle = false;
                return;
            }

            if (!supportedBattle)
            {
                Restore("Enabled; waiting for a supported local battle");
                _inBattle = false;
                _attemptedThisBattle = false;
                return;
            }

            // First supported tick of a battle: clears the per-battle attempt flag and forces an
            // immediate scan.
            if (!_inBattle)
            {
                _inBattle = true;
                _attemptedThisBattle = false;
                _nextThresholdScan = 0f;
            }

            if (_active)
            {
                // While active, only watch the step. If something else changed it, give up
                // ownership without restoring and block reapplying for this battle.
                if (!Mathf.Approximately(Time.fixedDeltaTime, NativeThirtyHz))
                {
                    _active = false;
                    _attemptedThisBattle = true;
                    SetStatus("Enabled; external timing change detected, left untouched");
                }
                return;
            }

            if (_attemptedThisBattle || Time.unscaledTime < _nextThresholdScan) { return; }

            _nextThresholdScan = Time.unscaledTime + ThresholdScanInterval;
            // Stops counting at 200, so 350 live units yields 200.
            int liveCount = CountLiveUnits(BattleOrders.Units, MinimumCombatants);
            if (liveCount < MinimumCombatants)
            {
                SetStatus("Enabled; waiting for 200 live units (" +
                          liveCount.ToString() + "/200)");
                return;
            }

            // TryActivate returns false only when speed is not normal, so only that case is
            // rescanned each second. Every other outcome ends attempts for this battle.
            _attemptedThisBattle = TryActivate(liveCount);
        }

        static bool TryActivate(int liveCount)
        {
            if (!Mathf.Approximately(Time.timeScale, 1f))
            {
                SetStatus("Enabled; waiting for normal battle speed");
                return false;
            }

            float currentFixedStep = Time.fixedDeltaTime;
            // Uses a tolerance of 0.0001 s around 1/30 (about 0.0333) and 1/60 (about 0.0167).
            if (Mathf.Abs(currentFixedStep - NativeThirtyHz) <= 0.0001f)
            {
                SetStatus("Enabled; physics is already 30 Hz, left untouched (200+ live units)");
                return true;
            }
            if (Mathf.Abs(currentFixedStep - NativeSixtyHz) > 0.0001f)
            {
                SetStatus("Enabled; custom physics timing detected, left untouched");
                return true;
            }

            try
            {
                _service = ServiceLocator.GetService<FixedTimeStepService>();
                if (_service == null || UpdateForceCoefficients == null ||
                    _service.CurrentFixedTimeStep.ToString() != "SixtyUpdates")
                {
                    SetStatus("Enabled; native 60 Hz service unavailable, left untouched");
                    return true;
                }

                // Saved before any change, so both the catch block and Restore can put them back.
                _savedFixedDeltaTime = Time.fixedDeltaTime;
                _savedMaximumDeltaTime = Time.maximumDeltaTime;
                Time.fixedDeltaTime = NativeThirtyHz;
                try
                {
                    // Use the game's own refresh.
                    UpdateForceCoefficients.Invoke(_service, null);
                    // A refresh that overwrites the requested step is treated as a failure and
                    // rolled back.
                    if (!Mathf.Approximately(Time.fixedDeltaTime, NativeThirtyHz))
                    {
                        throw new InvalidOperationException(
                            "The native coefficient refresh changed the requested fixed step.");
                    }
                }
                catch
                {
                    // Rollback: set the old step, refresh coefficients for it, and reset
                    // maximumDeltaTime even if that refresh throws. Then rethrow so the outer
                    // catch logs the error and ends attempts.
                    Time.fixedDeltaTime = _savedFixedDeltaTime;
                    try { UpdateForceCoefficients.Invoke(_service, null); }
                    finally { Time.maximumDeltaTime = _savedMaximumDeltaTime; }
                    throw;
                }

                // Keeps the maximum frame delta from falling below the fixed step. A saved value
                // of 0.333 stays 0.333, while a saved 0.02 becomes 1/30.
                _appliedMaximumDeltaTime = Mathf.Max(
                    _savedMaximumDeltaTime, Time.fixedDeltaTime);
                Time.maximumDeltaTime = _appliedMaximumDeltaTime;

                _active = true;
                SetStatus("Active: 30 Hz native physics (200+ live units at activation)");
                return true;
            }
            catch (Exception exception)
            {
                _service = null;
                SetStatus("Enabled; native physics update failed, left unchanged");
                if (_log != null)
                {
                    _log.LogWarning("Large-battle physics could not activate: " + exception);
                }
                return true;
            }
        }

        /// <summary>
        /// Clears all per-battle state, and the status it reports depends on whether the setting is
        /// on.
        /// </summary>
        internal static void Reset()
        {
            Restore(_enabled != null && _enabled.Value
                ? "Enabled; waiting for a supported local battle"
                : "Off");
            _inBattle = false;
            _attemptedThisBattle = false;
            _nextThresholdScan = 0f;
        }

        static void Restore(string nextStatus)
        {
            // Nothing was applied, so only the status is updated and any cached service reference
            // is dropped.
            if (!_active)
            {
                SetStatus(nextStatus);
                _service = null;
                return;
            }

            // Both checks are taken before anything is changed, so they reflect the state that
            // other code left.
            bool timingWasUntouched = Mathf.Approximately(
                Time.fixedDeltaTime, NativeThirtyHz);
            bool maximumWasUntouched = Mathf.Approximately(
                Time.maximumDeltaTime, _appliedMaximumDeltaTime);
            float currentMaximum = Time.maximumDeltaTime;
            // The saved step goes back only if 30 Hz is still in place. A step changed by other
            // code is left alone.
            if (timingWasUntouched)
            {
                Time.fixedDeltaTime = _savedFixedDeltaTime;
                if (_service == null)
                {
                    try { _service = ServiceLocator.GetService<FixedTimeStepService>(); }
                    catch (Exception exception)
                    {
                        if (_log != null)
                        {
                            _log.LogWarning("Large-battle physics could not reacquire the native service: " + exception);
                        }
                    }
                }
                try
                {
                    if (_service != null && UpdateForceCoefficients != null)
                    {
                        UpdateForceCoefficients.Invoke(_service, null);
                    }
                    else if (_log != null)
                    {
                        _log.LogWarning("Large-battle physics restored the fixed step, but the native service was unavailable for coefficient refresh.");
                    }
                }
                catch (Exception exception)
                {
                    if (_log != null)
                    {
                        _log.LogWarning("Large-battle physics coefficient restore failed: " + exception);
                    }
                }
                finally
                {
                    // Runs even if the refresh fails. The saved maximum returns only if the value
                    // is unchanged since activation; otherwise the newer value stays. Both are
                    // clamped to at least the restored step, so a saved 0.1 with a 1/60 step
                    // becomes 0.1.
                    Time.maximumDeltaTime = Mathf.Max(
                        maximumWasUntouched
                            ? _savedMaximumDeltaTime
                            : currentMaximum,
                        Time.fixedDeltaTime);
                }
            }
            else
            {
                // Overrides the requested status so the external change is what gets reported.
                nextStatus = "Enabled; external timing change detected, left untouched";
                Time.maximumDeltaTime = Mathf.Max(
                    Time.maximumDeltaTime, Time.fixedDeltaTime);
            }
            // Ownership is released in both branches, so Restore never runs twice for one
            // activation.
            _active = false;
            _service = null;
            SetStatus(nextStatus);
        }

        static bool IsLive(Unit unit)
        {
            // A unit counts only if it is active in the hierarchy and not dead by either flag.
            return unit != null && unit.gameObject != null &&
                   unit.gameObject.activeInHierarchy && !unit.dead &&
                   unit.data != null && !unit.data.Dead;
        }

        static int CountLiveUnits(IList<Unit> units, int stopAt)
        {
            if (units == null) { return 0; }

            int liveCount = 0;
            for (int index = 0; index < units.Count; index++)
            {
                if (!IsLive(units[index])) { continue; }
                // Stops once stopAt is reached, so huge unit lists are not walked in full every
                // scan.
                if (++liveCount >= stopAt) { break; }
            }
            return liveCount;
        }

        static void SetStatus(string status)
        {
            // Tick calls Restore on every frame while off or waiting, so an unchanged status is
            // not logged again.
            if (_status == status) { return; }

            _status = status;
            if (_log != null) { _log.LogInfo("Large-battle physics: " + status + "."); }
        }
    }
}
