/*
 * Builds a formation of four red archers 1.5 m apart and one blue target, then drives the
 * coordinator's planner through reflection and reads its state fields by name. The constructor
 * sets a 5 s volley interval, spawns the units, and steps one frame before fetching the formation
 * state. Each test then optionally engages, calls Plan with a timestamp, and inspects the shots,
 * draw count, timing and status. Dispose sets the interval back to 3 s.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    /// <summary>
    /// VolleyCoordinator.PlanVolley on a formation of four stand-in archers facing one enemy 30 m
    /// away. The planner's state types are private to the coordinator, so they are reached by
    /// reflection, through the coordinator's own GetFormationState.
    /// </summary>
    public class VolleyPlannerTests : IDisposable
    {
        /// <summary>
        /// Includes non-public and static members, since the planner's helpers and state fields are
        /// private.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly ArcherFormation _formation = new ArcherFormation { StableId = 7, Team = Team.Red };
        private readonly VolleyCoordinator _coordinator;
        private readonly object _state;
        private readonly Rigidbody _enemy;

        public VolleyPlannerTests()
        {
            PluginStart.NewBattle();
            ArcherConfig.VolleyInterval.Value = 5f;
            for (int i = 0; i < 4; i++)
            {
                _formation.Members.Add(StandInGame.SpawnUnit("Archer", Team.Red, new Vector3(i * 1.5f, 0f, 0f)));
            }
            // The enemy stands 30 m ahead on z; GetMainRig is invoked with a null owner, which
            // reflection allows only for a static method.
            _enemy = (Rigidbody)Call(null, "GetMainRig", StandInGame.SpawnUnit("Hoplite", Team.Blue, new Vector3(2f, 0f, 30f)));
            _coordinator = PluginStart.Plugin.GetComponent<VolleyCoordinator>();
            // One frame outside battle: the units start, and the solver gets a frame step.
            StandInPlayerLoop.Step();
            // The state is fetched after the frame step, and every later call to Plan reuses this
            // same object.
            _state = Call(_coordinator, "GetFormationState", _formation, null);
        }

        public void Dispose()
        {
            // Undoes the 5 s interval set in the constructor, because the config entry outlives
            // the test instance.
            ArcherConfig.VolleyInterval.Value = 3f;
        }

        private static object Call(object owner, string name, params object[] args)
        {
            // The method is always looked up on VolleyCoordinator, whatever the owner's type.
            return typeof(VolleyCoordinator).GetMethod(name, Members).Invoke(owner, args);
        }

        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, Members).GetValue(owner);
        }

        private void Engage()
        {
            // Writes the target straight into the state's EngagementTarget field, bypassing target
            // acquisition.
            _state.GetType().GetField("EngagementTarget", Members).SetValue(_state, _enemy);
        }

        private object[] Plan(float now)
        {
            Call(_coordinator, "PlanVolley", _state, _formation, now);
            object volley = Field(_state, "Current");
            // Returns null when planning left Current empty; otherwise it returns the volley's
            // Shots as an array.
            return volley == null ? null : ((IEnumerable)Field(volley, "Shots")).Cast<object>().ToArray();
        }

        [Fact]
        public void EachArcherReleasesAfterTheSharedWindupWithinTheStagger()
        {
            Engage();
            float now = Time.time;
            object[] shots = Plan(now);
            Assert.Equal(4, shots.Length);
            // Taking now as the base, each release must land 0.35 to 0.55 s later: after the
            // shared windup, but within the stagger.
            Assert.All(shots, shot => Assert.InRange((float)Field(shot, "ReleaseAt"), now + 0.35f, now + 0.55f));
            Assert.Equal(FormationStatus.Scheduled, _formation.Status);
        }

        [Fact]
        public void EachPlannedArrowIsReservedAndCountedAsADraw()
        {
            Engage();
            object[] shots = Plan(Time.time);
            Assert.All(shots, shot => Assert.NotNull(Field(shot, "DrawReservation")));
            // ActiveDraws must equal the shot count, 4 here, with one draw per reserved arrow.
            Assert.Equal(shots.Length, (int)Field(_state, "ActiveDraws"));
        }

        [Fact]
        public void ShotsSpreadOverTheDispersionDisk()
        {
            Engage();
            object[] shots = Plan(Time.time);
            foreach (object shot in shots)
            {
                var offset = (Vector3)Field(shot, "DispersionOffset");
                float range = ArcherBowAim.GetHorizontalRange((RangeWeapon)Field(shot, "Weapon"), _enemy);
                Assert.Equal(0f, offset.y);
                // Each offset must lie flat and within the radius derived from its weapon's
                // horizontal range to the enemy, with 0.0001 slack for float error.
                Assert.True(offset.magnitude <= VolleyCoordinator.GetDispersionRadius(range) + 0.0001f);
            }
            // More than one distinct x value shows that the offsets are really spread out and not
            // all identical.
            Assert.True(shots.Select(shot => ((Vector3)Field(shot, "DispersionOffset")).x).Distinct().Count() > 1);
        }

        [Fact]
        public void NextVolleyWaitsTheConfiguredInterval()
        {
            Engage();
            float now = Time.time;
            Plan(now);
            // Compared to 3 decimal places: planning at now schedules the next volley at now + 5.
            Assert.Equal(now + 5f, (float)Field(_state, "NextVolleyTime"), 3);
        }

        [Fact]
        public void NoTargetPlansNothing()
        {
            // Without Engage there is no target, so no volley is built, and NextVolleyTime,
            // ActiveDraws and Status stay at 0, 0 and Idle.
            Assert.Null(Plan(Time.time));
            Assert.Equal(0f, (float)Field(_state, "NextVolleyTime"));
            Assert.Equal(0, (int)Field(_state, "ActiveDraws"));
            Assert.Equal(FormationStatus.Idle, _formation.Status);
        }
    }
}
