/*
 * Drives shield-bearing units into a roofed block formation during a supported battle. A single
 * MonoBehaviour does the work, and static entry points used by Harmony patches reach its instance.
 * Update rescans the roster every 0.35 s, binds each qualifying unit to a TestudoMember with its
 * own ShieldRig, and builds the FormationLayout once at least two eligible bodies exist. Each
 * FixedUpdate samples every rig into pooled snapshots, judges seat stability, advances each
 * group's virtual anchor and heading toward the nearest enemy, lets FormationLayout reconcile
 * seats and decide poses, then refills casualty gaps and steers hip rigidbodies with bounded
 * accelerations. The static prefix and postfix read the same member tables to retarget look
 * direction and reshape native movement force, and the original force is put back after the native
 * call. Reset clears all of this whenever placement starts, the battle ends, the option is
 * switched off or the controller is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace Testudo
{
    /// <summary>
    /// Only one instance is expected: Awake stores it in _instance, and every static query goes
    /// through that field and returns a default answer while it is null.
    /// </summary>
    internal sealed class TestudoController : MonoBehaviour
    {
        /// <summary>
        /// Lateral distance between neighbouring columns. It is also the fallback pitch that
        /// GetSlotColumnPitch returns when no usable neighbour is found, and it is passed to every
        /// layout build and to the vacancy resolver.
        /// </summary>
        private const float ColumnSpacing = 0.68f;
        /// <summary>
        /// Wider shoulder pitch, passed with ColumnSpacing to
        /// FormationGridMath.ApplySingleRankPitch after each layout build and to
        /// FormationVacancyHandoff.Resolve.
        /// </summary>
        private const float SingleRankShoulderPitch = 1.25f;
        /// <summary>
        /// Passed with ColumnSpacing and RankSpacing to every layout construction, and to
        /// AppendRearSeat when a late one-handed guard joins an existing wave.
        /// </summary>
        private const float FrontPairSpacing = 0.49f;
        private const float RankSpacing = 1.04f;
        /// <summary>
        /// Recruitment radius and grouping band only reach layout construction; this class does not
        /// read them itself.
        /// </summary>
        private const float RecruitmentRadius = 3.6f;
        private const float GroupingBand = 0.7425f;
        private const float FacingCosine = 0.75f;
        /// <summary>
        /// Radius handed to FormationLayout.Reconcile on every fixed step.
        /// </summary>
        private const float ReattachRadius = 1.55f;
        /// <summary>
        /// Tolerances handed to FormationLayout.Update. DepthTolerance is also the lag below which
        /// a marcher counts as near home when pace is measured.
        /// </summary>
        private const float LateralTolerance = 0.45f;
        private const float DepthTolerance = 1.1f;
        /// <summary>
        /// Startup timings work together. A group may march after 4 s even without a measured roof,
        /// and assembly holds the group still for at most 5 s. Assembly completes early once every
        /// counted body stays within 0.42 m of its seat for 0.18 s.
        /// </summary>
        private const float StartupRoofHoldSeconds = 4f;
        private const float StartupAssemblyWindow = 5f;
        private const float StartupAssemblyRadius = 0.42f;
        private const float StartupAssemblyDwell = 0.18f;
        /// <summary>
        /// Fraction of supportable shields that must measure ready, held for 0.15 s, before the
        /// roof counts.
        /// </summary>
        private const float StartupRoofReadyFraction = 0.72f;
        private const float StartupRoofStableSeconds = 0.15f;
        /// <summary>
        /// Exposed internally so other code can match the march speed. At Pace 1 the anchor moves
        /// 1.68 m per second.
        /// </summary>
        internal const float TestudoMarchSpeed = 1.68f;
        private const float MarchSpeed = TestudoMarchSpeed;
        // Constant leg work equips marching coordination without changing the stance.
        private const float NativeLegStrengthGain = 1.2f;
        /// <summary>
        /// Horizontal movement-force multipliers used by MovementForcePrefix: 1.38 while the group
        /// is marching.
        /// </summary>
        private const float MarchingLegStrengthGain = 1.38f;
        /// <summary>
        /// Minimum pace given to a default staggered one-handed wall; it is also passed to every
        /// layout construction.
        /// </summary>
        private const float DefaultOneHandedMarchPaceFloor = 0.75f;
        // Limits planar yaw only; body pitch/roll collisions remain fully native.
        private const float TurnDegreesPerSecond = 38f;
        /// <summary>
        /// Gain used for yielding bodies and for the rear-rank lateral correction.
        /// </summary>
        private const float CatchupGain = 2.2f;
        /// <summary>
        /// Horizontal radius within which a file's leading body latches melee. It is also the
        /// release distance passed to DistanceToContact.
        /// </summary>
        private const float MeleeReleaseDistance = 1.6f;
        /// <summary>
        /// Roster rescans use unscaled time every 0.35 s, so pausing does not stop them. Enemy
        /// targets are re-picked every 0.14 s of game time.
        /// </summary>
        private const float ScanInterval = 0.35f;
        private const float EnemyScanInterval = 0.14f;
        /// <summary>
        /// Distance from the planned seat within which a member counts as having reached it. Beyond
        /// it, a member that is not moving toward the seat starts the reassignment timer.
        /// </summary>
        private const float ReassignDistance = 2.4f;
        private const float ReassignGraceSeconds = 0.9f;
        /// <summary>
        /// Combat-front seats tolerate 3 m more distance (5.4 m in all) and 1.5 s instead of 0.9 s
        /// before the member is marked unstable.
        /// </summary>
        private const float CombatFrontReassignGraceSeconds = 1.5f;
        private const float CombatFrontReassignMargin = 3.0f;
        /// <summary>
        /// Once a member has reached its seat, drifting past 6.5 m (8.5 m on a combat seat) for
        /// 0.65 s also marks it unstable.
        /// </summary>
        private const float BreakawayDistance = 6.5f;
        private const float CombatFrontBreakawayDistance = 8.5f;
        private const float BreakawayGraceSeconds = 0.65f;
        /// <summary>
        /// A fall or knockdown lasting 0.55 s releases the member and removes it from combat and
        /// reattach candidacy.
        /// </summary>
        private const float FallGrace = 0.55f;
        /// <summary>
        /// Knockdown means the dot of the hip's up axis with world up is below 0.45, i.e. the hip
        /// is tilted past roughly 63 degrees.
        /// </summary>
        private const float KnockdownUpDot = 0.45f;
        /// <summary>
        /// Grace before SyncRoster disposes a rig that lost its shield. It is also the interval
        /// between periodic side-neighbour refreshes.
        /// </summary>
        private const float LostShieldGrace = 0.4f;
        /// <summary>
        /// Side cohesion constants: a dead zone (slack), a spring and a damping per axis, plus a
        /// cap on the resulting acceleration. The depth axis uses a wider slack and a gentler
        /// spring than the lateral axis.
        /// </summary>
        private const float CohesionSlack = 0.95f;
        private const float CohesionSpring = 3f;
        private const float CohesionDamping = 1.5f;
        private const float CohesionMaximumAcceleration = 2.5f;
        private const float CohesionDepthSlack = 1.6f;
        private const float CohesionDepthSpring = 1.6f;
        private const float CohesionDepthDamping = 1.2f;
        private const float CohesionMaximumDepthAcceleration = 1.8f;
        private const float CohesionMaximumSlotGap = 2.5f;
        /// <summary>
        /// Vacancy plans are rebuilt at most every 0.08 s. The same value is the retry delay after
        /// a failed casualty refill.
        /// </summary>
        private const float VacancyPlanInterval = 0.08f;
        /// <summary>
        /// Fixed database ID compared against a blueprint's entity GUID to recognise the stock
        /// brawler unit.
        /// </summary>
        private static readonly DatabaseID VikingBrawlerGuid = new DatabaseID(-1, 614552816);

        /// <summary>
        /// Initialize sets the log and the config entry once. Both may still be null, so every use
        /// checks them.
        /// </summary>
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Set by SetHooksAvailable. While it is false, IsEnabledSandboxBattle returns false and
        /// the controller stays idle.
        /// </summary>
        private static bool _hooksAvailable;
        /// <summary>
        /// Static lookups read by the Harmony prefixes. ApplyDecisions adds a member while it is a
        /// valid shield target; Release, ApplyDecisions and Reset remove it.
        /// </summary>
        private static readonly Dictionary<UnitAPI, TestudoMember> ControlledByApi = new Dictionary<UnitAPI, TestudoMember>();
        private static readonly Dictionary<Unit, TestudoMember> ControlledByUnit = new Dictionary<Unit, TestudoMember>();
        private static readonly PreparedSlotComparer PreparedSlotOrder = new PreparedSlotComparer();
        /// <summary>
        /// Instance used by every static entry point. OnDestroy clears it only if it still points
        /// at the object being destroyed.
        /// </summary>
        private static TestudoController _instance;

        /// <summary>
        /// Dictionary key for the first slot at a given group, row and column, letting
        /// GetSlotColumnPitch find a lateral neighbour without scanning the layout.
        /// </summary>
        private struct SlotPitchKey : IEquatable<SlotPitchKey>
        {
            internal readonly int GroupId;
            internal readonly int Row;
            internal readonly int Column;

            internal SlotPitchKey(int groupId, int row, int column)
            {
                GroupId = groupId;
                Row = row;
                Column = column;
            }

            public bool Equals(SlotPitchKey other)
            {
                return GroupId == other.GroupId && Row == other.Row && Column == other.Column;
            }

            public override bool Equals(object obj)
            {
                return obj is SlotPitchKey && Equals((SlotPitchKey)obj);
            }

            /// <summary>
            /// Combines the three fields with the common multiply-by-397 XOR pattern. Equal keys
            /// always hash alike, which is all the dictionary needs.
            /// </summary>
            public override int GetHashCode()
            {
                return ((GroupId * 397) ^ Row) * 397 ^ Column;
            }
        }

        /// <summary>
        /// Per-unit state that survives across fixed steps. Key is the controller's own stable
        /// integer, assigned in SyncRoster, not the unit's instance ID.
        /// </summary>
        private sealed class TestudoMember
        {
            internal int Key;
            internal Unit Unit;
            internal Rigidbody HipBody;
            internal ShieldRig Rig;
            /// <summary>
            /// Controlled means this controller drives the shield pose. PoseOwned records that a
            /// non-native pose was requested and must later be returned to native.
            /// </summary>
            internal bool Controlled;
            internal bool PoseOwned;
            /// <summary>
            /// Set from outside through SetGuardOverride. A front-row member with it set keeps its
            /// current pose instead of receiving a new formation pose in ApplyDecisions.
            /// </summary>
            internal bool GuardOverride;
            internal bool HasReachedAssignedSlot;
            /// <summary>
            /// Direction written into the look-direction prefix; zero leaves the native look
            /// direction alone.
            /// </summary>
            internal Vector3 DesiredLook;
            /// <summary>
            /// SlotPosition is the planned world seat for this step. CohesionSlotPosition starts
            /// equal to it in ApplyDecisions and then receives any vacancy-yield offset.
            /// </summary>
            internal Vector3 SlotPosition;
            internal Vector3 CohesionSlotPosition;
            /// <summary>
            /// WallStaggerBlend ramps between 0 and 1 toward the requested rear-rank stagger.
            /// WallStaggerAchievedBlend measures how far the body has actually shifted sideways.
            /// </summary>
            internal float WallStaggerBlend;
            internal float WallStaggerAchievedBlend;
            internal float CohesionLateral;
            internal bool HasVerticalNeighbor;
            internal bool LoggedRigFailure;
            internal bool Hoplite;
            internal bool VikingBrawler;
            internal bool AncientTowerShield;
            internal Vector3 DeploymentPosition;
            internal Vector3 DeploymentForward;
            internal bool MarchControlled;
            /// <summary>
            /// The release reason and the Requested and Measured pose strings feed the overlay. The
            /// static queries compare Requested with "overhead" and "upright".
            /// </summary>
            internal string ReleaseReason = "native";
            /// <summary>
            /// Every timestamp uses -1 to mean not running, and every seat or neighbour field uses
            /// -1 to mean unassigned.
            /// </summary>
            internal float FallingSince = -1f;
            internal float ReassignSince = -1f;
            internal float BreakawaySince = -1f;
            internal float InvalidRigSince = -1f;
            internal int SlotId = -1;
            internal int GroupId = -1;
            internal int Row = -1;
            internal int PredecessorKey = -1;
            internal int LeftNeighborKey = -1;
            internal int RightNeighborKey = -1;
            internal float RigMissingSince = -1f;
            internal string Requested = "native";
            internal string Measured = "upright";
        }

        /// <summary>
        /// Shared per-group march state. Anchor is the virtual formation origin that marching
        /// moves, Center is the live-member centroid, and Travel is the march direction, or zero
        /// when the group must not advance.
        /// </summary>
        private sealed class GroupTarget
        {
            internal Unit Enemy;
            internal Vector3 Center;
            internal Vector3 Anchor;
            internal Vector3 Heading;
            internal Vector3 Travel;
            internal int LiveCount;
            internal bool FrameInitialized;
            internal bool MarchEnabled;
            internal bool MeleeLatched;
            internal float CreatedAt;
            /// <summary>
            /// Pace scales MarchSpeed. It is 0 while the group is held and otherwise set by the
            /// lag-based pace and its floors.
            /// </summary>
            internal float Pace = 1f;
            internal float NoContactSince = -1f;
            internal float NextEnemyScanAt;
            internal float RoofReadySince = -1f;
            internal int RoofReadyMembers;
            internal int RoofSupportableMembers;
            /// <summary>
            /// Seats whose bodies fight while the group is latched in melee. The set is cleared
            /// when the latch ends.
            /// </summary>
            internal readonly HashSet<int> CombatSlotIds = new HashSet<int>();
            internal float AssemblyStartedAt = -1f;
            internal float AssemblySettledSince = -1f;
            internal bool AssemblyComplete;
        }

        /// <summary>
        /// Per-group slot lists rebuilt by PrepareGroups every fixed step. The objects live on in
        /// _preparedGroupsById, so their lists are cleared rather than reallocated.
        /// </summary>
        private sealed class PreparedGroup
        {
            internal int GroupId;
            internal readonly List<FormationLayout.Slot> Slots = new List<FormationLayout.Slot>();
            internal readonly List<PreparedSlot> OrderedSlots = new List<PreparedSlot>();
        }

        /// <summary>
        /// Order holds the slot's index in the layout so the sort has a deterministic final
        /// tiebreak.
        /// </summary>
        private struct PreparedSlot
        {
            internal FormationLayout.Slot Slot;
            internal int Order;
        }

        /// <summary>
        /// Sorts by row, then column, then layout index. The index tiebreak matters because
        /// List.Sort is not a stable sort, so slots with equal row and column would otherwise come
        /// out in an unpredictable order.
        /// </summary>
        private sealed class PreparedSlotComparer : IComparer<PreparedSlot>
        {
            public int Compare(PreparedSlot a, PreparedSlot b)
            {
                int comparison = a.Slot.Row.CompareTo(b.Slot.Row);
                if (comparison != 0)
                {
                    return comparison;
                }

                comparison = a.Slot.Column.CompareTo(b.Slot.Column);
                return comparison == 0 ? a.Order.CompareTo(b.Order) : comparison;
            }
        }

        /// <summary>
        /// Per-group vacancy handoff state. The two member lists are refilled at each plan, while
        /// the yield dictionaries and the scan cursor persist between plans and are cleared
        /// whenever the group's seating changes.
        /// </summary>
        private sealed class VacancyPlan
        {
            internal readonly List<FormationVacancyHandoff.Member> Members = new List<FormationVacancyHandoff.Member>();
            internal readonly List<FriendlyBodyPassageRelief.MemberSample> PassageMembers = new List<FriendlyBodyPassageRelief.MemberSample>();
            internal readonly Dictionary<int, int> ActiveYields = new Dictionary<int, int>();
            internal readonly Dictionary<int, float> YieldSince = new Dictionary<int, float>();
            internal readonly Dictionary<int, int> YieldSides = new Dictionary<int, int>();
            internal readonly Dictionary<int, Vector3> Offsets = new Dictionary<int, Vector3>();
            internal int ScanCursor;
        }

        /// <summary>
        /// Binds the enable switch and keeps the logger. Until this runs _enabled stays null, and
        /// IsEnabledSandboxBattle treats a null switch as on.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind(
                "Testudo", "Enabled", true,
                "Coordinate Ancient Shield Bearers and optional Hoplite/Viking Brawler testudo formations in local Sandbox battles.");
        }

        internal static void SetHooksAvailable(bool available)
        {
            _hooksAvailable = available;
        }

        /// <summary>
        /// Registers this object for the static entry points.
        /// </summary>
        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Member bookkeeping: _members keeps insertion order, _unitKeys maps each Unit reference
        /// to its key until Reset, and _byKey maps the key back to its member.
        /// </summary>
        private readonly List<TestudoMember> _members = new List<TestudoMember>();
        private readonly Dictionary<Unit, int> _unitKeys = new Dictionary<Unit, int>();
        private readonly Dictionary<int, TestudoMember> _byKey = new Dictionary<int, TestudoMember>();
        /// <summary>
        /// Group state keyed by layout group ID. Entries for groups that received no slots are
        /// pruned at the end of PrepareGroups.
        /// </summary>
        private readonly Dictionary<int, GroupTarget> _groupTargets = new Dictionary<int, GroupTarget>();
        private readonly Dictionary<int, PreparedGroup> _preparedGroupsById = new Dictionary<int, PreparedGroup>();
        private readonly List<PreparedGroup> _preparedGroups = new List<PreparedGroup>();
        private readonly List<int> _staleGroupIds = new List<int>();
        private readonly HashSet<int> _unstableKeys = new HashSet<int>();
        /// <summary>
        /// Snapshot lists rebuilt every fixed step from the two pools below. Pooled objects are
        /// reused, so a snapshot entry is only valid until the next rebuild.
        /// </summary>
        private readonly List<FormationLayout.Member> _memberSnapshot = new List<FormationLayout.Member>();
        private readonly List<FormationLayout.PhysicalState> _physicalSnapshot = new List<FormationLayout.PhysicalState>();
        private readonly List<FormationLayout.Member> _memberStatePool = new List<FormationLayout.Member>();
        private readonly List<FormationLayout.PhysicalState> _physicalStatePool = new List<FormationLayout.PhysicalState>();
        private int _memberStatePoolIndex;
        private int _physicalStatePoolIndex;
        /// <summary>
        /// Slot-to-occupant map taken just before Reconcile, so the step can tell which groups
        /// changed seating.
        /// </summary>
        private readonly Dictionary<int, int> _priorAssignments = new Dictionary<int, int>();
        // Shared with slot updates, side cohesion, and every force call for the same layout snapshot.
        private readonly Dictionary<int, float> _slotColumnPitchById = new Dictionary<int, float>();
        private readonly Dictionary<SlotPitchKey, int> _firstSlotIndexByPitchKey = new Dictionary<SlotPitchKey, int>();
        private bool _slotPitchIndexReady;
        /// <summary>
        /// Maps instance ID to group ID, recorded once per body, so a later death can still find
        /// its group after the member record is gone.
        /// </summary>
        private readonly Dictionary<int, int> _capturedGroupByInstance = new Dictionary<int, int>();
        /// <summary>
        /// Instance IDs whose death has already been reported, so FixedUpdate calls
        /// NotifyConfirmedUnitDeath only once per body.
        /// </summary>
        private readonly HashSet<int> _deathFallbackKeys = new HashSet<int>();
        private readonly HashSet<int> _assignedKeys = new HashSet<int>();
        private readonly HashSet<int> _changedGroups = new HashSet<int>();
        /// <summary>
        /// Groups with a confirmed casualty awaiting refill. A group leaves this set when it has no
        /// slots or the planner reports a complete failure.
        /// </summary>
        private readonly HashSet<int> _casualtyPendingGroups = new HashSet<int>();
        /// <summary>
        /// Round-robin cursor for ApplyCasualtyRefill, together with the per-group earliest time of
        /// the next refill attempt.
        /// </summary>
        private int _lastCasualtyRefillGroupId = -1;
        private readonly Dictionary<int, float> _nextCasualtyRefillByGroup = new Dictionary<int, float>();
        private readonly List<FormationLayout.Slot> _sideSlotScratch = new List<FormationLayout.Slot>();
        private readonly Dictionary<int, FormationLayout.Member> _memberStateByKey = new Dictionary<int, FormationLayout.Member>();
        private readonly Dictionary<int, int> _groupMemberCounts = new Dictionary<int, int>();
        /// <summary>
        /// Groups with at least two occupied slots. Only these get vacancy plans and own the auto
        /// formation.
        /// </summary>
        private readonly HashSet<int> _multiSlotGroups = new HashSet<int>();
        private readonly Dictionary<int, VacancyPlan> _vacancyPlans = new Dictionary<int, VacancyPlan>();
        private readonly Dictionary<int, FormationLayout.Slot> _frontContactScratch =
            new Dictionary<int, FormationLayout.Slot>();
        /// <summary>
        /// Latest roster, used by the enemy search between scans.
        /// </summary>
        private IList<Unit> _rosterSnapshot = new List<Unit>();
        /// <summary>
        /// FormationLayout.Update fills _decisions each step; _decisionBySlot indexes the same
        /// decisions by slot ID.
        /// </summary>
        private List<FormationLayout.Decision> _decisions = new List<FormationLayout.Decision>();
        private Dictionary<int, FormationLayout.Decision> _decisionBySlot =
            new Dictionary<int, FormationLayout.Decision>();
        /// <summary>
        /// Null until a layout is built. FixedUpdate returns early while it is null, and
        /// TryCaptureSettledRoster keeps trying to build it.
        /// </summary>
        private FormationLayout.Layout _layout;
        private int _nextUnitKey = 1;
        private float _nextRosterScan;
        private bool _battleActive;
        private bool _loggedUnavailable;
        private float _rosterStableSince = -1f;
        private float _nextSideNeighborRefresh;
        private bool _sideNeighborsDirty = true;
        /// <summary>
        /// Comma-joined sorted keys of usable candidates. It is compared every frame to detect
        /// whether the roster has settled.
        /// </summary>
        private string _rosterSignature;
        /// <summary>
        /// Hoplite bookkeeping: enrolled member keys, the group IDs of one-handed waves, and the
        /// wave group for each team-and-formation key, so a late arrival joins its existing wave.
        /// </summary>
        private readonly HashSet<int> _hopliteEnrolledKeys = new HashSet<int>();
        private readonly HashSet<int> _hopliteGroupIds = new HashSet<int>();
        private readonly Dictionary<string, int> _hopliteGroupByCanonicalKey =
            new Dictionary<string, int>();
        /// <summary>
        /// Previous value of the hoplite option, used by Update to detect when the option is turned
        /// on or off.
        /// </summary>
        private bool _hopliteOptionWasEnabled;
        /// <summary>
        /// Ensures the lone-member message is logged at most once per battle.
        /// </summary>
        private bool _singleMemberLogged;
        private float _nextVacancyPlanAt;

        /// <summary>
        /// Hands out the next pooled snapshot entry, growing the pool only when this step needs
        /// more entries than any earlier one. SlotStable and CanReattach are reset to true because
        /// UpdateSlotStability writes them only for some members. Every other field must be written
        /// by the caller.
        /// </summary>
        private FormationLayout.Member AcquireMemberState()
        {
            if (_memberStatePoolIndex >= _memberStatePool.Count)
            {
                _memberStatePool.Add(new FormationLayout.Member());
            }

            FormationLayout.Member state = _memberStatePool[_memberStatePoolIndex++];
            state.SlotStable = true;
            state.CanReattach = true;
            return state;
        }

        /// <summary>
        /// Same pooling for physical entries. Nothing is reset here, so the caller overwrites every
        /// field it relies on.
        /// </summary>
        private FormationLayout.PhysicalState AcquirePhysicalState()
        {
            if (_physicalStatePoolIndex >= _physicalStatePool.Count)
            {
                _physicalStatePool.Add(new FormationLayout.PhysicalState());
            }

            return _physicalStatePool[_physicalStatePoolIndex++];
        }

        /// <summary>
        /// Runs once per rendered frame. It shuts the controller down when the battle is no longer
        /// supported, starts it on the first supported frame, rescans the roster on unscaled time,
        /// and tries to build a deferred layout.
        /// </summary>
        private void Update()
        {
            if (!IsEnabledSandboxBattle())
            {
                // Either flag means something may still be bound, so Reset releases poses and
                // static maps before the controller idles.
                if (_battleActive || _layout != null)
                {
                    Reset("battle ended or unsupported mode");
                }

                return;
            }

            if (!_battleActive)
            {
                BeginBattle();
            }

            // Unscaled time keeps roster scans running while the game is paused.
            if (Time.unscaledTime >= _nextRosterScan)
            {
                _nextRosterScan = Time.unscaledTime + ScanInterval;
                // Captured before the field is updated, so the turn-on check further down still
                // sees the old value after SyncRoster.
                bool hopliteOptionWasEnabled = _hopliteOptionWasEnabled;
                bool hopliteOptionEnabled = ArcherVolley.ArcherConfig.HopliteTestudoEnabled;
                // On turn-off, every one-handed guard is released before the roster sync runs
                // again.
                if (_hopliteOptionWasEnabled && !hopliteOptionEnabled)
                {
                    RemoveHopliteSlots();
                }
                _hopliteOptionWasEnabled = hopliteOptionEnabled;
                SyncRoster();
                SyncHopliteLayout();
                // On turn-on, the hoplite indexes are rebuilt from the layout's current slots
                // after SyncHopliteLayout has run.
                if (hopliteOptionEnabled && !hopliteOptionWasEnabled && _layout != null)
                {
                    IndexHopliteGroups();
                }
            }

            // Returns at once when a layout already exists.
            TryCaptureSettledRoster();
        }

        /// <summary>
        /// Physics step. The order of the calls below matters, because each phase reads what the
        /// previous one wrote.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_battleActive || _layout == null || !IsEnabledSandboxBattle())
            {
                return;
            }

            // A paused game skips the step so no forces accumulate while time is frozen.
            if (Time.timeScale <= 0f)
            {
                return;
            }

            // Confirmed deaths are handled each step: the body's refill catch-up is cleared every
            // time, but the group is flagged for refill only the first time, through
            // _deathFallbackKeys.
            CasualtyRefillCatchup.Prune(Time.time);
            foreach (TestudoMember member in _members)
            {
                if (member == null || member.Unit == null || !IsConfirmedDeath(member.Unit))
                {
                    continue;
                }

                int deadKey = member.Unit.GetInstanceID();
                CasualtyRefillCatchup.Clear(member.Unit.GetInstanceID());
                if (_deathFallbackKeys.Add(deadKey))
                {
                    NotifyConfirmedUnitDeath(member.Unit);
                }
            }

            // The lists are cleared, but the pooled objects that go back into them are overwritten
            // in place.
            List<FormationLayout.Member> memberSnapshot = _memberSnapshot;
            List<FormationLayout.PhysicalState> physicalSnapshot = _physicalSnapshot;
            memberSnapshot.Clear();
            physicalSnapshot.Clear();
            // Reset allocation cursors only when rebuilding the fixed-step snapshot.
            _memberStatePoolIndex = 0;
            _physicalStatePoolIndex = 0;
            foreach (TestudoMember member in _members)
            {
                Unit unit = member.Unit;
                if (unit == null)
                {
                    continue;
                }

                // A member without a rig still appears in the member snapshot, so the layout can
                // seat or vacate it, but it gets no physical entry.
                if (member.Rig == null)
                {
                    // The warning fires once, after the rig has been missing for more than two
                    // seconds.
                    if (member.RigMissingSince < 0f)
                    {
                        member.RigMissingSince = Time.time;
                    }
                    else if (!member.LoggedRigFailure && Time.time - member.RigMissingSince > 2f)
                    {
                        // Native-shield exclusion and native pose remain the safe fallback.
                        member.LoggedRigFailure = true;
                        if (_log != null)
                        {
                            _log.LogWarning("Testudo could not resolve the native shield rig for Shield Bearer " + member.Key +
                                "; this member will keep stock behavior.");
                        }
                    }

                    // Stock control remains until a native rig is available.
                    bool rigLessAlive = IsAlive(unit);
                    // A rig-less member is eligible when alive, of the tower-shield kind or of
                    // neither one-handed kind, and in an orders formation.
                    FormationLayout.Member snapshotEntry = AcquireMemberState();
                    snapshotEntry.Key = member.Key;
                    snapshotEntry.Team = (int)unit.Team;
                    snapshotEntry.DeploymentGroup = LayoutDeploymentGroup(unit);
                    snapshotEntry.Position = UnitPosition(unit);
                    snapshotEntry.Forward = CharacterFacing(unit);
                    snapshotEntry.Eligible = rigLessAlive && (member.AncientTowerShield || (!member.Hoplite && !member.VikingBrawler)) &&
                        HasCanonicalMembership(unit);
                    snapshotEntry.Alive = rigLessAlive;
                    memberSnapshot.Add(snapshotEntry);
                    continue;
                }

                bool sampleSucceeded = true;
                try
                {
                    // No cached native transforms or renderer binding.
                    member.Rig.Sample();
                }
                catch (Exception ex)
                {
                    // One malformed rig cannot block later rigs or casualty repair.
                    sampleSucceeded = false;
                    Release(member, "rig sample failed");
                    // Only the first sample failure is logged during this controller's lifetime;
                    // later failures release their member without logging.
                    if (!_loggedUnavailable)
                    {
                        _loggedUnavailable = true;
                        if (_log != null)
                        {
                            _log.LogWarning("Testudo rig sampling failed safely; the affected Shield Bearer remains under native control. " +
                                ex.Message);
                        }
                    }
                }

                if (!sampleSucceeded)
                {
                    continue;
                }

                // Alive requires the unit, its rig and its GameObject all to be live.
                bool alive = IsAlive(unit) && member.Rig.IsAlive && unit.gameObject.activeInHierarchy;
                // A rig without a shield still yields a member entry but no physical entry.
                // InvalidRigSince starts the grace that SyncRoster uses to dispose the rig after
                // 0.4 s.
                if (!member.Rig.HasShield)
                {
                    if (member.InvalidRigSince < 0f)
                    {
                        member.InvalidRigSince = Time.time;
                    }
                    FormationLayout.Member staleEntry = AcquireMemberState();
                    staleEntry.Key = member.Key;
                    staleEntry.Team = (int)unit.Team;
                    staleEntry.DeploymentGroup = LayoutDeploymentGroup(unit);
                    staleEntry.Position = UnitPosition(unit);
                    staleEntry.Forward = CharacterFacing(unit);
                    staleEntry.Eligible = alive && (member.AncientTowerShield || (!member.Hoplite && !member.VikingBrawler)) &&
                        HasCanonicalMembership(unit);
                    staleEntry.Alive = alive;
                    memberSnapshot.Add(staleEntry);
                    continue;
                }
                // The shield is present again, so the lost-shield timer stops.
                member.InvalidRigSince = -1f;
                bool shieldHeld = member.Rig.IsHeld;
                bool broken = ArcherVolley.BattleOrders.IsBroken(unit);
                // Layout eligibility also requires a ready testudo member (a one-handed grip, or a
                // live tower shield) and membership in an orders formation.
                bool eligible = alive && !broken && IsReadyTestudoMember(member) && HasCanonicalMembership(unit);

                // The controller supplies visual lateral truth. WithSlotStability may later veto a live body.
                FormationLayout.Member entry = AcquireMemberState();
                entry.Key = member.Key;
                entry.Team = (int)unit.Team;
                entry.DeploymentGroup = LayoutDeploymentGroup(unit);
                entry.Position = member.Rig.Position;
                entry.Forward = CharacterFacing(unit);
                entry.Eligible = eligible;
                entry.Alive = alive;
                memberSnapshot.Add(entry);

                // The physical entry feeds FormationLayout.Update. Recovering counts only while
                // the body is not also falling, knocked down, possessed, remotely controlled or
                // broken.
                bool knockedDown = IsKnockedDown(unit);
                FormationLayout.PhysicalState physicalEntry = AcquirePhysicalState();
                physicalEntry.Key = member.Key;
                physicalEntry.Position = member.Rig.Position;
                physicalEntry.Forward = entry.Forward;
                physicalEntry.Eligible = alive && !broken && member.Rig.IsEligible;
                physicalEntry.Alive = alive;
                physicalEntry.Grounded = member.Rig.IsGrounded;
                physicalEntry.Recovering = member.Rig.IsRecoveringFromUngrounded && !member.Rig.IsFalling &&
                    !knockedDown && !IsPossessed(unit) && !unit.IsRemotelyControlled && !broken;
                physicalEntry.Falling = member.Rig.IsFalling || knockedDown;
                // Tells the layout that this member already holds a roof request from this
                // controller.
                physicalEntry.ExistingRoofRequest = member.PoseOwned && member.Controlled &&
                    member.Requested == "overhead";
                physicalEntry.Upright = member.Rig.IsUpright;
                physicalEntry.Overhead = member.Rig.IsOverhead;
                physicalSnapshot.Add(physicalEntry);

                // Measured posture for the overlay: overhead wins over upright, and anything else
                // reports tilting.
                member.Measured = member.Rig.IsOverhead ? "overhead" : member.Rig.IsUpright ? "upright" : "tilting";
                // A possessed body is released and skips the fall checks; its snapshot entries
                // have already been added.
                if (unit.api != null && unit.api.IsPossessed)
                {
                    Release(member, "possessed");
                    continue;
                }
                // Losing the shield releases control, but the fall bookkeeping below still runs.
                if (!shieldHeld)
                {
                    Release(member, "shield lost");
                }

                // Falling or being knocked down for 0.55 s releases the member. The timer clears
                // only once the rig reports grounded, so a body that is neither falling nor
                // grounded keeps the clock running.
                if (member.Rig.IsFalling || knockedDown)
                {
                    if (member.FallingSince < 0f)
                    {
                        member.FallingSince = Time.time;
                    }

                    if (Time.time - member.FallingSince >= FallGrace)
                    {
                        Release(member, "fell");
                        continue;
                    }
                }
                else if (member.Rig.IsGrounded)
                {
                    member.FallingSince = -1f;
                }
            }

            if (_layout == null)
            {
                return;
            }

            // Stability is judged against last step's anchors, before PrepareGroups advances them.
            UpdateSlotStability(memberSnapshot);
            // PrepareGroups moves each group's anchor and heading, and the loop below then writes
            // them into the layout frames before reconciliation.
            PrepareGroups();
            foreach (KeyValuePair<int, GroupTarget> target in _groupTargets)
            {
                FormationLayout.SetGroupFrame(_layout, target.Key, target.Value.Anchor, target.Value.Heading);
            }

            // Records every slot's occupant so reassignments made by Reconcile can be detected.
            _priorAssignments.Clear();
            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                _priorAssignments[slot.Id] = slot.MemberKey;
            }

            FormationLayout.Reconcile(_layout, memberSnapshot, ReattachRadius, _casualtyPendingGroups);
            // Reconcile may have changed occupants, so cached column pitches are dropped.
            InvalidateSlotColumnPitchCache();
            _changedGroups.Clear();
            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                // Only slots whose occupant changed mark their group as changed; a slot missing
                // from the prior map is ignored.
                if (!_priorAssignments.TryGetValue(slot.Id, out int priorKey) || priorKey == slot.MemberKey)
                {
                    continue;
                }

                _changedGroups.Add(slot.GroupId);
                // When a pending casualty group receives a new occupant from Reconcile, that
                // member starts its refill catch-up. The group's yield plan is discarded because
                // it was computed for the old seating.
                if (_casualtyPendingGroups.Contains(slot.GroupId) && slot.MemberKey >= 0 &&
                    _byKey.TryGetValue(slot.MemberKey, out TestudoMember refillMember) && refillMember.Unit != null)
                {
                    BeginTestudoCasualtyRefill(refillMember, slot.GroupId);
                }
                if (_vacancyPlans.TryGetValue(slot.GroupId, out VacancyPlan vacancy))
                {
                    vacancy.ActiveYields.Clear();
                    vacancy.YieldSince.Clear();
                    vacancy.YieldSides.Clear();
                    vacancy.Offsets.Clear();
                    vacancy.ScanCursor = 0;
                }
            }

            // Refill runs after Reconcile, so its seat moves are final for this step before the
            // decisions below read the layout.
            ApplyCasualtyRefill();

            // Members no longer in any slot are released and their seat fields reset, so later
            // phases treat them as unassigned.
            _assignedKeys.Clear();
            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                if (slot.MemberKey >= 0)
                {
                    _assignedKeys.Add(slot.MemberKey);
                }
            }

            if (_changedGroups.Count > 0)
            {
                _sideNeighborsDirty = true;
            }

            foreach (TestudoMember member in _members)
            {
                if (!_assignedKeys.Contains(member.Key))
                {
                    Release(member, "reforming");
                    member.SlotId = -1;
                    member.GroupId = -1;
                    member.Row = -1;
                    member.PredecessorKey = -1;
                    member.ReassignSince = -1f;
                }
            }

            // Decisions come back in _decisions and are indexed by slot for ApplyDecisions.
            FormationLayout.Update(
                _layout,
                physicalSnapshot,
                LateralTolerance,
                DepthTolerance,
                _decisions);
            _decisionBySlot.Clear();
            foreach (FormationLayout.Decision decision in _decisions)
            {
                _decisionBySlot[decision.SlotId] = decision;
            }

            // Refresh neighbours after assignment changes, otherwise on a fixed interval.
            if (_sideNeighborsDirty || Time.time >= _nextSideNeighborRefresh)
            {
                UpdateSideNeighbors();
                _sideNeighborsDirty = false;
                // LostShieldGrace (0.4 s) doubles as the periodic refresh interval.
                _nextSideNeighborRefresh = Time.time + LostShieldGrace;
            }
            // ApplyDecisions sets poses and resets each member's cohesion seat. The startup motor
            // and assembly passes use that seat, the vacancy pass then adds yield offsets, and
            // side cohesion and march feedback read the offset seat. Running the vacancy pass
            // before ApplyDecisions would lose the offsets.
            ApplyDecisions();
            ApplyStartupAssemblyMotors();
            UpdateStartupAssemblyState();
            ApplyVacancyHandoff();

            ApplySideCohesion();
            ApplyMarchVelocityFeedback();
            // The static rig passes run last so they see this step's pose requests.
            ShieldRig.FixedUpdatePoseAssists();
            ShieldRig.FixedUpdateHopliteNotchRolls();
        }
        /// <summary>
        /// Moves at most two bodies per fixed step into vacant seats across all casualty-pending
        /// groups. SarissaRearBalancePlanner picks one move per group, and per-group timers space
        /// out repeated attempts.
        /// </summary>
        private void ApplyCasualtyRefill()
        {
            if (_layout == null || _casualtyPendingGroups.Count == 0)
            {
                return;
            }

            // Start after the prior service but retain an independent timer for every group.
            List<int> groupOrder = _casualtyPendingGroups.OrderBy(groupId => groupId).ToList();
            // Example: with pending groups 2, 5 and 9 and group 5 served last, the order becomes
            // 9, 2, 5. If no ID is larger than the last one served, FindIndex returns -1 and the
            // order starts from the smallest ID.
            int orderStart = groupOrder.FindIndex(groupId => groupId > _lastCasualtyRefillGroupId);
            if (orderStart < 0)
            {
                orderStart = 0;
            }
            if (orderStart > 0)
            {
                groupOrder = groupOrder.Skip(orderStart).Concat(groupOrder.Take(orderStart)).ToList();
            }

            int refills = 0;
            foreach (int groupId in groupOrder)
            {
                // Caps seat moves at two per step across all groups.
                if (refills >= 2)
                {
                    return;
                }

                // Skips a group that is still inside its retry or post-move delay.
                if (_nextCasualtyRefillByGroup.TryGetValue(groupId, out float nextRefillAt) &&
                    Time.time < nextRefillAt)
                {
                    continue;
                }

                List<FormationLayout.Slot> slots = _layout.Slots.Where(slot => slot.GroupId == groupId).ToList();
                // A group whose slots are gone has nothing to refill and stops being pending.
                if (slots.Count == 0)
                {
                    _casualtyPendingGroups.Remove(groupId);
                    continue;
                }
                // Live seats are occupied slots whose member is alive; the planner gets this count
                // alongside the seat list.
                int liveSeatCount = slots.Count(slot => slot.MemberKey >= 0 &&
                    _byKey.TryGetValue(slot.MemberKey, out TestudoMember seatMember) &&
                    seatMember != null && IsAlive(seatMember.Unit));
                _groupTargets.TryGetValue(groupId, out GroupTarget casualtyTarget);
                // While some rear seat (row above 0) still holds a live body, only rear owners may
                // move. Once none do and live seats remain, front-row owners may also be moved.
                bool rearSeatHoldsLiveBody = slots.Any(slot => slot.Row > 0 &&
                    slot.MemberKey >= 0 && _byKey.TryGetValue(slot.MemberKey, out TestudoMember rearMember) &&
                    rearMember != null && IsAlive(rearMember.Unit));
                bool deathFallbackPending = liveSeatCount > 0 && !rearSeatHoldsLiveBody;
                // Melee advance can leave a depleted frontage while the engaged bodies remain
                // anchored. Promote an already committed rear companion into the vacated rank-0
                // seat before the slot planner runs.
                PromoteMeleeFrontIntoVacancy(slots, casualtyTarget);

                var planSeats = new List<SarissaRearBalancePlanner.Seat>(slots.Count);
                foreach (FormationLayout.Slot slot in slots)
                {
                    // A seat owner is movable only when it sits in a rear row, or in the front row
                    // while the fallback applies and the group is not melee-latched. It must also
                    // be a grounded, march-controlled combat candidate with no manual order,
                    // outside the combat seats.
                    bool ownerMovable = slot.MemberKey >= 0 &&
                        _byKey.TryGetValue(slot.MemberKey, out TestudoMember owner) &&
                        owner != null &&
                        (slot.Row > 0 || (deathFallbackPending && (casualtyTarget == null ||
                            !casualtyTarget.MeleeLatched))) &&
                        IsCombatCandidate(owner) &&
                        owner.Rig.IsGrounded &&
                        owner.MarchControlled &&
                        !ArcherVolley.BattleOrders.HasManualOrder(owner.Unit) &&
                        (casualtyTarget == null || !casualtyTarget.CombatSlotIds.Contains(slot.Id));
                    planSeats.Add(new SarissaRearBalancePlanner.Seat
                    {
                        Id = slot.Id,
                        Row = slot.Row,
                        Column = slot.Column,
                        OwnerKey = slot.MemberKey,
                        OwnerMovable = ownerMovable,
                        Reserved = slot.FarRallyReservation
                    });
                }

                // A false return means no plan this time; the group retries after 0.08 s.
                if (!SarissaRearBalancePlanner.TryPlan(
                    planSeats, liveSeatCount, out SarissaRearBalancePlanner.Move move, out bool failureComplete))
                {
                    _nextCasualtyRefillByGroup[groupId] = Time.time + VacancyPlanInterval;
                    continue;
                }

                // A plan without a move means either the group is finished, when the planner
                // reports a complete failure, and leaves the pending set, or it retries later.
                if (move == null)
                {
                    if (failureComplete)
                    {
                        _casualtyPendingGroups.Remove(groupId);
                    }
                    else
                    {
                        _nextCasualtyRefillByGroup[groupId] = Time.time + VacancyPlanInterval;
                    }
                    continue;
                }

                // The move is rechecked against the live layout: the source seat must still hold
                // the actor, the target seat must still be empty, and the actor must still be a
                // grounded combat candidate.
                FormationLayout.Slot fromSeat = slots.FirstOrDefault(slot => slot.Id == move.FromSeatId);
                FormationLayout.Slot toSeat = slots.FirstOrDefault(slot => slot.Id == move.ToSeatId);
                if (fromSeat == null || toSeat == null ||
                    fromSeat.MemberKey != move.ActorKey ||
                    toSeat.MemberKey >= 0 ||
                    !_byKey.TryGetValue(move.ActorKey, out TestudoMember actor) ||
                    actor == null || !IsCombatCandidate(actor) || !actor.Rig.IsGrounded)
                {
                    _nextCasualtyRefillByGroup[groupId] = Time.time + VacancyPlanInterval;
                    continue;
                }

                // Applies the seat move: vacate, occupy, drop the pitch cache and the group's
                // yields, start the actor's catch-up, and clear its stability timers so the new
                // seat is judged afresh.
                fromSeat.MemberKey = -1;
                toSeat.MemberKey = actor.Key;
                InvalidateSlotColumnPitchCache();
                InvalidateVacancyPlan(groupId);
                BeginTestudoCasualtyRefill(actor, groupId);
                actor.ReassignSince = -1f;
                actor.BreakawaySince = -1f;
                actor.HasReachedAssignedSlot = false;
                _sideNeighborsDirty = true;
                // After a successful move this group waits 0.12 s, and the round-robin cursor
                // advances to it.
                _nextCasualtyRefillByGroup[groupId] = Time.time + 0.12f;
                _lastCasualtyRefillGroupId = groupId;
                refills++;
            }
        }

        /// <summary>
        /// Starts the refill catch-up for a member's instance ID. Testudo refill members get an
        /// explicit duration; others use CasualtyRefillCatchup's default.
        /// </summary>
        private void BeginTestudoCasualtyRefill(TestudoMember member, int groupId)
        {
            if (member == null || member.Unit == null)
            {
                return;
            }

            if (!IsTestudoRefillMember(member))
            {
                CasualtyRefillCatchup.Begin(member.Unit.GetInstanceID(), Time.time);
                return;
            }

            // Ordinary startup remains four-second. Only a true opening-roof transfer
            // receives the remainder of its capped post-transfer coupling window.
            float duration = StartupRoofHoldSeconds;
            // Example: if assembly began 1.5 s ago, 5 - 1.5 = 3.5 s remain and the duration is 4 +
            // 3.5 = 7.5 s. Once 5 s have passed, the clamp leaves exactly 4 s.
            if (_groupTargets.TryGetValue(groupId, out GroupTarget target) && target != null &&
                !target.AssemblyComplete && target.AssemblyStartedAt >= 0f)
            {
                float postTransferMotionRemaining = Mathf.Clamp(
                    StartupAssemblyWindow - (Time.time - target.AssemblyStartedAt),
                    0f, StartupAssemblyWindow);
                duration += postTransferMotionRemaining;
            }
            CasualtyRefillCatchup.Begin(
                member.Unit.GetInstanceID(),
                Time.time,
                duration);
        }
        /// <summary>
        /// Drops all yield state for a group and restarts its scan cursor. The member lists are
        /// left for the next plan to rebuild.
        /// </summary>
        private void InvalidateVacancyPlan(int groupId)
        {
            if (!_vacancyPlans.TryGetValue(groupId, out VacancyPlan plan))
            {
                return;
            }

            plan.ActiveYields.Clear();
            plan.YieldSince.Clear();
            plan.YieldSides.Clear();
            plan.Offsets.Clear();
            plan.ScanCursor = 0;
        }

        /// <summary>
        /// While a group is melee-latched, fills each empty front-row seat, left to right by
        /// column, with a combat body from the same column, and moves the combat-seat marking with
        /// it.
        /// </summary>
        private void PromoteMeleeFrontIntoVacancy(
            List<FormationLayout.Slot> slots, GroupTarget target)
        {
            if (target == null || !target.MeleeLatched)
            {
                return;
            }

            foreach (FormationLayout.Slot vacancy in slots
                .Where(s => s.Row == 0 && s.MemberKey < 0)
                .OrderBy(s => s.Column)
                .ToList())
            {
                // The donor must be a combat seat in the same column; ordering by row picks the
                // one nearest the front.
                FormationLayout.Slot donor = slots
                    .Where(s => s.Column == vacancy.Column && target.CombatSlotIds.Contains(s.Id) &&
                        s.MemberKey >= 0)
                    .OrderBy(s => s.Row)
                    .FirstOrDefault();
                if (donor == null || !_byKey.TryGetValue(donor.MemberKey, out TestudoMember member) ||
                    member == null || member.Unit == null || member.Rig == null || !IsAlive(member.Unit) ||
                    !member.Rig.IsGrounded ||
                    IsPossessed(member.Unit) || member.Unit.IsRemotelyControlled ||
                    ArcherVolley.BattleOrders.HasManualOrder(member.Unit) ||
                    _unstableKeys.Contains(member.Key) ||
                    // A reserved far seat is not a vacant contact seat. Promoting its
                    // deliberately rallied owner here could demote the only live rear body.
                    donor.FarRallyReservation || !IsCombatCandidate(member))
                {
                    continue;
                }

                // The promoted body is immediately Row 0, while the now-empty seat it left
                // takes part in cohesion like any other vacancy.
                donor.MemberKey = -1;
                vacancy.MemberKey = member.Key;
                target.CombatSlotIds.Remove(donor.Id);
                target.CombatSlotIds.Add(vacancy.Id);
                donor.FrontlineCombat = false;
                vacancy.FrontlineCombat = true;
                member.HasReachedAssignedSlot = false;
                member.ReassignSince = -1f;
                member.BreakawaySince = -1f;
                // A yield computed from the pre-transfer pair must not keep a nested
                // successor under the now-empty frontline coordinate for a tick.
                InvalidateVacancyPlan(vacancy.GroupId);
                _changedGroups.Add(vacancy.GroupId);
            }
        }

        /// <summary>
        /// Every 0.08 s rebuilds each multi-slot group's member samples and resolves yields and
        /// passage relief. On every fixed step it adds the current offsets to members' cohesion
        /// seats.
        /// </summary>
        private void ApplyVacancyHandoff()
        {
            if (_layout == null)
            {
                return;
            }

            if (Time.time >= _nextVacancyPlanAt)
            {
                _nextVacancyPlanAt = Time.time + VacancyPlanInterval;
                // Clears the samples from the previous plan but keeps the yields, which the
                // resolver continues from.
                foreach (VacancyPlan plan in _vacancyPlans.Values)
                {
                    plan.Members.Clear();
                    plan.PassageMembers.Clear();
                }

                foreach (TestudoMember member in _members)
                {
                    // Members without a group, or in a single-body group, take no part.
                    if (member.GroupId < 0 || !_multiSlotGroups.Contains(member.GroupId))
                    {
                        continue;
                    }

                    if (!_vacancyPlans.TryGetValue(member.GroupId, out VacancyPlan plan))
                    {
                        _vacancyPlans[member.GroupId] = plan = new VacancyPlan();
                    }

                    // Bodies in combat seats are kept out of movement so the melee latch is not
                    // disturbed.
                    bool alreadyCombatting = _groupTargets.TryGetValue(member.GroupId, out GroupTarget target) &&
                        target != null && target.CombatSlotIds.Contains(member.SlotId);
                    bool controllable = member.MarchControlled && IsCombatCandidate(member) &&
                        member.Rig != null && !member.Unit.IsRemotelyControlled &&
                        !ArcherVolley.BattleOrders.HasManualOrder(member.Unit) && !alreadyCombatting;
                    // CanMove needs a grounded, controllable body. CanResume covers one that is
                    // airborne but recovering and not counted as falling.
                    bool grounded = controllable && member.Rig.IsGrounded;
                    bool canResume = controllable && !grounded && member.FallingSince < 0f &&
                        member.Rig.IsRecoveringFromUngrounded;
                    plan.Members.Add(new FormationVacancyHandoff.Member
                    {
                        Key = member.Key,
                        Position = member.Rig == null ? UnitPosition(member.Unit) : member.Rig.Position,
                        Home = member.SlotPosition,
                        CanMove = grounded,
                        CanResume = canResume
                    });
                    // Combat bodies remain native, preserving the melee latch.
                    bool passageMover = target != null && target.MarchEnabled && !target.MeleeLatched &&
                        target.Travel.sqrMagnitude > 0.1f;
                    // Group IDs are scoped with the constant 2 before they reach
                    // FriendlyBodyPassageRelief, and the same scoped ID is used when that state is
                    // cleared.
                    plan.PassageMembers.Add(new FriendlyBodyPassageRelief.MemberSample
                    {
                        Key = member.Key,
                        GroupId = FriendlyBodyPassageRelief.ScopedGroupId(2, member.GroupId),
                        Unit = member.Unit,
                        Position = member.Rig == null ? UnitPosition(member.Unit) : member.Rig.Position,
                        Home = member.SlotPosition,
                        EligibleSlotMover = controllable && passageMover,
                        Engaged = target != null && target.MeleeLatched
                    });
                }

                // Groups that no longer have two occupied slots lose all yield and passage state.
                foreach (KeyValuePair<int, VacancyPlan> kv in _vacancyPlans)
                {
                    if (!_multiSlotGroups.Contains(kv.Key))
                    {
                        kv.Value.ActiveYields.Clear();
                        kv.Value.YieldSince.Clear();
                        kv.Value.YieldSides.Clear();
                        kv.Value.Offsets.Clear();
                        kv.Value.ScanCursor = 0;
                        FriendlyBodyPassageRelief.ClearForFormation(
                            FriendlyBodyPassageRelief.ScopedGroupId(2, kv.Key), Time.time);
                        continue;
                    }

                    // The numeric arguments pass straight through. The resolver writes yields,
                    // timestamps, sides and offsets into the plan's dictionaries in place and
                    // advances the scan cursor by reference.
                    FormationVacancyHandoff.Resolve(
                        kv.Value.Members,
                        kv.Value.ActiveYields,
                        kv.Value.YieldSince,
                        kv.Value.YieldSides,
                        kv.Value.Offsets,
                        ref kv.Value.ScanCursor,
                        CohesionSlack,
                        0.85f,
                        ColumnSpacing,
                        SingleRankShoulderPitch,
                        0.72f,
                        0.42f,
                        Time.time);
                    FriendlyBodyPassageRelief.Update(
                        FriendlyBodyPassageRelief.ScopedGroupId(2, kv.Key),
                        kv.Value.PassageMembers, kv.Value.ActiveYields, Time.time, true);
                }
            }

            // Velocity throttle consumes the shared active plan every fixed step.
            foreach (TestudoMember member in _members)
            {
                // ApplyDecisions resets CohesionSlotPosition every step, so this addition never
                // accumulates across steps.
                if (_vacancyPlans.TryGetValue(member.GroupId, out VacancyPlan plan) &&
                    plan.Offsets.TryGetValue(member.Key, out Vector3 offset))
                {
                    member.CohesionSlotPosition += offset;
                }
            }
        }

        /// <summary>
        /// A yield counts only when its offset exceeds 0.1 m (0.01 squared).
        /// </summary>
        private bool HasYieldOffset(TestudoMember member)
        {
            if (member == null)
            {
                return false;
            }

            return _vacancyPlans.TryGetValue(member.GroupId, out VacancyPlan plan) &&
                plan.Offsets.TryGetValue(member.Key, out Vector3 offset) && offset.sqrMagnitude > 0.01f;
        }
        /// <summary>
        /// Starts control for a battle. It resets all state, takes the roster once, and builds the
        /// layout immediately if at least two eligible live candidates exist; otherwise
        /// TryCaptureSettledRoster retries later. A second call during the same battle does
        /// nothing.
        /// </summary>
        private void BeginBattle()
        {
            if (!IsEnabledSandboxBattle())
            {
                return;
            }

            if (_battleActive)
            {
                return;
            }

            Reset("battle snapshot");
            _battleActive = true;
            _hopliteOptionWasEnabled = ArcherVolley.ArcherConfig.HopliteTestudoEnabled;
            _rosterStableSince = Time.time;
            SyncRoster();
            // Layout members use each member's deployment position and facing captured at binding,
            // not the current pose.
            List<FormationLayout.Member> layoutMembers = _members
                .Where(IsUsableCandidate)
                .Select(ToLayoutMember)
                .ToList();
            if (layoutMembers.Count(member => member.Eligible && member.Alive) >= 2)
            {
                _layout = FormationLayout.CreateDeploymentWithFrontPairSpacing(
                    layoutMembers, ColumnSpacing, FrontPairSpacing, RankSpacing,
                    RecruitmentRadius, GroupingBand, DefaultOneHandedMarchPaceFloor);
                InvalidateSlotColumnPitchCache();
                // After the build, every derived index is rebuilt from the new layout: original
                // groups for death lookup, multi-slot groups, the roster signature and the hoplite
                // indexes.
                FormationGridMath.ApplySingleRankPitch(_layout, ColumnSpacing, SingleRankShoulderPitch);
                CaptureOriginalGroups();
                CacheMultiSlotGroups();
                // Example: keys 5, 1 and 3 give "1,3,5". Sorting makes the signature independent
                // of member order.
                _rosterSignature = string.Join(",", layoutMembers.Select(member => member.Key).OrderBy(key => key).Select(key => key.ToString()).ToArray());
                IndexHopliteGroups();
                if (_log != null)
                {
                    _log.LogInfo("Testudo captured the complete battle-start Shield Bearer deployment immediately; each column will gather and form a measured roof before marching.");
                }
            }
        }

        /// <summary>
        /// Builds the layout later when BeginBattle could not. The usable-candidate signature must
        /// stay unchanged for 0.9 s before a layout is attempted, and any change restarts that
        /// wait.
        /// </summary>
        private void TryCaptureSettledRoster()
        {
            if (_layout != null || !_battleActive)
            {
                return;
            }

            string signature = string.Join(",", _members
                .Where(IsUsableCandidate)
                .Select(member => member.Key)
                .OrderBy(key => key)
                .Select(key => key.ToString())
                .ToArray());
            if (!string.Equals(signature, _rosterSignature, StringComparison.Ordinal))
            {
                _rosterSignature = signature;
                _rosterStableSince = Time.time;
                return;
            }

            // ReassignGraceSeconds (0.9 s) doubles as the settle time.
            if (Time.time - _rosterStableSince < ReassignGraceSeconds)
            {
                return;
            }

            List<FormationLayout.Member> members = _members
                .Where(IsUsableCandidate)
                .Select(ToLayoutMember)
                .ToList();
            if (members.Count(member => member.Eligible && member.Alive) >= 2)
            {
                _layout = FormationLayout.CreateDeploymentWithFrontPairSpacing(
                    members, ColumnSpacing, FrontPairSpacing, RankSpacing,
                    RecruitmentRadius, GroupingBand, DefaultOneHandedMarchPaceFloor);
                InvalidateSlotColumnPitchCache();
                FormationGridMath.ApplySingleRankPitch(_layout, ColumnSpacing, SingleRankShoulderPitch);
                CaptureOriginalGroups();
                CacheMultiSlotGroups();
                IndexHopliteGroups();
                return;
            }

            // Only a lone candidate is reported, and only once; zero candidates stay silent.
            if (members.Count == 1 && !_singleMemberLogged && _log != null)
            {
                _singleMemberLogged = true;
                _log.LogInfo("Testudo is active in local Sandbox, but the single Shield Bearer has no aligned partner and will keep native behavior.");
            }
        }

        /// <summary>
        /// A group counts as multi-slot when at least two of its slots are occupied; empty seats do
        /// not count.
        /// </summary>
        private void CacheMultiSlotGroups()
        {
            _multiSlotGroups.Clear();
            if (_layout == null)
            {
                return;
            }

            foreach (IGrouping<int, FormationLayout.Slot> group in _layout.Slots.GroupBy(slot => slot.GroupId))
            {
                if (group.Count(s => s.MemberKey >= 0) >= 2)
                {
                    _multiSlotGroups.Add(group.Key);
                }
            }
        }

        /// <summary>
        /// Matches members to the current roster. It removes members whose unit is gone or no
        /// longer qualifies, assigns keys and rigs to new units in a repeatable order, and
        /// refreshes the kind flags and rigs of existing members.
        /// </summary>
        private void SyncRoster()
        {
            // The orders roster supplies the active units; outside it, scan the scene.
            IList<Unit> roster = ArcherVolley.BattleOrders.Active
                ? ArcherVolley.BattleOrders.Units
                : (IList<Unit>)FindObjectsOfType<Unit>();
            _rosterSnapshot = roster;
            // Active units must be non-null, active in the hierarchy and of one of the three
            // shield kinds.
            HashSet<Unit> active = new HashSet<Unit>(roster.Where(unit => unit != null && unit.gameObject.activeInHierarchy && IsTestudoUnit(unit)));
            // Iterates a copy because members are removed from the list during the loop.
            TestudoMember[] snapshot = _members.ToArray();
            for (int i = 0; i < snapshot.Length; i++)
            {
                TestudoMember member = snapshot[i];
                if (member.Unit == null || !active.Contains(member.Unit))
                {
                    // A unit that vanished because it died still flags its group for refill before
                    // its member is dropped.
                    if (member.Unit != null && IsConfirmedDeath(member.Unit))
                    {
                        NotifyConfirmedUnitDeath(member.Unit);
                    }
                    Release(member, "unit removed");
                    if (member.Unit != null)
                    {
                        CasualtyRefillCatchup.Clear(member.Unit.GetInstanceID());
                    }
                    if (member.Rig != null)
                    {
                        member.Rig.Dispose();
                    }
                    _members.Remove(member);
                    _byKey.Remove(member.Key);
                    // The cast to object lets a destroyed Unit, which compares equal to null
                    // through Unity's overloaded operator, still have its key removed.
                    if ((object)member.Unit != null)
                    {
                        _unitKeys.Remove(member.Unit);
                    }
                }
            }

            // Counts how many active units share each RuntimeIndex.
            IReadOnlyDictionary<int, int> runtimeCounts = active
                .GroupBy(unit => unit.RuntimeIndex)
                .ToDictionary(group => group.Key, group => group.Count());
            // Key order: units with a unique RuntimeIndex come first, by that index. Units sharing
            // an index go last, ordered by team, position and instance ID, so the same deployment
            // always gets the same keys.
            foreach (Unit unit in active
                .OrderBy(unit => runtimeCounts[unit.RuntimeIndex] == 1 ? unit.RuntimeIndex : int.MaxValue)
                .ThenBy(unit => (int)unit.Team)
                .ThenBy(unit => UnitPosition(unit).x)
                .ThenBy(unit => UnitPosition(unit).y)
                .ThenBy(unit => UnitPosition(unit).z)
                .ThenBy(unit => unit.GetInstanceID()))
            {
                // A key is assigned once per Unit reference and kept until Reset.
                if (!_unitKeys.TryGetValue(unit, out int key))
                {
                    key = _nextUnitKey++;
                    _unitKeys.Add(unit, key);
                }

                // An existing member counts only if it is still bound to this same Unit.
                TestudoMember member = _byKey.TryGetValue(key, out TestudoMember existing) && existing != null && existing.Unit == unit
                    ? existing : null;
                if (member == null)
                {
                    // TABS can reuse a managed Unit reference and native rig for a later
                    // soldier. Rebind that member from scratch instead of inheriting stale
                    // runtime validity, casualty, or facing state.
                    ShieldRig rig;
                    bool ancientTowerShield = ShieldRig.HasAncientTowerShield(unit);
                    bool hoplite = !ancientTowerShield && ShieldRig.IsHoplite(unit);
                    bool vikingBrawler = !ancientTowerShield && IsVikingBrawler(unit);
                    CreateRigForMember(unit, ancientTowerShield, hoplite, vikingBrawler, out rig);
                    // A new member is created only when the key is not already in use.
                    if (!_byKey.ContainsKey(key))
                    {
                        TestudoMember created = new TestudoMember
                        {
                            Key = key,
                            Unit = unit,
                            Rig = rig,
                            Hoplite = hoplite,
                            VikingBrawler = vikingBrawler,
                            AncientTowerShield = ancientTowerShield,
                            HipBody = unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>(),
                            DeploymentPosition = UnitPosition(unit),
                            DeploymentForward = CharacterFacing(unit)
                        };
                        // A unit whose rig could not be built still becomes a member, and its
                        // missing-rig timer starts now.
                        if (rig == null)
                        {
                            created.RigMissingSince = Time.time;
                        }
                        _members.Add(created);
                        _byKey.Add(key, created);
                    }
                    else if (rig != null)
                    {
                        // Never replace the bound member or orphan the newly created rig.
                        rig.Dispose();
                    }
                    continue;
                }
                if (member.Rig != null)
                {
                    // Keep only invalid-path prevention refreshed; all normal motion remains native.
                    member.Rig.MaintainHoldingStrength();
                }
                // Kind flags are recomputed on every scan. A change of kind, or a tower-shield
                // bearer no longer holding its weapon, drops the rig so it is rebuilt for the new
                // kind below.
                bool currentAncientTowerShield = ShieldRig.HasAncientTowerShield(unit);
                bool currentHoplite = !currentAncientTowerShield && ShieldRig.IsHoplite(unit);
                bool currentVikingBrawler = !currentAncientTowerShield && IsVikingBrawler(unit);
                if (member.Rig != null && (member.AncientTowerShield != currentAncientTowerShield ||
                        member.Hoplite != currentHoplite || member.VikingBrawler != currentVikingBrawler ||
                        (member.AncientTowerShield && !member.Rig.IsCurrentWeaponEquipped)))
                {
                    Release(member, "shield item or hand changed");
                    member.Rig.Dispose();
                    member.Rig = null;
                }
                member.AncientTowerShield = currentAncientTowerShield;
                member.Hoplite = currentHoplite;
                member.VikingBrawler = currentVikingBrawler;
                // After 0.4 s without a shield the rig is disposed. The rebuild below may succeed
                // at once if a shield is present again.
                if (member.Rig != null && !member.Rig.HasShield && member.InvalidRigSince >= 0f &&
                    Time.time - member.InvalidRigSince >= LostShieldGrace)
                {
                    Release(member, "shield lost");
                    member.Rig.Dispose();
                    member.Rig = null;
                    member.RigMissingSince = Time.time;
                }
                // Any member without a rig tries a rebuild on every scan.
                if (member.Rig == null && CreateRigForMember(
                    unit, member.AncientTowerShield, member.Hoplite, member.VikingBrawler, out ShieldRig rebuilt) &&
                    rebuilt != null)
                {
                    member.Rig = rebuilt;
                    member.RigMissingSince = -1f;
                }
            }
        }
        /// <summary>
        /// With the hoplite option on, enrols each unseated one-handed guard. It joins the existing
        /// wave for its team and formation if there is one; otherwise a new wave is built from
        /// every unseated guard of that team and formation.
        /// </summary>
        private void SyncHopliteLayout()
        {
            if (_layout == null)
            {
                return;
            }

            if (!ArcherVolley.ArcherConfig.HopliteTestudoEnabled)
            {
                return;
            }

            foreach (TestudoMember member in _members)
            {
                if (member == null || !IsOptionalOneHandedGuard(member) || !IsUsableCandidate(member) ||
                    member.SlotId >= 0 || _hopliteEnrolledKeys.Contains(member.Key))
                {
                    continue;
                }

                // Guards outside an orders formation are not enrolled.
                int deploymentGroup = ArcherVolley.BattleOrders.FormationId(member.Unit);
                if (deploymentGroup < 0)
                {
                    continue;
                }

                string canonicalKey = HopliteCanonicalKey(member.Unit.Team, deploymentGroup);
                if (_hopliteGroupByCanonicalKey.TryGetValue(canonicalKey, out int existingGroupId))
                {
                    if (AppendHopliteVacancy(member, existingGroupId))
                    {
                        _hopliteEnrolledKeys.Add(member.Key);
                    }
                    continue;
                }

                List<FormationLayout.Member> members = _members
                    .Where(candidate => candidate != null && IsOptionalOneHandedGuard(candidate) &&
                        IsUsableCandidate(candidate) &&
                        candidate.SlotId < 0 && !_hopliteEnrolledKeys.Contains(candidate.Key) &&
                        candidate.Unit.Team == member.Unit.Team &&
                        ArcherVolley.BattleOrders.FormationId(candidate.Unit) == deploymentGroup)
                    .Select(ToLayoutMember)
                    .ToList();
                if (members.Count == 0)
                {
                    continue;
                }

                // After this call the canonical key maps to the new wave and its members are
                // enrolled, so later guards of the same formation in this loop take the vacancy
                // path.
                AppendHopliteGroup(members, canonicalKey);
            }
        }

        /// <summary>
        /// Releases every one-handed shield member and forces a neighbour refresh; layout slots are
        /// not changed here.
        /// </summary>
        private void RemoveHopliteSlots()
        {
            if (_layout == null)
            {
                return;
            }

            foreach (TestudoMember member in _members)
            {
                if (!IsOneHandedShield(member))
                {
                    continue;
                }

                // Disabling the current wave returns every one-handed guard to native,
                // including a visibly staggered frontline whose peer has not died.
                Release(member, "staggered shield wall/testudo disabled or roster changed");
            }

            // Clear transient adjacent-bond caches before the next reconciliation so
            // a releasing one-hand guard cannot continue borrowing an older roster.
            _sideNeighborsDirty = true;
        }

        /// <summary>
        /// Rebuilds the three hoplite indexes from the slots held by optional one-handed guards.
        /// With the option off, or without a layout, the indexes stay empty.
        /// </summary>
        private void IndexHopliteGroups()
        {
            _hopliteEnrolledKeys.Clear();
            _hopliteGroupIds.Clear();
            _hopliteGroupByCanonicalKey.Clear();
            if (_layout == null || !ArcherVolley.ArcherConfig.HopliteTestudoEnabled)
            {
                return;
            }

            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                TestudoMember member;
                if (!_byKey.TryGetValue(slot.MemberKey, out member) || member == null ||
                    !IsOptionalOneHandedGuard(member) || member.Unit == null)
                {
                    continue;
                }

                int deploymentGroup = ArcherVolley.BattleOrders.FormationId(member.Unit);
                if (deploymentGroup < 0)
                {
                    continue;
                }

                _hopliteEnrolledKeys.Add(member.Key);
                _hopliteGroupIds.Add(slot.GroupId);
                _hopliteGroupByCanonicalKey[HopliteCanonicalKey(member.Unit.Team, deploymentGroup)] = slot.GroupId;
            }
        }

        /// <summary>
        /// Builds a separate layout for the new wave, then appends its slots and frames with slot
        /// and group IDs shifted past the largest existing ones so nothing collides.
        /// </summary>
        private void AppendHopliteGroup(IList<FormationLayout.Member> members, string canonicalKey)
        {
            InvalidateSlotColumnPitchCache();
            FormationLayout.Layout wave = FormationLayout.CreateDeploymentWithFrontPairSpacing(
                members, ColumnSpacing, FrontPairSpacing, RankSpacing, RecruitmentRadius,
                GroupingBand, DefaultOneHandedMarchPaceFloor);
            FormationGridMath.ApplySingleRankPitch(wave, ColumnSpacing, SingleRankShoulderPitch);
            // The runtime layout is native-slot indexed, so these offsets must be
            // derived from the existing one-hand slots rather than construction
            // order. A later add/death remains self-indexed automatically.
            int slotOffset = _layout.Slots.Count == 0 ? 0 : _layout.Slots.Max(slot => slot.Id) + 1;
            int groupOffset = _layout.GroupFrames.Count == 0 ? 0 : _layout.GroupFrames.Keys.Max() + 1;
            foreach (FormationLayout.Slot slot in wave.Slots)
            {
                int groupId = slot.GroupId + groupOffset;
                _layout.Slots.Add(new FormationLayout.Slot
                {
                    Id = slot.Id + slotOffset,
                    Team = slot.Team,
                    GroupId = groupId,
                    DeploymentGroup = slot.DeploymentGroup,
                    Column = slot.Column,
                    Row = slot.Row,
                    PoseVariant = slot.PoseVariant,
                    Forward = slot.Forward,
                    DeployPosition = slot.DeployPosition,
                    LocalPosition = slot.LocalPosition,
                    CohesionLateral = slot.CohesionLateral,
                    MemberKey = slot.MemberKey,
                    OriginalMemberKey = slot.OriginalMemberKey,
                    FrontSlotId = slot.FrontSlotId < 0 ? -1 : slot.FrontSlotId + slotOffset,
                    RearSlotId = slot.RearSlotId < 0 ? -1 : slot.RearSlotId + slotOffset
                });
                TestudoMember enrolled;
                if (_byKey.TryGetValue(slot.MemberKey, out enrolled) && enrolled != null)
                {
                    _hopliteEnrolledKeys.Add(enrolled.Key);
                }
                _hopliteGroupIds.Add(groupId);
                _hopliteGroupByCanonicalKey[canonicalKey] = groupId;
            }

            // A later add must add rather than inherit a vacant row from a past death.
            CaptureOriginalGroups();
            // Frames are copied into new objects rather than shared with the wave layout.
            foreach (KeyValuePair<int, FormationLayout.GroupFrame> frame in wave.GroupFrames)
            {
                _layout.GroupFrames[frame.Key + groupOffset] = new FormationLayout.GroupFrame
                {
                    Anchor = frame.Value.Anchor,
                    Heading = frame.Value.Heading,
                    RuntimeOwned = frame.Value.RuntimeOwned
                };
            }
            // A later Viking add can convert its newly eligible wave from a single body to a
            // multi-slot staggered wall. Refresh the fallback cache immediately; normal
            // reconciliation expects this small cache to already contain the converted ID.
            foreach (IGrouping<int, FormationLayout.Slot> waveGroup in _layout.Slots
                .Where(slot => _hopliteGroupIds.Contains(slot.GroupId))
                .GroupBy(slot => slot.GroupId))
            {
                if (waveGroup.Count(slot => slot.MemberKey >= 0) >= 2)
                {
                    _multiSlotGroups.Add(waveGroup.Key);
                }
            }
            _sideNeighborsDirty = true;
        }

        /// <summary>
        /// Adds one seat for a late guard to an existing wave through AppendRearSeat. On false, the
        /// guard stays unenrolled and is retried on the next scan.
        /// </summary>
        private bool AppendHopliteVacancy(TestudoMember member, int groupId)
        {
            if (member == null || member.Unit == null || _layout == null)
            {
                return false;
            }

            InvalidateSlotColumnPitchCache();
            // A late one-handed guard never shifts an older wave. Runtime recruitment fills a
            // genuine rank-0 vacancy first and otherwise extends the existing staggered rank.
            FormationLayout.Slot seat = FormationLayout.AppendRearSeat(
                _layout, groupId, -1, member.Key, ColumnSpacing, RankSpacing, FrontPairSpacing);
            if (seat == null)
            {
                return false;
            }
            _sideNeighborsDirty = true;
            return true;
        }

        /// <summary>
        /// Example: team 1 and formation 4 give "1:4".
        /// </summary>
        private static string HopliteCanonicalKey(Team team, int formationId)
        {
            return ((int)team).ToString() + ":" + formationId.ToString();
        }

        /// <summary>
        /// Groups the layout's slots per group in row and column order, then advances each group's
        /// shared state. The steps are centroid and anchor set-up, enemy choice and heading, melee
        /// latch, march pace, roof readiness, march enabling, the startup hold, and the anchor step
        /// toward contact.
        /// </summary>
        private void PrepareGroups()
        {
            _preparedGroups.Clear();
            // Keep live trackers across partial snapshots. A cohesion grace expiry must not reset
            // its member-centroid frame while another rank still has live bodies in the group.
            foreach (PreparedGroup group in _preparedGroupsById.Values)
            {
                group.Slots.Clear();
                group.OrderedSlots.Clear();
            }

            // A group joins the working list when it gets its first slot this step, so groups
            // appear in the order of their first slot.
            for (int i = 0; i < _layout.Slots.Count; i++)
            {
                FormationLayout.Slot slot = _layout.Slots[i];
                if (!_preparedGroupsById.TryGetValue(slot.GroupId, out PreparedGroup group))
                {
                    group = new PreparedGroup { GroupId = slot.GroupId };
                    _preparedGroupsById.Add(slot.GroupId, group);
                }

                if (group.Slots.Count == 0)
                {
                    _preparedGroups.Add(group);
                }

                group.Slots.Add(slot);
                group.OrderedSlots.Add(new PreparedSlot { Slot = slot, Order = i });
            }

            // Sorting OrderedSlots and copying back leaves Slots in row, column, layout-index
            // order; later code takes team and fallback facing from slots[0].
            foreach (PreparedGroup group in _preparedGroups)
            {
                group.OrderedSlots.Sort(PreparedSlotOrder);
                List<FormationLayout.Slot> slots = group.Slots;
                for (int i = 0; i < group.OrderedSlots.Count; i++)
                {
                    slots[i] = group.OrderedSlots[i].Slot;
                }

                bool defaultOneHandedMarch = IsDefaultOneHandedMarchGroup(slots);
                _groupTargets.TryGetValue(group.GroupId, out GroupTarget target);
                // A new group records its creation time, which starts the 4 s roof-hold limit.
                GroupTarget state = target ?? new GroupTarget { CreatedAt = Time.time };
                if (state.AssemblyStartedAt < 0f)
                {
                    // Tracks even one-body holdovers, whose pre-transfer rank-1 bodies must
                    // also keep their roof until their own monotonic handoff finishes.
                    state.AssemblyStartedAt = Time.time;
                }
                state.Center = Vector3.zero;
                int liveMembers = 0;
                Vector3 visualAnchorSum = Vector3.zero;
                // Only live, stable members count toward the centroid and toward the anchor
                // estimate, which subtracts each slot's local offset from the body's position.
                foreach (FormationLayout.Slot slot in slots)
                {
                    TestudoMember member;
                    if (_byKey.TryGetValue(slot.MemberKey, out member) && IsLive(member.Unit) && !_unstableKeys.Contains(member.Key))
                    {
                        Vector3 livePosition = member.Rig == null ? UnitPosition(member.Unit) : member.Rig.Position;
                        state.Center += livePosition;
                        FormationLayout.GroupFrame groupFrame;
                        if (_layout.GroupFrames.TryGetValue(group.GroupId, out groupFrame))
                        {
                            Vector3 lateral = Vector3.Cross(Vector3.up, groupFrame.Heading).normalized;
                            visualAnchorSum += livePosition - lateral * slot.LocalPosition.x -
                                groupFrame.Heading * slot.LocalPosition.z;
                        }
                        liveMembers++;
                    }
                }

                if (slots.Count >= 1)
                {
                    if (liveMembers > 0)
                    {
                        state.Center /= liveMembers;
                        // Heading is seeded once, from the layout frame or else the first slot's
                        // facing, while it is still unset.
                        if (state.Heading.sqrMagnitude < 0.5f)
                        {
                            FormationLayout.GroupFrame initialFrame;
                            state.Heading = _layout.GroupFrames.TryGetValue(group.GroupId, out initialFrame)
                                ? initialFrame.Heading : slots[0].Forward;
                        }
                        if (!state.FrameInitialized)
                        {
                            // Migration only; the existing virtual anchor is preserved.
                            FormationLayout.GroupFrame migratedFrame;
                            state.Anchor = _layout.GroupFrames.TryGetValue(group.GroupId, out migratedFrame)
                                ? migratedFrame.Anchor : visualAnchorSum / liveMembers;
                            state.FrameInitialized = true;
                        }
                    }

                    state.LiveCount = liveMembers;
                    if (liveMembers > 0)
                    {
                        // Threat acquisition may fail independently of latch maintenance. A
                        // missing enemy cannot lower a group that has already physically latched.
                        bool headingLocked = false;
                        Team ownTeam = (Team)slots[0].Team;
                        // A cached enemy that has died or changed sides forces an immediate
                        // rescan; otherwise rescans happen every 0.14 s.
                        bool cachedEnemyInvalid = (object)state.Enemy != null && (!IsLive(state.Enemy) || state.Enemy.Team == ownTeam);
                        if (cachedEnemyInvalid || Time.time >= state.NextEnemyScanAt)
                        {
                            state.Enemy = FindNearestEnemy(ownTeam, state.Center);
                            state.NextEnemyScanAt = Time.time + EnemyScanInterval;
                        }
                        Unit enemy = state.Enemy;
                        if (enemy != null)
                        {
                            Vector3 toEnemy = UnitPosition(enemy) - state.Center;
                            toEnemy.y = 0f;
                            // Heading counts as locked when the enemy lies within about 14 degrees
                            // of it (cosine 0.97), or is practically on top of the centre.
                            headingLocked = toEnemy.sqrMagnitude <= 0.01f ||
                                Vector3.Dot(state.Heading.normalized, toEnemy.normalized) >= 0.97f;
                            if (toEnemy.sqrMagnitude > 0.01f && !state.MeleeLatched)
                            {
                                // Heading remains continuous and rate-limited during convergence.
                                state.Heading = Vector3.RotateTowards(
                                    state.Heading, toEnemy.normalized, TurnDegreesPerSecond * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f).normalized;
                            }
                            // Travel follows the heading only when the enemy lies within about 44
                            // degrees of it (cosine 0.72) and the group is not latched. At a wider
                            // angle the block keeps turning in place.
                            Vector3 alignedEnemy = toEnemy.sqrMagnitude > 0.01f ? toEnemy.normalized : Vector3.zero;
                            state.Travel = !state.MeleeLatched &&
                                Vector3.Dot(state.Heading, alignedEnemy) >= 0.72f
                                ? state.Heading
                                : Vector3.zero;

                            // Physical enemy contact latches the shared melee state.
                            UpdateMeleeState(state, slots, enemy);
                        }
                        else
                        {
                            state.Travel = Vector3.zero;
                            UpdateMeleeState(state, slots, null);
                        }

                        // Pace is sampled twice: over all marchers, and over coherent marchers,
                        // which leave out refill movers, bodies awaiting impact and yielding
                        // bodies.
                        float worstLag = 0f;
                        int marchingMembers = 0, marchingNearHome = 0;
                        float worstCoherentLag = 0f;
                        int coherentMarchers = 0, coherentNearHome = 0;
                        bool manualHold = false;
                        bool refillActive = false;
                        foreach (FormationLayout.Slot slot in slots)
                        {
                            TestudoMember member;
                            // Reserved seats and unstable, rig-less, dead, ineligible, possessed
                            // or remotely controlled bodies are left out of the pace. A manual
                            // order instead marks the group as on hold.
                            if (slot.FarRallyReservation ||
                                !_byKey.TryGetValue(slot.MemberKey, out member) || _unstableKeys.Contains(member.Key) ||
                                member.Rig == null || !IsLive(member.Unit) || !member.Rig.IsEligible ||
                                IsPossessed(member.Unit) || member.Unit.IsRemotelyControlled)
                            {
                                continue;
                            }
                            if (ArcherVolley.BattleOrders.HasManualOrder(member.Unit))
                            {
                                manualHold = true;
                                continue;
                            }

                            Vector3 plannedSlot = GetCohesionSlotWorld(
                                slot, state.Anchor, state.Heading);
                            // Lag is the horizontal distance from the planned seat. For a yielding
                            // body it is the smaller of the distances to the seat and to the
                            // offset seat.
                            float measuredLag = (float)Math.Sqrt(
                                HorizontalSquared(plannedSlot, UnitPosition(member.Unit)));
                            // A body yielding for a vacancy may stand on either side of its temporary seat.
                            Vector3 activeVacancyOffset;
                            if (_vacancyPlans.TryGetValue(group.GroupId, out VacancyPlan activeVacancyPlan) &&
                                activeVacancyPlan.Offsets.TryGetValue(member.Key, out activeVacancyOffset))
                            {
                                measuredLag = Mathf.Min(measuredLag, (float)Math.Sqrt(
                                    HorizontalSquared(plannedSlot + activeVacancyOffset, UnitPosition(member.Unit))));
                            }
                            marchingMembers++;
                            if (measuredLag <= DepthTolerance)
                            {
                                marchingNearHome++;
                            }
                            worstLag = Mathf.Max(worstLag, measuredLag);

                            // Refill movers, pending impacts and yielding bodies are not coherent marchers.
                            int instanceId = member.Unit.GetInstanceID();
                            bool refillMoving = CasualtyRefillCatchup.IsActive(instanceId, Time.time);
                            bool displaced = refillMoving ||
                                CasualtyRefillCatchup.IsImpactPending(instanceId, Time.time) ||
                                HasYieldOffset(member);
                            if (refillMoving && IsTestudoRefillMember(member))
                            {
                                refillActive = true;
                            }
                            if (!displaced)
                            {
                                coherentMarchers++;
                                worstCoherentLag = Mathf.Max(worstCoherentLag, measuredLag);
                                if (measuredLag <= DepthTolerance)
                                {
                                    coherentNearHome++;
                                }
                            }
                        }

                        // Below eight coherent members, the whole marching roster sets the pace.
                        bool coherentFloorAllowed = state.MarchEnabled && !state.MeleeLatched &&
                            state.Travel.sqrMagnitude > 0.1f && headingLocked && !manualHold;
                        state.Pace = PaceForCoherentMajority(
                            coherentMarchers < 8 ? worstLag : worstCoherentLag,
                            coherentMarchers < 8 ? marchingMembers : coherentMarchers,
                            coherentMarchers < 8 ? marchingNearHome : coherentNearHome,
                            coherentFloorAllowed);
                        // While a testudo refill is in progress the pace stays at 0.66 or more as
                        // long as marching is allowed, so the block keeps moving while the mover
                        // catches up.
                        if (refillActive && coherentFloorAllowed)
                        {
                            state.Pace = Mathf.Max(state.Pace, 0.66f);
                        }

                        // Persistent reconciliation measures the same roof state as startup.
                        float roofReadiness = GetPhysicalRoofReadiness(
                            slots, out state.RoofReadyMembers, out state.RoofSupportableMembers);
                        // The roof counts when at least one shield is supportable and 72 % of them
                        // measure ready. Example: 5 of 7 is 0.71 and fails; 6 of 7 is 0.86 and
                        // passes.
                        bool roofQualified = state.RoofSupportableMembers > 0 &&
                            roofReadiness >= StartupRoofReadyFraction;
                        if (roofQualified)
                        {
                            if (state.RoofReadySince < 0f)
                            {
                                state.RoofReadySince = Time.time;
                            }
                        }
                        else
                        {
                            state.RoofReadySince = -1f;
                        }

                        // The qualifying state must persist for 0.15 s.
                        bool roofSettled = roofQualified &&
                            Time.time - state.RoofReadySince >= StartupRoofStableSeconds;
                        // A group with no combat candidate behind the front row has no roof to
                        // wait for.
                        bool outerTestudo = slots.Any(slot => slot.Row > 0 && IsCombatSlotCandidate(slot));
                        // A group qualifies through at least 72% of its supportable measured
                        // members, or after the 4-second roof-hold deadline.
                        bool roofHoldEnded = !outerTestudo || roofSettled || Time.time - state.CreatedAt >= StartupRoofHoldSeconds;
                        // The message fires on the step when marching first turns on, because
                        // MarchEnabled is only ever OR-ed true just below.
                        if (roofHoldEnded && !state.MarchEnabled && _log != null)
                        {
                            _log.LogInfo("Testudo group " + group.GroupId +
                                (roofSettled
                                    ? " formed a stable measured roof (" + state.RoofReadyMembers +
                                        "/" + state.RoofSupportableMembers + " supportable shields); marching enabled."
                                    : " reached bounded roof setup (" + state.RoofReadyMembers + "/" +
                                        state.RoofSupportableMembers + " measured shields); native pace continues " +
                                        "while links retain physical coverage checks."));
                        }
                        state.MarchEnabled |= roofHoldEnded;
                        if (defaultOneHandedMarch)
                        {
                            // Default staggered walls march without waiting for a roof.
                            state.MarchEnabled = true;
                            state.Pace = Mathf.Max(state.Pace, DefaultOneHandedMarchPaceFloor);
                        }
                        if (!state.MarchEnabled)
                        {
                            state.Travel = Vector3.zero;
                            state.Pace = 0f;
                        }

                        // The startup assembly window holds the group in place.
                        if (!defaultOneHandedMarch && !state.AssemblyComplete && !manualHold && !state.MeleeLatched &&
                            Time.time >= state.AssemblyStartedAt &&
                            Time.time - state.AssemblyStartedAt < StartupAssemblyWindow)
                        {
                            // During the first 5 s after assembly starts, a group that is not a
                            // default wall, not on hold and not latched stays put.
                            state.Travel = Vector3.zero;
                            state.Pace = 0f;
                        }

                        // Physical stop distance is authoritative for line contact.
                        float frontContactDistance = GetFrontContactDistance(slots, state);
                        float distanceToContact = ArcherVolley.FormationMarchPace.DistanceToContact(
                            frontContactDistance, MeleeReleaseDistance);
                        if (enemy != null && distanceToContact <= 0f)
                        {
                            state.Travel = Vector3.zero;
                        }
                        // Example: at Pace 1 with a 0.02 s step the anchor moves 1.68 × 0.02 =
                        // 0.0336 m. The step is cut to the remaining contact distance, so the
                        // front never overshoots it.
                        float stepDistance = MarchSpeed * state.Pace * Time.fixedDeltaTime;
                        if (enemy != null && state.MarchEnabled && distanceToContact > 0f &&
                            state.Travel.sqrMagnitude > 0.1f)
                        {
                            state.Anchor += state.Travel * Mathf.Min(stepDistance, distanceToContact);
                        }
                    }
                    else
                    {
                        state.Travel = Vector3.zero;
                    }

                    FormationLayout.GroupFrame currentFrame;
                    if (_layout.GroupFrames.TryGetValue(group.GroupId, out currentFrame))
                    {
                        currentFrame.Anchor = state.Anchor;
                        currentFrame.Heading = state.Heading;
                    }
                    // The target is stored every step; new groups enter the map here.
                    _groupTargets[group.GroupId] = state;
                }
            }

            // Only abandoned wave slices left by a larger death are removed. An enrolled
            // Viking wave keeps neutral empty slots until a later fresh add can fill them.
            _staleGroupIds.Clear();
            // Targets for groups that got no slots this step are collected first and removed after
            // the loop, since a dictionary cannot change while it is being enumerated.
            foreach (int id in _groupTargets.Keys)
            {
                PreparedGroup group;
                if (!_preparedGroupsById.TryGetValue(id, out group) || group.Slots.Count == 0)
                {
                    _staleGroupIds.Add(id);
                }
            }
            foreach (int id in _staleGroupIds)
            {
                _groupTargets.Remove(id);
            }
        }

        // Use the lag-based pace, then raise it toward a coherent floor as an 8+ member
        // testudo nears full cohesion.
        private static float PaceForCoherentMajority(
            float worstLag, int marchers, int nearHome, bool allowCoherentFloor)
        {
            // Example with the floor allowed: 10 marchers with 9 near home give a ratio of 0.9.
            // InverseLerp gives about 0.65 and SmoothStep about 0.82, so the pace is at least
            // 0.82. Below 8 marchers, or below a ratio of 0.75, the lag pace is returned
            // unchanged.
            float lagPace = ArcherVolley.FormationMarchPace.PaceForLag(worstLag);
            if (!allowCoherentFloor || marchers < 8)
            {
                return lagPace;
            }

            float coherentRatio = marchers <= 0 ? 0f : (float)nearHome / marchers;
            if (coherentRatio < 0.75f)
            {
                return lagPace;
            }

            float completeness = Mathf.InverseLerp(0.75f, 0.98f, coherentRatio);
            return Mathf.Max(lagPace, Mathf.SmoothStep(0.66f, 0.88f, completeness));
        }

        // Removed, displaced, fallen, or ineligible occupants do not dilute an otherwise
        // complete roof. Any occupant that still claims one of its required supports must
        // measurably provide its assigned posture.
        private float GetPhysicalRoofReadiness(
            List<FormationLayout.Slot> slots, out int readyMembers, out int supportableMembers)
        {
            // Skips combat seats, front seats with no rear seat, and bodies that are missing,
            // unstable, not live, player-controlled, shieldless, ineligible, broken, knocked down
            // or falling. Front seats must measure upright and rear seats overhead.
            readyMembers = 0;
            supportableMembers = 0;
            foreach (FormationLayout.Slot slot in slots)
            {
                // Combat-front attackers are never a required member of the closed roof being measured.
                if (slot.FrontlineCombat)
                {
                    continue;
                }

                if (slot.Row == 0 && slot.RearSlotId < 0)
                {
                    continue;
                }
                TestudoMember member;
                if (slot.MemberKey < 0 || !_byKey.TryGetValue(slot.MemberKey, out member) || member == null ||
                    _unstableKeys.Contains(member.Key) || !IsLive(member.Unit) || IsPossessed(member.Unit) ||
                    member.Unit.IsRemotelyControlled || member.Rig == null || !member.Rig.HasShield ||
                    !member.Rig.IsEligible || ArcherVolley.BattleOrders.IsBroken(member.Unit) ||
                    IsKnockedDown(member.Unit) || member.Rig.IsFalling)
                {
                    continue;
                }
                // A recovering body counts only while it owns the same upright/overhead request
                // its row requires.
                bool ownedTransientPosture = member.Rig.IsRecoveringFromUngrounded &&
                    member.PoseOwned &&
                    ((slot.Row == 0 && member.Requested == "upright") ||
                     (slot.Row > 0 && member.Requested == "overhead"));
                // An ungrounded body counts only under the recovering rule above.
                if (!member.Rig.IsGrounded && !ownedTransientPosture)
                {
                    continue;
                }

                supportableMembers++;
                bool measuredReady = slot.Row == 0 ? member.Rig.IsUpright : member.Rig.IsOverhead;
                if (measuredReady)
                {
                    readyMembers++;
                }
            }

            // Zero supportable shields yields 0 rather than a division by zero.
            return supportableMembers == 0 ? 0f : (float)readyMembers / supportableMembers;
        }

        /// <summary>
        /// Decides which seated members may keep their seat (SlotStable) and which may be
        /// reattached (CanReattach). It writes into the pooled snapshot entries that Reconcile
        /// reads next and collects unstable keys for the rest of the step.
        /// </summary>
        private void UpdateSlotStability(List<FormationLayout.Member> snapshot)
        {
            _unstableKeys.Clear();
            _memberStateByKey.Clear();
            foreach (FormationLayout.Member member in snapshot)
            {
                _memberStateByKey[member.Key] = member;
            }
            // This first pass sets CanReattach for every member in the snapshot, seated or not.
            foreach (TestudoMember member in _members)
            {
                FormationLayout.Member snapshotState;
                if (!_memberStateByKey.TryGetValue(member.Key, out snapshotState))
                {
                    continue;
                }
                bool knockdown = IsKnockedDown(member.Unit);
                bool fallingTooLong = member.FallingSince >= 0f && Time.time - member.FallingSince >= FallGrace;
                snapshotState.CanReattach = member.Rig != null && member.Rig.IsGrounded && !knockdown && !fallingTooLong &&
                    !ArcherVolley.BattleOrders.IsBroken(member.Unit) && !IsPossessed(member.Unit) && !member.Unit.IsRemotelyControlled;
            }
            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                TestudoMember member;
                FormationLayout.Member snapshotState;
                if (slot.MemberKey < 0 || !_byKey.TryGetValue(slot.MemberKey, out member) ||
                    !_memberStateByKey.TryGetValue(slot.MemberKey, out snapshotState))
                {
                    continue;
                }

                GroupTarget assemblyTarget;
                if (_groupTargets.TryGetValue(slot.GroupId, out assemblyTarget) && assemblyTarget != null &&
                    !assemblyTarget.AssemblyComplete && assemblyTarget.AssemblyStartedAt >= 0f)
                {
                    // Opening transfers are not death repairs. A valid body inside the startup
                    // assembly window remains its assigned member.
                    float transferAge = Time.time - assemblyTarget.AssemblyStartedAt;
                    // Inside the 5 s window, a combat-capable member without manual orders keeps
                    // its seat unconditionally. Default one-handed guards are excluded from this
                    // while the hoplite option is off.
                    if (transferAge < StartupAssemblyWindow &&
                        (!IsOneHandedShield(member) || ArcherVolley.ArcherConfig.HopliteTestudoEnabled) &&
                        !ArcherVolley.BattleOrders.HasManualOrder(member.Unit) && IsCombatCandidate(member))
                    {
                        snapshotState.SlotStable = true;
                        snapshotState.CanReattach = member.Rig != null && member.Rig.IsGrounded &&
                            !ArcherVolley.BattleOrders.IsBroken(member.Unit) && !IsPossessed(member.Unit) &&
                            !member.Unit.IsRemotelyControlled;
                        continue;
                    }
                }

                bool knockdown = IsKnockedDown(member.Unit);
                bool fallingTooLong = member.FallingSince >= 0f && Time.time - member.FallingSince >= FallGrace;
                bool valid = !fallingTooLong;
                // A seat with neither a front nor a rear link skips distance tracking entirely.
                bool ungroupedOneHand = slot.FrontSlotId < 0 && slot.RearSlotId < 0;
                GroupTarget target;
                bool combatSlot = _groupTargets.TryGetValue(slot.GroupId, out target) && target.CombatSlotIds.Contains(slot.Id);
                if (!ungroupedOneHand && valid && !knockdown && member.Rig != null && member.Rig.IsGrounded)
                {
                    GroupTarget groupTarget;
                    FormationLayout.GroupFrame frame;
                    // The reference frame falls back from the group target, to the layout frame,
                    // to the slot's own deployment data.
                    Vector3 anchor = _groupTargets.TryGetValue(slot.GroupId, out groupTarget)
                        ? groupTarget.Anchor
                        : _layout.GroupFrames.TryGetValue(slot.GroupId, out frame)
                            ? frame.Anchor : slot.DeployPosition;
                    Vector3 heading = groupTarget != null ? groupTarget.Heading
                        : _layout.GroupFrames.TryGetValue(slot.GroupId, out frame) ? frame.Heading : slot.Forward;
                    Vector3 offset = GetCohesionSlotWorld(slot, anchor, heading) -
                        member.Rig.Position;
                    offset.y = 0f;
                    float distance = offset.magnitude;
                    if (distance <= ReassignDistance)
                    {
                        member.HasReachedAssignedSlot = true;
                    }

                    // Example: a body 3 m from a non-combat seat that is not moving toward it
                    // becomes unstable after 0.9 s. On a combat seat it would need to be more than
                    // 5.4 m away for 1.5 s.
                    float acceptedDistance = combatSlot ? ReassignDistance + CombatFrontReassignMargin : ReassignDistance;
                    if (FormationGridMath.ShouldTrackDisplacement(member.HasReachedAssignedSlot) &&
                        distance > acceptedDistance)
                    {
                        Vector3 velocity = member.HipBody == null ? Vector3.zero : member.HipBody.GetPointVelocity(member.Rig.Position);
                        velocity.y = 0f; // Fast falling is not evidence of progress toward a new slot.
                        // Progress means horizontal speed above 0.2 m/s in a direction within
                        // about 75 degrees of the seat; it restarts the timer.
                        bool reachingTowardSlot = velocity.sqrMagnitude > 0.04f && Vector3.Dot(velocity.normalized, offset.normalized) > 0.25f;
                        if (reachingTowardSlot)
                        {
                            member.ReassignSince = -1f;
                        }
                        else if (member.ReassignSince < 0f)
                        {
                            member.ReassignSince = Time.time;
                        }
                        else if (Time.time - member.ReassignSince >= (combatSlot ? CombatFrontReassignGraceSeconds : ReassignGraceSeconds))
                        {
                            valid = false;
                        }
                    }
                    else
                    {
                        member.ReassignSince = -1f;
                    }

                    float breakawayDistance = combatSlot ? CombatFrontBreakawayDistance : BreakawayDistance;
                    if (member.HasReachedAssignedSlot && distance > breakawayDistance)
                    {
                        if (member.BreakawaySince < 0f)
                        {
                            member.BreakawaySince = Time.time;
                        }
                        else if (Time.time - member.BreakawaySince >= BreakawayGraceSeconds)
                        {
                            valid = false;
                        }
                    }
                    else
                    {
                        member.BreakawaySince = -1f;
                    }
                }
                else if (!fallingTooLong)
                {
                    // A body that was not tracked has both timers cleared, unless its fall grace
                    // has already run out.
                    member.ReassignSince = -1f;
                    member.BreakawaySince = -1f;
                }

                // Unstable members are excluded from the centroid, pace, roof and combat checks
                // for the rest of the step through _unstableKeys.
                snapshotState.SlotStable = valid;
                snapshotState.CanReattach = member.Rig != null && member.Rig.IsGrounded && !knockdown && !fallingTooLong &&
                    !ArcherVolley.BattleOrders.IsBroken(member.Unit) && !IsPossessed(member.Unit) && !member.Unit.IsRemotelyControlled;
                if (!valid)
                {
                    _unstableKeys.Add(member.Key);
                }
            }
        }

        /// <summary>
        /// Maintains a group's melee latch. A latched group unlatches only after contact has stayed
        /// outside the hysteresis band for the unlatch delay, and an unlatched group latches when
        /// any file's lead combat body comes within 1.6 m of the enemy. While latched, each column
        /// keeps one combat seat.
        /// </summary>
        private void UpdateMeleeState(
            GroupTarget target,
            List<FormationLayout.Slot> slots,
            Unit enemy)
        {
            if (target.MeleeLatched)
            {
                // The shared state machine takes the same shell side and center with it.
                if (ArcherVolley.FormationMarchPace.IsWithinContactHysteresis(
                    GetPhysicalFrontContactDistance(slots, enemy)))
                {
                    target.NoContactSince = -1f;
                }
                else if (target.NoContactSince < 0f)
                {
                    target.NoContactSince = Time.time;
                }
                else if (ArcherVolley.FormationMarchPace.HasContactUnlatchDelayElapsed(
                    target.NoContactSince, Time.time))
                {
                    target.MeleeLatched = false;
                    target.NoContactSince = -1f;
                    target.CombatSlotIds.Clear();
                }
            }
            else if (enemy != null)
            {
                // The leading combat-capable body of any file in contact range engages the testudo.
                foreach (IGrouping<int, FormationLayout.Slot> file in slots.GroupBy(slot => slot.Column))
                {
                    // FirstOrDefault with the candidate test picks the lowest-row combat candidate
                    // of the file.
                    FormationLayout.Slot leadSlot = file.OrderBy(slot => slot.Row)
                        .FirstOrDefault(IsCombatSlotCandidate);
                    TestudoMember leadMember;
                    if (leadSlot == null || !_byKey.TryGetValue(leadSlot.MemberKey, out leadMember) ||
                        HorizontalSquared(UnitPosition(enemy), leadMember.Rig.Position) > MeleeReleaseDistance * MeleeReleaseDistance)
                    {
                        continue;
                    }

                    target.MeleeLatched = true;
                    target.Travel = Vector3.zero;
                    break;
                }
            }

            // Every seat loses its combat flag first, so a seat dropped from the set does not keep
            // it.
            foreach (FormationLayout.Slot slot in slots)
            {
                slot.FrontlineCombat = false;
            }
            if (!target.MeleeLatched)
            {
                return;
            }

            // Retain only bodies that still own operational material.
            target.CombatSlotIds.RemoveWhere(id => !slots.Any(s => s.Id == id && IsCombatSlotCandidate(s)));
            // Each file keeps its existing combat body, otherwise its leading combat-capable body.
            foreach (IGrouping<int, FormationLayout.Slot> fileGroup in slots.GroupBy(slot => slot.Column))
            {
                FormationLayout.Slot exposedRankZero = fileGroup.FirstOrDefault(s =>
                    target.CombatSlotIds.Contains(s.Id) && IsCombatSlotCandidate(s));
                if (exposedRankZero == null)
                {
                    exposedRankZero = fileGroup.OrderBy(s => s.Row)
                        .FirstOrDefault(IsCombatSlotCandidate);
                }
                if (exposedRankZero != null)
                {
                    target.CombatSlotIds.Add(exposedRankZero.Id);
                }
            }

            foreach (FormationLayout.Slot slot in slots)
            {
                slot.FrontlineCombat = target.CombatSlotIds.Contains(slot.Id);
            }
            // A latched group never travels.
            target.Travel = Vector3.zero;
        }

        // Distance from the enemy to the nearest planned front seat of any file.
        private float GetFrontContactDistance(List<FormationLayout.Slot> slots, GroupTarget target)
        {
            // Returns 0 when there is no enemy or no combat-candidate seat.
            if (target == null || target.Enemy == null)
            {
                return 0f;
            }

            Vector3 enemy = UnitPosition(target.Enemy);
            float nearest = float.PositiveInfinity;
            // The scratch map keeps the lowest-row candidate for each column.
            _frontContactScratch.Clear();
            foreach (FormationLayout.Slot s in slots)
            {
                if (IsCombatSlotCandidate(s) &&
                    (!_frontContactScratch.TryGetValue(s.Column, out FormationLayout.Slot existingFront) ||
                        s.Row < existingFront.Row))
                {
                    _frontContactScratch[s.Column] = s;
                }
            }

            foreach (FormationLayout.Slot s in _frontContactScratch.Values)
            {
                Vector3 slotPosition = GetCohesionSlotWorld(s, target.Anchor, target.Heading);
                nearest = Mathf.Min(
                    nearest,
                    (float)Math.Sqrt(HorizontalSquared(slotPosition, enemy)));
            }
            return float.IsInfinity(nearest) ? 0f : nearest;
        }

        /// <summary>
        /// Uses the same front-seat choice as GetFrontContactDistance but measures from the bodies'
        /// rig positions. Returns positive infinity when there is no enemy or no measurable body.
        /// </summary>
        private float GetPhysicalFrontContactDistance(
            List<FormationLayout.Slot> slots, Unit enemy)
        {
            if (enemy == null)
            {
                return float.PositiveInfinity;
            }

            Vector3 enemyPosition = UnitPosition(enemy);
            float nearest = float.PositiveInfinity;
            _frontContactScratch.Clear();
            foreach (FormationLayout.Slot s in slots)
            {
                if (IsCombatSlotCandidate(s) &&
                    (!_frontContactScratch.TryGetValue(s.Column, out FormationLayout.Slot existingFront) ||
                        s.Row < existingFront.Row))
                {
                    _frontContactScratch[s.Column] = s;
                }
            }

            foreach (FormationLayout.Slot s in _frontContactScratch.Values)
            {
                TestudoMember member;
                if (_byKey.TryGetValue(s.MemberKey, out member) && member.Rig != null)
                {
                    nearest = Mathf.Min(nearest, (float)Math.Sqrt(
                        HorizontalSquared(member.Rig.Position, enemyPosition)));
                }
            }
            return nearest;
        }

        private Vector3 GetCohesionSlotWorld(
            FormationLayout.Slot slot, Vector3 anchor, Vector3 heading)
        {
            // Shared helper preserves the translation between the physical collision seat and lateral frame.
            return FormationLayout.GetSlotWorld(slot, anchor, heading);
        }

        /// <summary>
        /// Each fixed step, adds an acceleration to every march-controlled hip body that combines
        /// the group's travel velocity with a correction toward its cohesion seat. Refill movers
        /// instead follow the velocity supplied by CasualtyRefillCatchup.
        /// </summary>
        private void ApplyMarchVelocityFeedback()
        {
            foreach (TestudoMember member in _members)
            {
                GroupTarget target;
                if (!member.MarchControlled || member.HipBody == null ||
                    member.Rig == null || !member.Rig.IsGrounded || !IsCombatCandidate(member) ||
                    ArcherVolley.BattleOrders.HasManualOrder(member.Unit) || member.Unit.IsRemotelyControlled ||
                    !_groupTargets.TryGetValue(member.GroupId, out target) || target == null)
                {
                    continue;
                }

                if (IsTestudoRefillMember(member) &&
                    !CasualtyRefillCatchup.IsActive(member.Unit.GetInstanceID(), Time.time) &&
                    OwnsStartupAssemblyMotor(member.Unit))
                {
                    // The startup motor owns this body; no opposing feedback force.
                    continue;
                }

                bool oneHandedGuard = IsOneHandedShield(member);
                bool defaultHopliteMarch = oneHandedGuard && !ArcherVolley.ArcherConfig.HopliteTestudoEnabled;
                bool holdDefaultHopliteRear = defaultHopliteMarch &&
                    ShouldHoldDefaultOneHandedRear(member, target);
                bool deferHopliteCatchup = member.WallStaggerBlend > 0.001f ||
                    HopliteShieldAimController.IsDefaultWallStaggerActive(member.Unit);
                // A one-handed guard in a latched group is left alone unless it is holding the
                // rear, blending its stagger or refilling.
                if (oneHandedGuard && target.MeleeLatched && !holdDefaultHopliteRear &&
                    !deferHopliteCatchup && !IsCasualtyRefillMover(member))
                {
                    continue;
                }

                // Forward travel and slot correction are combined into one bounded velocity request.
                Vector3 bodyPosition = member.Rig.Position;
                Vector3 error = member.CohesionSlotPosition - bodyPosition;
                error.y = 0f;
                bool yieldActive = HasYieldOffset(member);
                bool oneHandedChase = defaultHopliteMarch;
                // Depth settings ramp with the error when not yielding. Example: with the brake
                // active, an error of 0.25 m uses spring 1.35 and slack 0.5, while 1.4 m or more
                // uses spring 1.8 and slack 0.95.
                bool depthBrakeActive = !oneHandedChase && !target.MeleeLatched;
                float depthAlignment = depthBrakeActive
                    ? Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(0.25f, 1.4f, error.magnitude))
                    : 0f;
                float depthSpring = yieldActive ? CatchupGain
                    : oneHandedChase ? 1.7f
                    : depthBrakeActive
                        ? Mathf.Lerp(1.35f,
                            1.8f, depthAlignment)
                    : 1.1f;
                float depthSlack = yieldActive ? 0.85f
                    : oneHandedChase && target.MeleeLatched ? 0.45f
                    : oneHandedChase ? 1f
                    : depthBrakeActive
                        ? Mathf.Lerp(0.5f, CohesionSlack,
                            depthAlignment)
                    : 0.45f;
                // Errors under 0.08 m (0.0064 squared) give no correction.
                Vector3 cohesionError = error.sqrMagnitude < 0.0064f
                    ? Vector3.zero
                    : ShieldCohesionMath.BuildMarchSlotCorrection(error, depthSpring, depthSlack);
                Vector3 travelVelocity = target.MeleeLatched ? Vector3.zero : target.Travel * (MarchSpeed * target.Pace);
                Vector3 desired = travelVelocity + cohesionError;

                Vector3 velocity = member.HipBody.GetPointVelocity(bodyPosition);
                bool drivesCasualtyRefill = CanDriveCasualtyRefill(member, target) ||
                    CanDriveImpactCatchup(member, target);
                Vector3 drivenVelocity;
                // When the refill catch-up supplies a velocity, its acceleration replaces the
                // normal feedback for this body this step.
                if (CasualtyRefillCatchup.TryGetDesiredVelocity(
                    member.Unit.GetInstanceID(), Time.time, bodyPosition,
                    member.CohesionSlotPosition, travelVelocity, velocity, MarchSpeed,
                    drivesCasualtyRefill,
                    // Testudo refill members use a firmer catch-up gain.
                    IsTestudoRefillMember(member) ? 2f : 1.65f,
                    out drivenVelocity))
                {
                    Vector3 acceleration = CasualtyRefillCatchup.GetAcceleration(
                        drivenVelocity, velocity, travelVelocity, MarchSpeed);
                    if (acceleration.sqrMagnitude > 0.001f)
                    {
                        member.HipBody.AddForce(acceleration, ForceMode.Acceleration);
                    }
                    continue;
                }
                // A yielding body gets a higher gain and limit to pass its shifted blend point.
                Vector3 requestedVelocity = ArcherVolley.FormationMarchPace.BoundedVelocityFeedback(
                    desired, velocity,
                    yieldActive ? CatchupGain : target.MeleeLatched && oneHandedChase ? 1f : oneHandedChase ? 2f :
                    depthBrakeActive ? Mathf.Lerp(1.5f, 2.25f, depthAlignment) : 1.2f,
                    yieldActive ? 2.135f : 2.52f);
                if (defaultHopliteMarch && member.Row == 1 && !target.MeleeLatched &&
                    HopliteShieldAimController.IsDefaultWallStaggerForceActive(member.Unit))
                {
                    // The staggered rear rank also steers laterally onto its seam seat.
                    Vector3 lateral = Vector3.Cross(Vector3.up,
                        Vector3.ProjectOnPlane(target.Heading, Vector3.up)).normalized;
                    if (lateral.sqrMagnitude > 0.5f)
                    {
                        Vector3 frontBodyError = member.CohesionSlotPosition - member.HipBody.position;
                        frontBodyError.y = 0f;
                        // The wanted lateral speed is the lateral seat error times 2.2, capped at
                        // 0.65 m/s. The change requested is the shortfall times 2.2, capped at
                        // 1.5, and the total request is capped at 2.2.
                        float wantedLateral = Mathf.Clamp(Vector3.Dot(
                            frontBodyError, lateral) * CatchupGain, -0.65f, 0.65f);
                        float actualLateral = Vector3.Dot(member.HipBody.velocity, lateral);
                        float lateralDelta = Mathf.Clamp(
                            (wantedLateral - actualLateral) * CatchupGain, -1.5f, 1.5f);
                        requestedVelocity = Vector3.ClampMagnitude(
                            requestedVelocity + lateral * lateralDelta, 2.2f);
                    }
                }
                // Requests below about 0.14 m/s² are skipped, and a sleeping body is woken so the
                // force takes effect.
                if (requestedVelocity.sqrMagnitude > 0.02f)
                {
                    if (member.HipBody.IsSleeping()) { member.HipBody.WakeUp(); }
                    member.HipBody.AddForce(requestedVelocity, ForceMode.Acceleration);
                }
            }
        }

        /// <summary>
        /// A refill mover may be driven only while it is march-controlled, physically simulated,
        /// grounded, combat-capable, free of manual orders and players, and outside the combat
        /// seats.
        /// </summary>
        private static bool CanDriveCasualtyRefill(TestudoMember member, GroupTarget group)
        {
            return group != null && member != null && member.Unit != null &&
                member.MarchControlled && member.HipBody != null && !member.HipBody.isKinematic &&
                IsCasualtyRefillMover(member) && IsCombatCandidate(member) &&
                !ArcherVolley.BattleOrders.HasManualOrder(member.Unit) &&
                !member.Unit.IsRemotelyControlled && !group.CombatSlotIds.Contains(member.SlotId);
        }

        /// <summary>
        /// Uses the same gates for the impact catch-up. An active sprint continues; otherwise the
        /// sprint is allowed only once the body is grounded, not falling and not knocked down.
        /// </summary>
        private static bool CanDriveImpactCatchup(TestudoMember member, GroupTarget group)
        {
            if (group == null || member == null || member.Unit == null ||
                !member.MarchControlled || member.HipBody == null || member.HipBody.isKinematic ||
                !IsCombatCandidate(member) ||
                ArcherVolley.BattleOrders.HasManualOrder(member.Unit) ||
                member.Unit.IsRemotelyControlled || group.CombatSlotIds.Contains(member.SlotId))
            {
                return false;
            }

            if (CasualtyRefillCatchup.IsImpactSprintActive(member.Unit.GetInstanceID(), Time.time))
            {
                return true;
            }

            // Allow the transfer sprint only when the body independently satisfies its
            // physical posture; an initial per-member ready edge starts the bounded sprint.
            bool physicallyCoupled = member.Rig != null && member.Rig.IsGrounded &&
                !member.Rig.IsFalling && !IsKnockedDown(member.Unit);
            return CasualtyRefillCatchup.IsImpactReady(
                member.Unit.GetInstanceID(), Time.time, physicallyCoupled);
        }

        private static bool IsCasualtyRefillMover(TestudoMember member)
        {
            return member != null && member.Unit != null && member.Rig != null && member.Rig.IsGrounded &&
                !member.Unit.IsRemotelyControlled && !ArcherVolley.BattleOrders.HasManualOrder(member.Unit) &&
                CasualtyRefillCatchup.IsActive(member.Unit.GetInstanceID(), Time.time);
        }

        /// <summary>
        /// Testudo refill members are tower-shield bearers, plus one-handed guards while the
        /// hoplite option is on. They receive the longer catch-up duration and the firmer gain.
        /// </summary>
        private static bool IsTestudoRefillMember(TestudoMember member)
        {
            return member != null && (member.AncientTowerShield ||
                (ArcherVolley.ArcherConfig.HopliteTestudoEnabled && IsOneHandedShield(member)));
        }

        /// <summary>
        /// Turns layout decisions into per-member control. For each seated body it decides whether
        /// the body is controlled, picks its pose, updates stagger blends for default walls,
        /// registers it in the static lookups, and records its seat, row and positions for the
        /// force passes.
        /// </summary>
        private void ApplyDecisions()
        {
            // Counts occupied slots per group; a group needs more than one to act as a wall.
            _groupMemberCounts.Clear();
            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                if (slot.MemberKey < 0)
                {
                    continue;
                }
                int count;
                _groupMemberCounts.TryGetValue(slot.GroupId, out count);
                _groupMemberCounts[slot.GroupId] = count + 1;
            }

            // One-handed shield walls with more than one member join the side-bond set.
            foreach (int groupId in _hopliteGroupIds)
            {
                int count;
                if (_groupMemberCounts.TryGetValue(groupId, out count) && count > 1)
                {
                    _multiSlotGroups.Add(groupId);
                }
            }

            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                TestudoMember member;
                if (!_byKey.TryGetValue(slot.MemberKey, out member) || member == null || member.Rig == null)
                {
                    continue;
                }
                if (member.SlotId >= 0 && member.SlotId != slot.Id)
                {
                    // Changing lanes after a casualty is a fresh seat, not a continued off-line
                    // commitment. Otherwise an inherited timestamp can yank a new first file out.
                    member.ReassignSince = -1f;
                    member.BreakawaySince = -1f;
                    member.HasReachedAssignedSlot = false;
                }

                FormationLayout.Decision decide;
                _decisionBySlot.TryGetValue(slot.Id, out decide);

                // Promoted bodies retain their outer-row responsibility until death.
                bool outer = slot.FrontSlotId >= 0 || slot.RearSlotId >= 0;
                GroupTarget contactTarget;
                _groupTargets.TryGetValue(slot.GroupId, out contactTarget);
                int groupMemberCount;
                bool staggeredWall = _groupMemberCounts.TryGetValue(slot.GroupId, out groupMemberCount) && groupMemberCount > 1;
                bool combatSlot = contactTarget != null && contactTarget.CombatSlotIds.Contains(slot.Id);
                bool validShieldTarget = staggeredWall && IsAlive(member.Unit) &&
                    !ArcherVolley.BattleOrders.IsBroken(member.Unit) && member.Rig.IsEligible &&
                    !IsPossessed(member.Unit) && !member.Unit.IsRemotelyControlled;
                bool oneHandedGuard = IsOneHandedShield(member);
                bool optionalHopliteGuard = IsOptionalOneHandedGuard(member);
                // Control needs a vertical link or the optional-guard role, a valid shield target,
                // no combat seat unless the member is an optional guard, no default one-handed
                // guard, and a decision for the slot.
                bool controlled = (outer || optionalHopliteGuard) && validShieldTarget &&
                    (!combatSlot || optionalHopliteGuard) &&
                    (!oneHandedGuard || optionalHopliteGuard) && decide != null;
                Vector3 heading = contactTarget == null ? slot.Forward : contactTarget.Heading;
                Vector3 slotPosition = contactTarget == null ? slot.DeployPosition
                    : GetCohesionSlotWorld(slot, contactTarget.Anchor, contactTarget.Heading);
                Vector3 rigPoseSlot = slotPosition;
                // The default stagger applies only to Hoplites in row 1 while the option is off.
                bool defaultHopliteRefill = ArcherVolley.ArcherConfig.HopliteTestudoEnabled == false
                    && IsOneHandedShield(member) && ShieldRig.IsHoplite(member.Unit) && slot.Row == 1;
                bool defaultHopliteMarch = defaultHopliteRefill && validShieldTarget &&
                    member.Rig.IsGrounded && member.Rig.IsEligible && !IsPossessed(member.Unit) &&
                    !member.Unit.IsRemotelyControlled &&
                    !ArcherVolley.BattleOrders.HasManualOrder(member.Unit);
                float staggerTarget = defaultHopliteMarch &&
                    HopliteShieldAimController.IsDefaultWallStaggerActive(member.Unit) ? 1f : 0f;
                // The blend moves by dt / 0.65 per step, so a full change takes 0.65 s.
                member.WallStaggerBlend = Mathf.MoveTowards(
                    member.WallStaggerBlend, staggerTarget,
                    Time.fixedDeltaTime / 0.65f);
                Vector3 facing = Vector3.ProjectOnPlane(contactTarget != null
                    ? contactTarget.Heading : slot.Forward, Vector3.up);
                Vector3 marchForward = facing.normalized;
                facing = Vector3.Cross(Vector3.up, marchForward);
                Vector3 seamLateral = facing.normalized;
                float wallSeamOffset = 0f;
                if (defaultHopliteMarch && contactTarget != null &&
                    member.WallStaggerBlend > 0.001f)
                {
                    // The staggered rear rank shifts half a column pitch sideways and slightly back.
                    wallSeamOffset = 0.5f * GetSlotColumnPitch(slot);
                    slotPosition += seamLateral * (wallSeamOffset * member.WallStaggerBlend) -
                        marchForward * (0.08f * member.WallStaggerBlend);
                }
                // The achieved blend is how far the body's lateral offset from its front body
                // exceeds the seats' offset, as a fraction of the seam offset, eased at 8 per
                // second. Example: with pitch 0.68 the seam offset is 0.34 m, and a body 0.17 m
                // past the seats' offset reads 0.5.
                if (defaultHopliteMarch && wallSeamOffset > 0.001f && slot.FrontSlotId >= 0 &&
                    member.HipBody != null)
                {
                    FormationLayout.Slot frontSeat = GetSlotById(slot.FrontSlotId);
                    TestudoMember front;
                    if (frontSeat != null && _byKey.TryGetValue(frontSeat.MemberKey, out front) &&
                        front != null && front.HipBody != null)
                    {
                        Vector3 frontSlot = contactTarget == null ? frontSeat.DeployPosition
                            : GetCohesionSlotWorld(frontSeat, contactTarget.Anchor, contactTarget.Heading);
                        float requiredAlong = Vector3.Dot(
                            rigPoseSlot - frontSlot, seamLateral);
                        float achieved = Mathf.Clamp01((Vector3.Dot(
                            member.HipBody.position - front.HipBody.position,
                            seamLateral) - requiredAlong) / wallSeamOffset);
                        member.WallStaggerAchievedBlend = Mathf.MoveTowards(
                            member.WallStaggerAchievedBlend, achieved, Time.fixedDeltaTime * 8f);
                    }
                }
                else
                {
                    member.WallStaggerAchievedBlend = 0f;
                }
                // A body that is neither grounded nor recovering from being ungrounded is released.
                if (!member.Rig.IsGrounded && !member.Rig.IsRecoveringFromUngrounded)
                {
                    controlled = false;
                }
                if (IsKnockedDown(member.Unit))
                {
                    controlled = false;
                }
                // A combat-front body lowers its shield and fights natively.
                if (combatSlot && !optionalHopliteGuard)
                {
                    Release(member, "melee combat front");
                    controlled = false;
                }
                if (member.FallingSince >= 0f && Time.time - member.FallingSince >= FallGrace)
                {
                    controlled = false;
                }

                // The front row holds upright when its decision asks, and optional guards always
                // do. Other rows go overhead only on request, and everything else stays native.
                ShieldPose pose = ShieldPose.Native;
                if (controlled)
                {
                    if (slot.Row == 0 && (decide.HoldUpright || optionalHopliteGuard))
                    {
                        pose = ShieldPose.Upright;
                    }
                    else if (decide.HoldOverhead)
                    {
                        pose = ShieldPose.Overhead;
                    }
                }

                member.Controlled = controlled;
                member.MarchControlled = validShieldTarget;
                if (member.Controlled)
                {
                    // The lowercased enum name gives the strings the static queries compare, such
                    // as "overhead".
                    member.Requested = pose.ToString().ToLowerInvariant();
                    // A controlled rear-row member left at native records why; otherwise the
                    // reason is cleared.
                    member.ReleaseReason = pose == ShieldPose.Native && slot.Row > 0
                        ? decide == null ? "no decision" : !decide.Eligible ? "not eligible"
                            : !decide.FacingGroup ? "facing away" : "native"
                        : string.Empty;
                    if (pose != ShieldPose.Native)
                    {
                        // A front-row member with a guard override keeps whatever pose it
                        // currently has.
                        if (slot.Row != 0 || !member.GuardOverride)
                        {
                            member.Rig.SetFormationFrame(heading, slotPosition, slot.Row);
                            if (optionalHopliteGuard)
                            {
                                member.Rig.SetDesiredShieldWallPose(
                                    pose, 0.5f, slot.Row, slot.Column,
                                    true, GetSlotColumnPitch(slot), 0f,
                                    Vector3.zero, false);
                            }
                            else
                            {
                                // The rig's own pose acceptance check is the authority.
                                member.Rig.SetDesiredTestudoPose(
                                    pose, 0.5f, slot.PoseVariant);
                            }
                            member.PoseOwned = true;
                        }
                    }
                    else if (member.PoseOwned)
                    {
                        member.Rig.SetDesiredPose(ShieldPose.Native, 0.5f);
                        member.PoseOwned = false;
                    }

                    UpdateSteering(member, contactTarget);
                }
                else
                {
                    member.Requested = "native";
                    if (string.IsNullOrEmpty(member.ReleaseReason) || member.ReleaseReason == "native")
                    {
                        member.ReleaseReason = decide == null ? "no decision" : !decide.Eligible ? "not eligible"
                            : !decide.FacingGroup ? "facing away" : "native";
                    }
                    if (member.PoseOwned)
                    {
                        member.Rig.SetDesiredPose(ShieldPose.Native, 0.5f);
                        member.PoseOwned = false;
                    }

                    if (!member.Controlled)
                    {
                        member.DesiredLook = Vector3.zero;
                    }
                }

                // Only valid shield targets are visible to the prefixes. DesiredLook is zeroed for
                // combat seats so they look natively.
                if (member.Unit != null)
                {
                    if (validShieldTarget)
                    {
                        ControlledByUnit[member.Unit] = member;
                        if (member.Unit.api != null)
                        {
                            ControlledByApi[member.Unit.api] = member;
                        }
                        member.DesiredLook = contactTarget == null || combatSlot ? Vector3.zero : contactTarget.Heading;
                    }
                    else
                    {
                        ControlledByUnit.Remove(member.Unit);
                        if (member.Unit.api != null)
                        {
                            ControlledByApi.Remove(member.Unit.api);
                        }
                    }
                }

                member.SlotId = slot.Id;
                member.GroupId = slot.GroupId;
                // The group is captured once per body, so a death after its slot has been cleared
                // can still be traced.
                if (member.Unit != null && member.Unit.gameObject != null && slot.GroupId >= 0 &&
                    !_capturedGroupByInstance.ContainsKey(member.Unit.GetInstanceID()))
                {
                    // Preserve the exact slot group even if its physical death clears
                    // external formation bookkeeping before the path confirmation runs.
                    _capturedGroupByInstance.Add(member.Unit.GetInstanceID(), slot.GroupId);
                }
                member.Row = slot.Row;
                member.HasVerticalNeighbor = outer;
                member.SlotPosition = slotPosition;
                member.CohesionLateral = slot.CohesionLateral;
                member.CohesionSlotPosition = slotPosition;
                member.PredecessorKey = decide == null ? -1 : decide.PredecessorKey;
            }
        }

        /// <summary>
        /// Links each occupied seat to the adjacent occupied seat on either side in the same group,
        /// row and team. Pairs more than 2.5 m apart laterally are not linked.
        /// </summary>
        private void UpdateSideNeighbors()
        {
            foreach (TestudoMember member in _members)
            {
                member.LeftNeighborKey = -1;
                member.RightNeighborKey = -1;
            }

            // Build once per formation-layout mutation; not once for each Fixed frame.
            _sideSlotScratch.Clear();
            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                if (slot.MemberKey >= 0)
                {
                    _sideSlotScratch.Add(slot);
                }
            }

            _sideSlotScratch.Sort((left, right) =>
            {
                int group = left.GroupId.CompareTo(right.GroupId);
                if (group != 0)
                {
                    return group;
                }
                int row = left.Row.CompareTo(right.Row);
                return row == 0 ? left.Column.CompareTo(right.Column) : row;
            });
            for (int i = 0; i + 1 < _sideSlotScratch.Count; i++)
            {
                // Do not pull one member several wide columns into a team from a missing middle sample.
                FormationLayout.Slot leftSlot = _sideSlotScratch[i];
                FormationLayout.Slot rightSlot = _sideSlotScratch[i + 1];
                if (leftSlot.GroupId != rightSlot.GroupId || leftSlot.Row != rightSlot.Row || leftSlot.Team != rightSlot.Team ||
                    Math.Abs(rightSlot.LocalPosition.x - leftSlot.LocalPosition.x) > CohesionMaximumSlotGap)
                {
                    continue;
                }
                TestudoMember left, right;
                if (_byKey.TryGetValue(leftSlot.MemberKey, out left) &&
                    _byKey.TryGetValue(rightSlot.MemberKey, out right))
                {
                    left.RightNeighborKey = right.Key;
                    right.LeftNeighborKey = left.Key;
                }
            }
        }

        /// <summary>
        /// Returns the lateral distance to a neighbouring column in the same group and row, cached
        /// per slot until the next invalidation. Example: a neighbour at x -0.34 and this slot at
        /// 0.34 give 0.68. A difference of 0.1 m or less falls back to ColumnSpacing.
        /// </summary>
        private float GetSlotColumnPitch(FormationLayout.Slot slot)
        {
            if (slot == null || _layout == null)
            {
                return ColumnSpacing;
            }

            float cachedPitch;
            if (_slotColumnPitchById.TryGetValue(slot.Id, out cachedPitch))
            {
                return cachedPitch;
            }
            if (!_slotPitchIndexReady)
            {
                BuildSlotPitchIndex();
            }
            int leftSlotIndex, rightSlotIndex;
            bool hasLeft = _firstSlotIndexByPitchKey.TryGetValue(
                new SlotPitchKey(slot.GroupId, slot.Row, slot.Column - 1),
                out leftSlotIndex);
            bool hasRight = _firstSlotIndexByPitchKey.TryGetValue(
                new SlotPitchKey(slot.GroupId, slot.Row, slot.Column + 1),
                out rightSlotIndex);
            float pitch = ColumnSpacing;
            if (hasLeft || hasRight)
            {
                // With neighbours on both sides, the one earlier in the layout list is used.
                int neighbourIndex = hasLeft && hasRight
                    ? (leftSlotIndex < rightSlotIndex ? leftSlotIndex : rightSlotIndex)
                    : (hasLeft ? leftSlotIndex : rightSlotIndex);
                float candidate = Mathf.Abs(
                    _layout.Slots[neighbourIndex].LocalPosition.x - slot.LocalPosition.x);
                if (candidate > 0.1f)
                {
                    pitch = candidate;
                }
            }
            // Missing neighbours, such as a testudo's rear file, retain the normal spacing.
            _slotColumnPitchById[slot.Id] = pitch;
            return pitch;
        }

        /// <summary>
        /// Maps each group, row and column to the first slot index holding it.
        /// </summary>
        private void BuildSlotPitchIndex()
        {
            _firstSlotIndexByPitchKey.Clear();
            if (_layout == null)
            {
                _slotPitchIndexReady = true;
                return;
            }

            for (int i = 0; i < _layout.Slots.Count; i++)
            {
                FormationLayout.Slot slot = _layout.Slots[i];
                if (slot == null)
                {
                    continue;
                }
                SlotPitchKey key = new SlotPitchKey(slot.GroupId, slot.Row, slot.Column);
                // Preserve the original First(same group/row + column -/+ 1) lookup order.
                if (!_firstSlotIndexByPitchKey.ContainsKey(key))
                {
                    _firstSlotIndexByPitchKey.Add(key, i);
                }
            }
            _slotPitchIndexReady = true;
        }

        /// <summary>
        /// Must be called whenever slots are added, moved or reassigned, so pitch lookups see the
        /// current layout.
        /// </summary>
        private void InvalidateSlotColumnPitchCache()
        {
            _slotColumnPitchById.Clear();
            _firstSlotIndexByPitchKey.Clear();
            _slotPitchIndexReady = false;
        }

        /// <summary>
        /// Slot IDs normally equal their list index, which allows a direct lookup; otherwise a
        /// linear scan finds the slot.
        /// </summary>
        private FormationLayout.Slot GetSlotById(int id)
        {
            if (_layout == null || id < 0 || id >= _layout.Slots.Count)
            {
                return null;
            }

            FormationLayout.Slot indexed = _layout.Slots[id];
            if (indexed != null && indexed.Id == id)
            {
                return indexed;
            }

            // Defensive fallback retains correctness if an external runtime mutation
            // ever breaks the native ID-to-index invariant.
            for (int i = 0; i < _layout.Slots.Count; i++)
            {
                if (_layout.Slots[i] != null && _layout.Slots[i].Id == id)
                {
                    return _layout.Slots[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Adds side-by-side cohesion forces to eligible members that have a live neighbour, using
        /// one of three force profiles: default one-handed guards, optional shield-wall guards, or
        /// testudo bodies.
        /// </summary>
        private void ApplySideCohesion()
        {
            if (_layout == null)
            {
                return;
            }

            foreach (TestudoMember member in _members)
            {
                // Bodies under the startup motor, or driving a refill, are skipped so the forces
                // do not oppose each other.
                if (member == null || member.Unit == null || member.Rig == null ||
                    member.HipBody == null ||
                    OwnsStartupAssemblyMotor(member.Unit))
                {
                    continue;
                }
                GroupTarget refillTarget;
                if (_groupTargets.TryGetValue(member.GroupId, out refillTarget) &&
                    (CanDriveCasualtyRefill(member, refillTarget) ||
                     CanDriveImpactCatchup(member, refillTarget)))
                {
                    // The active refill mover owns all lateral filling while its support
                    // and wedge neighbors retain their ordinary no-rebalance force below.
                    continue;
                }

                bool oneHandedGuard = IsOneHandedShield(member);
                bool optionalHopliteGuard = IsOptionalOneHandedGuard(member);
                if (optionalHopliteGuard)
                {
                    GroupTarget optionalTarget;
                    bool meleeLatched = _groupTargets.TryGetValue(member.GroupId, out optionalTarget) &&
                        optionalTarget != null && optionalTarget.MeleeLatched;
                    if (!ShieldCohesionMath.ShouldSteerWallBody(
                        member.Rig.IsOneHandedGrip, meleeLatched, member.Controlled,
                        member.Rig.IsGrounded && !IsKnockedDown(member.Unit),
                        ArcherVolley.BattleOrders.HasManualOrder(member.Unit),
                        ArcherVolley.BattleOrders.IsBroken(member.Unit), IsPossessed(member.Unit),
                        member.Unit.IsRemotelyControlled))
                    {
                        continue;
                    }
                }
                // ShouldSteer only learns whether a neighbour key exists. The check below then
                // requires the right or left neighbour to be live and in the same group and team.
                bool hasNeighbor = member.LeftNeighborKey >= 0 || member.RightNeighborKey >= 0;
                if ((member.Rig == null || !member.Rig.IsEligible || IsKnockedDown(member.Unit)) ||
                    !ShieldCohesionMath.ShouldSteer(
                        IsAlive(member.Unit), member.Rig != null && member.Rig.IsHeld,
                        member.Rig.IsGrounded, hasNeighbor,
                        ArcherVolley.BattleOrders.HasManualOrder(member.Unit),
                        ArcherVolley.BattleOrders.IsBroken(member.Unit),
                        IsPossessed(member.Unit), member.Unit.IsRemotelyControlled,
                        member.Row > 0 && member.Controlled && !optionalHopliteGuard))
                {
                    continue;
                }

                TestudoMember neighbor;
                if (!((member.RightNeighborKey >= 0 && _byKey.TryGetValue(member.RightNeighborKey, out neighbor) && IsLiveShieldNeighbor(member, neighbor)) ||
                    (member.LeftNeighborKey >= 0 && _byKey.TryGetValue(member.LeftNeighborKey, out neighbor) && IsLiveShieldNeighbor(member, neighbor))))
                {
                    continue;
                }

                Vector3 heading = _layout.Forward;
                GroupTarget target;
                if (_groupTargets.TryGetValue(member.GroupId, out target))
                {
                    heading = target.Heading;
                }
                Vector3 forward = heading;
                Vector3 lateral = Vector3.Cross(Vector3.up, forward).normalized;
                if (lateral.sqrMagnitude < 0.5f)
                {
                    continue;
                }

                Vector3 position = member.Rig.Position;
                Vector3 slot = member.CohesionSlotPosition;
                // The error is body minus seat, split below into a lateral part and a depth part
                // along the group heading.
                Vector3 error = position - slot;
                float leftRight = Vector3.Dot(error, lateral);

                if (oneHandedGuard && !optionalHopliteGuard)
                {
                    GroupTarget aimTarget;
                    if (!_groupTargets.TryGetValue(member.GroupId, out aimTarget) || aimTarget == null ||
                        !member.MarchControlled ||
                        (aimTarget.MeleeLatched && !ShouldHoldDefaultOneHandedRear(member, aimTarget)))
                    {
                        continue;
                    }
                    // Velocity is measured relative to the group's march travel.
                    Vector3 reactiveVelocity = member.HipBody.GetPointVelocity(position) -
                        aimTarget.Travel * (TestudoMarchSpeed * aimTarget.Pace);
                    // Softer before contact, firmer once the group is latched into melee.
                    float lateralAccel = ShieldCohesionMath.LateralAcceleration(
                        leftRight,
                        Vector3.Dot(reactiveVelocity, lateral),
                        0.12f,
                        aimTarget.MeleeLatched ? 1f : 2f,
                        aimTarget.MeleeLatched ? 0.8f : 1.45f,
                        aimTarget.MeleeLatched ? 0.55f : 1.4f);
                    // Depth along the heading uses the same helper, limited to 0.4 when latched
                    // and 1.1 before contact.
                    float alongAccel = ShieldCohesionMath.LateralAcceleration(
                        Vector3.Dot(error, forward.normalized),
                        Vector3.Dot(reactiveVelocity, forward.normalized),
                        0.22f,
                        aimTarget.MeleeLatched ? 0.9f : 1.8f,
                        aimTarget.MeleeLatched ? 0.7f : 1.35f,
                        aimTarget.MeleeLatched ? 0.4f : 1.1f);
                    Vector3 cohesionAssist = lateral * lateralAccel + forward.normalized * alongAccel;
                    if (cohesionAssist.sqrMagnitude > 0.0001f)
                    {
                        member.HipBody.AddForce(cohesionAssist, ForceMode.Acceleration);
                    }
                    continue;
                }
                if (optionalHopliteGuard)
                {
                    // Optional shield-wall bodies keep only a lateral bond to their seam.
                    float currentLateralVelocity = Vector3.Dot(
                        member.HipBody.GetPointVelocity(position), lateral);
                    float lateralAccel = ShieldCohesionMath.LateralAcceleration(
                        leftRight, currentLateralVelocity, 0.14f,
                        2.4f, 1.5f, 1.35f);
                    if (Mathf.Abs(lateralAccel) > 0.0001f)
                    {
                        member.HipBody.AddForce(lateral * lateralAccel, ForceMode.Acceleration);
                    }
                    continue;
                }

                float depthError = Vector3.Dot(error, forward.normalized);
                Vector3 pointVelocity = member.HipBody.GetPointVelocity(position);
                float lateralVelocity = Vector3.Dot(pointVelocity, lateral);
                float forwardVelocity = Vector3.Dot(pointVelocity, forward.normalized);

                // Smaller depth slack with bounded depth spring/clamp.
                float lateralAcceleration = ShieldCohesionMath.LateralAcceleration(
                    leftRight, lateralVelocity, CohesionSlack,
                    CohesionSpring, CohesionDamping, CohesionMaximumAcceleration);
                float alongAcceleration = ShieldCohesionMath.LateralAcceleration(
                    depthError, forwardVelocity, CohesionDepthSlack,
                    CohesionDepthSpring, CohesionDepthDamping, CohesionMaximumDepthAcceleration);

                Vector3 correction = lateral * lateralAcceleration + forward.normalized * alongAcceleration;
                if (correction.sqrMagnitude > 0.0001f)
                {
                    member.HipBody.AddForce(correction, ForceMode.Acceleration);
                }
            }
        }

        // During startup assembly, pull every body part toward its authored slot
        // with a bounded acceleration before the group begins marching.
        private void ApplyStartupAssemblyMotors()
        {
            // Only bodies that currently own the startup motor and are physically simulated get
            // this force.
            foreach (TestudoMember member in _members)
            {
                GroupTarget target;
                if (member == null || !OwnsStartupAssemblyMotor(member.Unit) ||
                    member.HipBody == null || member.HipBody.isKinematic ||
                    !_groupTargets.TryGetValue(member.GroupId, out target) || target == null)
                {
                    continue;
                }

                Vector3 position = member.Rig.Position;
                Vector3 currentVelocity = member.HipBody.GetPointVelocity(position);
                Vector3 desiredVelocity = target.Travel * (MarchSpeed * target.Pace);
                Vector3 acceleration;
                // The motor targets the cohesion seat at the group's travel velocity; the numeric
                // radii, gains and limits pass straight to FormationAssemblyMotor.
                if (FormationAssemblyMotor.TryGetAcceleration(
                    position, currentVelocity, member.CohesionSlotPosition, desiredVelocity,
                    StartupAssemblyRadius, 4.25f, 11f, 3.1f, 7.2f, out acceleration))
                {
                    // The same acceleration goes to every non-kinematic rigidbody of the unit.
                    // ForceMode.Acceleration ignores mass, so the whole ragdoll translates
                    // together without pulling its limbs apart.
                    RigidbodyHolder allRigs = member.Unit.data == null ? null : member.Unit.data.allRigs;
                    UnityEngine.Rigidbody[] rigs = allRigs == null ? null : allRigs.AllRigs;
                    if (rigs != null)
                    {
                        for (int i = 0; i < rigs.Length; i++)
                        {
                            UnityEngine.Rigidbody rig = rigs[i];
                            if (rig == null || rig.isKinematic)
                            {
                                continue;
                            }
                            if (rig.IsSleeping()) { rig.WakeUp(); }
                            rig.AddForce(acceleration, ForceMode.Acceleration);
                        }
                    }
                }
            }
        }

        // A short settling dwell completes assembly once every participating body is
        // on its slot and at rest; the assembly window bounds it otherwise.
        private void UpdateStartupAssemblyState()
        {
            // Each step, every group that is neither assembled nor latched finishes assembly
            // either when 5 s have passed or when all its counted bodies have stayed settled for
            // 0.18 s.
            foreach (KeyValuePair<int, GroupTarget> entry in _groupTargets)
            {
                GroupTarget target = entry.Value;
                if (target == null || target.AssemblyComplete || target.MeleeLatched)
                {
                    continue;
                }

                if (Time.time - target.AssemblyStartedAt >= StartupAssemblyWindow)
                {
                    target.AssemblyComplete = true;
                    continue;
                }

                bool settled = true;
                int assembled = 0;
                foreach (FormationLayout.Slot slot in _layout.Slots)
                {
                    TestudoMember member;
                    if (slot.GroupId != entry.Key || slot.MemberKey < 0 ||
                        !_byKey.TryGetValue(slot.MemberKey, out member) || member == null || !IsLive(member.Unit))
                    {
                        continue;
                    }
                    // A default one-handed guard or a manually ordered body must not
                    // extend a testudo's startup budget.
                    if (IsOneHandedShield(member) && !ArcherVolley.ArcherConfig.HopliteTestudoEnabled)
                    {
                        continue;
                    }
                    if (ArcherVolley.BattleOrders.HasManualOrder(member.Unit))
                    {
                        continue;
                    }
                    assembled++;

                    // A counted body that is not under the motor, or not grounded, keeps the group
                    // unsettled.
                    if (!OwnsStartupAssemblyMotor(member.Unit) || !member.Rig.IsGrounded || member.HipBody == null)
                    {
                        settled = false;
                        continue;
                    }

                    Vector3 lag = member.CohesionSlotPosition - member.Rig.Position;
                    lag.y = 0f;
                    Vector3 velocity = member.HipBody.GetPointVelocity(member.Rig.Position) -
                        target.Travel * (MarchSpeed * target.Pace);
                    velocity.y = 0f;
                    // Settled means within 0.42 m of the seat and moving under 0.32 m/s relative
                    // to the group's travel.
                    if (lag.magnitude > StartupAssemblyRadius || velocity.magnitude > 0.32f)
                    {
                        settled = false;
                    }
                }
                // A group with no counted bodies never settles early; it completes only when the
                // window ends.
                if (assembled == 0)
                {
                    settled = false;
                }

                if (!settled)
                {
                    target.AssemblySettledSince = -1f;
                }
                else if (target.AssemblySettledSince < 0f)
                {
                    target.AssemblySettledSince = Time.time;
                }
                else if (Time.time - target.AssemblySettledSince >= StartupAssemblyDwell)
                {
                    target.AssemblyComplete = true;
                }
            }
        }

        /// <summary>
        /// Static query also used by the movement prefix. It is true only for a live, grounded,
        /// shield-holding body of an unfinished, unlatched assembly that is not refilling, awaiting
        /// impact, sprinting or knocked down.
        /// </summary>
        private static bool OwnsStartupAssemblyMotor(Unit unit)
        {
            TestudoMember member;
            int key;
            if (unit == null || _instance == null || !_instance._battleActive ||
                !_instance._unitKeys.TryGetValue(unit, out key) ||
                !_instance._byKey.TryGetValue(key, out member) || member == null ||
                !member.MarchControlled || member.Rig == null || !member.Rig.IsGrounded ||
                !member.Rig.IsEligible || !member.Rig.IsHeld || !IsLive(unit) || IsPossessed(unit) ||
                unit.IsRemotelyControlled || ArcherVolley.BattleOrders.IsBroken(unit) ||
                ArcherVolley.BattleOrders.HasManualOrder(unit) ||
                !IsCombatCandidate(member) ||
                // A default one-handed guard never owns the startup motor.
                (IsOneHandedShield(member) && !ArcherVolley.ArcherConfig.HopliteTestudoEnabled) ||
                CasualtyRefillCatchup.IsActive(unit.GetInstanceID(), Time.time))
            {
                return false;
            }

            GroupTarget target;
            if (!_instance._groupTargets.TryGetValue(member.GroupId, out target) || target == null ||
                target.AssemblyComplete || target.MeleeLatched || target.AssemblyStartedAt < 0f)
            {
                return false;
            }

            return FormationAssemblyMotor.ShouldHoldStartupAnchor(
                false, false, false, Time.time - target.AssemblyStartedAt,
                StartupAssemblyWindow) && !IsKnockedDown(unit) &&
                !CasualtyRefillCatchup.IsImpactPending(unit.GetInstanceID(), Time.time) &&
                !CasualtyRefillCatchup.IsImpactSprintActive(unit.GetInstanceID(), Time.time);
        }

        /// <summary>
        /// Internal wrapper so other code can ask the same question.
        /// </summary>
        internal static bool OwnsStartupAssemblyMotorForMovement(Unit unit)
        {
            return OwnsStartupAssemblyMotor(unit);
        }

        /// <summary>
        /// A neighbour counts only in the same group and team, with a live, held, grounded and
        /// eligible shield, and only when it is not player-controlled or broken.
        /// </summary>
        private static bool IsLiveShieldNeighbor(TestudoMember member, TestudoMember neighbor)
        {
            return neighbor != null && neighbor.Unit != null && member.GroupId == neighbor.GroupId &&
                member.Unit.Team == neighbor.Unit.Team && neighbor.Rig != null && neighbor.Rig.IsAlive &&
                neighbor.Rig.IsHeld && neighbor.Rig.IsGrounded && neighbor.Rig.IsEligible &&
                !IsPossessed(neighbor.Unit) && !neighbor.Unit.IsRemotelyControlled && !ArcherVolley.BattleOrders.IsBroken(neighbor.Unit);
        }

        /// <summary>
        /// Gives the controlled member the group heading as its look direction, or zero when there
        /// is no target.
        /// </summary>
        private void UpdateSteering(TestudoMember member, GroupTarget target)
        {
            if (member.Unit == null || target == null)
            {
                member.DesiredLook = Vector3.zero;
                return;
            }

            // Direct assignment plus the existing look-direction prefix is the complete heading owner.
            // Add no torque, which would fight native ragdoll balance.
            member.DesiredLook = target.Heading;
        }

        /// <summary>
        /// Unstable seats never count as combat candidates.
        /// </summary>
        private bool IsCombatSlotCandidate(FormationLayout.Slot slot)
        {
            TestudoMember member;
            return slot != null && !_unstableKeys.Contains(slot.MemberKey) &&
                _byKey.TryGetValue(slot.MemberKey, out member) && IsCombatCandidate(member);
        }

        /// <summary>
        /// Combat-capable means live, unbroken, shield present, held and alive on the rig, not
        /// knocked down, within the fall grace, and not player-controlled.
        /// </summary>
        private static bool IsCombatCandidate(TestudoMember member)
        {
            return member != null && member.Rig != null && IsAlive(member.Unit) &&
                !ArcherVolley.BattleOrders.IsBroken(member.Unit) && member.Rig.HasShield && member.Rig.IsHeld &&
                member.Rig.IsAlive && !IsKnockedDown(member.Unit) &&
                (member.FallingSince < 0f || Time.time - member.FallingSince < FallGrace) &&
                !IsPossessed(member.Unit) && !member.Unit.IsRemotelyControlled;
        }

        // A full ranked bash/push line outranks Sarissa's ordinary detached-line spacing.
        // Leaders still close; every non-leader holds its authored spacing.
        internal static bool ShouldHoldBashLine(Unit unit)
        {
            TestudoMember member;
            GroupTarget target;
            int key;
            if (unit == null || _instance == null || !_instance._unitKeys.TryGetValue(unit, out key) ||
                !_instance._byKey.TryGetValue(key, out member) || !IsCombatCandidate(member) ||
                member.SlotId < 0 || !_instance._groupTargets.TryGetValue(member.GroupId, out target))
            {
                return false;
            }

            // A group with fewer than two combat-capable members has no live partner,
            // so the bash line relaxes.
            if (_instance._layout == null ||
                _instance._layout.Slots.Count(slot => slot.GroupId == member.GroupId &&
                    _instance.IsCombatSlotCandidate(slot)) < 2)
            {
                return false;
            }

            // The line holds for front-row members and combat seats, unless the member currently
            // has a roof assignment.
            return (member.Row == 0 || target.CombatSlotIds.Contains(member.SlotId)) &&
                !HasRoofAssignment(unit);
        }

        // True for a grounded, combat-capable member of a group with at least two members.
        internal static bool IsGroupedWalkingMember(Unit unit)
        {
            TestudoMember member;
            int key;
            if (unit == null || _instance == null || _instance._layout == null ||
                !_instance._unitKeys.TryGetValue(unit, out key) ||
                !_instance._byKey.TryGetValue(key, out member) || !IsCombatCandidate(member) ||
                !member.Rig.IsGrounded || member.SlotId < 0)
            {
                return false;
            }

            // ApplyDecisions refills _groupMemberCounts every fixed step.
            int groupCount;
            return _instance._groupMemberCounts.TryGetValue(member.GroupId, out groupCount) &&
                groupCount >= 2;
        }

        internal static bool OwnsAutoFormation(Unit unit)
        {
            TestudoMember member;
            int key;
            if (unit == null || _instance == null || !_instance._battleActive || _instance._layout == null ||
                ArcherVolley.BattleOrders.HasManualOrder(unit) || IsPossessed(unit) || unit.IsRemotelyControlled)
            {
                return false;
            }
            if (!_instance._unitKeys.TryGetValue(unit, out key) ||
                !_instance._byKey.TryGetValue(key, out member) || member == null)
            {
                return false;
            }
            // A single-member group has no live partner, so it does not own the auto formation.
            return _instance._multiSlotGroups.Contains(member.GroupId);
        }

        /// <summary>
        /// True only for controlled rear-row members that are neither Hoplite nor brawler and are
        /// currently requesting overhead.
        /// </summary>
        internal static bool ShouldSuppressRoofAttack(Unit unit)
        {
            if (unit == null || !IsEnabledSandboxBattle() || IsPossessed(unit) || unit.IsRemotelyControlled)
            {
                return false;
            }
            TestudoMember member;
            return ControlledByUnit.TryGetValue(unit, out member) && member != null && member.Controlled &&
                !member.Hoplite && !member.VikingBrawler && member.Row > 0 && member.Rig != null && member.Rig.IsEligible &&
                string.Equals(member.Requested, "overhead", StringComparison.Ordinal);
        }

        internal static bool HasRoofAssignment(Unit unit)
        {
            TestudoMember member;
            return unit != null && ControlledByUnit.TryGetValue(unit, out member) && member != null &&
                member.Controlled && member.Rig != null && member.Rig.IsEligible &&
                string.Equals(member.Requested, "overhead", StringComparison.Ordinal);
        }

        internal static bool HasFormationPoseAssignment(Unit unit)
        {
            TestudoMember member;
            return unit != null && ControlledByUnit.TryGetValue(unit, out member) && member != null &&
                member.Controlled && member.PoseOwned && member.Rig != null && member.Rig.IsEligible;
        }

        internal static bool HasUprightAssignment(Unit unit)
        {
            TestudoMember member;
            return unit != null && ControlledByUnit.TryGetValue(unit, out member) && member != null &&
                member.Controlled && member.Rig != null && member.Rig.IsEligible &&
                string.Equals(member.Requested, "upright", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only controlled front-row members accept the override; ApplyDecisions then leaves their
        /// pose alone.
        /// </summary>
        internal static void SetGuardOverride(Unit unit, bool active)
        {
            TestudoMember member;
            if (unit != null && ControlledByUnit.TryGetValue(unit, out member) && member != null &&
                member.Controlled && member.Row == 0)
            {
                member.GuardOverride = active;
            }
        }

        /// <summary>
        /// True for any bound member during a battle, whether controlled or not.
        /// </summary>
        internal static bool OwnsShieldCohesion(Unit unit)
        {
            if (unit == null || _instance == null || !_instance._battleActive)
            {
                return false;
            }
            int key;
            return _instance._unitKeys.TryGetValue(unit, out key) && _instance._byKey.ContainsKey(key);
        }

        // Exposed only for the default staggered one-handed wall. The keyed member, active layout,
        // and its captured slot must still match.
        internal static bool TryGetDefaultHopliteWallSlot(Unit unit, out int groupId, out int row,
            out int column, out float columnPitch, out Vector3 heading, out Vector3 slotPosition,
            out float bodyStaggerBlend)
        {
            // Outputs are preset to -1 and zero so a false return still leaves defined values.
            groupId = row = column = -1;
            columnPitch = 0f;
            bodyStaggerBlend = 0f;
            slotPosition = heading = Vector3.zero;
            TestudoController c = _instance;
            if (ArcherVolley.ArcherConfig.HopliteTestudoEnabled || c == null || !c._battleActive ||
                unit == null || !ShieldRig.IsHoplite(unit) || c._layout == null)
            {
                return false;
            }
            int key;
            TestudoMember member;
            FormationLayout.Slot slot;
            if (!c._unitKeys.TryGetValue(unit, out key) || !c._byKey.TryGetValue(key, out member) ||
                member == null || member.SlotId < 0 || member.GroupId < 0 || member.Rig == null ||
                !member.Rig.IsOneHandedGrip || !member.Rig.IsEligible || !member.Rig.IsHeld ||
                !member.Rig.IsGrounded || IsPossessed(unit) || unit.IsRemotelyControlled ||
                (slot = c.GetSlotById(member.SlotId)) == null || slot.MemberKey != member.Key)
            {
                return false;
            }
            GroupTarget target;
            c._groupTargets.TryGetValue(member.GroupId, out target);
            Vector3 h = target == null ? slot.Forward : target.Heading;
            h = Vector3.ProjectOnPlane(h, Vector3.up).normalized;
            if (h.sqrMagnitude < 0.5f)
            {
                return false;
            }
            groupId = member.GroupId;
            row = slot.Row;
            column = slot.Column;
            columnPitch = c.GetSlotColumnPitch(slot);
            heading = h;
            slotPosition = member.CohesionSlotPosition;
            // A zero cohesion seat is treated as unset, and the planned seat is returned instead.
            if (slotPosition.sqrMagnitude < 0.0001f)
            {
                slotPosition = member.SlotPosition;
            }
            // Only the rear rank reports its achieved stagger blend.
            bodyStaggerBlend = slot.Row == 1 ? Mathf.Clamp01(member.WallStaggerAchievedBlend) : 0f;
            return true;
        }

        // Seam target above the front-rank shields for a default staggered rear-rank body.
        internal static bool TryGetDefaultWallSeamTarget(Unit unit,
            out Vector3 seamTarget)
        {
            seamTarget = Vector3.zero;
            TestudoController c = _instance;
            if (ArcherVolley.ArcherConfig.HopliteTestudoEnabled || c == null ||
                !c._battleActive || unit == null || !ShieldRig.IsHoplite(unit) || c._layout == null)
            {
                return false;
            }
            int key;
            TestudoMember member;
            if (!c._unitKeys.TryGetValue(unit, out key) || !c._byKey.TryGetValue(key, out member) ||
                member == null || member.Row != 1 || member.Rig == null || !member.Rig.IsGrounded ||
                !member.Rig.IsEligible || member.Rig.IsPossessed ||
                ArcherVolley.BattleOrders.HasManualOrder(unit) ||
                (member.WallStaggerBlend <= 0.001f && !HopliteShieldAimController.IsDefaultWallStaggerActive(
                    unit)))
            {
                return false;
            }
            FormationLayout.Slot rear = c.GetSlotById(member.SlotId);
            if (rear == null)
            {
                return false;
            }
            FormationLayout.Slot frontSeat = c.GetSlotById(rear.FrontSlotId);
            TestudoMember front;
            if (frontSeat == null || !c._byKey.TryGetValue(frontSeat.MemberKey, out front) ||
                front == null || front.Rig == null)
            {
                return false;
            }
            GroupTarget target;
            c._groupTargets.TryGetValue(member.GroupId, out target);
            Vector3 heading = target == null ? frontSeat.Forward : target.Heading;
            Vector3 lateral = Vector3.Cross(Vector3.up,
                Vector3.ProjectOnPlane(heading, Vector3.up)).normalized;
            if (lateral.sqrMagnitude < 0.5f)
            {
                return false;
            }
            // With a live right-hand front-row neighbour, the seam lies between the two shield
            // plates. Otherwise it is placed from the single plate using the front seat's column
            // pitch.
            Vector3 frontCenter = front.Rig.ShieldPlateCenterPosition;
            TestudoMember rightNeighbor;
            if (front.RightNeighborKey >= 0 && c._byKey.TryGetValue(front.RightNeighborKey,
                    out rightNeighbor) && rightNeighbor != null && rightNeighbor.GroupId ==
                 front.GroupId && rightNeighbor.Row == 0 && rightNeighbor.Rig != null)
            {
                seamTarget = ShieldWallPose.CalculateUpperSeamCenter(frontCenter, true,
                    rightNeighbor.Rig.ShieldPlateCenterPosition, lateral, 0f);
            }
            else
            {
                seamTarget = ShieldWallPose.CalculateUpperSeamCenter(frontCenter, false,
                    Vector3.zero, lateral, c.GetSlotColumnPitch(frontSeat));
            }
            return true;
        }

        /// <summary>
        /// Harmony prefix on the look-direction call, where __0 is its first argument. It replaces
        /// the direction with the member's desired look when this controller steers the body, then
        /// the phalanx prefix runs on the result. Returning true lets the native method run.
        /// </summary>
        private static bool LookDirectionPrefix(UnitAPI __instance, ref Vector3 __0)
        {
            TestudoMember member;
            if (__instance != null && ControlledByApi.TryGetValue(__instance, out member) && member != null &&
                (member.Controlled || member.MarchControlled) &&
                !IsPossessed(member.Unit) && !member.Unit.IsRemotelyControlled &&
                member.DesiredLook.sqrMagnitude > 0.001f)
            {
                __0 = member.DesiredLook;
            }

            PhalanxController.LookDirectionPrefix(__instance, ref __0);
            return true;
        }

        /// <summary>
        /// Carries the unmodified force from the prefix to the postfix.
        /// </summary>
        internal struct ForcePatchState
        {
            internal Vector3 Original;
            internal bool Changed;
        }

        /// <summary>
        /// Harmony prefix on a movement call, where ___force is the instance's force field and __1
        /// its second argument. Each step below may rewrite the horizontal force used by the native
        /// call, and Changed is set whenever it does. The postfix then puts the original value
        /// back, so a change lasts only for that call. Returning true always lets the native method
        /// run.
        /// </summary>
        internal static bool MovementForcePrefix(ref Vector3 ___force, DataHandler ___data, MovementInstance __1, out ForcePatchState __state)
        {
            __state = new ForcePatchState { Original = ___force };
            Unit unit = ___data == null ? null : ___data.unit;
            // A walking gain above 1 scales the horizontal force first.
            float walkingGain = ArcherVolley.UnitLocomotion.WalkingGain(___data);
            if (walkingGain > 1f)
            {
                // Restore the runtime walk speed while preserving the native force direction.
                Vector3 beforeLocomotion = ___force;
                ___force = ScaleHorizontalMovementForce(___force, walkingGain);
                if (___force != beforeLocomotion)
                {
                    __state.Changed = true;
                }
            }
            // Player-controlled bodies keep the force as scaled so far.
            if (unit != null && (IsPossessed(unit) || unit.IsRemotelyControlled))
            {
                return true;
            }

            if (unit != null && ArcherVolley.BattleOrders.SuppressAutoCasualtyRefillPropulsion(
                ref ___force, unit))
            {
                __state.Changed = true;
                return true;
            }

            // A manual order hands the force to the orders controller and ends here.
            if (ArcherVolley.BattleOrders.HasManualOrder(unit))
            {
                ArcherVolley.BattleOrders.ApplyMovementForce(
                    ref ___force, unit, __1, walkingGain);
                __state.Changed = true;
                return true;
            }

            Vector3 squireAutoHeading;
            Vector3 squireAutoRetreat;
            // For squire movement, forward motion is kept, sideways drift is cut to 25 %, and the
            // result is resized to the original speed. Example: force (3, y, 4) with heading +z
            // keeps forward 4, cuts lateral 3 to 0.75, then rescales the pair back to length 5.
            if (ArcherVolley.BattleOrders.TryGetSquireAutoMovementFrame(
                    unit, out squireAutoHeading, out squireAutoRetreat))
            {
                Vector3 squireAutoVelocity = new Vector3(___force.x, 0f, ___force.z);
                float squireAutoMagnitude = squireAutoVelocity.magnitude;
                float squireAutoForward = Vector3.Dot(squireAutoVelocity, squireAutoHeading);
                bool retreating = squireAutoRetreat.sqrMagnitude > 0.08f &&
                    Vector3.Dot(squireAutoVelocity, squireAutoRetreat) < 0f;
                if (squireAutoMagnitude > 0.0001f && squireAutoForward > 0.02f && !retreating)
                {
                    Vector3 squireAutoLateral = squireAutoVelocity -
                        squireAutoHeading * squireAutoForward;
                    Vector3 squireAutoMovement = squireAutoHeading * squireAutoForward +
                        squireAutoLateral * 0.25f;
                    if (squireAutoMovement.sqrMagnitude > 0.0001f)
                    {
                        squireAutoMovement = squireAutoMovement.normalized * squireAutoMagnitude;
                        ___force = new Vector3(
                            squireAutoMovement.x, ___force.y, squireAutoMovement.z);
                        __state.Changed = true;
                    }
                }
            }

            Vector3 beforePhalanx = ___force;
            PhalanxController.ApplyMovementForce(ref ___force, unit);
            if (___force != beforePhalanx)
            {
                __state.Changed = true;
            }

            if (unit != null)
            {
                Vector3 beforeOneHandedPace = ___force;
                HopliteShieldAimController.ApplyNativeSharedPace(
                    ref ___force, unit, walkingGain);
                if (___force != beforeOneHandedPace)
                {
                    __state.Changed = true;
                }
            }

            TestudoMember member = null;
            bool controlled = unit != null && ControlledByUnit.TryGetValue(unit, out member);
            if (!controlled)
            {
                member = null;
                int key;
                if (unit != null && _instance != null && _instance._unitKeys.TryGetValue(unit, out key))
                {
                    _instance._byKey.TryGetValue(key, out member);
                }
            }

            // Only bound members with a live, held and grounded shield rig continue.
            if (unit == null || member == null || member.Unit != unit || !IsEnabledSandboxBattle() ||
                IsPossessed(unit) || unit.IsRemotelyControlled || member.Rig == null || !member.Rig.HasShield ||
                !member.Rig.IsAlive || !member.Rig.IsHeld || !member.Rig.IsGrounded)
            {
                return true;
            }

            if (OwnsStartupAssemblyMotor(unit))
            {
                // Startup assemblage is anchored; its private motor owns this body.
                ___force = new Vector3(0f, ___force.y, 0f);
                __state.Changed = true;
                return true;
            }
            GroupTarget refillTarget = null;
            if (member.MarchControlled && _instance != null)
            {
                _instance._groupTargets.TryGetValue(member.GroupId, out refillTarget);
            }
            if (CanDriveCasualtyRefill(member, refillTarget) ||
                CanDriveImpactCatchup(member, refillTarget))
            {
                // Refill and catch-up movers are driven by their own forces only.
                ___force = new Vector3(0f, ___force.y, 0f);
                __state.Changed = true;
                return true;
            }

            // The default march applies to one-handed guards while the option is off and the unit
            // has no manual order and is not routed.
            bool oneHandedGuard = ShieldCohesionMath.ShouldUseDefaultMarch(
                IsOneHandedShield(member), ArcherVolley.ArcherConfig.HopliteTestudoEnabled,
                ArcherVolley.BattleOrders.HasManualOrder(unit),
                ArcherVolley.BattleOrders.IsBroken(unit));
            bool holdDefaultHopliteRear = oneHandedGuard && ShouldHoldDefaultOneHandedRear(member, refillTarget);
            bool testudoMarching = refillTarget != null && refillTarget.Travel.sqrMagnitude > 0.1f && refillTarget.Pace > 0f;
            // Leg strength is 1.38 while the group is marching, 1.2 otherwise, or the walking gain
            // if that is higher. It is divided by the walking gain already applied so it is not
            // applied twice. Example: walking gain 1 while marching gives 1.38; walking gain 1.5
            // gives 1.0, meaning no extra change.
            float legStrengthGain = Mathf.Max(walkingGain, LegStrengthGain(testudoMarching));
            if (oneHandedGuard && !testudoMarching)
            {
                // Default one-hand shields keep their native leg strength while idle.
                legStrengthGain = walkingGain;
            }
            float effectiveGain = legStrengthGain / Mathf.Max(0.01f, walkingGain);
            Vector3 beforeStrength = ___force;
            ___force = ScaleHorizontalMovementForce(___force, effectiveGain);
            if (___force != beforeStrength)
            {
                __state.Changed = true;
            }
            // Every bound member got the leg-strength change above; only controlled bodies, or
            // default guards, that are march-controlled go on to seat steering.
            if ((!controlled && !oneHandedGuard) || !member.MarchControlled)
            {
                return true;
            }

            GroupTarget target = refillTarget;
            if (target == null)
            {
                return true;
            }
            if (oneHandedGuard && target.MeleeLatched && !holdDefaultHopliteRear)
            {
                // Full ranked bash/push line: hold the authored spacing.
                return true;
            }

            bool optionalHopliteGuard = IsOptionalOneHandedGuard(member);
            if (optionalHopliteGuard && target.MeleeLatched)
            {
                ___force = new Vector3(0f, ___force.y, 0f);
                __state.Changed = true;
                return true;
            }

            Vector3 position = member.Rig == null ? UnitPosition(member.Unit) : member.Rig.Position;
            Vector3 error = member.CohesionSlotPosition - position;
            error.y = 0f;
            Vector3 velocity = member.HipBody == null ? Vector3.zero : member.HipBody.GetPointVelocity(position);
            velocity.y = 0f;
            // Hold every grounded member on its blend point from the first step.
            bool yieldActive = _instance.HasYieldOffset(member);
            // Default one-handed guards use a damped seat hold relative to the group's travel.
            bool oneHandedChase = oneHandedGuard;
            // Spring and slack are 2.2 and 0.9 while yielding. For default guards they are 1.7
            // with slack 0.45 when latched or 1.25 otherwise, and for everyone else 1.5 and 0.65.
            float spring = yieldActive ? CatchupGain
                : oneHandedChase ? 1.7f
                : 1.5f;
            float slack = yieldActive ? 0.9f
                : oneHandedChase && target.MeleeLatched ? 0.45f
                : oneHandedChase ? 1.25f
                : 0.65f;
            Vector3 relativeVelocity = velocity;
            if (oneHandedChase)
            {
                relativeVelocity -= target.Travel * (MarchSpeed * target.Pace);
            }
            // The error is reduced by 0.32 s of relative velocity divided by the spring, which
            // damps the correction while the body is already closing in.
            Vector3 slotError = error.sqrMagnitude < 0.0064f
                ? Vector3.zero
                : ShieldCohesionMath.BuildMarchSlotCorrection(
                    error - relativeVelocity * 0.32f / Math.Max(0.0001f, spring), spring, slack);
            Vector3 desired = target.Travel * (MarchSpeed * target.Pace) + slotError;
            Vector3 requestedVelocity = desired;
            const float stopSpeed = 0.05f;
            // A request under 0.05 m/s zeroes the horizontal force so the body stands still.
            if (desired.sqrMagnitude < stopSpeed * stopSpeed)
            {
                ___force = new Vector3(0f, ___force.y, 0f);
                __state.Changed = true;
                return true;
            }

            // Scale the native force by the requested speed relative to march speed.
            float desiredScale = Mathf.Clamp(desired.magnitude / MarchSpeed, 0f, yieldActive ? 1.75f : 1f);
            float currentSpeed = new Vector3(___force.x, 0f, ___force.z).magnitude * desiredScale;
            if (currentSpeed < 0.0001f)
            {
                ___force = new Vector3(0f, ___force.y, 0f);
                __state.Changed = true;
                return true;
            }

            desired.Normalize();
            ___force = new Vector3(desired.x * currentSpeed, ___force.y,
                desired.z * currentSpeed);
            ___force = ArcherVolley.FormationMarchPace.FadeForwardPropulsion(
                ___force, requestedVelocity, velocity, yieldActive ? 3.675f : 2.52f);
            __state.Changed = true;
            return true;
        }

        /// <summary>
        /// Gains below 1 are raised to 1, so this never weakens the force; the vertical component
        /// is untouched.
        /// </summary>
        internal static Vector3 ScaleHorizontalMovementForce(Vector3 force, float gain)
        {
            gain = Mathf.Max(1f, gain);
            return new Vector3(force.x * gain, force.y, force.z * gain);
        }

        internal static float LegStrengthGain(bool groupMarching)
        {
            return groupMarching ? MarchingLegStrengthGain : NativeLegStrengthGain;
        }

        /// <summary>
        /// Harmony postfix: restores the field to its pre-prefix value whenever the prefix changed
        /// it.
        /// </summary>
        internal static void MovementForcePostfix(ref Vector3 ___force, ForcePatchState __state)
        {
            if (__state.Changed)
            {
                ___force = __state.Original;
            }
        }

        /// <summary>
        /// The orders controller starts first, so its battle state exists when BeginBattle reads
        /// the roster.
        /// </summary>
        internal static void BattleStartedPrefix()
        {
            // The orderable lifetime is exactly the native battle's gate-to-end interval.
            ArcherVolley.BattleOrders.BeginBattle();
            PhalanxController.BattleStartedPrefix();
            if (_instance != null && IsEnabledSandboxBattle())
            {
                _instance.BeginBattle();
            }
        }

        internal static void PlacementStartedPrefix()
        {
            ArcherVolley.BattleOrders.Reset();
            PhalanxController.PlacementStartedPrefix();
            Reset("battle reset");
        }

        /// <summary>
        /// Releases every member, disposes rigs, and clears all per-battle state and the static
        /// lookups. Without an instance, only the refill catch-up and the static maps are cleared.
        /// </summary>
        internal static void Reset(string reason)
        {
            CasualtyRefillCatchup.ClearAll();
            if (_instance != null)
            {
                foreach (int groupId in _instance._vacancyPlans.Keys)
                {
                    FriendlyBodyPassageRelief.ClearForFormation(
                        FriendlyBodyPassageRelief.ScopedGroupId(2, groupId), Time.time);
                }
                TestudoMember[] members = _instance._members.ToArray();
                foreach (TestudoMember member in members)
                {
                    _instance.Release(member, reason);
                    if (member.Rig != null) { member.Rig.Dispose(); }
                }
                _instance._members.Clear();
                _instance._byKey.Clear();
                _instance._unitKeys.Clear();
                _instance._capturedGroupByInstance.Clear();
                _instance._deathFallbackKeys.Clear();
                _instance._nextUnitKey = 1;
                _instance._layout = null;
                _instance.InvalidateSlotColumnPitchCache();
                _instance._decisions.Clear();
                _instance._decisionBySlot.Clear();
                _instance._groupTargets.Clear();
                _instance._preparedGroupsById.Clear();
                _instance._preparedGroups.Clear();
                _instance._staleGroupIds.Clear();
                _instance._multiSlotGroups.Clear();
                _instance._vacancyPlans.Clear();
                _instance._casualtyPendingGroups.Clear();
                _instance._lastCasualtyRefillGroupId = -1;
                _instance._unstableKeys.Clear();
                _instance._battleActive = false;
                _instance._nextRosterScan = 0f;
                _instance._nextVacancyPlanAt = 0f;
                _instance._nextCasualtyRefillByGroup.Clear();
                _instance._rosterStableSince = -1f;
                _instance._rosterSignature = null;
                _instance._hopliteEnrolledKeys.Clear();
                _instance._hopliteGroupIds.Clear();
                _instance._hopliteGroupByCanonicalKey.Clear();
                _instance._hopliteOptionWasEnabled = false;
                _instance._singleMemberLogged = false;
            }
            ControlledByApi.Clear();
            ControlledByUnit.Clear();
        }

        /// <summary>
        /// Passes the activity state and both dead flags to the shared death rule.
        /// </summary>
        private static bool IsConfirmedDeath(Unit unit)
        {
            return unit != null && ArcherVolley.BattleOrderRules.IsConfirmedDeath(
                unit.gameObject != null && unit.gameObject.activeInHierarchy, unit.dead,
                unit.data != null && unit.data.Dead);
        }

        /// <summary>
        /// Records each slot's original occupant's group, keeping any earlier record for that body.
        /// </summary>
        private void CaptureOriginalGroups()
        {
            if (_layout == null)
            {
                return;
            }

            foreach (FormationLayout.Slot slot in _layout.Slots)
            {
                TestudoMember member;
                if (slot.OriginalMemberKey >= 0 && slot.GroupId >= 0 &&
                    _byKey.TryGetValue(slot.OriginalMemberKey, out member) &&
                    member != null && member.Unit != null &&
                    member.Unit.gameObject != null &&
                    !_capturedGroupByInstance.ContainsKey(member.Unit.GetInstanceID()))
                {
                    _capturedGroupByInstance.Add(member.Unit.GetInstanceID(), slot.GroupId);
                }
            }
        }

        /// <summary>
        /// Clears the dead body's catch-up and flags its group for refill. The group comes from the
        /// live member record or, failing that, from the captured group map.
        /// </summary>
        internal static void NotifyConfirmedUnitDeath(Unit unit)
        {
            if (unit != null)
            {
                CasualtyRefillCatchup.Clear(unit.GetInstanceID());
            }
            if (_instance == null || unit == null)
            {
                return;
            }

            int group = -1;
            TestudoMember member;
            int key;
            if (_instance._unitKeys.TryGetValue(unit, out key) &&
                _instance._byKey.TryGetValue(key, out member) && member != null)
            {
                group = member.GroupId;
            }

            int snapshotGroup;
            if (group < 0 && _instance._capturedGroupByInstance.TryGetValue(
                unit.GetInstanceID(), out snapshotGroup))
            {
                group = snapshotGroup;
            }
            if (group >= 0)
            {
                _instance._casualtyPendingGroups.Add(group);
            }
        }

        /// <summary>
        /// Lets the orders controller hand a unit back to native control.
        /// </summary>
        internal static void ReleaseForBattleOrder(Unit unit)
        {
            TestudoMember member;
            int key;
            if (unit != null && _instance != null && _instance._unitKeys.TryGetValue(unit, out key) &&
                _instance._byKey.TryGetValue(key, out member))
            {
                _instance.Release(member, "battle order or routed");
            }
        }

        /// <summary>
        /// Returns a member to native behaviour: clears its control flags and look direction,
        /// removes it from the static maps, and asks its rig for the native pose if this controller
        /// had set one. The member keeps its seat fields.
        /// </summary>
        private void Release(TestudoMember member, string reason)
        {
            if (member == null)
            {
                return;
            }

            member.Controlled = false;
            member.MarchControlled = false;
            member.GuardOverride = false;
            member.ReleaseReason = reason;
            member.Requested = "native";
            member.DesiredLook = Vector3.zero;
            if (member.Unit != null && member.Unit.api != null)
            {
                ControlledByApi.Remove(member.Unit.api);
            }
            if (member.Unit != null)
            {
                ControlledByUnit.Remove(member.Unit);
            }
            if (member.Rig != null && member.PoseOwned)
            {
                member.Rig.SetDesiredPose(ShieldPose.Native, 0.5f);
                member.PoseOwned = false;
            }
        }

        /// <summary>
        /// Builds one overlay view per occupied slot that has a rig. The slot position is the
        /// planned seat from the group target, or the deployment position when the group has no
        /// target.
        /// </summary>
        internal static IList<TestudoOverlay.MemberView> GetOverlayViews()
        {
            if (_instance == null || !_instance._battleActive || _instance._layout == null)
            {
                return new List<TestudoOverlay.MemberView>();
            }

            var views = new List<TestudoOverlay.MemberView>();
            foreach (FormationLayout.Slot slot in _instance._layout.Slots)
            {
                TestudoMember member;
                if (!_instance._byKey.TryGetValue(slot.MemberKey, out member) || member == null ||
                    member.Unit == null || member.Rig == null)
                {
                    continue;
                }
                views.Add(new TestudoOverlay.MemberView
                {
                    Unit = member.Unit,
                    GroupId = slot.GroupId,
                    LabelPrefix = "T",
                    Team = member.Unit.Team.ToString(),
                    Row = slot.Row,
                    Column = slot.Column,
                    PredecessorKey = member.PredecessorKey,
                    Requested = member.Requested,
                    Measured = member.Measured,
                    Reason = member.ReleaseReason,
                    Position = member.Rig.Position,
                    SlotPosition = _instance._groupTargets.ContainsKey(slot.GroupId)
                        ? _instance.GetCohesionSlotWorld(slot,
                            _instance._groupTargets[slot.GroupId].Anchor,
                            _instance._groupTargets[slot.GroupId].Heading)
                        : slot.DeployPosition
                });
            }
            return views;
        }

        /// <summary>
        /// Active only with hooks installed, the switch on (or not yet bound), and a supported
        /// battle.
        /// </summary>
        private static bool IsEnabledSandboxBattle()
        {
            return _hooksAvailable && (_enabled == null || _enabled.Value) && ArcherVolley.BattleOrders.IsSupportedBattle;
        }

        private static bool IsTestudoUnit(Unit unit)
        {
            return ShieldRig.HasAncientTowerShield(unit) || ShieldRig.IsHoplite(unit) || IsVikingBrawler(unit);
        }

        /// <summary>
        /// Excludes mod and custom blueprints, then matches only the entity GUID.
        /// </summary>
        private static bool IsVikingBrawler(Unit unit)
        {
            if (unit == null || unit.unitBlueprint == null || unit.unitBlueprint.IsModUnit ||
                unit.unitBlueprint.IsCustomUnit || unit.unitBlueprint.Entity == null)
            {
                return false;
            }

            // Capabilities never match by displayed name or substring.
            return unit.unitBlueprint.Entity.GUID == VikingBrawlerGuid;
        }

        /// <summary>
        /// Builds the rig for the member's kind, checked in priority order: tower shield, Hoplite,
        /// brawler, then any shield.
        /// </summary>
        private static bool CreateRigForMember(Unit unit, bool ancientTowerShield, bool hoplite,
            bool vikingBrawler, out ShieldRig rig)
        {
            if (ancientTowerShield)
            {
                return ShieldRig.TryCreateAncientTowerShield(unit, out rig);
            }
            if (hoplite)
            {
                return ShieldRig.TryCreateHoplite(unit, out rig);
            }
            return vikingBrawler
                ? ShieldRig.TryCreateReactiveShield(unit, out rig)
                : ShieldRig.TryCreate(unit, out rig);
        }

        private static bool IsOptionalOneHandedGuard(TestudoMember member)
        {
            return ArcherVolley.ArcherConfig.HopliteTestudoEnabled && IsOneHandedShield(member);
        }

        /// <summary>
        /// One-handed means a Hoplite or brawler without a tower shield whose rig reports a
        /// one-handed grip.
        /// </summary>
        private static bool IsOneHandedShield(TestudoMember member)
        {
            return member != null && !member.AncientTowerShield && (member.Hoplite || member.VikingBrawler) &&
                member.Rig != null && member.Rig.IsOneHandedGrip;
        }

        /// <summary>
        /// A default march group needs the option off and at least two occupied seats, every one
        /// held by a one-handed guard without a manual order or rout.
        /// </summary>
        private bool IsDefaultOneHandedMarchGroup(IList<FormationLayout.Slot> slots)
        {
            if (ArcherVolley.ArcherConfig.HopliteTestudoEnabled || slots == null)
            {
                return false;
            }

            int aliveGuards = 0;
            foreach (FormationLayout.Slot slot in slots)
            {
                if (slot == null || slot.MemberKey < 0)
                {
                    continue;
                }
                TestudoMember member;
                if (!_byKey.TryGetValue(slot.MemberKey, out member) || !IsOneHandedShield(member) ||
                    ArcherVolley.BattleOrders.HasManualOrder(member.Unit) ||
                    ArcherVolley.BattleOrders.IsBroken(member.Unit))
                {
                    return false;
                }
                aliveGuards++;
            }
            return aliveGuards >= 2;
        }

        /// <summary>
        /// Contact range is the unit's attack distance plus 0.8 m, and at least 1.6 m;
        /// ShieldCohesionMath makes the actual decision.
        /// </summary>
        private static bool ShouldHoldDefaultOneHandedRear(TestudoMember member, GroupTarget target)
        {
            if (member == null || member.Unit == null || target == null)
            {
                return false;
            }
            bool enemyContact = false;
            if (target.Enemy != null && IsLive(target.Enemy))
            {
                float range = Mathf.Max(1.6f, member.Unit.m_AttackDistance + 0.8f);
                enemyContact = HorizontalSquared(UnitPosition(member.Unit),
                    UnitPosition(target.Enemy)) <= range * range;
            }
            bool manual = ArcherVolley.BattleOrders.HasManualOrder(member.Unit);
            return ShieldCohesionMath.ShouldHoldRearRankAtContact(
                ShieldCohesionMath.ShouldUseDefaultMarch(IsOneHandedShield(member),
                    ArcherVolley.ArcherConfig.HopliteTestudoEnabled, manual,
                    ArcherVolley.BattleOrders.IsBroken(member.Unit)), target.MeleeLatched,
                member.Row, target.CombatSlotIds.Contains(member.SlotId), enemyContact,
                IsCombatCandidate(member), manual);
        }

        // A Hoplite or Viking Brawler is ready only while it keeps the one-handed shield grip;
        // an Ancient tower shield requires its live shield.
        private static bool IsReadyTestudoMember(TestudoMember member)
        {
            if (member == null || member.Unit == null)
            {
                return false;
            }
            if (member.AncientTowerShield)
            {
                return member.Rig != null && member.Rig.IsAncientTowerShield && member.Rig.HasShield;
            }
            // Units of neither one-handed kind are always ready; Hoplites and brawlers need the
            // one-handed grip.
            return (!member.Hoplite && !member.VikingBrawler) || IsOneHandedShield(member);
        }

        private static int LayoutDeploymentGroup(Unit unit)
        {
            return ArcherVolley.BattleOrders.FormationId(unit);
        }

        private static bool IsAlive(Unit unit)
        {
            return unit != null && unit.gameObject != null && unit.gameObject.activeInHierarchy && !unit.dead &&
                unit.data != null && !unit.data.Dead;
        }

        private static bool IsLive(Unit unit)
        {
            return IsAlive(unit);
        }

        private static bool IsPossessed(Unit unit)
        {
            return unit != null && unit.api != null && unit.api.IsPossessed;
        }

        private static bool IsKnockedDown(Unit unit)
        {
            return unit != null && unit.Hip != null && Vector3.Dot(unit.Hip.up, Vector3.up) < KnockdownUpDot;
        }

        /// <summary>
        /// Usable for layout building means live, unbroken, ready, and in an orders formation.
        /// </summary>
        private bool IsUsableCandidate(TestudoMember member)
        {
            return member != null && IsLive(member.Unit) &&
                !ArcherVolley.BattleOrders.IsBroken(member.Unit) && IsReadyTestudoMember(member) &&
                HasCanonicalMembership(member.Unit);
        }

        // In a supported battle, only units that belong to an orders formation take part.
        private static bool HasCanonicalMembership(Unit unit)
        {
            return !ArcherVolley.BattleOrders.IsSupportedBattle || ArcherVolley.BattleOrders.FormationId(unit) >= 0;
        }

        /// <summary>
        /// Position and facing are the values captured when the member was bound, not the current
        /// pose.
        /// </summary>
        private FormationLayout.Member ToLayoutMember(TestudoMember member)
        {
            return new FormationLayout.Member
            {
                Key = member.Key,
                Team = (int)member.Unit.Team,
                DeploymentGroup = LayoutDeploymentGroup(member.Unit),
                Position = member.DeploymentPosition,
                Forward = member.DeploymentForward,
                Eligible = IsReadyTestudoMember(member) && HasCanonicalMembership(member.Unit),
                Alive = IsLive(member.Unit)
            };
        }

        /// <summary>
        /// Uses the hip position when present, otherwise the transform.
        /// </summary>
        private static Vector3 UnitPosition(Unit unit)
        {
            if (unit == null)
            {
                return Vector3.zero;
            }
            return unit.Hip == null ? unit.transform.position : unit.Hip.position;
        }

        /// <summary>
        /// Flattened facing from the character forward object or the transform. It falls back to
        /// world forward when the direction is nearly vertical or missing.
        /// </summary>
        private static Vector3 CharacterFacing(Unit unit)
        {
            Transform forwardObject = unit == null || unit.data == null ? null : unit.data.characterForwardObject;
            Vector3 raw = forwardObject == null ? (unit == null ? Vector3.zero : unit.transform.forward) : forwardObject.forward;
            raw.y = 0f;
            return raw.sqrMagnitude < 0.01f ? Vector3.forward : raw.normalized;
        }

        private static float HorizontalSquared(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return (a - b).sqrMagnitude;
        }

        /// <summary>
        /// Finds the nearest live enemy on the ground plane from the last roster. Ties go to the
        /// lower RuntimeIndex, so the choice is repeatable.
        /// </summary>
        private Unit FindNearestEnemy(Team ownTeam, Vector3 center)
        {
            Unit nearest = null;
            float best = float.PositiveInfinity;
            int bestRuntimeId = int.MaxValue;
            foreach (Unit unit in _rosterSnapshot)
            {
                if (!IsLive(unit) || unit.Team == ownTeam || unit.data == null || unit.data.Dead)
                {
                    continue;
                }
                Vector3 position = unit.Hip == null ? unit.transform.position : unit.Hip.position;
                float distance = HorizontalSquared(position, center);
                if (distance < best || distance == best && unit.RuntimeIndex < bestRuntimeId)
                {
                    nearest = unit;
                    best = distance;
                    bestRuntimeId = unit.RuntimeIndex;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Releases everything before dropping the static reference.
        /// </summary>
        private void OnDestroy()
        {
            Reset("controller destroyed");
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
