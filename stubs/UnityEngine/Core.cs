// Plain stand-in for the Unity engine's time, application, screen, debug and scene services, written from the plug-in's callers.
using System;

namespace UnityEngine
{
    /// <summary>Set by StandInPlayerLoop.Step; inside FixedUpdate deltaTime and time report the fixed step, as the engine does.</summary>
    public static class Time
    {
        internal static float s_Time, s_DeltaTime, s_FixedTime;
        internal static bool s_InFixedStep;

        public static float time => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float fixedTime => s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            s_DeltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            s_Time += s_DeltaTime;
        }
    }

    public static class Application
    {
        /// <summary>Changed by StandInPlayerLoop.SetFocus.</summary>
        public static bool isFocused { get; internal set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// These stay at 1920 by 1080 unless the host changes them; Unity reports the real screen
        /// or window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    /// <summary>Writes to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        readonly string m_Name;
        internal Scene(int handle, string name) { m_Handle = handle; m_Name = name; }
        public int handle => m_Handle;
        public string name => m_Name;
        public bool IsValid() => m_Handle != 0;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    /// <summary>The active scene is the one StandInPlayerLoop.LoadScene set last (at first "Untitled").</summary>
    public static class SceneManager
    {
        internal static readonly Scene s_DontDestroyOnLoad = new Scene(-1, "DontDestroyOnLoad");
        internal static Scene s_Active = new Scene(1, "Untitled");

        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => s_Active;

        internal static void SetActive(Scene next, Scene previous)
        {
            s_Active = next;
            activeSceneChanged?.Invoke(previous, next);
        }
    }
}
