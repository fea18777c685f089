// Stand-in-only entry point of the plain game stand-in, written from the plug-in's callers: it
// boots the game's services, content and scene objects, builds units the way the game would from
// a blueprint, moves the game between placement and battle, and runs the part of the game's AI
// that picks targets and attacks. The host and the tests share it. Not the game's code.
// Blueprint and item ids that the plug-in does not name are stand-in ids (9000000xx).
using System;
using System.Collections.Generic;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using TFBGames;
using UnityEngine;

namespace Landfall.TABS
{
    public static class StandInGame
    {
        public const int GroundLayer = 8;
        public const int UnitLayer = 9;
        public const int GroundMask = 1 << GroundLayer;

        private static readonly Dictionary<string, UnitBlueprint> Blueprints = new Dictionary<string, UnitBlueprint>();
        private static readonly List<Unit> LiveUnits = new List<Unit>();
        private static GameObject _arrow;
        private static BoxCollider _ground;
        private static int _runtimeIndex;

        /// <summary>The placement brush of the current scene (null before Boot).</summary>
        public static UnitPlacementBrush Brush { get; private set; }

        /// <summary>Live units, in spawn order.</summary>
        public static IReadOnlyList<Unit> Units
        {
            get
            {
                LiveUnits.RemoveAll(unit => unit == null);
                return LiveUnits;
            }
        }

        /// <summary>
        /// Registers the services, builds the content (blueprints and their prefabs) and the scene
        /// (camera, ground, placement objects) that are missing. Safe to call again.
        /// </summary>
        public static void Boot()
        {
            if (ServiceLocator.GetService<GameStateManager>() == null)
            {
                ServiceLocator.Register(new GameStateManager());
                ServiceLocator.Register(new GameModeService { CurrentGameMode = new SandboxGameMode() });
                ServiceLocator.Register(new InputService());
                ServiceLocator.Register<ITimeService>(new TimeService());
                ServiceLocator.Register(new FixedTimeStepService());
                Time.fixedDeltaTime = 1f / 60f;
            }
            if (_arrow == null) BuildContent();
            if (_ground == null) BuildScene();
        }

        /// <summary>A stand-in blueprint by its plain name ("Archer", "Knight", ...).</summary>
        public static UnitBlueprint Blueprint(string name)
        {
            Boot();
            UnitBlueprint blueprint;
            if (!Blueprints.TryGetValue(name, out blueprint)) throw new ArgumentException("No stand-in blueprint " + name);
            return blueprint;
        }

        public static Unit SpawnUnit(string blueprint, Team team, Vector3 position)
        {
            return SpawnUnit(Blueprint(blueprint), team, position, team == Team.Red ? Vector3.right : Vector3.left);
        }

        public static Unit SpawnUnit(string blueprint, Team team, Vector3 position, Vector3 facing)
        {
            return SpawnUnit(Blueprint(blueprint), team, position, facing);
        }

