/*
 * Drives how shield-carrying units react during sandbox and campaign battles. It keeps live arrows
 * in a coarse spatial grid and gives each shield-bearer a ShieldRig. On a timed guard scan it
 * picks for each one whether to cover against a falling or direct arrow, an announced volley or a
 * melee blow, or to go back to carry or native pose. Other systems feed it through static
 * notification calls and read it through static predicates, both via the single live instance.
 * Each physics step runs three timed scans: projectiles, then membership with row, neighbour and
 * wall-slot layout, then guard decisions. It then applies sideways cohesion pulls, and the faster
 * steps rely on what the slower scans built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using ArcherVolley;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Testudo {
    /// <summary>
    /// Makes native kite hoplites follow frontal missiles with their kite shields while other shield-capable units keep natural bracing.
    /// </summary>
    internal sealed class HopliteShieldAimController : MonoBehaviour {
        /// <summary>
        /// The one live controller. Awake sets it, and OnDestroy clears it only if it still points
        /// at this component. Every static entry point returns a neutral result while it is null.
        /// </summary>
        private static HopliteShieldAimController _instance;
        /// <summary>
        /// Scan cadences in seconds of Time.time: projectiles every 0.1 s, membership and layout
        /// every 0.4 s, guard decisions every 0.14 s.
        /// </summary>
        private const float ProjectileScanInterval = 0.1f;
        private const float HopliteScanInterval = 0.4f;
        private const float GuardThreatInterval = 0.14f;
        /// <summary>
        /// Arrows are considered only within 28 m; 784 is 28 squared, so distance checks can
        /// compare squared lengths.
        /// </summary>
        private const float ThreatRange = 28f;
        private const float ThreatRangeSquared = 784f;
        /// <summary>
        /// Limits handed to HopliteThreatMath.TryEvaluate: look-ahead in seconds, the largest
        /// predicted miss that still counts, and the slowest closing speed. BuildProjectileGrid
        /// also uses the 2.5 m/s figure to leave slow projectiles out of the grid.
        /// </summary>
        private const float MaximumLookAhead = 1.25f;
        private const float MaximumMissDistance = 1.35f;
        private const float MinimumClosingSpeed = 2.5f;
        /// <summary>
        /// Threshold passed to HopliteThreatMath.IsOverheadTrajectory to separate falling arrows
        /// from flat ones.
        /// </summary>
        private const float MinimumOverheadDescentFraction = 0.55f;
        /// <summary>
        /// After the last sighting, overhead and direct covers stay up for 0.3 s so a unit does not
        /// drop its shield between scans. The stock knight branch reuses this value as its melee
        /// memory.
        /// </summary>
        private const float OverheadThreatHoldSeconds = 0.3f;
        /// <summary>
        /// A latched melee contact needs a blow within the last 1.6 s and the attacker within 5.4
        /// m. A guard command is retained for 2.25 s.
        /// </summary>
        private const float MeleeContactHoldSeconds = 1.6f;
        private const float MeleeContactReleaseDistance = 5.4f;
        private const float MeleeGuardRetentionSeconds = 2.25f;
        /// <summary>
        /// Blend factors given to the rig: 0.18 when aiming at a threat, 0.38 when returning to
        /// carry or native pose.
        /// </summary>
        private const float AimBlend = 0.18f;
        private const float RestoreBlend = 0.38f;
        /// <summary>
        /// Edge length of a projectile grid cell in metres. With a 28 m range, only the 27 cells
        /// around a point can hold a threat (see BuildThreatCellOffsets).
        /// </summary>
        private const float GridCellSize = 32f;
        /// <summary>
        /// Tuning for the sideways spring that pulls a hip toward its side neighbours: dead band,
        /// stiffness, damping and acceleration cap, passed to
        /// ShieldCohesionMath.LateralAcceleration. CohesionDamping is also divided by the native
        /// gain in ApplyNativeSharedPace.
        /// </summary>
        private const float CohesionSlack = 0.18f;
        private const float CohesionSpring = 2.6f;
        private const float CohesionDamping = 1.4f;
        private const float CohesionMaximumAcceleration = 1.6f;
        /// <summary>
        /// Default gap between neighbouring bodies in a wall, and the default slot pitch when no
        /// formation spacing is found.
        /// </summary>
        private const float ShieldWallBodySpacing = 1.02f;
        /// <summary>
        /// Floor in metres for a wall pitch or formation spacing to count as set.
        /// </summary>
        private const float MinimumShieldWallPitch = 0.1f;
        private const float CohesionDepthSlack = 1.7f;
        /// <summary>
        /// Two units in a row become side neighbours only within 2.5 m laterally. Two rows link
        /// front to back only if their gap is between 0.65 and 2.5 m.
        /// </summary>
        private const float CohesionMaximumSlotGap = 2.5f;
        /// <summary>
        /// Units whose depth differs by at most 0.65 m share a row, and a rear unit matches a front
        /// unit's column within 1 m laterally.
        /// </summary>
        private const float CohesionRowDepthTolerance = 0.65f;
        private const float CohesionColumnMatchTolerance = 1f;
        /// <summary>
        /// Built once when the type initialises, from the constants above.
        /// </summary>
        private static readonly Cell[] ThreatCellOffsets = BuildThreatCellOffsets();
        /// <summary>
        /// Reflected handle to ProjectileHit's "done" flag. If the field cannot be found it is
        /// null, and IsLive then treats every hit as not done.
        /// </summary>
        private static readonly FieldInfo ProjectileDoneField = AccessTools.Field(typeof(ProjectileHit), "done");
        /// <summary>
        /// Static because RegisterProjectile is static and can be called whether or not a
        /// controller exists. The weak table maps each MoveTransform to its record so a repeat
        /// registration updates in place, and it does not keep the MoveTransform alive.
        /// </summary>
        private static readonly List<ProjectileRecord> Projectiles = new List<ProjectileRecord>();
        private static readonly ConditionalWeakTable<MoveTransform, ProjectileRecord> ProjectileByMove =
            new ConditionalWeakTable<MoveTransform, ProjectileRecord>();
        /// <summary>
        /// Members under shield control. The list gives a stable iteration order and the dictionary
        /// gives lookup by unit; SyncHoplites keeps both holding the same entries.
        /// </summary>
        private readonly List<HopliteMember> _hoplites = new List<HopliteMember>();
        private readonly Dictionary<Unit, HopliteMember> _hopliteByUnit = new Dictionary<Unit, HopliteMember>();
        /// <summary>
        /// Reused each sync to collect the units seen alive in that pass; members missing from it
        /// are dropped.
        /// </summary>
        private readonly HashSet<Unit> _liveUnits = new HashSet<Unit>();
        /// <summary>
        /// Projectile buckets keyed by cell. Lists are cleared rather than removed on each rebuild
        /// so their storage is reused, which means empty buckets can remain.
        /// </summary>
        private readonly Dictionary<Cell, List<ProjectileRecord>> _projectileGrid =
            new Dictionary<Cell, List<ProjectileRecord>>();
        /// <summary>
        /// Copy of recent melee threats, taken once per guard scan and read by TryGetMeleeThreat
        /// for every member.
        /// </summary>
        private readonly List<BattlePhysics.MeleeThreatSnapshot> _meleeThreatSnapshot =
            new List<BattlePhysics.MeleeThreatSnapshot>();
        /// <summary>
        /// Announced volleys not yet expired, one per plan token, shooter team and target
        /// formation, or per target unit when the target has no formation.
        /// </summary>
        private readonly List<PlannedVolleyCoverCue> _plannedVolleyCues = new List<PlannedVolleyCoverCue>();
        /// <summary>
        /// Formation views by id and shield members grouped by formation, both rebuilt every 0.4 s
        /// by UpdateShieldSideLinks.
        /// </summary>
        private readonly Dictionary<int, BattleFormationView> _cohesionFormations =
            new Dictionary<int, BattleFormationView>();
        private readonly Dictionary<int, List<HopliteMember>> _cohesionGroups =
            new Dictionary<int, List<HopliteMember>>();
        /// <summary>
        /// Formations with a latched melee contact this guard scan, or still inside their 1.6 s
        /// hold. The set drives frontline bracing, wall steering and guard retention.
        /// </summary>
        private readonly HashSet<int> _meleeWallFormations = new HashSet<int>();
        /// <summary>
        /// Second-rank hoplites told to stagger toward a closing enemy, and the subset that may
        /// also be pushed while walking. Both sets are rebuilt each guard scan.
        /// </summary>
        private readonly HashSet<Unit> _wallStaggerHoplites = new HashSet<Unit>();
        private readonly HashSet<Unit> _wallStaggerForceHoplites = new HashSet<Unit>();
        /// <summary>
        /// Per wall group, the Time.time until which the stagger stays on after the approach
        /// condition was last met.
        /// </summary>
        private readonly Dictionary<int, float> _wallStaggerHoldUntil = new Dictionary<int, float>();
        /// <summary>
        /// This scan's combined melee heading per formation, the last normalised heading, and the
        /// time until which that heading and the melee state are held.
        /// </summary>
        private readonly Dictionary<int, Vector3> _meleeWallHeadings = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, Vector3> _lastMeleeWallHeadings = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, float> _meleeWallHoldUntil = new Dictionary<int, float>();
        /// <summary>
        /// Next Time.time at which each scan runs. They are zero after a reset, so all three scans
        /// run on the first battle step.
        /// </summary>
        private float _nextProjectileScan;
        private float _nextHopliteScan;
        private float _nextGuardScan;
        /// <summary>
        /// Set once a supported battle step has run, so that leaving battle resets state exactly
        /// once.
        /// </summary>
        private bool _battle;
        /// <summary>
        /// False when the grid holds no fast projectile, which lets guard checks skip the grid
        /// search entirely.
        /// </summary>
        private bool _gridHasProjectiles;
        private bool _meleeThreatSnapshotFilled;

        /// <summary>
        /// Tells callers whether a one-handed, grounded, non-possessed member under active reactive
        /// guard should crouch. projectileCover mirrors the rig's projectile guard.
        /// frontlineMeleeWall needs no projectile cover, a front-row slot in a wall of at least
        /// two, and either this unit's own melee threat or its formation in the melee-wall set.
        /// Both outputs are false when any of this is missing.
        /// </summary>
        internal static bool TryGetHopliteCrouchBraceCue(
            Landfall.TABS.Unit unit,
            out bool projectileCover,
            out bool frontlineMeleeWall) {
            projectileCover = false;
            frontlineMeleeWall = false;
            HopliteShieldAimController controller = _instance;
            HopliteMember member;
            if (controller == null || unit == null || !controller._battle ||
                !controller._hopliteByUnit.TryGetValue(unit, out member) || member == null ||
                !member.ReactiveGuardActive || member.Rig == null || !member.Rig.IsOneHandedGrip ||
                !member.Rig.IsGrounded || member.Rig.IsPossessed) {
                return false;
            }

            projectileCover = member.Rig.IsProjectileGuardActive;
            bool meleeCohesionThreat = member.CohesionFormationId >= 0 &&
                                      controller._meleeWallFormations.Contains(member.CohesionFormationId);
            // Projectile cover wins: a unit raising its shield against arrows never reports the
            // melee wall crouch at the same time.
            frontlineMeleeWall = !projectileCover && member.HasShieldWallSlot && member.ShieldWallRow == 0 &&
                                 member.ShieldWallGroupSize > 1 &&
                                 (member.HasCurrentMeleeThreat || meleeCohesionThreat);
            return projectileCover || frontlineMeleeWall;
        }

        /// <summary>
        /// Second-rank stagger applies only while testudo mode is off. The unit must hold a default
        /// hoplite wall slot in row 1, be grounded, eligible, alive and not possessed, hold its
        /// shield and have no manual order. It is then active if an approach stagger selected it or
        /// its formation is in melee.
        /// </summary>
        internal static bool IsDefaultWallStaggerActive(Landfall.TABS.Unit unit) {
            HopliteShieldAimController controller = _instance;
            if (controller == null || unit == null || ArcherVolley.ArcherConfig.HopliteTestudoEnabled) {
                return false;
            }

            HopliteMember member;
            if (!controller._hopliteByUnit.TryGetValue(unit, out member) || member == null ||
                !ShieldRig.IsHoplite(unit) || member.TestudoWallGroupId < 0 ||
                member.ShieldWallRow != 1 || member.Rig == null || !member.Rig.IsGrounded ||
                !member.Rig.IsEligible || !member.Rig.IsHeld || member.Rig.IsPossessed || !IsLive(unit) ||
                ArcherVolley.BattleOrders.HasManualOrder(unit)) {
                return false;
            }

            return controller._wallStaggerHoplites.Contains(unit) ||
                   member.CohesionFormationId >= 0 && controller._meleeWallFormations.Contains(member.CohesionFormationId);
        }

        /// <summary>
        /// Only set while an approach was detected this scan with the enemy more than 4 m away;
        /// restored holds never add to it.
        /// </summary>
        internal static bool IsDefaultWallStaggerForceActive(Landfall.TABS.Unit unit) {
            HopliteShieldAimController controller = _instance;
            return controller != null && unit != null && controller._wallStaggerForceHoplites.Contains(unit);
        }

        /// <summary>
        /// Records an announced volley so targets can raise shields before any arrow exists.
        /// Notices are ignored for friendly targets, a near-zero source direction, or an expiry
        /// already past.
        /// </summary>
        internal static void NotifyPlannedVolley(
            object planToken,
            int shooterTeam,
            Landfall.TABS.Unit shooter,
            Landfall.TABS.Unit target,
            Vector3 muzzlePosition,
            Vector3 towardSource,
            float coverFrom,
            float expiresAt,
            bool descendingArrival) {
            HopliteShieldAimController controller = _instance;
            if (controller == null || planToken == null || shooter == null || target == null ||
                shooterTeam == (int)target.Team || towardSource.sqrMagnitude < 0.001f || expiresAt <= Time.time) {
                return;
            }

            // Cues match by plan token, shooter team and target formation. When the target has no
            // formation (id below zero), the target unit must match too.
            int targetFormationId = BattleOrders.FormationId(target);
            PlannedVolleyCoverCue cue = null;
            for (int index = 0; index < controller._plannedVolleyCues.Count; index++) {
                PlannedVolleyCoverCue existing = controller._plannedVolleyCues[index];
                if (existing.PlanToken == planToken && existing.ShooterTeam == shooterTeam && existing.TargetFormationId == targetFormationId &&
                    (targetFormationId >= 0 || existing.TargetUnit == target)) {
                    cue = existing;
                    break;
                }
            }
            if (cue == null) {
                cue = new PlannedVolleyCoverCue {
                    PlanToken = planToken,
                    ShooterTeam = shooterTeam,
                    TargetFormationId = targetFormationId,
                    TargetUnit = target,
                    TargetPosition = UnitPosition(target),
                    ExpiresAt = expiresAt
                };
                controller._plannedVolleyCues.Add(cue);
            }
            else {
                // An existing cue keeps the later expiry; for example, 12.0 against a new 11.5
                // stays 12.0.
                cue.ExpiresAt = Mathf.Max(cue.ExpiresAt, expiresAt);
            }

            // The shooter stays pending until a launch or abort notice removes it. A repeat notice
            // from the same shooter overwrites its shot entry.
            cue.PendingShooters.Add(shooter);
            cue.Shots[shooter] = new PlannedVolleyShotCue {
                TowardSource = towardSource.normalized,
                CoverFrom = coverFrom,
                ExpiresAt = expiresAt,
                DescendingArrival = descendingArrival
            };
        }

        internal static void NotifyVolleyShotLaunched(object planToken, Landfall.TABS.Unit shooter) {
            UpdateVolleyShotCue(planToken, shooter, true);
        }

        internal static void NotifyVolleyShotAborted(object planToken, Landfall.TABS.Unit shooter) {
            UpdateVolleyShotCue(planToken, shooter, false);
        }

        /// <summary>
        /// Walks backwards so that removing a cue does not skip the next one. Only cues with this
        /// token where the shooter was still pending change, so a second notice for the same
        /// shooter does nothing. A launch marks both the shot and the cue; an abort removes the
        /// shot. A cue is removed only when nothing launched and no shooter is pending; otherwise
        /// UpdateGuards expires it.
        /// </summary>
        private static void UpdateVolleyShotCue(object planToken, Landfall.TABS.Unit shooter, bool launched) {
            HopliteShieldAimController controller = _instance;
            if (controller == null || planToken == null || shooter == null) {
                return;
            }

            for (int cueIndex = controller._plannedVolleyCues.Count - 1; cueIndex >= 0; cueIndex--) {
                PlannedVolleyCoverCue cue = controller._plannedVolleyCues[cueIndex];
                if (cue.PlanToken != planToken || !cue.PendingShooters.Remove(shooter)) {
                    continue;
                }

                if (launched) {
                    PlannedVolleyShotCue shotCue;
                    if (cue.Shots.TryGetValue(shooter, out shotCue)) {
                        shotCue.Launched = true;
                        cue.HasLaunched = true;
                    }
                } else {
                    cue.Shots.Remove(shooter);
                }
                if (!launched && !cue.HasLaunched && cue.PendingShooters.Count == 0) {
                    controller._plannedVolleyCues.RemoveAt(cueIndex);
                }
            }
        }

        /// <summary>
        /// Starts tracking a fired arrow. An object is kept only if its name, or a child's,
        /// contains "arrow" and it has enabled MoveTransform and ProjectileHit components plus a
        /// ProjectileStick. Position and velocity are sampled here, then refreshed by
        /// SampleProjectiles every 0.1 s.
        /// </summary>
        internal static void RegisterProjectile(
            GameObject projectile,
            Landfall.TABS.Unit shooter,
            RangeWeapon weapon) {
            if (projectile == null || shooter == null || weapon == null || !IsArrowObject(projectile)) {
                return;
            }

            MoveTransform move = projectile.GetComponentInChildren<MoveTransform>(true);
            ProjectileHit hit = projectile.GetComponentInChildren<ProjectileHit>(true);
            ProjectileStick stick = projectile.GetComponentInChildren<ProjectileStick>(true);
            if (move == null || hit == null || stick == null || !move.enabled || !hit.enabled) {
                return;
            }

            ProjectileRecord record;
            // A MoveTransform already known refreshes its record instead of adding a second entry
            // to Projectiles.
            if (ProjectileByMove.TryGetValue(move, out record)) {
                record.Hit = hit;
                record.Stick = stick;
                record.Shooter = shooter;
                record.Team = (int)shooter.Team;
                record.Position = move.transform.position;
                record.Velocity = WorldVelocity(move);
                return;
            }

            record = new ProjectileRecord {
                Move = move,
                Hit = hit,
                Stick = stick,
                Shooter = shooter,
                Team = (int)shooter.Team,
                Position = move.transform.position,
                Velocity = WorldVelocity(move)
            };
            ProjectileByMove.Add(move, record);
            Projectiles.Add(record);
        }

        /// <summary>
        /// Registers this component as the instance the static entry points read, and subscribes to
        /// scene changes so a new scene starts with empty state. OnDestroy undoes both.
        /// </summary>
        private void Awake() {
            _instance = this;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        /// <summary>
        /// True when the unit is within 1.65 m of the most advanced member of its formation,
        /// measured along the formation facing. Example: with the front member 3.0 m ahead of the
        /// anchor, a unit at 1.5 m differs by 1.5 and holds, while one at 1.0 m differs by 2.0 and
        /// does not.
        /// </summary>
        internal static bool ShouldHoldBashLine(Landfall.TABS.Unit unit) {
            HopliteShieldAimController controller = _instance;
            if (controller == null || !controller._battle || unit == null || unit.dead || unit.data == null || unit.data.Dead ||
                BattleOrders.IsBroken(unit) || IsPossessed(unit) || unit.IsRemotelyControlled ||
                TestudoController.HasRoofAssignment(unit)) {
                return false;
            }

            // The member must belong to this formation's cohesion group of at least two, with a
            // held, eligible, grounded shield.
            int formationId = BattleOrders.FormationId(unit);
            HopliteMember member;
            List<HopliteMember> members;
            if (formationId < 0 || !controller._hopliteByUnit.TryGetValue(unit, out member) ||
                member.CohesionFormationId != formationId || member.Rig == null || !member.Rig.HasShield ||
                !member.Rig.IsEligible || !member.Rig.IsHeld || !member.Rig.IsGrounded ||
                !controller._cohesionGroups.TryGetValue(formationId, out members) || members.Count < 2 ||
                !controller._cohesionFormations.TryGetValue(formationId, out BattleFormationView view)) {
                return false;
            }

            // The depth axis is the facing flattened to the ground. A vertical or zero facing
            // falls back to world forward.
            Vector3 forward = Vector3.ProjectOnPlane(view.Facing, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.5f) {
                forward = Vector3.forward;
            }

            float frontDepth = float.NegativeInfinity;
            for (int i = 0; i < members.Count; i++) {
                frontDepth = Mathf.Max(frontDepth, Vector3.Dot(UnitPosition(members[i].Unit) - view.Anchor, forward));
            }
            float myDepth = Vector3.Dot(UnitPosition(unit) - view.Anchor, forward);
            return frontDepth - myDepth <= 1.65f;
        }

        /// <summary>
        /// True for a live, unbroken, locally controlled shield member of an active formation that
        /// the testudo controller does not own. It must also have at least one valid side, front or
        /// rear neighbour from the last link pass.
        /// </summary>
        internal static bool IsGroupedWalkingMember(Landfall.TABS.Unit unit) {
            HopliteShieldAimController controller = _instance;
            if (controller == null || !controller._battle || !BattleOrders.Active || unit == null || !IsLive(unit) ||
                BattleOrders.IsBroken(unit) || IsPossessed(unit) || unit.IsRemotelyControlled ||
                TestudoController.OwnsShieldCohesion(unit)) {
                return false;
            }

            int formationId = BattleOrders.FormationId(unit);
            HopliteMember member;
            if (formationId < 0 || !controller._hopliteByUnit.TryGetValue(unit, out member) ||
                member.CohesionFormationId != formationId || member.Rig == null || !member.Rig.HasShield ||
                !member.Rig.IsEligible || !member.Rig.IsHeld || !member.Rig.IsGrounded) {
                return false;
            }

            return member.HasFormationNeighbor;
        }

        /// <summary>
        /// TABS computes unit-homing before shield abilities.  Near contact, the native target vector can point into
        /// the enemy's line even when the shield-wall heading/order vector is clearly away from them, creating the
        /// two-force tug that appears as walking in place.  This adjusts the complete chase direction only within a
        /// small grouped-wall envelope, preserving normal pursuit and giving manual retreats exact ownership back.
        /// </summary>
        internal static void ApplyNativeSharedPace(ref Vector3 force, Landfall.TABS.Unit unit, float baselineGain) {
            // Leaves the force untouched unless the unit is a grounded, locally controlled,
            // unordered member of a grouped wall.
            if (!BattleOrders.Active || unit == null || unit.data == null || !unit.data.isGrounded ||
                unit.IsRemotelyControlled || IsPossessed(unit) || BattleOrders.HasManualOrder(unit) ||
                !IsGroupedWalkingMember(unit)) {
                return;
            }

            // Only a live enemy target is handled; chasing a friend or nothing keeps native
            // movement.
            Landfall.TABS.Unit target = unit.data.targetData == null ? null : unit.data.targetData.unit;
            if (!IsLive(target) || target.Team == unit.Team) {
                return;
            }

            Vector3 start = UnitPosition(unit);
            // Aims at the target's main rig when known, otherwise its hip. The vector is flattened
            // so height differences do not bend the chase.
            Vector3 targetPoint = unit.data.targetMainRig != null ? unit.data.targetMainRig.position : UnitPosition(target);
            Vector3 towardTarget = Vector3.ProjectOnPlane(targetPoint - start, Vector3.up).normalized;
            if (towardTarget.sqrMagnitude < 0.001f) {
                return;
            }

            Rigidbody hip = unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>();
            if (hip == null) {
                return;
            }

            Vector3 velocity = hip.GetPointVelocity(start);
            // Above 1.83 m/s the unit is moving freely and normal pursuit is left alone. The same
            // 1.83 is passed to RegulateForwardForce below.
            if (velocity.magnitude > 1.83f) {
                return;
            }

            // drive is the part of the force pointing at the target. A unit not pushing toward its
            // target is left alone.
            float drive = Vector3.Dot(force, towardTarget);
            if (drive <= 0f) {
                return;
            }

            // Example: a force of (0, 0, 5) toward a target dead ahead and 1.2 m away, with
            // ShouldHoldBashLine true, becomes zero. Any sideways part stays, and because only the
            // forward part is removed the result has no backward component.
            if (Vector3.ProjectOnPlane(targetPoint - start, Vector3.up).magnitude <= 1.6f &&
                ShouldHoldBashLine(unit)) {
                // Native finishing/bashing owns the final blow.  Cancel the chase components that are spending the
                // whole frame stepping through the enemy rig, but never command a backward native movement vector.
                force -= towardTarget * drive;
                return;
            }

            // Damping 1.4 is divided by the native gain but never multiplied: a baselineGain of 2
            // gives 0.7, while a gain below 1 keeps 1.4.
            force = FormationMarchPace.RegulateForwardForce(
                force,
                towardTarget,
                velocity,
                1.22f,
                CohesionDamping / Mathf.Max(1f, baselineGain),
                1.83f);
        }

        /// <summary>
        /// Matches by name only: the root or any child, inactive ones included, whose name contains
        /// "arrow" in any letter case.
        /// </summary>
        private static bool IsArrowObject(GameObject projectile) {
            if (projectile.name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0) {
                return true;
            }

            Transform[] transforms = projectile.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++) {
                if (transforms[index] != null && transforms[index].name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scales the MoveTransform velocity by the multiplier BallisticArcSolver reports for it. A
        /// multiplier within 0.001 of zero yields zero velocity, which BuildProjectileGrid then
        /// leaves out as too slow.
        /// </summary>
        private static Vector3 WorldVelocity(MoveTransform move) {
            float delayedMultiplier = ArcherVolley.BallisticArcSolver.GetVelocityMultiplier(move);
            return Mathf.Abs(delayedMultiplier) < 0.001f ? Vector3.zero : move.velocity * delayedMultiplier;
        }

        private void FixedUpdate() {
            // Outside sandbox or campaign gameplay nothing runs, and the first step outside resets
            // everything once.
            if (!IsSupportedBattle()) {
                if (_battle) {
                    ResetRuntimeState();
                }
                return;
            }

            _battle = true;
            // Paused time skips all work but keeps all state.
            if (Time.timeScale <= 0f) {
                return;
            }

            // Positions are refreshed before the grid is rebuilt, so buckets match the sampled
            // positions.
            if (Time.time >= _nextProjectileScan) {
                _nextProjectileScan = Time.time + ProjectileScanInterval;
                SampleProjectiles();
                BuildProjectileGrid();
            }

            // Members are synced before links so that new and removed units show up in rows,
            // neighbours and slots.
            if (Time.time >= _nextHopliteScan) {
                _nextHopliteScan = Time.time + HopliteScanInterval;
                SyncHoplites();
                UpdateShieldSideLinks();
            }

            // Guard decisions read the grid, groups and slots built above, and the cohesion pull
            // then uses the neighbour links, so this order matters.
            UpdateGuards();
            SampleReactiveOneHandedRigs();
            ApplyShieldCohesion();
            // These remain tied to the fixed physics/native-pose lifecycle, not UI FPS.
            ShieldRig.FixedUpdatePoseAssists();
            ShieldRig.FixedUpdateHopliteNotchRolls();
        }

        /// <summary>
        /// Runs every fixed step, but only for one-handed rigs that are guarding or in a pose
        /// transition. Idle rigs are sampled only inside UpdateGuards.
        /// </summary>
        private void SampleReactiveOneHandedRigs() {
            for (int index = 0; index < _hoplites.Count; index++) {
                HopliteMember member = _hoplites[index];
                ShieldRig rig = member == null ? null : member.Rig;
                if (member == null || rig == null || !rig.HasShield || (!member.ReactiveGuardActive && !rig.IsPoseTransitionActive) ||
                    !rig.IsOneHandedGrip) {
                    continue;
                }

                rig.Sample();
            }
        }

        /// <summary>
        /// For each cue, picks among the shots whose cover window is active the one that expires
        /// soonest. HopliteReactiveShieldRules.IsPlannedShotCoverActive decides the window from the
        /// launch flag, CoverFrom and ExpiresAt. Example: active shots expiring at 5.2 and 4.8
        /// select the 4.8 shot. With no active shot, HasActiveShot stays false and
        /// TryGetPlannedVolleyDirection skips the cue.
        /// </summary>
        private void RefreshPlannedVolleyCoverCues() {
            for (int cueIndex = 0; cueIndex < _plannedVolleyCues.Count; cueIndex++) {
                PlannedVolleyCoverCue cue = _plannedVolleyCues[cueIndex];
                cue.HasActiveShot = false;
                cue.ActiveShotExpiresAt = float.PositiveInfinity;
                cue.ActiveShooterId = int.MaxValue;
                foreach (KeyValuePair<Landfall.TABS.Unit, PlannedVolleyShotCue> shotCue in cue.Shots) {
                    PlannedVolleyShotCue signal = shotCue.Value;
                    if (!HopliteReactiveShieldRules.IsPlannedShotCoverActive(
                        signal.Launched, Time.time, signal.CoverFrom, signal.ExpiresAt)) {
                        continue;
                    }
                    // Ties go to the lowest instance id so the choice is stable between scans. A
                    // shooter that no longer exists gets int.MaxValue and loses every tie.
                    int shooterId = shotCue.Key == null ? int.MaxValue : shotCue.Key.GetInstanceID();
                    if (signal.ExpiresAt > cue.ActiveShotExpiresAt ||
                        (signal.ExpiresAt == cue.ActiveShotExpiresAt && shooterId >= cue.ActiveShooterId)) {
                        continue;
                    }

                    cue.HasActiveShot = true;
                    cue.ActiveTowardSource = signal.TowardSource;
                    cue.ActiveShotDescendingArrival = signal.DescendingArrival;
                    cue.ActiveShotExpiresAt = signal.ExpiresAt;
                    cue.ActiveShooterId = shooterId;
                }
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. Records whose arrow stuck, finished
        /// or was disabled leave both the list and the weak table.
        /// </summary>
        private void SampleProjectiles() {
            for (int index = Projectiles.Count - 1; index >= 0; index--) {
                ProjectileRecord record = Projectiles[index];
                if (!IsLive(record)) {
                    if (record.Move != null) {
                        ProjectileByMove.Remove(record.Move);
                    }
                    Projectiles.RemoveAt(index);
                    continue;
                }
                record.Position = record.Move.transform.position;
                record.Velocity = WorldVelocity(record.Move);
            }
        }

        /// <summary>
        /// A record stays live only while its three components exist and are enabled, the object is
        /// active, and the arrow is not stuck or attached. ProjectileHit must also not be flagged
        /// done.
        /// </summary>
        private static bool IsLive(ProjectileRecord record) {
            if (record == null || record.Move == null || record.Hit == null || record.Stick == null ||
                !record.Move.enabled || !record.Hit.enabled || !record.Move.gameObject.activeInHierarchy ||
                record.Stick.stuck || record.Stick.target != null) {
                return false;
            }
            return ProjectileDoneField == null || !(bool)ProjectileDoneField.GetValue(record.Hit);
        }

        /// <summary>
        /// Rebuilds the buckets from the latest samples. Projectiles slower than 2.5 m/s (squared
        /// speed under 6.25) are left out, matching the minimum closing speed used when threats are
        /// evaluated.
        /// </summary>
        private void BuildProjectileGrid() {
            _gridHasProjectiles = false;
            foreach (List<ProjectileRecord> records in _projectileGrid.Values) {
                records.Clear();
            }

            for (int index = 0; index < Projectiles.Count; index++) {
                ProjectileRecord record = Projectiles[index];
                if (record.Velocity.sqrMagnitude < MinimumClosingSpeed * MinimumClosingSpeed) {
                    continue;
                }

                Cell cell = new Cell(record.Position);
                List<ProjectileRecord> bucket;
                if (!_projectileGrid.TryGetValue(cell, out bucket)) {
                    bucket = new List<ProjectileRecord>();
                    _projectileGrid.Add(cell, bucket);
                }
                bucket.Add(record);
                _gridHasProjectiles = true;
            }
        }

        /// <summary>
        /// Reconciles the members with the battle's unit list. New members are created only for
        /// hoplites or for units that may carry a shield. Members whose unit was not seen alive in
        /// this pass are disposed and removed at the end.
        /// </summary>
        private void SyncHoplites() {
            IList<Landfall.TABS.Unit> units = BattleOrders.Units;
            // With no unit list nothing changes this pass; members are kept rather than cleared.
            if (units == null) {
                return;
            }

            HashSet<Landfall.TABS.Unit> live = _liveUnits;
            live.Clear();
            for (int index = 0; index < units.Count; index++) {
                Landfall.TABS.Unit unit = units[index];
                // Dead units never reach the live set, so the final sweep drops their members.
                if (!IsLive(unit)) {
                    continue;
                }
                bool isHoplite = ShieldRig.IsHoplite(unit);

                Weapon leftWeapon = unit.WeaponHandler == null ? null : unit.WeaponHandler.leftWeapon;
                Weapon rightWeapon = unit.WeaponHandler == null ? null : unit.WeaponHandler.rightWeapon;
                HopliteMember member;
                _hopliteByUnit.TryGetValue(unit, out member);
                if (member == null) {
                    if (!isHoplite && !ShieldRig.HasPotentialShield(unit)) {
                        continue;
                    }
                    member = new HopliteMember {
                        Unit = unit,
                        LeftWeapon = leftWeapon,
                        RightWeapon = rightWeapon,
                        HipBody = unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>()
                    };
                    _hoplites.Add(member);
                    _hopliteByUnit[unit] = member;
                } else if (
                    member.LeftWeapon != leftWeapon ||
                    member.RightWeapon != rightWeapon) {
                    member.LeftWeapon = leftWeapon;
                    member.RightWeapon = rightWeapon;
                    if (member.ReactiveGuardActive && member.Rig != null && member.Rig.HasShield) {
                        // With a formation pose the testudo controller keeps the shield, so only
                        // the guard override is withdrawn. Otherwise the rig is returned to native
                        // pose before it is disposed.
                        if (TestudoController.HasFormationPoseAssignment(unit)) {
                            TestudoController.SetGuardOverride(unit, false);
                            member.ReactiveGuardActive = false;
                        } else {
                            ReleaseReactiveGuard(member, member.Rig);
                        }
                    } else {
                        member.ReactiveGuardActive = false;
                    }
                    if (member.Rig != null) {
                        member.Rig.Dispose();
                        member.Rig = null;
                    }
                    // The member is dropped when the new equipment no longer qualifies.
                    if (!ShieldRig.HasPotentialShield(unit) && !isHoplite) {
                        _hopliteByUnit.Remove(unit);
                        _hoplites.Remove(member);
                        continue;
                    }
                }

                member.HipBody = unit.Hip == null ? null : unit.Hip.GetComponent<Rigidbody>();
                live.Add(unit);
                // A missing or shieldless rig is rebuilt, first as a hoplite rig and then, failing
                // that, as a generic reactive shield.
                if (member.Rig == null || !member.Rig.HasShield) {
                    if (member.Rig != null) {
                        member.Rig.Dispose();
                    }
                    if (!ShieldRig.TryCreateHoplite(unit, out member.Rig)) {
                        ShieldRig.TryCreateReactiveShield(unit, out member.Rig);
                    }
                }

                ShieldRig replacementRig;
                // A shield rig without a one-handed grip is swapped for a one-handed reactive rig
                // when one can be built and no formation pose is assigned. After the swap the rig
                // is one-handed, so this check skips it from then on.
                if (member.Rig == null || !member.Rig.HasShield ||
                    TestudoController.HasFormationPoseAssignment(unit) || member.Rig.IsOneHandedGrip ||
                    !ShieldRig.TryCreateOneHandedReactiveShield(unit, member.Rig.EquippedWeapon, out replacementRig)) {
                    continue;
                }

                // An active guard is released first so the old rig is returned to native pose
                // before disposal.
                if (member.ReactiveGuardActive) {
                    ReleaseReactiveGuard(member, member.Rig);
                }
                member.Rig.Dispose();
                member.Rig = replacementRig;
            }

            // The backwards sweep removes members whose unit vanished or died, disposing their
            // rigs.
            for (int index = _hoplites.Count - 1; index >= 0; index--) {
                HopliteMember member = _hoplites[index];
                if (member.Unit == null || !live.Contains(member.Unit)) {
                    if (member.Rig != null) {
                        member.Rig.Dispose();
                    }
                    if (member.Unit != null) {
                        _hopliteByUnit.Remove(member.Unit);
                    }
                    _hoplites.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Groups eligible shield members by formation, rebuilds their row, side and depth links,
        /// then assigns wall slots. Existing valid links are kept and only stale ones cleared, so a
        /// pair stays linked across scans and free members link only to free neighbours.
        /// </summary>
        private void UpdateShieldSideLinks() {
            _cohesionFormations.Clear();
            foreach (BattleFormationView view in BattleOrders.GetViews()) {
                _cohesionFormations[view.Id] = view;
            }

            foreach (List<HopliteMember> members in _cohesionGroups.Values) {
                members.Clear();
            }
            _cohesionGroups.Clear();

            for (int memberIndex = 0; memberIndex < _hoplites.Count; memberIndex++) {
                HopliteMember hoplite = _hoplites[memberIndex];
                int formationId = BattleOrders.FormationId(hoplite.Unit);
                BattleFormationView view;
                // An ineligible member loses every link and gets formation id -1, which also
                // excludes it from cohesion pulls and melee-wall bookkeeping.
                if (formationId < 0 || !_cohesionFormations.TryGetValue(formationId, out view) ||
                    hoplite.Rig == null || !hoplite.Rig.HasShield ||
                    !hoplite.Rig.IsEligible || !hoplite.Rig.IsHeld || !hoplite.Rig.IsGrounded ||
                    IsPossessed(hoplite.Unit) || hoplite.Unit.IsRemotelyControlled ||
                    !MayOwnShieldWallPose(hoplite.Unit)) {
                    hoplite.LeftNeighbor = null;
                    hoplite.RightNeighbor = null;
                    hoplite.FrontNeighbor = null;
                    hoplite.RearNeighbor = null;
                    hoplite.HasFormationNeighbor = false;
                    hoplite.CohesionFormationId = -1;
                    continue;
                }

                // The lateral and depth offsets from the formation anchor are captured only when
                // joining or changing formation. Slot ordering therefore uses where the unit stood
                // then, not where it has drifted since. right is up × heading, which is the
                // right-hand side of the facing.
                if (!hoplite.HasCohesionAnchor || hoplite.CohesionFormationId != formationId) {
                    Vector3 heading = Vector3.ProjectOnPlane(view.Facing, Vector3.up).normalized;
                    if (heading.sqrMagnitude < 0.5f) {
                        heading = Vector3.forward;
                    }
                    Vector3 right = Vector3.Cross(Vector3.up, heading).normalized;
                    Vector3 local = UnitPosition(hoplite.Unit) - view.Anchor;
                    hoplite.CohesionLateral = Vector3.Dot(local, right);
                    hoplite.CohesionDepth = Vector3.Dot(local, heading);
                    hoplite.HasCohesionAnchor = true;
                }
                hoplite.CohesionFormationId = formationId;
                List<HopliteMember> group;
                if (!_cohesionGroups.TryGetValue(formationId, out group)) {
                    _cohesionGroups[formationId] = group = new List<HopliteMember>();
                }
                group.Add(hoplite);
            }

            foreach (KeyValuePair<int, List<HopliteMember>> entry in _cohesionGroups) {
                BattleFormationView view;
                if (!_cohesionFormations.TryGetValue(entry.Key, out view)) {
                    continue;
                }

                Vector3 heading = Vector3.ProjectOnPlane(view.Facing, Vector3.up).normalized;
                if (heading.sqrMagnitude < 0.5f) {
                    heading = Vector3.forward;
                }
                Vector3 right = Vector3.Cross(Vector3.up, heading).normalized;

                List<HopliteMember> members = entry.Value;
                for (int memberIndex = 0; memberIndex < members.Count; memberIndex++) {
                    HopliteMember hoplite = members[memberIndex];
                    hoplite.HasFormationNeighbor = false;
                    if (!IsCohesionPartner(hoplite, hoplite.LeftNeighbor, entry.Key)) {
                        hoplite.LeftNeighbor = null;
                    }
                    if (!IsCohesionPartner(hoplite, hoplite.RightNeighbor, entry.Key)) {
                        hoplite.RightNeighbor = null;
                    }
                    if (!IsCohesionPartner(hoplite, hoplite.FrontNeighbor, entry.Key)) {
                        hoplite.FrontNeighbor = null;
                    }
                    if (!IsCohesionPartner(hoplite, hoplite.RearNeighbor, entry.Key)) {
                        hoplite.RearNeighbor = null;
                    }
                }

                // Sorts front to back by current depth along the heading, larger depth first, then
                // left to right.
                members.Sort((left, rightMember) => {
                    float leftDepth = Vector3.Dot(UnitPosition(left.Unit) - view.Anchor, heading);
                    float rightDepth = Vector3.Dot(UnitPosition(rightMember.Unit) - view.Anchor, heading);
                    int comparison = rightDepth.CompareTo(leftDepth);
                    if (comparison != 0) {
                        return comparison;
                    }
                    return Vector3.Dot(UnitPosition(left.Unit), right).CompareTo(Vector3.Dot(UnitPosition(rightMember.Unit), right));
                });

                int rowStart = 0;
                int previousRowStart = -1;
                int previousRowEnd = -1;
                // Rows grow from the front-most remaining member; following members join while
                // their depth is within 0.65 m of that first member. Example: depths 3.0, 2.8, 1.9
                // and 1.5 give rows [3.0, 2.8] and [1.9, 1.5].
                while (rowStart < members.Count) {
                    float rowDepth = Vector3.Dot(UnitPosition(members[rowStart].Unit) - view.Anchor, heading);
                    int rowEnd = rowStart + 1;
                    while (rowEnd < members.Count &&
                           Mathf.Abs(Vector3.Dot(UnitPosition(members[rowEnd].Unit) - view.Anchor, heading) - rowDepth) <=
                               CohesionRowDepthTolerance) {
                        rowEnd++;
                    }
                    // Each row is re-sorted left to right before linking, which the merge in
                    // LinkDepthNeighbors relies on.
                    members.Sort(rowStart, rowEnd - rowStart, Comparer<HopliteMember>.Create((left, rightMember) => {
                        return Vector3.Dot(UnitPosition(left.Unit), right).CompareTo(Vector3.Dot(UnitPosition(rightMember.Unit), right));
                    }));

                    if (previousRowStart >= 0) {
                        LinkDepthNeighbors(members, previousRowStart, previousRowEnd, rowStart, rowEnd, heading, right);
                    }
                    // Adjacent units in a row become side neighbours only if both sides are still
                    // free and they are at most 2.5 m apart laterally.
                    for (int index = rowStart; index + 1 < rowEnd; index++) {
                        HopliteMember leftMember = members[index];
                        HopliteMember rightMember = members[index + 1];
                        if (Mathf.Abs(Vector3.Dot(UnitPosition(rightMember.Unit) - UnitPosition(leftMember.Unit), right)) <=
                                CohesionMaximumSlotGap &&
                            leftMember.RightNeighbor == null && rightMember.LeftNeighbor == null) {
                            leftMember.RightNeighbor = rightMember.Unit;
                            rightMember.LeftNeighbor = leftMember.Unit;
                        }
                    }
                    previousRowStart = rowStart;
                    previousRowEnd = rowEnd;
                    rowStart = rowEnd;
                }

                // Recomputed after linking, so IsGroupedWalkingMember sees whether any link to a
                // valid partner exists.
                for (int index = 0; index < members.Count; index++) {
                    HopliteMember member = members[index];
                    member.HasFormationNeighbor = IsCohesionPartner(member, member.LeftNeighbor, entry.Key) ||
                                                IsCohesionPartner(member, member.RightNeighbor, entry.Key) ||
                                                IsCohesionPartner(member, member.FrontNeighbor, entry.Key) ||
                                                IsCohesionPartner(member, member.RearNeighbor, entry.Key);
                }

                AssignShieldWallSlots(members);
            }
        }

        /// <summary>
        /// Clears every slot field, then gives slots to members with a one-handed, eligible, held
        /// and grounded shield. With testudo mode off, hoplites take the default wall slot
        /// TestudoController offers. Everyone else not owned by testudo cohesion is laid out here
        /// from their captured depth and lateral offsets, with row 0 at the front. The method is
        /// static but reads formation spacing through the instance.
        /// </summary>
        private static void AssignShieldWallSlots(List<HopliteMember> members) {
            List<HopliteMember> slotOwners = new List<HopliteMember>();
            Dictionary<int, int> wallSizes = new Dictionary<int, int>();
            for (int index = 0; index < members.Count; index++) {
                HopliteMember member = members[index];
                member.HasShieldWallSlot = false;
                member.ShieldWallRow = 0;
                member.ShieldWallColumn = 0;
                member.ShieldWallGroupSize = 0;
                member.TestudoWallGroupId = -1;
                member.ShieldWallPitch = 0f;
                member.ShieldWallBodyStaggerBlend = 0f;
                member.ShieldWallSeamTarget = Vector3.zero;
                member.HasShieldWallSeamTarget = false;
                member.ShieldWallHeading = Vector3.zero;
                member.ShieldWallSlotPosition = Vector3.zero;
                if (member.Rig == null || !member.Rig.IsOneHandedGrip || !member.Rig.IsEligible ||
                    !member.Rig.IsHeld || !member.Rig.IsGrounded) {
                    continue;
                }
                bool defaultHopliteAssignment = !ArcherVolley.ArcherConfig.HopliteTestudoEnabled &&
                                               ShieldRig.IsHoplite(member.Unit);
                int testudoGroupId;
                int testudoRow;
                int testudoColumn;
                float testudoPitch;
                Vector3 testudoHeading;
                Vector3 testudoSlotPosition;
                float bodyStaggerBlend;
                if (defaultHopliteAssignment && TestudoController.TryGetDefaultHopliteWallSlot(
                        member.Unit,
                        out testudoGroupId,
                        out testudoRow,
                        out testudoColumn,
                        out testudoPitch,
                        out testudoHeading,
                        out testudoSlotPosition,
                        out bodyStaggerBlend)) {
                    member.TestudoWallGroupId = testudoGroupId;
                    member.ShieldWallRow = testudoRow;
                    member.ShieldWallColumn = testudoColumn;
                    member.ShieldWallPitch = testudoPitch;
                    member.ShieldWallHeading = testudoHeading;
                    member.ShieldWallSlotPosition = testudoSlotPosition;
                    member.ShieldWallBodyStaggerBlend = bodyStaggerBlend;
                    // Only second-rank members (row 1) get a seam target.
                    member.HasShieldWallSeamTarget = testudoRow == 1 &&
                        TestudoController.TryGetDefaultWallSeamTarget(member.Unit, out member.ShieldWallSeamTarget);
                    int count;
                    wallSizes.TryGetValue(testudoGroupId, out count);
                    wallSizes[testudoGroupId] = count + 1;
                } else if (!defaultHopliteAssignment || !TestudoController.OwnsShieldCohesion(member.Unit)) {
                    slotOwners.Add(member);
                }
            }
            for (int index = 0; index < members.Count; index++) {
                HopliteMember member = members[index];
                int groupCount;
                // A default wall slot counts only when at least two members share its group id.
                if (member.TestudoWallGroupId >= 0 && wallSizes.TryGetValue(member.TestudoWallGroupId, out groupCount) &&
                    groupCount >= 2) {
                    member.ShieldWallGroupSize = groupCount;
                    member.HasShieldWallSlot = true;
                }
            }
            if (slotOwners.Count == 0) {
                return;
            }

            // Rows are seeded front first. Each member joins the first row whose first member lies
            // within 0.65 m in depth, otherwise it starts a new row behind.
            slotOwners.Sort((left, right) => right.CohesionDepth.CompareTo(left.CohesionDepth));
            List<List<HopliteMember>> rows = new List<List<HopliteMember>>();
            for (int index = 0; index < slotOwners.Count; index++) {
                HopliteMember member = slotOwners[index];
                List<HopliteMember> row = null;
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++) {
                    if (Mathf.Abs(rows[rowIndex][0].CohesionDepth - member.CohesionDepth) <= CohesionRowDepthTolerance) {
                        row = rows[rowIndex];
                        break;
                    }
                }
                if (row == null) {
                    rows.Add(row = new List<HopliteMember>());
                }
                row.Add(member);
            }

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++) {
                List<HopliteMember> row = rows[rowIndex];
                row.Sort((left, right) => left.CohesionLateral.CompareTo(right.CohesionLateral));
                for (int column = 0; column < row.Count; column++) {
                    row[column].ShieldWallRow = rowIndex;
                    row[column].ShieldWallColumn = column;
                    // Group size here is the number of all slot owners in the formation, not the
                    // length of the row.
                    row[column].ShieldWallGroupSize = slotOwners.Count;
                    row[column].ShieldWallPitch = ShieldWallBodySpacing;
                    BattleFormationView view;
                    if (_instance != null && _instance._cohesionFormations.TryGetValue(row[column].CohesionFormationId, out view) &&
                        view != null) {
                        // The formation spacing replaces the 1.02 default pitch, with a floor of
                        // 0.1.
                        row[column].ShieldWallPitch = Mathf.Max(MinimumShieldWallPitch, view.Spacing);
                    }
                    row[column].HasShieldWallSlot = true;
                }
            }
        }

        /// <summary>
        /// Links a rear row to the row in front, both already sorted left to right. The rows must
        /// be 0.65 to 2.5 m apart, measured between their first members along the heading. A
        /// two-pointer walk pairs units within 1 m laterally whose front and rear slots are free,
        /// and otherwise advances whichever pointer lies further left. Example: front laterals 0
        /// and 1.1, rear −0.3 and 1.6: −0.3 pairs with 0, then 1.6 pairs with 1.1 at 0.5 apart.
        /// </summary>
        private void LinkDepthNeighbors(
            List<HopliteMember> members,
            int frontStart,
            int frontEnd,
            int rearStart,
            int rearEnd,
            Vector3 heading,
            Vector3 right) {
            float gap = Vector3.Dot(UnitPosition(members[frontStart].Unit) - UnitPosition(members[rearStart].Unit), heading);
            if (gap < CohesionRowDepthTolerance || gap > CohesionMaximumSlotGap) {
                return;
            }

            int front = frontStart;
            int rear = rearStart;
            while (front < frontEnd && rear < rearEnd) {
                HopliteMember frontMember = members[front];
                HopliteMember rearMember = members[rear];
                float lateralDelta = Vector3.Dot(UnitPosition(rearMember.Unit) - UnitPosition(frontMember.Unit), right);
                if (Mathf.Abs(lateralDelta) <= CohesionColumnMatchTolerance &&
                    frontMember.RearNeighbor == null && rearMember.FrontNeighbor == null) {
                    frontMember.RearNeighbor = rearMember.Unit;
                    rearMember.FrontNeighbor = frontMember.Unit;
                    front++;
                    rear++;
                } else if (lateralDelta < 0f) {
                    rear++;
                } else {
                    front++;
                }
            }
        }

        /// <summary>
        /// A neighbour is valid only while it is tracked, is not the member itself, is in the same
        /// formation and alive, holds a grounded eligible shield, is neither possessed nor remotely
        /// controlled, and may own a wall pose.
        /// </summary>
        private bool IsCohesionPartner(HopliteMember member, Landfall.TABS.Unit neighborUnit, int formationId) {
            HopliteMember neighbor;
            return neighborUnit != null && _hopliteByUnit.TryGetValue(neighborUnit, out neighbor) &&
                   !ReferenceEquals(neighbor, member) && neighbor.CohesionFormationId == formationId &&
                   IsLive(neighborUnit) && neighbor.Rig != null && neighbor.Rig.HasShield &&
                   neighbor.Rig.IsHeld && neighbor.Rig.IsGrounded &&
                   neighbor.Rig.IsEligible && !IsPossessed(neighborUnit) &&
                   !neighborUnit.IsRemotelyControlled &&
                   MayOwnShieldWallPose(neighborUnit);
        }

        /// <summary>
        /// Units owned by testudo cohesion are excluded, except hoplites while testudo mode is off,
        /// whose default walls are handled by this controller.
        /// </summary>
        private static bool MayOwnShieldWallPose(Landfall.TABS.Unit unit) {
            return !TestudoController.OwnsShieldCohesion(unit) ||
                   (!ArcherVolley.ArcherConfig.HopliteTestudoEnabled && ShieldRig.IsHoplite(unit));
        }

        /// <summary>
        /// Each fixed step, pulls members sideways toward the spacing their side neighbours imply.
        /// A member is skipped unless ShieldCohesionMath.ShouldSteerWallBody and ShouldSteer both
        /// approve, it is eligible, and its formation view exists. Neither the testudo controller
        /// nor BattleOrders auto movement may own it.
        /// </summary>
        private void ApplyShieldCohesion() {
            foreach (HopliteMember hoplite in _hoplites) {
                if (hoplite.CohesionFormationId < 0 || hoplite.Unit == null || hoplite.Rig == null ||
                    hoplite.HipBody == null ||
                    !ShieldCohesionMath.ShouldSteerWallBody(
                        hoplite.Rig.IsOneHandedGrip,
                        _meleeWallFormations.Contains(hoplite.CohesionFormationId),
                        true,
                        hoplite.Rig.IsGrounded,
                        BattleOrders.HasManualOrder(hoplite.Unit),
                        BattleOrders.IsBroken(hoplite.Unit),
                        IsPossessed(hoplite.Unit),
                        hoplite.Unit.IsRemotelyControlled)) {
                    continue;
                }

                bool hasSideNeighbor = hoplite.LeftNeighbor != null || hoplite.RightNeighbor != null;
                BattleFormationView view;
                if (!hoplite.Rig.IsEligible || TestudoController.OwnsShieldCohesion(hoplite.Unit) ||
                    BattleOrders.OwnsAutoMovement(hoplite.Unit) ||
                    !ShieldCohesionMath.ShouldSteer(
                    IsLive(hoplite.Unit), hoplite.Rig.IsHeld, hoplite.Rig.IsGrounded, hasSideNeighbor,
                    BattleOrders.HasManualOrder(hoplite.Unit), BattleOrders.IsBroken(hoplite.Unit),
                    IsPossessed(hoplite.Unit), hoplite.Unit.IsRemotelyControlled, false) ||
                    !_cohesionFormations.TryGetValue(hoplite.CohesionFormationId, out view)) {
                    continue;
                }

                // facing is the flattened formation facing, and right = up × facing is the
                // formation's sideways axis. Only error along that axis is corrected.
                Vector3 facing = Vector3.ProjectOnPlane(view.Facing, Vector3.up).normalized;
                if (facing.sqrMagnitude < 0.5f) {
                    facing = Vector3.forward;
                }
                Vector3 right = Vector3.Cross(Vector3.up, facing).normalized;

                Vector3 targetPosition = Vector3.zero;
                int neighborCount = 0;
                // Example: a left neighbour at lateral 0 gives a target of 1.02 and a right
                // neighbour at 2.2 gives 1.18. Their mean of 1.10, against a member at 1.5, is a
                // lateral error of 0.4.
                AddShieldNeighborTarget(hoplite, hoplite.LeftNeighbor, true, right, ref targetPosition, ref neighborCount);
                AddShieldNeighborTarget(hoplite, hoplite.RightNeighbor, false, right, ref targetPosition, ref neighborCount);
                // Neighbours that fail the partner or one-handed check are not counted, so a
                // member with one valid side follows that side alone.
                if (neighborCount == 0) {
                    continue;
                }

                targetPosition /= neighborCount;
                Vector3 selfPosition = UnitPosition(hoplite.Unit);
                Vector3 positionError = selfPosition - targetPosition;
                Vector3 velocity = hoplite.HipBody.GetPointVelocity(selfPosition);
                float acceleration = ShieldCohesionMath.LateralAcceleration(
                    Vector3.Dot(positionError, right),
                    Vector3.Dot(velocity, right),
                    CohesionSlack,
                    CohesionSpring,
                    CohesionDamping,
                    CohesionMaximumAcceleration);
                // Applied as an acceleration on the hip, so body mass does not scale the pull;
                // tiny results are skipped.
                Vector3 force = right * acceleration;
                if (force.sqrMagnitude > 0.0001f) {
                    hoplite.HipBody.AddForce(force, ForceMode.Acceleration);
                }
            }
        }

        /// <summary>
        /// Adds where the member should stand relative to one neighbour: 1.02 m along the sideways
        /// axis, to the right of a left neighbour or to the left of a right one.
        /// </summary>
        private void AddShieldNeighborTarget(
            HopliteMember member,
            Landfall.TABS.Unit neighborUnit,
            bool isLeft,
            Vector3 right,
            ref Vector3 targetPosition,
            ref int count) {
            HopliteMember neighbor;
            if (neighborUnit == null || !_hopliteByUnit.TryGetValue(neighborUnit, out neighbor) ||
                !IsCohesionPartner(member, neighborUnit, member.CohesionFormationId) || neighbor.Rig == null ||
                !neighbor.Rig.IsOneHandedGrip) {
                return;
            }

            float lateralSpacing = ShieldWallBodySpacing;
            targetPosition += UnitPosition(neighborUnit) + right * (isLeft ? lateralSpacing : -lateralSpacing);
            count++;
        }

        /// <summary>
        /// Runs every 0.14 s. It first refreshes volley cues, copies recent melee threats and
        /// rebuilds the melee-wall and stagger sets. Each member then goes through a priority chain
        /// where the first matching case wins. The order is: dead, no reactive grip, roof
        /// assignment, ineligible, overhead arrow, direct arrow, announced volley, formation pose,
        /// stock knight, melee guard, upright assignment, and finally carry or native pose.
        /// </summary>
        private void UpdateGuards() {
            if (Time.time < _nextGuardScan) {
                return;
            }
            _nextGuardScan = Time.time + GuardThreatInterval;
            // Walks backwards so RemoveAt is safe; expired cues go before active shots are picked.
            for (int cueIndex = _plannedVolleyCues.Count - 1; cueIndex >= 0; cueIndex--) {
                if (Time.time >= _plannedVolleyCues[cueIndex].ExpiresAt) {
                    _plannedVolleyCues.RemoveAt(cueIndex);
                }
            }
            RefreshPlannedVolleyCoverCues();
            bool projectilesPresent = _gridHasProjectiles;
            _meleeThreatSnapshotFilled = false;
            _meleeThreatSnapshot.Clear();
            // The copy, taken with 0.42 as the argument, is shared by every TryGetMeleeThreat call
            // below.
            BattlePhysics.CopyRecentMeleeThreats(_meleeThreatSnapshot, 0.42f);
            _meleeThreatSnapshotFilled = true;
            _meleeWallFormations.Clear();
            _meleeWallHeadings.Clear();
            _wallStaggerHoplites.Clear();
            _wallStaggerForceHoplites.Clear();
            // Approach staggers run before held ones are restored, so a fresh detection both sets
            // the walking-force subset and extends the hold.
            AddApproachingWallStaggers();
            RestoreWallStaggerHold();
            for (int index = 0; index < _hoplites.Count; index++) {
                HopliteMember member = _hoplites[index];
                // Per-scan melee state is cleared here; only the Last* fields carry over between
                // scans.
                member.HasCurrentMeleeThreat = false;
                member.MeleeContactLatched = false;
                member.CurrentMeleeDirection = Vector3.zero;
                if (!IsLive(member.Unit) || member.Rig == null || !member.Rig.HasShield || !member.Rig.IsOneHandedGrip ||
                    !member.Rig.IsEligible || member.Rig.IsPossessed) {
                    continue;
                }
                Vector3 meleeDirection;
                Landfall.TABS.Unit meleeAttacker;
                // Blows within 3.8 m of the shield count as a current threat.
                if (TryGetMeleeThreat(member.Unit, member.Rig, 3.8f, out meleeDirection, out meleeAttacker)) {
                    member.HasCurrentMeleeThreat = true;
                    member.CurrentMeleeDirection = meleeDirection;
                    member.LastMeleeThreatTime = Time.time;
                    member.LastMeleeThreatDirection = meleeDirection;
                    member.LastMeleeAttacker = meleeAttacker;
                }
                // Without a fresh blow, the contact stays latched while the last attacker is
                // alive, hostile, within 5.4 m and struck recently enough (see
                // IsMeleeContactLatched).
                member.MeleeContactLatched = member.HasCurrentMeleeThreat || IsMeleeContactLatched(member);
                if (!member.MeleeContactLatched) {
                    // The next engagement must prove its own target.  Keep the alive-but-recently-blocked countdown,
                    // but do not let that countdown keep an old owner's adjacency bonus and retained heading sticky.
                    member.LastMeleeAttacker = null;
                }
                if (member.MeleeContactLatched) {
                    if (!member.HasCurrentMeleeThreat) {
                        // The locked attacker remains the source of the wall heading even for a short stutter gap.
                        Vector3 latchedTowardAttacker = member.LastMeleeAttacker == null
                            ? Vector3.zero
                            : Vector3.ProjectOnPlane(
                                UnitPosition(member.LastMeleeAttacker) - UnitPosition(member.Unit), Vector3.up);
                        // Falls back to the last threat direction when the attacker is gone or
                        // stands on top of the unit.
                        member.CurrentMeleeDirection = latchedTowardAttacker.sqrMagnitude > 0.001f
                            ? latchedTowardAttacker.normalized
                            : member.LastMeleeThreatDirection;
                    }
                    if (member.CohesionFormationId >= 0) {
                        _meleeWallFormations.Add(member.CohesionFormationId);
                        // A member in a default wall slot with a heading sets the formation
                        // heading outright, and the last such member wins. Other members add their
                        // unit melee direction, so the sum leans toward where most blows come
                        // from.
                        if (member.TestudoWallGroupId >= 0 && member.ShieldWallHeading.sqrMagnitude > 0.5f) {
                            _meleeWallHeadings[member.CohesionFormationId] = member.ShieldWallHeading;
                        } else {
                            Vector3 heading;
                            _meleeWallHeadings.TryGetValue(member.CohesionFormationId, out heading);
                            _meleeWallHeadings[member.CohesionFormationId] = heading + member.CurrentMeleeDirection.normalized;
                        }
                    }
                }
            }

            // Headings are flattened and normalised. A sum that cancels to near zero neither
            // updates the retained heading nor renews the hold.
            foreach (KeyValuePair<int, Vector3> entry in _meleeWallHeadings) {
                Vector3 projected = Vector3.ProjectOnPlane(entry.Value, Vector3.up);
                Vector3 direction = projected.normalized;
                if (direction.sqrMagnitude < 0.001f) {
                    continue;
                }
                _lastMeleeWallHeadings[entry.Key] = direction;
                // Each renewal keeps the formation in melee for 1.6 s.
                _meleeWallHoldUntil[entry.Key] = Time.time + 1.6f;
            }

            List<int> expired = new List<int>();
            // Formations still inside their hold stay in the melee-wall set and, if no member
            // reported this scan, reuse the retained heading. Expired holds drop both entries
            // after the loop.
            foreach (KeyValuePair<int, float> entry in _meleeWallHoldUntil) {
                if (entry.Value <= Time.time) {
                    expired.Add(entry.Key);
                } else {
                    _meleeWallFormations.Add(entry.Key);
                    Vector3 retained;
                    if (!_meleeWallHeadings.ContainsKey(entry.Key) && _lastMeleeWallHeadings.TryGetValue(entry.Key, out retained)) {
                        _meleeWallHeadings[entry.Key] = retained;
                    }
                }
            }
            for (int index = 0; index < expired.Count; index++) {
                _meleeWallHoldUntil.Remove(expired[index]);
                _lastMeleeWallHeadings.Remove(expired[index]);
            }

            for (int index = _hoplites.Count - 1; index >= 0; index--) {
                HopliteMember member = _hoplites[index];
                // A member killed since the last sync releases its guard and rig now; the next
                // sync removes the member itself. Roof-assigned units only drop the override,
                // since the testudo controller owns their shield.
                if (!IsLive(member.Unit)) {
                    if (member.ReactiveGuardActive && member.Rig != null && member.Rig.HasShield) {
                        if (TestudoController.HasRoofAssignment(member.Unit)) {
                            TestudoController.SetGuardOverride(member.Unit, false);
                            member.ReactiveGuardActive = false;
                        } else {
                            ReleaseReactiveGuard(member, member.Rig);
                        }
                    } else {
                        member.ReactiveGuardActive = false;
                    }
                    if (member.Rig != null) {
                        member.Rig.Dispose();
                    }
                    member.Rig = null;
                    continue;
                }
                ShieldRig rig = member.Rig;
                if (rig == null || !rig.HasShield) {
                    continue;
                }

                bool hasFormationPosePreference = TestudoController.HasFormationPoseAssignment(member.Unit);
                bool hasReactiveGripType = rig.IsOneHandedGrip;
                // Shields that are neither formation-posed nor one-handed go back to native and
                // skip every reactive case below.
                if (!hasFormationPosePreference && !hasReactiveGripType) {
                    ReleaseReactiveGuard(member, rig);
                }
                rig.Sample();
                // Once the rig reports its native pose settled, the reactive flag and override are
                // cleared so later cases start from rest.
                if (!hasFormationPosePreference && member.ReactiveGuardActive && rig.IsNativePoseSettled) {
                    TestudoController.SetGuardOverride(member.Unit, false);
                    member.ReactiveGuardActive = false;
                }
                // Roof assignments outrank every reactive cover.
                if (TestudoController.HasRoofAssignment(member.Unit)) {
                    if (member.ReactiveGuardActive) {
                        TestudoController.SetGuardOverride(member.Unit, false);
                    }
                    member.ReactiveGuardActive = false;
                    continue;
                }
                if (!hasReactiveGripType) {
                    if (hasFormationPosePreference) {
                        member.ReactiveGuardActive = false;
                    }
                    continue;
                }
                if (!rig.IsEligible || rig.IsPossessed) {
                    ReleaseReactiveGuard(member, rig);
                    continue;
                }
                if (!_meleeThreatSnapshotFilled) {
                    BattlePhysics.CopyRecentMeleeThreats(_meleeThreatSnapshot, 0.42f);
                    _meleeThreatSnapshotFilled = true;
                }

                ProjectileRecord overheadThreat = null;
                float overheadTime = 0f;
                bool hasOverheadThreat = false;
                // The overhead search starts from the head crown and considers only falling
                // arrows; it outranks direct and volley cover.
                if (projectilesPresent) {
                    Vector3 crown = rig.HeadCrownPosition;
                    hasOverheadThreat = TryFindNearestThreat(member.Unit, crown, true, out overheadThreat, out overheadTime);
                }
                if (hasOverheadThreat && overheadThreat != null) {
                    // Cover faces back along the arrow's path. Example: velocity (0, −10, 5) gives
                    // cover direction (0, 0.894, −0.447), upward and toward the source.
                    member.LastOverheadCoverDirection = -overheadThreat.Velocity.normalized;
                }
                if (hasOverheadThreat) {
                    member.LastOverheadThreatTime = Time.time;
                }
                // The 0.3 s hold keeps cover up between scans even when no arrow is found this
                // time. Without a stored direction, the rig's own face normal is kept.
                bool overheadHold = HopliteThreatMath.ShouldHoldOverhead(
                    member.LastOverheadThreatTime, Time.time, OverheadThreatHoldSeconds);
                if (hasOverheadThreat || overheadHold) {
                    member.ReactiveGuardActive = true;
                    TestudoController.SetGuardOverride(member.Unit, true);
                    Vector3 cover = member.LastOverheadCoverDirection.sqrMagnitude > 0.001f
                        ? member.LastOverheadCoverDirection
                        : rig.FaceNormal;
                    rig.SetProjectileCoverDirection(cover, AimBlend,
                        ShieldGeometryMath.ShouldUseRaisedProjectileCover(true, false, false));
                    continue;
                }

                // Covers any hostile arrow, falling or flat, on course for the head crown; the
                // overhead search's output variables are reused.
                bool hasDirectThreat = projectilesPresent && TryFindNearestThreat(
                    member.Unit, rig.HeadCrownPosition, false, out overheadThreat, out overheadTime);
                if (hasDirectThreat && overheadThreat != null) {
                    member.LastDirectThreatTime = Time.time;
                    member.LastDirectCoverDirection = -overheadThreat.Velocity.normalized;
                }
                bool directHold = HopliteThreatMath.ShouldHoldOverhead(
                    member.LastDirectThreatTime, Time.time, OverheadThreatHoldSeconds);
                if (hasDirectThreat || directHold) {
                    member.ReactiveGuardActive = true;
                    TestudoController.SetGuardOverride(member.Unit, true);
                    Vector3 direct = member.LastDirectCoverDirection.sqrMagnitude > 0.001f
                        ? member.LastDirectCoverDirection
                        : rig.FaceNormal;
                    rig.SetProjectileCoverDirection(direct, AimBlend,
                        ShieldGeometryMath.ShouldUseRaisedProjectileCover(false, true, false));
                    continue;
                }

                Vector3 plannedCoverTowardSource;
                bool descendingPlannedArrival;
                // An announced volley raises the shield before any arrow exists. The descending
                // flag fills the argument that selects raised cover in the arrow cases.
                if (TryGetPlannedVolleyDirection(member.Unit, out plannedCoverTowardSource,
                    out descendingPlannedArrival)) {
                    member.ReactiveGuardActive = true;
                    TestudoController.SetGuardOverride(member.Unit, true);
                    rig.SetProjectileCoverDirection(plannedCoverTowardSource, AimBlend,
                        descendingPlannedArrival);
                    continue;
                }

                // Once no projectile case applies, a formation pose owns the shield.
                if (hasFormationPosePreference) {
                    if (member.ReactiveGuardActive) {
                        TestudoController.SetGuardOverride(member.Unit, false);
                    }
                    member.ReactiveGuardActive = false;
                    continue;
                }

                // Stock knights with their stock shield hold an upright single-slot pose. It faces
                // the latest blow while engaged (within 0.3 s of it), otherwise the rig facing,
                // and finally the unit's forward.
                if (ShieldRig.IsStockMedievalKnight(member.Unit) &&
                    ShieldRig.IsStockMedievalKnightShield(rig.EquippedWeapon)) {
                    bool aloofEngaged = member.HasCurrentMeleeThreat ||
                        Time.time - member.LastMeleeThreatTime <= OverheadThreatHoldSeconds;
                    Vector3 aloofDirection = member.HasCurrentMeleeThreat
                        ? member.CurrentMeleeDirection
                        : member.LastMeleeThreatDirection;
                    Vector3 aloofAim = aloofEngaged && aloofDirection.sqrMagnitude > 0.001f
                        ? aloofDirection
                        : rig.Facing;
                    if (aloofAim.sqrMagnitude < 0.001f) {
                        aloofAim = member.Unit.transform.forward;
                    }
                    member.ReactiveGuardActive = true;
                    TestudoController.SetGuardOverride(member.Unit, true);
                    rig.SetFormationFrame(aloofAim, UnitPosition(member.Unit), 0);
                    rig.SetDesiredShieldWallPose(ShieldPose.Upright, AimBlend, 0, 0, false, 1f, 0f, default(Vector3), false);
                    continue;
                }

                // Melee guard is wanted for a current blow, a latched contact, or a formation
                // still in its melee hold.
                bool hadCohesionMeleePose = member.CohesionFormationId >= 0 && _meleeWallFormations.Contains(member.CohesionFormationId);
                bool heldMeleePose = member.MeleeContactLatched;
                bool wantsMeleeGuard = member.HasCurrentMeleeThreat ||
                                       heldMeleePose ||
                                       hadCohesionMeleePose;
                float sincePoseCommand = Time.time - member.LastMeleeGuardCommandTime;
                // HopliteReactiveShieldRules.ShouldKeepMeleeGuard decides from that wish and the
                // time since the last guard command, against the 2.25 s retention.
                if (HopliteReactiveShieldRules.ShouldKeepMeleeGuard(
                    wantsMeleeGuard, sincePoseCommand, MeleeGuardRetentionSeconds)) {
                    // Back ranks of a default wall (row 2 and beyond) with no blow of their own
                    // and no command in the last 2.25 s carry their shield instead of copying the
                    // front's guard. LastMeleeGuardCommandTime starts at negative infinity, so an
                    // untouched member counts as outside the window.
                    if (member.TestudoWallGroupId >= 0 && member.ShieldWallRow > 1 &&
                        !member.HasCurrentMeleeThreat && !heldMeleePose &&
                        !(sincePoseCommand >= 0f && sincePoseCommand <= MeleeGuardRetentionSeconds)) {
                        TestudoController.SetGuardOverride(member.Unit, false);
                        member.ReactiveGuardActive = false;
                        rig.TrySetHumanCarryPose(RestoreBlend);
                        continue;
                    }
                    member.ReactiveGuardActive = true;
                    TestudoController.SetGuardOverride(member.Unit, true);
                    int blockRow;
                    int blockColumn;
                    // A usable slot needs a group of two or more, and a default wall slot must
                    // also be in the first two rows.
                    bool hasWallSlot = TryGetShieldWallSlot(member, out blockRow, out blockColumn);
                    if (hasWallSlot && (wantsMeleeGuard || member.LastMeleeGuardWasUpright)) {
                        Vector3 wallHeading;
                        // The heading falls back from the formation melee heading to the member's
                        // slot heading, then the formation facing, then the member's own melee
                        // direction.
                        if (!_meleeWallHeadings.TryGetValue(member.CohesionFormationId, out wallHeading) ||
                            Vector3.ProjectOnPlane(wallHeading, Vector3.up).sqrMagnitude < 0.001f) {
                            wallHeading = member.ShieldWallHeading.sqrMagnitude > 0.5f
                                ? member.ShieldWallHeading
                                : (_cohesionFormations.TryGetValue(member.CohesionFormationId, out BattleFormationView wallView)
                                    ? wallView.Facing
                                    : member.CurrentMeleeDirection);
                        }
                        // Pitch is the member's slot pitch when above 0.1, otherwise the formation
                        // spacing when above 0.1, otherwise 1.
                        float wallPitch = member.ShieldWallPitch > MinimumShieldWallPitch
                            ? member.ShieldWallPitch
                            : 1f;
                        BattleFormationView pitchView;
                        if (member.ShieldWallPitch <= MinimumShieldWallPitch &&
                            _cohesionFormations.TryGetValue(member.CohesionFormationId, out pitchView) &&
                            pitchView.Spacing > MinimumShieldWallPitch) {
                            wallPitch = pitchView.Spacing;
                        }
                        Vector3 slotPosition = member.ShieldWallSlotPosition.sqrMagnitude > 0.0001f
                            ? member.ShieldWallSlotPosition
                            : UnitPosition(member.Unit);
                        rig.SetFormationFrame(wallHeading, slotPosition, blockRow);
                        rig.SetDesiredShieldWallPose(ShieldPose.Upright, AimBlend, blockRow, blockColumn, false,
                            wallPitch, member.ShieldWallBodyStaggerBlend,
                            member.ShieldWallSeamTarget, member.HasShieldWallSeamTarget);
                    } else if (!wantsMeleeGuard && member.LastMeleeGuardWasUpright) {
                        rig.SetDesiredPose(ShieldPose.Upright, AimBlend);
                    } else if (member.HasCurrentMeleeThreat || heldMeleePose) {
                        rig.SetAimDirection(member.CurrentMeleeDirection, AimBlend);
                    } else if (member.LastMeleeGuardDirection.sqrMagnitude > 0.001f) {
                        rig.SetAimDirection(member.LastMeleeGuardDirection, AimBlend);
                    }
                    bool acceptsPoseSample = (hasWallSlot && (wantsMeleeGuard || member.LastMeleeGuardWasUpright)) ||
                                             (!wantsMeleeGuard && member.LastMeleeGuardWasUpright) ||
                                             member.CurrentMeleeDirection.sqrMagnitude > 0.001f ||
                                             member.LastMeleeGuardDirection.sqrMagnitude > 0.001f;
                    // Command time and direction advance only while guard is wanted and a pose was
                    // applied, so retention counts from the last real command.
                    if (wantsMeleeGuard && acceptsPoseSample) {
                        member.LastMeleeGuardCommandTime = Time.time;
                        member.LastMeleeGuardWasUpright = hasWallSlot;
                        Vector3 sourceDirection = member.CurrentMeleeDirection.sqrMagnitude > 0.001f
                            ? member.CurrentMeleeDirection : member.LastMeleeThreatDirection;
                        if (sourceDirection.sqrMagnitude > 0.001f) {
                            member.LastMeleeGuardDirection = sourceDirection.normalized;
                        }
                    }
                    continue;
                }
                // Once melee guard lapses, an upright formation assignment takes the shield back.
                if (TestudoController.HasUprightAssignment(member.Unit)) {
                    TestudoController.SetGuardOverride(member.Unit, false);
                    member.ReactiveGuardActive = false;
                    continue;
                }
                // Otherwise the unit carries its shield. If no carry pose can be set and reactive
                // guard was active, the rig blends back to native.
                TestudoController.SetGuardOverride(member.Unit, false);
                if (!rig.TrySetHumanCarryPose(RestoreBlend) && member.ReactiveGuardActive) {
                    rig.SetDesiredPose(ShieldPose.Native, RestoreBlend);
                }
            }
        }

        /// <summary>
        /// With testudo mode off, finds in each formation with a live enemy target the front-row
        /// hoplite nearest that target. lockedAlignment is the dot of the unit direction to the
        /// target with that hoplite's wall heading. HopliteWallBraceRules.ShouldBraceApproach
        /// decides from the distance, that dot and the front-row count, with 18 as its last
        /// argument.
        /// </summary>
        private void AddApproachingWallStaggers() {
            if (ArcherVolley.ArcherConfig.HopliteTestudoEnabled) {
                return;
            }

            foreach (KeyValuePair<int, List<HopliteMember>> entry in _cohesionGroups) {
                BattleFormationView formation;
                if (!_cohesionFormations.TryGetValue(entry.Key, out formation) || formation == null ||
                    formation.Broken || !IsLive(formation.Target) || formation.Target.Team == formation.Team) {
                    continue;
                }

                float nearestDistance = float.PositiveInfinity;
                float lockedAlignment = -1f;
                Vector3 lockedHeading = Vector3.zero;
                int lockedGroupId = -1;
                int frontMembers = 0;
                for (int index = 0; index < entry.Value.Count; index++) {
                    HopliteMember member = entry.Value[index];
                    if (member == null || !ShieldRig.IsHoplite(member.Unit) || !IsLive(member.Unit) ||
                        member.Rig == null || !member.Rig.IsOneHandedGrip || !member.Rig.IsEligible || !member.Rig.IsGrounded ||
                        member.Rig.IsPossessed || !member.HasShieldWallSlot || member.ShieldWallRow != 0 ||
                        BattleOrders.HasManualOrder(member.Unit)) {
                        continue;
                    }
                    frontMembers++;

                    Vector3 toTarget = Vector3.ProjectOnPlane(UnitPosition(formation.Target) - UnitPosition(member.Unit), Vector3.up);
                    float distance = toTarget.magnitude;
                    if (distance < nearestDistance) {
                        nearestDistance = distance;
                        lockedAlignment = Vector3.Dot(toTarget.normalized, member.ShieldWallHeading);
                        lockedHeading = member.ShieldWallHeading;
                        lockedGroupId = member.TestudoWallGroupId;
                    }
                }

                if (lockedGroupId < 0 || lockedHeading.sqrMagnitude < 0.5f ||
                    !HopliteWallBraceRules.ShouldBraceApproach(
                        nearestDistance, lockedAlignment, frontMembers, 18f)) {
                    continue;
                }

                // When it agrees, the second rank of that hoplite's wall group staggers and the
                // hold is extended by 0.75 s.
                _wallStaggerHoldUntil[lockedGroupId] = Time.time + 0.75f;
                // Walking force is allowed only while the nearest front unit is more than 4 m from
                // the target.
                AddStaggerGroup(entry.Value, lockedGroupId, nearestDistance > 4f);
            }
        }

        /// <summary>
        /// Marks row-1 hoplites of the given wall group that have no formation pose and no manual
        /// order. The group id is checked against every member passed in.
        /// </summary>
        private void AddStaggerGroup(List<HopliteMember> members, int groupId, bool allowWalkingForce) {
            for (int index = 0; index < members.Count; index++) {
                HopliteMember member = members[index];
                if (member == null || !ShieldRig.IsHoplite(member.Unit) || !member.HasShieldWallSlot ||
                    member.TestudoWallGroupId != groupId || member.ShieldWallRow != 1 ||
                    TestudoController.HasFormationPoseAssignment(member.Unit) ||
                    BattleOrders.HasManualOrder(member.Unit)) {
                    continue;
                }

                _wallStaggerHoplites.Add(member.Unit);
                if (allowWalkingForce) {
                    _wallStaggerForceHoplites.Add(member.Unit);
                }
            }
        }

        /// <summary>
        /// Keeps staggers up for groups whose 0.75 s hold has not run out. It searches every
        /// cohesion group, since the hold is keyed by wall group rather than formation, and
        /// restored staggers never get walking force. Expired holds are removed after the loop so
        /// the dictionary is not changed while enumerated.
        /// </summary>
        private void RestoreWallStaggerHold() {
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, float> entry in _wallStaggerHoldUntil) {
                if (entry.Value <= Time.time) {
                    expired.Add(entry.Key);
                    continue;
                }
                foreach (List<HopliteMember> members in _cohesionGroups.Values) {
                    AddStaggerGroup(members, entry.Key, false);
                }
            }
            for (int index = 0; index < expired.Count; index++) {
                _wallStaggerHoldUntil.Remove(expired[index]);
            }
        }

        /// <summary>
        /// Always forgets projectile threat times and cover directions, so the 0.3 s holds cannot
        /// raise the shield again. If reactive guard was active the override is dropped; a
        /// formation pose then keeps the shield, otherwise the rig snaps back to native at once.
        /// </summary>
        private static void ReleaseReactiveGuard(HopliteMember member, ShieldRig rig) {
            member.LastOverheadThreatTime = float.NegativeInfinity;
            member.LastOverheadCoverDirection = Vector3.zero;
            member.LastDirectThreatTime = float.NegativeInfinity;
            member.LastDirectCoverDirection = Vector3.zero;
            if (!member.ReactiveGuardActive) {
                return;
            }
            TestudoController.SetGuardOverride(member.Unit, false);
            if (TestudoController.HasFormationPoseAssignment(member.Unit)) {
                // The formation remains the owner; its next applied target resumes its own cover.
                member.ReactiveGuardActive = false;
                return;
            }
            // Emergency, soldier-switch, and death paths must return control in the same decision step.
            rig.RestoreNativeImmediately();
            member.ReactiveGuardActive = false;
        }

        /// <summary>
        /// Considers unexpired enemy cues aimed at the unit's formation, or at the unit itself when
        /// the cue has no formation, that have an active shot. It picks the cue whose active shot
        /// expires soonest, with ties going to the lower shooter id. Returns false when none
        /// qualifies or the chosen direction is near zero.
        /// </summary>
        private bool TryGetPlannedVolleyDirection(
            Landfall.TABS.Unit unit,
            out Vector3 towardSource,
            out bool descendingArrival) {
            towardSource = Vector3.zero;
            descendingArrival = false;
            if (unit == null) {
                return false;
            }

            int formationId = BattleOrders.FormationId(unit);
            float soonestExpiry = float.PositiveInfinity;
            int firstShooterId = int.MaxValue;
            for (int cueIndex = 0; cueIndex < _plannedVolleyCues.Count; cueIndex++) {
                PlannedVolleyCoverCue candidate = _plannedVolleyCues[cueIndex];
                if (candidate.ExpiresAt <= Time.time || candidate.ShooterTeam == (int)unit.Team ||
                    !((candidate.TargetFormationId >= 0 && formationId == candidate.TargetFormationId) ||
                      (candidate.TargetFormationId < 0 && candidate.TargetUnit == unit)) ||
                    !candidate.HasActiveShot || candidate.ActiveShotExpiresAt > soonestExpiry ||
                    (candidate.ActiveShotExpiresAt == soonestExpiry && candidate.ActiveShooterId >= firstShooterId)) {
                    continue;
                }
                towardSource = candidate.ActiveTowardSource;
                descendingArrival = candidate.ActiveShotDescendingArrival;
                soonestExpiry = candidate.ActiveShotExpiresAt;
                firstShooterId = candidate.ActiveShooterId;
            }
            return towardSource.sqrMagnitude > 0.001f;
        }
        /// <summary>
        /// Row and column are output even when returning false. The result is true only for a slot
        /// in a group of two or more, and a default wall slot must also be in row 0 or 1.
        /// </summary>
        private bool TryGetShieldWallSlot(HopliteMember member, out int row, out int column) {
            row = member == null ? 0 : member.ShieldWallRow;
            column = member == null ? 0 : member.ShieldWallColumn;
            return member != null && member.HasShieldWallSlot && member.ShieldWallGroupSize >= 2 &&
                   (member.TestudoWallGroupId < 0 || member.ShieldWallRow <= 1);
        }

        /// <summary>
        /// Finds the blow in the snapshot most relevant to this shield. Enemy blows that start
        /// within range of the shield are treated as segments from the attacker to the strike
        /// point. Blows aimed at this defender always count; others count only if the segment
        /// passes within 0.4 m (0.16 squared) of the shield collider and the swing is not directed
        /// away. The output direction runs from the shield to the attacker and is not normalised.
        /// </summary>
        private bool TryGetMeleeThreat(Landfall.TABS.Unit defender, ShieldRig rig, float range, out Vector3 towardThreat, out Landfall.TABS.Unit attacker) {
            towardThreat = Vector3.zero;
            attacker = null;
            if (defender == null || rig == null || rig.ShieldCollider == null) {
                return false;
            }

            Vector3 shield = rig.ShieldPosition;
            float rangeSquared = range * range;
            float best = float.PositiveInfinity;
            for (int index = 0; index < _meleeThreatSnapshot.Count; index++) {
                BattlePhysics.MeleeThreatSnapshot threat = _meleeThreatSnapshot[index];
                if (threat.Team == (int)defender.Team) {
                    continue;
                }
                bool intendedTarget = threat.Target == defender;
                float shieldDistance = (threat.Position - shield).sqrMagnitude;
                if (shieldDistance > rangeSquared) {
                    continue;
                }

                // The strike point falls back from the target position to the target rig position.
                // If it coincides with the attacker, the swing direction extended by the range
                // stands in for it, and a blow with neither is skipped.
                Vector3 strikePoint = threat.TargetPosition.sqrMagnitude > 0.001f
                    ? threat.TargetPosition
                    : threat.TargetRigPosition;
                if ((strikePoint - threat.Position).sqrMagnitude < 0.01f && threat.Direction.sqrMagnitude > 0.01f) {
                    strikePoint = threat.Position + threat.Direction.normalized * range;
                }
                if ((strikePoint - threat.Position).sqrMagnitude < 0.01f) {
                    continue;
                }

                Vector3 closest;
                // closest is the point on the swing segment nearest the shield centre, and
                // projectedGap the squared distance from there to the collider surface.
                ShieldGeometryMath.DistanceSquaredToSegment(shield, threat.Position, strikePoint, out closest);
                Vector3 shieldPoint = rig.ShieldCollider.ClosestPoint(closest);
                float projectedGap = (closest - shieldPoint).sqrMagnitude;
                if (!intendedTarget && projectedGap > 0.16f) {
                    continue;
                }

                Vector3 localThreat = threat.Position - shield;
                // A dot below −0.15 means the swing points away from the shield, so a side blow
                // going elsewhere is ignored.
                if (!intendedTarget && threat.Direction.sqrMagnitude > 0.01f && localThreat.sqrMagnitude > 0.01f &&
                    Vector3.Dot(threat.Direction.normalized, -localThreat.normalized) < -0.15f) {
                    continue;
                }

                // Native blows naming this rider outrank adjacent/overlapping splash geometry.
                float score = intendedTarget ? -rangeSquared + shieldDistance : rangeSquared + projectedGap * 4f + shieldDistance * 0.01f;
                if (score < best) {
                    best = score;
                    towardThreat = localThreat.sqrMagnitude > 0.001f ? localThreat : -threat.Direction;
                    attacker = threat.Attacker;
                }
            }
            return towardThreat.sqrMagnitude > 0.001f;
        }

        /// <summary>
        /// Requires the last attacker alive, hostile and within 5.4 m (29.16 squared).
        /// HopliteReactiveShieldRules.IsMeleeContactLatched then judges the time since the last
        /// blow against 1.6 s. A last-threat time in the future is passed as −1.
        /// </summary>
        private static bool IsMeleeContactLatched(HopliteMember member) {
            if (member == null || member.LastMeleeAttacker == null || member.Unit == null ||
                !IsLive(member.LastMeleeAttacker) || member.LastMeleeAttacker.Team == member.Unit.Team) {
                return false;
            }
            bool attackerStillInRange = (UnitPosition(member.LastMeleeAttacker) - UnitPosition(member.Unit)).sqrMagnitude
                <= MeleeContactReleaseDistance * MeleeContactReleaseDistance;
            // Latch only a blow the opponent has actually committed. A near enemy that is merely standing nearby
            // must not keep the contact state alive with it.
            float timeSinceStrike = Time.time >= member.LastMeleeThreatTime
                ? Time.time - member.LastMeleeThreatTime
                : -1f;
            return HopliteReactiveShieldRules.IsMeleeContactLatched(
                true,
                attackerStillInRange,
                timeSinceStrike,
                MeleeContactHoldSeconds);
        }

        /// <summary>
        /// Searches the 27 cells around the point for hostile arrows that
        /// HopliteThreatMath.TryEvaluate predicts will pass near it within the look-ahead; with
        /// overheadOnly, only falling arrows count. Among those, the one currently closest and
        /// under 28 m wins, and nearestTime is its time to closest approach.
        /// </summary>
        private bool TryFindNearestThreat(
            Landfall.TABS.Unit target,
            Vector3 targetPoint,
            bool overheadOnly,
            out ProjectileRecord nearest,
            out float nearestTime) {
            nearest = null;
            nearestTime = 0f;
            Cell center = new Cell(targetPoint);
            float nearestSquared = ThreatRangeSquared;
            for (int offsetIndex = 0; offsetIndex < ThreatCellOffsets.Length; offsetIndex++) {
                Cell offset = ThreatCellOffsets[offsetIndex];
                List<ProjectileRecord> records;
                if (!_projectileGrid.TryGetValue(
                        new Cell(center.X + offset.X, center.Y + offset.Y, center.Z + offset.Z),
                        out records)) {
                    continue;
                }
                for (int recordIndex = 0; recordIndex < records.Count; recordIndex++) {
                    ProjectileRecord record = records[recordIndex];
                    if (!HopliteThreatMath.IsHostile(record.Team, (int)target.Team)) {
                        continue;
                    }
                    bool incomingOverhead = HopliteThreatMath.IsOverheadTrajectory(
                        record.Velocity, MinimumOverheadDescentFraction);
                    if (overheadOnly && !incomingOverhead) {
                        continue;
                    }

                    float timeToClosest;
                    float missDistance;
                    if (!HopliteThreatMath.TryEvaluate(
                            record.Position,
                            record.Velocity,
                            targetPoint,
                            ThreatRange,
                            MaximumLookAhead,
                            MaximumMissDistance,
                            MinimumClosingSpeed,
                            out timeToClosest,
                            out missDistance)) {
                        continue;
                    }
                    float distanceSquared = (record.Position - targetPoint).sqrMagnitude;
                    if (distanceSquared >= nearestSquared) {
                        continue;
                    }

                    nearestSquared = distanceSquared;
                    nearest = record;
                    nearestTime = timeToClosest;
                }
            }
            return nearest != null;
        }

        /// <summary>
        /// Keeps offsets whose cell could hold a point within 28 m: the gap per axis is zero for
        /// adjacent cells and one full 32 m cell two steps away. radiusCells is ceil(0.875) + 1 =
        /// 2, so offsets −2 to 2 are tried. Any offset of 2 on some axis gives at least 32² = 1024
        /// &gt; 784 and is dropped, leaving the 27 offsets from −1 to 1.
        /// </summary>
        private static Cell[] BuildThreatCellOffsets() {
            const float rangeInCells = 0.875f;
            int radiusCells = Mathf.CeilToInt(rangeInCells) + 1;
            List<Cell> offsets = new List<Cell>();
            for (int x = -radiusCells; x <= radiusCells; x++) {
                for (int y = -radiusCells; y <= radiusCells; y++) {
                    for (int z = -radiusCells; z <= radiusCells; z++) {
                        float dx = Mathf.Max(0, Mathf.Abs(x) - 1) * GridCellSize;
                        float dy = Mathf.Max(0, Mathf.Abs(y) - 1) * GridCellSize;
                        float dz = Mathf.Max(0, Mathf.Abs(z) - 1) * GridCellSize;
                        if (dx * dx + dy * dy + dz * dz <= ThreatRangeSquared) {
                            offsets.Add(new Cell(x, y, z));
                        }
                    }
                }
            }
            return offsets.ToArray();
        }

        /// <summary>
        /// Alive means an active game object with neither death flag set.
        /// </summary>
        private static bool IsLive(Landfall.TABS.Unit unit) {
            return unit != null && unit.gameObject != null && unit.gameObject.activeInHierarchy && !unit.dead &&
                   unit.data != null && !unit.data.Dead;
        }

        /// <summary>
        /// Prefers the hip position over the transform; a null unit gives the origin.
        /// </summary>
        private static Vector3 UnitPosition(Landfall.TABS.Unit unit) {
            return unit == null ? Vector3.zero : unit.Hip == null ? unit.transform.position : unit.Hip.position;
        }

        /// <summary>
        /// Possession is read through unit.api; a null api counts as not possessed.
        /// </summary>
        private static bool IsPossessed(Landfall.TABS.Unit unit) {
            return unit != null && unit.api != null && unit.api.IsPossessed;
        }

        private void OnActiveSceneChanged(Scene previous, Scene next) {
            ResetRuntimeState();
        }

        /// <summary>
        /// Disabling resets state, but the instance reference stays until the component is
        /// destroyed.
        /// </summary>
        private void OnDisable() {
            ResetRuntimeState();
        }

        /// <summary>
        /// Unsubscribes and resets, then clears the instance only if no other controller has
        /// replaced it.
        /// </summary>
        private void OnDestroy() {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            ResetRuntimeState();
            if (ReferenceEquals(_instance, this)) {
                _instance = null;
            }
        }

        /// <summary>
        /// Disposes each member's rig before the members are forgotten, then empties the tracked
        /// collections, including the shared projectile list and weak table. Timers return to zero,
        /// so the next battle step runs every scan at once.
        /// </summary>
        private void ResetRuntimeState() {
            for (int index = _hoplites.Count - 1; index >= 0; index--) {
                if (_hoplites[index].Rig != null) {
                    _hoplites[index].Rig.Dispose();
                }
            }
            _hoplites.Clear();
            _hopliteByUnit.Clear();
            _liveUnits.Clear();
            _cohesionFormations.Clear();
            _cohesionGroups.Clear();
            _meleeThreatSnapshot.Clear();
            _plannedVolleyCues.Clear();
            _meleeWallFormations.Clear();
            _wallStaggerHoplites.Clear();
            _wallStaggerHoldUntil.Clear();
            _meleeWallHeadings.Clear();
            _lastMeleeWallHeadings.Clear();
            _meleeWallHoldUntil.Clear();
            _meleeThreatSnapshotFilled = false;
            _projectileGrid.Clear();
            _gridHasProjectiles = false;
            for (int index = Projectiles.Count - 1; index >= 0; index--) {
                MoveTransform move = Projectiles[index].Move;
                // ReferenceEquals avoids Unity's overloaded null check, so a destroyed
                // MoveTransform key is still removed.
                if (!ReferenceEquals(move, null)) {
                    ProjectileByMove.Remove(move);
                }
            }
            Projectiles.Clear();
            _battle = false;
            _nextProjectileScan = 0f;
            _nextHopliteScan = 0f;
            _nextGuardScan = 0f;
        }

        /// <summary>
        /// Requires the gameplay state and either exactly the sandbox mode type or any campaign
        /// mode, subclasses included.
        /// </summary>
        private static bool IsSupportedBattle() {
            GameStateManager gameState = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            GameModeService gameMode = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            return gameState != null && gameState.GameState == Landfall.TABS.GameState.GameState.BattleState &&
                   gameMode != null && gameMode.CurrentGameMode != null &&
                   (gameMode.CurrentGameMode.GetType() == typeof(Landfall.TABS.GameMode.SandboxGameMode) ||
                    gameMode.CurrentGameMode is Landfall.TABS.GameMode.CampaignGameMode);
        }

        /// <summary>
        /// Cached sample of one tracked arrow. Position and Velocity are refreshed every 0.1 s;
        /// Team is the shooter's team at registration.
        /// </summary>
        private sealed class ProjectileRecord {
            internal MoveTransform Move;
            internal ProjectileHit Hit;
            internal ProjectileStick Stick;
            internal Landfall.TABS.Unit Shooter;
            internal int Team;
            internal Vector3 Position;
            internal Vector3 Velocity;
        }

        /// <summary>
        /// One announced volley toward a formation or unit. PendingShooters holds shooters not yet
        /// launched or aborted, and Shots holds each shooter's signal. The Active fields describe
        /// the shot chosen by RefreshPlannedVolleyCoverCues.
        /// </summary>
        private sealed class PlannedVolleyCoverCue {
            internal object PlanToken;
            internal int ShooterTeam;
            internal int TargetFormationId;
            internal Landfall.TABS.Unit TargetUnit;
            internal Vector3 TargetPosition;
            internal float ExpiresAt;
            internal bool HasLaunched;
            internal bool HasActiveShot;
            internal Vector3 ActiveTowardSource;
            internal float ActiveShotExpiresAt;
            internal bool ActiveShotDescendingArrival;
            internal int ActiveShooterId;
            internal readonly HashSet<Landfall.TABS.Unit> PendingShooters = new HashSet<Landfall.TABS.Unit>();
            internal readonly Dictionary<Landfall.TABS.Unit, PlannedVolleyShotCue> Shots =
                new Dictionary<Landfall.TABS.Unit, PlannedVolleyShotCue>();
        }

        /// <summary>
        /// One shooter's part of a volley. TowardSource is normalised when recorded, and CoverFrom
        /// and ExpiresAt bound when its cover is active.
        /// </summary>
        private sealed class PlannedVolleyShotCue {
            internal Vector3 TowardSource;
            internal float CoverFrom;
            internal float ExpiresAt;
            internal bool Launched;
            internal bool DescendingArrival;
        }

        /// <summary>
        /// Per-unit state kept across scans. Last fields carry threat memory; neighbour, cohesion
        /// and slot fields are rewritten every 0.4 s, and melee fields every guard scan. Times
        /// start at negative infinity so no hold is active before the first threat, and −1 ids mean
        /// none.
        /// </summary>
        private sealed class HopliteMember {
            internal Landfall.TABS.Unit Unit;
            internal ShieldRig Rig;
            internal Rigidbody HipBody;
            internal Weapon LeftWeapon;
            internal Weapon RightWeapon;
            internal Vector3 LastOverheadCoverDirection;
            internal Vector3 LastDirectCoverDirection;
            internal Vector3 LastMeleeThreatDirection;
            internal Landfall.TABS.Unit LastMeleeAttacker;
            internal Vector3 LastMeleeGuardDirection;
            internal bool LastMeleeGuardWasUpright;
            internal bool ReactiveGuardActive;
            internal float LastOverheadThreatTime = float.NegativeInfinity;
            internal float LastDirectThreatTime = float.NegativeInfinity;
            internal float LastMeleeThreatTime = float.NegativeInfinity;
            internal float LastMeleeGuardCommandTime = float.NegativeInfinity;
            internal int CohesionFormationId = -1;
            internal int TestudoWallGroupId = -1;
            internal Landfall.TABS.Unit LeftNeighbor;
            internal Landfall.TABS.Unit RightNeighbor;
            internal Landfall.TABS.Unit FrontNeighbor;
            internal Landfall.TABS.Unit RearNeighbor;
            internal float CohesionLateral;
            internal float CohesionDepth;
            internal bool HasCohesionAnchor;
            internal bool HasFormationNeighbor;
            internal int ShieldWallRow;
            internal int ShieldWallColumn;
            internal int ShieldWallGroupSize;
            internal float ShieldWallPitch;
            internal float ShieldWallBodyStaggerBlend;
            internal Vector3 ShieldWallSeamTarget;
            internal bool HasShieldWallSeamTarget;
            internal Vector3 ShieldWallHeading;
            internal Vector3 ShieldWallSlotPosition;
            internal bool HasShieldWallSlot;
            internal bool HasCurrentMeleeThreat;
            internal bool MeleeContactLatched;
            internal Vector3 CurrentMeleeDirection;
        }

        /// <summary>
        /// Integer coordinates of a 32 m grid cell, used as a dictionary key.
        /// </summary>
        private struct Cell : IEquatable<Cell> {
            internal int X;
            internal int Y;
            internal int Z;

            /// <summary>
            /// Flooring rounds negative coordinates down, so −0.5 falls in cell −1, not 0.
            /// </summary>
            internal Cell(Vector3 point) {
                X = Mathf.FloorToInt(point.x / GridCellSize);
                Y = Mathf.FloorToInt(point.y / GridCellSize);
                Z = Mathf.FloorToInt(point.z / GridCellSize);
            }

            internal Cell(int x, int y, int z) {
                X = x;
                Y = y;
                Z = z;
            }

            public bool Equals(Cell other) {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object obj) {
                return obj is Cell && Equals((Cell)obj);
            }

            /// <summary>
            /// unchecked lets the multiply-and-xor wrap on overflow instead of throwing in checked
            /// builds.
            /// </summary>
            public override int GetHashCode() {
                unchecked {
                    return (X * 397 ^ Y) * 397 ^ Z;
                }
            }
        }
    }
}
