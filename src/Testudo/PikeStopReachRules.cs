/*
 * Chooses how close a soldier stops before the enemy: a stock pike stops at its native attack
 * distance less a buffer but never nearer than the ordinary reach (native 6, buffer 1, ordinary 2
 * give 5), and ShortestFrontReach keeps the smaller of two reaches.
 */
using System;

namespace Testudo
{
    internal static class PikeStopReachRules
    {
        internal static float FrontWeaponStopReach(
            bool stockPike,
            float nativeAttackDistance,
            float ordinaryStopReach,
            float pikeBuffer)
        {
            return !stockPike ? ordinaryStopReach :
                Math.Max(ordinaryStopReach, nativeAttackDistance - pikeBuffer);
        }

        internal static float ShortestFrontReach(float currentReach, float memberReach)
        {
            return Math.Min(currentReach, memberReach);
        }
    }
}