        /// <summary>
        /// Builds a unit as the game does: body rigidbodies with colliders, its handlers, its
        /// blueprint weapons in hand, the blueprint's extra objects, then the one-shot AI setup.
        /// </summary>
        public static Unit SpawnUnit(UnitBlueprint blueprint, Team team, Vector3 position, Vector3 facing)
        {
            Boot();
            facing.y = 0f;
            GameObject root = new GameObject(blueprint.Name);
            root.SetActive(false);
            root.transform.SetPositionAndRotation(position,
                Quaternion.LookRotation(facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward));
            Unit unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            Unit stats = blueprint.UnitBase.GetComponent<Unit>();

            Rigidbody hip = Part(root, "Hip", new Vector3(0f, 1f, 0f), new Vector3(0.35f, 0.2f, 0.25f), 4f);
            Rigidbody torso = Part(root, "Torso", new Vector3(0f, 1.35f, 0f), new Vector3(0.4f, 0.45f, 0.25f), 4f);
            Rigidbody head = Part(root, "Head", new Vector3(0f, 1.75f, 0f), new Vector3(0.25f, 0.28f, 0.25f), 2f);
            Rigidbody armLeft = Part(root, "armLeft", new Vector3(-0.3f, 1.4f, 0f), new Vector3(0.12f, 0.3f, 0.12f), 1f);
            Rigidbody armRight = Part(root, "armRight", new Vector3(0.3f, 1.4f, 0f), new Vector3(0.12f, 0.3f, 0.12f), 1f);
            Rigidbody handLeft = Part(root, "handLeft", new Vector3(-0.3f, 1.15f, 0.15f), new Vector3(0.1f, 0.1f, 0.1f), 0.5f);
            Rigidbody handRight = Part(root, "handRight", new Vector3(0.3f, 1.15f, 0.15f), new Vector3(0.1f, 0.1f, 0.1f), 0.5f);
            Rigidbody legLeft = Part(root, "legLeft", new Vector3(-0.12f, 0.6f, 0f), new Vector3(0.15f, 0.45f, 0.15f), 2f);
            Rigidbody legRight = Part(root, "legRight", new Vector3(0.12f, 0.6f, 0f), new Vector3(0.15f, 0.45f, 0.15f), 2f);
            Rigidbody footLeft = Part(root, "footLeft", new Vector3(-0.12f, 0.15f, 0.05f), new Vector3(0.12f, 0.15f, 0.25f), 1f);
            Rigidbody footRight = Part(root, "footRight", new Vector3(0.12f, 0.15f, 0.05f), new Vector3(0.12f, 0.15f, 0.25f), 1f);
            Rigidbody[] rigs = { hip, torso, head, armLeft, armRight, handLeft, handRight, legLeft, legRight, footLeft, footRight };
            Transform forward = new GameObject("CharacterForward").transform;
            forward.SetParent(root.transform, false);
            forward.localPosition = new Vector3(0f, 1f, 0f);

            RigidbodyHolder holder = root.AddComponent<RigidbodyHolder>();
            holder.AllRigs = rigs;
            data.unit = unit;
            data.allRigs = holder;
            data.mainRig = hip;
            data.hip = hip;
            data.torso = torso.transform;
            data.head = head.transform;
            data.leftArm = armLeft.transform;
            data.rightArm = armRight.transform;
            data.leftHand = handLeft.transform;
            data.rightHand = handRight.transform;
            data.legLeft = legLeft.transform;
            data.legRight = legRight.transform;
            data.footLeft = footLeft.transform;
            data.footRight = footRight.transform;
            data.characterForwardObject = forward;
            data.isGrounded = true;

            UnitAPI api = root.AddComponent<UnitAPI>();
            api.SetUnit(unit);
            data.healthHandler = root.AddComponent<HealthHandler>();
            unit.Team = team;
            unit.unitBlueprint = blueprint;
            unit.data = data;
            unit.api = api;
            unit.WeaponHandler = root.AddComponent<WeaponHandler>();
            unit.holdingHandler = root.AddComponent<HoldingHandler>();
            unit.Hip = hip.transform;
            unit.RuntimeIndex = ++_runtimeIndex;
            unit.m_AttackDistance = stats.m_AttackDistance;
            unit.m_PreferedDistance = stats.m_PreferedDistance;
            unit.PlacementSquare = stats.PlacementSquare;
            root.AddComponent<RotationHandler>();
            root.AddComponent<StandingHandler>().data = data;
            AnimationHandler animation = root.AddComponent<AnimationHandler>();
            StepHandler step = root.AddComponent<StepHandler>();
            step.anim = animation;
            step.data = data;
            root.AddComponent<MovementHandler>().data = data;
            Balance balance = root.AddComponent<Balance>();
            balance.data = data;
            balance.balanceData = new[] { new BalanceDataInstance { rig = head }, new BalanceDataInstance { rig = torso } };
            root.AddComponent<RagdollHandler>();
            root.AddComponent<SinkOnDeath>();
            UnitRig props = root.AddComponent<UnitRig>();
            if (blueprint.Entity.GUID == new DatabaseID(-1, 1186604180))
            {
                props.AddItem(Armour("CP_Crusader_Knight_Helmet", head.transform, new Vector3(0.31f, 0.34f, 0.31f)));
                props.AddItem(Armour("CP_Medieval_ChestArmor001", torso.transform, new Vector3(0.46f, 0.5f, 0.31f)));
            }
            root.SetActive(true);

            var spawned = new List<GameObject>();
            float lowest = float.PositiveInfinity;
            foreach (Weapon weapon in new[]
            {
                blueprint.SetWeapon(unit, team, blueprint.RightWeapon, blueprint.RightWeaponData,
                    HoldingHandler.HandType.Right, Quaternion.identity, spawned, false),
                blueprint.SetWeapon(unit, team, blueprint.LeftWeapon, null,
                    HoldingHandler.HandType.Left, Quaternion.identity, spawned, false)
            })
            {
                if (weapon != null) lowest = Mathf.Min(lowest, weapon.internalCooldown);
            }
            unit.lowestAttackTimeOfWeapons = float.IsInfinity(lowest) ? 1f : lowest;
            if (unit.WeaponHandler.rightWeapon is RangeWeapon) root.AddComponent<UnitBowAnimation>();
            blueprint.TrySpawnAdditionalObjects(team, unit);
            api.Initialize();
            LiveUnits.Add(unit);
            return unit;
        }

