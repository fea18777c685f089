// Plain stand-in for the game's content types (ids, entities, blueprints, the content database),
// written from the plug-in's callers. Not the game's code: only what the plug-in reads or calls.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    public enum DamageType { Default }

    /// <summary>A database key: a mod id and an entity id.</summary>
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int modID;
        public int m_ID;

        public DatabaseID(int modId, int id) { modID = modId; m_ID = id; }

        public bool Equals(DatabaseID other) { return modID == other.modID && m_ID == other.m_ID; }
        public override bool Equals(object obj) { return obj is DatabaseID other && Equals(other); }
        public override int GetHashCode() { return modID * 397 ^ m_ID; }
        public override string ToString() { return modID + ":" + m_ID; }
        public static bool operator ==(DatabaseID a, DatabaseID b) { return a.Equals(b); }
        public static bool operator !=(DatabaseID a, DatabaseID b) { return !a.Equals(b); }
    }

    /// <summary>Identity of a database entry (unit, weapon or prop).</summary>
    [Serializable]
    public class Entity
    {
        public DatabaseID GUID;
        public string Name;
        public Sprite SmallSpriteIcon;
    }

    /// <summary>Per-weapon data the blueprint hands to SetWeapon.</summary>
    [Serializable]
    public class PropItemData
    {
    }

    /// <summary>A unit's placement footprint.</summary>
    [Serializable]
    public class PlacementSquare
    {
        public Vector3 Size = new Vector3(1f, 1f, 1f);
    }

    /// <summary>
    /// A unit type: its entity, its weapon prefabs and the objects spawned with it.
    /// </summary>
    public class UnitBlueprint
    {
        public Entity Entity = new Entity();
        public bool IsCustomUnit;
        public bool IsModUnit;
        public GameObject UnitBase;
        public GameObject RightWeapon;
        public GameObject LeftWeapon;
        public PropItemData RightWeaponData;
        public UnitBlueprint Mount;
        public UnitBlueprint[] UnitRiders = new UnitBlueprint[0];
        public Mesh PlacementMesh;
        public float sizeMultiplier = 1f;
        internal GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        internal bool holdinigWithTwoHands = false;

        public string Name { get { return Entity == null ? null : Entity.Name; } }

        /// <summary>
        /// Instantiates a weapon prefab for the unit, hands it to the unit's WeaponHandler and puts
        /// it in the given hand of its HoldingHandler.
        /// </summary>
        public Weapon SetWeapon(Unit unit, Team team, GameObject weaponPrefab, PropItemData weaponData,
            HoldingHandler.HandType handType, Quaternion rotation, List<GameObject> spawnedObjects, bool isMount)
        {
            if (unit == null || weaponPrefab == null) return null;
            HoldingHandler holding = unit.holdingHandler;
            Transform hand = holding == null ? unit.transform : holding.HandTransform(handType);
            GameObject spawned = UnityEngine.Object.Instantiate(weaponPrefab, hand.position,
                unit.transform.rotation * rotation, unit.transform);
            spawned.name = weaponPrefab.name;
            if (spawnedObjects != null) spawnedObjects.Add(spawned);
            Weapon weapon = spawned.GetComponent<Weapon>();
            if (weapon == null) return null;
            weapon.connectedData = unit.data;
            foreach (CollisionWeapon collisionWeapon in spawned.GetComponentsInChildren<CollisionWeapon>(true))
                collisionWeapon.ownUnit = unit;
            if (unit.WeaponHandler != null) unit.WeaponHandler.SetWeapon(weapon, handType);
            Holdable holdable = spawned.GetComponent<Holdable>();
            if (holding != null && holdable != null)
                holding.GrabObject(holdable, handType, holdinigWithTwoHands && handType == HoldingHandler.HandType.Right);
            return weapon;
        }

        /// <summary>
        /// Spawns the blueprint's child objects (helpers such as a charge trigger) under the unit.
        /// </summary>
        public void TrySpawnAdditionalObjects(Team team, Unit unit)
        {
            if (unit == null || objectsToSpawnAsChildren == null) return;
            foreach (GameObject prefab in objectsToSpawnAsChildren)
            {
                if (prefab == null) continue;
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, unit.transform.position,
                    unit.transform.rotation, unit.transform);
                spawned.name = prefab.name;
            }
        }
    }
}

namespace DM
{
    /// <summary>The game's content database: blueprints by id.</summary>
    public class ContentDatabase
    {
        private static ContentDatabase _instance;
        private readonly Dictionary<DatabaseID, UnitBlueprint> _blueprints = new Dictionary<DatabaseID, UnitBlueprint>();

        public static ContentDatabase Instance()
        {
            if (_instance == null) _instance = new ContentDatabase();
            return _instance;
        }

        public UnitBlueprint GetUnitBlueprint(DatabaseID id)
        {
            UnitBlueprint blueprint;
            return _blueprints.TryGetValue(id, out blueprint) ? blueprint : null;
        }

        internal void Add(UnitBlueprint blueprint)
        {
            _blueprints[blueprint.Entity.GUID] = blueprint;
        }
    }
}
