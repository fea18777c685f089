// Plain stand-in for the game's services, game state, game modes and camera helpers, written from
// the plug-in's callers. Not the game's code.
// Patched methods whose names the plug-in does not give (stand-in choices):
// GameStateManager.EnterBattleState, GameStateManager.EnterPlacementState, CursorManager.Update,
// MouseLook.Update.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

/// <summary>The game's service registry.</summary>
public class ServiceLocator
{
    private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

    public static T GetService<T>() where T : class
    {
        object service;
        return Services.TryGetValue(typeof(T), out service) ? service as T : null;
    }

    /// <summary>Registers a service under its type (the stand-in's game boot calls this).</summary>
    public static void Register<T>(T service) where T : class
    {
        Services[typeof(T)] = service;
    }
}

/// <summary>The main battle camera.</summary>
public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera m_camera;
    private Transform m_cameraRootTransform;

    private void Awake()
    {
        instance = this;
        if (m_camera == null) m_camera = GetComponentInChildren<Camera>();
        m_cameraRootTransform = transform;
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState, BattleState }

    /// <summary>Which phase the game is in: placing units or fighting.</summary>
    public class GameStateManager
    {
        public GameState GameState { get; private set; }

        public void EnterPlacementState()
        {
            GameState = GameState.PlacementState;
        }

        public void EnterBattleState()
        {
            GameState = GameState.BattleState;
        }
    }
}

namespace Landfall.TABS.GameMode
{
    /// <summary>A way of playing (sandbox, campaign).</summary>
    public class GameModeBase
    {
    }

    public class SandboxGameMode : GameModeBase
    {
        public Team PlayerTeam = Team.Blue;
    }

    public class CampaignGameMode : GameModeBase
    {
        public Team PlayerTeam = Team.Blue;
    }

    public class GameModeService
    {
        public GameModeBase CurrentGameMode { get; set; }
    }
}

namespace TFBGames
{
    /// <summary>Whether input goes to the game or to an open UI.</summary>
    public class InputService
    {
        public enum InputState { Gameplay, UI }

        private int _openUis;

        public InputState CurrentState { get { return _openUis > 0 ? InputState.UI : InputState.Gameplay; } }

        public void OnUIOpen() { _openUis++; }

        public void OnUIClose() { if (_openUis > 0) _openUis--; }
    }

    /// <summary>Game speed and pause.</summary>
    public interface ITimeService
    {
        bool IsPaused();
        void Pause();
        void UnPause();
        void SetState(float timeScale, float transitionTime, bool pause);
    }

    /// <summary>Looks up display text; the stand-in has no translations and returns the key.</summary>
    public static class Localizer
    {
        public static string GetSinglePhrase(string key, object arguments)
        {
            return key;
        }
    }
}

namespace Landfall.TABS
{
    /// <summary>The game's time service, on Time.timeScale (transitions are immediate).</summary>
    public class TimeService : ITimeService
    {
        private float _speed = 1f;
        private bool _paused;

        public bool IsPaused() { return _paused; }

        public void Pause()
        {
            _paused = true;
            Time.timeScale = 0f;
        }

        public void UnPause()
        {
            _paused = false;
            Time.timeScale = _speed;
        }

        public void SetState(float timeScale, float transitionTime, bool pause)
        {
            _speed = timeScale;
            if (pause) Pause();
            else UnPause();
        }
    }

    public enum FixedTimeStep { SixtyUpdates, ThirtyUpdates }

    /// <summary>The physics rate setting and the force coefficients derived from the fixed step.</summary>
    public class FixedTimeStepService
    {
        public FixedTimeStep CurrentFixedTimeStep = FixedTimeStep.SixtyUpdates;
        private float _forceCoefficient = 1f;

        /// <summary>Recomputes the per-step force coefficient from the current fixed step.</summary>
        public void UpdateForceCoefficients()
        {
            _forceCoefficient = Time.fixedDeltaTime * 60f;
        }
    }

    /// <summary>Shows or hides the mouse cursor: hidden while the camera is being turned.</summary>
    public class CursorManager : MonoBehaviour
    {
        private void Update()
        {
            bool looking = Input.GetMouseButton(1);
            Cursor.visible = !looking;
            Cursor.lockState = looking ? CursorLockMode.Locked : CursorLockMode.None;
        }
    }

    /// <summary>Turns the camera with the mouse while the right button is held.</summary>
    public class MouseLook : MonoBehaviour
    {
        public float sensitivity = 0.2f;
        private Vector3 _lastMouse;

        private void Update()
        {
            Vector3 mouse = Input.mousePosition;
            if (Input.GetMouseButton(1))
            {
                Vector3 delta = mouse - _lastMouse;
                transform.rotation = Quaternion.AngleAxis(delta.x * sensitivity, Vector3.up) * transform.rotation;
            }
            _lastMouse = mouse;
        }
    }

    /// <summary>Unit editor colour palettes; the stand-in ships none.</summary>
    public class UnitEditorColorPalette : ScriptableObject
    {
        public ParentCatagories[] ColorPaletteParentCatagories = new ParentCatagories[0];

        [Serializable]
        public class ParentCatagories
        {
            public string name;
            public ColorPaletteCatagory[] colorPaletteCatagories = new ColorPaletteCatagory[0];
        }

        [Serializable]
        public class ColorPaletteCatagory
        {
            public string name;
            public ColorPaletteData[] Colors = new ColorPaletteData[0];
            public TeamColorPaletteData[] TeamColors = new TeamColorPaletteData[0];
        }
    }

    [Serializable]
    public class ColorPaletteData
    {
        public Material m_material;
    }

    [Serializable]
    public class TeamColorPaletteData
    {
        public Material m_materialRed;
        public Material m_materialBlue;
    }
}
