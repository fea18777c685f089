using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace ArcherVolley
{
    /// <summary>
    /// Holds a restore marker, a suppression flag and two team-hit flags for native projectile hits.
    /// </summary>
    internal struct NativeHitFlagRestore
    {
        internal bool Restore;
        internal bool Suppressed;
        internal bool IgnoreTeamMates;
        internal bool AlwaysHitTeamMates;
    }
}
