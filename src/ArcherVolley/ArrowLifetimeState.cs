/*
 * Plain per-arrow records: the last world pose, the stick pose local to the struck object with the
 * impact time, the vanilla flight settings, and a root object.
 */
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley {
    internal sealed class ArrowLifetimeState {
        internal Vector3 LastWorldPosition,StickLocalPoint;
        internal Quaternion StickLocalRotation,LastWorldRotation;
        internal float ImpactTime;
        internal bool HasStickPose;
    }
    internal sealed class ArrowFlightState {
        internal float VanillaSeconds,VanillaExtraRandom;
        internal bool VanillaEnabled;
    }
    internal sealed class ArrowRootState { internal GameObject Root; }
}
