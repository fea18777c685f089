// Plain stand-in for the game's unit components, written from the plug-in's callers. Not the
// game's code: no AI, animation or ragdoll physics, only the fields the plug-in reads and plain
// bodies for the methods it patches or calls.
// Patched methods whose names the plug-in does not give (stand-in choices): UnitAPI.Initialize,
// UnitAPI.SetLookDirection, UnitAPI.SetMovementSpeed, MovementHandler.Move,
// RotationHandler.BatchedFixedUpdate, Parry.DoParry.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

/// <summary>A unit's body and state: its rigidbodies, health, grounding and current target.</summary>
public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public HealthHandler healthHandler;
    public RigidbodyHolder allRigs;
    public Rigidbody mainRig;
    public Rigidbody hip;
    public Transform torso;
    public Transform head;
    public Transform leftArm;
    public Transform rightArm;
    public Transform leftHand;
    public Transform rightHand;
    public Transform legLeft;
    public Transform legRight;
    public Transform footLeft;
    public Transform footRight;
    public Transform characterForwardObject;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool Dead;
    public bool isGrounded;
    public float sinceGrounded;
    public float fallTime;
    public float ragdollControl = 1f;
    public Rigidbody targetMainRig;
    public DataHandler targetData;
    public bool isRight;
    public float sinceSwitchedStep;

    /// <summary>How fast contact with the ground takes a body's velocity away (per second).</summary>
    internal const float GroundFriction = 2f;

    /// <summary>
    /// The stand-in has no physics engine: the body moves as one with its main rigidbody (the
    /// hip, which the joints would make the rest follow) by its horizontal velocity, and ground
    /// friction takes every body's velocity away. The unit is grounded while a short ray down from
    /// the hip meets the ground.
    /// </summary>
    private void FixedUpdate()
    {
        if (mainRig != null && allRigs != null)
        {
            Vector3 velocity = mainRig.velocity;
            transform.position += new Vector3(velocity.x, 0f, velocity.z) * Time.fixedDeltaTime;
            float keep = Mathf.Clamp01(1f - GroundFriction * Time.fixedDeltaTime);
            foreach (Rigidbody rig in allRigs.AllRigs)
            {
                rig.velocity *= keep;
                rig.angularVelocity *= keep;
            }
        }
        RaycastHit ground;
        isGrounded = !Dead && hip != null && StandInGame.RaycastGround(hip.position, 1.5f, out ground);
        sinceGrounded = isGrounded ? 0f : sinceGrounded + Time.fixedDeltaTime;
        sinceSwitchedStep += Time.fixedDeltaTime;
    }
}

namespace Landfall.TABS
{
    /// <summary>A unit on the battlefield.</summary>
    public class Unit : MonoBehaviour
    {
        public enum UnitType { GroundUnit }

        public Team Team;
        public UnitBlueprint unitBlueprint;
        public DataHandler data;
        public UnitAPI api;
        public WeaponHandler WeaponHandler;
        public HoldingHandler holdingHandler;
        public Transform Hip;
        public bool dead;
        public int RuntimeIndex;
        public UnitType unitType;
        public PlacementSquare PlacementSquare = new PlacementSquare();
        public bool IsRemotelyControlled;
        public bool IsInPool;
        public bool IsRider;
        public bool IsRiderWithLinkedMount;
        public float m_AttackDistance = 2.5f;
        public float m_PreferedDistance = 1.5f;
        public float lowestAttackTimeOfWeapons = 1f;
        public float InRangeAttackCooldown;

        private void Update()
        {
            InRangeAttackCooldown = Mathf.Max(0f, InRangeAttackCooldown - Time.deltaTime);
        }

        /// <summary>Attacks with whatever the weapon handler holds and starts the in-range cooldown.</summary>
        public void Attack(Vector3 target, Rigidbody targetRig, Vector3 direction)
        {
            if (dead || WeaponHandler == null) return;
            WeaponHandler.Attack(target, targetRig, direction, WeaponHandler.ForceWeapon.both);
            InRangeAttackCooldown = lowestAttackTimeOfWeapons;
        }

        /// <summary>Told by an attacker's weapon; the unit's conditional events (parries) react.</summary>
        public void WasAttacked(Rigidbody attackerRig, Rigidbody weaponRig)
        {
            if (dead) return;
            foreach (ConditionalEvent conditionalEvent in GetComponentsInChildren<ConditionalEvent>())
                conditionalEvent.OnAttacked(weaponRig);
        }
    }