        /// <summary>The ground straight below a point (the units' grounding test; the ground is the battlefield's only terrain).</summary>
        internal static bool RaycastGround(Vector3 from, float distance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return _ground != null && _ground.Raycast(new Ray(from, Vector3.down), out hit, distance);
        }

        /// <summary>Destroys every unit at once.</summary>
        public static void Clear()
        {
            foreach (Unit unit in LiveUnits)
                if (unit != null) UnityEngine.Object.DestroyImmediate(unit.gameObject);
            LiveUnits.Clear();
        }

        public static void EnterPlacement()
        {
            Boot();
            ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
        }

        public static void StartBattle()
        {
            Boot();
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        }

        /// <summary>
        /// The game's targeting, run once a frame in battle: each live unit takes its nearest live
        /// enemy as target, looks at it, walks toward it while it is beyond the AI's attack
        /// distance and, when it is within it and a weapon is ready, attacks it.
        /// </summary>
        public static void AttackNearestEnemies()
        {
            List<Unit> units = LiveUnits.FindAll(unit => unit != null && !unit.dead && unit.data.mainRig != null);
            Vector3[] positions = units.ConvertAll(unit => unit.data.mainRig.position).ToArray();
            for (int i = 0; i < units.Count; i++)
            {
                int enemy = -1;
                float best = float.PositiveInfinity;
                for (int j = 0; j < units.Count; j++)
                {
                    float distance = (positions[j] - positions[i]).sqrMagnitude;
                    if (units[j].Team != units[i].Team && distance < best)
                    {
                        best = distance;
                        enemy = j;
                    }
                }
                MovementHandler movement = units[i].GetComponent<MovementHandler>();
                if (movement != null) movement.force = Vector3.zero;
                if (enemy < 0) continue;
                Unit unit = units[i];
                Rigidbody target = units[enemy].data.mainRig;
                unit.data.targetData = units[enemy].data;
                unit.data.targetMainRig = target;
                Vector3 toward = positions[enemy] - positions[i];
                unit.api.SetLookDirection(toward);
                if (movement != null && toward.magnitude > unit.api.AttackDistance)
                    movement.force = new Vector3(toward.x, 0f, toward.z).normalized;
                WeaponHandler weapons = unit.WeaponHandler;
                bool ready = (weapons.rightWeapon != null && weapons.rightWeapon.Ready) ||
                    (weapons.leftWeapon != null && weapons.leftWeapon.Ready);
                if (toward.magnitude <= unit.api.AttackDistance && ready)
                    weapons.Attack(positions[enemy], target, toward.normalized, WeaponHandler.ForceWeapon.both);
            }
        }

        private static Rigidbody Part(GameObject root, string name, Vector3 localPosition, Vector3 size, float mass)
        {
            GameObject part = new GameObject(name);
            part.layer = UnitLayer;
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = localPosition;
            Rigidbody rig = part.AddComponent<Rigidbody>();
            rig.mass = mass;
            rig.useGravity = false;
            part.AddComponent<BoxCollider>().size = size;
            return rig;
        }

        /// <summary>A worn steel plate: a box just outside the body part it covers.</summary>
        private static PropItem Armour(string name, Transform bodyPart, Vector3 size)
        {
            GameObject plate = new GameObject(name);
            plate.transform.SetParent(bodyPart, false);
            AddBoxRenderer(plate, name, size);
            return plate.AddComponent<PropItem>();
        }

        private static void AddBoxRenderer(GameObject target, string meshName, Vector3 size)
        {
            target.AddComponent<MeshFilter>().sharedMesh = BoxMesh(meshName, size);
            target.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Steel" };
        }

