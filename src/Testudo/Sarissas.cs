/*
 * Declares data shapes for hoplite threat responses and sarissa contact handling. It has a
 * three-way response enum and byte-sized relief reasons that can combine. It also has a tangle
 * action that sends a helper toward a partner with a lift angle, and a per-member snapshot of slot
 * and state flags.
 */
using Landfall.TABS;
using Landfall.TABS.AI;
using System;
using System.Reflection;
using UnityEngine;
using Character = Landfall.TABS.Unit;

namespace Testudo
{
    internal enum HopliteThreatResponse
    {
        None,
        Aim,
        Overhead
    }

    /// <summary>Why a sarissa must be eased off the ground this frame.</summary>
    [Flags]
    internal enum SarissaContactReliefReason : byte
    {
        /// <summary>
        /// Each reason is its own bit, so Assembly together with Formation gives 5, and None is
        /// zero.
        /// </summary>
        None = 0,
        Assembly = 1 << 0,
        Return = 1 << 1,
        Formation = 1 << 2,
    }

    /// <summary>One rule-approved solo stand directing its helper toward one contacted partner.</summary>
    internal struct SarissaTangleAction
    {
        internal Character Helper;
        internal Character Partner;
        internal float LiftAngle;
    }

    /// <summary>Runtime snapshot admitted to one phalanx contact component.</summary>
    internal struct SarissaTangleMember
    {
        internal Character Unit;
        internal int SlotId;
        internal bool IsFighting;
        internal bool IsReturning;
        internal bool IsLiftEligible;
    }

}