    /// <summary>Every rigidbody of a unit's body.</summary>
    public class RigidbodyHolder : MonoBehaviour
    {
        public Rigidbody[] AllRigs = new Rigidbody[0];
    }

    /// <summary>Anything that can take damage.</summary>
    public class Damagable : MonoBehaviour
    {
        public virtual void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
        {
        }
    }

    /// <summary>Lowers the unit's health and kills it at zero.</summary>
    public class HealthHandler : Damagable
    {
        private Unit unit;
        private DataHandler data;
        private Action DieAction;
        public event Action<Unit> UnitDied;

        private void Awake()
        {
            data = GetComponent<DataHandler>();
            unit = GetComponent<Unit>();
        }

        public void AddDieAction(Action action) { DieAction += action; }
        public void RemoveDieAction(Action action) { DieAction -= action; }

        public override void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
        {
            if (data == null || data.Dead || damage <= 0f) return;
            data.health -= damage;
            if (data.health <= 0f) Die(damager);
        }

        /// <summary>Marks the unit dead, lets go of its weapons and tells the listeners; false if it already was.</summary>
        public bool Die(Unit damager)
        {
            if (data == null || data.Dead) return false;
            data.health = 0f;
            data.Dead = true;
            data.ragdollControl = 0f;
            if (unit != null)
            {
                unit.dead = true;
                if (unit.holdingHandler != null) unit.holdingHandler.LetGoOfAll();
            }
            if (DieAction != null) DieAction();
            if (UnitDied != null) UnitDied(unit);
            foreach (SinkOnDeath sink in GetComponentsInChildren<SinkOnDeath>()) sink.Sink();
            return true;
        }
    }

    /// <summary>Sinks a corpse out of the battle: removes it after a delay.</summary>
    public class SinkOnDeath : MonoBehaviour
    {
        public float sinkDelay = 5f;

        public void Sink()
        {
            Destroy(gameObject, sinkDelay);
        }
    }

    /// <summary>Marks a body that goes limp.</summary>
    public class RagdollHandler : MonoBehaviour
    {
    }

    /// <summary>Turns a unit toward its look direction each fixed step.</summary>
    public class RotationHandler : MonoBehaviour
    {
        private Rigidbody torso;
        private DataHandler data;
        private UnitAPI api;
        public float turnSpeed = 10f;

        private void Awake()
        {
            data = GetComponent<DataHandler>();
            api = GetComponent<UnitAPI>();
            torso = data == null || data.torso == null ? null : data.torso.GetComponent<Rigidbody>();
        }

        private void FixedUpdate() { BatchedFixedUpdate(); }

