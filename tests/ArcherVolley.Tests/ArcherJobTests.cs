using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    public class ArcherJobTests
    {
        /// <summary>An arrow as it left the bow: who shot it, when, from where and how fast.</summary>
        private sealed class Shot
        {
            /// <summary>
            /// Move doubles as the shot's identity, so an arrow is recorded once however many
            /// frames it flies.
            /// </summary>
            internal Unit Shooter;
            internal float Time;
            /// <summary>
            /// Origin and Velocity hold the state from the first frame the arrow is seen moving;
            /// OnPath extrapolates from them.
            /// </summary>
            internal Vector3 Origin;
            internal Vector3 Velocity;
            internal MoveTransform Move;
        }

        /// <summary>Red basic archers in a block, and a Blue swordsman that outlasts the test 25 m in front.</summary>
        private static List<Unit> ArchersFacingAnEnemy(int count, out Unit enemy)
        {
            // Archers stand two to a rank: i / 2 moves the rank back 1.5 m and i % 2 picks the
            // file, so archer 3 is at (-21.5, 0, 1.5) and the front rank is 25 m from the enemy at
            // x 5.
            PluginStart.NewBattle();
            var archers = new List<Unit>();
            for (int i = 0; i < count; i++)
                archers.Add(StandInGame.SpawnUnit("Archer", Team.Red, new Vector3(-20f - 1.5f * (i / 2), 0f, 1.5f * (i % 2))));
            enemy = StandInGame.SpawnUnit("Sword", Team.Blue, new Vector3(5f, 0f, 0f));
            enemy.data.health = enemy.data.maxHealth = 100000f;
            PluginStart.StartBattle();
            return archers;
        }

        /// <summary>Fights frame by frame, recording each arrow when it is first seen moving, until the condition holds.</summary>
        private static List<Shot> Fight(float seconds, List<Shot> shots, Func<bool> until = null)
        {
            // Each pass checks the condition, then steps 1/60 s, so recorded times fall on frame
            // boundaries and Fight returns as soon as the condition holds.
            for (float t = 0f; t < seconds && (until == null || !until()); t += 1f / 60f)
            {
                PluginStart.Fight(1f / 60f);
                // The stub's approximate == counts a velocity under about 1e-5 m/s as still; the
                // shooter is found through the projectile's TeamHolder.spawner.
                foreach (MoveTransform move in UnityEngine.Object.FindObjectsOfType<MoveTransform>())
                    if (move.velocity != Vector3.zero && !shots.Any(shot => shot.Move == move))
                        shots.Add(new Shot
                        {
                            Shooter = move.GetComponent<TeamHolder>().spawner.GetComponent<Unit>(),
                            Time = Time.time, Origin = move.transform.position, Velocity = move.velocity, Move = move
                        });
            }
            return shots;
        }

        /// <summary>Where the shot's ballistic path from its first seen state is t seconds later.</summary>
        private static Vector3 OnPath(Shot shot, float t)
        {
            // Vacuum path without drag: with gravity 15, the arrow is 7.5 m below its straight
            // line after 1 s.
            return shot.Origin + shot.Velocity * t + Vector3.down * (0.5f * shot.Move.gravity * t * t);
        }

        /// <summary>How close the shot's path comes to a point.</summary>
        private static float ClosestApproach(Shot shot, Vector3 point)
        {
            float best = float.PositiveInfinity;
            // Samples 3 s of flight every 2 ms, 1500 points, and keeps the smallest distance.
            for (float t = 0f; t < 3f; t += 0.002f) best = Mathf.Min(best, Vector3.Distance(OnPath(shot, t), point));
            return best;
        }

        [Fact]
        public void AFormationFiresPlannedVolleysAtTheFixedSpeedThenHandsOverToFireAtWill()
        {
            try
            {
                ArcherConfig.FixedSpeed.Value = 50f;
                ArcherConfig.VolleyInterval.Value = 5f;
                ArcherConfig.VolleysBeforeFireAtWill.Value = 2;
                List<Unit> archers = ArchersFacingAnEnemy(4, out Unit enemy);
                float start = Time.time;
                // 10.5 s is enough for the two volleys and the two shots after them.
                List<Shot> shots = Fight(10.5f, new List<Shot>());

                foreach (Unit archer in archers)
                {
                    float[] times = shots.Where(shot => shot.Shooter == archer).Select(shot => shot.Time - start).ToArray();
                    // Exactly four arrows per archer: two volleys, then two fire-at-will shots.
                    Assert.Equal(4, times.Length);
                    // Two volleys the interval apart, then the bow's own 2 s cooldown.
                    Assert.InRange(times[1] - times[0], 4.7f, 5.3f);
                    Assert.InRange(times[2] - times[1], 1.9f, 2.5f);
                    Assert.InRange(times[3] - times[2], 1.9f, 2.1f);
                }
                for (int volley = 0; volley < 2; volley++)
                {
                    // ElementAt(volley) takes each archer's nth recorded shot; shots are appended
                    // in the order they are first seen.
                    Shot[] released = archers.Select(archer => shots.Where(shot => shot.Shooter == archer).ElementAt(volley)).ToArray();
                    // Released together after the wind-up, each within the planned stagger.
                    Assert.InRange(released.Max(shot => shot.Time) - released.Min(shot => shot.Time), 0f, 0.25f);
                    foreach (Shot shot in released)
                    {
                        // Within 0.3 m/s of the configured 50 m/s.
                        Assert.InRange(shot.Velocity.magnitude, 49.7f, 50.3f);
                        // The planned arc passes the target within the volley's dispersion (1.25 m at 25 m).
                        Assert.InRange(ClosestApproach(shot, enemy.data.mainRig.position), 0f, 1.5f);
                    }
                }
            }
            finally
            {
                ArcherConfig.FixedSpeed.Value = 35f;
                ArcherConfig.VolleyInterval.Value = 3f;
                ArcherConfig.VolleysBeforeFireAtWill.Value = -1;
            }
        }

        [Fact]
        public void TheRangeMultiplierScalesAnArchersAttackDistanceUpToTheSpeedCap()
        {
            try
            {
                PluginStart.NewBattle();
                ArcherConfig.RangeMultiplier.Value = 2f;
                // Doubling gives 60 m, so this archer's range before the multiplier is 30 m.
                Assert.Equal(60f, StandInGame.SpawnUnit("Archer", Team.Red, Vector3.zero).m_AttackDistance, 3);
                ArcherConfig.RangeMultiplier.Value = 5f;
                Unit archer = StandInGame.SpawnUnit("Archer", Team.Red, new Vector3(0f, 0f, 2f));
                // 150 m asked for, capped at v²/g with the arrow's gravity of 15.
                Assert.Equal(35f * 35f / 15f, archer.m_AttackDistance, 3);
                ArcherConfig.FixedSpeed.Value = 20f;
                // Changing only FixedSpeed moves the range of the archer already spawned to 400 /
                // 15 ≈ 26.67 m, so the cap is reapplied to live units.
                Assert.Equal(20f * 20f / 15f, archer.m_AttackDistance, 3);
            }
            finally
            {
                ArcherConfig.RangeMultiplier.Value = 5f;
                ArcherConfig.FixedSpeed.Value = 35f;
            }
        }

        [Fact]
        public void EachShotUsesAnArrowAndAnEmptyQuiverSwitchesTheArcherToMelee()
        {
            try
            {
                ArcherConfig.VolleyInterval.Value = 0.5f;
                Unit archer = ArchersFacingAnEnemy(1, out _)[0];
                List<Shot> shots = Fight(20f, new List<Shot>());

                // Twelve arrows in 20 s empty the quiver: the bow is gone, the right hand holds a
                // melee weapon and attack range drops to 2.5 m.
                Assert.Equal(12, shots.Count);
                Assert.IsAssignableFrom<MeleeWeapon>(archer.WeaponHandler.rightWeapon);
                Assert.Null(archer.GetComponentInChildren<RangeWeapon>());
                Assert.Equal(2.5f, archer.m_AttackDistance);
            }
            finally
            {
                ArcherConfig.VolleyInterval.Value = 3f;
            }
        }

        [Fact]
        public void AnArrowSparesAnAllyNearItsLaunchPointButHitsAFarOne()
        {
            // Each pass builds its own battle through ArchersFacingAnEnemy, first with the ally
            // 1.5 m along the path, then 10 m.
            foreach (bool near in new[] { true, false })
            {
                ArchersFacingAnEnemy(1, out _);
                // Spawned 20 m to the archer's side, off the line of fire until moved.
                Unit ally = StandInGame.SpawnUnit("Sword", Team.Red, new Vector3(-20f, 0f, 20f));
                var shots = new List<Shot>();
                // Stops at the first arrow seen; Single asserts that it is the only one.
                Shot shot = Fight(3f, shots, () => shots.Count > 0).Single();

                // The ally steps into the arrow's path, its torso 1.5 m or 10 m along it, and stands
                // there: the game no longer walks it toward the enemy.
                Vector3 onPath = OnPath(shot, (near ? 1.5f : 10f) / shot.Velocity.magnitude);
                // Distance over launch speed approximates the flight time, e.g. 10 m at 35 m/s is
                // about 0.29 s; the root is shifted so that the torso, not the root, lands on that
                // point of the path.
                ally.transform.position = onPath - (ally.data.torso.position - ally.transform.position);
                ally.GetComponent<MovementHandler>().force = Vector3.zero;
                // Zeroing the force and every rig's velocity keeps the ally on the path for the
                // 0.4 s run.
                foreach (Rigidbody body in ally.data.allRigs.AllRigs) body.velocity = Vector3.zero;
                StandInPlayerLoop.Run(0.4f);

                // Near: health untouched and the arrow not under the ally; far: the ally is hurt
                // and the arrow ends up under it.
                Assert.Equal(near, ally.data.health == ally.data.maxHealth);
                Assert.Equal(near, shot.Move.GetComponentInParent<Unit>() != ally);
            }
        }

        [Fact]
        public void ElfModeSteersArrowsTowardTheirTargetOnlyWhenOn()
        {
            try
            {
                foreach (bool on in new[] { true, false })
                {
                    ArcherConfig.ElfMode.Value = on;
                    ArchersFacingAnEnemy(3, out Unit enemy);
                    var shots = new List<Shot>();
                    // Waits up to 3 s for the first arrow of each of the three archers.
                    Assert.Equal(3, Fight(3f, shots, () => shots.Count == 3).Count);

                    // The target steps 3 m aside while the volley is in the air.
                    enemy.transform.position += new Vector3(0f, 0f, 3f);
                    StandInPlayerLoop.Run(0.2f);
                    // With elf mode on, at least one arrow gains over 1 m/s toward the target's
                    // new z; with it off, none does.
                    Assert.Equal(on, shots.Any(shot => shot.Move.velocity.z - shot.Velocity.z > 1f));
                    // The comparison is exact, so with elf mode off every arrow keeps exactly its
                    // recorded z velocity.
                    Assert.Equal(on, shots.Any(shot => shot.Move.velocity.z != shot.Velocity.z));
                }
            }
            finally
            {
                ArcherConfig.ElfMode.Value = false;
            }
        }

        [Fact]
        public void F9FiresAnArrowFromTheCameraInASandboxBattleWithTheLauncherOn()
        {
            // The launcher switch is a non-public static property, reached by reflection and reset
            // in finally.
            var launcher = typeof(LaunchSpeedDebugUI).GetProperty(nameof(LaunchSpeedDebugUI.TestArrowLauncherEnabled),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            try
            {
                PluginStart.NewBattle();
                PluginStart.StartBattle();
                launcher.SetValue(null, true);
                Transform camera = Camera.main.transform;
                StandInPlayerLoop.SetKey(KeyCode.F9, true);
                StandInPlayerLoop.Step();
                StandInPlayerLoop.SetKey(KeyCode.F9, false);
                StandInPlayerLoop.Step();

                // No units are spawned, so Single asserts that the F9 press made exactly one
                // arrow.
                MoveTransform arrow = UnityEngine.Object.FindObjectsOfType<MoveTransform>().Single();
                Assert.Equal(new DatabaseID(-1, 24023596), arrow.GetComponent<ProjectileEntity>().Entity.GUID);
                // The arrow must start within 1.5 m of a point 0.5 m in front of the camera, and
                // the next check wants it flying within 2° of the camera's forward axis.
                Assert.InRange(Vector3.Distance(arrow.transform.position, camera.position + camera.forward * 0.5f), 0f, 1.5f);
                Assert.InRange(Vector3.Angle(arrow.velocity, camera.forward), 0f, 2f);
            }
            finally
            {
                launcher.SetValue(null, false);
            }
        }
    }
}
