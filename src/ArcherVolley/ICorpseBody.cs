using Landfall.TABS;
using HarmonyLib;
using UnityEngine;

namespace ArcherVolley
{
    /// <summary>
    /// Exposes a corpse's rigidbody velocities, kinematic flag and constraints through settable
    /// properties.
    /// </summary>
    internal interface ICorpseBody
    {
        Vector3 Velocity { get; set; }
        Vector3 AngularVelocity { get; set; }
        bool IsKinematic { get; set; }
        RigidbodyConstraints Constraints { get; set; }
    }

}