        /// <summary>With no physics solver the whole unit turns (about its root) toward the look direction.</summary>
        public void BatchedFixedUpdate()
        {
            if (data == null || data.Dead || api == null || torso == null) return;
            Vector3 look = api.LookDirection;
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(look),
                Mathf.Clamp01(turnSpeed * Time.fixedDeltaTime));
        }
    }

    /// <summary>Holds a unit's hip up off the ground.</summary>
    public class StandingHandler : MonoBehaviour
    {
        public DataHandler data;
        public float selfOffset;
        public float standingHeight = 1f;

        private void FixedUpdate() { BatchedFixedUpdate(); }

        /// <summary>
        /// Brings the hip toward its standing height above the ground, less selfOffset (directly:
        /// the stand-in has no physics solver).
        /// </summary>
        public void BatchedFixedUpdate()
        {
            if (data == null || data.Dead || !data.isGrounded || data.hip == null) return;
            RaycastHit hit;
            if (!StandInGame.RaycastGround(data.hip.position, 2f, out hit)) return;
            float error = standingHeight - selfOffset - hit.distance;
            data.hip.MovePosition(data.hip.position + Vector3.up * error * Mathf.Clamp01(10f * Time.fixedDeltaTime));
        }
    }

    /// <summary>Alternates the stepping leg: at once when the unit starts moving, then every stepTime.</summary>
    public class StepHandler : MonoBehaviour
    {
        public AnimationHandler anim;
        public DataHandler data;
        public bool lastWasIdle = true;
        public float sinceSwitched;
        public float stepTime = 0.4f;

        private void Update() { BatchedUpdate(); }

        public void BatchedUpdate()
        {
            if (data == null || data.Dead) return;
            sinceSwitched += Time.deltaTime;
            bool idle = anim == null || anim.currentState == 0;
            if (!idle && (lastWasIdle || sinceSwitched > stepTime))
            {
                data.isRight = !data.isRight;
                data.sinceSwitchedStep = 0f;
                sinceSwitched = 0f;
            }
            lastWasIdle = idle;
        }
    }

    /// <summary>The unit's current movement animation state (0 idle, 1 walk, 2 run, 3 attack step).</summary>
    public class AnimationHandler : MonoBehaviour
    {
        public int currentState;
    }

    /// <summary>How hard one kind of movement pushes.</summary>
    [Serializable]
    public class MovementInstance
    {
        public float force = 2f;
    }

    /// <summary>Walks the unit with its movement force.</summary>
    public class MovementHandler : MonoBehaviour
    {
        /// <summary>The movement force of this step (zero while the unit has nowhere to go).</summary>
        public Vector3 force;
        public DataHandler data;
        public MovementInstance currentMovement = new MovementInstance();
        internal float speed = 1f;

        private void FixedUpdate()
        {
            if (data != null && !data.Dead && data.isGrounded) Move(force, currentMovement);
        }

        /// <summary>
        /// Pushes every body of the unit: the horizontal force, scaled by the movement's force and
        /// the unit's speed, is the walking speed the body reaches against ground friction.
        /// </summary>
        public void Move(Vector3 direction, MovementInstance movement)
        {
            if (data == null || data.allRigs == null || movement == null) return;
            Vector3 walk = new Vector3(force.x, 0f, force.z) * movement.force * speed;
            foreach (Rigidbody rig in data.allRigs.AllRigs)
                if (rig != null) rig.AddForce(walk * DataHandler.GroundFriction, ForceMode.Acceleration);
        }
    }

    /// <summary>One balance target of the unit.</summary>
    [Serializable]
    public class BalanceDataInstance
    {
        public Rigidbody rig;
        public float force = 1f;
    }

    /// <summary>Keeps a unit's upper body upright while it is not falling.</summary>
    public class Balance : MonoBehaviour
    {
        public DataHandler data;
        public float forceMultiplier = 1f;
        public BalanceDataInstance[] balanceData = new BalanceDataInstance[0];

        private void FixedUpdate()
        {
            foreach (BalanceDataInstance instance in balanceData) DoBalance(instance);
        }

        /// <summary>Turns the body part toward upright, faster with a larger force (directly: no physics solver).</summary>
        public void DoBalance(BalanceDataInstance balanceDataInstance)
        {
            if (data == null || Fall()) return;
            float strength = forceMultiplier * balanceDataInstance.force;
            Rigidbody rig = balanceDataInstance.rig;
            if (rig == null) return;
            Quaternion upright = Quaternion.FromToRotation(rig.transform.up, Vector3.up) * rig.rotation;
            rig.MoveRotation(Quaternion.Slerp(rig.rotation, upright, Mathf.Clamp01(strength * Time.fixedDeltaTime)));
        }

        /// <summary>True while the unit is down: dead or not grounded for a moment.</summary>
        public bool Fall()
        {
            return data.Dead || data.sinceGrounded > 0.5f;
        }
    }

    /// <summary>A unit's worn props.</summary>
    public class UnitRig : MonoBehaviour
    {
        private List<PropItem> m_items = new List<PropItem>();

        internal void AddItem(PropItem item) { m_items.Add(item); }
    }

    /// <summary>A worn prop (armour, helmet); its game objects hold the renderers.</summary>
    public class PropItem : MonoBehaviour
    {
        private GameObject[] m_gameObjects = new GameObject[0];
        public bool IsReallyEquipped = true;
        public event Action EOnEquip;
        public event Action EOnRemove;

        public void Equip()
        {
            IsReallyEquipped = true;
            if (EOnEquip != null) EOnEquip();
        }

        public void Remove()
        {
            IsReallyEquipped = false;
            if (EOnRemove != null) EOnRemove();
        }
    }

    /// <summary>Draws the bow; resets its pose when the unit dies.</summary>
    public class UnitBowAnimation : MonoBehaviour
    {
        private Weapon bow;
        private HealthHandler healthHandler;

        private void Start()
        {
            bow = GetComponentInChildren<RangeWeapon>();
            healthHandler = GetComponentInParent<HealthHandler>();
            if (healthHandler != null) healthHandler.AddDieAction(ResetPos);
        }

        public void ResetPos()
        {
            if (bow != null) bow.transform.localRotation = Quaternion.identity;
        }
    }

    /// <summary>A unit's mount link.</summary>
    public class Mount : MonoBehaviour
    {
        public bool IsMounted;
    }

    /// <summary>Pushes rigidbodies away and damages units within its radius.</summary>
    public class Explosion : MonoBehaviour
    {
        public float radius = 3f;
        public float force = 500f;
        public float damage = 50f;

        public void Explode()
        {
            var seen = new HashSet<Rigidbody>();
            var hits = new Collider[256];
            int count = Physics.OverlapSphereNonAlloc(transform.position, radius, hits, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Rigidbody rig = hits[i].attachedRigidbody;
                if (rig != null && seen.Add(rig))
                {
                    Vector3 away = rig.position - transform.position;
                    rig.AddForce(away.normalized * force, ForceMode.Impulse);
                }
                HealthHandler health = hits[i].GetComponentInParent<HealthHandler>();
                if (health != null) health.TakeDamage(damage, Vector3.up, null, DamageType.Default);
            }
        }
    }

    /// <summary>Watches for an enemy attack and fires the unit's reaction (a parry, a dodge).</summary>
    public class ConditionalEvent : MonoBehaviour
    {
        public DataHandler data;
        public Rigidbody cachedEnemyWeapon;

        private void Awake()
        {
            if (data == null) data = GetComponentInParent<DataHandler>();
        }

        internal void OnAttacked(Rigidbody enemyWeapon)
        {
            cachedEnemyWeapon = enemyWeapon;
            foreach (Parry parry in GetComponentsInChildren<Parry>()) parry.DoParry();
            foreach (DodgeMove dodge in GetComponentsInChildren<DodgeMove>()) dodge.Dodge();
        }
    }

    /// <summary>Steps the unit aside.</summary>
    public class DodgeMove : MonoBehaviour
    {
        public float force = 5f;

        internal void Dodge()
        {
            DataHandler data = GetComponentInParent<DataHandler>();
            if (data != null && data.mainRig != null)
                data.mainRig.AddForce(data.mainRig.transform.right * force, ForceMode.VelocityChange);
        }
    }

    /// <summary>Knocks an incoming enemy weapon away.</summary>
    public class Parry : MonoBehaviour
    {
        private ConditionalEvent conditionalEvent;
        public float force = 10f;

        private void Awake()
        {
            conditionalEvent = GetComponentInParent<ConditionalEvent>();
        }

        public void DoParry()
        {
            Rigidbody weapon = conditionalEvent == null ? null : conditionalEvent.cachedEnemyWeapon;
            if (weapon == null) return;
            Vector3 away = weapon.position - transform.position;
            away.y = 0f;
            weapon.AddForce(away.normalized * force, ForceMode.VelocityChange);
        }
    }
}

