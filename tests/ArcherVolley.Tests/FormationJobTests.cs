using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    /// <summary>The formation jobs: battle orders, testudo, reactive shields, phalanx and drag placement.</summary>
    public class FormationJobTests
    {
        [Fact]
        public void BattleOrdersGroupTheArmyAndTheF7WindowHoldsReshapesAndMovesAFormation()
        {
            // Blue is the sandbox player's team, the one the window commands.
            PluginStart.NewBattle();
            var men = new List<Unit>();
            for (int i = 0; i < 6; i++)
                men.Add(StandInGame.SpawnUnit("Sword", Team.Blue, new Vector3(-2f + i / 2 * 1.4f, 0f, i % 2 * 1.4f)));
            // A single red swordsman 60 m away lets the battle start without contact.
            StandInGame.SpawnUnit("Sword", Team.Red, new Vector3(60f, 0f, 0f));
            PluginStart.StartBattle();
            // Single fails unless the blue army forms exactly one formation.
            BattleFormationView view = BattleOrders.GetViews().Single(v => v.Team == Team.Blue);
            Assert.Equal(6, view.AliveCount);

            PluginStart.PressKey(KeyCode.F7);
            Assert.True(BattleCommandUI.IsVisible);
            // Once the window lists the formation, a box dragged round it selects it.
            StandInPlayerLoop.Run(0.5f);
            // A left-button box dragged between these screen points surrounds the formation and
            // selects it.
            Drag(0, new Vector3(500f, 1000f, 0f), new Vector3(1500f, 300f, 0f));
            Click("Hold");
            Assert.Equal(BattleOrderMode.Hold, view.Order);

            // Facing -x, a line stands along z and a column along x.
            Click("Line");
            StandInPlayerLoop.Run(4f);
            // As a line the six men spread more than 6 m along z and less than 1 m along x.
            Assert.True(Extent(men, p => p.z) > 6f && Extent(men, p => p.x) < 1f);
            // Narrowing the width to 5 pushes a man into a second rank, so the z spread shrinks
            // and the x spread grows.
            Click("Width −");
            StandInPlayerLoop.Run(4f);
            Assert.Equal(5, view.Width);
            Assert.True(Extent(men, p => p.z) < 6f && Extent(men, p => p.x) > 1f);
            Click("Column");
            StandInPlayerLoop.Run(4f);
            Assert.True(Extent(men, p => p.x) > 6f && Extent(men, p => p.z) < 1f);

            // A right click on the ground moves the formation there.
            Vector3 destination = Camera.main.WorldToScreenPoint(new Vector3(0f, 0f, 10f));
            Drag(1, destination, destination);
            StandInPlayerLoop.Run(6f);
            // After 6 s the men's average position lies within 1 m of the destination on both
            // axes.
            Assert.InRange(men.Average(m => m.data.hip.position.z), 9f, 11f);
            Assert.InRange(men.Average(m => m.data.hip.position.x), -1f, 1f);
        }

        [Fact]
        public void F7WithNoBattleRunningOpensNothing()
        {
            PluginStart.NewBattle();
            StandInGame.SpawnUnit("Sword", Team.Blue, Vector3.zero);
            StandInGame.SpawnUnit("Sword", Team.Red, new Vector3(20f, 0f, 0f));
            // No battle was started, so F7 must leave the window closed.
            PluginStart.PressKey(KeyCode.F7);
            Assert.False(BattleCommandUI.IsVisible);
        }

        [Fact]
        public void ShieldBearersFormARoofedTestudoAndTheManBehindAFallenFrontManTakesHisPlace()
        {
            PluginStart.NewBattle();
            var men = new List<Unit>();
            // Nine shield bearers: rank sets x (0, 1.5, 3) and file sets z. men[0..2] form the
            // front rank, nearest the enemy on -x.
            for (int rank = 0; rank < 3; rank++)
                for (int file = 0; file < 3; file++)
                    men.Add(StandInGame.SpawnUnit("ShieldBearer", Team.Blue, new Vector3(rank * 1.5f, 0f, (file - 1) * 1.5f)));
            StandInGame.SpawnUnit("Sword", Team.Red, new Vector3(-40f, 0f, 0f));
            PluginStart.StartBattle();
            PluginStart.Fight(3f);

            // Facing the enemy (-x), the front rank holds its shields upright as a wall, the
            // ranks behind hold theirs flat overhead as a roof.
            Assert.All(men.Take(3), m => Assert.True(Shield(m).forward.x < -0.9f));
            // A forward vector with y above 0.9, held above the head, means the shield lies flat
            // as a roof.
            Assert.All(men.Skip(3), m => Assert.True(Shield(m).forward.y > 0.9f && Shield(m).position.y > m.data.head.position.y));

            // Kills the front man of the first file; men[3] stands directly behind him.
            men[0].data.healthHandler.Die(null);
            PluginStart.Fight(3f);
            // The man behind him steps up into the front rank and lowers his roof shield into the wall.
            Assert.InRange(men[3].data.hip.position.x - men[1].data.hip.position.x, -0.25f, 0.25f);
            Assert.True(Shield(men[3]).forward.x < -0.9f);
        }

        [Fact]
        public void AHopliteRaisesItsShieldAndCrouchesWhileAnArrowComesAtIt()
        {
            PluginStart.NewBattle();
            Unit hoplite = StandInGame.SpawnUnit("Hoplite", Team.Blue, Vector3.zero);
            StandInGame.SpawnUnit("Archer", Team.Red, new Vector3(-22f, 0f, 0f));
            PluginStart.StartBattle();
            Transform shield = hoplite.holdingHandler.leftObject.transform;
            float carried = shield.position.y, standing = hoplite.data.hip.position.y;
            float raised = carried, lowest = standing;
            // Watches 150 frames (2.5 s), but counts only frames in which some projectile is in
            // flight.
            for (int frame = 0; frame < 150; frame++)
            {
                PluginStart.Fight(1f / 60f);
                if (Object.FindObjectsOfType<MoveTransform>().Length == 0)
                    continue;
                raised = Mathf.Max(raised, shield.position.y);
                lowest = Mathf.Min(lowest, hoplite.data.hip.position.y);
            }
            // The shield must rise more than 0.5 m and the hip drop more than 0.05 m below where
            // they began.
            Assert.True(raised > carried + 0.5f, "shield at " + raised + ", carried at " + carried);
            Assert.True(lowest < standing - 0.05f, "hip at " + lowest + ", standing at " + standing);
        }

        [Fact]
        public void PikemenFormRanksFacingTheEnemyAndLungeWithASarissaStep()
        {
            PluginStart.NewBattle();
            var men = new List<Unit>();
            for (int rank = 0; rank < 2; rank++)
                for (int file = 0; file < 3; file++)
                    men.Add(StandInGame.SpawnUnit("Pikeman", Team.Blue, new Vector3(rank * 1.5f, 0f, (file - 1) * 1.5f)));
            // The enemy stands off to the side at z = 6, so the block has to turn to face it.
            Unit enemy = StandInGame.SpawnUnit("Sword", Team.Red, new Vector3(-12f, 0f, 6f));
            PluginStart.StartBattle();
            float fastest = 0f;
            for (int frame = 0; frame < 360; frame++)
            {
                PluginStart.Fight(1f / 60f);
                // Records the fastest head speed over the 6 s of fighting.
                fastest = Mathf.Max(fastest, men.Max(m => m.data.head.GetComponent<Rigidbody>().velocity.magnitude));
            }
            // The block faces the enemy, the rear rank standing behind the front one file by file,
            // both ranks spaced alike.
            Vector3 centre = men.Aggregate(Vector3.zero, (sum, m) => sum + m.transform.position) / men.Count;
            Vector3 toEnemy = Flat(enemy.transform.position - centre).normalized;
            // A dot product above 0.9 keeps each man within about 26 degrees of the enemy
            // direction.
            Assert.All(men, m => Assert.True(Vector3.Dot(m.transform.forward, toEnemy) > 0.9f));
            Vector3 beside = Flat(men[1].transform.position - men[0].transform.position);
            Assert.True(beside.magnitude > 0.5f);
            for (int i = 0; i < 3; i++)
            {
                // Each rear man stands more than 0.5 m behind his front man, measured along the
                // enemy direction.
                Assert.True(Vector3.Dot(Flat(men[3 + i].transform.position - men[i].transform.position), toEnemy) < -0.5f);
                if (i > 0)
                {
                    // Neighbours in both ranks keep the same sideways gap as men[0] and men[1],
                    // within 0.15 m.
                    Assert.True((Flat(men[i].transform.position - men[i - 1].transform.position) - beside).magnitude < 0.15f);
                    Assert.True((Flat(men[3 + i].transform.position - men[2 + i].transform.position) - beside).magnitude < 0.15f);
                }
            }
            // In reach, the pikes lunge with a stepping man, not the native push of the whole body.
            Assert.All(men, m => Assert.NotNull(m.GetComponent<Testudo.SarissaAttackStep>()));
            // A head speed under 4 m/s shows the lunge came from a step, not from a push of the
            // whole body.
            Assert.True(fastest < 4f, "a body part reached " + fastest + " m/s");
        }

        [Fact]
        public void DraggingWithTheDragKeyDuringPlacementPlacesTheSelectedUnitOnAGrid()
        {
            PluginStart.NewBattle();
            StandInGame.Brush.UnitToSpawn = StandInGame.Blueprint("Sword");
            // The G key is held as the drag key and released in finally, so a failure cannot leave
            // it held.
            StandInPlayerLoop.SetKey(KeyCode.G, true);
            try
            {
                // The drag runs from (-12, 0, 0) to (-8.5, 0, 2), a 3.5 × 2 m box.
                Drag(0, Camera.main.WorldToScreenPoint(new Vector3(-12f, 0f, 0f)), Camera.main.WorldToScreenPoint(new Vector3(-8.5f, 0f, 2f)));
            }
            finally
            {
                StandInPlayerLoop.SetKey(KeyCode.G, false);
            }
            StandInPlayerLoop.Run(0.2f);

            // A 3.5 x 2 m drag at 1.12 m spots (a 1 m footprint and clearance) gives 4 x 2 units.
            List<Unit> placed = StandInGame.Units.ToList();
            // Four columns at 0, 1.12, 2.24 and 3.36 m fit in 3.5 m, and two rows at 0 and 1.12 m
            // fit in 2 m: 8 units.
            Assert.Equal(8, placed.Count);
            Assert.All(placed, u => Assert.Equal("Sword", u.unitBlueprint.Entity.Name));
            // Distinct with Near merges coordinates within 0.1 m, so each column or row counts
            // once.
            float[] xs = placed.Select(u => u.transform.position.x).OrderBy(x => x).Distinct(new Near()).ToArray();
            float[] zs = placed.Select(u => u.transform.position.z).OrderBy(z => z).Distinct(new Near()).ToArray();
            Assert.Equal(4, xs.Length);
            Assert.Equal(2, zs.Length);
            // Adjacent distinct columns and rows must sit 1.12 m apart, to two decimals.
            Assert.All(xs.Zip(xs.Skip(1), (a, b) => b - a).Concat(zs.Zip(zs.Skip(1), (a, b) => b - a)), step => Assert.Equal(1.12f, step, 2));
        }

        /// <summary>Presses a mouse button at one screen point and lets it go at another, a frame each.</summary>
        private static void Drag(int button, Vector3 from, Vector3 to)
        {
            StandInPlayerLoop.SetMousePosition(from);
            StandInPlayerLoop.SetMouseButton(button, true);
            StandInPlayerLoop.Step();
            StandInPlayerLoop.SetMousePosition(to);
            StandInPlayerLoop.Step();
            // The release happens at the second point, so passing the same point twice makes a
            // click.
            StandInPlayerLoop.SetMouseButton(button, false);
            StandInPlayerLoop.Step();
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        private static Transform Shield(Unit unit)
        {
            // The shield is whatever the unit holds in its left hand.
            return unit.holdingHandler.leftObject.transform;
        }

        private static void Click(string button)
        {
            StandInPlayerLoop.PressControl(button);
            StandInPlayerLoop.Step();
        }

        private static float Extent(IEnumerable<Unit> units, System.Func<Vector3, float> axis)
        {
            // The spread is the largest minus the smallest hip coordinate along the chosen axis.
            float[] values = units.Select(u => axis(u.data.hip.position)).ToArray();
            return values.Max() - values.Min();
        }

        private sealed class Near : IEqualityComparer<float>
        {
            /// <summary>
            /// Two floats count as equal when they lie within 0.1 of each other.
            /// </summary>
            public bool Equals(float a, float b) { return Mathf.Abs(a - b) < 0.1f; }
            /// <summary>
            /// A constant hash makes Distinct compare every value with Equals instead of splitting
            /// them by hash.
            /// </summary>
            public int GetHashCode(float value) { return 0; }
        }
    }
}
