using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley.Tests
{
    /// <summary>
    /// Starts the plug-in once per test run through the loader stand-in, as examples/Host does, with
    /// its settings file in a folder of its own, and gives each test a fresh battle in a new scene.
    /// </summary>
    internal static class PluginStart
    {
        private static ArcherVolleyPlugin _plugin;

        /// <summary>What the loader and the plug-in printed while the plug-in started.</summary>
        internal static string StartLog { get; private set; }

        internal static string ConfigFolder { get; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

        internal static ArcherVolleyPlugin Plugin
        {
            get
            {
                if (_plugin == null)
                {
                    // Each run starts from the defaults.
                    if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
                    Paths.ConfigPath = ConfigFolder;
                    TextWriter console = Console.Out;
                    var log = new StringWriter();
                    Console.SetOut(log);
                    try { _plugin = Chainloader.LoadPlugins(typeof(ArcherVolleyPlugin).Assembly).OfType<ArcherVolleyPlugin>().Single(); }
                    finally { Console.SetOut(console); }
                    StartLog = log.ToString();
                }
                return _plugin;
            }
        }

        /// <summary>
        /// A new scene with the game booted and in placement, and the plug-in started. A test that
        /// changes a setting puts it back.
        /// </summary>
        internal static void NewBattle()
        {
            _ = Plugin;
            StandInPlayerLoop.LoadScene("Battle");
            StandInGame.Boot();
            StandInGame.EnterPlacement();
            StandInPlayerLoop.Step();
        }

        /// <summary>Enters battle and lets the plug-in see it.</summary>
        internal static void StartBattle()
        {
            StandInGame.StartBattle();
            StandInPlayerLoop.Step();
        }

        /// <summary>Runs the battle for a while, the game attacking each frame as examples/Host does.</summary>
        internal static void Fight(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                StandInGame.AttackNearestEnemies();
                StandInPlayerLoop.Step();
            }
        }

        /// <summary>A key pressed in one frame and let go in the next.</summary>
        internal static void PressKey(KeyCode key)
        {
            StandInPlayerLoop.SetKey(key, true);
            StandInPlayerLoop.Step();
            StandInPlayerLoop.SetKey(key, false);
            StandInPlayerLoop.Step();
        }
    }
}