namespace Landfall.TABS.AI
{
    /// <summary>The unit's AI interface: its attack range, target ray mask, look and speed.</summary>
    public class UnitAPI : MonoBehaviour
    {
        private Unit m_unit;
        private LayerMask m_raycastMask = ~0;
        private object m_goEntity;
        private bool m_isRangedUnit;
        private float m_attackDistance;
        private float m_preferedDistance;
        public bool IsPossessed;

        internal Vector3 LookDirection { get; private set; }
        internal float AttackDistance { get { return m_attackDistance; } }
        internal LayerMask RaycastMask { get { return m_raycastMask; } }

        /// <summary>One-shot setup when the unit is built: reads the unit and creates its AI entity.</summary>
        public void Initialize()
        {
            if (m_unit == null) m_unit = GetComponent<Unit>();
            m_isRangedUnit = m_unit != null && m_unit.WeaponHandler != null &&
                (m_unit.WeaponHandler.rightWeapon is RangeWeapon || m_unit.WeaponHandler.leftWeapon is RangeWeapon);
            UpdateECSValues();
            m_goEntity = gameObject;
        }

        /// <summary>Copies the unit's attack and preferred distances into the AI.</summary>
        public void UpdateECSValues()
        {
            if (m_unit == null) return;
            m_attackDistance = m_unit.m_AttackDistance;
            m_preferedDistance = m_unit.m_PreferedDistance;
        }

        public void SetLookDirection(Vector3 direction)
        {
            LookDirection = direction;
        }

        public void SetMovementSpeed(float speed)
        {
            MovementHandler movement = GetComponent<MovementHandler>();
            if (movement != null) movement.speed = speed;
        }

        internal void SetUnit(Unit unit) { m_unit = unit; }
    }
}
