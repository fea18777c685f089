/*
 * Picks at most one re-slotting move per call for soldiers on a grid formation. TryPlan copies the
 * given actors and slots into static lookup tables and links each slot to its four grid
 * neighbours. It then runs four searches in a fixed order: direct vacancy, adjacent swap, vacancy
 * chain and occupied rotation. Each search builds candidate Plans and hands them to Consider,
 * which keeps the single best by entrant savings, then longest single walk, then total squared
 * walk, then a fixed key order. All working state is static and reset per call, so calls must not
 * overlap, and a pass counter rotates which entrants get searched from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Testudo
{
    // Bounded OR-Ops assignment reoptimizer plus N-move vacancy flow for Realistic in-engagement re-slotting.
    internal static class DynamicFormationSlots
    {
        /// <summary>
        /// Labels which search produced a Plan; the ranking in Consider never looks at it.
        /// </summary>
        internal enum PlanKind
        {
            Swap = 0,
            Vacancy = 1,
            VacancyChain = 2,
            Rotation = 3
        }

        /// <summary>
        /// One soldier as seen by the planner, which only reads these fields and never writes them
        /// back.
        /// </summary>
        internal sealed class Actor
        {
            internal int Key;
            internal int Team;
            internal int GroupId;
            internal Vector3 Position;
            /// <summary>
            /// -1 means the actor holds no slot, which makes it an entrant for the vacancy and
            /// chain searches.
            /// </summary>
            internal int SlotId = -1;
            /// <summary>
            /// Slot whose squared distance is charged as the before-cost of vacancy and chain
            /// moves; -1 or an id not among the accepted slots means none.
            /// </summary>
            internal int PreferredSlotId = -1;
            /// <summary>
            /// An actor takes part only when Eligible, CanMove and CanReassign are all true.
            /// </summary>
            internal bool Eligible;
            internal bool CanMove;
            internal bool CanReassign;
        }

        internal sealed class Slot
        {
            internal int Id;
            internal int Team;
            internal int GroupId;
            internal int Row;
            internal int Column;
            internal Vector3 Position;
            /// <summary>
            /// Key of the actor standing here, or any negative value for a vacancy; an owner only
            /// counts as holding the slot when its own SlotId points back to this Id.
            /// </summary>
            internal int OwnerKey = -1;
        }

        /// <summary>
        /// One candidate move: SlotByActorKey maps each actor that changes place to its new slot
        /// id, and the other fields carry the numbers Consider ranks by.
        /// </summary>
        internal sealed class Plan
        {
            internal PlanKind Kind;
            internal readonly Dictionary<int, int> SlotByActorKey = new Dictionary<int, int>();
            /// <summary>
            /// Longest single walk any moved actor must make; every search rejects plans where this
            /// exceeds the travel limit given to TryPlan.
            /// </summary>
            internal float MaxTravel;
            /// <summary>
            /// Sum of squared walks after the move; every plan built here sets it equal to
            /// CostAfter.
            /// </summary>
            internal float TotalTravelSquared;
            internal float CostBefore;
            internal float CostAfter;
            /// <summary>
            /// Distance spared for the key actor (the entrant, or the worse-off of two swapped
            /// actors); the first ranking key in Consider.
            /// </summary>
            internal float EntrantSavings;
        }

        /// <summary>
        /// Upper bound on Path length in the chain and rotation searches; also sizes the per-depth
        /// neighbour buffers.
        /// </summary>
        private const int MaxChainLength = 20;
        /// <summary>
        /// Total recursive expansions shared by the chain and rotation searches in one TryPlan
        /// call, so rotations only get what the chain search leaves.
        /// </summary>
        private const int ChainExpansionBudget = 1200;
        /// <summary>
        /// At most this many entrants are searched per pass, starting at an offset that rotates
        /// between calls.
        /// </summary>
        private const int MaxActionableEntrants = 4;
        /// <summary>
        /// Rotation searches try only this many nearest start slots per entrant.
        /// </summary>
        private const int MaxCandidateStartsPerEntrant = 4;
        /// <summary>
        /// A move must cut squared cost by more than this to count as an improvement; also the tie
        /// width for total squared travel in Consider.
        /// </summary>
        private const float ImprovementEpsilon = 0.0025f;
        /// <summary>
        /// Smallest saving a swap or rotation must give its key actor; rotation entrants nearer
        /// than this to their own slot are skipped entirely.
        /// </summary>
        private const float MinimumEntrantSavings = 0.45f;

        /// <summary>
        /// Actors by Key, keeping the first actor per key in ascending key order; rebuilt every
        /// call.
        /// </summary>
        private static readonly Dictionary<int, Actor> ActorByKey = new Dictionary<int, Actor>();
        private static readonly Dictionary<int, Slot> SlotById = new Dictionary<int, Slot>();
        /// <summary>
        /// Owner key to the lowest-id slot whose OwnerKey names that accepted actor.
        /// </summary>
        private static readonly Dictionary<int, Slot> OccupiedByActor = new Dictionary<int, Slot>();
        /// <summary>
        /// Accepted slots in ascending Id; every search walks this list so results do not depend on
        /// input order.
        /// </summary>
        private static readonly List<Slot> OrderedSlots = new List<Slot>();
        /// <summary>
        /// Slot lookup by team, group, row and column; a later slot with the same seat replaces an
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<SeatKey, Slot> SlotBySeat = new Dictionary<SeatKey, Slot>();
        /// <summary>
        /// Slot id to its up-to-four same-group grid neighbours, sorted by row, column and id.
        /// </summary>
        private static readonly Dictionary<int, List<Slot>> NeighborsBySlot = new Dictionary<int, List<Slot>>();
        /// <summary>
        /// Entrant list reused by three searches; each one clears and refills it.
        /// </summary>
        private static readonly List<Actor> EntrantScratch = new List<Actor>();
        private static readonly List<Slot> StartScratch = new List<Slot>();
        /// <summary>
        /// Current route of the depth-first chain or rotation search; Path and PathIds are pushed
        /// and popped together so no slot appears twice.
        /// </summary>
        private static readonly List<Slot> Path = new List<Slot>();
        /// <summary>
        /// One neighbour list per recursion depth, so a deeper ExploreRotation call does not clear
        /// the list its caller is still iterating.
        /// </summary>
        private static readonly List<Slot>[] RotationNeighbors = CreateNeighborBuffers();
        private static readonly HashSet<int> PathIds = new HashSet<int>();
        /// <summary>
        /// Best plan found so far in the current call, or null.
        /// </summary>
        private static Plan _best;
        private static float _maxMemberTravel;
        private static int _searchExpansions;
        /// <summary>
        /// Rotates the starting entrant; unlike the other state it survives across TryPlan calls.
        /// </summary>
        private static int _selectionPass;

        /// <summary>
        /// Returns true with the single best move, or false when either list is null, the travel
        /// limit is not a positive finite number, or no search finds an acceptable move.
        /// </summary>
        internal static bool TryPlan(IList<Actor> actors, IList<Slot> slots, float maxMemberTravel, out Plan plan)
        {
            plan = null;
            if (actors == null || slots == null || maxMemberTravel <= 0f ||
                float.IsNaN(maxMemberTravel) || float.IsInfinity(maxMemberTravel))
            {
                return false;
            }

            // Every search below reads these tables, so the reset must come first.
            ActorByKey.Clear();
            SlotById.Clear();
            OccupiedByActor.Clear();
            OrderedSlots.Clear();
            SlotBySeat.Clear();
            NeighborsBySlot.Clear();
            EntrantScratch.Clear();
            StartScratch.Clear();
            _best = null;
            _maxMemberTravel = maxMemberTravel;
            _searchExpansions = 0;

            // Sorting by key makes duplicate handling and search order deterministic: the first
            // actor with a given key wins, nulls sort last and are skipped, and actors at
            // non-finite positions are dropped.
            foreach (Actor actor in actors.OrderBy(item => item == null ? int.MaxValue : item.Key))
            {
                if (actor == null || !Finite(actor.Position) || ActorByKey.ContainsKey(actor.Key))
                {
                    continue;
                }
                ActorByKey.Add(actor.Key, actor);
            }
            // Slots are filtered the same way by Id; a slot's owner is recorded only if that actor
            // was accepted above.
            foreach (Slot slot in slots.OrderBy(item => item == null ? int.MaxValue : item.Id))
            {
                if (slot == null || !Finite(slot.Position) || SlotById.ContainsKey(slot.Id))
                {
                    continue;
                }
                SlotById.Add(slot.Id, slot);
                OrderedSlots.Add(slot);
                if (slot.OwnerKey >= 0 && ActorByKey.ContainsKey(slot.OwnerKey) &&
                    !OccupiedByActor.ContainsKey(slot.OwnerKey))
                {
                    OccupiedByActor.Add(slot.OwnerKey, slot);
                }
                SlotBySeat[new SeatKey(slot.Team, slot.GroupId, slot.Row, slot.Column)] = slot;
            }
            // Neighbour lookup needs SlotBySeat complete, so this runs after every slot is loaded.
            BuildNeighbors();

            // Consider replaces the best only when a candidate is strictly better, so when two
            // plans tie even on assignment order this sequence decides which one survives.
            TryVacantAssignments();
            TryOccupiedSwaps();
            TryVacancyChains();          // bounded Or-opt along an adjacent vacancy route.
            TryOccupiedRotations();      // bounded chain that ends the entrant's old slot.

            // Example: with 5 actors the counter cycles 0 to 4, and each search takes it modulo
            // its own entrant count to pick where to start.
            _selectionPass = ActorByKey.Count == 0 ? 0 : (_selectionPass + 1) % ActorByKey.Count;
            plan = _best;
            return plan != null;
        }

        /// <summary>
        /// Offers every single move of a slotless entrant into a vacant slot of its own team and
        /// group within the travel limit.
        /// </summary>
        private static void TryVacantAssignments()
        {
            EntrantScratch.Clear();
            // Entrants are slotless actors that can participate and have at least one vacancy in
            // their group.
            foreach (Actor actor in ActorByKey.Values)
            {
                if (CanParticipate(actor) && actor.SlotId < 0 && OrderedSlots.Any(slot =>
                    slot.OwnerKey < 0 && SameGroup(actor, slot)))
                {
                    EntrantScratch.Add(actor);
                }
            }
            // CompareEntrants gives slotless actors cost 0, so here the order is plain ascending
            // Key.
            EntrantScratch.Sort(CompareEntrants);
            int count = Math.Min(MaxActionableEntrants, EntrantScratch.Count);
            // Example: 6 entrants and pass 7 start at index 1 and, capped at four, take indices 1
            // to 4.
            int start = EntrantScratch.Count == 0 ? 0 : _selectionPass % EntrantScratch.Count;

            for (int n = 0; n < count; n++)
            {
                Actor entrant = EntrantScratch[(start + n) % EntrantScratch.Count];
                foreach (Slot vacancy in OrderedSlots)
                {
                    if (vacancy.OwnerKey >= 0 || !SameGroup(entrant, vacancy))
                    {
                        continue;
                    }
                    float travel = Distance(entrant.Position, vacancy.Position);
                    if (travel > _maxMemberTravel)
                    {
                        continue;
                    }
                    float before = PreferredSquareDistance(entrant);
                    float after = travel * travel;
                    bool hasPreferred = entrant.PreferredSlotId >= 0 && SlotById.ContainsKey(entrant.PreferredSlotId);
                    // With a preferred slot the vacancy must beat it by more than
                    // ImprovementEpsilon in squared terms; without one any vacancy in range
                    // qualifies.
                    if (hasPreferred && after + ImprovementEpsilon >= before)
                    {
                        continue;
                    }
                    // Without an old/new slot there is no lost seat for this entrant to save.  Its gain is the physical expected
                    // deployment time avoided compared with waiting for the maximum member displacement to be paid.
                    float savings = hasPreferred ? Mathf.Sqrt(before) - travel : _maxMemberTravel;
                    // Example: preferred slot 5 away and vacancy 2 away give CostBefore 25,
                    // CostAfter 4 and savings 3; with no preferred slot every such move gets
                    // savings equal to the travel limit, so they tie and are ranked by travel.
                    Offer(new Plan
                    {
                        Kind = PlanKind.Vacancy,
                        MaxTravel = travel,
                        TotalTravelSquared = after,
                        CostBefore = hasPreferred ? before : _maxMemberTravel * _maxMemberTravel,
                        CostAfter = after,
                        EntrantSavings = savings
                    }, entrant.Key, vacancy.Id);
                }
            }
        }

        /// <summary>
        /// Tries swapping the owners of each pair of grid-adjacent slots; the Id comparison visits
        /// each pair once, and both owners must truly hold their slots.
        /// </summary>
        private static void TryOccupiedSwaps()
        {
            foreach (Slot firstSlot in OrderedSlots)
            {
                Actor first;
                if (firstSlot.OwnerKey < 0 || !ActorByKey.TryGetValue(firstSlot.OwnerKey, out first) ||
                    !CanOccupy(first, firstSlot) || !NeighborsBySlot.TryGetValue(firstSlot.Id, out var adjacent))
                {
                    continue;
                }
                foreach (Slot secondSlot in adjacent)
                {
                    Actor second;
                    if (secondSlot.Id <= firstSlot.Id || secondSlot.OwnerKey < 0 ||
                        !ActorByKey.TryGetValue(secondSlot.OwnerKey, out second) ||
                        !CanOccupy(second, secondSlot) || !SameGroup(firstSlot, secondSlot) ||
                        first.Key == second.Key)
                    {
                        continue;
                    }

                    // All four values are straight ground-plane distances; before and after square
                    // them.
                    float firstBefore = Distance(first.Position, firstSlot.Position);
                    float secondBefore = Distance(second.Position, secondSlot.Position);
                    float firstAfter = Distance(first.Position, secondSlot.Position);
                    float secondAfter = Distance(second.Position, firstSlot.Position);
                    float before = firstBefore * firstBefore + secondBefore * secondBefore;
                    float after = firstAfter * firstAfter + secondAfter * secondAfter;
                    float maximum = Mathf.Max(firstAfter, secondAfter);
                    float firstSaving = firstBefore - firstAfter;
                    float secondSaving = secondBefore - secondAfter;
                    // The move is scored by the smaller of the two savings, so both soldiers must
                    // gain.
                    float entrantSaving = Mathf.Min(firstSaving, secondSaving);
                    // Example: first stands 2.0 from its slot and 0.5 from the other, second 1.5
                    // and 0.8; savings are 1.5 and 0.7, the key saving 0.7 passes 0.45, squared
                    // cost falls from 6.25 to 0.89 and MaxTravel is 0.8.
                    if (maximum > _maxMemberTravel || after + ImprovementEpsilon >= before ||
                        firstSaving < 0.05f ||
                        secondSaving < 0.05f ||
                        entrantSaving < MinimumEntrantSavings)
                    {
                        continue;
                    }

                    Consider(new Plan
                    {
                        Kind = PlanKind.Swap,
                        MaxTravel = maximum,
                        TotalTravelSquared = after,
                        CostBefore = before,
                        CostAfter = after,
                        EntrantSavings = entrantSaving,
                        SlotByActorKey =
                        {
                            [first.Key] = secondSlot.Id,
                            [second.Key] = firstSlot.Id
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Searches shift chains: the entrant steps into a nearby slot, each displaced owner steps
        /// into the next adjacent slot, and the chain ends in a vacancy.
        /// </summary>
        private static void TryVacancyChains()
        {
            EntrantScratch.Clear();
            foreach (Actor actor in ActorByKey.Values)
            {
                if (CanParticipate(actor) && actor.SlotId < 0 && OrderedSlots.Any(slot =>
                    slot.OwnerKey < 0 && SameGroup(actor, slot)))
                {
                    EntrantScratch.Add(actor);
                }
            }
            EntrantScratch.Sort(CompareEntrants);
            int count = Math.Min(MaxActionableEntrants, EntrantScratch.Count);
            int start = EntrantScratch.Count == 0 ? 0 : _selectionPass % EntrantScratch.Count;

            // The budget is checked here and inside the loop so a large formation ends the search
            // early instead of finishing every entrant.
            for (int n = 0; n < count && _searchExpansions < ChainExpansionBudget; n++)
            {
                Actor entrant = EntrantScratch[(start + n) % EntrantScratch.Count];
                // Any same-group slot within reach can be the first link; a lone vacant first slot
                // is left to the direct vacancy search, since EvaluateChain needs two slots.
                foreach (Slot tail in OrderedSlots)
                {
                    if (_searchExpansions >= ChainExpansionBudget)
                    {
                        break;
                    }
                    if (!SameGroup(entrant, tail) || Distance(entrant.Position, tail.Position) > _maxMemberTravel)
                    {
                        continue;
                    }
                    Path.Clear();
                    PathIds.Clear();
                    Path.Add(tail);
                    PathIds.Add(tail.Id);
                    ExploreChain(entrant, tail);
                }
            }
        }

        /// <summary>
        /// Searches closed cycles for actors that hold a slot but stand at least
        /// MinimumEntrantSavings from it: the actor takes a nearer slot, each owner along the cycle
        /// moves one step on, and the last one fills the actor's old slot.
        /// </summary>
        private static void TryOccupiedRotations()
        {
            EntrantScratch.Clear();
            foreach (Actor actor in ActorByKey.Values)
            {
                Slot own;
                if (!CanParticipate(actor) || actor.SlotId < 0 || !SlotById.TryGetValue(actor.SlotId, out own) ||
                    own.OwnerKey != actor.Key || !CanOccupy(actor, own) ||
                    Distance(actor.Position, own.Position) < MinimumEntrantSavings)
                {
                    continue;
                }
                EntrantScratch.Add(actor);
            }
            // These entrants have slots, so the farthest from its own slot is searched first, ties
            // broken by Key.
            EntrantScratch.Sort(CompareEntrants);
            int count = Math.Min(MaxActionableEntrants, EntrantScratch.Count);
            int start = EntrantScratch.Count == 0 ? 0 : _selectionPass % EntrantScratch.Count;
            for (int n = 0; n < count && _searchExpansions < ChainExpansionBudget; n++)
            {
                Actor entrant = EntrantScratch[(start + n) % EntrantScratch.Count];
                Slot source = SlotById[entrant.SlotId];
                StartScratch.Clear();
                foreach (Slot slot in OrderedSlots)
                {
                    if (slot.Id == source.Id || !SameGroup(entrant, slot) ||
                        Distance(entrant.Position, slot.Position) > _maxMemberTravel)
                    {
                        continue;
                    }
                    StartScratch.Add(slot);
                }
                // Nearest start slots first, then row, column and id, so the cap of
                // MaxCandidateStartsPerEntrant keeps the closest ones.
                StartScratch.Sort((left, right) =>
                {
                    int result = SquareDistance(entrant.Position, left.Position)
                        .CompareTo(SquareDistance(entrant.Position, right.Position));
                    if (result != 0) return result;
                    result = left.Row.CompareTo(right.Row); if (result != 0) return result;
                    result = left.Column.CompareTo(right.Column);
                    return result == 0 ? left.Id.CompareTo(right.Id) : result;
                });
                int candidateCount = Math.Min(MaxCandidateStartsPerEntrant, StartScratch.Count);
                for (int candidateIndex = 0; candidateIndex < candidateCount && _searchExpansions < ChainExpansionBudget; candidateIndex++)
                {
                    Slot first = StartScratch[candidateIndex];
                    Path.Clear();
                    PathIds.Clear();
                    Path.Add(first);
                    PathIds.Add(first.Id);
                    ExploreRotation(entrant, source);
                }
            }
        }

        /// <summary>
        /// Depth-first walk from Path[0] through owned neighbour slots until it reaches source;
        /// each call spends one unit of the shared budget.
        /// </summary>
        private static void ExploreRotation(Actor entrant, Slot source)
        {
            if (_searchExpansions++ >= ChainExpansionBudget || Path.Count > MaxChainLength)
            {
                return;
            }
            Slot tail = Path[Path.Count - 1];
            // Reaching source closes the cycle; three slots are the minimum: Path[0], one middle
            // slot and source.
            if (tail.Id == source.Id)
            {
                if (Path.Count >= 3)
                {
                    EvaluateRotation(entrant);
                }
                return;
            }
            // Path.Count is at most MaxChainLength + 1 here and the array holds MaxChainLength + 2
            // buffers, so each depth gets its own list.
            var next = RotationNeighbors[Math.Min(Path.Count, RotationNeighbors.Length - 1)];
            next.Clear();
            if (!NeighborsBySlot.TryGetValue(tail.Id, out var pathNeighbors))
            {
                return;
            }
            foreach (Slot slot in pathNeighbors)
            {
                if (!PathIds.Contains(slot.Id))
                {
                    next.Add(slot);
                }
            }
            // Neighbours nearer to source are tried first, steering the walk back toward the
            // entrant's old slot before the budget runs out.
            next.Sort((left, right) =>
            {
                int result = SquareDistance(left.Position, source.Position)
                    .CompareTo(SquareDistance(right.Position, source.Position));
                if (result != 0) return result;
                result = left.Row.CompareTo(right.Row); if (result != 0) return result;
                result = left.Column.CompareTo(right.Column);
                return result == 0 ? left.Id.CompareTo(right.Id) : result;
            });
            foreach (Slot slot in next)
            {
                Actor currentOwner;
                // Only slots whose owner truly holds them are followed; source qualifies because
                // the entrant was required to hold it.
                if (slot.OwnerKey < 0 || !ActorByKey.TryGetValue(slot.OwnerKey, out currentOwner) ||
                    !CanOccupy(currentOwner, slot))
                {
                    continue;
                }
                Path.Add(slot);
                PathIds.Add(slot.Id);
                ExploreRotation(entrant, source);
                // Undo the step so Path and PathIds match the caller's depth again.
                PathIds.Remove(slot.Id);
                Path.RemoveAt(Path.Count - 1);
                if (_searchExpansions >= ChainExpansionBudget)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Turns a closed Path into a plan: the entrant goes to Path[0], the owner of each Path[i]
        /// goes to Path[i + 1], and the owner of the slot before source goes into source.
        /// </summary>
        private static void EvaluateRotation(Actor entrant)
        {
            Plan candidate = new Plan { Kind = PlanKind.Rotation };
            candidate.SlotByActorKey[entrant.Key] = Path[0].Id;
            float beforeDistanceSquared = 0f;
            float afterDistanceSquared = 0f;
            float entrantBefore = Distance(entrant.Position, Path[Path.Count - 1].Position);
            float entrantAfter = Distance(entrant.Position, Path[0].Position);
            // entrantBefore is the distance to source and entrantAfter the distance to Path[0];
            // e.g. 3.0 and 1.0 give a saving of 2.0.
            float entrantSaving = entrantBefore - entrantAfter;
            if (entrantSaving < MinimumEntrantSavings || entrantAfter > _maxMemberTravel)
            {
                return;
            }
            candidate.MaxTravel = entrantAfter;
            // The entrant's cost is its squared distance to source before the move and to Path[0]
            // after.
            afterDistanceSquared += entrantAfter * entrantAfter;
            beforeDistanceSquared += entrantBefore * entrantBefore;
            for (int i = 0; i < Path.Count - 1; i++)
            {
                Slot from = Path[i];
                Slot to = Path[i + 1];
                Actor actor;
                // Rejects a link whose slot has no holder among the accepted actors or whose
                // holder already appears in the plan.
                if (!ActorByKey.TryGetValue(from.OwnerKey, out actor) || !CanOccupy(actor, from) ||
                    candidate.SlotByActorKey.ContainsKey(actor.Key))
                {
                    return;
                }
                float before = Distance(actor.Position, from.Position);
                float after = Distance(actor.Position, to.Position);
                if (after > _maxMemberTravel)
                {
                    return;
                }
                candidate.SlotByActorKey[actor.Key] = to.Id;
                candidate.MaxTravel = Mathf.Max(candidate.MaxTravel, after);
                beforeDistanceSquared += before * before;
                afterDistanceSquared += after * after;
            }
            // The whole cycle must lower total squared distance by more than ImprovementEpsilon.
            if (afterDistanceSquared + ImprovementEpsilon >= beforeDistanceSquared)
            {
                return;
            }
            candidate.EntrantSavings = entrantSaving;
            candidate.TotalTravelSquared = afterDistanceSquared;
            candidate.CostBefore = beforeDistanceSquared;
            candidate.CostAfter = afterDistanceSquared;
            Consider(candidate);
        }

        /// <summary>
        /// Depth-first walk from the entrant's first slot through owned neighbour slots until it
        /// meets a vacancy, which ends the chain.
        /// </summary>
        private static void ExploreChain(Actor entrant, Slot tail)
        {
            if (_searchExpansions++ >= ChainExpansionBudget)
            {
                return;
            }
            if (Path.Count > MaxChainLength)
            {
                return;
            }
            // A vacant tail ends this branch whether or not EvaluateChain accepts it.
            if (tail.OwnerKey < 0)
            {
                EvaluateChain(entrant);
                return;
            }
            Actor owner;
            // The chain continues only through a slot whose owner truly holds it, since that owner
            // is the one who must move on.
            if (!ActorByKey.TryGetValue(tail.OwnerKey, out owner) || !CanOccupy(owner, tail) ||
                !NeighborsBySlot.TryGetValue(tail.Id, out var neighbours))
            {
                return;
            }
            foreach (Slot neighbour in neighbours)
            {
                if (PathIds.Contains(neighbour.Id))
                {
                    continue;
                }
                Path.Add(neighbour);
                PathIds.Add(neighbour.Id);
                ExploreChain(entrant, neighbour);
                PathIds.Remove(neighbour.Id);
                Path.RemoveAt(Path.Count - 1);
                if (_searchExpansions >= ChainExpansionBudget)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Scores the current chain: the entrant moves into Path[0] and each owner of Path[i] moves
        /// to Path[i + 1], with the last slot vacant.
        /// </summary>
        private static void EvaluateChain(Actor entrant)
        {
            // A single vacant slot is a plain vacancy move, already offered by
            // TryVacantAssignments.
            if (Path.Count < 2)
            {
                return;
            }
            Plan candidate = new Plan { Kind = PlanKind.VacancyChain };
            // before collects every mover's current squared cost, starting with the entrant's
            // squared distance to its preferred slot.
            float before = PreferredSquareDistance(entrant);
            if (entrant.PreferredSlotId < 0 || !SlotById.ContainsKey(entrant.PreferredSlotId))
            {
                // The new unit has no standing seat whose loss must be charged against its travel.
                before = _maxMemberTravel * _maxMemberTravel;
            }
            candidate.SlotByActorKey[entrant.Key] = Path[0].Id;
            float firstTravel = Distance(entrant.Position, Path[0].Position);
            if (firstTravel > _maxMemberTravel)
            {
                return;
            }
            candidate.MaxTravel = firstTravel;
            float after = firstTravel * firstTravel;
            for (int index = 0; index < Path.Count - 1; index++)
            {
                Slot from = Path[index];
                Slot to = Path[index + 1];
                Actor actor;
                if (!ActorByKey.TryGetValue(from.OwnerKey, out actor) || !CanOccupy(actor, from) ||
                    candidate.SlotByActorKey.ContainsKey(actor.Key))
                {
                    return;
                }
                float travel = Distance(actor.Position, to.Position);
                if (travel > _maxMemberTravel)
                {
                    return;
                }
                candidate.SlotByActorKey[actor.Key] = to.Id;
                candidate.MaxTravel = Mathf.Max(candidate.MaxTravel, travel);
                after += travel * travel;
                // Example: entrant 4 from its preferred slot and 1 from Path[0], one mover 2 from
                // its slot and 1.5 from the vacancy; before is 16 + 4 = 20 and after is 1 + 2.25 =
                // 3.25.
                before += Distance(actor.Position, from.Position) * Distance(actor.Position, from.Position);
            }
            candidate.TotalTravelSquared = after;
            candidate.CostBefore = before;
            candidate.CostAfter = after;
            // Savings follow TryVacantAssignments; in the example above 4 - 1 = 3.
            candidate.EntrantSavings = entrant.PreferredSlotId >= 0 && SlotById.ContainsKey(entrant.PreferredSlotId)
                ? Mathf.Sqrt(PreferredSquareDistance(entrant)) - firstTravel
                : _maxMemberTravel;
            // 2-opt (swap) and Or-opt (chain) share a lexicographic objective but remain reported as distinct moves.
            if (entrant.PreferredSlotId >= 0 && after + ImprovementEpsilon >= before)
            {
                return;
            }
            // Reached either when PreferredSlotId is negative, with no cost test at all, or when
            // squared cost falls by more than ImprovementEpsilon.
            Consider(candidate);
        }

        /// <summary>
        /// Records the one actor move on the plan and passes it to Consider; used by the direct
        /// vacancy search.
        /// </summary>
        private static void Offer(Plan candidate, int actorKey, int slotId)
        {
            candidate.SlotByActorKey[actorKey] = slotId;
            Consider(candidate);
        }

        /// <summary>
        /// Keeps the best plan by larger EntrantSavings unless within 0.05, then smaller MaxTravel
        /// unless within 0.001, then smaller TotalTravelSquared unless within ImprovementEpsilon,
        /// then the lower assignment order; e.g. savings 1.00 and 0.97 tie, so a MaxTravel of 1.2
        /// beats 1.5.
        /// </summary>
        private static void Consider(Plan candidate)
        {
            if (_best == null || candidate.EntrantSavings > _best.EntrantSavings + 0.05f ||
                (Mathf.Abs(candidate.EntrantSavings - _best.EntrantSavings) <= 0.05f &&
                 (candidate.MaxTravel < _best.MaxTravel - 0.001f ||
                  (Mathf.Abs(candidate.MaxTravel - _best.MaxTravel) <= 0.001f &&
                   (candidate.TotalTravelSquared < _best.TotalTravelSquared - ImprovementEpsilon ||
                    (Mathf.Abs(candidate.TotalTravelSquared - _best.TotalTravelSquared) <= ImprovementEpsilon &&
                     CompareAssignments(candidate, _best) < 0))))))
            {
                _best = candidate;
            }
        }

        /// <summary>
        /// Orders plans by their moves sorted by actor key: first differing key, then that actor's
        /// target slot, then the shorter list first when one is a prefix of the other.
        /// </summary>
        private static int CompareAssignments(Plan left, Plan right)
        {
            int[] leftKeys = left.SlotByActorKey.Keys.OrderBy(key => key).ToArray();
            int[] rightKeys = right.SlotByActorKey.Keys.OrderBy(key => key).ToArray();
            int count = Math.Min(leftKeys.Length, rightKeys.Length);
            for (int index = 0; index < count; index++)
            {
                int result = leftKeys[index].CompareTo(rightKeys[index]);
                if (result != 0)
                {
                    return result;
                }
                result = left.SlotByActorKey[leftKeys[index]].CompareTo(right.SlotByActorKey[rightKeys[index]]);
                if (result != 0)
                {
                    return result;
                }
            }
            return leftKeys.Length.CompareTo(rightKeys.Length);
        }

        private static bool CanParticipate(Actor actor)
        {
            return actor != null && actor.Eligible && actor.CanMove && actor.CanReassign;
        }

        /// <summary>
        /// True only when the actor can participate, matches the slot's team and group, and its own
        /// SlotId names this slot; an OwnerKey on the slot alone is not enough.
        /// </summary>
        private static bool CanOccupy(Actor actor, Slot slot)
        {
            return CanParticipate(actor) && SameGroup(actor, slot) && actor.SlotId == slot.Id;
        }

        private static bool SameGroup(Actor actor, Slot slot)
        {
            return actor.Team == slot.Team && actor.GroupId == slot.GroupId;
        }

        private static bool SameGroup(Slot left, Slot right)
        {
            return left.Team == right.Team && left.GroupId == right.GroupId;
        }

        /// <summary>
        /// True for orthogonal grid neighbours only; a diagonal step has row and column deltas
        /// summing to 2.
        /// </summary>
        private static bool Adjacent(Slot left, Slot right)
        {
            int rowDelta = Math.Abs(left.Row - right.Row);
            int columnDelta = Math.Abs(left.Column - right.Column);
            return rowDelta + columnDelta == 1;
        }

        /// <summary>
        /// Sorts by distance from the actor to its current slot, largest first, then by ascending
        /// Key; actors without a known slot count as 0.
        /// </summary>
        private static int CompareEntrants(Actor left, Actor right)
        {
            float leftCost = left.SlotId >= 0 && SlotById.ContainsKey(left.SlotId)
                ? Distance(left.Position, SlotById[left.SlotId].Position)
                : 0f;
            float rightCost = right.SlotId >= 0 && SlotById.ContainsKey(right.SlotId)
                ? Distance(right.Position, SlotById[right.SlotId].Position)
                : 0f;
            int result = rightCost.CompareTo(leftCost);
            return result == 0 ? left.Key.CompareTo(right.Key) : result;
        }

        /// <summary>
        /// Links each slot to the slots one row or one column away in the same team and group,
        /// found through SlotBySeat.
        /// </summary>
        private static void BuildNeighbors()
        {
            foreach (Slot slot in OrderedSlots)
            {
                List<Slot> neighbours;
                if (!NeighborsBySlot.TryGetValue(slot.Id, out neighbours))
                {
                    NeighborsBySlot[slot.Id] = neighbours = new List<Slot>(4);
                }
                else
                {
                    neighbours.Clear();
                }
                Slot candidate;
                if (SlotBySeat.TryGetValue(new SeatKey(slot.Team, slot.GroupId, slot.Row - 1, slot.Column), out candidate))
                {
                    neighbours.Add(candidate);
                }
                if (SlotBySeat.TryGetValue(new SeatKey(slot.Team, slot.GroupId, slot.Row + 1, slot.Column), out candidate))
                {
                    neighbours.Add(candidate);
                }
                if (SlotBySeat.TryGetValue(new SeatKey(slot.Team, slot.GroupId, slot.Row, slot.Column - 1), out candidate))
                {
                    neighbours.Add(candidate);
                }
                if (SlotBySeat.TryGetValue(new SeatKey(slot.Team, slot.GroupId, slot.Row, slot.Column + 1), out candidate))
                {
                    neighbours.Add(candidate);
                }
                // A fixed neighbour order keeps the depth-first searches deterministic.
                neighbours.Sort((left, right) =>
                {
                    int result = left.Row.CompareTo(right.Row);
                    if (result != 0) return result;
                    result = left.Column.CompareTo(right.Column);
                    return result == 0 ? left.Id.CompareTo(right.Id) : result;
                });
            }
        }

        /// <summary>
        /// Squared ground distance to the preferred slot, or positive infinity when there is none;
        /// callers that need a finite value use the travel limit squared instead.
        /// </summary>
        private static float PreferredSquareDistance(Actor actor)
        {
            Slot preferred;
            if (actor.PreferredSlotId < 0 || !SlotById.TryGetValue(actor.PreferredSlotId, out preferred))
            {
                return float.PositiveInfinity;
            }
            return SquareDistance(actor.Position, preferred.Position);
        }

        private static float Distance(Vector3 left, Vector3 right)
        {
            return Mathf.Sqrt(SquareDistance(left, right));
        }

        /// <summary>
        /// Height is ignored: only x and z count, so distances are measured on the ground plane.
        /// </summary>
        private static float SquareDistance(Vector3 left, Vector3 right)
        {
            float dx = left.x - right.x;
            float dz = left.z - right.z;
            return dx * dx + dz * dz;
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// One list per possible rotation depth, MaxChainLength + 2 in all.
        /// </summary>
        private static List<Slot>[] CreateNeighborBuffers()
        {
            var buffers = new List<Slot>[MaxChainLength + 2];
            for (int i = 0; i < buffers.Length; i++)
            {
                buffers[i] = new List<Slot>(4);
            }
            return buffers;
        }

        /// <summary>
        /// Value key for a grid seat; equal team, group, row and column mean the same seat.
        /// </summary>
        private readonly struct SeatKey : IEquatable<SeatKey>
        {
            private readonly int _team;
            private readonly int _group;
            private readonly int _row;
            private readonly int _column;

            internal SeatKey(int team, int group, int row, int column)
            {
                _team = team;
                _group = group;
                _row = row;
                _column = column;
            }

            public bool Equals(SeatKey other)
            {
                return _team == other._team && _group == other._group &&
                       _row == other._row && _column == other._column;
            }

            public override bool Equals(object value)
            {
                return value is SeatKey && Equals((SeatKey)value);
            }

            public override int GetHashCode()
            {
                return (((_team * 397) ^ _group) * 397 ^ _row) * 397 ^ _column;
            }
        }
    }
}
