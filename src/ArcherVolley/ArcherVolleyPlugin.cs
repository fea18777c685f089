/*
 * The mod loader's entry class. Awake binds the settings first, because readers dereference the
 * entries without a null check, then creates one Harmony instance, runs every installer and applies
 * each patch method that no installer applies, each guarded so that one failure is logged and the
 * rest still install. The testudo and phalanx controllers are told whether their hooks went in, and
 * one of each host-level controller is added to the plug-in's own object, which the loader keeps
 * across scenes. A scene change and the start of placement clear the volley, quiver, elf and parry
 * state that nothing else resets.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Testudo;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArcherVolley
{
    /// <summary>
    /// The Guid constant is both the loader's plug-in id and the Harmony instance id, so the
    /// UnpatchAll(Guid) call in OnDestroy removes only patches owned by this id and leaves other
    /// mods' patches on the same methods in place.
    /// </summary>
    [BepInPlugin(Guid, "Archer Volley", "1.0.0")]
    internal sealed class ArcherVolleyPlugin : BaseUnityPlugin
    {
        internal const string Guid = "archervolley.formations";
        private Harmony _harmony;

        private void Awake()
        {
            ArcherConfig.Initialize(Config);
            // The testudo controller and the test launcher get the config and logger here, before
            // their components are added further down in Awake.
            TestudoController.Initialize(Config, Logger);
            TestArrowLauncher.Initialize(Logger);

            _harmony = new Harmony(Guid);
            // Install takes a Func<bool>. Installers that return nothing are wrapped to return
            // true, so only an exception can mark them as failed. The bool-returning ones can also
            // report false, which is logged as a warning rather than an error.
            Install("battle physics", () => { BattlePhysics.Install(gameObject, _harmony, Config, Logger); return true; });
            Install("metal armour deflection", () => { MetalArmorDeflection.Install(_harmony); return true; });
            Install("medieval knight charge", () => MedievalKnightBehaviorPatches.Install(_harmony));
            Install("walking balance", () => UnitLocomotion.Install(_harmony));
            Install("hoplite crouch", () => HopliteCrouchPose.Install(_harmony));
            Install("shield rig hooks", () => { ShieldRig.InstallHooks(_harmony); return true; });

            // A Harmony finalizer runs after Hit even when Hit throws, so HitFinalizer is reached
            // on paths where the original does not return normally.
            Patch(typeof(ProjectileHit), "Hit", typeof(ArcherFriendlyFirePatch), prefix: nameof(ArcherFriendlyFirePatch.HitPrefix), finalizer: nameof(ArcherFriendlyFirePatch.HitFinalizer));
            // Every overload of the spawn call is patched; the postfix reads its arguments by
            // position.
            foreach (MethodInfo spawn in AccessTools.GetDeclaredMethods(typeof(RangeWeapon)).Where(m => m.Name == "SpawnProjectile"))
                Patch(spawn, "RangeWeapon.SpawnProjectile", typeof(ArcherProjectilePatch), postfix: nameof(ArcherProjectilePatch.Postfix));
            Patch(typeof(RangeWeapon), "DelayShoot", typeof(ArcherProjectilePatch), postfix: nameof(ArcherProjectilePatch.DelayShootPostfix));
            Patch(typeof(MoveTransform), "InitializeVelocity", typeof(ArcherProjectilePatch), postfix: nameof(ArcherProjectilePatch.InitializeVelocityPostfix));
            Patch(typeof(MoveTransform), "Update", typeof(ElfProjectileGuidancePatch), prefix: nameof(ElfProjectileGuidancePatch.UpdatePrefix));
            Patch(typeof(ProjectileHit), "DisableProjectile", typeof(ElfProjectileGuidancePatch), postfix: nameof(ElfProjectileGuidancePatch.DisablePostfix));
            Patch(typeof(ProjectileHit), "ResetProjectile", typeof(ElfProjectileGuidancePatch), postfix: nameof(ElfProjectileGuidancePatch.ResetPostfix));
            Patch(typeof(ProjectileHit), "ReleaseProjectile", typeof(ElfProjectileGuidancePatch), postfix: nameof(ElfProjectileGuidancePatch.HitReleasePostfix));
            // Stick is patched twice, once here and once on the next line, each with a different
            // patch class; Harmony keeps both postfixes on the one method.
            Patch(typeof(ProjectileStick), "Stick", typeof(ElfProjectileGuidancePatch), postfix: nameof(ElfProjectileGuidancePatch.StickPostfix));
            Patch(typeof(ProjectileStick), "Stick", typeof(EmbeddedArrowLifetime), postfix: nameof(EmbeddedArrowLifetime.StickPostfix));
            Patch(typeof(ProjectileStick), "Release", typeof(ElfProjectileGuidancePatch), postfix: nameof(ElfProjectileGuidancePatch.ReleasePostfix));

            Patch(typeof(CursorManager), "Update", typeof(LaunchSpeedDebugUI), prefix: nameof(LaunchSpeedDebugUI.CursorManagerPrefix));
            Patch(typeof(MouseLook), "Update", typeof(LaunchSpeedDebugUI), prefix: nameof(LaunchSpeedDebugUI.MouseLookPrefix));
            Patch(typeof(SandboxPlacementCamera), "Update", typeof(LaunchSpeedDebugUI), prefix: nameof(LaunchSpeedDebugUI.SandboxPlacementCameraPrefix));
            Patch(typeof(UnitPlacementBrush), "Update", typeof(PlacementDragController), prefix: nameof(PlacementDragController.UpdatePrefix));
            // Only the two supported brushes are patched, each on the override it declares.
            foreach (Type brush in new[] { typeof(BrushBehaviourSandbox), typeof(BrushBehaviourCampaign) })
            {
                Patch(brush, "PrimaryActionOnObject", typeof(PlacementDragController), prefix: nameof(PlacementDragController.PrimaryActionPrefix));
                Patch(brush, "SecondaryActionOnObject", typeof(PlacementDragController), prefix: nameof(PlacementDragController.SecondaryActionPrefix));
            }

            Patch(typeof(UnitAPI), "Initialize", typeof(ArcherRangePatch), prefix: nameof(ArcherRangePatch.Prefix));
            Patch(typeof(RotationHandler), "BatchedFixedUpdate", typeof(ArcherTorsoPose), postfix: nameof(ArcherTorsoPose.RotationPostfix));
            Patch(typeof(HoldingHandler), nameof(HoldingHandler.AddForce), typeof(ArcherTorsoPose), prefix: nameof(ArcherTorsoPose.AddForcePrefix));
            Patch(typeof(HoldingHandler), nameof(HoldingHandler.AddTorque), typeof(ArcherTorsoPose), prefix: nameof(ArcherTorsoPose.AddTorquePrefix));
            Patch(typeof(HoldingHandler), nameof(HoldingHandler.AddTorqueUp), typeof(ArcherTorsoPose), prefix: nameof(ArcherTorsoPose.AddTorqueUpPrefix));
            Patch(typeof(WeaponHandler), "Attack", typeof(WeaponHandlerAttackPatch), prefix: nameof(WeaponHandlerAttackPatch.Prefix));
            Patch(typeof(HealthHandler), "TakeDamage", typeof(ImpactRegroupDamagePatch), prefix: nameof(ImpactRegroupDamagePatch.Prefix), postfix: nameof(ImpactRegroupDamagePatch.Postfix));

            // The testudo hooks chain the phalanx ones, which also need the speed hook.
            bool look = Patch(typeof(UnitAPI), "SetLookDirection", typeof(TestudoController), prefix: "LookDirectionPrefix");
            bool force = Patch(typeof(MovementHandler), "Move", typeof(TestudoController), prefix: nameof(TestudoController.MovementForcePrefix), postfix: nameof(TestudoController.MovementForcePostfix));
            bool battle = Patch(typeof(GameStateManager), "EnterBattleState", typeof(TestudoController), prefix: nameof(TestudoController.BattleStartedPrefix));
            bool placement = Patch(typeof(GameStateManager), "EnterPlacementState", typeof(TestudoController), prefix: nameof(TestudoController.PlacementStartedPrefix));
            bool speed = Patch(typeof(UnitAPI), "SetMovementSpeed", typeof(PhalanxController), prefix: nameof(PhalanxController.MovementSpeedPrefix));
            Patch(typeof(WeaponForceAnimation), "PlayAnimationAfterDelay", typeof(SarissaAttackPatches), prefix: nameof(SarissaAttackPatches.PlayAnimationAfterDelayPrefix));
            Patch(typeof(WeaponForceAnimation), "PlayAnimationAfterDelay", typeof(ShieldBashPatches), prefix: nameof(ShieldBashPatches.PlayAnimationAfterDelayPrefix));
            Patch(typeof(Parry), "DoParry", typeof(SarissaParryPatch), prefix: "Prefix");
            Patch(typeof(Holdable), "Drop", typeof(StockPikeDropPatch), prefix: nameof(StockPikeDropPatch.Prefix));
            // EnterPlacementState carries two hooks: the testudo prefix, which runs before the
            // original, and this postfix, which runs after it.
            Patch(typeof(GameStateManager), "EnterPlacementState", typeof(ArcherVolleyPlugin), postfix: nameof(PlacementStartedPostfix));
            // Example: if only the SetMovementSpeed patch failed, speed is false, so the testudo
            // keeps its hooks while the phalanx is told they are unavailable.
            TestudoController.SetHooksAvailable(look && force && battle && placement);
            PhalanxController.SetHooksAvailable(look && force && battle && placement && speed);

            // The controllers are added only after every patch attempt above, so each is created
            // when the availability flags have already been set.
            gameObject.AddComponent<VolleyCoordinator>();
            gameObject.AddComponent<BattleOrdersController>();
            gameObject.AddComponent<TestudoController>();
            gameObject.AddComponent<PhalanxController>();
            gameObject.AddComponent<HopliteShieldAimController>();
            gameObject.AddComponent<GroundRelativeBalanceController>();
            gameObject.AddComponent<BattleCommandUI>();
            gameObject.AddComponent<LaunchSpeedDebugUI>();
            gameObject.AddComponent<TestArrowLauncher>();
            gameObject.AddComponent<PlacementDragController>();
            TeacherParryController.Register(gameObject, Logger);
            // The handler is static, so the delegate holds no reference to this instance; the
            // matching removal is in OnDestroy.
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            // ShieldRig has its own uninstall call for the hooks that ShieldRig.InstallHooks put
            // in. It runs before the Harmony instance unpatches everything under this id.
            ShieldRig.UninstallHooks();
            // The null check covers an Awake that threw before the Harmony instance was created,
            // for example in one of the Initialize calls.
            if (_harmony != null) _harmony.UnpatchAll(Guid);
        }

        /// <summary>
        /// A new scene drops the volley state without resyncing the registry, and the elf and parry
        /// state with it.
        /// </summary>
        private static void OnActiveSceneChanged(Scene previous, Scene next)
        {
            // Unlike the placement postfix below, a scene change neither calls ResetFormations nor
            // refills quivers.
            VolleyCoordinator.ClearSceneState();
            ElfProjectileGuidancePatch.ResetBattle();
            TeacherParryController.ResetForBattleOrSceneChange();
        }

        /// <summary>
        /// Placement is where a battle is reset: volleys resync the registry, and quivers are
        /// refilled.
        /// </summary>
        private static void PlacementStartedPostfix()
        {
            // This postfix runs on every entry to placement, including the first one after boot,
            // so repeated placements each start from cleared state.
            VolleyCoordinator.ResetFormations();
            ArcherQuiver.ResetBattleState();
            ElfProjectileGuidancePatch.ResetBattle();
            TeacherParryController.ResetForBattleOrSceneChange();
        }

        /// <summary>
        /// The name is used only in log text. A failing installer does not stop the rest of Awake,
        /// because the exception is caught and only its message is logged.
        /// </summary>
        private void Install(string name, Func<bool> install)
        {
            try
            {
                if (!install()) Logger.LogWarning("Could not install " + name + "; it stays off.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not install " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// AccessTools.Method is called without argument types, so an overloaded name can raise
        /// AmbiguousMatchException. That case is mapped to null, and the overload below then logs
        /// it as "not found" and returns false. The log name has the form Type.Method, for example
        /// "ProjectileHit.Hit".
        /// </summary>
        private bool Patch(Type type, string method, Type patches, string prefix = null, string postfix = null, string finalizer = null)
        {
            MethodInfo original;
            try { original = AccessTools.Method(type, method); }
            catch (AmbiguousMatchException) { original = null; }
            return Patch(original, type.Name + "." + method, patches, prefix, postfix, finalizer);
        }

        /// <summary>
        /// A missing target or a failed patch is logged and leaves the others in place.
        /// </summary>
        private bool Patch(MethodInfo original, string name, Type patches, string prefix = null, string postfix = null, string finalizer = null)
        {
            // Returning false rather than throwing is what lets the results at the testudo and
            // phalanx hooks be combined into availability flags.
            if (original == null)
            {
                Logger.LogError("Patch target " + name + " not found.");
                return false;
            }
            try
            {
                // The transpiler slot is always null. Hook returns null for each prefix, postfix
                // or finalizer name that was not given, so only the kinds the caller named are
                // applied.
                _harmony.Patch(original, Hook(patches, prefix), Hook(patches, postfix), null, Hook(patches, finalizer));
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not patch " + name + " with " + patches.Name + ": " + ex.Message);
                return false;
            }
        }

        private static HarmonyMethod Hook(Type patches, string method)
        {
            // The patch method is looked up by name alone on the patch class, so that class should
            // declare only one method with each given name.
            return method == null ? null : new HarmonyMethod(AccessTools.Method(patches, method));
        }
    }
}
