/*
 * Records an arrow's shooter id, team and launch origin, with flags telling whether team and
 * origin are set.
 */
using UnityEngine;
using Landfall.TABS;

namespace ArcherVolley
{
    internal sealed class ArcherArrowOwner
    {
        internal int ShooterInstanceId;
        internal Team Team;
        internal bool HasTeam;
        internal Vector3 LaunchOrigin;
        internal bool HasLaunchOrigin;
    }
}
