/*
 * Attaches a copy of a stock parry prefab to eligible units and keeps that set current during
 * sandbox and campaign battles while the config switch is on. Roster work is throttled to once
 * every 0.05 unscaled seconds and done in slices of up to 64 units. A per-unit gear snapshot
 * caches the costly eligibility and native-parry checks, so they only rerun when blueprint, weapon
 * handler, weapons or held objects change. Death, possession or loss of eligibility is checked on
 * every visit. After each full pass, copies and snapshots of units not seen in it are purged.
 * Disabling the option, leaving a supported battle, a scene reset or destroying the component
 * clears everything.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace ArcherVolley
{
    // Adds a stock SwordArtParry instance to eligible units in supported battles and removes it
    // when the unit is no longer eligible.
    internal sealed class TeacherParryController : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled time, so slow motion or a paused time scale does not change how
        /// often the roster is scanned.
        /// </summary>
        private const float RosterScanInterval = 0.05f;
        /// <summary>
        /// A 200-unit roster needs four scans (64, 64, 64, 8) to finish one pass, so the stale
        /// sweep at pass end runs about every 0.2 seconds.
        /// </summary>
        private const int RosterWorkPerScan = 64;
        /// <summary>
        /// Reflection handle to a non-public blueprint field listing child prefabs; if it resolves
        /// to null, ResolvePrefab finds no children and the parry stays unavailable.
        /// </summary>
        private static readonly FieldInfo ChildObjectsField =
            AccessTools.Field(typeof(UnitBlueprint), "objectsToSpawnAsChildren");
        private const string ParryPrefabName = "SwordArtParry";

        /// <summary>
        /// Last seen gear of one unit, plus the eligibility and native-parry results computed from
        /// it; the results are trusted until any stored reference differs.
        /// </summary>
        private sealed class GearSnapshot
        {
            internal UnitBlueprint Blueprint;
            internal WeaponHandler Handler;
            internal Weapon Right;
            internal Weapon Left;
            internal Component HeldRight;
            internal Component HeldLeft;
            internal bool HasNativeParry;
            internal bool Eligible;
            internal bool Initialized;
        }

        /// <summary>
        /// Parry copies owned by this controller; a value can be a destroyed object that still
        /// compares equal to null, which SyncRoster and the end-of-pass sweep drop.
        /// </summary>
        private readonly Dictionary<Unit, GameObject> _instances = new Dictionary<Unit, GameObject>();
        private readonly Dictionary<Unit, GearSnapshot> _gear = new Dictionary<Unit, GearSnapshot>();
        /// <summary>
        /// Units visited in the current pass; anything absent from it when the pass ends is treated
        /// as gone.
        /// </summary>
        private readonly HashSet<Unit> _seenUnits = new HashSet<Unit>();
        /// <summary>
        /// Scratch lists reused at pass end, because the dictionaries cannot be changed while they
        /// are being enumerated.
        /// </summary>
        private readonly List<Unit> _staleInstances = new List<Unit>();
        private readonly List<Unit> _staleGear = new List<Unit>();
        /// <summary>
        /// Compared by reference: a different list object from BattleOrders restarts the pass from
        /// index zero.
        /// </summary>
        private IList<Unit> _activeRoster;
        private int _rosterCursor;
        private float _nextRosterScan;
        private ManualLogSource _log;
        private GameObject _parryPrefab;
        /// <summary>
        /// Keeps the "not found" warning to one line until a prefab is found again.
        /// </summary>
        private bool _loggedMissingPrefab;
        /// <summary>
        /// Lets Update detect the frame a supported battle starts.
        /// </summary>
        private bool _wasSupportedBattle;

        /// <summary>
        /// Idempotent: reuses an existing controller on the host and only replaces its log; returns
        /// null for a null host.
        /// </summary>
        internal static TeacherParryController Register(GameObject host, ManualLogSource log)
        {
            if (host == null) return null;
            TeacherParryController controller = host.GetComponent<TeacherParryController>();
            if (controller == null) controller = host.AddComponent<TeacherParryController>();
            controller._log = log;
            return controller;
        }

        /// <summary>
        /// Static so battle or scene change code can clear every controller in the scene without
        /// holding a reference to one.
        /// </summary>
        internal static void ResetForBattleOrSceneChange()
        {
            TeacherParryController[] controllers =
                UnityEngine.Object.FindObjectsOfType<TeacherParryController>();
            for (int i = 0; i < controllers.Length; i++)
                if (controllers[i] != null) controllers[i].ClearInstances();
        }

        /// <summary>
        /// Order matters: config switch, then battle type, then the battle-entry reset, then the
        /// throttle, so leaving a battle clears copies at once rather than on the next scan.
        /// </summary>
        private void Update()
        {
            if (!ArcherConfig.TeacherStyleParryEnabled)
            {
                if (_instances.Count > 0) ClearInstances();
                _wasSupportedBattle = false;
                return;
            }

            if (!IsSupportedBattle())
            {
                if (_instances.Count > 0) ClearInstances();
                _wasSupportedBattle = false;
                return;
            }

            if (!_wasSupportedBattle)
            {
                // On entering a supported battle, leftovers from a previous one are cleared and
                // the next scan time is zeroed, so the first scan runs this frame.
                ClearInstances();
                _nextRosterScan = 0f;
                _wasSupportedBattle = true;
            }
            if (Time.unscaledTime < _nextRosterScan) return;
            _nextRosterScan = Time.unscaledTime + RosterScanInterval;

            SyncRoster();
        }

        private void OnDestroy() { ClearInstances(); }

        /// <summary>
        /// Cached after the first success; a failed attempt is retried on every scan. It looks up
        /// one fixed blueprint by database ID and takes the first child named exactly SwordArtParry
        /// that has both a ConditionalEvent and a Parry somewhere below it, inactive objects
        /// included.
        /// </summary>
        private void ResolvePrefab()
        {
            if (_parryPrefab != null) return;

            // Go through the blueprint's native SerializeField payload.
            try
            {
                UnitBlueprint blueprint = DM.ContentDatabase.Instance()
                    .GetUnitBlueprint(new DatabaseID(-1, 2014034717));
                GameObject[] children = blueprint == null || ChildObjectsField == null
                    ? null : ChildObjectsField.GetValue(blueprint) as GameObject[];
                if (children != null)
                {
                    for (int i = 0; i < children.Length; i++)
                    {
                        GameObject child = children[i];
                        if (child == null ||
                            !string.Equals(child.name, ParryPrefabName, StringComparison.Ordinal) ||
                            child.GetComponentInChildren<ConditionalEvent>(true) == null ||
                            child.GetComponentInChildren<Parry>(true) == null)
                            continue;

                        _parryPrefab = child;
                        _loggedMissingPrefab = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged on every failed attempt, unlike the missing-prefab warning
                // below, which is logged once.
                if (_log != null)
                    _log.LogWarning("Could not resolve the stock Teacher parry prefab: " + ex.Message);
            }

            // Reached both after an exception and when no child matched.
            if (!_loggedMissingPrefab && _log != null)
            {
                _loggedMissingPrefab = true;
                _log.LogWarning("Teacher parry is unavailable: the stock SwordArtParry prefab " +
                    "with its ConditionalEvent and Parry components was not found.");
            }
        }

        /// <summary>
        /// Visits one slice of the roster, attaching or removing copies. The sweep and the reset of
        /// cursor and seen set happen only once the cursor reaches the end of the list.
        /// </summary>
        private void SyncRoster()
        {
            ResolvePrefab();
            if (_parryPrefab == null) return;

            IList<Unit> units = BattleOrders.Units;
            if (units == null) return;
            if (!ReferenceEquals(_activeRoster, units))
            {
                _activeRoster = units;
                _rosterCursor = 0;
                _seenUnits.Clear();
            }
            // With 150 units and cursor 128, end is 150, so this scan visits 22 units and then
            // finishes the pass.
            int end = Math.Min(units.Count, _rosterCursor + RosterWorkPerScan);
            for (int i = _rosterCursor; i < end; i++)
            {
                Unit unit = units[i];
                // Null or inactive units are not marked seen, so any copy they own is destroyed by
                // the sweep at pass end.
                if (unit == null || !unit.gameObject.activeInHierarchy) continue;
                _seenUnits.Add(unit);

                GearSnapshot g;
                if (!_gear.TryGetValue(unit, out g))
                {
                    g = new GearSnapshot();
                    _gear.Add(unit, g);
                }

                WeaponHandler wh = unit.WeaponHandler;
                Weapon right = wh == null ? null : wh.rightWeapon;
                Weapon left = wh == null ? null : wh.leftWeapon;
                HoldingHandler hh = unit.holdingHandler;
                Component heldRight = hh == null ? null : hh.rightObject;
                Component heldLeft = hh == null ? null : hh.leftObject;

                // Plain reference comparisons; any change to blueprint, handler or the four gear
                // references recomputes both cached results.
                if (!g.Initialized || g.Blueprint != unit.unitBlueprint ||
                    g.Handler != wh || g.Right != right || g.Left != left ||
                    g.HeldRight != heldRight || g.HeldLeft != heldLeft)
                {
                    g.Initialized = true;
                    g.Blueprint = unit.unitBlueprint;
                    g.Handler = wh;
                    g.Right = right;
                    g.Left = left;
                    g.HeldRight = heldRight;
                    g.HeldLeft = heldLeft;
                    // HasParry ignores parries inside this controller's own copy, so attaching a
                    // copy does not make the unit look natively parrying on the next recompute.
                    g.HasNativeParry = HasParry(unit);
                    g.Eligible = IsEligible(unit, right, left);
                }

                // A native parry always wins; this controller's copy is removed so the unit never
                // carries two.
                if (g.HasNativeParry)
                {
                    if (_instances.ContainsKey(unit)) Remove(unit);
                    continue;
                }

                GameObject instance;
                // The equality check against null also catches a copy destroyed elsewhere; its
                // stale key is then dropped so Attach can create a new one.
                bool hasInstance = _instances.TryGetValue(unit, out instance) && instance != null;
                if (!hasInstance && _instances.ContainsKey(unit)) Remove(unit);

                // Liveness and possession are read on every visit, not cached, because they change
                // without any gear change.
                bool unitAlive = unit.data != null && !unit.dead && !unit.data.Dead && unit.api != null && !unit.api.IsPossessed;
                if (g.Eligible && unitAlive)
                {
                    if (!hasInstance) Attach(unit);
                }
                else if (_instances.ContainsKey(unit)) Remove(unit);
            }

            // An unfinished pass stops here and resumes from this index on the next scan.
            _rosterCursor = end;
            if (_rosterCursor < units.Count) return;

            // Pass end: copies whose unit is gone, unseen or whose object was destroyed are
            // removed, then snapshots of unseen units are dropped.
            _staleInstances.Clear();
            foreach (KeyValuePair<Unit, GameObject> pair in _instances)
                if (pair.Key == null || !_seenUnits.Contains(pair.Key) || pair.Value == null) _staleInstances.Add(pair.Key);
            for (int i = 0; i < _staleInstances.Count; i++) Remove(_staleInstances[i]);
            _staleGear.Clear();
            foreach (KeyValuePair<Unit, GearSnapshot> pair in _gear)
                if (pair.Key == null || !_seenUnits.Contains(pair.Key)) _staleGear.Add(pair.Key);
            for (int i = 0; i < _staleGear.Count; i++) _gear.Remove(_staleGear[i]);

            _rosterCursor = 0;
            _seenUnits.Clear();
        }

        /// <summary>
        /// The copy is parented to the unit at its position and rotation, so it follows the unit;
        /// the renamed object is easier to tell apart from native copies.
        /// </summary>
        private void Attach(Unit unit)
        {
            if (unit == null || _parryPrefab == null || _instances.ContainsKey(unit)) return;
            GameObject instance = UnityEngine.Object.Instantiate(_parryPrefab,
                unit.transform.position, unit.transform.rotation, unit.transform);
            if (instance == null) return;
            instance.name = ParryPrefabName + " (Formation Mod)";
            _instances[unit] = instance;
        }

        /// <summary>
        /// ReferenceEquals lets keys whose Unit object was destroyed still be removed. Deactivating
        /// first stops the copy acting for the rest of the frame, since Destroy only takes effect
        /// later.
        /// </summary>
        private void Remove(Unit unit)
        {
            GameObject instance;
            if (ReferenceEquals(unit, null) || !_instances.TryGetValue(unit, out instance)) return;
            _instances.Remove(unit);
            if (instance != null)
            {
                instance.SetActive(false);
                UnityEngine.Object.Destroy(instance);
            }
        }

        /// <summary>
        /// Also resets snapshots, the seen set and the roster cursor, so the next scan starts a
        /// fresh pass with every check recomputed.
        /// </summary>
        private void ClearInstances()
        {
            foreach (GameObject instance in _instances.Values)
            {
                if (instance == null) continue;
                instance.SetActive(false);
                UnityEngine.Object.Destroy(instance);
            }
            _instances.Clear();
            _gear.Clear();
            _seenUnits.Clear();
            _activeRoster = null;
            _rosterCursor = 0;
        }

        /// <summary>
        /// Melee and weaponless units only. Ranged, other-weapon, shield, sarissa and excluded
        /// defender units are skipped.
        /// </summary>
        private static bool IsEligible(Unit unit, Weapon right, Weapon left)
        {
            if (unit == null || unit.dead || unit.data == null || unit.data.Dead || unit.WeaponHandler == null) return false;
            if (ParryExclusions.IsExcludedDefender(unit)) return false;
            if (Testudo.SarissaRig.IsSarissa(unit)) return false;
            if (IsShieldHeld(unit, right, left)) return false;

            bool hasMelee = IsMeleeWeapon(right) || IsMeleeWeapon(left);
            bool hasWeapon = right != null || left != null;
            // Either hand disqualifies: a sword in the right hand and a bow in the left returns
            // false although hasMelee is true, while two empty hands return true through the
            // weaponless branch.
            if (IsRangeWeapon(right) || IsRangeWeapon(left)) return false;
            if (IsOtherEquippedWeapon(right) || IsOtherEquippedWeapon(left)) return false;
            return hasMelee || !hasWeapon;
        }

        /// <summary>
        /// Looks through all child Parry components, inactive ones included, so a parry disabled at
        /// the moment still counts as native.
        /// </summary>
        private bool HasParry(Unit unit)
        {
            if (unit == null) return false;
            GameObject owned;
            _instances.TryGetValue(unit, out owned);
            Parry[] parries = unit.GetComponentsInChildren<Parry>(true);
            for (int i = 0; i < parries.Length; i++)
            {
                if (parries[i] == null) continue;
                // Parry components inside our own instance do not count.
                if (owned != null && parries[i].transform.IsChildOf(owned.transform)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A weapon counts as melee if it is a MeleeWeapon or has one anywhere below it; a weapon
        /// that also holds a RangeWeapon is still rejected by the ranged check.
        /// </summary>
        private static bool IsMeleeWeapon(Weapon weapon)
        {
            return weapon != null && (weapon is MeleeWeapon || weapon.GetComponentInChildren<MeleeWeapon>(true) != null);
        }

        private static bool IsRangeWeapon(Weapon weapon)
        {
            return weapon != null && (weapon is RangeWeapon || weapon.GetComponentInChildren<RangeWeapon>(true) != null);
        }

        private static bool IsOtherEquippedWeapon(Weapon weapon)
        {
            return weapon != null && !IsMeleeWeapon(weapon) && !IsRangeWeapon(weapon);
        }

        private static bool IsShieldHeld(Unit unit, Weapon right, Weapon left)
        {
            if (HasShieldName(right) || HasShieldName(left)) return true;
            HoldingHandler handler = unit.holdingHandler;
            return handler != null && (HasShieldName(handler.rightObject) || HasShieldName(handler.leftObject));
        }

        /// <summary>
        /// Checks the object's own name first, then the entity name of a WeaponItem on the object
        /// or below it.
        /// </summary>
        private static bool HasShieldName(Component item)
        {
            if (item == null) return false;
            if (HasShieldName(item.gameObject.name)) return true;
            WeaponItem weapon = item as WeaponItem ?? item.GetComponentInChildren<WeaponItem>(true);
            return weapon != null && weapon.Entity != null && HasShieldName(weapon.Entity.Name);
        }

        private static bool HasShieldName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Underscores and hyphens become spaces before a lowercase substring match, so
            // "Round_Shield" becomes "round shield" and matches.
            string n = name.Replace("_", " ").Replace("-", " ").ToLowerInvariant();
            return n.Contains("shield") || n.Contains("buckler") || n.Contains("targe") ||
                   n.Contains("aegis") || n.Contains("scutum");
        }

        /// <summary>
        /// Sandbox requires the exact type, while campaign uses "is" and so also accepts subclasses
        /// of CampaignGameMode.
        /// </summary>
        private static bool IsSupportedBattle()
        {
            GameStateManager gameState = ServiceLocator.GetService<GameStateManager>();
            GameModeService gameMode = ServiceLocator.GetService<GameModeService>();
            return gameState != null && gameState.GameState == Landfall.TABS.GameState.GameState.BattleState
                && gameMode != null && gameMode.CurrentGameMode != null &&
                (gameMode.CurrentGameMode.GetType() == typeof(SandboxGameMode) ||
                 gameMode.CurrentGameMode is CampaignGameMode);
        }
    }
}
