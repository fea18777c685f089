/*
 * Data records for archer formations: a stable id, team, members, an optional chosen arc root,
 * status and a command group id that defaults to -1. The live formation keeps members in a
 * HashSet, so a unit appears in it at most once.
 */
using System.Collections.Generic;
using Landfall.TABS;

namespace ArcherVolley
{
    // Deliberately holds only retained targets. Positions, facing and arrival tests are
    // recalculated from live units on every update.
    sealed class FormationSnapshot
    {
        internal int StableId;
        internal Team Team;
        internal IList<Unit> Members;
        internal bool HasChosenRoot;
        internal BallisticArcSolver.ArcRoot ChosenRoot;
        internal FormationStatus Status;
        internal int CommandGroupId = -1;
    }

    sealed class ArcherFormation
    {
        internal int StableId;
        internal Team Team;
        internal UnitBlueprint Blueprint;
        internal readonly HashSet<Unit> Members = new HashSet<Unit>();
        internal bool HasChosenRoot;
        internal BallisticArcSolver.ArcRoot ChosenRoot;
        internal FormationStatus Status;
        internal int CommandGroupId = -1;
    }
}
