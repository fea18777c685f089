using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class CombatJobTests
    {
        [Fact]
        public void MetalArmourDeflectsAnArrowAndALightBlowWhenOnAndNotWhenOff()
        {
            try
            {
                // The same scenario runs with the switch on and then off, so any difference
                // between the two passes comes from the setting alone.
                foreach (bool on in new[] { true, false })
                {
                    PluginStart.NewBattle();
                    ArcherConfig.MetalArmorDeflection.Value = on;
                    Unit knight = StandInGame.SpawnUnit("Knight", Team.Blue, Vector3.zero);
                    Unit swordsman = StandInGame.SpawnUnit("Sword", Team.Red, new Vector3(-1.5f, 0f, 0f));
                    // One frame lets the spawned units settle before the torso position is read.
                    StandInPlayerLoop.Step();

                    // An arrow flies level at the knight's chest plate.
                    Vector3 chest = knight.data.torso.position;
                    GameObject prefab = StandInGame.Blueprint("Archer").RightWeapon.GetComponent<RangeWeapon>().ObjectToSpawn;
                    GameObject arrow = UnityEngine.Object.Instantiate(prefab, chest + Vector3.right * 3f, Quaternion.LookRotation(Vector3.left));
                    // With gravity removed the arrow stays level and meets the chest plate 3 m
                    // away.
                    arrow.GetComponent<MoveTransform>().gravity = 0f;
                    // Thirty frames give the arrow time to cover the gap and hit.
                    for (int i = 0; i < 30; i++) StandInPlayerLoop.Step();
                    Vector3 velocity = arrow.GetComponent<MoveTransform>().velocity;
                    // When the armour deflects, health stays at 100; without deflection the arrow
                    // costs 30.
                    Assert.Equal(on ? 100f : 70f, knight.data.health);
                    // A deflected arrow keeps an x velocity above -20 and does not stick, while an
                    // undeflected one is either stuck or still flying fast.
                    Assert.Equal(on, velocity.x > -20f && !arrow.GetComponent<ProjectileStick>().stuck);

                    // A sword swing lands on the plate.
                    swordsman.WeaponHandler.rightWeapon.Attack(chest, knight.data.torso.GetComponent<Rigidbody>(), Vector3.right, true);
                    // The blow costs a further 10, from 70 to 60, when deflection is off, and
                    // nothing when it is on.
                    Assert.Equal(on ? 100f : 60f, knight.data.health);
                }
            }
            finally
            {
                // Turns the switch back off, because the setting would otherwise leak into later
                // tests.
                ArcherConfig.MetalArmorDeflection.Value = false;
            }
        }

        [Fact]
        public void TeacherParryIsGivenToAnEligibleMeleeUnitAtBattleStartOnlyWhenOn()
        {
            try
            {
                foreach (bool on in new[] { true, false })
                {
                    PluginStart.NewBattle();
                    ArcherConfig.TeacherStyleParry.Value = on;
                    Unit swordsman = StandInGame.SpawnUnit("Sword", Team.Red, Vector3.zero);
                    // A distant enemy gives the battle two sides without early contact.
                    StandInGame.SpawnUnit("Sword", Team.Blue, new Vector3(30f, 0f, 0f));
                    StandInPlayerLoop.Run(0.2f);
                    // Running 0.2 s before StartBattle must not add a parry, whatever the switch
                    // holds.
                    Assert.Null(swordsman.GetComponentInChildren<Parry>());
                    PluginStart.StartBattle();
                    StandInPlayerLoop.Run(0.2f);
                    Assert.Equal(on, swordsman.GetComponentInChildren<Parry>() != null);
                }
            }
            finally
            {
                // Puts the switch back on after the loop, which ends with it off.
                ArcherConfig.TeacherStyleParry.Value = true;
            }
        }

        [Fact]
        public void ACorpseFreezesAHeavyImpactWakesItAndAStuckArrowIsParked()
        {
            PluginStart.NewBattle();
            Unit archer = StandInGame.SpawnUnit("Archer", Team.Red, Vector3.zero);
            Unit victim = StandInGame.SpawnUnit("Sword", Team.Blue, new Vector3(15f, 0f, 0f));
            // A second blue swordsman stands aside; its hand is used later to strike the corpse.
            Unit other = StandInGame.SpawnUnit("Sword", Team.Blue, new Vector3(15f, 0f, 6f));
            PluginStart.StartBattle();

            ProjectileStick stuck = null;
            // Fights in quarter-second slices, at most 40 of them (10 s), until some arrow has
            // stuck.
            for (int i = 0; i < 40 && stuck == null; i++)
            {
                PluginStart.Fight(0.25f);
                stuck = UnityEngine.Object.FindObjectsOfType<ProjectileStick>().FirstOrDefault(stick => stick.stuck);
            }
            Assert.NotNull(stuck);
            Rigidbody arrow = stuck.GetComponent<Rigidbody>();
            // Parked once it has lain still for CorpseSettleSeconds (1.25 s), checked every 0.4 s.
            StandInPlayerLoop.Run(0.9f);
            Assert.NotEqual(RigidbodyConstraints.FreezeAll, arrow.constraints);
            StandInPlayerLoop.Run(1.5f);
            Assert.Equal(RigidbodyConstraints.FreezeAll, arrow.constraints);

            Rigidbody torso = victim.data.torso.GetComponent<Rigidbody>();
            // 1000 damage kills the victim so that its body becomes a corpse.
            victim.data.healthHandler.TakeDamage(1000f, Vector3.right, archer, DamageType.Default);
            StandInPlayerLoop.Run(2.5f);
            // 2.5 s after death the corpse is still dynamic, but after another second it is
            // kinematic and stopped.
            Assert.False(torso.isKinematic);
            StandInPlayerLoop.Run(1f);
            Assert.True(torso.isKinematic);
            Assert.Equal(Vector3.zero, torso.velocity);

            Rigidbody hand = other.data.rightHand.GetComponent<Rigidbody>();
            // A hand moving at 12 m/s strikes the frozen torso through a simulated collision.
            StandInPlayerLoop.Collide(hand.GetComponent<Collider>(), torso.GetComponent<Collider>(), new Vector3(0f, 0f, -12f), torso.position, Vector3.forward);
            Assert.False(torso.isKinematic);
            // The impact wakes the corpse: the torso is dynamic again and some body part moves
            // faster than 0.5 m/s (squared speed 0.25).
            Assert.Contains(victim.GetComponentsInChildren<Rigidbody>(), body => body.velocity.sqrMagnitude > 0.25f);
        }

        [Fact]
        public void LargeBattlePhysicsStepsAt30HzWith200LiveUnitsAndStaysAt60WithFewer()
        {
            try
            {
                PluginStart.NewBattle();
                ArcherConfig.LargeBattle30Hz.Value = true;
                var units = new List<Unit>();
                // Spawns 200 swordsmen with even indices on red and odd on blue. Ten per row are
                // spaced 1.5 m apart, and the rows step 1.5 m in z every 20 indices. Red fills x
                // -40 to -26.5 and blue fills x 25 to 38.5.
                for (int i = 0; i < 200; i++)
                    units.Add(StandInGame.SpawnUnit("Sword", i % 2 == 0 ? Team.Red : Team.Blue,
                        new Vector3((i % 2 == 0 ? -40f : 25f) + i / 2 % 10 * 1.5f, 0f, i / 20 * 1.5f)));
                PluginStart.StartBattle();
                StandInPlayerLoop.Step();
                // Once a battle starts with 200 live units, the fixed step drops to 1/30 s.
                Assert.Equal(1f / 30f, Time.fixedDeltaTime, 5);

                // Returning to placement restores 1/60 s.
                StandInGame.EnterPlacement();
                StandInPlayerLoop.Step();
                Assert.Equal(1f / 60f, Time.fixedDeltaTime, 5);
                // One death leaves 199 live units, and the next battle stays at 60 Hz.
                units[0].data.healthHandler.Die(null);
                PluginStart.StartBattle();
                StandInPlayerLoop.Step();
                Assert.Equal(1f / 60f, Time.fixedDeltaTime, 5);
            }
            finally
            {
                ArcherConfig.LargeBattle30Hz.Value = false;
            }
        }

        [Fact]
        public void WalkingUnitsBalanceHarderInBattleAndGetAGroundBalanceJoint()
        {
            PluginStart.NewBattle();
            Unit unit = StandInGame.SpawnUnit("Sword", Team.Red, Vector3.zero);
            StandInGame.SpawnUnit("Sword", Team.Blue, new Vector3(40f, 0f, 0f));
            Balance balance = unit.GetComponent<Balance>();
            Rigidbody torso = unit.data.torso.GetComponent<Rigidbody>();
            // Tilts the torso 30 degrees about the forward axis, runs one balance pass with the
            // second balance entry and returns how many degrees were won back.
            Func<float> recovered = () =>
            {
                torso.rotation = Quaternion.AngleAxis(30f, Vector3.forward) * unit.transform.rotation;
                balance.DoBalance(balance.balanceData[1]);
                return 30f - Vector3.Angle(torso.transform.up, Vector3.up);
            };
            StandInPlayerLoop.Step();
            // The recovery during placement is the baseline, and no ground joint exists yet.
            float placement = recovered();
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ConfigurableJoint>());

            PluginStart.StartBattle();
            StandInPlayerLoop.Run(1f);
            // In battle the recovery is WalkingBalanceGain times the placement recovery, to two
            // decimals. A joint also appears whose connected body is the unit's hip.
            Assert.Equal(UnitLocomotion.WalkingBalanceGain, recovered() / placement, 2);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ConfigurableJoint>(), joint => joint.connectedBody == unit.data.hip);
        }

        [Fact]
        public void F8OpensTheSettingsWhoseSwitchSavesItsSettingAndShowFormationsOutlinesEachFormation()
        {
            try
            {
                PluginStart.NewBattle();
                // Four swordsmen per side make one formation for each team.
                for (int i = 0; i < 4; i++)
                {
                    StandInGame.SpawnUnit("Sword", Team.Red, new Vector3(-20f, 0f, i * 1.5f));
                    StandInGame.SpawnUnit("Sword", Team.Blue, new Vector3(20f, 0f, i * 1.5f));
                }
                PluginStart.StartBattle();
                PluginStart.PressKey(KeyCode.F8);
                Assert.True(LaunchSpeedDebugUI.IsVisible);

                // Pressing these two controls, a frame apart, switches ShowFormations on. The
                // value is also written to the plugin's .cfg file in the config folder.
                StandInPlayerLoop.PressControl("FORMATION");
                StandInPlayerLoop.Step();
                StandInPlayerLoop.PressControl("OFF");
                StandInPlayerLoop.Step();
                Assert.True(ArcherConfig.ShowFormations.Value);
                Assert.Contains("ShowFormations = True", File.ReadAllText(Path.Combine(PluginStart.ConfigFolder, ArcherVolleyPlugin.Guid + ".cfg")));

                // The ground outlines (channel 0 of the overlay) surround each formation's anchor.
                StandInPlayerLoop.Run(0.5f);
                GroundRibbonOverlay overlay = PluginStart.Plugin.GetComponent<GroundRibbonOverlay>();
                // Reads the private _buffers array of the overlay, takes its first entry, and
                // pulls the vertices from that entry's private Mesh field.
                object outlines = ((Array)typeof(GroundRibbonOverlay).GetField("_buffers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(overlay)).GetValue(0);
                Vector3[] vertices = ((Mesh)outlines.GetType().GetField("Mesh", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(outlines)).vertices;
                IList<BattleFormationView> views = BattleOrders.GetViews();
                Assert.Equal(2, views.Count);
                foreach (BattleFormationView view in views)
                {
                    // Keeps the vertices within 8 m of the anchor on both axes and requires some
                    // lying more than 0.5 m past it on each of the four sides, so the ring
                    // encloses the anchor.
                    Vector3[] ring = vertices.Where(v => Mathf.Abs(v.x - view.Anchor.x) < 8f && Mathf.Abs(v.z - view.Anchor.z) < 8f).ToArray();
                    Assert.Contains(ring, v => v.x < view.Anchor.x - 0.5f);
                    Assert.Contains(ring, v => v.x > view.Anchor.x + 0.5f);
                    Assert.Contains(ring, v => v.z < view.Anchor.z - 0.5f);
                    Assert.Contains(ring, v => v.z > view.Anchor.z + 0.5f);
                }
            }
            finally
            {
                ArcherConfig.ShowFormations.Value = false;
                // Closes the settings window if it is still open, so the next test starts without
                // it.
                if (LaunchSpeedDebugUI.IsVisible) PluginStart.PressKey(KeyCode.F8);
            }
        }

        [Fact]
        public void TheMedievalKnightSpawnsWithoutItsChargeHelper()
        {
            PluginStart.NewBattle();
            Unit knight = StandInGame.SpawnUnit("Knight", Team.Blue, Vector3.zero);
            // Passing true includes inactive children, so even a disabled DodgeMove would fail
            // this check.
            Assert.Null(knight.GetComponentInChildren<DodgeMove>(true));
            Assert.NotNull(knight.GetComponentInChildren<MeleeWeapon>());
        }
    }
}