        /// <summary>A readable box mesh, one submesh, faces wound so that their normals point out.</summary>
        private static Mesh BoxMesh(string name, Vector3 size)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Vector3 half = size * 0.5f;
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in normals)
            {
                Vector3 u = Vector3.Cross(normal, normal.y == 0f ? Vector3.up : Vector3.forward);
                Vector3 v = Vector3.Cross(u, normal);
                Vector3 centre = Vector3.Scale(normal, half);
                int first = vertices.Count;
                foreach (Vector2 corner in new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) })
                    vertices.Add(centre + Vector3.Scale(u * corner.x + v * corner.y, half));
                bool outward = Vector3.Dot(Vector3.Cross(vertices[first + 1] - vertices[first], vertices[first + 2] - vertices[first]), normal) > 0f;
                triangles.AddRange(outward
                    ? new[] { first, first + 1, first + 2, first, first + 2, first + 3 }
                    : new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0, true);
            return mesh;
        }

        private static void BuildScene()
        {
            GameObject ground = new GameObject("Ground");
            ground.layer = GroundLayer;
            _ground = ground.AddComponent<BoxCollider>();
            _ground.size = new Vector3(1000f, 1f, 1000f);
            _ground.center = new Vector3(0f, -0.5f, 0f);

            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetPositionAndRotation(new Vector3(0f, 20f, -40f),
                Quaternion.LookRotation(new Vector3(0f, -20f, 40f)));
            Camera camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<MainCam>();
            cameraObject.AddComponent<MouseLook>();
            SandboxPlacementCamera placementCamera = cameraObject.AddComponent<SandboxPlacementCamera>();
            cameraObject.AddComponent<CameraSpawnObject>().objectsToSpawn = new[] { _arrow };
            new GameObject("Cursor Manager").AddComponent<CursorManager>();

            GameObject placement = new GameObject("Unit Placement");
            Brush = placement.AddComponent<UnitPlacementBrush>();
            GameSceneSequencer sequencer = placement.AddComponent<GameSceneSequencer>();
            sequencer.SetCamera(camera);
            PlacementCursor cursor = placement.AddComponent<PlacementCursor>();
            cursor.PrimaryActionMask = GroundMask;
            cursor.InvalidUnitPlacementMask = 1 << UnitLayer;
            Brush.Setup(placement.AddComponent<CursorController>(), sequencer, placementCamera);
            Brush.Cursor = cursor;
            Brush.BrushBehaviour = new BrushBehaviourSandbox(Brush);
        }

        /// <summary>Builds the blueprints and their prefabs (assets: in no scene, kept across scenes).</summary>
        private static void BuildContent()
        {
            Blueprints.Clear();

            _arrow = Projectile("Arrow", 24023596, "Regular Arrow");
            GameObject firework = Projectile("Firework", 900000090, "Firework Rocket");
            GameObject bow = Bow("Bow", _arrow);
            GameObject fireworkBow = Bow("Firework Bow", firework);
            GameObject sword = Melee("Sword_Short", 900000101, "Short Sword", new Vector3(0.06f, 0.06f, 0.9f), 1f, false);
            GameObject knightSword = Melee("Sword_Medieval", 900000102, "Knight Sword", new Vector3(0.06f, 0.06f, 1f), 1.2f, false);
            GameObject spear = Melee("Spear_Hoplite", 900000103, "Hoplite Spear", new Vector3(0.05f, 0.05f, 2f), 1.5f, true);
            GameObject sarissa = Melee("Spear_Greek_1 Weapons_VB", 900000104, "Sarissa", new Vector3(0.05f, 0.05f, 5f), 2f, true);
            GameObject pike = Melee("Leg_Pike_1 Weapons_VB", 900000105, "Pike", new Vector3(0.05f, 0.05f, 4f), 2f, true);
            GameObject axe = Melee("Axe_Viking", 900000106, "Viking Axe", new Vector3(0.08f, 0.2f, 0.8f), 1.2f, false);
            GameObject towerShield = Melee("Shield_Tower_1 Weapons_VB", 237261978, "Ancient Tower Shield", new Vector3(0.6f, 1f, 0.08f), 2f, true);
            GameObject hopliteShield = Melee("HopliteShield_1 Weapons_VB", 900000107, "Hoplite Shield", new Vector3(0.8f, 0.8f, 0.08f), 2f, true);
            GameObject vikingShield = Melee("Shield_Viking", 900000108, "Viking Shield", new Vector3(0.7f, 0.7f, 0.08f), 2f, true);
            GameObject knightShield = Melee("Shield_Medieval", 1567269846, "Medieval Knight Shield", new Vector3(0.5f, 0.7f, 0.08f), 2f, true);
            GameObject shieldModel = new GameObject("CP_Medieval_Shield001");
            shieldModel.transform.SetParent(knightShield.transform, false);
            GameObject lod = new GameObject("LOD0");
            lod.transform.SetParent(shieldModel.transform, false);
            AddBoxRenderer(lod, "CP_Medieval_Shield001_LOD0", new Vector3(0.52f, 0.72f, 0.1f));

            GameObject knightCharge = Prefab("KnightCharge");
            knightCharge.AddComponent<ConditionalEvent>();
            knightCharge.AddComponent<DodgeMove>();
            GameObject parry = Prefab("SwordArtParry");
            parry.AddComponent<ConditionalEvent>();
            parry.AddComponent<Parry>();

            Define("Archer", 1456402892, bow, null, 30f, 20f);
            Define("FireworkArcher", 1428441229, fireworkBow, null, 30f, 20f);
            Define("ShieldBearer", 900000001, sword, towerShield, 2.5f, 1.5f);
            Define("Hoplite", 1482997760, spear, hopliteShield, 3f, 2f);
            Define("Sarissa", 1444337532, sarissa, null, 5f, 4f);
            Define("Pikeman", 1368680706, pike, null, 4.5f, 3.5f);
            Define("Knight", 1186604180, knightSword, knightShield, 2.5f, 1.5f).objectsToSpawnAsChildren = new[] { knightCharge };
            Define("Squire", 900000002, sword, null, 2.5f, 1.5f);
            Define("VikingBrawler", 614552816, axe, vikingShield, 2.5f, 1.5f);
            Define("Sword", 2091056717, sword, null, 2.5f, 1.5f);
            Define("Teacher", 2014034717, sword, null, 2.5f, 1.5f).objectsToSpawnAsChildren = new[] { parry };
        }

        private static UnitBlueprint Define(string name, int id, GameObject right, GameObject left, float attackDistance, float preferedDistance)
        {
            GameObject unitBase = Prefab(name + " Base");
            Unit stats = unitBase.AddComponent<Unit>();
            stats.m_AttackDistance = attackDistance;
            stats.m_PreferedDistance = preferedDistance;
            var blueprint = new UnitBlueprint
            {
                Entity = new Entity { GUID = new DatabaseID(-1, id), Name = name },
                UnitBase = unitBase,
                RightWeapon = right,
                RightWeaponData = new PropItemData(),
                LeftWeapon = left
            };
            Blueprints[name] = blueprint;
            DM.ContentDatabase.Instance().Add(blueprint);
            return blueprint;
        }

        private static GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name);
            StandInPlayerLoop.MakePrefab(prefab);
            return prefab;
        }

        /// <summary>A projectile: a kinematic body that flies, ray-casts its trail, hits and sticks.</summary>
        private static GameObject Projectile(string name, int id, string entityName)
        {
            GameObject projectile = Prefab(name);
            Rigidbody rig = projectile.AddComponent<Rigidbody>();
            rig.isKinematic = true;
            rig.useGravity = false;
            projectile.AddComponent<MoveTransform>();
            projectile.AddComponent<RaycastTrail>();
            projectile.AddComponent<ProjectileHit>();
            projectile.AddComponent<ProjectileStick>();
            projectile.AddComponent<TeamHolder>();
            projectile.AddComponent<ProjectileEntity>().Entity = new Entity { GUID = new DatabaseID(-1, id), Name = entityName };
            new GameObject("Mid").transform.SetParent(projectile.transform, false);
            return projectile;
        }

        /// <summary>A weapon body: rigidbody, collider, holdable grip and item entity.</summary>
        private static T WeaponBody<T>(string name, int itemId, string itemName, Vector3 size, float cooldown) where T : Weapon
        {
            GameObject weapon = Prefab(name);
            weapon.layer = UnitLayer;
            Rigidbody rig = weapon.AddComponent<Rigidbody>();
            rig.useGravity = false;
            weapon.AddComponent<BoxCollider>().size = size;
            weapon.AddComponent<Holdable>().rig = rig;
            weapon.AddComponent<WeaponItem>().Entity = new Entity { GUID = new DatabaseID(-1, itemId), Name = itemName };
            T component = weapon.AddComponent<T>();
            component.rigidbody = rig;
            component.internalCooldown = cooldown;
            return component;
        }

        private static GameObject Bow(string name, GameObject projectile)
        {
            RangeWeapon bow = WeaponBody<RangeWeapon>(name, name == "Bow" ? 900000109 : 900000110, name, new Vector3(0.05f, 1f, 0.1f), 2f);
            Transform muzzle = new GameObject("ShootPosition").transform;
            muzzle.SetParent(bow.transform, false);
            muzzle.localPosition = new Vector3(0f, 0f, 0.3f);
            bow.Setup(projectile, muzzle, 0.2f);
            return bow.gameObject;
        }

        /// <summary>A melee weapon or shield; a lunging one (spear, pike, shield bash) moves the whole body.</summary>
        private static GameObject Melee(string name, int itemId, string itemName, Vector3 size, float cooldown, bool lunge)
        {
            MeleeWeapon weapon = WeaponBody<MeleeWeapon>(name, itemId, itemName, size, cooldown);
            weapon.gameObject.AddComponent<CollisionWeapon>();
            if (lunge) weapon.gameObject.AddComponent<WeaponForceAnimation>();
            return weapon.gameObject;
        }
    }
}
