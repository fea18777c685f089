using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using HarmonyLib;

namespace Testudo
{
    /// <summary>High-level shield pose assigned to a unit by its role and engagement situation.</summary>
    public enum ShieldPose
    {
        /// <summary>No Testudo-selected pose; vanilla and gear IK take over.</summary>
        Native,
        /// <summary>Still upright guard.</summary>
        Upright,
        /// <summary>Shell raised over the head.</summary>
        Overhead,
        /// <summary>Shield tilted toward a threat.</summary>
        Aimed,
        /// <summary>Motion-blended guard.</summary>
        Carry
    }
}
