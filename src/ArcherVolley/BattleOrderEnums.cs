/*
 * Enumerates the battle order modes, formation shapes and formation scheduling states that units
 * can be assigned.
 */
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    internal enum BattleOrderMode
    {
        Auto,
        Reform,
        Move,
        Attack,
        Hold,
        Broken
    }

    internal enum BattleFormationShape
    {
        Line,
        Column,
        Block
    }

    internal enum FormationStatus
    {
        Idle,
        Pending,
        Scheduled,
        Holding
    }

}
