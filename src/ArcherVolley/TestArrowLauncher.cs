/*
 * Debug launcher for sandbox battles, active only while its debug toggle is on, the debug window
 * is hidden and the command UI is not taking input. Under those conditions it draws a crosshair
 * with a hint and, on F9, spawns the game's regular arrow prefab half a unit in front of the main
 * camera, facing the way the camera looks. The prefab is found by reading each loaded
 * CameraSpawnObject's spawn list through reflection and matching a projectile's entity ID. It is
 * cached once found. Logging stays silent until Initialize supplies a log.
 */
using System;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;

namespace ArcherVolley
{
    // Debug helper: fires the game's Regular Arrow prefab from the camera in Sandbox battles.
    internal sealed class TestArrowLauncher : MonoBehaviour
    {
        /// <summary>
        /// Compared as DatabaseID(-1, value) against each projectile entity's GUID.
        /// </summary>
        private const int RegularArrowEntityId = 24023596;
        private static readonly FieldInfo ObjectsToSpawnField =
            AccessTools.Field(typeof(CameraSpawnObject), "objectsToSpawn");
        /// <summary>
        /// Static, so every launcher shares the one log set by Initialize.
        /// </summary>
        private static ManualLogSource _log;
        private GameObject _regularArrowPrefab;
        /// <summary>
        /// Only changes the on-screen hint; set when F9 finds no prefab and cleared on the next
        /// successful lookup.
        /// </summary>
        private bool _prefabUnavailable;

        internal static void Initialize(ManualLogSource log) { _log = log; }

        private void Update()
        {
            // Same gate as OnGUI, so the crosshair is shown exactly when F9 can fire.
            if (!LaunchSpeedDebugUI.TestArrowLauncherEnabled || LaunchSpeedDebugUI.IsVisible ||
                BattleCommandUI.OwnsInput || !IsSandboxBattle()) return;
            if (Input.GetKeyDown(KeyCode.F9)) FireTestArrow();
        }

        private void OnGUI()
        {
            if (!LaunchSpeedDebugUI.TestArrowLauncherEnabled || LaunchSpeedDebugUI.IsVisible ||
                BattleCommandUI.OwnsInput || !IsSandboxBattle()) return;

            // Two 2-pixel-thick, 14-pixel-long boxes centred on the screen form the crosshair,
            // with a 200-pixel label centred 12 pixels below it.
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            Color old = GUI.color;
            GUI.color = Color.white;
            GUI.Box(new Rect(cx - 1f, cy - 7f, 2f, 14f), GUIContent.none);
            GUI.Box(new Rect(cx - 7f, cy - 1f, 14f, 2f), GUIContent.none);
            GUI.Label(new Rect(cx - 100f, cy + 12f, 200f, 22f),
                _prefabUnavailable ? "Regular arrow unavailable" : "F9  Fire test arrow");
            // Restores the previous color so later GUI drawing is not tinted.
            GUI.color = old;
        }

        private static bool IsSandboxBattle()
        {
            GameStateManager gameState = ServiceLocator.GetService<GameStateManager>();
            GameModeService gameMode = ServiceLocator.GetService<GameModeService>();
            return gameState != null && gameState.GameState == Landfall.TABS.GameState.GameState.BattleState
                && gameMode != null && gameMode.CurrentGameMode != null &&
                   gameMode.CurrentGameMode.GetType() == typeof(SandboxGameMode);
        }

        private void FireTestArrow()
        {
            Camera camera = Camera.main;
            // A missing, disabled or inactive main camera aborts before the prefab lookup.
            if (camera == null || !camera.isActiveAndEnabled || !camera.gameObject.activeInHierarchy)
            {
                Log("Test arrow not fired: battle camera unavailable.");
                return;
            }

            GameObject prefab = FindRegularArrowPrefab();
            if (prefab == null)
            {
                _prefabUnavailable = true;
                Log("Test arrow not fired: Debug Tools Regular Arrow prefab unavailable.");
                return;
            }
            _prefabUnavailable = false;

            Vector3 forward = camera.transform.forward;
            Quaternion rotation = camera.transform.rotation;
            // Spawns half a world unit ahead along the view direction, with the camera's rotation,
            // so the arrow faces where the crosshair points.
            Vector3 origin = camera.transform.position + forward * 0.5f;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, origin, rotation);
            if (spawned == null) { Log("Test arrow spawn failed: native prefab Instantiate returned null."); return; }
            Log("Test arrow fired: " + spawned.name + " from " + V(origin) + " along " + V(forward) + ".");
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns objects that are not in a loaded scene; the scene
        /// validity check skips those. A failed search is not cached, so each F9 press searches
        /// again.
        /// </summary>
        private GameObject FindRegularArrowPrefab()
        {
            if (_regularArrowPrefab != null) return _regularArrowPrefab;
            CameraSpawnObject[] spawnObjects = Resources.FindObjectsOfTypeAll<CameraSpawnObject>();
            for (int i = 0; i < spawnObjects.Length; i++)
            {
                CameraSpawnObject spawner = spawnObjects[i];
                if (spawner == null || !spawner.gameObject.scene.IsValid() || ObjectsToSpawnField == null) continue;
                GameObject[] prefabs;
                // A reflection failure on one spawner skips only that spawner.
                try { prefabs = ObjectsToSpawnField.GetValue(spawner) as GameObject[]; } catch { continue; }
                if (prefabs == null) continue;
                for (int j = 0; j < prefabs.Length; j++)
                {
                    GameObject prefab = prefabs[j];
                    ProjectileEntity projectile = prefab == null ? null : prefab.GetComponent<ProjectileEntity>();
                    if (projectile == null || projectile.Entity == null ||
                        projectile.Entity.GUID != new DatabaseID(-1, RegularArrowEntityId)) continue;
                    _regularArrowPrefab = prefab;
                    return _regularArrowPrefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Formats each axis with two decimals, e.g. (1.234, 0, -5) becomes 1.23,0.00,-5.00 under a
        /// culture that uses a period as decimal separator.
        /// </summary>
        private static string V(Vector3 value) { return value.x.ToString("F2") + "," + value.y.ToString("F2") + "," + value.z.ToString("F2"); }
        private static void Log(string message) { if (_log != null) _log.LogInfo("[Armor test launcher] " + message); }
    }
}
