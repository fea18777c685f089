/*
 * A mutable state record for one formation: strength and losses feed the derived morale, while
 * order, shape, spacing, anchor and the optional deployment bounds describe placement, and the
 * target fields hold the current attack target.
 */
using Landfall.TABS;
using System.Collections.Generic;
using UnityEngine;

namespace ArcherVolley
{
    internal sealed class BattleFormationView
    {
        internal float Morale
        {
            // Fraction of starting strength not yet dead; a strength of 20 with 5 deaths gives
            // 0.75, and a strength of zero yields 0 instead of dividing by zero.
            get { return StartingStrength > 0 ? Mathf.Clamp01(1f - (float)Deaths / StartingStrength) : 0f; }
        }
        internal int Id;
        internal Team Team;
        internal int StartingStrength;
        internal int AliveCount;
        internal int Deaths;
        internal bool Broken;
        internal BattleOrderMode Order;
        internal BattleFormationShape Shape;
        internal int Width;
        internal float Spacing;
        internal float DepthSpacing;
        internal bool UseDepthSpacing;
        internal Vector3 Anchor;
        internal Vector3 Destination;
        internal Vector3 Facing;
        internal bool HasDeploymentBounds;
        internal Vector3 DeploymentBoundsCenter;
        internal float DeploymentMinSide;
        internal float DeploymentMaxSide;
        internal float DeploymentMinFront;
        internal float DeploymentMaxFront;
        internal int TargetFormationId = -1;
        internal Unit Target;
        internal IList<Unit> Members;
    }
}
