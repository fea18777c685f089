/*
 * Exercises FormationLayout end to end. CreateDeployment and its front-pair variant turn member
 * samples into slot grids with one frame per group. GetSlotWorld and SetGroupFrame place those
 * slots in the world. Reconcile and AppendRearSeat keep seats matched to casualties, newcomers and
 * late arrivals, and Update turns slots plus measured body states into per-slot hold decisions.
 * Most cases reuse one three-file, two-rank block, and the Reconcile cases rebuild members from
 * the slots' deploy positions so every body starts on its seat.
 */
using System.Collections.Generic;
using System.Linq;
using Testudo;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class FormationLayoutTests
    {
        /// <summary>
        /// Builds a living member on the ground plane facing +z; DeploymentGroup is always 0 here,
        /// and only key, position, team and eligibility vary.
        /// </summary>
        private static FormationLayout.Member Body(int key, float x, float z, int team = 0, bool eligible = true)
        {
            return new FormationLayout.Member
            {
                Key = key, Team = team, DeploymentGroup = 0, Position = new Vector3(x, 0f, z),
                Forward = Vector3.forward, Eligible = eligible, Alive = true
            };
        }

        // Three files by two ranks at the phalanx pitch, front rank at z 0.
        private static FormationLayout.Layout Block()
        {
            var members = new List<FormationLayout.Member>
            {
                Body(1, -0.72f, 0f), Body(2, 0f, 0f), Body(3, 0.72f, 0f),
                Body(4, -0.72f, -1.05f), Body(5, 0f, -1.05f), Body(6, 0.72f, -1.05f)
            };
            // Lateral pitch 0.72 and depth pitch 1.05 match the spacing of the bodies above, so
            // every body lands exactly on a seat.
            return FormationLayout.CreateDeployment(members, 0.72f, 1.05f, 3.8f, 0.78f, 0.72f);
        }

        private static FormationLayout.Slot SeatOf(FormationLayout.Layout layout, int key)
        {
            // Single throws when no slot, or more than one, holds the key, so each lookup also
            // checks that the key is seated exactly once.
            return layout.Slots.Single(slot => slot.MemberKey == key);
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Compares by distance with a 1e-4 tolerance because seat positions come from float
            // arithmetic; the message prints both vectors on failure.
            Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);
        }

        [Fact]
        public void CreateDeployment_SeatsABlockIntoRanksAndFilesWithLinkedSlots()
        {
            FormationLayout.Layout layout = Block();

            Assert.Equal(6, layout.Slots.Count);
            // Ids are dense from 0 in list order, which later cases rely on when they index Slots
            // directly, such as Slots[1] for key 2's front seat.
            Assert.Equal(Enumerable.Range(0, 6), layout.Slots.Select(slot => slot.Id));
            Assert.All(layout.Slots, slot => Assert.Equal(0, slot.GroupId));
            // On a fresh deployment no seat has changed hands, so the current and original keys
            // match.
            Assert.All(layout.Slots, slot => Assert.Equal(slot.MemberKey, slot.OriginalMemberKey));
            FormationLayout.Slot front = SeatOf(layout, 1), rear = SeatOf(layout, 4);
            Assert.Equal((0, 0), (front.Row, front.Column));
            Assert.Equal((1, 0), (rear.Row, rear.Column));
            Assert.Equal(2, SeatOf(layout, 6).Column);
            // Local positions are measured from the front-row centre: file 0 sits one pitch left
            // at -0.72 and rank 1 one depth pitch back at -1.05.
            Near(new Vector3(-0.72f, 0f, -1.05f), rear.LocalPosition);
            Assert.Equal(rear.Id, front.RearSlotId);
            Assert.Equal(front.Id, rear.FrontSlotId);
            // -1 marks the missing neighbour at the head and tail of a file.
            Assert.Equal(-1, front.FrontSlotId);
            Assert.Equal(-1, rear.RearSlotId);
        }

        [Fact]
        public void CreateDeploymentWithFrontPairSpacing_PutsTheSecondRankAtTheFrontPairPitch()
        {
            // The bodies stand 1.2 apart in one file, yet their seats come from the pitches rather
            // than the measured gaps.
            var members = new List<FormationLayout.Member> { Body(1, 0f, 0f), Body(2, 0f, -1.2f), Body(3, 0f, -2.4f) };

            FormationLayout.Layout layout = FormationLayout.CreateDeploymentWithFrontPairSpacing(
                members, 0.68f, 0.49f, 1.04f, 3.6f, 0.7425f, 0.75f);

            // The second rank sits 0.49 behind and the third a further 1.04, giving -1.53;
            // rounding to four places makes exact float comparison workable.
            Assert.Equal(new[] { 0f, -0.49f, -1.53f },
                new[] { 1, 2, 3 }.Select(key => (float)System.Math.Round(SeatOf(layout, key).LocalPosition.z, 4)));
        }

        [Fact]
        public void CreateDeployment_SplitsByTeamDistanceAndFacingAndSkipsIneligibleMembers()
        {
            var backward = Body(5, -0.72f, 0f);
            // Same spot beside key 1 but facing back, so facing alone has to separate it.
            backward.Forward = Vector3.back;
            var members = new List<FormationLayout.Member>
            {
                Body(1, 0f, 0f), Body(2, 0.72f, 0f), Body(3, 10f, 0f), Body(4, 1.44f, 0f, team: 1),
                backward, Body(6, 0.36f, -1f, eligible: false)
            };

            FormationLayout.Layout layout = FormationLayout.CreateDeployment(members, 0.72f, 1.05f, 3.8f, 0.78f, 0.72f);

            // Keys 1 and 2 share group 0, key 3 standing at x 10 gets group 1, key 4 of the other
            // team gets 2, and the reversed key 5 gets 3.
            Assert.Equal(new[] { 0, 0, 1, 2, 3 }, new[] { 1, 2, 3, 4, 5 }.Select(key => SeatOf(layout, key).GroupId));
            Assert.DoesNotContain(layout.Slots, slot => slot.MemberKey == 6);
            // Ineligible key 6 gets no seat and no group, leaving four frames, one per group.
            Assert.Equal(4, layout.GroupFrames.Count);
        }

        [Fact]
        public void CreateDeployment_ShortRearRankTakesTheFilesBehindWhereItStands()
        {
            var members = new List<FormationLayout.Member>
            {
                Body(1, -0.72f, 0f), Body(2, 0f, 0f), Body(3, 0.72f, 0f), Body(4, 0.7f, -1.05f)
            };

            FormationLayout.Layout layout = FormationLayout.CreateDeployment(members, 0.72f, 1.05f, 3.8f, 0.78f, 0.72f);

            // Key 4 at x 0.7 is nearest file 2 at 0.72, so it is seated there instead of being
            // packed left into column 0.
            Assert.Equal(2, SeatOf(layout, 4).Column);
            // The file link follows the chosen column, tying key 4's seat to key 3's.
            Assert.Equal(SeatOf(layout, 3).Id, SeatOf(layout, 4).FrontSlotId);
        }

        [Fact]
        public void CreateDeployment_AnchorsTheFrameAtTheFrontRowCentre()
        {
            // A 2 by 2 block offset to x 5: the front files at 4.64 and 5.36 centre on x 5 at z 2,
            // and the rear rank stands 1.05 behind at z 0.95.
            var members = new List<FormationLayout.Member>
            {
                Body(1, 4.64f, 2f), Body(2, 5.36f, 2f), Body(3, 4.64f, 0.95f), Body(4, 5.36f, 0.95f)
            };

            FormationLayout.Layout layout = FormationLayout.CreateDeployment(members, 0.72f, 1.05f, 3.8f, 0.78f, 0.72f);

            FormationLayout.GroupFrame frame = layout.GroupFrames[0];
            // The anchor is the front rank's centre, not the whole block's centroid, which would
            // sit at z 1.475.
            Near(new Vector3(5f, 0f, 2f), frame.Anchor);
            Near(Vector3.forward, frame.Heading);
            // Because the bodies stand exactly on the grid, each deploy position reproduces the
            // member's own position.
            foreach (FormationLayout.Member member in members)
                Near(member.Position, SeatOf(layout, member.Key).DeployPosition);
        }

        [Fact]
        public void GetSlotWorld_MapsLateralAlongRightAndDepthAlongTheHeading()
        {
            // Heading +x puts the right-hand side at -z.
            Vector3 world = FormationLayout.GetSlotWorld(new Vector3(1f, 0f, -2f), new Vector3(10f, 0f, 0f), new Vector3(2f, 0f, 0f));

            // Depth -2 along the heading moves x from 10 to 8, and lateral 1 to the right gives z
            // -1; if the heading's length of 2 scaled the offset, x would be 6, so only its
            // direction counts.
            Near(new Vector3(8f, 0f, -1f), world);
        }

        [Fact]
        public void SetGroupFrame_MovesTheSeatsOfThatGroup()
        {
            FormationLayout.Layout layout = Block();
            FormationLayout.GroupFrame held = layout.GroupFrames[0];

            FormationLayout.SetGroupFrame(layout, 0, new Vector3(3f, 0f, 0f), Vector3.right);

            // The frame object is updated in place, so a reference taken before the call sees the
            // new anchor and heading, and the call also sets RuntimeOwned on it.
            Assert.Same(held, layout.GroupFrames[0]);
            Assert.True(held.RuntimeOwned);
            FormationLayout.Slot rear = SeatOf(layout, 4);
            // Rear-left seat at local (-0.72, -1.05) under heading +x: depth takes x from 3 to
            // 1.95, and lateral -0.72 along the right vector (-z) gives z +0.72.
            Near(new Vector3(1.95f, 0f, 0.72f), FormationLayout.GetSlotWorld(rear, held.Anchor, held.Heading));
        }

        private static List<FormationLayout.Member> Snapshot(FormationLayout.Layout layout)
        {
            // Every body stands on its seat's deploy position; a vacant seat yields a member with
            // key -1, which callers filter out where it matters.
            return layout.Slots.Select(slot => Body(slot.MemberKey, slot.DeployPosition.x, slot.DeployPosition.z)).ToList();
        }

        [Fact]
        public void Reconcile_VacatesACasualtysSeatAndMarksItsGroupPending()
        {
            FormationLayout.Layout layout = Block();
            List<FormationLayout.Member> snapshot = Snapshot(layout);
            snapshot.Single(member => member.Key == 2).Alive = false;
            var pending = new HashSet<int>();

            // Reach 1.55 is used for every Reconcile call here; pending is filled with the ids of
            // affected groups.
            FormationLayout.Reconcile(layout, snapshot, 1.55f, pending);

            // Key 2's seat stays in the list with key -1 rather than being removed, and its group
            // 0 is the only pending entry.
            Assert.Equal(-1, layout.Slots[1].MemberKey);
            Assert.Equal(new[] { 0 }, pending);
            Assert.Equal(5, layout.Slots.Count(slot => slot.MemberKey >= 0));
        }

        [Fact]
        public void Reconcile_GivesACasualtysSeatToAnUnseatedMemberInReach()
        {
            FormationLayout.Layout layout = Block();
            List<FormationLayout.Member> snapshot = Snapshot(layout);
            snapshot.Single(member => member.Key == 2).Alive = false;
            // Key 9 stands about 0.58 from the vacated seat at the origin, the square root of 0.3
            // squared plus 0.5 squared, well inside the 1.55 reach.
            snapshot.Add(Body(9, 0.3f, 0.5f));

            FormationLayout.Reconcile(layout, snapshot, 1.55f, new HashSet<int>());

            Assert.Equal(9, layout.Slots[1].MemberKey);
            // Claimed from within reach, the seat is a plain seat and not a far rally reservation.
            Assert.False(layout.Slots[1].FarRallyReservation);
        }

        [Fact]
        public void Reconcile_UnstableOccupantLosesItsSeatAndIsNotReseated()
        {
            FormationLayout.Layout layout = Block();
            List<FormationLayout.Member> snapshot = Snapshot(layout);
            // Marking key 5 unstable makes Reconcile drop it, and the same call does not seat it
            // again anywhere.
            snapshot.Single(member => member.Key == 5).SlotStable = false;

            FormationLayout.Reconcile(layout, snapshot, 1.55f, new HashSet<int>());

            Assert.DoesNotContain(layout.Slots, slot => slot.MemberKey == 5);
        }

        [Fact]
        public void Reconcile_MemberThatMayNotReattachStaysUnseatedBesideAVacancy()
        {
            FormationLayout.Layout layout = Block();
            layout.Slots[1].MemberKey = -1;
            // The vacated seat yields a -1 member, which the filter removes before key 2 is added
            // back standing on that seat.
            List<FormationLayout.Member> snapshot = Snapshot(layout).Where(member => member.Key >= 0).ToList();
            FormationLayout.Member waiting = Body(2, 0f, 0f);
            // Standing on the vacancy is not enough while CanReattach is false.
            waiting.CanReattach = false;
            snapshot.Add(waiting);

            FormationLayout.Reconcile(layout, snapshot, 1.55f, new HashSet<int>());

            Assert.Equal(-1, layout.Slots[1].MemberKey);
        }

        [Fact]
        public void Reconcile_LateArrivalRalliesToItsReservedSeatUntilItIsInReach()
        {
            FormationLayout.Layout layout = Block();
            // The appended seat is empty now (-1) but reserved for key 9 as its original owner.
            FormationLayout.Slot reserved = FormationLayout.AppendRearSeat(layout, 0, -1, 9, 0.72f, 1.05f, 1.05f);
            List<FormationLayout.Member> snapshot = Snapshot(layout).Where(member => member.Key >= 0).ToList();
            // Key 9 stands at (20, -20), far outside the 1.55 reach.
            FormationLayout.Member late = Body(9, 20f, -20f);
            snapshot.Add(late);

            FormationLayout.Reconcile(layout, snapshot, 1.55f, new HashSet<int>());
            // Despite the distance the reserved seat goes to key 9, flagged as a far rally.
            Assert.Equal(9, reserved.MemberKey);
            Assert.True(reserved.FarRallyReservation);

            // Moving the body onto the seat lets the next Reconcile clear the flag while key 9
            // keeps the seat.
            late.Position = reserved.DeployPosition;
            FormationLayout.Reconcile(layout, snapshot, 1.55f, new HashSet<int>());
            Assert.Equal(9, reserved.MemberKey);
            Assert.False(reserved.FarRallyReservation);
        }

        [Fact]
        public void AppendRearSeat_FillsAVacantFrontSeatFirst()
        {
            FormationLayout.Layout layout = Block();
            // Empties the front seat of file 2.
            layout.Slots[2].MemberKey = -1;

            // Key 7 is both the member and the original key here.
            FormationLayout.Slot seat = FormationLayout.AppendRearSeat(layout, 0, 7, 7, 0.72f, 1.05f, 1.05f);

            Assert.Same(layout.Slots[2], seat);
            Assert.Equal(7, seat.MemberKey);
            // Filling the hole adds no slot.
            Assert.Equal(6, layout.Slots.Count);
        }

        [Fact]
        public void AppendRearSeat_ExtendsAShortLastRowWithoutMovingItsSeats()
        {
            var members = new List<FormationLayout.Member>
            {
                Body(1, -0.72f, 0f), Body(2, 0f, 0f), Body(3, 0.72f, 0f), Body(4, 0f, -1.05f)
            };
            // The rear rank holds only key 4 in file 1, leaving file 0 free.
            FormationLayout.Layout layout = FormationLayout.CreateDeployment(members, 0.72f, 1.05f, 3.8f, 0.78f, 0.72f);
            Vector3 before = SeatOf(layout, 4).LocalPosition;

            FormationLayout.Slot seat = FormationLayout.AppendRearSeat(layout, 0, -1, 8, 0.72f, 1.05f, 1.05f);

            // The new seat takes column 0, the free file of the short last row, with id and list
            // index 4.
            Assert.Equal((4, 1, 0), (seat.Id, seat.Row, seat.Column));
            Assert.Same(seat, layout.Slots[4]);
            // Member key -1 with original key 8 gives an empty seat reserved for key 8, the shape
            // the late-arrival case depends on.
            Assert.Equal((-1, 8), (seat.MemberKey, seat.OriginalMemberKey));
            Near(new Vector3(-0.72f, 0f, -1.05f), seat.DeployPosition);
            Assert.Equal(SeatOf(layout, 1).Id, seat.FrontSlotId);
            Assert.Equal(seat.Id, SeatOf(layout, 1).RearSlotId);
            // Key 4's seat keeps its local position, so the append does not shift bodies already
            // seated in that row.
            Near(before, SeatOf(layout, 4).LocalPosition);
        }

        [Fact]
        public void AppendRearSeat_StartsANewRowAtTheFrontPairPitchBehindAFullRank()
        {
            // Two bodies fill the front rank, and there is no rear rank yet.
            var members = new List<FormationLayout.Member> { Body(1, -0.34f, 0f), Body(2, 0.34f, 0f) };
            FormationLayout.Layout layout = FormationLayout.CreateDeploymentWithFrontPairSpacing(
                members, 0.68f, 0.49f, 1.04f, 3.6f, 0.7425f, 0.75f);

            FormationLayout.Slot seat = FormationLayout.AppendRearSeat(layout, 0, -1, 3, 0.68f, 1.04f, 0.49f);

            Assert.Equal((1, 0), (seat.Row, seat.Column));
            // Row 1 is placed at the last argument, 0.49, and not at the 1.04 depth pitch, and
            // starts at column 0 behind key 1.
            Near(new Vector3(-0.34f, 0f, -0.49f), seat.LocalPosition);
            Assert.Equal(SeatOf(layout, 1).Id, seat.FrontSlotId);
        }

        [Fact]
        public void AppendRearSeat_ReturnsNullForAGroupWithoutSlots()
        {
            // Group 5 has no slots in the block, so nothing is appended and null is returned.
            Assert.Null(FormationLayout.AppendRearSeat(Block(), 5, 1, 1, 0.72f, 1.05f, 1.05f));
        }

        // A two-body file: key 1 in front, key 2 behind, bodies standing on their seats.
        private static (FormationLayout.Layout, List<FormationLayout.PhysicalState>) TwoRankFile()
        {
            // Key 2 stands 1.2 behind, but its body is placed on its seat 0.49 behind when the
            // states are built.
            var members = new List<FormationLayout.Member> { Body(1, 0f, 0f), Body(2, 0f, -1.2f) };
            FormationLayout.Layout layout = FormationLayout.CreateDeploymentWithFrontPairSpacing(
                members, 0.68f, 0.49f, 1.04f, 3.6f, 0.7425f, 0.75f);
            FormationLayout.GroupFrame frame = layout.GroupFrames[0];
            // Each body is placed at its slot's world position; Upright, Overhead, Falling and
            // ExistingRoofRequest keep their defaults so each case can flip one.
            List<FormationLayout.PhysicalState> bodies = layout.Slots.Select(slot => new FormationLayout.PhysicalState
            {
                Key = slot.MemberKey, Position = FormationLayout.GetSlotWorld(slot, frame.Anchor, frame.Heading),
                Forward = Vector3.forward, Eligible = true, Alive = true, Grounded = true
            }).ToList();
            return (layout, bodies);
        }

        private static FormationLayout.Decision Decide(FormationLayout.Layout layout,
            List<FormationLayout.PhysicalState> bodies, int key)
        {
            var decisions = new List<FormationLayout.Decision>();
            FormationLayout.Update(layout, bodies, 0.45f, 1.1f, decisions);
            // Decisions are matched to seats by SlotId; Single fails if a seat has no decision or
            // several.
            return decisions.Single(decision => decision.SlotId == SeatOf(layout, key).Id);
        }

        [Fact]
        public void Update_FrontRowHoldsUprightAndTheRankBehindHoldsTheRoof()
        {
            var (layout, bodies) = TwoRankFile();
            // The list starts with five stale decisions; after Update only two remain, one per
            // seat, so Update replaces the contents rather than appending.
            var decisions = Enumerable.Range(0, 5).Select(_ => new FormationLayout.Decision()).ToList();

            FormationLayout.Update(layout, bodies, 0.45f, 1.1f, decisions);

            Assert.Equal(2, decisions.Count);
            FormationLayout.Decision front = decisions.Single(d => d.SlotId == SeatOf(layout, 1).Id);
            FormationLayout.Decision rear = decisions.Single(d => d.SlotId == SeatOf(layout, 2).Id);
            // The front seat holds upright with no predecessor; the seat behind holds overhead and
            // names key 1 as its predecessor.
            Assert.Equal((true, false, -1), (front.HoldUpright, front.HoldOverhead, front.PredecessorKey));
            Assert.Equal((false, true, 1), (rear.HoldUpright, rear.HoldOverhead, rear.PredecessorKey));
        }

        [Fact]
        public void Update_BodyOutOfPlaceKeepsTheRoofOnlyWhileItsRequestHoldsItOverhead()
        {
            var (layout, bodies) = TwoRankFile();
            FormationLayout.PhysicalState rear = bodies.Single(body => body.Key == 2);
            // A 0.6 sideways shift takes the rear body off its seat.
            rear.Position += new Vector3(0.6f, 0f, 0f);

            Assert.False(Decide(layout, bodies, 2).HoldOverhead);
            rear.ExistingRoofRequest = true;
            // An existing roof request alone does not keep the overhead hold; the body must also
            // be measured overhead.
            Assert.False(Decide(layout, bodies, 2).HoldOverhead);
            rear.Overhead = true;
            Assert.True(Decide(layout, bodies, 2).HoldOverhead);
        }

        [Fact]
        public void Update_FrontBodyOutOfPlaceStaysUprightOnlyWhileMeasuredUpright()
        {
            var (layout, bodies) = TwoRankFile();
            FormationLayout.PhysicalState front = bodies.Single(body => body.Key == 1);
            // Moves the front body 1.5 ahead of its seat.
            front.Position += new Vector3(0f, 0f, 1.5f);

            Assert.False(Decide(layout, bodies, 1).HoldUpright);
            front.Upright = true;
            // Once measured upright, the displaced front body holds upright again.
            Assert.True(Decide(layout, bodies, 1).HoldUpright);
        }

        [Fact]
        public void Update_BodyFacingAwayHoldsNothing()
        {
            var (layout, bodies) = TwoRankFile();
            // Facing back leaves the body eligible but clears FacingGroup, and the body then holds
            // nothing.
            bodies.Single(body => body.Key == 1).Forward = Vector3.back;

            FormationLayout.Decision front = Decide(layout, bodies, 1);

            Assert.True(front.Eligible);
            Assert.False(front.FacingGroup);
            Assert.False(front.HoldUpright);
        }

        [Fact]
        public void Update_FallingBodyIsNotEligible()
        {
            var (layout, bodies) = TwoRankFile();
            bodies.Single(body => body.Key == 2).Falling = true;

            FormationLayout.Decision rear = Decide(layout, bodies, 2);

            // Falling removes eligibility, and with it the overhead hold that the rear seat has
            // while standing.
            Assert.False(rear.Eligible);
            Assert.False(rear.HoldOverhead);
        }
    }
}
