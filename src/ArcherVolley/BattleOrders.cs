/*
 * Groups the battle's living units into formations and drives their members toward grid slots
 * according to each formation's current order. During deployment, RefreshDeployment samples every
 * unit, groups units by adjacency and facing, and rebuilds the formation list, keeping an existing
 * ID when a new group overlaps an old one. BeginBattle forces a final snapshot and sets Active.
 * From then on, Update runs every frame: it adopts reinforcements, counts deaths, follows anchors,
 * retargets attacks and finishes orders. ApplyAutoFormationFixedStep and the movement hooks push
 * rigidbodies every physics step. All state is static and shared by these calls, and Reset clears
 * it and unhooks every death handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    /// <summary>
    /// Static controller that owns every formation; its methods are called from frame, fixed-step
    /// and movement hooks, and they share the collections declared below.
    /// </summary>
    internal static class BattleOrders
    {
        /// <summary>
        /// Last accepted deployment snapshot, sorted like CurrentDeploymentSamples so that the two
        /// lists can be compared index by index.
        /// </summary>
        private static readonly List<DeploymentSample> DeploymentSamples =
            new List<DeploymentSample>();
        /// <summary>
        /// Scratch list that is refilled on every refresh, whether or not the formations are then
        /// rebuilt.
        /// </summary>
        private static readonly List<DeploymentSample> CurrentDeploymentSamples =
            new List<DeploymentSample>();
        /// <summary>
        /// Units in the same sorted order as CurrentDeploymentSamples; this is the input to
        /// BuildConnectedGroups.
        /// </summary>
        private static readonly List<Unit> CurrentDeploymentUnits = new List<Unit>();
        private static object _deploymentGameMode;
        /// <summary>
        /// int.MinValue together with a false _hasDeploymentSnapshot means no snapshot exists yet,
        /// so the first refresh always rebuilds.
        /// </summary>
        private static int _deploymentSceneHandle = int.MinValue;
        private static bool _hasDeploymentSnapshot;

        /// <summary>
        /// Position tolerance in world units; it is compared squared (0.0004) against each unit's
        /// movement between snapshots.
        /// </summary>
        private const float DeploymentPositionEpsilon = 0.02f;
        /// <summary>
        /// A dot product between old and new flat facings below this value counts as a facing
        /// change and triggers a rebuild.
        /// </summary>
        private const float DeploymentFacingDot = 0.99996f;

        /// <summary>
        /// Formations in creation order; Find scans this list linearly by view ID, and GetViews
        /// sorts a copy by ID.
        /// </summary>
        private static readonly List<Formation> Groups = new List<Formation>();
        /// <summary>
        /// Reverse index from unit to formation. It is rebuilt whenever Groups is replaced, and
        /// Update adds reinforcements to it.
        /// </summary>
        private static readonly Dictionary<Unit, Formation> ByUnit = new Dictionary<Unit, Formation>();
        /// <summary>
        /// Flattened rosters, dead members included; Units exposes this list directly and CopyUnits
        /// copies it.
        /// </summary>
        private static readonly List<Unit> UnitSnapshot = new List<Unit>();
        /// <summary>
        /// Keyed by health handler so that one handler is hooked at most once; the stored delegate
        /// is what Reset removes.
        /// </summary>
        private static readonly Dictionary<HealthHandler, Action<Unit>> DeathSubscriptions =
            new Dictionary<HealthHandler, Action<Unit>>();
        /// <summary>
        /// Reflection handles for the data fields that Update overwrites under an Attack order; if
        /// a field is not found, GetField returns null and the write is skipped.
        /// </summary>
        private static readonly FieldInfo TargetRigField = typeof(DataHandler).GetField("targetMainRig",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo TargetDataField = typeof(DataHandler).GetField("targetData",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// IDs start at 1 and only increase until Reset, so every new formation gets an ID that has
        /// not been handed out before.
        /// </summary>
        private static int _nextId = 1;
        private static bool _active;
        /// <summary>
        /// Fallback team used when ResolveCommandTeam finds no matching player-team member on the
        /// game mode; SetCommandTeam changes it.
        /// </summary>
        private static Team _commandTeam = Team.Red;
        /// <summary>
        /// Both sweep times use unscaled time, so slow motion or pause does not stretch the sweep
        /// intervals.
        /// </summary>
        private static float _nextDeathSweep;
        private static float _nextRosterSweep;

        /// <summary>
        /// Per-formation state. Slots are local offsets: a member's world target is View.Anchor
        /// plus SlotRotation applied to its slot. The vacancy dictionaries are keyed by unit
        /// instance ID. RefreshVacancyPlan fills them, and InvalidateVacancyPlan clears them.
        /// </summary>
        private sealed class Formation
        {
            /// <summary>
            /// Public view shared with the UI; orders, counts, anchor, facing, width and spacing
            /// all live here.
            /// </summary>
            internal readonly BattleFormationView View = new BattleFormationView();
            /// <summary>
            /// Every unit ever assigned to the formation; dead members stay in it, so most loops
            /// filter with IsAlive.
            /// </summary>
            internal readonly HashSet<Unit> Roster = new HashSet<Unit>();
            internal readonly Dictionary<Unit, Vector3> Slots = new Dictionary<Unit, Vector3>();
            /// <summary>
            /// Seat positions indexed by seat ID; the casualty refill appends rear seats here, so
            /// the list can grow during battle.
            /// </summary>
            internal readonly List<Vector3> SlotGeometry = new List<Vector3>();
            internal readonly Dictionary<Unit, int> SlotByUnit = new Dictionary<Unit, int>();
            /// <summary>
            /// A refill key is created the first time a unit is seated and is never removed, so the
            /// refill planner sees the same key for a man across rebuilds.
            /// </summary>
            internal readonly Dictionary<Unit, int> RefillKeyByUnit = new Dictionary<Unit, int>();
            /// <summary>
            /// Keys start at 1, which leaves -1 free to mean an empty seat owner.
            /// </summary>
            internal int NextRefillKey = 1;
            internal readonly Dictionary<Unit, Rigidbody> Bodies = new Dictionary<Unit, Rigidbody>();
            internal readonly List<Unit> AutoEligible = new List<Unit>();
            internal readonly List<Testudo.FormationVacancyHandoff.Member> VacancyMembers =
                new List<Testudo.FormationVacancyHandoff.Member>();
            internal readonly List<Testudo.FriendlyBodyPassageRelief.MemberSample> PassageMembers =
                new List<Testudo.FriendlyBodyPassageRelief.MemberSample>();
            internal readonly Dictionary<int, int> ActiveVacancyYields =
                new Dictionary<int, int>();
            internal readonly Dictionary<int, float> VacancyYieldSince =
                new Dictionary<int, float>();
            internal readonly Dictionary<int, int> VacancyYieldSides =
                new Dictionary<int, int>();
            internal readonly Dictionary<int, Vector3> VacancyOffsets =
                new Dictionary<int, Vector3>();
            internal readonly HashSet<int> VacancyEntrants = new HashSet<int>();
            /// <summary>
            /// Dead receives units both from the death event and from the sweep; ConfirmedDeaths is
            /// filled only by the sweep and drives the casualty refill.
            /// </summary>
            internal readonly HashSet<Unit> Dead = new HashSet<Unit>();
            internal readonly HashSet<Unit> ConfirmedDeaths = new HashSet<Unit>();
            /// <summary>
            /// Extra rotation of the whole slot set since slots were last built; it is reset to
            /// identity on every rebuild and set by Update when the Auto facing drifts.
            /// </summary>
            internal Quaternion SlotRotation = Quaternion.identity;
            internal float SlotLateralPitch = 1.35f;
            internal float SlotDepthPitch = 1.35f;
            /// <summary>
            /// Manual flags stop SyncAutoSpecialistDimensions from overwriting the player's width,
            /// spacing or shape.
            /// </summary>
            internal bool HasManualWidth;
            internal bool HasManualSpacing;
            internal bool HasManualShape;
            internal float NextVacancyPlanAt;
            internal int VacancyScanCursor;
            internal UnitBlueprint Blueprint;
            internal float NextAutoTargetScanAt;
            internal Vector3 LastAutoCenter;
            internal bool HasAutoCenter;
            internal bool NeedsCasualtyRefill;
            internal bool SquireCombatReleased;
            /// <summary>
            /// Facing at the moment slots were built; SlotRotation is measured from it.
            /// </summary>
            internal Vector3 SlotFacing;
            internal Vector3 AutoFrameVelocity;
            internal bool HasAutoFrameVelocity;
            internal float AutoAssemblyStartedAt;
            internal float AutoAssemblySettledSince;
            internal bool AutoAssemblyFinished;
            /// <summary>
            /// NegativeInfinity never equals Time.fixedTime, so the next
            /// OwnsGenericAutoAssemblyMotor call always recomputes.
            /// </summary>
            internal float AutoAssemblyCacheFixedTime = float.NegativeInfinity;
            internal bool AutoAssemblyCacheValue;
        }

        /// <summary>
        /// One unit's state at a deployment refresh; Unit, RuntimeIndex, Team and Blueprint must
        /// match exactly, while Position and Facing are compared with tolerances.
        /// </summary>
        private struct DeploymentSample
        {
            internal Unit Unit;
            internal int RuntimeIndex;
            internal int Team;
            internal UnitBlueprint Blueprint;
            internal Vector3 Position;
            internal Vector3 Facing;
        }

        /// <summary>
        /// Passed to BuildComponents as the facing cosine.
        /// </summary>
        private const float MembershipFacingCosine = 0.72f;
        private const float SlotSpacing = 1.35f;
        private const float AutoSlotDeadZone = 0.24f;
        private const float AutoCorrectionLimit = 0.85f;
        /// <summary>
        /// 0.1 is used throughout as the minimum squared length of a normalized flat direction, so
        /// it only rejects a zero vector.
        /// </summary>
        private const float MinDirectionSqrMagnitude = 0.100f;
        private const float SquireAutoCorrectionLimit = 1.15f;
        private const float VacancyBodyClearance = 0.62f;
        private const float VacancyYieldDistance = 1.35f;
        private const float VacancyEnterDistance = 0.34f;
        private const float VacancyReleaseDistance = 0.40f;
        /// <summary>
        /// Vacancy plans are recomputed at most every 0.15 s of game time per formation, unless a
        /// call forces it or the plan is invalidated.
        /// </summary>
        private const float VacancyPlanInterval = 0.15f;
        private const float VacancyUngroundedResumeSeconds = 0.25f;
        /// <summary>
        /// A hip whose up vector has a dot product with world up below 0.45 counts as toppled.
        /// </summary>
        private const float VacancyMinimumUpDot = 0.45f;

        internal static bool Active { get { return _active; } }
        /// <summary>
        /// Resolved by reflection on every access, so a game-mode change takes effect immediately.
        /// </summary>
        internal static Team CommandTeam { get { return ResolveCommandTeam(); } }
        internal static void SetCommandTeam(Team team) { _commandTeam = team; }
        /// <summary>
        /// Requires the battle game state and a game mode whose exact type is sandbox or campaign;
        /// subclasses do not match.
        /// </summary>
        internal static bool IsSupportedBattle
        {
            get
            {
                var state = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                var mode = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                if (state == null || state.GameState != Landfall.TABS.GameState.GameState.BattleState ||
                    mode == null || mode.CurrentGameMode == null)
                    return false;
                var type = mode.CurrentGameMode.GetType();
                return type == typeof(Landfall.TABS.GameMode.SandboxGameMode) ||
                    type == typeof(Landfall.TABS.GameMode.CampaignGameMode);
            }
        }
        internal static bool CanCommandFormation(int id)
        {
            var group = Find(id);
            return CanCommand(group) && group.View.Team == CommandTeam;
        }
        /// <summary>
        /// Goes through GetViews, so asking for views can rebuild the slots of Auto formations that
        /// pick up new specialist dimensions.
        /// </summary>
        internal static IList<BattleFormationView> GetCommandableViews()
        {
            return GetViews().Where(v => v.Team == CommandTeam && !v.Broken).ToList();
        }
        /// <summary>
        /// Returns the live list itself; callers that hold on to it see later rebuilds, which is
        /// why CopyUnits exists.
        /// </summary>
        internal static IList<Unit> Units { get { return UnitSnapshot; } }
        internal static void CopyUnits(List<Unit> destination)
        {
            // A null destination is ignored rather than raising an error.
            if (destination == null)
                return;
            destination.Clear();
            destination.AddRange(UnitSnapshot);
        }

        /// <summary>
        /// Each call first syncs specialist dimensions, then returns a new list sorted by ID.
        /// </summary>
        internal static IList<BattleFormationView> GetViews()
        {
            foreach (Formation group in Groups)
                SyncAutoSpecialistDimensions(group);
            return Groups.Select(g => g.View).OrderBy(v => v.Id).ToList();
        }

        /// <summary>
        /// Forcing the snapshot rebuilds formations even when nothing moved, so the battle starts
        /// from the exact final deployment. IDs stay stable through the overlap matching.
        /// </summary>
        internal static void BeginBattle()
        {
            RefreshDeploymentSnapshot(true);
            _active = true;
            foreach (Formation g in Groups)
            {
                // Starting strength is the full roster at battle start;
                // BattleOrderRules.ShouldBreak later compares deaths against it.
                g.View.StartingStrength = g.Roster.Count;
                g.View.AliveCount = g.Roster.Count;
                g.View.Deaths = 0;
                g.View.Broken = false;
                g.View.Order = BattleOrderMode.Auto;
                // Seeding LastAutoCenter stops the first Update from reading the whole distance
                // from the origin as anchor drift.
                g.LastAutoCenter = CenterAlive(g.Roster);
                g.HasAutoCenter = true;
                // Starts the 3.5 s open-field assembly window checked by
                // OwnsGenericAutoAssemblyMotor.
                g.AutoAssemblyStartedAt = Time.time;
                g.AutoAssemblySettledSince = 0f;
                g.AutoAssemblyFinished = false;
                g.AutoAssemblyCacheFixedTime = float.NegativeInfinity;
                // Death hooks are added only now; deployment refreshes never subscribe.
                foreach (Unit u in g.Roster)
                    SubscribeDeath(u);
            }
        }

        /// <summary>
        /// Runs only before the battle and only in supported modes, throttled to one refresh every
        /// 0.35 s of unscaled time.
        /// </summary>
        internal static void RefreshDeployment()
        {
            if (_active || !IsSupportedMode || Time.unscaledTime < _nextRosterSweep)
                return;
            // This shares _nextRosterSweep with Update's one-second reinforcement sweep; the two
            // never overlap because _active separates them.
            _nextRosterSweep = Time.unscaledTime + 0.35f;
            RefreshDeploymentSnapshot(false);
        }

        private static bool IsSupportedMode
        {
            get
            {
                var mode = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                if (mode == null || mode.CurrentGameMode == null)
                    return false;
                var type = mode.CurrentGameMode.GetType();
                return type == typeof(Landfall.TABS.GameMode.SandboxGameMode) ||
                    type == typeof(Landfall.TABS.GameMode.CampaignGameMode);
            }
        }

        /// <summary>
        /// Always resamples. It rebuilds Groups and ByUnit only when forced, when the scene or game
        /// mode changed, or when any sampled unit differs.
        /// </summary>
        private static void RefreshDeploymentSnapshot(bool force)
        {
            CurrentDeploymentSamples.Clear();
            CurrentDeploymentUnits.Clear();

            // Finds every Unit in the loaded scenes; inactive objects are not returned, and
            // IsAlive also drops dead ones.
            Unit[] allUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
            for (int i = 0; i < allUnits.Length; i++)
            {
                Unit unit = allUnits[i];
                if (IsAlive(unit))
                {
                    CurrentDeploymentSamples.Add(new DeploymentSample
                    {
                        Unit = unit,
                        RuntimeIndex = unit.RuntimeIndex,
                        Team = (int)unit.Team,
                        Blueprint = unit.unitBlueprint,
                        Position = Position(unit),
                        Facing = Facing(unit)
                    });
                }
            }
            // Sorting makes the comparison positional: with the same units in the same state, both
            // lists line up element for element.
            CurrentDeploymentSamples.Sort(CompareDeploymentSamples);
            for (int i = 0; i < CurrentDeploymentSamples.Count; i++)
                CurrentDeploymentUnits.Add(CurrentDeploymentSamples[i].Unit);

            var mode = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            object currentMode = mode == null ? null : mode.CurrentGameMode;
            // Scene handle and game-mode reference identify the battle context; a change in either
            // forces a rebuild even when the samples match.
            int sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            bool sceneOrModeChanged = !_hasDeploymentSnapshot ||
                sceneHandle != _deploymentSceneHandle ||
                !object.ReferenceEquals(currentMode, _deploymentGameMode);
            if (!force && !sceneOrModeChanged && !DeploymentSnapshotChanged())
                return;

            // Copy of the old formations, taken before Groups is replaced; it is the pool from
            // which IDs are reused.
            var previousGroups = Groups.ToList();
            var rebuilt = new List<Formation>();
            var usedIds = new HashSet<int>();
            // Groups arrive largest first, so the biggest new group gets first claim on the old ID
            // it overlaps most.
            foreach (List<Unit> roster in BuildConnectedGroups(CurrentDeploymentUnits))
            {
                var group = new Formation { Blueprint = roster[0].unitBlueprint };
                foreach (Unit unit in roster)
                    group.Roster.Add(unit);
                // Match by current membership so a reordered preview cannot pass
                // one formation's ID to another, and each ID is used only once.
                Formation old = previousGroups
                    .Where(o => !usedIds.Contains(o.View.Id) &&
                        o.Roster.Overlaps(group.Roster))
                    .OrderByDescending(o => o.Roster.Count(u => group.Roster.Contains(u)))
                    .ThenBy(o => o.View.Id)
                    .FirstOrDefault();
                // Example: old formation 3 held A, B and C, and old formation 5 held D. A new
                // group {A, B, D} shares two units with 3 and one with 5, so it takes ID 3. A
                // later group {C} overlaps only 3, which is already used, so it gets a fresh ID.
                Initialize(group, roster[0].Team, old == null ? _nextId++ : old.View.Id);
                usedIds.Add(group.View.Id);
                // Slots are captured after Initialize because they need its Anchor and Facing.
                CaptureDeploymentSlots(group);
                rebuilt.Add(group);
            }

            // Formations with no surviving units drop out here, along with their vacancy and
            // refill state.
            Groups.Clear();
            Groups.AddRange(rebuilt);
            ByUnit.Clear();
            foreach (Formation group in Groups)
                foreach (Unit unit in group.Roster)
                    ByUnit[unit] = group;
            // Units must be rebuilt from the new rosters, otherwise Units would still list members
            // of discarded formations.
            RebuildUnitSnapshot();
            DeploymentSamples.Clear();
            DeploymentSamples.AddRange(CurrentDeploymentSamples);
            _deploymentSceneHandle = sceneHandle;
            _deploymentGameMode = currentMode;
            _hasDeploymentSnapshot = true;
        }

        /// <summary>
        /// Orders samples by team, then RuntimeIndex, then instance ID; the comparison never
        /// returns 0 for two different units.
        /// </summary>
        private static int CompareDeploymentSamples(DeploymentSample a, DeploymentSample b)
        {
            int team = a.Team.CompareTo(b.Team);
            if (team != 0)
                return team;
            int runtime = a.RuntimeIndex.CompareTo(b.RuntimeIndex);
            if (runtime != 0)
                return runtime;
            // This is only a deterministic last resort; RuntimeIndex remains
            // the primary order.
            return a.Unit.GetInstanceID().CompareTo(b.Unit.GetInstanceID());
        }

        /// <summary>
        /// Any count difference, any identity or blueprint change, a move beyond 0.02, or a facing
        /// turn beyond the dot threshold reports a change; only the first difference is needed.
        /// </summary>
        private static bool DeploymentSnapshotChanged()
        {
            if (DeploymentSamples.Count != CurrentDeploymentSamples.Count)
                return true;

            const float epsilonSquared = DeploymentPositionEpsilon * DeploymentPositionEpsilon;
            for (int i = 0; i < DeploymentSamples.Count; i++)
            {
                DeploymentSample old = DeploymentSamples[i];
                DeploymentSample current = CurrentDeploymentSamples[i];
                if (old.Unit != current.Unit ||
                    old.RuntimeIndex != current.RuntimeIndex ||
                    old.Team != current.Team ||
                    old.Blueprint != current.Blueprint)
                {
                    return true;
                }
                if ((old.Position - current.Position).sqrMagnitude > epsilonSquared)
                    return true;

                Vector3 oldFacing = Flat(old.Facing).normalized;
                Vector3 currentFacing = Flat(current.Facing).normalized;
                // When either facing is a zero vector, the dot test would be meaningless, so exact
                // equality is required instead.
                if (oldFacing.sqrMagnitude < MinDirectionSqrMagnitude ||
                    currentFacing.sqrMagnitude < MinDirectionSqrMagnitude)
                {
                    if (oldFacing != currentFacing)
                        return true;
                }
                else if (Vector3.Dot(oldFacing, currentFacing) < DeploymentFacingDot)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets a new formation's view to defaults. Width starts as the roster count (one line),
        /// but CaptureDeploymentSlots then replaces it with the captured width.
        /// </summary>
        private static void Initialize(Formation g, Team team, int stableId)
        {
            g.AutoAssemblyStartedAt = Time.time;
            g.AutoAssemblySettledSince = 0f;
            g.AutoAssemblyFinished = false;
            g.AutoAssemblyCacheFixedTime = float.NegativeInfinity;
            g.View.Id = stableId;
            g.View.Team = team;
            g.View.StartingStrength = g.Roster.Count;
            g.View.AliveCount = g.Roster.Count;
            g.View.Order = BattleOrderMode.Auto;
            g.View.Shape = BattleFormationShape.Block;
            g.View.Spacing = SlotSpacing;
            g.View.DepthSpacing = SlotSpacing;
            g.View.Members = g.Roster.OrderBy(u => u.RuntimeIndex).ToList();
            // Center averages every roster member; at this point the roster holds only units that
            // were alive when sampled.
            g.View.Anchor = Center(g.Roster);
            // Summed flat facings of all members. Example: two men facing +x and -x sum to zero,
            // the normalized result stays zero, and the formation falls back to world forward.
            Vector3 facing = g.Roster.Aggregate(Vector3.zero, (a, u) => a + Flat(Facing(u))).normalized;
            g.View.Facing = facing.sqrMagnitude < MinDirectionSqrMagnitude
                ? Vector3.forward
                : facing;
            g.View.Width = Math.Max(1, g.Roster.Count);
            g.View.Destination = g.View.Anchor;
        }

        /// <summary>
        /// Splits a roster by combined geometric adjacency and facing similarity.
        /// Disconnected blocks within one team thus receive independent GUI IDs.
        /// </summary>
        private static List<List<Unit>> BuildConnectedGroups(IList<Unit> units)
        {
            // Samples use RuntimeIndex as the key and carry team and blueprint, so BuildComponents
            // can keep teams and unit types apart.
            var samples = new List<FormationMembership.Sample>(units.Count);
            foreach (Unit unit in units)
            {
                samples.Add(new FormationMembership.Sample
                {
                    Key = unit.RuntimeIndex,
                    Team = (int)unit.Team,
                    Blueprint = unit.unitBlueprint,
                    Position = Position(unit),
                    Forward = Facing(unit)
                });
            }
            // Returns one component ID per sample, in the same order as the units list, which the
            // loop below relies on.
            int[] componentIds = FormationMembership.BuildComponents(
                samples, MembershipFacingCosine);
            var componentList = new List<List<Unit>>();
            var componentMap = new Dictionary<int, List<Unit>>();
            for (int i = 0; i < units.Count; i++)
            {
                List<Unit> component;
                if (!componentMap.TryGetValue(componentIds[i], out component))
                {
                    component = new List<Unit>();
                    componentMap[componentIds[i]] = component;
                    componentList.Add(component);
                }
                component.Add(units[i]);
            }
            // Largest component first; ties go to the component holding the lowest RuntimeIndex,
            // so the order repeats for the same deployment.
            componentList = componentList
                .OrderByDescending(group => group.Count)
                .ThenBy(group => group.Min(unit => unit.RuntimeIndex))
                .ToList();
            return componentList;
        }

        /// <summary>
        /// Rebuilds slots from the current Width, Spacing and Facing. Living members are sorted
        /// front to back, snapped to a captured grid, then dealt into rows of Width starting at the
        /// front. Dead members lose their slots and bodies.
        /// </summary>
        private static void RebuildSlots(Formation g)
        {
            g.Slots.Clear();
            g.Bodies.Clear();
            // Front-most first (largest projection on facing); ties go left to right, then by
            // RuntimeIndex.
            List<Unit> members = g.Roster.Where(IsAlive)
                .OrderByDescending(u => Vector3.Dot(Position(u), g.View.Facing))
                .ThenBy(u => Vector3.Dot(Position(u), Vector3.Cross(Vector3.up, g.View.Facing)))
                .ThenBy(u => u.RuntimeIndex)
                .ToList();
            Vector3 right = Vector3.Cross(Vector3.up, g.View.Facing).normalized;
            // Manual width is the number of files. Row 0 is the front row and
            // overflow forms deeper rows behind it.
            var samples = new List<AutoFormationGridMath.Sample>(members.Count);
            for (int i = 0; i < members.Count; i++)
            {
                Vector3 point = Position(members[i]);
                samples.Add(new AutoFormationGridMath.Sample(
                    i, Vector3.Dot(point, right), Vector3.Dot(point, g.View.Facing)));
            }
            // The grid capture reorders members by cell, so the row dealing below follows the
            // men's actual grid positions rather than the raw sort.
            AutoFormationGridMath.Layout ordered = AutoFormationGridMath.Capture(
                samples, 0.648f, SlotSpacing);
            var stable = new List<Unit>(members.Count);
            foreach (AutoFormationGridMath.Cell cell in ordered.Cells)
                stable.Add(members[cell.Id]);
            members = stable;

            // Width is at least 1; rows rounds up, so 10 men at width 4 give 3 rows with 2 in the
            // last.
            int width = Math.Max(1, g.View.Width);
            int rows = Mathf.CeilToInt(members.Count / (float)width);
            // The depth shift applies only when there is more than one row and some member can
            // carry a shield.
            bool wedgeDepth = members.Count > width && members.Any(unit => Testudo.ShieldRig.HasPotentialShield(unit));
            float columnPitch = FormationMarchPace.FrontPairSpacingForOrder(g.View.Spacing);
            // The separate depth pitch is used only when a specialist switched it on through
            // SyncAutoSpecialistDimensions.
            float rowPitch = g.View.UseDepthSpacing && g.View.DepthSpacing > 0
                ? g.View.DepthSpacing : g.View.Spacing;
            var local = new List<Vector3>(members.Count);
            // Deep plans are asymmetric at the rear when the final row is
            // partial. Keep the same row origin, then center the depth
            // footprint without changing front(+)/rear(-) signs.
            float depthOffset = 0f;
            for (int i = 0; i < members.Count; i++)
            {
                // Side offset centres each row; a partial row is shifted by (width - inRow) / 2 in
                // integer steps. Example: width 4, two men in the last row, shift 1, columns 0 and
                // 1 land at -0.5 and +0.5 spacing, so the row is centred. With three men the shift
                // is 0, so they sit at -1.5, -0.5 and +0.5.
                int col = i % width;
                int row = i / width;
                int inRow = Math.Min(width, members.Count - row * width);
                float side = ((width - inRow) / 2 + col - (width - 1) * 0.5f) * g.View.Spacing;
                // Row 0 gets the largest positive depth (front). Example: 6 men, width 4, pitch
                // 1.35: the front row is at +0.675 and the rear at -0.675, their mean is 0.225,
                // and after centring they become +0.45 and -0.9.
                float depth = ((rows - 1) * 0.5f - row) * rowPitch;
                // Every rank behind the first moves by rowPitch minus the front-pair pitch, so
                // ranks keep the same gap among themselves while the first gap changes.
                if (wedgeDepth && row > 0)
                    depth += rowPitch - columnPitch;
                Vector3 spot = Vector3.Cross(Vector3.up, g.View.Facing) * side + g.View.Facing * depth;
                local.Add(spot);
                depthOffset += depth;
                CacheBody(g, members[i]);
            }
            // Mean depth over all slots. Subtracting it puts the centroid of the slots on the
            // anchor even when the last row is partial.
            float depthCenter = depthOffset / Math.Max(1, local.Count);
            for (int i = 0; i < members.Count; i++)
                g.Slots[members[i]] = local[i] - g.View.Facing * depthCenter;
            CaptureSlotGeometry(g, g.View.Spacing, rowPitch);
            // The anchor is not moved here, so the next Update delta is measured from it.
            g.LastAutoCenter = g.View.Anchor;
            g.HasAutoCenter = true;
            g.SlotFacing = g.View.Facing;
            // Slots are now built in the current facing, so no extra rotation remains.
            g.SlotRotation = Quaternion.identity;
        }

        /// <summary>
        /// Keeps deployed men where they stand: their positions are snapped to a captured grid and
        /// stored as slots. The deployment bounds are recorded for the view. The result stays in
        /// place except for stock squires without a coherent front, which are rebuilt as a regular
        /// grid.
        /// </summary>
        private static void CaptureDeploymentSlots(Formation g)
        {
            g.Slots.Clear();
            g.Bodies.Clear();
            var members = g.Roster.Where(IsAlive).ToList();
            Vector3 forward = Flat(g.View.Facing).normalized;
            if (forward.sqrMagnitude < MinDirectionSqrMagnitude)
                forward = Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            var samples = new List<AutoFormationGridMath.Sample>(members.Count);
            // Bounds start inverted so that the first member sets both ends; with no members they
            // are never written.
            float minSide = float.PositiveInfinity, maxSide = float.NegativeInfinity;
            float minFront = float.PositiveInfinity, maxFront = float.NegativeInfinity;
            for (int i = 0; i < members.Count; i++)
            {
                Vector3 p = Position(members[i]);
                // Bounds are measured relative to the anchor, so DeploymentBoundsCenter is the
                // anchor plus the centred side and front offsets, kept at the anchor's height.
                Vector3 relative = p - g.View.Anchor;
                float side = Vector3.Dot(relative, right);
                float depth = Vector3.Dot(relative, forward);
                minSide = Math.Min(minSide, side);
                maxSide = Math.Max(maxSide, side);
                minFront = Math.Min(minFront, depth);
                maxFront = Math.Max(maxFront, depth);
                samples.Add(new AutoFormationGridMath.Sample(
                    i, Vector3.Dot(p, right), Vector3.Dot(p, forward)));
                CacheBody(g, members[i]);
            }
            if (members.Count > 0)
            {
                float centerSide = (minSide + maxSide) * 0.5f;
                float centerFront = (minFront + maxFront) * 0.5f;
                g.View.HasDeploymentBounds = true;
                g.View.DeploymentMinSide = minSide;
                g.View.DeploymentMaxSide = maxSide;
                g.View.DeploymentMinFront = minFront;
                g.View.DeploymentMaxFront = maxFront;
                g.View.DeploymentBoundsCenter = g.View.Anchor + right * centerSide + forward * centerFront;
                g.View.DeploymentBoundsCenter.y = g.View.Anchor.y;
            }
            AutoFormationGridMath.Layout layout = AutoFormationGridMath.Capture(
                samples, 0.648f, SlotSpacing);
            // Only a stock squire group of two or more men with no contiguous majority rank takes
            // the canonical grid.
            bool squireCanonical = SquireIdentity.IsStockSquire(g.Blueprint) &&
                members.Count > 1 && !HasCoherentSquireFront(layout);

            foreach (AutoFormationGridMath.Cell cell in layout.Cells)
                g.Slots[members[cell.Id]] = right * cell.Lateral + g.View.Facing * cell.Depth;

            // Squires without a coherent front fall back to a rebuilt grid;
            // every other deployment keeps its captured layout.
            g.View.Width = squireCanonical
                ? SquireFallbackWidth(members.Count)
                : layout.Width;
            // Captured lateral pitch is clamped to 0.7 to 4 before it becomes the view's spacing;
            // the slot geometry keeps the raw pitches.
            g.View.Spacing = squireCanonical
                ? SlotSpacing
                : Mathf.Clamp(layout.LateralPitch, 0.7f, 4f);
            CaptureSlotGeometry(g, layout.LateralPitch, layout.DepthPitch);
            g.LastAutoCenter = g.View.Anchor;
            g.HasAutoCenter = true;
            g.SlotFacing = g.View.Facing;
            g.SlotRotation = Quaternion.identity;
            // The rebuild uses the fallback width and the default spacing set just above, and it
            // overwrites the captured slots.
            if (squireCanonical)
                RebuildSlots(g);
        }

        /// <summary>
        /// True when a one-file layout steps evenly, or when any rank, not only the front one,
        /// holds enough members spaced at the lateral pitch. Tolerance is the larger of 0.30 and 35
        /// percent of the pitch; at pitch 1.35 a gap between 0.8775 and 1.8225 passes.
        /// </summary>
        private static bool HasCoherentSquireFront(AutoFormationGridMath.Layout layout)
        {
            if (layout == null || layout.Cells.Count < 2 || layout.Width < 1)
                return false;
            // Pitches are floored at 0.01 so that the division into ranks below never divides by
            // zero.
            float lateralPitch = Mathf.Max(0.01f, layout.LateralPitch);
            float depthPitch = Mathf.Max(0.01f, layout.DepthPitch);
            if (layout.Width == 1)
            {
                // A single file is coherent when every step between its
                // ranks is close to the depth pitch.
                var depths = layout.Cells
                    .Select(cell => cell.Depth)
                    .OrderByDescending(depth => depth)
                    .ToList();
                for (int i = 1; i < depths.Count; i++)
                {
                    if (Mathf.Abs(depths[i - 1] - depths[i] - depthPitch) >
                        Mathf.Max(0.30f, depthPitch * 0.35f))
                        return false;
                }
                return true;
            }

            float frontDepth = layout.Cells.Max(cell => cell.Depth);
            // A rank counts only when it holds a contiguous majority of the
            // layout's width.
            int minimumFrontCount = Mathf.Max(2,
                Mathf.CeilToInt(layout.Width * 0.72f));
            // Cells are grouped into ranks by rounding their distance behind the front cell to
            // whole depth pitches.
            foreach (var rank in layout.Cells
                .GroupBy(cell => Mathf.RoundToInt((frontDepth - cell.Depth) / depthPitch)))
            {
                var fileSlots = rank.OrderBy(cell => cell.Lateral).ToList();
                if (fileSlots.Count < minimumFrontCount)
                    continue;
                bool contiguous = true;
                for (int i = 1; i < fileSlots.Count; i++)
                {
                    if (Mathf.Abs(fileSlots[i].Lateral - fileSlots[i - 1].Lateral - lateralPitch) >
                        Mathf.Max(0.30f, lateralPitch * 0.35f))
                    {
                        contiguous = false;
                        break;
                    }
                }
                if (contiguous)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Width is the larger of twice the square root and a fifth of the count, capped by the
        /// count. Example: 9 men give max(6, 2) = 6; 100 give 20; 2 give min(2, 3) = 2.
        /// </summary>
        private static int SquireFallbackWidth(int count)
        {
            if (count <= 1)
                return 1;
            int robustWidth = Mathf.CeilToInt(Mathf.Sqrt(count) * 2f);
            int beltWidth = Mathf.CeilToInt(count / 5f);
            return Mathf.Min(count, Mathf.Max(robustWidth, beltWidth));
        }

        private static void CacheBody(Formation g, Unit unit)
        {
            // A unit without a hip stores a null body, and every reader checks for null before
            // using it.
            Rigidbody body = unit == null || unit.Hip == null
                ? null : unit.Hip.GetComponent<Rigidbody>();
            g.Bodies[unit] = body;
        }

        /// <summary>
        /// Assigns seat IDs in RuntimeIndex order, so IDs depend only on membership, not on
        /// dictionary order. Pitches are floored at 0.01.
        /// </summary>
        private static void CaptureSlotGeometry(Formation g,
            float lateralPitch, float depthPitch)
        {
            g.SlotGeometry.Clear();
            g.SlotByUnit.Clear();
            g.SlotLateralPitch = Mathf.Max(0.01f, lateralPitch);
            g.SlotDepthPitch = Mathf.Max(0.01f, depthPitch);
            foreach (KeyValuePair<Unit, Vector3> assignment in g.Slots
                .OrderBy(pair => pair.Key.RuntimeIndex))
            {
                int id = g.SlotGeometry.Count;
                g.SlotGeometry.Add(assignment.Value);
                g.SlotByUnit[assignment.Key] = id;
                // Called only to create the key if the unit has none yet; the return value is not
                // needed here.
                GetRefillKey(g, assignment.Key);
            }
        }

        /// <summary>
        /// Returns the unit's existing key or hands out the next one; keys are never reused within
        /// a formation.
        /// </summary>
        private static int GetRefillKey(Formation g, Unit unit)
        {
            int key;
            if (g.RefillKeyByUnit.TryGetValue(unit, out key))
                return key;
            key = g.NextRefillKey++;
            g.RefillKeyByUnit[unit] = key;
            return key;
        }

        /// <summary>
        /// Dimensions are synced before the order leaves Auto, because the sync only acts on Auto.
        /// SetFacing and SetWidth each rebuild the slots. Re-estimating LastAutoCenter keeps
        /// Update's next anchor delta from including the reshaping.
        /// </summary>
        internal static bool SetMove(int id, Vector3 destination, Vector3 facing, int width)
        {
            Formation g = Find(id);
            if (!CanCommand(g))
                return false;
            SyncAutoSpecialistDimensions(g);
            InvalidateVacancyPlan(g);
            g.View.Order = BattleOrderMode.Move;
            g.View.Destination = destination;
            // A zero or vertical facing is ignored by SetFacing, so the old facing is kept.
            SetFacing(g, facing);
            // A move always marks the width as manual, so later specialist dimensions no longer
            // change it.
            SetWidth(g, width);
            g.LastAutoCenter = EstimateAnchor(g);
            g.HasAutoCenter = true;
            return true;
        }
        /// <summary>
        /// Moves several formations as one rigid block: each anchor's flat offset from their
        /// average centre is rotated by the turn from the average old facing to the new one.
        /// Example: with facings from +z to +x, a squad 5 to the left of the centre lands 5 along
        /// +z of the destination, which is still its left.
        /// </summary>
        internal static bool SetMoveMany(IList<int> ids, Vector3 destination, Vector3 facing, int width)
        {
            if (ids == null || ids.Count == 0)
                return false;
            // Distinct drops an ID that appears twice; Find returns null for an unknown ID and
            // CanCommand rejects null.
            List<Formation> groups = ids.Select(Find).Where(CanCommand).Distinct()
                .Where(g => g.View.Team == CommandTeam).ToList();
            if (groups.Count == 0)
                return false;
            // One averaged rigid placement preserves the authored relation
            // between simultaneously dragged squads instead of stacking them.
            Vector3 originCenter = groups.Aggregate(Vector3.zero, (p, g) => p + g.View.Anchor) / groups.Count;
            Vector3 oldFacing = Flat(groups.Aggregate(Vector3.zero, (sum, g) => sum + g.View.Facing)).normalized;
            Vector3 newFacing = Flat(facing).normalized;
            // If the old facings cancel out, or the new facing is zero, offsets are kept
            // unrotated.
            Quaternion turn = oldFacing.sqrMagnitude > MinDirectionSqrMagnitude &&
                newFacing.sqrMagnitude > MinDirectionSqrMagnitude ?
                Quaternion.FromToRotation(oldFacing, newFacing) : Quaternion.identity;
            foreach (Formation g in groups)
            {
                Vector3 relative = g.View.Anchor - originCenter;
                relative.y = 0f;
                Vector3 groupDestination = destination + turn * relative;
                SetMove(g.View.Id, groupDestination, facing, width);
            }
            return true;
        }
        /// <summary>
        /// The target must be alive and on another team. TargetFormationId is -1 when the target
        /// belongs to no formation; Update then falls back to the nearest enemy once the target
        /// dies.
        /// </summary>
        internal static bool SetAttack(int id, Unit target)
        {
            Formation g = Find(id);
            if (!CanCommand(g) || !IsAlive(target) || target.Team == g.View.Team)
                return false;
            SyncAutoSpecialistDimensions(g);
            InvalidateVacancyPlan(g);
            g.View.Order = BattleOrderMode.Attack;
            g.View.Target = target;
            Formation tg; g.View.TargetFormationId = ByUnit.TryGetValue(target, out tg) ? tg.View.Id : -1;
            // Only the starting destination; Update moves it onto the target every frame while the
            // target lives.
            g.View.Destination = Position(target);
            g.LastAutoCenter = EstimateAnchor(g);
            g.HasAutoCenter = true;
            return true;
        }
        /// <summary>
        /// Holds at the current anchor without re-centring or rebuilding slots, unlike SetHaltMany.
        /// </summary>
        internal static bool SetHold(int id)
        {
            Formation g = Find(id);
            if (!CanCommand(g))
                return false;
            SyncAutoSpecialistDimensions(g);
            InvalidateVacancyPlan(g);
            g.View.Order = BattleOrderMode.Hold;
            g.View.Destination = g.View.Anchor;
            g.View.Target = null; g.View.TargetFormationId = -1;
            return true;
        }
        internal static bool SetHaltMany(IList<int> ids)
        {
            // The line keeps its authored formation and frame; it only stops and
            // anchors a fresh hold at its actual surviving men.
            bool any = false;
            if (ids == null) return false;
            foreach (int formationId in ids)
            {
                Formation g = Find(formationId);
                if (!CanCommand(g))
                    continue;
                SyncAutoSpecialistDimensions(g);
                InvalidateVacancyPlan(g);
                // Center of no living men is the zero vector, so a formation with all members dead
                // anchors at the origin.
                g.View.Anchor = Center(g.Roster.Where(IsAlive));
                RebuildSlots(g);
                g.View.Order = BattleOrderMode.Hold;
                g.View.Destination = g.View.Anchor;
                g.View.Target = null; g.View.TargetFormationId = -1;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Returns a formation to Auto. A released stock squire group is re-centred and rebuilt;
        /// other formations restart the assembly window. Dimensions are synced after the order
        /// becomes Auto, since the sync only acts then.
        /// </summary>
        internal static bool SetAuto(int id)
        {
            Formation g = Find(id);
            if (!CanCommand(g))
                return false;
            InvalidateVacancyPlan(g);
            if (g.SquireCombatReleased && SquireIdentity.IsStockSquire(g.Blueprint))
            {
                // Rejoining the square is a fresh auto order from the
                // survivors' current centre.
                g.SquireCombatReleased = false;
                g.View.Anchor = Center(g.Roster.Where(IsAlive));
                RebuildSlots(g);
                g.View.Destination = g.View.Anchor;
            }
            g.View.Order = BattleOrderMode.Auto;
            if (!SquireIdentity.IsStockSquire(g.Blueprint))
            {
                g.AutoAssemblyStartedAt = Time.time;
                g.AutoAssemblySettledSince = 0f;
                g.AutoAssemblyFinished = false;
                g.AutoAssemblyCacheFixedTime = float.NegativeInfinity;
            }
            g.View.Target = null; g.View.TargetFormationId = -1;
            SyncAutoSpecialistDimensions(g);
            return true;
        }
        /// <summary>
        /// Column is width 1, Line is every living man, and any other shape is the rounded-up
        /// square root. Example: 10 alive gives a Block width of 4.
        /// </summary>
        internal static bool SetShape(int id, BattleFormationShape shape)
        {
            Formation g = Find(id);
            if (!CanCommand(g))
                return false;
            InvalidateVacancyPlan(g);
            g.HasManualShape = true;
            g.View.Shape = shape;
            // SetWidth rebuilds once here, and StartReformIfAuto rebuilds again after re-centring
            // when the order is Auto.
            SetWidth(g, shape == BattleFormationShape.Column ? 1 :
                shape == BattleFormationShape.Line ? g.View.AliveCount :
                Math.Max(1, (int)Math.Ceiling(Math.Sqrt(g.View.AliveCount))));
            StartReformIfAuto(g);
            return true;
        }
        internal static bool SetWidth(int id, int width)
        {
            Formation g = Find(id);
            if (!CanCommand(g))
                return false;
            InvalidateVacancyPlan(g);
            SetWidth(g, width);
            StartReformIfAuto(g);
            return true;
        }
        internal static bool SetFacing(int id, Vector3 facing)
        {
            Formation g = Find(id);
            if (!CanCommand(g))
                return false;
            InvalidateVacancyPlan(g);
            SetFacing(g, facing);
            StartReformIfAuto(g);
            return true;
        }
        internal static bool SetSpacing(int id, float spacing)
        {
            Formation g = Find(id);
            // NaN or infinite spacing is rejected before it can reach the slot math.
            if (!CanCommand(g) || float.IsNaN(spacing) || float.IsInfinity(spacing))
                return false;
            InvalidateVacancyPlan(g);
            g.HasManualSpacing = true;
            // A stored spacing below 0.7 remains attainable.
            float lower = g.View.Spacing < 0.7f ? g.View.Spacing : 0.7f;
            g.View.Spacing = Mathf.Clamp(spacing, lower, 4f);
            // A manual spacing sets the depth pitch to match and turns the separate depth pitch
            // off.
            g.View.DepthSpacing = g.View.Spacing;
            g.View.UseDepthSpacing = false;
            RebuildSlots(g);
            StartReformIfAuto(g);
            return true;
        }
        /// <summary>
        /// Under Auto, a shape change re-centres on the living men, rebuilds slots and switches to
        /// Reform. Update returns it to Auto once HasArrived holds; any other order keeps its
        /// anchor.
        /// </summary>
        private static void StartReformIfAuto(Formation g)
        {
            if (g.View.Order != BattleOrderMode.Auto) return;
            g.View.Anchor = Center(g.Roster.Where(IsAlive));
            RebuildSlots(g);
            g.View.Destination = g.View.Anchor;
            g.View.Order = BattleOrderMode.Reform;
        }
        /// <summary>
        /// Drops every yield, offset and entrant for the formation. A zero NextVacancyPlanAt makes
        /// the next RefreshVacancyPlan run at once instead of waiting out the interval.
        /// </summary>
        private static void InvalidateVacancyPlan(Formation g)
        {
            if (g == null)
                return;
            Testudo.FriendlyBodyPassageRelief.ClearForFormation(Testudo.FriendlyBodyPassageRelief.ScopedGroupId(
                Testudo.FriendlyBodyPassageRelief.GroupKind.GenericCab, g.View.Id), Time.time);
            g.ActiveVacancyYields.Clear();
            g.VacancyYieldSince.Clear();
            g.VacancyYieldSides.Clear();
            g.VacancyOffsets.Clear();
            g.VacancyEntrants.Clear();
            g.VacancyScanCursor = 0;
            g.NextVacancyPlanAt = 0f;
        }
        /// <summary>
        /// Example: width 0 becomes 1; width 50 with 12 alive becomes 12. With nobody alive the
        /// upper bound is also 1.
        /// </summary>
        private static void SetWidth(Formation g, int width)
        {
            g.HasManualWidth = true;
            g.View.Width = Mathf.Clamp(width, 1, Math.Max(1, g.View.AliveCount));
            RebuildSlots(g);
        }
        /// <summary>
        /// Only Auto formations accept dimensions from the phalanx controller for this ID. Apply
        /// changes width, spacing and depth spacing in place, honouring the manual flags. The slots
        /// are rebuilt only when something changed.
        /// </summary>
        private static void SyncAutoSpecialistDimensions(Formation g)
        {
            // Only formations still on Auto take the specialist dimensions.
            if (g == null || g.View.Order != BattleOrderMode.Auto)
                return;
            int width;
            float spacing, depthPitch;
            if (!Testudo.PhalanxController.TryGetAutoDimensions(g.View.Id, out width, out spacing,
                out depthPitch))
                return;
            bool changed = AutoSpecialistDimensions.Apply(g.View.AliveCount, width,
                spacing, depthPitch, g.HasManualWidth, g.HasManualSpacing,
                g.HasManualShape, ref g.View.Width, ref g.View.Spacing,
                ref g.View.DepthSpacing);
            // Switch to a separate depth spacing once the specialist supplies one.
            if (!g.HasManualSpacing && !g.HasManualShape &&
                !g.View.UseDepthSpacing && depthPitch > 0f && spacing > 0f)
                changed = true;
            if (!g.HasManualSpacing && !g.HasManualShape && depthPitch > 0f && spacing > 0f)
                g.View.UseDepthSpacing = true;
            if (changed)
                RebuildSlots(g);
        }
        /// <summary>
        /// The facing is flattened and normalized; a vertical or zero input becomes a zero vector
        /// and is ignored, leaving facing and slots unchanged.
        /// </summary>
        private static void SetFacing(Formation g, Vector3 facing)
        {
            facing = Flat(facing).normalized;
            if (facing.sqrMagnitude > MinDirectionSqrMagnitude)
            {
                g.View.Facing = facing;
                RebuildSlots(g);
            }
        }
        private static bool CanCommand(Formation g)
        {
            // Every player command passes through here: battle active, supported mode, formation
            // exists, not broken, and on the command team.
            if (!_active || !IsSupportedBattle || g == null || g.View.Broken ||
                g.View.Team != CommandTeam)
                return false;
            return true;
        }
        private static Formation Find(int id)
        {
            return Groups.FirstOrDefault(g => g.View.Id == id);
        }
        /// <summary>
        /// Returns -1 for null or for units in no formation.
        /// </summary>
        internal static int FormationId(Unit unit)
        {
            Formation group;
            return unit != null && ByUnit.TryGetValue(unit, out group) ? group.View.Id : -1;
        }
        internal static bool IsBroken(Unit unit)
        {
            Formation group;
            return unit != null && ByUnit.TryGetValue(unit, out group) && group.View.Broken;
        }
        /// <summary>
        /// True for Move, Attack, Hold and Reform; Auto and broken formations count as having no
        /// manual order.
        /// </summary>
        internal static bool HasManualOrder(Unit unit)
        {
            Formation group;
            return unit != null && ByUnit.TryGetValue(unit, out group) &&
                !group.View.Broken && group.View.Order != BattleOrderMode.Auto;
        }
        /// <summary>
        /// Outputs the formation's flat facing; false when the unit has no unbroken formation or
        /// the facing is zero.
        /// </summary>
        internal static bool TryGetFacing(Unit unit, out Vector3 facing)
        {
            Formation group;
            if (unit != null && ByUnit.TryGetValue(unit, out group) && !group.View.Broken)
            {
                facing = Flat(group.View.Facing).normalized;
                return facing.sqrMagnitude > MinDirectionSqrMagnitude;
            }
            facing = Vector3.zero;
            return false;
        }
        internal static bool CanVolley(Unit unit)
        {
            // Broken squads have deliberately ended their combat order.
            return IsAlive(unit) && !IsBroken(unit);
        }
        /// <summary>
        /// The unit's own target is kept unless BattleOrderRules approves the formation's forced
        /// target; a null formation target always keeps the native one.
        /// </summary>
        internal static Unit OverrideTarget(Unit unit, Unit nativeTarget)
        {
            Formation g;
            if (unit == null || !ByUnit.TryGetValue(unit, out g) ||
                g.View.Target == null || !BattleOrderRules.ShouldUseForcedTarget(
                    g.View.Order == BattleOrderMode.Attack, g.View.Broken,
                    IsAlive(g.View.Target), g.View.Target.Team != g.View.Team))
                return nativeTarget;
            return g.View.Target;
        }

        /// <summary>
        /// Per-frame driver: adopts reinforcements every second, confirms deaths every 0.25 s, then
        /// for each unbroken formation follows the anchor and facing, keeps attack targets alive,
        /// completes Move and Reform orders, and rescans Auto targets.
        /// </summary>
        internal static void Update()
        {
            if (!_active)
                return;

            if (Time.unscaledTime >= _nextRosterSweep)
            {
                _nextRosterSweep = Time.unscaledTime + 1f;
                // Reinforcements form standalone battle-local formations rather
                // than being hidden inside the deployment group.
                Unit[] allUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
                // Alive units outside every formation are grouped in team then RuntimeIndex order
                // and each group becomes a new formation with a fresh ID.
                var unowned = allUnits.Where(u => IsAlive(u) && !ByUnit.ContainsKey(u))
                    .OrderBy(u => (int)u.Team).ThenBy(u => u.RuntimeIndex).ToList();
                foreach (var roster in BuildConnectedGroups(unowned))
                {
                    Unit representative = roster[0];
                    var g = new Formation { Blueprint = representative.unitBlueprint };
                    foreach (Unit u in roster)
                        g.Roster.Add(u);
                    // Reinforcement groups never reuse old IDs; only deployment rebuilds match IDs
                    // by overlap.
                    Initialize(g, representative.Team, _nextId++);
                    Groups.Add(g);
                    foreach (Unit u in g.Roster)
                        ByUnit[u] = g;
                    foreach (Unit u in g.Roster)
                        SubscribeDeath(u);
                    CaptureDeploymentSlots(g);
                }
                RebuildUnitSnapshot();
            }
            // Deaths are confirmed in batches, so counts, breaking and refills lag by up to a
            // quarter second.
            if (Time.unscaledTime >= _nextDeathSweep)
            {
                _nextDeathSweep = Time.unscaledTime + 0.25f;
                foreach (Formation g in Groups)
                    UpdateDeaths(g);
            }

            foreach (Formation g in Groups)
            {
                // Latching assembly as finished keeps OwnsGenericAutoAssemblyMotor from reporting
                // an assembly for a broken formation.
                if (g.View.Broken)
                {
                    g.AutoAssemblyFinished = true;
                    continue;
                }

                // Evaluated before the order changes below; it can also close the assembly latch
                // as a side effect.
                bool genericAssemblyEligible = OwnsGenericAutoAssemblyMotor(g);
                RefreshVacancyPlan(g, false);
                if (g.View.Order == BattleOrderMode.Auto && g.Slots.Count > 1)
                {
                    // Squires keep their own facing and turn towards the
                    // threat; other formations follow their members' facing.
                    bool squire = SquireIdentity.IsStockSquire(g.Blueprint);
                    bool adoptedAssemblyActive = !squire && genericAssemblyEligible;
                    // Non-squires take the average facing of frame members; a zero average fails
                    // the length test below and leaves the facing unchanged.
                    Vector3 squareFacing = squire ? g.View.Facing : AverageFacing(g);
                    if (squire)
                    {
                        Formation threatGroup; Vector3 threatDirection = Vector3.zero;
                        if (IsAlive(g.View.Target) && ByUnit.TryGetValue(g.View.Target, out threatGroup))
                        {
                            threatDirection = Flat(CenterAlive(threatGroup.Roster) - g.View.Anchor).normalized;
                        }
                        // Turns at most 0.28 radians per second towards the threat group's living
                        // centre, and only while the target belongs to a formation.
                        if (threatDirection.sqrMagnitude > .5f)
                        {
                            Vector3 current = Flat(g.View.Facing);
                            Vector3 next = Vector3.RotateTowards(
                                current.normalized, threatDirection, .28f * Time.deltaTime, 0f);
                            squareFacing = next.normalized;
                        }
                    }
                    if (squareFacing.sqrMagnitude > MinDirectionSqrMagnitude &&
                        Vector3.Dot(squareFacing, g.View.Facing) < .99999f)
                    {
                        g.View.Facing = squareFacing;
                        // The slots are rotated as a whole from the facing they were built in,
                        // instead of being rebuilt, so each man keeps his seat.
                        g.SlotRotation = Quaternion.FromToRotation(g.SlotFacing, g.View.Facing);
                    }
                    Vector3 averagePosition = EstimateAnchor(g);
                    // Squire anchors are advanced by the fixed step, and during assembly the
                    // anchor stays put so men converge on it; only other Auto formations drift
                    // with their men.
                    if (g.HasAutoCenter && !squire && !adoptedAssemblyActive)
                    {
                        Vector3 delta = averagePosition - g.LastAutoCenter;
                        delta.y = 0f;
                        // Shifts below 0.001 (0.000001 squared) are ignored, so standing jitter
                        // does not creep the anchor.
                        if (delta.sqrMagnitude > .000001f)
                            g.View.Anchor += delta;
                    }
                    // Updated even when the delta was skipped, so a skipped frame does not pile up
                    // into a later jump.
                    g.LastAutoCenter = averagePosition;
                    g.HasAutoCenter = true;
                }
                else if (g.View.Order == BattleOrderMode.Move || g.View.Order == BattleOrderMode.Attack)
                {
                    // A retained rigid formation translates with the live
                    // men's measured centroid.
                    if (g.Slots.Count > 1)
                    {
                        // The anchor follows the men's measured centroid, while ApplyMovementForce
                        // adds the destination offset, so slots stay relative to where the block
                        // actually is.
                        Vector3 averagePosition = EstimateAnchor(g);
                        if (g.HasAutoCenter)
                        {
                            Vector3 delta = averagePosition - g.LastAutoCenter;
                            delta.y = 0f;
                            if (delta.sqrMagnitude > .000001f)
                                g.View.Anchor += delta;
                        }
                        g.LastAutoCenter = averagePosition;
                        g.HasAutoCenter = true;
                    }
                }

                if (g.View.Order == BattleOrderMode.Attack)
                {
                    if (!IsAlive(g.View.Target))
                    {
                        // First the nearest living man of the same target formation, measured from
                        // the anchor, then the nearest enemy anywhere.
                        g.View.Target = FindLivingTargetInFormation(g.View.TargetFormationId, g.View.Team, g.View.Anchor);
                        if (g.View.Target == null)
                            g.View.Target = FindNearestEnemy(g);
                        if (g.View.Target == null)
                        {
                            // No enemy left to attack: the squad falls back to AUTO.
                            InvalidateVacancyPlan(g);
                            g.View.Order = BattleOrderMode.Auto;
                            g.View.TargetFormationId = -1;
                        }
                        else
                            UpdateTargetFormationId(g);
                    }
                    if (g.View.Order == BattleOrderMode.Attack && IsAlive(g.View.Target))
                        g.View.Destination = Position(g.View.Target);
                }
                // On arrival the anchor jumps to the destination, the slots are rebuilt there in
                // the current facing, and the order becomes Hold.
                if (g.View.Order == BattleOrderMode.Move && HasArrived(g))
                {
                    InvalidateVacancyPlan(g);
                    g.View.Anchor = g.View.Destination;
                    RebuildSlots(g);
                    g.View.Order = BattleOrderMode.Hold;
                }
                else if (g.View.Order == BattleOrderMode.Reform && HasArrived(g))
                {
                    InvalidateVacancyPlan(g);
                    g.View.Order = BattleOrderMode.Auto;
                }

                // Written every frame, because the unit's own targeting can replace these fields
                // between frames.
                if (g.View.Order == BattleOrderMode.Attack && IsAlive(g.View.Target))
                {
                    // Point every living member's target fields at the ordered target.
                    Rigidbody rig = g.View.Target.data == null ? null : g.View.Target.data.mainRig;
                    foreach (Unit u in g.Roster)
                    {
                        if (!IsAlive(u) || u.data == null)
                            continue;
                        if (TargetRigField != null)
                            TargetRigField.SetValue(u.data, rig);
                        if (TargetDataField != null)
                            TargetDataField.SetValue(u.data, g.View.Target.data);
                    }
                }

                // Auto formations only record the nearest enemy every 0.2 s; OverrideTarget does
                // not force it, because it checks for Attack.
                if (g.View.Order == BattleOrderMode.Auto && Time.unscaledTime >= g.NextAutoTargetScanAt)
                {
                    g.NextAutoTargetScanAt = Time.unscaledTime + .2f;
                    g.View.Target = FindNearestEnemy(g);
                }
            }
        }

        /// <summary>
        /// Confirms deaths once per unit through the ConfirmedDeaths set, refreshes the counts,
        /// refills gaps when there are new deaths or an unfinished refill, and breaks the formation
        /// when BattleOrderRules says so.
        /// </summary>
        private static void UpdateDeaths(Formation g)
        {
            var newDeaths = new List<Unit>();
            foreach (Unit u in g.Roster)
            {
                // Re-subscribing each sweep hooks health handlers that did not exist when the
                // member joined; existing hooks are skipped by the dictionary check.
                SubscribeDeath(u);
                if (IsConfirmedDead(u) && g.ConfirmedDeaths.Add(u))
                {
                    g.Dead.Add(u);
                    Testudo.TestudoController.NotifyConfirmedUnitDeath(u);
                    newDeaths.Add(u);
                }
            }
            // Deaths counts Dead, which also holds units reported by the death event but not yet
            // confirmed here.
            g.View.Deaths = g.Dead.Count;
            g.View.AliveCount = g.Roster.Count(IsAlive);
            if (newDeaths.Count > 0 || g.NeedsCasualtyRefill)
                RefillGenericFormationAfterCasualty(g);
            // Breaking happens once: it releases every member from the testudo and phalanx
            // controllers and marks the roster in the archer registry.
            if (!g.View.Broken && BattleOrderRules.ShouldBreak(g.View.StartingStrength, g.View.Deaths))
            {
                g.View.Broken = true;
                g.View.Order = BattleOrderMode.Broken;
                g.View.Target = null;
                InvalidateVacancyPlan(g);
                foreach (Unit u in g.Roster)
                {
                    Testudo.TestudoController.ReleaseForBattleOrder(u);
                    Testudo.PhalanxController.ReleaseForBattleOrder(u);
                }
                ArcherFormationRegistry.MarkBroken(g.Roster);
            }
        }

        /// <summary>
        /// Repacks a generic grid after casualties. Rear seats are added, and each seat is marked
        /// as owned by a living man, reserved for a man not yet confirmed dead, or empty. The
        /// rear-balance planner then moves men one seat at a time, with each move updating the seat
        /// list before the next plan.
        /// </summary>
        private static void RefillGenericFormationAfterCasualty(Formation g)
        {
            // Shield walls and phalanxes that own their Auto formation refill
            // themselves. This generic grid reuses a gap rather than retiring
            // the rank.
            if (g == null || g.SlotGeometry.Count < 2 || g.View.Broken)
                return;
            // Under Auto, if any member belongs to a native testudo or phalanx formation, that
            // controller refills and the pending flag is cleared.
            if (g.View.Order == BattleOrderMode.Auto)
            {
                bool nativeAuto = g.Roster.Any(unit => Testudo.PhalanxController.OwnsAutoFormation(unit) ||
                    Testudo.TestudoController.OwnsAutoFormation(unit));
                if (nativeAuto)
                {
                    g.NeedsCasualtyRefill = false;
                    return;
                }
            }
            // The frame comes from the facing the slots were built in, then the current facing,
            // then world forward; right is recomputed from the chosen forward.
            Vector3 planeForward = Flat(g.SlotFacing);
            Vector3 forward = planeForward.normalized;
            if (forward.sqrMagnitude < MinDirectionSqrMagnitude)
            {
                planeForward = Flat(g.View.Facing);
                forward = planeForward.normalized;
            }
            if (forward.sqrMagnitude < MinDirectionSqrMagnitude)
                forward = Vector3.forward;
            planeForward = Vector3.Cross(Vector3.up, forward);
            Vector3 right = planeForward.normalized;
            // Both pitches are floored at 0.7 for seat grouping, even if the captured geometry was
            // tighter.
            float depthPitch = Mathf.Max(0.7f, g.SlotDepthPitch);

            // `SlotGeometry` holds the battle-opening seats, indexed by
            // assignment id.
            var seats = new List<Testudo.SarissaRearBalancePlanner.Seat>(g.SlotGeometry.Count);
            var owners = new Dictionary<int, Unit>();
            float lateralPitch = Mathf.Max(.7f, g.SlotLateralPitch);
            var baseDepths = g.SlotGeometry.Select(
                position => Vector3.Dot(position, forward)).ToList();
            var baseLaterals = g.SlotGeometry.Select(
                position => Vector3.Dot(position, right)).ToList();
            // Expanded rear seats are appended to SlotGeometry permanently, so their seat IDs
            // continue after the existing ones.
            foreach (var expanded in Testudo.GenericCasualtySlotGrid.ExpandRearSeats(
                baseDepths, baseLaterals, lateralPitch, depthPitch))
            {
                g.SlotGeometry.Add(right * expanded.Lateral + forward * expanded.Depth);
                baseDepths.Add(expanded.Depth);
                baseLaterals.Add(expanded.Lateral);
            }
            var grid = Testudo.GenericCasualtySlotGrid.Build(
                baseDepths, baseLaterals, lateralPitch, depthPitch);
            var activeByReservedSeat = new Dictionary<int, Unit>();
            // Each seat ID keeps its first owner that is not confirmed dead; a second unit mapped
            // to the same seat is ignored.
            foreach (KeyValuePair<Unit, int> nativeSeat in g.SlotByUnit)
            {
                if (g.ConfirmedDeaths.Contains(nativeSeat.Key) ||
                    activeByReservedSeat.ContainsKey(nativeSeat.Value))
                    continue;
                activeByReservedSeat.Add(nativeSeat.Value, nativeSeat.Key);
            }
            foreach (Testudo.GenericCasualtySlotGrid.Cell cell in grid)
            {
                Unit unit = null;
                activeByReservedSeat.TryGetValue(cell.Id, out unit);
                bool knewSeat = unit != null;
                // A seat whose owner is known but not alive and not yet confirmed dead is
                // reserved. A seat whose owner was confirmed dead, or that never had one, is free
                // with owner key -1.
                bool alive = knewSeat && IsAlive(unit);
                bool confirmedFree = !knewSeat || g.ConfirmedDeaths.Contains(unit);
                int ownerKey = knewSeat && !confirmedFree ? GetRefillKey(g, unit) : -1;
                // Only living owners are registered as possible movers, keyed by refill key.
                if (alive)
                    owners[ownerKey] = unit;
                seats.Add(new Testudo.SarissaRearBalancePlanner.Seat
                {
                    Id = cell.Id,
                    Row = cell.Row,
                    Column = cell.Column,
                    OwnerKey = ownerKey,
                    OwnerMovable = alive && IsFrameMember(unit) && !unit.IsRemotelyControlled &&
                        (unit.api == null || !unit.api.IsPossessed),
                    // Only a seat that existed and has not been confirmed
                    // dead is reserved. Never-built planned seats compact.
                    Reserved = knewSeat && !alive && !confirmedFree
                });
            }

            // Tracing is enabled only when the FORMATION_PASSAGE_QA environment variable is
            // exactly "1"; it logs the seat map and each move.
            bool trace = string.Equals(Environment.GetEnvironmentVariable(
                "FORMATION_PASSAGE_QA"), "1", StringComparison.Ordinal);
            if (trace)
            {
                int runtimeDistinct = g.Roster.Where(IsAlive)
                    .Select(unit => unit.RuntimeIndex).Distinct().Count();
                string rowTrace = string.Join(";", seats.GroupBy(seat => seat.Row)
                    .OrderBy(row => row.Key).Select(row =>
                        row.Key + ":" + string.Join(",", row.OrderBy(seat => seat.Column)
                            .Select(seat => seat.Column + "=" + seat.OwnerKey))));
                UnityEngine.Debug.Log("[SarissaRefillQA] begin group=" + g.View.Id.ToString() +
                    " live=" + g.View.AliveCount.ToString() + " slots=" + seats.Count.ToString() +
                    " uniqueActors=" + owners.Count.ToString() + " runtimeDistinct=" +
                    runtimeDistinct.ToString() + " width=" +
                    (seats.Max(seat => seat.Column) - seats.Min(seat => seat.Column) + 1)
                        .ToString() + " lateralPitch=" + lateralPitch.ToString("F3") +
                    " depthPitch=" + depthPitch.ToString("F3") + " rows=" + rowTrace);
            }
            // At most one move per seat, which bounds the loop even if the planner keeps proposing
            // moves.
            int guard = seats.Count;
            // Cleared before planning; it is set again below when the work is left unfinished.
            g.NeedsCasualtyRefill = false;
            Testudo.SarissaRearBalancePlanner.Move move;
            bool unresolved;
            while (guard-- > 0 && Testudo.SarissaRearBalancePlanner.TryPlan(
                seats, g.View.AliveCount, out move, out unresolved) && move != null)
            {
                Testudo.SarissaRearBalancePlanner.Seat from = seats.First(
                    seat => seat.Id == move.FromSeatId);
                Testudo.SarissaRearBalancePlanner.Seat to = seats.First(
                    seat => seat.Id == move.ToSeatId);
                Unit actor;
                // A planned actor that is not a living owner stops planning for this sweep.
                if (!owners.TryGetValue(move.ActorKey, out actor))
                    break;
                if (trace)
                {
                    UnityEngine.Debug.Log("[SarissaRefillQA] move group=" + g.View.Id.ToString() +
                        " actorKey=" + move.ActorKey.ToString() + " runtime=" +
                        actor.RuntimeIndex.ToString() + " from=" + from.Row.ToString() + "/" +
                        from.Column.ToString() + " to=" + to.Row.ToString() + "/" +
                        to.Column.ToString() + " ownerFrom=" + from.OwnerKey + " ownerTo=" +
                        to.OwnerKey);
                }
                // The actor is flagged as catching up, which switches its movement to the
                // velocity-tracking path in ApplyMovementForce and the fixed step.
                Testudo.CasualtyRefillCatchup.Begin(actor.GetInstanceID(), Time.time);
                g.SlotByUnit[actor] = to.Id;
                g.Slots[actor] = g.SlotGeometry[to.Id];
                // The seat list is updated in place so the next TryPlan sees the move already
                // made.
                from.OwnerKey = -1;
                from.OwnerMovable = false;
                to.OwnerKey = GetRefillKey(g, actor);
                to.OwnerMovable = IsFrameMember(actor) && !actor.IsRemotelyControlled &&
                    (actor.api == null || !actor.api.IsPossessed);
            }
            // When the countdown ran out, the refill is resumed on the next death sweep.
            if (guard <= 0)
            {
                g.NeedsCasualtyRefill = true;
            }
            else
            {
                // Otherwise one more plan decides, from its move and unresolved outputs, whether
                // the next sweep should try again; when it returns false the flag stays cleared.
                Testudo.SarissaRearBalancePlanner.Move completedMove;
                if (Testudo.SarissaRearBalancePlanner.TryPlan(seats, g.View.AliveCount,
                    out completedMove, out unresolved))
                    g.NeedsCasualtyRefill = completedMove != null || !unresolved;
            }
        }

        /// <summary>
        /// Nearest living enemy by flat distance from the anchor, searched across all other-team
        /// formations including broken ones; null when none remain.
        /// </summary>
        private static Unit FindNearestEnemy(Formation g)
        {
            Unit best = null;
            float bestD = float.PositiveInfinity;
            foreach (Formation other in Groups)
            {
                if (other.View.Team == g.View.Team)
                    continue;
                foreach (Unit candidate in other.Roster)
                {
                    if (!IsAlive(candidate))
                        continue;
                    float d = FlatDistanceSquared(g.View.Anchor, Position(candidate));
                    if (d < bestD)
                    {
                        bestD = d;
                        best = candidate;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Null when the formation no longer exists, is on the same team, or has no living member.
        /// </summary>
        private static Unit FindLivingTargetInFormation(int formationId, Team ownTeam, Vector3 from)
        {
            Formation target = Find(formationId);
            if (target == null || target.View.Team == ownTeam)
                return null;
            Unit best = null;
            float bestSquared = float.PositiveInfinity;
            foreach (Unit candidate in target.Roster)
            {
                if (!IsAlive(candidate))
                    continue;
                float squared = FlatDistanceSquared(from, Position(candidate));
                if (squared < bestSquared)
                {
                    best = candidate;
                    bestSquared = squared;
                }
            }
            return best;
        }

        private static void UpdateTargetFormationId(Formation group)
        {
            Formation target;
            if (group.View.Target != null && ByUnit.TryGetValue(group.View.Target, out target))
                group.View.TargetFormationId = target.View.Id;
        }

        /// <summary>
        /// True only when every living slotted member is within 0.75 (0.5625 squared) of its
        /// target: destination plus slot for Move, anchor plus slot for Reform. Members without a
        /// slot are skipped; no living member gives false.
        /// </summary>
        private static bool HasArrived(Formation g)
        {
            bool any = false;
            foreach (Unit u in g.Roster)
            {
                if (!IsAlive(u))
                    continue;
                any = true;
                Vector3 slot;
                if (g.Slots.TryGetValue(u, out slot))
                {
                    slot = AbsoluteSlot(g, slot);
                    // Anchor plus slot plus this offset equals the destination plus the rotated
                    // slot.
                    Vector3 offset = g.View.Order == BattleOrderMode.Move
                        ? g.View.Destination - g.View.Anchor : Vector3.zero;
                    if (FlatDistanceSquared(Position(u), slot + offset) > .5625f)
                        return false;
                }
            }
            return any;
        }

        /// <summary>
        /// Hooks OnUnitDied once per health handler; units without data or a handler are skipped
        /// and retried at the next sweep.
        /// </summary>
        private static void SubscribeDeath(Unit unit)
        {
            if (unit == null || unit.data == null || unit.data.healthHandler == null)
                return;
            HealthHandler h = unit.data.healthHandler;
            if (DeathSubscriptions.ContainsKey(h))
                return;
            Action<Unit> callback = OnUnitDied;
            h.UnitDied += callback;
            DeathSubscriptions.Add(h, callback);
        }

        /// <summary>
        /// Outside a battle the event is ignored. Otherwise it clears the unit's catch-up, notifies
        /// BattlePhysics and adds formation members to Dead. Confirmation and the refill wait for
        /// the next sweep.
        /// </summary>
        private static void OnUnitDied(Unit unit)
        {
            // Vanilla health ownership also covers non-formation NPCs. Only an
            // actual registered formation member advances the tally.
            if (!_active || unit == null)
                return;
            Testudo.CasualtyRefillCatchup.Clear(unit.GetInstanceID());
            BattlePhysics.NotifyUnitDied(unit);
            Formation g;
            if (ByUnit.TryGetValue(unit, out g))
                g.Dead.Add(unit);
        }

        /// <summary>
        /// Passes active-in-hierarchy and both dead flags to BattleOrderRules, which decides what
        /// counts as a confirmed death.
        /// </summary>
        private static bool IsConfirmedDead(Unit unit)
        {
            return unit != null && BattleOrderRules.IsConfirmedDeath(
                unit.gameObject != null && unit.gameObject.activeInHierarchy,
                unit.dead, unit.data != null && unit.data.Dead);
        }

        /// <summary>
        /// Rewrites the horizontal part of the walking force for members under Move, Attack, Hold
        /// or Reform; Auto members are steered by the fixed step instead. The vertical component is
        /// always kept. A catching-up member gets a tracked acceleration, a man near his target
        /// stops, and others walk straight at the target.
        /// </summary>
        internal static void ApplyMovementForce(ref Vector3 force, Unit unit,
            MovementInstance currentMove, float walkingGain)
        {
            if (!_active || unit == null)
                return;
            Formation g;
            if (!ByUnit.TryGetValue(unit, out g) || g.View.Broken || g.View.Order == BattleOrderMode.Auto)
                return;
            if (SquireIdentity.IsStockSquire(g.Blueprint) && g.SquireCombatReleased)
                return;
            Vector3 slot;
            if (!g.Slots.TryGetValue(unit, out slot))
                return;

            // Move aims at destination plus slot, Attack at target position plus slot, and Hold or
            // Reform at anchor plus slot.
            Vector3 destinationOffset = g.View.Order == BattleOrderMode.Move
                ? g.View.Destination - g.View.Anchor
                : g.View.Order == BattleOrderMode.Attack
                    ? Position(g.View.Target) - g.View.Anchor : Vector3.zero;
            Vector3 lateralVacancy = Vector3.zero;
            int key = unit.GetInstanceID();
            bool reliefMember = IsFrameMember(unit);
            // Grounded frame members with a vacancy offset use it; otherwise, under Move or
            // Attack, active vacancy entrants are flagged.
            bool hasReliefOffset = reliefMember &&
                g.VacancyOffsets.TryGetValue(key, out lateralVacancy);
            // A member with a relief offset is never also a vacancy entrant.
            bool isEntrant = !hasReliefOffset && (g.View.Order == BattleOrderMode.Move ||
                g.View.Order == BattleOrderMode.Attack) && reliefMember &&
                IsActiveVacancySeeker(g, key);
            Vector3 orderTarget = Testudo.FormationVacancyHandoff.OrderTarget(
                g.View.Anchor, g.SlotRotation, slot, destinationOffset,
                lateralVacancy, hasReliefOffset, isEntrant);
            Vector3 position = Position(unit);
            bool impactReady = IsImpactReady(unit, key);
            // A pending refill catch-up, or an impact that just became ready, switches to velocity
            // tracking as long as the member is not in close combat and is not player-controlled.
            bool catchingUp = Testudo.CasualtyRefillCatchup.IsActive(key, Time.time) || impactReady;
            if (catchingUp && IsFrameMember(unit) && !HasLiveCombatTarget(unit) &&
                !unit.IsRemotelyControlled && (unit.api == null || !unit.api.IsPossessed))
            {
                if (!g.View.Broken)
                {
                    // A catching-up member steers by velocity towards its order
                    // target instead of the plain directional force below.
                    const float maximumSpeed = 1.22f;
                    Rigidbody hanger = unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>();
                    if (hanger != null && !hanger.isKinematic)
                    {
                        Vector3 opponentVelocity = Vector3.zero;
                        if (g.View.Order == BattleOrderMode.Attack && IsAlive(g.View.Target) &&
                            g.View.Target.data != null && g.View.Target.data.mainRig != null)
                            opponentVelocity = g.View.Target.data.mainRig.velocity;
                        Vector3 bodyVelocity = hanger.GetPointVelocity(position);
                        Vector3 desiredVelocity;
                        if (Testudo.CasualtyRefillCatchup.TryGetDesiredVelocity(key, Time.time,
                            position, orderTarget, opponentVelocity,
                            bodyVelocity, maximumSpeed, true, out desiredVelocity))
                        {
                            Vector3 acceleration = Testudo.CasualtyRefillCatchup.GetAcceleration(
                                desiredVelocity, bodyVelocity, opponentVelocity, maximumSpeed);
                            // The acceleration is divided by walkingGain (at least 1), so a
                            // multiplier applied by the caller does not amplify it.
                            acceleration /= Mathf.Max(1f, walkingGain);
                            force = new Vector3(acceleration.x, force.y, acceleration.z);
                            return;
                        }
                    }
                }
            }

            Vector3 delta = orderTarget - position;
            delta.y = 0f;
            // Within 0.55 of the target, the horizontal force is zeroed so the man stands still
            // instead of oscillating.
            if (delta.magnitude < .55f)
            {
                force = new Vector3(0f, force.y, 0f);
                return;
            }

            float horizontal = new Vector3(force.x, 0f, force.z).magnitude;
            float groundedGain = 1f;
            // When the incoming force is nearly zero, a substitute of 0.35 times the move force is
            // used, clamped to 0.45 to 1.1 and scaled by walkingGain. Example: a move force of 2
            // gives 0.7; no move gives 0.45.
            if (horizontal < .1f)
            {
                horizontal = Mathf.Clamp((currentMove == null ? 0f : currentMove.force) * .35f, .45f, 1.1f);
                groundedGain = walkingGain;
            }

            Vector3 direction = delta.normalized;
            force = new Vector3(direction.x * horizontal * groundedGain, force.y,
                direction.z * horizontal * groundedGain);
            // Grouped walking members of testudo, phalanx or hoplite shields have their forward
            // force regulated against their measured velocity.
            if (IsGroupedMarchUnit(unit))
            {
                Rigidbody hanger = unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>();
                Vector3 forwardVelocity = hanger == null ? Vector3.zero
                    : hanger.GetPointVelocity(Position(unit));
                force = FormationMarchPace.RegulateForwardForce(force, direction,
                    forwardVelocity, 1.22f, 1.4f / Mathf.Max(1f, walkingGain), 1.83f);
            }
        }

        /// <summary>
        /// Zeroes a member's own horizontal propulsion when the fixed step steers it instead:
        /// during an unfinished squire square or generic assembly, or while a casualty catch-up or
        /// ready impact is active. Returns true only when it zeroed the force.
        /// </summary>
        internal static bool SuppressAutoCasualtyRefillPropulsion(ref Vector3 force, Unit unit)
        {
            Formation group;
            Rigidbody body;
            if (Active && unit != null && ByUnit.TryGetValue(unit, out group) &&
                !group.View.Broken && group.View.Order == BattleOrderMode.Auto &&
                group.Roster.Count > 1 && OwnsAutoMovement(unit))
            {
                bool squire = SquireIdentity.IsStockSquire(group.Blueprint);
                bool hostile = HasLiveCombatTarget(unit);
                // The first non-squire member in close combat ends the assembly phase for the
                // whole formation and caches false for this fixed step.
                if (!squire && hostile)
                {
                    // Genuine contact ends the open-field assembly phase.
                    group.AutoAssemblyFinished = true;
                    group.AutoAssemblySettledSince = 0f;
                    group.AutoAssemblyCacheFixedTime = Time.fixedTime;
                    group.AutoAssemblyCacheValue = false;
                }
                else if (!hostile && ((squire && !group.SquireCombatReleased) ||
                    (!squire && OwnsGenericAutoAssemblyMotor(group))))
                {
                    force = new Vector3(0f, force.y, 0f);
                    return true;
                }
            }

            bool ready = unit != null && IsImpactReady(unit, unit.GetInstanceID());
            // Every condition must hold before propulsion is suppressed for a catch-up: Auto
            // order, slotted, owning auto movement, a grounded frame member with no live combat
            // target, and a non-kinematic cached body.
            if (!Active || unit == null ||
                (!Testudo.CasualtyRefillCatchup.IsActive(unit.GetInstanceID(), Time.time) &&
                    !ready) ||
                !ByUnit.TryGetValue(unit, out group) || group.View.Broken ||
                group.View.Order != BattleOrderMode.Auto ||
                !group.Slots.ContainsKey(unit) || !OwnsAutoMovement(unit) ||
                !IsFrameMember(unit) || HasLiveCombatTarget(unit) ||
                SquireIdentity.IsStockSquire(group.Blueprint) &&
                group.SquireCombatReleased || !group.Bodies.TryGetValue(unit, out body) ||
                body == null || body.isKinematic)
                return false;

            // A catching-up member is driven by the fixed-step correction
            // instead of its own propulsion.
            force = new Vector3(0f, force.y, 0f);
            return true;
        }

        /// <summary>
        /// Gives the slot target ApplyMovementForce would use, but only for Move, Hold and Reform;
        /// Attack and Auto report false. frameVelocity is always zero and orderType is the order
        /// enum as an int.
        /// </summary>
        internal static bool TryGetSarissaFineCenterState(Unit unit,
            out Vector3 effectiveTarget, out Vector3 frameVelocity,
            out int formationId, out int orderType)
        {
            effectiveTarget = Vector3.zero;
            frameVelocity = Vector3.zero;
            formationId = -1;
            orderType = -1;
            Formation g;
            Vector3 slot;
            if (!Active || unit == null || unit.IsRemotelyControlled ||
                unit.api != null && unit.api.IsPossessed || !IsAlive(unit) ||
                !ByUnit.TryGetValue(unit, out g) || g == null || g.View.Broken ||
                (g.View.Order != BattleOrderMode.Move &&
                    g.View.Order != BattleOrderMode.Hold &&
                    g.View.Order != BattleOrderMode.Reform) ||
                !g.Slots.TryGetValue(unit, out slot))
                return false;
            Vector3 destinationOffset = g.View.Order == BattleOrderMode.Move
                ? g.View.Destination - g.View.Anchor : Vector3.zero;
            Vector3 lateralVacancy = Vector3.zero;
            int key = unit.GetInstanceID();
            bool reliefMember = IsFrameMember(unit);
            bool hasReliefOffset = reliefMember &&
                g.VacancyOffsets.TryGetValue(key, out lateralVacancy);
            bool isEntrant = !hasReliefOffset && g.View.Order == BattleOrderMode.Move &&
                reliefMember && IsActiveVacancySeeker(g, key);
            effectiveTarget = Testudo.FormationVacancyHandoff.OrderTarget(
                g.View.Anchor, g.SlotRotation, slot, destinationOffset,
                lateralVacancy, hasReliefOffset, isEntrant);
            formationId = g.View.Id;
            orderType = (int)g.View.Order;
            return true;
        }

        /// <summary>
        /// True when the fixed step may steer this unit under Auto: it must be grounded, upright
        /// enough, not falling longer than 0.75 s, not player-controlled, not in a released squire
        /// group, and not owned by a native testudo or phalanx formation.
        /// </summary>
        internal static bool OwnsAutoMovement(Unit unit)
        {
            Formation g;
            if (!Active || unit == null || !ByUnit.TryGetValue(unit, out g) ||
                g.View.Broken || g.View.Order != BattleOrderMode.Auto ||
                g.Roster.Count < 2 || !IsAlive(unit) ||
                SquireIdentity.IsStockSquire(g.Blueprint) && g.SquireCombatReleased ||
                unit.data == null || !unit.data.isGrounded || unit.data.ragdollControl <= .5f ||
                unit.data.fallTime > .75f || unit.IsRemotelyControlled ||
                unit.api != null && unit.api.IsPossessed ||
                Testudo.TestudoController.OwnsAutoFormation(unit) ||
                Testudo.PhalanxController.OwnsAutoFormation(unit))
                return false;
            return true;
        }

        /// <summary>
        /// Valid only after ApplyAutoFormationFixedStep has set HasAutoFrameVelocity in the current
        /// step, since every step clears it first. Members in combat or in a catch-up get no frame.
        /// </summary>
        internal static bool TryGetSquireAutoMovementFrame(Unit unit,
            out Vector3 heading, out Vector3 groupVelocity)
        {
            heading = Vector3.zero;
            groupVelocity = Vector3.zero;
            Formation group;
            if (!Active || unit == null || !IsAlive(unit) || !ByUnit.TryGetValue(unit, out group) ||
                !SquireIdentity.IsStockSquire(group.Blueprint) || group.View.Broken ||
                group.View.Order != BattleOrderMode.Auto || group.SquireCombatReleased ||
                !IsFrameMember(unit) || HasLiveSquireCombatTarget(unit) ||
                !group.HasAutoFrameVelocity || Testudo.CasualtyRefillCatchup.IsActive(
                    unit.GetInstanceID(), Time.time) || Testudo.CasualtyRefillCatchup.IsImpactPending(
                    unit.GetInstanceID(), Time.time))
                return false;
            heading = Flat(group.View.Facing).normalized;
            if (heading.sqrMagnitude < .5f)
                return false;
            // The group velocity computed once per fixed step.
            groupVelocity = Flat(group.AutoFrameVelocity);
            return true;
        }

        /// <summary>
        /// Reports whether the generic assembly still owns members' slots. The latch closes for
        /// good on a non-Auto order, fewer than two members, 3.5 s elapsed, any close combat, or
        /// 0.32 s of settling. Despite being a query, it changes state. Results are cached per
        /// fixed time because Update and the fixed step both call it.
        /// </summary>
        private static bool OwnsGenericAutoAssemblyMotor(Formation g)
        {
            if (g == null || g.View.Broken || SquireIdentity.IsStockSquire(g.Blueprint))
                return false;
            if (g.View.Order != BattleOrderMode.Auto || g.Roster.Count < 2)
            {
                g.AutoAssemblyFinished = true;
                g.AutoAssemblySettledSince = 0f;
                return false;
            }
            if (g.AutoAssemblyFinished)
                return false;
            // Measured from AutoAssemblyStartedAt, which BeginBattle, Initialize and SetAuto set.
            bool assemblyExpired = Time.time - g.AutoAssemblyStartedAt >= 3.5f;
            if (assemblyExpired)
            {
                g.AutoAssemblyFinished = true;
                g.AutoAssemblySettledSince = 0f;
                return false;
            }
            if (g.AutoAssemblyCacheFixedTime == Time.fixedTime)
                return g.AutoAssemblyCacheValue;
            // No side, terrain, or casualty input reopens this finished latch.
            if (g.Roster.Any(HasLiveCombatTarget))
            {
                g.AutoAssemblyFinished = true;
                g.AutoAssemblySettledSince = 0f;
                g.AutoAssemblyCacheFixedTime = Time.fixedTime;
                g.AutoAssemblyCacheValue = false;
                return false;
            }
            int live = 0;
            int settled = 0;
            foreach (Unit unit in g.Roster)
            {
                Rigidbody body;
                Vector3 slot;
                if (!IsAlive(unit) || !OwnsAutoMovement(unit) ||
                    !g.Bodies.TryGetValue(unit, out body) || body == null ||
                    body.isKinematic || !g.Slots.TryGetValue(unit, out slot))
                    continue;
                live++;
                Vector3 position = Position(unit);
                Vector3 target = AbsoluteSlot(g, slot);
                Vector3 gap = target - position;
                gap.y = 0f;
                Vector3 velocity = body.GetPointVelocity(position);
                velocity.y = 0f;
                // A man counts as settled within 0.48 of his slot and below 0.35 in horizontal
                // speed.
                if (gap.sqrMagnitude <= .48f * .48f &&
                    velocity.sqrMagnitude <= .35f * .35f)
                    settled++;
            }
            // Example: 10 steerable men need ceil(9) = 9 settled; 3 men need ceil(2.7) = 3.
            bool physicalFrameSettled = live > 0 && settled >= (int)Math.Ceiling(live * .9f);
            if (!physicalFrameSettled)
                g.AutoAssemblySettledSince = 0f;
            else if (g.AutoAssemblySettledSince <= 0f)
                g.AutoAssemblySettledSince = Time.time;
            else if (Time.time - g.AutoAssemblySettledSince >= .32f)
            {
                // The formation has reached its grid; the assembly phase ends.
                g.AutoAssemblyFinished = true;
                g.AutoAssemblyCacheFixedTime = Time.fixedTime;
                g.AutoAssemblyCacheValue = false;
                return false;
            }
            g.AutoAssemblyCacheFixedTime = Time.fixedTime;
            g.AutoAssemblyCacheValue = true;
            return true;
        }

        /// <summary>
        /// Physics-step driver for Auto formations. It releases squire squares on contact, collects
        /// steerable members, sets the frame velocity, moves squire anchors, and adds forces:
        /// catch-up tracking first, then either the bounded generic correction or the assembly
        /// motor.
        /// </summary>
        internal static void ApplyAutoFormationFixedStep()
        {
            if (!Active)
                return;
            // Expired catch-up entries are dropped once per step, before any member is checked.
            Testudo.CasualtyRefillCatchup.Prune(Time.time);
            foreach (Formation g in Groups)
            {
                // Cleared for every formation, so TryGetSquireAutoMovementFrame only sees frames
                // produced in this step.
                g.HasAutoFrameVelocity = false;
                g.AutoFrameVelocity = Vector3.zero;
                if (g.View.Broken || g.Roster.Count < 2)
                    continue;
                bool squire = SquireIdentity.IsStockSquire(g.Blueprint);
                if (squire)
                {
                    // A squire square is released at the first live melee
                    // contact under Auto or Attack.
                    if ((g.View.Order == BattleOrderMode.Auto ||
                        g.View.Order == BattleOrderMode.Attack) && !g.SquireCombatReleased)
                    {
                        // Once released, the squire group stays released until SetAuto rejoins it;
                        // Attack orders can also trigger the release.
                        bool anyLiveContact = g.Roster.Any(HasLiveSquireCombatTarget);
                        if (anyLiveContact)
                            g.SquireCombatReleased = true;
                    }
                    if (g.SquireCombatReleased)
                        continue;
                    if (g.View.Order != BattleOrderMode.Auto)
                        continue;
                }
                else if (g.View.Order != BattleOrderMode.Auto)
                {
                    continue;
                }

                // Throttled to the vacancy interval, so most steps reuse the last offsets.
                RefreshVacancyPlan(g, false);

                g.AutoEligible.Clear();
                Vector3 heading = Flat(g.View.Facing).normalized;
                if (heading.sqrMagnitude < .5f)
                    heading = Vector3.forward;
                foreach (Unit unit in g.Roster)
                {
                    Rigidbody body;
                    if (!OwnsAutoMovement(unit) ||
                        HasLiveCombatTarget(unit) || !g.Bodies.TryGetValue(unit, out body) || body == null || body.isKinematic)
                        continue;
                    g.AutoEligible.Add(unit);
                }

                // Squires advance at a fixed walking speed along their heading.
                Vector3 velocity = squire ? heading * Mathf.Clamp(2f, 1.8f, 2.2f) : Vector3.zero;
                g.AutoFrameVelocity = velocity;
                g.HasAutoFrameVelocity = true;

                bool genericControllerOwnsSlots = OwnsGenericAutoAssemblyMotor(g);
                // Direct, uniform group displacement: its internal slot
                // geometry is untouched, so members walk in tight formation.
                if (squire)
                    g.View.Anchor += velocity * Time.fixedDeltaTime;
                for (int i = 0; i < g.AutoEligible.Count; i++)
                {
                    Unit unit = g.AutoEligible[i];
                    Rigidbody body;
                    Vector3 slot;
                    if (!g.Bodies.TryGetValue(unit, out body) || body == null || body.isKinematic ||
                        !g.Slots.TryGetValue(unit, out slot))
                        continue;
                    Vector3 target = AbsoluteSlot(g, slot);
                    Vector3 vacancyOffset;
                    if (g.VacancyOffsets.TryGetValue(unit.GetInstanceID(), out vacancyOffset))
                        target += vacancyOffset;
                    Vector3 position = Position(unit);
                    // A member catching up after a casualty refill converges
                    // on its slot and the group velocity first.
                    int memberKey = unit.GetInstanceID();
                    bool impactReady = IsImpactReady(unit, memberKey);
                    bool catchingUp = IsFrameMember(unit) && !unit.IsRemotelyControlled &&
                        (unit.api == null || !unit.api.IsPossessed) &&
                        (Testudo.CasualtyRefillCatchup.IsActive(unit.GetInstanceID(), Time.time) || impactReady);
                    Vector3 desiredVelocity;
                    // A catch-up acceleration is clamped to 8 and kept horizontal, then the member
                    // skips the other steering.
                    if (Testudo.CasualtyRefillCatchup.TryGetDesiredVelocity(unit.GetInstanceID(), Time.time,
                        position, target, velocity, body.velocity, 1.22f, catchingUp, out desiredVelocity))
                    {
                        Vector3 tracking = Testudo.CasualtyRefillCatchup.GetAcceleration(
                            desiredVelocity, body.velocity, velocity, 1.22f);
                        tracking.y = 0f;
                        body.AddForce(Vector3.ClampMagnitude(tracking, 8f), ForceMode.Acceleration);
                        continue;
                    }
                    // Outside the assembly phase, non-squire members get a
                    // bounded slot correction.
                    if (!squire && !genericControllerOwnsSlots)
                    {
                        Vector3 delta = target - position;
                        delta.y = 0f;
                        Vector3 relative = body.velocity - velocity;
                        relative.y = 0f;
                        // The correction is applied only outside the 0.24 dead zone and when the
                        // speed relative to the frame is at most about 1.83 (3.35 squared).
                        if (delta.sqrMagnitude > AutoSlotDeadZone * AutoSlotDeadZone &&
                            relative.sqrMagnitude <= 3.35f)
                        {
                            AutoFormationGridMath.Vector2 bounded = AutoFormationGridMath.ComputeCorrection(
                                delta.x, delta.z, relative.x, relative.z,
                                AutoSlotDeadZone, AutoCorrectionLimit, .72f, .82f);
                            body.AddForce(new Vector3(bounded.X, 0f, bounded.Y), ForceMode.Acceleration);
                        }
                        continue;
                    }
                    Vector3 acceleration;
                    // Squires and generic assemblies use the assembly motor; its acceleration is
                    // applied to every rig of the unit.
                    if (Testudo.FormationAssemblyMotor.TryGetAcceleration(
                        position, body.GetPointVelocity(position), target, velocity,
                        Testudo.FormationAssemblyMotor.ArrivalRadius, Testudo.FormationAssemblyMotor.MaxVelocityCorrection,
                        Testudo.FormationAssemblyMotor.MaxAcceleration, Testudo.FormationAssemblyMotor.PositionGain,
                        Testudo.FormationAssemblyMotor.VelocityDamping, out acceleration))
                        ApplyAutoAssemblyAcceleration(unit, acceleration);
                }
            }
        }
        /// <summary>
        /// Pushes all non-kinematic rigs with the same acceleration, waking sleeping ones so the
        /// force takes effect; magnitudes below 0.01 are skipped.
        /// </summary>
        private static void ApplyAutoAssemblyAcceleration(Unit unit, Vector3 acceleration)
        {
            if (unit == null || unit.data == null || acceleration.sqrMagnitude < .0001f)
                return;
            RigidbodyHolder holder = unit.data.allRigs;
            Rigidbody[] bodies = holder == null ? null : holder.AllRigs;
            if (bodies == null)
                return;
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || body.isKinematic)
                    continue;
                if (body.IsSleeping())
                    body.WakeUp();
                body.AddForce(acceleration, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Samples every living slotted member as a vacancy member and a passage member, then runs
        /// the handoff and passage relief. The entrant set is rebuilt from the active yields.
        /// Broken formations only clear their relief.
        /// </summary>
        private static void RefreshVacancyPlan(Formation g, bool force)
        {
            if (g == null)
                return;
            if (g.View.Broken)
            {
                Testudo.FriendlyBodyPassageRelief.ClearForFormation(Testudo.FriendlyBodyPassageRelief.ScopedGroupId(
                    Testudo.FriendlyBodyPassageRelief.GroupKind.GenericCab, g.View.Id), Time.time);
                return;
            }
            if (!force && g.NextVacancyPlanAt > 0f && Time.time < g.NextVacancyPlanAt)
                return;

            g.NextVacancyPlanAt = Time.time + VacancyPlanInterval;
            g.VacancyMembers.Clear();
            g.PassageMembers.Clear();
            foreach (Unit member in g.Roster)
            {
                Vector3 slot;
                if (!IsAlive(member) || !g.Slots.TryGetValue(member, out slot))
                    continue;
                bool nativeAuto = Testudo.TestudoController.OwnsAutoFormation(member) ||
                    Testudo.PhalanxController.OwnsAutoFormation(member);
                bool hostile = HasLiveCombatTarget(member);
                // A member may move for the plan only when no native controller owns it, it is not
                // in combat or player-controlled, it is upright, and it is not falling.
                bool ownsMovement = !nativeAuto && !hostile &&
                    !member.IsRemotelyControlled &&
                    (member.api == null || !member.api.IsPossessed) &&
                    member.data != null && member.data.ragdollControl > .5f &&
                    member.data.fallTime <= .75f && member.Hip != null &&
                    Vector3.Dot(member.Hip.up, Vector3.up) >= VacancyMinimumUpDot;
                bool planMover = ownsMovement && member.data.isGrounded;
                // A member briefly off the ground keeps its plan, but is not
                // an eligible mover until it lands.
                bool retainedResume = ownsMovement && !member.data.isGrounded &&
                    member.data.sinceGrounded <= VacancyUngroundedResumeSeconds;
                g.VacancyMembers.Add(new Testudo.FormationVacancyHandoff.Member
                {
                    Key = member.GetInstanceID(),
                    Position = Position(member),
                    Home = AbsoluteSlot(g, slot),
                    CanMove = planMover,
                    CanResume = planMover || retainedResume
                });
                g.PassageMembers.Add(new Testudo.FriendlyBodyPassageRelief.MemberSample
                {
                    Key = member.GetInstanceID(),
                    GroupId = Testudo.FriendlyBodyPassageRelief.ScopedGroupId(
                        Testudo.FriendlyBodyPassageRelief.GroupKind.GenericCab, g.View.Id),
                    Unit = member, Position = Position(member), Home = AbsoluteSlot(g, slot),
                    EligibleSlotMover = planMover && g.View.Order != BattleOrderMode.Hold,
                    Engaged = hostile || g.View.Broken || g.View.Order == BattleOrderMode.Hold
                });
            }
            Testudo.FormationVacancyHandoff.Resolve(g.VacancyMembers, g.ActiveVacancyYields,
                g.VacancyYieldSince, g.VacancyYieldSides, g.VacancyOffsets,
                ref g.VacancyScanCursor, VacancyBodyClearance, VacancyYieldDistance,
                g.View.Spacing, 1.25f, VacancyEnterDistance,
                VacancyReleaseDistance, Time.time);
            Testudo.FriendlyBodyPassageRelief.Update(Testudo.FriendlyBodyPassageRelief.ScopedGroupId(
                Testudo.FriendlyBodyPassageRelief.GroupKind.GenericCab, g.View.Id),
                g.PassageMembers, g.ActiveVacancyYields, Time.time, false);
            // Entrants are the values of the yield map; ApplyMovementForce and the centre state
            // read them through IsActiveVacancySeeker.
            g.VacancyEntrants.Clear();
            foreach (int entrant in g.ActiveVacancyYields.Values)
                g.VacancyEntrants.Add(entrant);
        }

        private static bool IsActiveVacancySeeker(Formation g, int key)
        {
            return g.VacancyEntrants.Contains(key);
        }

        /// <summary>
        /// Close-combat test on the flat distance to the unit's current target rig;
        /// BattleOrderRules supplies the range, and the target's team and life are not checked
        /// here.
        /// </summary>
        private static bool HasLiveCombatTarget(Unit unit)
        {
            if (unit == null || unit.data == null || unit.data.targetMainRig == null)
                return false;
            Vector3 delta = Position(unit) - unit.data.targetMainRig.position;
            delta.y = 0f;
            return BattleOrderRules.IsInCloseCombat(Mathf.Sqrt(delta.sqrMagnitude));
        }

        /// <summary>
        /// With no pending impact it calls IsImpactReady with false to clear this unit's one-frame
        /// memory and returns false; otherwise it reports readiness when the unit is grounded and
        /// upright.
        /// </summary>
        private static bool IsImpactReady(Unit unit, int actorKey)
        {
            if (unit == null || unit.data == null)
                return false;
            if (!Testudo.CasualtyRefillCatchup.IsImpactPending(actorKey, Time.time))
            {
                // Clear only this unit's one-frame memory.
                Testudo.CasualtyRefillCatchup.IsImpactReady(actorKey, Time.time, false);
                return false;
            }
            return Testudo.CasualtyRefillCatchup.IsImpactReady(actorKey, Time.time,
                unit.data.isGrounded && unit.data.ragdollControl > .5f &&
                unit.data.fallTime <= .75f && unit.Hip != null &&
                Vector3.Dot(unit.Hip.up, Vector3.up) >= VacancyMinimumUpDot);
        }

        /// <summary>
        /// Stricter than HasLiveCombatTarget: targetData must name a living enemy whose main rig is
        /// the same rig as targetMainRig, and only then is the range checked.
        /// </summary>
        private static bool HasLiveSquireCombatTarget(Unit unit)
        {
            if (!IsAlive(unit) || unit.data == null || unit.data.targetData == null)
                return false;
            Unit target = unit.data.targetData.unit;
            // `targetData` is the live engaged unit; its main rig must also be
            // the current `targetMainRig`.
            if (!IsAlive(target) || target.Team == unit.Team || target.data == null ||
                target.data.mainRig == null || unit.data.targetMainRig == null ||
                unit.data.targetMainRig != target.data.mainRig)
                return false;
            Vector3 delta = Position(unit) - target.data.mainRig.position;
            delta.y = 0f;
            return BattleOrderRules.IsInCloseCombat(Mathf.Sqrt(delta.sqrMagnitude));
        }

        private static bool IsGroupedMarchUnit(Unit unit)
        {
            return unit != null && unit.data != null && unit.data.isGrounded &&
                !unit.IsRemotelyControlled && !IsBroken(unit) &&
                (Testudo.TestudoController.IsGroupedWalkingMember(unit) ||
                 Testudo.PhalanxController.IsGroupedWalkingMember(unit) ||
                 Testudo.HopliteShieldAimController.IsGroupedWalkingMember(unit));
        }
        /// <summary>
        /// Units under a Move order are kept from attacking; a broken formation's order is Broken,
        /// so this never applies to it.
        /// </summary>
        internal static bool ShouldSuppressAttack(Unit unit)
        {
            Formation group;
            return unit != null && ByUnit.TryGetValue(unit, out group) &&
                group.View.Order == BattleOrderMode.Move;
        }
        internal static bool ShouldSuppressFormation(Unit unit)
        {
            return IsBroken(unit);
        }
        /// <summary>
        /// Clears catch-up and passage state, releases every unit from the native controllers,
        /// unhooks death handlers, and empties all collections. Subscriptions are removed before
        /// the dictionary is cleared, so no handler still points at OnUnitDied.
        /// </summary>
        internal static void Reset()
        {
            Testudo.CasualtyRefillCatchup.ClearAll();
            Testudo.FriendlyBodyPassageRelief.ClearAll(Time.time);
            foreach (Unit u in ByUnit.Keys.ToArray())
            {
                Testudo.TestudoController.ReleaseForBattleOrder(u);
                Testudo.PhalanxController.ReleaseForBattleOrder(u);
            }
            foreach (KeyValuePair<HealthHandler, Action<Unit>> pair in DeathSubscriptions)
                if (pair.Key != null)
                    pair.Key.UnitDied -= pair.Value;
            DeathSubscriptions.Clear();
            Groups.Clear();
            ByUnit.Clear();
            _nextId = 1;
            _active = false;
            _nextDeathSweep = 0f;
            _nextRosterSweep = 0f;
            UnitSnapshot.Clear();
            DeploymentSamples.Clear();
            CurrentDeploymentSamples.Clear();
            CurrentDeploymentUnits.Clear();
            _deploymentGameMode = null;
            _deploymentSceneHandle = int.MinValue;
            _hasDeploymentSnapshot = false;
        }
        /// <summary>
        /// A unit is alive only with an active game object and neither dead flag set.
        /// </summary>
        private static bool IsAlive(Unit u)
        {
            return u != null && u.gameObject != null && u.gameObject.activeInHierarchy &&
                !u.dead && u.data != null && !u.data.Dead;
        }
        private static Vector3 Position(Unit u)
        {
            // The hip position is preferred because it follows the ragdoll; the transform is the
            // fallback, and null gives the origin.
            return u == null ? Vector3.zero : u.Hip == null ? u.transform.position : u.Hip.position;
        }
        private static Vector3 Facing(Unit u)
        {
            // The character's forward object is preferred, then the transform's forward, then
            // world forward for null.
            Transform forwardObject = u == null || u.data == null ? null : u.data.characterForwardObject;
            if (forwardObject != null)
                return forwardObject.forward;
            return u == null ? Vector3.forward : u.transform.forward;
        }
        /// <summary>
        /// Includes dead members; an empty sequence gives the zero vector.
        /// </summary>
        private static Vector3 Center(IEnumerable<Unit> units)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Unit u in units)
            {
                sum += Position(u);
                count++;
            }
            return count == 0 ? Vector3.zero : sum / count;
        }
        private static Vector3 CenterAlive(IEnumerable<Unit> units)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Unit u in units)
            {
                if (!IsAlive(u))
                    continue;
                sum += Position(u);
                count++;
            }
            return count == 0 ? Vector3.zero : sum / count;
        }
        /// <summary>
        /// Averages, over grounded frame members with no pending impact, each man's position minus
        /// his rotated slot, which is the anchor that man implies. Example: a man at (3, 0, 2) with
        /// slot (1, 0, 0) and no rotation implies (2, 0, 2). With no such men the current anchor is
        /// returned.
        /// </summary>
        private static Vector3 EstimateAnchor(Formation g)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Unit u in g.Roster)
            {
                Vector3 slot;
                if (IsFrameMember(u) && g.Slots.TryGetValue(u, out slot) &&
                    !Testudo.CasualtyRefillCatchup.IsImpactPending(u.GetInstanceID(), Time.time))
                {
                    sum += Position(u) - g.SlotRotation * slot;
                    count++;
                }
            }
            return count == 0 ? g.View.Anchor : sum / count;
        }
        private static Vector3 AbsoluteSlot(Formation g, Vector3 local)
        {
            return g.View.Anchor + g.SlotRotation * local;
        }
        /// <summary>
        /// The flat facing sum of frame members; a sum shorter than 0.1 returns zero, which Update
        /// treats as no change.
        /// </summary>
        private static Vector3 AverageFacing(Formation g)
        {
            Vector3 sum = Vector3.zero;
            foreach (Unit u in g.Roster)
                if (IsFrameMember(u) &&
                    !Testudo.CasualtyRefillCatchup.IsImpactPending(u.GetInstanceID(), Time.time))
                    sum += Flat(Facing(u));
            return sum.sqrMagnitude < .01f ? Vector3.zero : sum.normalized;
        }
        /// <summary>
        /// Alive, grounded, with ragdoll control above 0.5, falling at most 0.75 s, and not remote
        /// or possessed.
        /// </summary>
        private static bool IsFrameMember(Unit unit)
        {
            return IsAlive(unit) && unit.data != null && unit.data.isGrounded &&
                unit.data.ragdollControl > .5f && unit.data.fallTime <= .75f &&
                !unit.IsRemotelyControlled && (unit.api == null || !unit.api.IsPossessed);
        }
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        private static float FlatDistanceSquared(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return (a - b).sqrMagnitude;
        }
        /// <summary>
        /// Null entries are skipped, but dead members stay listed.
        /// </summary>
        private static void RebuildUnitSnapshot()
        {
            UnitSnapshot.Clear();
            foreach (Formation g in Groups)
                foreach (Unit member in g.Roster)
                    if (member != null)
                        UnitSnapshot.Add(member);
        }

        /// <summary>
        /// Takes the first Team-typed field whose name contains both "team" and "player" in any
        /// case, in the order reflection returns them. It then tries non-indexed properties of that
        /// kind, skipping any that throw. Otherwise it returns _commandTeam.
        /// </summary>
        private static Team ResolveCommandTeam()
        {
            var mode = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            object instance = mode == null ? null : mode.CurrentGameMode;
            if (instance == null)
                return _commandTeam;
            Type type = instance.GetType();
            // Look up the game mode's player team field or property by name.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(f => f.FieldType == typeof(Team) && f.Name.IndexOf("team", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    f.Name.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0))
                return (Team)field.GetValue(instance);
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(p => p.PropertyType == typeof(Team) && p.Name.IndexOf("team", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    p.Name.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0 && p.GetIndexParameters().Length == 0))
            {
                try { return (Team)property.GetValue(instance, null); } catch { }
            }
            return _commandTeam;
        }
    }
}
