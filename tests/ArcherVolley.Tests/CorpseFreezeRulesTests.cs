/*
 * Tests the corpse-freeze rules against plain values. A property-bag body stands in for a
 * rigidbody, so timing, impact thresholds, body lists and the park and restore steps run without a
 * physics scene.
 */
using System.Collections.Generic;
using ArcherVolley;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class CorpseFreezeRulesTests
    {
        private static readonly Vector3 Ones = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// Implements ICorpseBody with plain settable properties so that the park and restore
        /// results can be read back directly.
        /// </summary>
        private sealed class Body : ICorpseBody
        {
            public Vector3 Velocity { get; set; }
            public Vector3 AngularVelocity { get; set; }
            public bool IsKinematic { get; set; }
            public RigidbodyConstraints Constraints { get; set; }
        }

        [Fact]
        public void NegativeDurationCountsAsZeroAndTheDeadlineItselfIsDue()
        {
            // A negative duration is clamped to zero, so the deadline equals the start time, and
            // IsDue already holds at the deadline itself.
            float deadline = CorpseFreezeRules.Deadline(5f, -2f);
            Assert.Equal(5f, deadline);
            Assert.True(CorpseFreezeRules.IsDue(5f, deadline));
            Assert.False(CorpseFreezeRules.IsDue(4.99f, deadline));
            // AfterWake adds the delay to the wake time: 10 + 3 = 13.
            Assert.Equal(13f, CorpseFreezeRules.AfterWake(10f, 3f));
        }

        [Fact]
        public void ImpactMustBeDynamicFromAnotherCorpseAndAtBothMinimums()
        {
            // This case passes exactly at both minimums (2 against 2 and 1 against 1). Each later
            // case changes one input: the second flag set, the first flag cleared, or a value just
            // under its minimum.
            Assert.True(CorpseFreezeRules.QualifiesImpact(true, false, 2f, 2f, 1f, 1f));
            Assert.False(CorpseFreezeRules.QualifiesImpact(true, true, 9f, 2f, 9f, 1f));
            Assert.False(CorpseFreezeRules.QualifiesImpact(false, false, 9f, 2f, 9f, 1f));
            Assert.False(CorpseFreezeRules.QualifiesImpact(true, false, 1.9f, 2f, 9f, 1f));
            Assert.False(CorpseFreezeRules.QualifiesImpact(true, false, 9f, 2f, 0.9f, 1f));
        }

        [Fact]
        public void UniqueBodiesDropsNullsAndDuplicatesAndAcceptsNullLists()
        {
            string a = "a", b = "b";
            // Nulls and repeats across both lists are dropped, leaving a and b once each.
            List<string> bodies = CorpseFreezeRules.UniqueBodies(new[] { a, null, b }, new[] { b, a });
            Assert.Equal(2, bodies.Count);
            Assert.Contains(a, bodies);
            Assert.Contains(b, bodies);
            // Two null lists give an empty list rather than throwing.
            Assert.Empty(CorpseFreezeRules.UniqueBodies<string>(null, null));
        }

        [Fact]
        public void DyingUnitPrefersTheHealthHandlersUnit()
        {
            // The first argument wins whenever it is not null; the second is the fallback.
            Assert.Equal("handler", CorpseFreezeRules.ResolveDyingUnit("handler", "hierarchy"));
            Assert.Equal("hierarchy", CorpseFreezeRules.ResolveDyingUnit(null, "hierarchy"));
        }

        [Fact]
        public void ParkedBodyIsStoppedFrozenAndKinematic()
        {
            var body = new Body { Velocity = Ones, AngularVelocity = Ones };
            // Parking zeroes both velocities, freezes all constraints and makes the body
            // kinematic.
            CorpseFreezeRules.ParkBody(body);
            Assert.Equal(Vector3.zero, body.Velocity);
            Assert.Equal(Vector3.zero, body.AngularVelocity);
            Assert.Equal(RigidbodyConstraints.FreezeAll, body.Constraints);
            Assert.True(body.IsKinematic);
        }

        [Fact]
        public void RestoreZeroesVelocityOnlyWhenTheBodyBecomesDynamic()
        {
            var dynamic = new Body { IsKinematic = true, Velocity = Ones, AngularVelocity = Ones };
            // Restoring to dynamic applies the given constraints and zeroes both velocities.
            CorpseFreezeRules.RestoreBody(dynamic, false, RigidbodyConstraints.FreezeRotation);
            Assert.False(dynamic.IsKinematic);
            Assert.Equal(RigidbodyConstraints.FreezeRotation, dynamic.Constraints);
            Assert.Equal(Vector3.zero, dynamic.Velocity);
            Assert.Equal(Vector3.zero, dynamic.AngularVelocity);

            var kinematic = new Body { IsKinematic = false, Velocity = Ones };
            // Restoring to kinematic leaves the velocity untouched.
            CorpseFreezeRules.RestoreBody(kinematic, true, RigidbodyConstraints.None);
            Assert.True(kinematic.IsKinematic);
            Assert.Equal(Ones, kinematic.Velocity);
        }
    }
}
