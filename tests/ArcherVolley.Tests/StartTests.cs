/*
 * Runs integration checks against the plugin that PluginStart has already loaded. They confirm the
 * saved config holds each expected key and default, the start log is free of errors, each listed
 * game method carries a Harmony patch owned by the plugin's Guid, and each controller sits once on
 * the BepInEx manager object. Two further tests bind ArcherConfig to temporary files to check the
 * speed migration and clamping, then rebind it to the plugin's own config in finally, because
 * ArcherConfig is shared by later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingThePluginBindsEverySettingPatchesEveryTargetAndAddsEachControllerOnce()
        {
            ArcherVolleyPlugin plugin = PluginStart.Plugin;

            // The file is named from the Guid plus .cfg, and each entry is matched as raw "key =
            // value" text, so a renamed key or a changed default fails here.
            string file = File.ReadAllText(Path.Combine(PluginStart.ConfigFolder, ArcherVolleyPlugin.Guid + ".cfg"));
            foreach (string key in new[] { "MetalArmorDeflection = False", "TeacherStyleParry = True", "Multiplier = 5",
                "IntervalSeconds = 3", "VolleysBeforeFireAtWill = -1", "ClearanceRadius = 0.15", "FixedSpeed = 35",
                "ConfigVersion = 1", "ShowFormations = False", "HopliteTestudoEnabled = False", "Enabled = True",
                "LargeBattle30Hz = False", "ElfModeEnabled = False", "DragKey = G", "CorpseSettleSeconds = 1.25",
                "HeavyImpactSpeed = 4.25", "HeavyExplosionForce = 4" })
                Assert.Contains(key, file);

            Assert.DoesNotContain("Error", PluginStart.StartLog);
            Assert.DoesNotContain("not found", PluginStart.StartLog);
            // Each target is found by type and method name through AccessTools.
            MethodBase[] targets =
            {
                AccessTools.Method(typeof(ProjectileHit), "Hit"), AccessTools.Method(typeof(RangeWeapon), "SpawnProjectile"),
                AccessTools.Method(typeof(RangeWeapon), "DelayShoot"), AccessTools.Method(typeof(MoveTransform), "InitializeVelocity"),
                AccessTools.Method(typeof(MoveTransform), "Update"), AccessTools.Method(typeof(ProjectileHit), "DisableProjectile"),
                AccessTools.Method(typeof(ProjectileHit), "ResetProjectile"), AccessTools.Method(typeof(ProjectileHit), "ReleaseProjectile"),
                AccessTools.Method(typeof(ProjectileStick), "Stick"), AccessTools.Method(typeof(ProjectileStick), "Release"),
                AccessTools.Method(typeof(CursorManager), "Update"), AccessTools.Method(typeof(MouseLook), "Update"),
                AccessTools.Method(typeof(SandboxPlacementCamera), "Update"), AccessTools.Method(typeof(UnitPlacementBrush), "Update"),
                AccessTools.Method(typeof(BrushBehaviourSandbox), "PrimaryActionOnObject"), AccessTools.Method(typeof(BrushBehaviourCampaign), "SecondaryActionOnObject"),
                AccessTools.Method(typeof(UnitAPI), "Initialize"), AccessTools.Method(typeof(RotationHandler), "BatchedFixedUpdate"),
                AccessTools.Method(typeof(HoldingHandler), "AddForce"), AccessTools.Method(typeof(HoldingHandler), "AddTorque"),
                AccessTools.Method(typeof(HoldingHandler), "AddTorqueUp"), AccessTools.Method(typeof(WeaponHandler), "Attack"),
                AccessTools.Method(typeof(HealthHandler), "TakeDamage"), AccessTools.Method(typeof(UnitAPI), "SetLookDirection"),
                AccessTools.Method(typeof(MovementHandler), "Move"), AccessTools.Method(typeof(GameStateManager), "EnterBattleState"),
                AccessTools.Method(typeof(GameStateManager), "EnterPlacementState"), AccessTools.Method(typeof(UnitAPI), "SetMovementSpeed"),
                AccessTools.Method(typeof(WeaponForceAnimation), "PlayAnimationAfterDelay"), AccessTools.Method(typeof(Parry), "DoParry"),
                AccessTools.Method(typeof(Holdable), "Drop"), AccessTools.Method(typeof(UnitBlueprint), "TrySpawnAdditionalObjects"),
                AccessTools.Method(typeof(StandingHandler), "BatchedFixedUpdate"), AccessTools.Method(typeof(MeleeWeapon), "Attack"),
                AccessTools.Method(typeof(HealthHandler), "Die"), AccessTools.Method(typeof(CollisionWeapon), "OnCollisionEnter"),
                AccessTools.Method(typeof(Balance), "DoBalance"), AccessTools.Method(typeof(Explosion), "Explode"),
                AccessTools.Method(typeof(SinkOnDeath), "Sink"), AccessTools.Method(typeof(Unit), "WasAttacked"),
            };
            foreach (MethodBase target in targets)
                Assert.True(Harmony.GetPatchInfo(target)?.Owners.Contains(ArcherVolleyPlugin.Guid) == true, target.DeclaringType.Name + "." + target.Name);

            GameObject host = Chainloader.ManagerObject;
            // The plugin's component must sit on the Chainloader manager object, which also hosts
            // the controllers checked below.
            Assert.Same(host, plugin.gameObject);
            // Assert.Single fails for both a missing and a duplicated component.
            Assert.Single(host.GetComponents<VolleyCoordinator>());
            Assert.Single(host.GetComponents<BattleOrdersController>());
            Assert.Single(host.GetComponents<TestudoController>());
            Assert.Single(host.GetComponents<PhalanxController>());
            Assert.Single(host.GetComponents<HopliteShieldAimController>());
            Assert.Single(host.GetComponents<GroundRelativeBalanceController>());
            Assert.Single(host.GetComponents<BattleCommandUI>());
            Assert.Single(host.GetComponents<LaunchSpeedDebugUI>());
            Assert.Single(host.GetComponents<TestArrowLauncher>());
            Assert.Single(host.GetComponents<PlacementDragController>());
            Assert.Single(host.GetComponents<TeacherParryController>());
            Assert.Single(host.GetComponents<BattlePhysics>());
        }

        [Fact]
        public void SettingsAreSavedAnEditReadBackAndTheSpeedMigrationRunsOnce()
        {
            string path = Path.Combine(PluginStart.ConfigFolder, "migration.cfg");
            // An old-format file: FixedSpeed 80 with no ConfigVersion line.
            File.WriteAllText(path, "[Trajectory]\nFixedSpeed = 80\n[Volley]\nIntervalSeconds = 4.5\n");
            try
            {
                ArcherConfig.Initialize(new ConfigFile(path, false));
                // The migration replaces the old speed of 80 with 35 but leaves the unrelated
                // interval of 4.5 untouched.
                Assert.Equal(35f, ArcherConfig.FixedSpeed.Value);
                Assert.Equal(4.5f, ArcherConfig.VolleyInterval.Value);

                // A player sets 80 again after the migration: the next start keeps it.
                ArcherConfig.FixedSpeed.Value = 80f;
                ArcherConfig.Initialize(new ConfigFile(path, false));
                Assert.Equal(80f, ArcherConfig.FixedSpeed.Value);
                // The version marker written by the first start is what stops the migration from
                // overwriting the player's 80 again.
                Assert.Contains("ConfigVersion = 1", File.ReadAllText(path));
            }
            finally
            {
                // Rebinding to the plugin's config keeps later tests from reading the temporary
                // file.
                ArcherConfig.Initialize(PluginStart.Plugin.Config);
            }
        }

        [Fact]
        public void AnOutOfRangeSettingInTheFileIsClamped()
        {
            string path = Path.Combine(PluginStart.ConfigFolder, "clamp.cfg");
            // Both values lie outside the allowed range: 400 is cut to 150 and -7 is raised to -1.
            File.WriteAllText(path, "[Trajectory]\nFixedSpeed = 400\n[Volley]\nVolleysBeforeFireAtWill = -7\n");
            try
            {
                ArcherConfig.Initialize(new ConfigFile(path, false));
                Assert.Equal(150f, ArcherConfig.FixedSpeed.Value);
                Assert.Equal(-1, ArcherConfig.VolleysBeforeFireAtWill.Value);
            }
            finally
            {
                ArcherConfig.Initialize(PluginStart.Plugin.Config);
            }
        }
    }
}
