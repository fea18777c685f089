/*
 * Pure predicates for battle orders: the close-combat range check, the 70% loss break rule, death
 * confirmation, and whether an attack order forces a target.
 */
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    internal static class BattleOrderRules
    {
        private const float CloseCombatDistance = 2.5f;

        internal static bool IsInCloseCombat(float horizontalDistance)
        {
            return !float.IsNaN(horizontalDistance) && !float.IsInfinity(horizontalDistance) && horizontalDistance >= 0f && horizontalDistance <= CloseCombatDistance;
        }

        internal static bool ShouldBreak(int startingStrength, int deaths)
        {
            // Compares deaths times 10 against strength times 7 as long values, so large counts
            // cannot overflow; a strength of 10 breaks at 7 deaths (70 >= 70), not at 6.
            return startingStrength > 0 && deaths > 0 && deaths * 10L >= (long)startingStrength * 7L;
        }

        internal static bool IsConfirmedDeath(bool active, bool unitDead, bool dataDead)
        {
            return unitDead || dataDead;
        }

        internal static bool ShouldUseForcedTarget(bool attackOrder, bool broken, bool targetAlive, bool enemy)
        {
            return attackOrder && !broken && targetAlive && enemy;
        }
    }
}
