/*
 * Freezes the rigidbodies of corpses and spent arrows during a supported battle, and releases them
 * when a strong enough contact or explosion reaches them. Install binds the settings, adds this
 * component to a host object and patches game methods through Harmony. Death hooks write into a
 * death-time table, outside code registers stuck arrows through TrackEmbedded, and melee swings
 * are recorded into a table that CopyRecentMeleeThreats reads. FixedUpdate runs the corpse freeze
 * timers and pose checks on every physics step, and runs a roster sweep, arrow settling checks and
 * attack pruning once every ScanInterval. All tracking lives in static collections shared by the
 * patches and the component, and Reset restores every captured body to its recorded settings
 * before clearing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArcherVolley
{
    /// <summary>
    /// Install adds a single instance to the host. Its FixedUpdate is the only per-step driver. The
    /// hook methods and all tracking state are static so that Harmony patches can reach them
    /// without an instance.
    /// </summary>
    internal sealed class BattlePhysics : MonoBehaviour
    {
        /// <summary>
        /// The roster sweep, attack pruning, arrow pass and diagnostics wait this many seconds of
        /// game time between runs. Corpse freeze timers and pose checks are not throttled.
        /// </summary>
        const float ScanInterval = 0.40f;
        /// <summary>
        /// This is the default for the configured arrow settle time, the length of time every body
        /// of an arrow must stay still before it is parked.
        /// </summary>
        const float SettleSeconds = 1.25f;
        /// <summary>
        /// Corpses park this many seconds after their recorded death, and again after each wake
        /// through CorpseFreezeRules.AfterWake.
        /// </summary>
        const float CorpseFreezeSeconds = 3f;
        /// <summary>
        /// The squared thresholds in SampleSettling, .01 and .0225, are these two settle speeds
        /// squared.
        /// </summary>
        const float LinearSettleSpeed = 0.1f, AngularSettleSpeed = 0.15f, HeavyImpactSpeed = 4.25f, HeavyExplosionImpulse = 4f;
        /// <summary>
        /// Only Contact and Explosion wakes add to the corpse diagnostic counters. ArrowImpact is
        /// passed only for arrows, which are not counted.
        /// </summary>
        enum WakeCause { Contact, Explosion, ArrowImpact }
        /// <summary>
        /// Holds one rigidbody's settings as captured in CaptureBodies, and Restore later reapplies
        /// them. The explicit ICorpseBody members read and write the live rigidbody instead of the
        /// captured fields. Once the body is destroyed they return zero, false or None and ignore
        /// writes.
        /// </summary>
        sealed class BodyState : ICorpseBody
        {
            /// <summary>
            /// These fields are written once, at capture, and are never refreshed by Park. Restore
            /// therefore returns a body to its settings at capture time, not to its settings at its
            /// last wake.
            /// </summary>
            public Rigidbody Body; public RigidbodyConstraints Constraints; public bool IsKinematic, DetectCollisions, UseGravity, Sleeping;
            public RigidbodyInterpolation Interpolation; public CollisionDetectionMode CollisionMode;
            /// <summary>
            /// Park fills ParkPosition and ParkRotation after freezing. SampleParkedPose snaps the
            /// body back to them when it drifts.
            /// </summary>
            public Vector3 Velocity, AngularVelocity; public Vector3 ParkPosition; public Quaternion ParkRotation;
            Vector3 ICorpseBody.Velocity { get => Body == null ? Vector3.zero : Body.velocity; set { if (Body != null) Body.velocity = value; } }
            Vector3 ICorpseBody.AngularVelocity { get => Body == null ? Vector3.zero : Body.angularVelocity; set { if (Body != null) Body.angularVelocity = value; } }
            bool ICorpseBody.IsKinematic { get => Body != null && Body.isKinematic; set { if (Body != null) Body.isKinematic = value; } }
            RigidbodyConstraints ICorpseBody.Constraints { get => Body == null ? RigidbodyConstraints.None : Body.constraints; set { if (Body != null) Body.constraints = value; } }
        }
        /// <summary>
        /// Describes one tracked object: a corpse when Unit is set, or an arrow when IsArrow and
        /// Stick are set. The same instance sits in Objects and also in either Corpses and
        /// CorpseList or in Arrows. Every DormantContactRelay on its bodies refers back to it.
        /// </summary>
        sealed class ParkedObject
        {
            /// <summary>
            /// StillSince is -1 whenever an arrow was last seen moving. CorpseFreezeAt is the
            /// game-time deadline for parking a corpse. Geometry is the collider set used to
            /// measure explosion distance.
            /// </summary>
            public Unit Unit; public GameObject Root; public ProjectileStick Stick; public Collider[] Geometry; public float StillSince, CorpseFreezeAt;
            /// <summary>
            /// Detached is set when an arrow is woken, so UntrackEmbedded still restores it after
            /// it has left the parked state. After each corpse park, the pose fields allow up to
            /// five checks, one unscaled second apart.
            /// </summary>
            public bool Parked, IsArrow, Detached; public float NextPoseCheckAt; public int PoseChecksRemaining; public bool PoseDriftReported;
            public readonly List<BodyState> Bodies = new List<BodyState>();
        }
        /// <summary>
        /// Stores the latest swing per attacker. Positions and direction are taken when the swing
        /// starts, and Time is the game time of the swing.
        /// </summary>
        sealed class AttackRecord
        {
            public Unit Attacker, Target; public MeleeWeapon Swing; public Weapon OwnerWeapon;
            public Vector3 Position, TargetPosition, TargetRigPosition, Direction; public float Time;
        }
        /// <summary>
        /// Gives readers a copy of a recorded swing. Team is cast to int, and position and
        /// direction are refreshed from the weapon when it still exists.
        /// </summary>
        internal struct MeleeThreatSnapshot
        {
            public Unit Attacker;
            public int Team;
            public Unit Target;
            public Vector3 Position;
            public Vector3 TargetPosition;
            public Vector3 TargetRigPosition;
            public Vector3 Direction;
        }
        /// <summary>
        /// Holds every tracked corpse and arrow. DormantCount, ExplosionPrefix, the arrow pass and
        /// Reset all iterate it.
        /// </summary>
        static readonly List<ParkedObject> Objects = new List<ParkedObject>();
        /// <summary>
        /// Mirrors the values of Corpses in a list, so the per-step loops can walk it by index and
        /// remove entries while walking backwards.
        /// </summary>
        static readonly List<ParkedObject> CorpseList = new List<ParkedObject>();
        /// <summary>
        /// Keyed by unit, this table is what stops the hook and the roster sweep from capturing the
        /// same corpse twice.
        /// </summary>
        static readonly Dictionary<Unit, ParkedObject> Corpses = new Dictionary<Unit, ParkedObject>();
        /// <summary>
        /// Holds the death time of units that have died but are not yet captured. Capture, revival
        /// or destruction of the unit removes the entry.
        /// </summary>
        static readonly Dictionary<Unit, float> CorpseDeathTimes = new Dictionary<Unit, float>();
        static readonly Dictionary<ProjectileStick, ParkedObject> Arrows = new Dictionary<ProjectileStick, ParkedObject>();
        static readonly Dictionary<Unit, AttackRecord> RecentMeleeAttacks = new Dictionary<Unit, AttackRecord>();
        /// <summary>
        /// Each reflected private field can be null when the member is not found. Every use checks
        /// for null and falls back to a default.
        /// </summary>
        static readonly FieldInfo MeleeRigField = AccessTools.Field(typeof(MeleeWeapon), "rig");
        static readonly FieldInfo MeleeForcePointField = AccessTools.Field(typeof(MeleeWeapon), "forcePoint");
        static readonly FieldInfo WeaponHoldableField = AccessTools.Field(typeof(Weapon), "holdable");
        static readonly FieldInfo HoldableRigField = AccessTools.Field(typeof(Holdable), "rig");
        /// <summary>
        /// Resolved once, when the type is initialised, by searching field names on the explosion
        /// type (see FindNumericField).
        /// </summary>
        static readonly FieldInfo RadiusField = FindRadiusField(), DamageField = FindDamageField();
        static readonly FieldInfo StickTargetField = AccessTools.Field(typeof(ProjectileStick), "target");
        static readonly FieldInfo StickTargetRigField = AccessTools.Field(typeof(ProjectileStick), "targetRig");
        /// <summary>
        /// Wake clears these three fields on an arrow's stick before releasing it.
        /// </summary>
        static readonly FieldInfo StickStuckField = AccessTools.Field(typeof(ProjectileStick), "stuck");
        static readonly FieldInfo HealthUnitField = AccessTools.Field(typeof(HealthHandler), "unit");
        /// <summary>
        /// These stay null until Install runs. Every reader falls back to the matching constant
        /// while they are null.
        /// </summary>
        static ConfigEntry<float> _settleSeconds, _heavyImpactSpeed, _heavyExplosionForce;
        /// <summary>
        /// The first Harmony instance passed to Install owns the hooks. Passing a different
        /// instance later throws.
        /// </summary>
        static Harmony _harmony;
        static ManualLogSource _log; static MethodBase _explosionMethod, _corpseSinkMethod;
        /// <summary>
        /// _battle records whether the previous physics step was inside a battle, so leaving a
        /// battle triggers one runtime reset.
        /// </summary>
        float _nextScan; bool _battle;
        /// <summary>
        /// These counters are cleared by Reset and reported only through UpdateCorpseDiagnostics.
        /// </summary>
        static int _totalParked, _totalWoken, _corpseCapturedCount, _corpseMissingBodies, _corpseParkedCount;
        static int _corpseContactWakes, _corpseExplosionWakes, _corpsePoseDriftCount;
        static int _corpseFirstParkBodyCount, _corpseDiagnosticCount;
        static float _nextCorpseDiagnosticAt;
        static bool _corpseDiagnosticDirty;
        /// <summary>
        /// Scans Objects on every read. A corpse or arrow counts only while it is parked.
        /// </summary>
        internal static int DormantCount => Objects.Count(o => o != null && o.Parked);
        internal static int TotalParked => _totalParked;
        internal static int TotalWoken => _totalWoken;

        /// <summary>
        /// Throws on a null host or Harmony instance. The settings are bound before the patches are
        /// installed, and the component is added only if the host lacks one.
        /// </summary>
        internal static void Install(GameObject host, Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            _log = log;
            _settleSeconds = config.Bind("Physics", "CorpseSettleSeconds", SettleSeconds,
                "Seconds spent arrows must remain still before their rigidbodies are parked. Corpses freeze three seconds after death.");
            _heavyImpactSpeed = config.Bind("Physics", "HeavyImpactSpeed", HeavyImpactSpeed,
                "Relative contact speed required to wake parked debris.");
            _heavyExplosionForce = config.Bind("Physics", "HeavyExplosionForce", HeavyExplosionImpulse,
                "Explosion force required to wake parked bodies and spent arrows.");
            LargeBattlePhysics.Initialize(ArcherConfig.LargeBattle30Hz, log);
            if (host.GetComponent<BattlePhysics>() == null) host.AddComponent<BattlePhysics>();
            if (_harmony != null && !ReferenceEquals(_harmony, harmony))
                throw new InvalidOperationException("Battle physics hooks are already owned by another Harmony instance.");
            _harmony = harmony;
            InstallExplosionHook(harmony);
            InstallCombatHooks(harmony);
            // Removing the handler before adding it keeps Install from stacking duplicate
            // subscriptions when it is called again.
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        /// <summary>
        /// Looks up the type by its namespaced name first, then by its bare name. Exactly one
        /// declared Explode method is required; with none or several, blast wakes stay off and a
        /// warning is logged. _explosionMethod is set only after the patch succeeds.
        /// </summary>
        static void InstallExplosionHook(Harmony harmony)
        {
            Type type = AccessTools.TypeByName("Landfall.TABS.Explosion") ?? AccessTools.TypeByName("Explosion");
            if (type == null) { LogCompatibility("Explosion type not found; corpses remain dormant through blasts."); return; }
            MethodInfo[] methods = AccessTools.GetDeclaredMethods(type).Where(m => m.Name == "Explode").ToArray();
            if (methods.Length != 1) { LogCompatibility("Expected one Explosion.Explode method, found " + methods.Length + "; corpse blast wake is disabled."); return; }
            MethodInfo prefix = AccessTools.Method(typeof(BattlePhysics), nameof(ExplosionPrefix));
            try {
                harmony.Patch(methods[0], prefix: new HarmonyMethod(prefix));
                _explosionMethod = methods[0];
                if (_log != null) _log.LogInfo("Battle physics: patched " + type.FullName + ".Explode" + FormatSignature(methods[0]) + " before its overlap and impulse work.");
            } catch (Exception ex) { LogCompatibility("Could not patch Explosion.Explode: " + ex.Message); }
        }

        /// <summary>
        /// Each hook is optional, and a missing target method is logged and skipped. Only the Die
        /// patch is wrapped in try, so a failure while patching Attack, WasAttacked or Sink
        /// propagates out of Install.
        /// </summary>
        static void InstallCombatHooks(Harmony harmony)
        {
            // The exact parameter lists select one overload. The prefix then binds its arguments
            // by position as __0 to __3.
            MethodInfo attack = AccessTools.Method(typeof(MeleeWeapon), nameof(MeleeWeapon.Attack), new[] { typeof(Vector3), typeof(Rigidbody), typeof(Vector3), typeof(bool) });
            MethodInfo wasAttacked = AccessTools.Method(typeof(Unit), nameof(Unit.WasAttacked), new[] { typeof(Rigidbody), typeof(Rigidbody) });
            if (attack != null) harmony.Patch(attack, prefix: new HarmonyMethod(AccessTools.Method(typeof(BattlePhysics), nameof(MeleeAttackPrefix))));
            else LogCompatibility("MeleeWeapon.Attack signature was not found; shield swing anticipation is disabled.");
            if (wasAttacked != null) harmony.Patch(wasAttacked, prefix: new HarmonyMethod(AccessTools.Method(typeof(BattlePhysics), nameof(WasAttackedPrefix))));
            else LogCompatibility("Unit.WasAttacked signature was not found; stability will rely on grounding checks.");

            // The postfix needs Die's bool result, so only the overload that takes a Unit is
            // patched.
            MethodInfo die = AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.Die), new[] { typeof(Unit) });
            if (die != null) {
                try {
                    harmony.Patch(die, postfix: new HarmonyMethod(AccessTools.Method(typeof(BattlePhysics), nameof(HealthDiePostfix))));
                    if (_log != null) _log.LogInfo("Battle physics: hooked HealthHandler.Die(Unit) to capture completed corpse ragdolls.");
                } catch (Exception ex) { LogCompatibility("Could not hook HealthHandler.Die(Unit); corpse capture will use the roster sweep. " + ex.Message); }
            } else LogCompatibility("HealthHandler.Die(Unit) was not found; corpse capture will use the roster sweep.");

            // Only a parameterless Sink that can be resolved to a single method is patched.
            Type sinkType = AccessTools.TypeByName("Landfall.TABS.SinkOnDeath") ?? AccessTools.TypeByName("SinkOnDeath");
            MethodInfo[] sinkMethods = sinkType == null ? new MethodInfo[0] : AccessTools.GetDeclaredMethods(sinkType)
                .Where(method => method.Name == "Sink" && method.GetParameters().Length == 0).ToArray();
            if (sinkMethods.Length == 1) {
                harmony.Patch(sinkMethods[0], prefix: new HarmonyMethod(AccessTools.Method(typeof(BattlePhysics), nameof(SinkOnDeathPrefix))));
                _corpseSinkMethod = sinkMethods[0];
            } else LogCompatibility("SinkOnDeath.Sink() was not uniquely resolved; managed battle corpses may sink normally.");

            // When Release is absent, no warning is logged and arrows are dropped only by the
            // arrow pass.
            MethodInfo releaseStick = AccessTools.Method(typeof(ProjectileStick), "Release", Type.EmptyTypes);
            if (releaseStick != null) harmony.Patch(releaseStick, postfix: new HarmonyMethod(AccessTools.Method(typeof(BattlePhysics), nameof(StickReleasePostfix))));
        }
        /// <summary>
        /// Once an arrow's stick releases, tracking stops, and the arrow is restored if it was
        /// parked or had already been woken.
        /// </summary>
        static void StickReleasePostfix(ProjectileStick __instance) { UntrackEmbedded(__instance); }
        /// <summary>
        /// Finds the attacking unit through the weapon's connectedData. When that is missing it
        /// falls back to the holder data of a held Holdable, and it ignores dead attackers. Each
        /// attacker keeps only its latest swing.
        /// </summary>
        static void MeleeAttackPrefix(MeleeWeapon __instance, Vector3 __0, Rigidbody __1, Vector3 __2, bool __3)
        {
            if (__instance == null) return;
            Weapon weapon = __instance.GetComponentInParent<Weapon>();
            DataHandler data = weapon == null ? null : weapon.connectedData;
            if (data == null && weapon != null && WeaponHoldableField != null) { Holdable holdable = WeaponHoldableField.GetValue(weapon) as Holdable; if (holdable != null && holdable.held) data = holdable.holderData; }
            Unit attacker = data == null ? null : data.unit;
            if (attacker == null || attacker.dead || attacker.data == null || attacker.data.Dead) return;
            // The target is null when the swing carries no rigidbody, and the target positions
            // then come from __0 alone.
            Unit target = ResolveUnit(__1);
            Vector3 position = GetMeleeWeaponPosition(__instance, weapon, attacker);
            // The direction falls back in order: the swing argument, then the weapon's
            // swingDirection, then the line from the weapon to the target point. With both vectors
            // zero, a weapon at (0,1,0) and a target point at (0,1,2), the direction becomes
            // (0,0,1).
            Vector3 swing = __2.sqrMagnitude > 0.001f ? __2 : __instance.swingDirection;
            if (swing.sqrMagnitude < 0.001f) swing = __0 - position;
            RecentMeleeAttacks[attacker] = new AttackRecord { Attacker = attacker, Target = target, Swing = __instance, OwnerWeapon = weapon,
                Position = position, TargetPosition = __0, TargetRigPosition = __1 == null ? __0 : __1.position, Direction = swing.sqrMagnitude < 0.001f ? Vector3.zero : swing.normalized, Time = Time.time };
            // AttackStability is told about every recorded swing, after the record is stored.
            AttackStability.RecordAttack(attacker);
        }
        /// <summary>
        /// Prefers the unit referenced by a DataHandler in the parents over a Unit component found
        /// directly. Returns null for a null body.
        /// </summary>
        static Unit ResolveUnit(Rigidbody body)
        {
            if (body == null) return null;
            DataHandler data = body.GetComponentInParent<DataHandler>();
            if (data != null && data.unit != null) return data.unit;
            return body.GetComponentInParent<Unit>();
        }
        /// <summary>
        /// Tries, in order, the private forcePoint, the private rig's center of mass, the weapon's
        /// rigidbody, the attacker's torso and the attacker's transform. It returns zero only when
        /// there is no attacker.
        /// </summary>
        static Vector3 GetMeleeWeaponPosition(MeleeWeapon swing, Weapon weapon, Unit attacker)
        {
            Transform forcePoint = MeleeForcePointField == null ? null : MeleeForcePointField.GetValue(swing) as Transform;
            if (forcePoint != null) return forcePoint.position;
            Rigidbody rig = MeleeRigField == null ? null : MeleeRigField.GetValue(swing) as Rigidbody;
            if (rig != null) return rig.worldCenterOfMass;
            if (weapon != null && weapon.rigidbody != null) return weapon.rigidbody.worldCenterOfMass;
            if (attacker != null && attacker.data != null && attacker.data.torso != null) return attacker.data.torso.position;
            return attacker == null ? Vector3.zero : attacker.transform.position;
        }
        /// <summary>
        /// Runs before the original method, for every non-null unit, in or out of battle.
        /// </summary>
        static void WasAttackedPrefix(Unit __instance)
        {
            if (__instance != null) AttackStability.RecordIncomingHit(__instance);
        }
        /// <summary>
        /// Acts only when Die returned true inside a battle, and only when the resolved unit is
        /// flagged dead. The death time is recorded first, so TrackCorpse measures the freeze
        /// deadline from it. When capture finds no bodies, that time stays in the table, and the
        /// sweep retries the capture.
        /// </summary>
        static void HealthDiePostfix(HealthHandler __instance, bool __result)
        {
            if (!__result || !IsBattle()) return;
            Unit unit = CorpseFreezeRules.ResolveDyingUnit(
                __instance == null || HealthUnitField == null ? null : HealthUnitField.GetValue(__instance) as Unit,
                __instance == null ? null : __instance.GetComponentInParent<Unit>());
            if (unit == null || (!unit.dead && (unit.data == null || !unit.data.Dead))) return;
            NotifyUnitDied(unit);
            TrackCorpse(unit);
        }
        /// <summary>
        /// Returning false makes Harmony skip the original Sink. In battle, any sinker that belongs
        /// to a unit, found in its parents or through a DataHandler below it, is kept from sinking
        /// so its corpse can be frozen. Outside battle, or with no unit found, the original runs.
        /// </summary>
        static bool SinkOnDeathPrefix(object __instance)
        {
            Component component = __instance as Component;
            if (!IsBattle() || component == null) return true;
            Unit unit = component.GetComponentInParent<Unit>();
            if (unit == null) {
                DataHandler data = component.GetComponentInChildren<DataHandler>(true);
                unit = data == null ? null : data.unit;
            }
            return unit == null;
        }
        /// <summary>
        /// Clears the destination, then adds attacks from living attackers that are no older than
        /// maximumAge. Records dated after the current time are skipped. PruneAttacks removes
        /// records more than one second old on each sweep, so larger ages find little more.
        /// </summary>
        internal static void CopyRecentMeleeThreats(List<MeleeThreatSnapshot> destination, float maximumAge)
        {
            if (destination == null) return;
            destination.Clear();
            float now = Time.time;
            foreach (KeyValuePair<Unit, AttackRecord> item in RecentMeleeAttacks)
            {
                AttackRecord attack = item.Value;
                Unit attacker = attack.Attacker;
                if (attacker == null || attacker.dead || attacker.data == null || attacker.data.Dead ||
                    now < attack.Time || now - attack.Time > maximumAge) continue;
                destination.Add(new MeleeThreatSnapshot {
                    Attacker = attacker,
                    Team = (int)attacker.Team,
                    Target = attack.Target,
                    Position = attack.Swing == null ? attack.Position : GetMeleeWeaponPosition(attack.Swing, attack.OwnerWeapon, attacker),
                    TargetPosition = attack.TargetPosition,
                    TargetRigPosition = attack.TargetRigPosition,
                    Direction = attack.Swing != null && attack.Swing.swingDirection.sqrMagnitude > 0.001f ? attack.Swing.swingDirection.normalized : attack.Direction
                });
            }
        }
        /// <summary>
        /// Builds a readable parameter list for the log from type names and parameter names. Two
        /// parameters of float and int types named a and b give "(Single a, Int32 b)".
        /// </summary>
        static string FormatSignature(MethodInfo method)
        {
            ParameterInfo[] parameters = method.GetParameters();
            string result = "(";
            for (int i = 0; i < parameters.Length; i++) { if (i > 0) result += ", "; result += parameters[i].ParameterType.Name + " " + parameters[i].Name; }
            return result + ")";
        }
        /// <summary>
        /// Warnings are dropped without output until Install has set the log source.
        /// </summary>
        static void LogCompatibility(string message)
        {
            if (_log != null) _log.LogWarning("Battle physics compatibility: " + message);
        }

        /// <summary>
        /// Subscribes on its own, in addition to Install's subscription, so scene changes reset
        /// state even when the component exists without Install.
        /// </summary>
        void Awake() { SceneManager.activeSceneChanged += OnActiveSceneChanged; }
        /// <summary>
        /// Outside battle, runtime state is reset once and the method returns. Inside battle it
        /// drops revived or destroyed corpses first, then advances the freeze timers and pose
        /// checks. Only after that does it run the throttled sweep.
        /// </summary>
        void FixedUpdate()
        {
            if (!IsBattle()) { if (_battle || Objects.Count > 0) ResetRuntime(); _battle = false; return; }
            _battle = true;
            // Walks backwards so that RemoveAt does not skip the entry that moves into the freed
            // slot.
            for (int i = CorpseList.Count - 1; i >= 0; i--)
            {
                ParkedObject state = CorpseList[i];
                // A destroyed unit compares equal to null under Unity's rules but is still a real
                // reference. The ReferenceEquals test lets its dictionary entries be removed while
                // skipping a truly null unit.
                if (state.Unit == null || IsAlive(state.Unit)) {
                    Restore(state); if (!ReferenceEquals(state.Unit, null)) { Corpses.Remove(state.Unit); CorpseDeathTimes.Remove(state.Unit); } Objects.Remove(state); CorpseList.RemoveAt(i);
                }
            }
            for (int i = 0; i < CorpseList.Count; i++)
            {
                ParkedObject state = CorpseList[i];
                // Parks a corpse as soon as its deadline passes, then checks the pose in the same
                // step. A freshly parked corpse waits one unscaled second for its first check.
                if (state != null && !state.Parked && CorpseFreezeRules.IsDue(Time.time, state.CorpseFreezeAt)) Park(state);
                if (state != null && state.Parked) SampleParkedPose(state);
            }
            // Everything below runs at most once per ScanInterval of game time.
            if (Time.time < _nextScan) return; _nextScan = Time.time + ScanInterval;
            IList<Unit> units = BattleOrders.Units;
            // Copies the keys because TrackCorpse removes entries from the table being walked.
            // This retries deaths whose capture found no bodies.
            foreach (Unit recentlyDead in CorpseDeathTimes.Keys.ToArray())
            {
                if (recentlyDead == null || IsAlive(recentlyDead)) CorpseDeathTimes.Remove(recentlyDead);
                else TrackCorpse(recentlyDead);
            }
            // Without a roster, the step ends here, so AttackStability, attack pruning, the arrow
            // pass and diagnostics are skipped as well.
            if (units == null) return;
            for (int i = 0; i < units.Count; i++)
            {
                Unit unit = units[i]; if (unit == null) continue;
                ParkedObject corpse;
                if (!Corpses.TryGetValue(unit, out corpse)) {
                    // Catches deaths that did not go through the patched Die, and drops stale
                    // death times for units that are alive again.
                    if (unit.dead || (unit.data != null && unit.data.Dead)) TrackCorpse(unit);
                    else CorpseDeathTimes.Remove(unit);
                    continue;
                }
                // A revived unit gets back its captured rigidbody settings and leaves every table.
                if (IsAlive(unit)) { Restore(corpse); Corpses.Remove(unit); CorpseList.Remove(corpse); Objects.Remove(corpse); CorpseDeathTimes.Remove(unit); continue; }
                // For a corpse this only parks it once its deadline has passed; it never samples
                // motion.
                SampleSettling(corpse);
                // Corpse bodies are individually frozen at their own timers.
            }
            AttackStability.FixedUpdate();
            PruneAttacks();
            // Drops arrows whose stick or root was destroyed, restoring any bodies still left, and
            // checks unparked arrows for stillness. It also restores and drops corpses whose unit
            // is gone. The first loop removes their remaining table entries on the next step.
            for (int i = Objects.Count - 1; i >= 0; i--)
            {
                ParkedObject state = Objects[i]; if (state.IsArrow && (state.Stick == null || state.Root == null)) { if (state.Stick != null) Arrows.Remove(state.Stick); Restore(state); Objects.RemoveAt(i); continue; }
                if (state.IsArrow && !state.Parked) SampleSettling(state);
                else if (!state.IsArrow && state.Unit == null) { Restore(state); Objects.RemoveAt(i); }
            }
            UpdateCorpseDiagnostics();
        }
        /// <summary>
        /// Removes records more than one second old, records dated in the future, and records for
        /// destroyed attackers. Keys are collected before removal because the dictionary cannot
        /// change during enumeration, and the list is allocated only when needed.
        /// </summary>
        static void PruneAttacks()
        {
            if (RecentMeleeAttacks.Count == 0) return;
            List<Unit> stale = null;
            foreach (KeyValuePair<Unit, AttackRecord> item in RecentMeleeAttacks)
            {
                if (item.Key == null || Time.time < item.Value.Time || Time.time - item.Value.Time > 1f)
                {
                    if (stale == null) stale = new List<Unit>(); stale.Add(item.Key);
                }
            }
            if (stale != null) for (int i = 0; i < stale.Count; i++) RecentMeleeAttacks.Remove(stale[i]);
        }
        static bool IsBattle() { return BattleOrders.IsSupportedBattle; }
        /// <summary>
        /// A unit with no data counts as not alive, so its corpse stays captured.
        /// </summary>
        static bool IsAlive(Unit unit) { return unit != null && !unit.dead && unit.data != null && !unit.data.Dead; }
        /// <summary>
        /// Keeps only the first reported time of a death, and ignores units that are already
        /// captured.
        /// </summary>
        internal static void NotifyUnitDied(Unit unit)
        {
            if (unit != null && !Corpses.ContainsKey(unit) && !CorpseDeathTimes.ContainsKey(unit)) CorpseDeathTimes.Add(unit, Time.time);
        }
        /// <summary>
        /// Collects rigidbodies from the holder and from all descendants, removing duplicates
        /// through UniqueBodies, and drops those owned by a connected shield. The freeze deadline
        /// starts from the recorded death time, not the capture time, so a sweep capture made late
        /// does not extend the wait.
        /// </summary>
        static void TrackCorpse(Unit unit)
        {
            if (unit == null || Corpses.ContainsKey(unit)) return;
            RigidbodyHolder holder = unit.data == null ? null : unit.data.allRigs;
            if (holder == null) holder = unit.GetComponentInChildren<RigidbodyHolder>(true);
            Rigidbody[] holderBodies = holder == null ? null : holder.AllRigs;
            Rigidbody[] descendantBodies = unit.GetComponentsInChildren<Rigidbody>(true);
            Rigidbody[] allBodies = CorpseFreezeRules.UniqueBodies(holderBodies, descendantBodies).ToArray();
            HashSet<Rigidbody> shieldBodies; HashSet<Transform> shieldRoots; HashSet<Collider> shieldColliders;
            GetShieldPhysics(unit, allBodies, out shieldBodies, out shieldRoots, out shieldColliders);
            // Only the connected shield's exact rigs/colliders are removed.  Swords,
            // spears and every other child below a corpse stay active.
            Rigidbody[] bodies = ShieldCorpseRules.Excluding(allBodies, shieldBodies).ToArray();
            // With no bodies left, the death time is kept so a later sweep can retry the capture.
            if (bodies == null || bodies.Length == 0) { _corpseMissingBodies++; _corpseDiagnosticDirty = true; return; }
            float deadAt;
            if (!CorpseDeathTimes.TryGetValue(unit, out deadAt)) deadAt = Time.time;
            CorpseDeathTimes.Remove(unit);
            // StillSince stays at -1 for corpses, because corpse parking depends only on
            // CorpseFreezeAt.
            ParkedObject state = new ParkedObject { Unit = unit, Root = unit.gameObject, StillSince = -1f,
                CorpseFreezeAt = CorpseFreezeRules.Deadline(deadAt, CorpseFreezeSeconds) };
            state.Geometry = FilterShieldColliders(unit.GetComponentsInChildren<Collider>(true), shieldRoots, shieldBodies, shieldColliders);
            CaptureBodies(state, bodies);
            Corpses.Add(unit, state); CorpseList.Add(state); Objects.Add(state);
            _corpseCapturedCount++; _corpseDiagnosticDirty = true;
        }
        /// <summary>
        /// Ignores a stick that is already tracked. Captures every rigidbody and collider under the
        /// arrow's root without filtering out shields. Returns without tracking when there is no
        /// root or no rigidbody.
        /// </summary>
        internal static void TrackEmbedded(ProjectileStick stick)
        {
            if (stick == null || Arrows.ContainsKey(stick)) return;
            GameObject root = FindArrowRoot(stick); if (root == null) return;
            Rigidbody[] bodies = root.GetComponentsInChildren<Rigidbody>(true);
            if (bodies == null || bodies.Length == 0) return;
            ParkedObject state = new ParkedObject { Root = root, Stick = stick, StillSince = -1f };
            state.IsArrow = true; state.Geometry = root.GetComponentsInChildren<Collider>(true);
            CaptureBodies(state, bodies); Arrows.Add(stick, state); Objects.Add(state);
        }
        internal static void UntrackEmbedded(ProjectileStick stick)
        {
            ParkedObject state;
            if (stick == null || !Arrows.TryGetValue(stick, out state)) return;
            if (state.Parked || state.Detached) Restore(state);
            Arrows.Remove(stick); Objects.Remove(state);
        }
        /// <summary>
        /// Climbs from the stick until it reaches a transform carrying ProjectileHit. It also stops
        /// before stepping into a Unit or a shield weapon, or at the top of the hierarchy. The
        /// transform it stops on becomes the arrow root.
        /// </summary>
        static GameObject FindArrowRoot(ProjectileStick stick)
        {
            Transform current = stick.transform;
            while (current != null)
            {
                if (current.GetComponent<ProjectileHit>() != null) break;
                if (current.parent == null || current.parent.GetComponent<Unit>() != null || IsShieldWeapon(current.parent.GetComponent<Weapon>())) break;
                current = current.parent;
            }
            return current.gameObject;
        }

        /// <summary>
        /// A shield weapon is any weapon that Testudo.ShieldRig.IsShieldCandidate accepts; a null
        /// weapon is never one.
        /// </summary>
        static bool IsShieldWeapon(Weapon weapon) { return weapon != null && Testudo.ShieldRig.IsShieldCandidate(weapon); }
        // Collect only exact rigs/colliders owned by the connected shield.
        static void GetShieldPhysics(Unit unit, Rigidbody[] ownedBodies, out HashSet<Rigidbody> bodies, out HashSet<Transform> roots, out HashSet<Collider> colliders)
        {
            // The three sets are created before the null check, so callers always receive non-null
            // sets.
            bodies = new HashSet<Rigidbody>(); roots = new HashSet<Transform>(); colliders = new HashSet<Collider>();
            if (unit == null) return;
            // Candidate weapons come from three sources: weapons below the unit, the handler's
            // left and right weapons, and weapons that parent any corpse body. The set removes
            // duplicates among them.
            HashSet<Weapon> weapons = new HashSet<Weapon>(unit.GetComponentsInChildren<Weapon>(true));
            if (unit.WeaponHandler != null) {
                if (unit.WeaponHandler.leftWeapon != null) weapons.Add(unit.WeaponHandler.leftWeapon);
                if (unit.WeaponHandler.rightWeapon != null) weapons.Add(unit.WeaponHandler.rightWeapon);
            }
            if (ownedBodies != null) for (int i = 0; i < ownedBodies.Length; i++) {
                Rigidbody body = ownedBodies[i];
                Weapon weapon = body == null ? null : body.GetComponentInParent<Weapon>();
                if (IsShieldWeapon(weapon)) weapons.Add(weapon);
            }
            foreach (Weapon weapon in weapons) {
                if (!IsShieldWeapon(weapon)) continue;
                Transform root = weapon.transform; if (root != null) roots.Add(root);
                Rigidbody[] weaponBodies = weapon.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < weaponBodies.Length; i++) if (weaponBodies[i] != null) bodies.Add(weaponBodies[i]);
                Collider[] weaponColliders = weapon.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < weaponColliders.Length; i++) if (weaponColliders[i] != null) colliders.Add(weaponColliders[i]);
                Holdable holdable = weapon.GetComponent<Holdable>();
                // The holdable's private rig is added as well, since it may lie outside the
                // weapon's own hierarchy.
                Rigidbody holdableRig = holdable == null || HoldableRigField == null ? null : HoldableRigField.GetValue(holdable) as Rigidbody;
                if (holdableRig != null) bodies.Add(holdableRig);
            }
        }
        /// <summary>
        /// Drops a collider when it is a shield collider, when it is attached to a shield body, or
        /// when it lies under a shield root. A null or empty source is returned unchanged.
        /// </summary>
        static Collider[] FilterShieldColliders(Collider[] source, HashSet<Transform> shieldRoots, HashSet<Rigidbody> shieldBodies, HashSet<Collider> shieldColliders)
        {
            if (source == null || source.Length == 0) return source;
            List<Collider> kept = new List<Collider>(source.Length);
            for (int i = 0; i < source.Length; i++) {
                Collider collider = source[i];
                if (collider == null || (shieldColliders != null && shieldColliders.Contains(collider))) continue;
                Rigidbody rig = collider.attachedRigidbody;
                if (rig != null && shieldBodies != null && shieldBodies.Contains(rig)) continue;
                if (ShieldCorpseRules.IsWithinRoot(collider.transform, shieldRoots, current => current.parent)) continue;
                kept.Add(collider);
            }
            return kept.ToArray();
        }
        /// <summary>
        /// Records each non-null body's settings and whether it was sleeping at capture. Contact
        /// relays are installed only when at least one body was captured.
        /// </summary>
        static void CaptureBodies(ParkedObject state, Rigidbody[] bodies)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i]; if (body == null) continue;
                state.Bodies.Add(new BodyState { Body = body, Constraints = body.constraints, IsKinematic = body.isKinematic,
                    DetectCollisions = body.detectCollisions, UseGravity = body.useGravity, Interpolation = body.interpolation,
                    CollisionMode = body.collisionDetectionMode, Velocity = body.velocity, AngularVelocity = body.angularVelocity, Sleeping = body.IsSleeping() });
            }
            if (state.Bodies.Count == 0) return; InstallContactRelays(state);
        }
        /// <summary>
        /// Reuses an existing relay and points it at this state. A body tracked by two objects
        /// therefore reports contacts only to the most recent one.
        /// </summary>
        static void InstallContactRelays(ParkedObject state)
        {
            if (state == null) return;
            for (int i = 0; i < state.Bodies.Count; i++)
            {
                Rigidbody body = state.Bodies[i].Body; if (body == null) continue;
                DormantContactRelay relay = body.GetComponent<DormantContactRelay>();
                if (relay == null) relay = body.gameObject.AddComponent<DormantContactRelay>();
                relay.State = state;
            }
        }
        /// <summary>
        /// Corpses ignore motion and park only on their deadline. An arrow parks once every body
        /// stays below 0.1 linear and 0.15 angular speed, squared as .01 and .0225, for the settle
        /// time. With a settle time of 1.25 and samples 0.4 s apart, a body first seen still at 5.0
        /// is kept waiting at 5.8 and 6.2, then parks at 6.6.
        /// </summary>
        static void SampleSettling(ParkedObject state)
        {
            if (state == null || state.Parked) return;
            if (!state.IsArrow) {
                if (CorpseFreezeRules.IsDue(Time.time, state.CorpseFreezeAt)) Park(state);
                return;
            }
            bool still = true;
            for (int i = 0; i < state.Bodies.Count; i++)
            {
                Rigidbody body = state.Bodies[i].Body; if (body == null) continue;
                if (body.velocity.sqrMagnitude > .01f || body.angularVelocity.sqrMagnitude > .0225f) { still = false; break; }
            }
            // Any movement restarts the stillness timer from scratch.
            if (!still) { state.StillSince = -1f; return; }
            if (state.StillSince < 0f) state.StillSince = Time.time;
            // The configured value is clamped to between 0.1 and 15 seconds.
            float minimumSettle = _settleSeconds == null ? SettleSeconds : Mathf.Clamp(_settleSeconds.Value, 0.1f, 15f);
            if (Time.time - state.StillSince < minimumSettle) return;
            Park(state);
        }
        /// <summary>
        /// Freezes each body through CorpseFreezeRules.ParkBody, then records its pose, so drift is
        /// measured from where it stood after freezing. Corpses get five pose checks, one unscaled
        /// second apart, and add to the diagnostic counters.
        /// </summary>
        static void Park(ParkedObject state)
        {
            if (state == null || state.Parked) return;
            for (int i = 0; i < state.Bodies.Count; i++)
            {
                BodyState substate = state.Bodies[i]; CorpseFreezeRules.ParkBody(substate);
                if (substate.Body != null) { substate.ParkPosition = substate.Body.position; substate.ParkRotation = substate.Body.rotation; }
            }
            if (state.Unit != null) { state.NextPoseCheckAt = Time.unscaledTime + 1f; state.PoseChecksRemaining = 5; state.PoseDriftReported = false; }
            state.Parked = true; _totalParked++;
            if (state.Unit != null) { _corpseParkedCount++; if (_corpseFirstParkBodyCount == 0) _corpseFirstParkBodyCount = state.Bodies.Count; _corpseDiagnosticDirty = true; }
        }
        /// <summary>
        /// Snaps back any body that moved more than 0.1 in distance (.01 squared) or turned more
        /// than 2 degrees. The snap zeroes its velocities, freezes all axes and makes it kinematic.
        /// Only the first drift after each park is counted.
        /// </summary>
        static void SampleParkedPose(ParkedObject state)
        {
            if (state.Unit == null || state.PoseChecksRemaining <= 0 || Time.unscaledTime < state.NextPoseCheckAt) return;
            state.PoseChecksRemaining--; state.NextPoseCheckAt = Time.unscaledTime + 1f;
            bool drifted = false;
            for (int i = 0; i < state.Bodies.Count; i++)
            {
                BodyState body = state.Bodies[i]; if (body.Body == null) continue;
                if ((body.Body.position - body.ParkPosition).sqrMagnitude > 0.01f
                    || Quaternion.Angle(body.Body.rotation, body.ParkRotation) > 2f) {
                    body.Body.position = body.ParkPosition; body.Body.rotation = body.ParkRotation;
                    body.Body.velocity = Vector3.zero; body.Body.angularVelocity = Vector3.zero;
                    body.Body.constraints = RigidbodyConstraints.FreezeAll; body.Body.isKinematic = true;
                    drifted = true;
                }
            }
            if (drifted && !state.PoseDriftReported) { state.PoseDriftReported = true; _corpsePoseDriftCount++; _corpseDiagnosticDirty = true; }
        }
        /// <summary>
        /// Logs at most five summaries per Reset, spaced at least two unscaled seconds apart, and
        /// only after a counter has changed.
        /// </summary>
        static void UpdateCorpseDiagnostics()
        {
            if (!_corpseDiagnosticDirty || _corpseDiagnosticCount >= 5 || _log == null || Time.unscaledTime < _nextCorpseDiagnosticAt) return;
            _nextCorpseDiagnosticAt = Time.unscaledTime + 2f; _corpseDiagnosticCount++; _corpseDiagnosticDirty = false;
            _log.LogInfo("Corpse physics: captured=" + _corpseCapturedCount + " noBodies=" + _corpseMissingBodies + " parked=" + _corpseParkedCount
                + " firstParkBodies=" + _corpseFirstParkBodyCount + " wakes(contact/explosion)=" + _corpseContactWakes + "/" + _corpseExplosionWakes
                + " poseDrift=" + _corpsePoseDriftCount + ".");
        }
        /// <summary>
        /// Parked bodies are returned through CorpseFreezeRules.RestoreBody using their captured
        /// kinematic flag and constraints, and dynamic ones are woken. Unparked arrows get every
        /// captured setting back, including velocity and sleep state. Unparked corpses keep their
        /// current physics.
        /// </summary>
        static void Restore(ParkedObject state, bool retainContactRelays = false)
        {
            if (state == null) return; bool wasParked = state.Parked;
            for (int i = 0; i < state.Bodies.Count; i++)
            {
                BodyState body = state.Bodies[i]; Rigidbody rig = body.Body; if (rig == null) continue;
                if (wasParked) { CorpseFreezeRules.RestoreBody(body, body.IsKinematic, body.Constraints); if (!body.IsKinematic) rig.WakeUp(); }
                else if (state.IsArrow) { rig.isKinematic = body.IsKinematic; rig.detectCollisions = body.DetectCollisions; rig.useGravity = body.UseGravity;
                    rig.constraints = body.Constraints; rig.interpolation = body.Interpolation; rig.collisionDetectionMode = body.CollisionMode;
                    if (!body.IsKinematic) { rig.velocity = body.Velocity; rig.angularVelocity = body.AngularVelocity; if (body.Sleeping) rig.Sleep(); else rig.WakeUp(); } }
                // Relays are destroyed unless the caller keeps them.
                DormantContactRelay relay = rig.GetComponent<DormantContactRelay>(); if (relay != null && !retainContactRelays) UnityEngine.Object.Destroy(relay);
            }
            state.Parked = false;
        }
        /// <summary>
        /// Acts only on parked objects. Corpses keep their relays so that contact can wake them
        /// again after they refreeze, and their deadline moves forward through AfterWake. Arrows
        /// have their stick's private target fields cleared and are marked Detached.
        /// </summary>
        static void Wake(ParkedObject state, Vector3 impulse, Vector3 point, WakeCause cause)
        {
            if (state == null || !state.Parked) return;
            if (state.Unit != null) {
                if (cause == WakeCause.Contact) _corpseContactWakes++;
                else if (cause == WakeCause.Explosion) _corpseExplosionWakes++;
                _corpseDiagnosticDirty = true;
            }
            if (state.IsArrow && state.Stick != null) {
                if (StickTargetField != null) StickTargetField.SetValue(state.Stick, null);
                if (StickTargetRigField != null) StickTargetRigField.SetValue(state.Stick, null);
                if (StickStuckField != null) StickStuckField.SetValue(state.Stick, false);
            }
            Restore(state, !state.IsArrow);
            if (!state.IsArrow) state.CorpseFreezeAt = CorpseFreezeRules.AfterWake(Time.time, CorpseFreezeSeconds);
            _totalWoken++;
            if (state.IsArrow) {
                bool hasDynamic = false;
                // When every arrow body came back kinematic, the first remaining body is made
                // dynamic so the impulse below has something to act on.
                for (int i = 0; i < state.Bodies.Count; i++) if (state.Bodies[i].Body != null && !state.Bodies[i].Body.isKinematic) { hasDynamic = true; break; }
                if (!hasDynamic) { for (int i = 0; i < state.Bodies.Count; i++) { Rigidbody body = state.Bodies[i].Body; if (body != null) { body.isKinematic = false; hasDynamic = true; break; } } }
                state.Detached = true;
            }
            // The impulse goes to the first dynamic body only, at the contact point. Explosions
            // pass a zero impulse, so they only release bodies.
            if (impulse.sqrMagnitude > .001f)
            {
                for (int i = 0; i < state.Bodies.Count; i++) { Rigidbody body = state.Bodies[i].Body; if (body != null && !body.isKinematic) { body.AddForceAtPosition(impulse, point, ForceMode.Impulse); break; } }
            }
        }
        /// <summary>
        /// The threshold is clamped between 1 and 30 and compared as a square. With 4.25 and a
        /// relative speed of 5, 25 is at least 18.06, so the contact passes. Arrows wake on speed
        /// alone. Corpses also need a dynamic impacting rigidbody and a qualifying impulse, judged
        /// by CorpseFreezeRules.QualifiesImpact.
        /// </summary>
        static void WakeForHeavyContact(ParkedObject state, Collision collision)
        {
            float threshold = _heavyImpactSpeed == null ? HeavyImpactSpeed : Mathf.Clamp(_heavyImpactSpeed.Value, 1f, 30f);
            if (state == null || collision == null || collision.relativeVelocity.sqrMagnitude < threshold * threshold) return;
            Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : state.Root.transform.position;
            // An arrow of total mass 0.1 uses the 0.25 floor, so a relative velocity of 10 gives a
            // push of 10 × 0.25 × 0.35 = 0.875.
            if (state.IsArrow) { Vector3 push = collision.relativeVelocity * (Mathf.Max(.25f, Mass(state)) * .35f); Wake(state, push, point, WakeCause.ArrowImpact); return; }
            Rigidbody impacting = collision.rigidbody; if (impacting == null || impacting.isKinematic) return;
            Unit otherUnit = impacting.GetComponentInParent<Unit>();
            float impulse = collision.impulse.magnitude;
            bool qualifies = CorpseFreezeRules.QualifiesImpact(
                !impacting.isKinematic,
                (state.Unit != null && otherUnit == state.Unit) || IsBodyInState(state, impacting),
                collision.relativeVelocity.magnitude,
                threshold,
                impulse,
                Mathf.Max(.5f, threshold * 0.1f));
            if (!qualifies || !state.Parked) return;
            // The woken corpse receives an impulse along the relative velocity, with the collision
            // impulse as its magnitude.
            Vector3 inherited = collision.relativeVelocity.normalized * impulse;
            Wake(state, inherited, point, WakeCause.Contact);
        }
        static bool IsBodyInState(ParkedObject state, Rigidbody body)
        {
            for (int i = 0; i < state.Bodies.Count; i++) if (state.Bodies[i].Body == body) return true;
            return false;
        }
        static float Mass(ParkedObject state)
        {
            float sum = 0f; for (int i = 0; i < state.Bodies.Count; i++) if (state.Bodies[i].Body != null) sum += state.Bodies[i].Body.mass;
            return sum;
        }
        /// <summary>
        /// Receives contacts from relays. A relay state that is not a ParkedObject becomes null,
        /// and WakeForHeavyContact ignores it.
        /// </summary>
        internal static void Contact(DormantContactRelay relay, Collision collision)
        {
            if (relay == null || relay.State == null) return; WakeForHeavyContact(relay.State as ParkedObject, collision);
        }
        /// <summary>
        /// Runs before the original Explode, so affected bodies are released before it does its own
        /// work. A missing or non-positive radius becomes 8. With no damage-like field, power is 0,
        /// and wakes happen only when the configured force is 0. With the default threshold of 4,
        /// an explosion of power 3 wakes nothing.
        /// </summary>
        static void ExplosionPrefix(object __instance)
        {
            Component explosion = __instance as Component; if (explosion == null || Objects.Count == 0) return;
            float radius = RadiusField == null ? 0f : Convert.ToSingle(RadiusField.GetValue(__instance)); if (radius <= 0f) radius = 8f;
            float power = DamageField == null ? 0f : Convert.ToSingle(DamageField.GetValue(__instance));
            float force = _heavyExplosionForce == null ? HeavyExplosionImpulse : Mathf.Clamp(_heavyExplosionForce.Value, 0f, 1000f);
            if (power < force) return;
            Vector3 origin = explosion.transform.position; float radius2 = radius * radius;
            for (int i = 0; i < Objects.Count; i++) {
                ParkedObject state = Objects[i]; if (!state.Parked || state.Root == null) continue;
                // Distances are compared squared against the radius squared, measured to the
                // nearest point of the object's colliders rather than to its root.
                Vector3 point = ClosestPoint(state, origin); if ((point - origin).sqrMagnitude > radius2) continue;
                Wake(state, Vector3.zero, point, WakeCause.Explosion);
            }
        }
        /// <summary>
        /// Returns the nearest point on any enabled, non-trigger collider, using
        /// Collider.ClosestPoint. When no such collider exists, it returns the root position.
        /// </summary>
        static Vector3 ClosestPoint(ParkedObject state, Vector3 point)
        {
            float best = float.PositiveInfinity; Vector3 result = state.Root.transform.position;
            Collider[] colliders = state.Geometry; if (colliders == null) return result;
            for (int i = 0; i < colliders.Length; i++) { Collider collider = colliders[i]; if (collider == null || !collider.enabled || collider.isTrigger) continue; Vector3 candidate = collider.ClosestPoint(point); float distance = (candidate - point).sqrMagnitude; if (distance < best) { best = distance; result = candidate; } }
            return result;
        }
        static FieldInfo FindRadiusField() { return FindNumericField("radius", "explosionRadius", "range"); }
        static FieldInfo FindDamageField() { return FindNumericField("force", "explosionForce", "damage", "power"); }
        /// <summary>
        /// Tries the hints in order and returns the first float or int field whose name contains
        /// the hint, ignoring case. A field named explosionRadius is found by the "radius" hint.
        /// </summary>
        static FieldInfo FindNumericField(params string[] hints)
        {
            Type type = AccessTools.TypeByName("Landfall.TABS.Explosion") ?? AccessTools.TypeByName("Explosion");
            if (type == null) return null;
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int h = 0; h < hints.Length; h++) for (int i = 0; i < fields.Length; i++) if ((fields[i].FieldType == typeof(float) || fields[i].FieldType == typeof(int)) && fields[i].Name.IndexOf(hints[h], StringComparison.OrdinalIgnoreCase) >= 0) return fields[i];
            return null;
        }
        static void OnActiveSceneChanged(Scene previous, Scene next) { Reset(); }
        /// <summary>
        /// Restores every tracked body before clearing the tables, so no frozen body outlives a
        /// reset. It also resets LargeBattlePhysics and AttackStability, and clears every counter
        /// and the diagnostic throttle.
        /// </summary>
        internal static void Reset()
        {
            LargeBattlePhysics.Reset();
            for (int i = Objects.Count - 1; i >= 0; i--) Restore(Objects[i]);
            Objects.Clear(); Corpses.Clear(); CorpseList.Clear(); Arrows.Clear();
            CorpseDeathTimes.Clear(); RecentMeleeAttacks.Clear(); AttackStability.Reset();
            _totalParked = _totalWoken = _corpseParkedCount = _corpseMissingBodies = _corpseCapturedCount = _corpsePoseDriftCount = _corpseExplosionWakes = _corpseContactWakes = 0;
            _corpseFirstParkBodyCount = _corpseDiagnosticCount = 0; _nextCorpseDiagnosticAt = 0f; _corpseDiagnosticDirty = false;
        }
        /// <summary>
        /// Removes the scene handler and restores everything when the component goes away.
        /// </summary>
        void OnDestroy() { SceneManager.activeSceneChanged -= OnActiveSceneChanged; ResetRuntime(); }
        void OnDisable() { ResetRuntime(); }
        /// <summary>
        /// Besides the static Reset, it clears this instance's battle flag and scan timer, so the
        /// next battle sweeps on its first step.
        /// </summary>
        void ResetRuntime()
        {
            Reset(); _battle = false; _nextScan = 0f;
        }
    }
}
