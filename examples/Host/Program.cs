// The start: loads the plug-in from its assembly through the mod loader stand-in, as the loader
// does, then, as the game would, builds a battle from a units file in the game stand-in, enters
// placement, then battle, and advances frames, the game's part calling each unit's attack on its
// nearest enemy in range. At the end it prints one line per formation and per launched arrow.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using ArcherVolley;
using BepInEx.Bootstrap;
using Landfall.TABS;
using UnityEngine;

internal static class Program
{
    private sealed class LaunchedArrow
    {
        internal string Shooter;
        internal float Time;
        internal Vector3 Origin;
        internal Vector3 Velocity;
        internal MoveTransform Move;
    }

    private static int Main(string[] args)
    {
        string unitsFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "battle.txt");
        float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 15f;

        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ArcherVolley.dll")));
        StandInGame.Boot();
        StandInGame.EnterPlacement();
        foreach (string raw in File.ReadAllLines(unitsFile))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            StandInGame.SpawnUnit(f[0], (Team)Enum.Parse(typeof(Team), f[1]),
                new Vector3(Float(f[2]), Float(f[3]), Float(f[4])));
        }
        StandInPlayerLoop.Run(1f);
        StandInGame.StartBattle();

        var arrows = new Dictionary<MoveTransform, LaunchedArrow>();
        for (float t = 0f; t < seconds; t += 1f / 60f)
        {
            StandInGame.AttackNearestEnemies();
            StandInPlayerLoop.Step();
            foreach (MoveTransform move in UnityEngine.Object.FindObjectsOfType<MoveTransform>())
            {
                // The launch velocity is read once the game has set it up.
                if (arrows.TryGetValue(move, out LaunchedArrow seen))
                {
                    if (seen.Velocity == Vector3.zero) seen.Velocity = move.velocity;
                    continue;
                }
                TeamHolder holder = move.GetComponent<TeamHolder>();
                arrows[move] = new LaunchedArrow
                {
                    Shooter = holder != null && holder.spawner != null ? holder.spawner.name + " (" + holder.team + ")" : "?",
                    Time = t, Origin = move.transform.position, Velocity = move.velocity, Move = move
                };
            }
        }

        Console.WriteLine();
        Console.WriteLine("After " + seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s of battle:");
        foreach (BattleFormationView view in BattleOrders.GetViews())
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "formation {0}: {1} {2} {3}, width {4}, {5}/{6} alive, anchor ({7:0.0}, {8:0.0})",
                view.Id, view.Team, view.Shape, view.Order, view.Width, view.AliveCount, view.StartingStrength,
                view.Anchor.x, view.Anchor.z));
        int index = 0;
        foreach (LaunchedArrow arrow in arrows.Values)
        {
            Vector3 v = arrow.Velocity;
            float elevation = Mathf.Atan2(v.y, new Vector2(v.x, v.z).magnitude) * Mathf.Rad2Deg;
            string end = arrow.Move == null ? "gone" : string.Format(CultureInfo.InvariantCulture,
                "now at ({0:0.0}, {1:0.0}, {2:0.0})", arrow.Move.transform.position.x, arrow.Move.transform.position.y, arrow.Move.transform.position.z);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "arrow {0}: {1} at {2:0.00} s from ({3:0.0}, {4:0.0}, {5:0.0}), {6:0.0} m/s at {7:0.0} deg, {8}",
                ++index, arrow.Shooter, arrow.Time, arrow.Origin.x, arrow.Origin.y, arrow.Origin.z, v.magnitude, elevation, end));
        }
        return 0;
    }

    private static float Float(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
