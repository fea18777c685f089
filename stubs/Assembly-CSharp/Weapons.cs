// Plain stand-in for the game's weapon and holding components, written from the plug-in's
// callers. Not the game's code: held weapons follow their hand targets, attacks start the
// projectile or the swing, and nothing is animated.
// Patched methods whose names the plug-in does not give (stand-in choices): WeaponHandler.Attack,
// RangeWeapon.SpawnProjectile, Holdable.Drop.
using System;
using System.Collections;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Anything a unit attacks with.</summary>
    public class Weapon : MonoBehaviour
    {
        public DataHandler connectedData;
        public Rigidbody rigidbody;
        public float internalCooldown = 1f;
        public float internalCounter;
        public float attackSpeedM = 1f;
        public bool randomCooldown;
        public Weapon[] weaponList = new Weapon[0];
        private Holdable holdable;

        protected virtual void Awake()
        {
            holdable = GetComponent<Holdable>();
            if (rigidbody == null) rigidbody = GetComponent<Rigidbody>();
        }

        private void Update()
        {
            internalCounter += Time.deltaTime * attackSpeedM;
        }

        internal bool Ready { get { return internalCounter >= internalCooldown; } }

        /// <summary>Attacks toward the target; with useForcedDirection the given direction is kept.</summary>
        public virtual void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection, bool useForcedDirection)
        {
        }
    }

    /// <summary>A weapon that swings at its target.</summary>
    public class MeleeWeapon : Weapon
    {
        public Vector3 swingDirection;
        public float swingSpeed = 5f;
        private Rigidbody rig;
        private Transform forcePoint;

        protected override void Awake()
        {
            base.Awake();
            rig = rigidbody;
            forcePoint = transform;
        }

        /// <summary>
        /// Swings at the target: tells the target, plays the weapon's force animations and, as the
        /// stand-in has no physics engine, reports the weapon's contact with the target body.
        /// </summary>
        public override void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection, bool useForcedDirection)
        {
            Vector3 direction = useForcedDirection ? forcedDirection : position - forcePoint.position;
            swingDirection = direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;
            Unit target = targetRig == null ? null : targetRig.GetComponentInParent<Unit>();
            if (target != null) target.WasAttacked(targetRig, rig);
            foreach (WeaponForceAnimation animation in GetComponentsInChildren<WeaponForceAnimation>())
                animation.Play(position, targetRig);
            Collider own = GetComponent<Collider>();
            Collider struck = targetRig == null ? null : targetRig.GetComponent<Collider>();
            if (own != null && struck != null)
                StandInPlayerLoop.Collide(own, struck, swingDirection * swingSpeed,
                    struck.ClosestPoint(forcePoint.position), -swingDirection);
        }
    }

    /// <summary>A weapon that shoots a projectile after its spawn delay.</summary>
    public class RangeWeapon : Weapon
    {
        public float maxRange = 30f;
        public float spread;
        private Transform shootPosition;
        private GameObject objectToSpawn;
        private float spawnDelay = 0.2f;
        private float spawnDelayCounter;

        public GameObject ObjectToSpawn { get { return objectToSpawn; } }

        internal void Setup(GameObject projectilePrefab, Transform muzzle, float delay)
        {
            objectToSpawn = projectilePrefab;
            shootPosition = muzzle;
            spawnDelay = delay;
        }

        public override void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection, bool useForcedDirection)
        {
            spawnDelayCounter = spawnDelay;
            StartCoroutine(DelayShoot(position, targetRig, useForcedDirection ? forcedDirection : Vector3.zero));
        }

        /// <summary>Waits out the spawn delay, then creates the projectile and launches it.</summary>
        public IEnumerator DelayShoot(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection)
        {
            while (spawnDelayCounter > 0f)
            {
                spawnDelayCounter -= Time.deltaTime;
                yield return null;
            }
            if (objectToSpawn == null) yield break;
            Transform muzzle = shootPosition != null ? shootPosition : transform;
            Vector3 target = targetRig != null ? targetRig.position : position;
            Vector3 direction = forcedDirection.sqrMagnitude > 0.0001f
                ? forcedDirection.normalized : AimAt(muzzle.position, target);
            GameObject projectile = Instantiate(objectToSpawn, muzzle.position, Quaternion.LookRotation(direction));
            projectile.name = objectToSpawn.name;
            SpawnProjectile(projectile, muzzle.position, direction, targetRig, spread, target,
                targetRig != null ? targetRig.velocity : Vector3.zero);
        }

        /// <summary>Readies a spawned projectile: its team, its spawner and its flight direction.</summary>
        public void SpawnProjectile(GameObject projectile, Vector3 spawnPosition, Vector3 direction, Rigidbody targetRig,
            float spreadAmount, Vector3 targetPosition, Vector3 targetVelocity)
        {
            Vector3 aim = direction + new Vector3(UnityEngine.Random.Range(-spreadAmount, spreadAmount),
                UnityEngine.Random.Range(-spreadAmount, spreadAmount), UnityEngine.Random.Range(-spreadAmount, spreadAmount));
            projectile.transform.SetPositionAndRotation(spawnPosition, Quaternion.LookRotation(aim));
            Unit shooter = connectedData == null ? null : connectedData.unit;
            foreach (TeamHolder holder in projectile.GetComponentsInChildren<TeamHolder>(true))
            {
                if (shooter != null) holder.team = shooter.Team;
                holder.spawner = shooter == null ? gameObject : shooter.gameObject;
            }
        }

        /// <summary>The low arc that reaches the target at the projectile's launch speed, or 45 degrees when out of reach.</summary>
        private Vector3 AimAt(Vector3 from, Vector3 to)
        {
            MoveTransform move = objectToSpawn.GetComponentInChildren<MoveTransform>(true);
            Vector3 flat = to - from;
            flat.y = 0f;
            float x = flat.magnitude;
            if (move == null || x < 0.01f) return (to - from).normalized;
            float v = move.speed * move.VelocityMultiplier;
            float g = Mathf.Abs(move.gravity * move.VelocityMultiplier);
            float y = to.y - from.y;
            float root = v * v * v * v - g * (g * x * x + 2f * y * v * v);
            float angle = root < 0f ? 45f * Mathf.Deg2Rad : Mathf.Atan((v * v - Mathf.Sqrt(root)) / (g * x));
            return flat.normalized * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
        }
    }

    /// <summary>Damages what the weapon body strikes.</summary>
    public class CollisionWeapon : MonoBehaviour
    {
        public Damagable lastHitHealth;
        public float damage = 20f;
        public Unit ownUnit;

        /// <summary>Damage scales with the impact speed (full damage at 10 units per second).</summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (ownUnit == null || collision.rigidbody == null) return;
            lastHitHealth = collision.rigidbody.GetComponentInParent<Damagable>();
            if (lastHitHealth == null) return;
            Unit hitUnit = lastHitHealth.GetComponentInParent<Unit>();
            if (hitUnit == ownUnit || (hitUnit != null && hitUnit.Team == ownUnit.Team)) return;
            float impact = Mathf.Clamp(collision.relativeVelocity.magnitude / 10f, 0f, 2f);
            Vector3 direction = -collision.relativeVelocity.normalized;
            lastHitHealth.TakeDamage(damage * impact, direction, ownUnit, 0);
        }
    }

    /// <summary>The weapons a unit holds and attacks with.</summary>
    public class WeaponHandler : MonoBehaviour
    {
        public enum ForceWeapon { both, rightWeapon, leftWeapon, Melee }

        public Weapon rightWeapon;
        public Weapon leftWeapon;
        private Unit unit;

        private void Awake()
        {
            unit = GetComponentInParent<Unit>();
        }

        internal void SetWeapon(Weapon weapon, HoldingHandler.HandType hand)
        {
            if (hand == HoldingHandler.HandType.Right) rightWeapon = weapon;
            else leftWeapon = weapon;
        }

        /// <summary>Attacks with each chosen weapon whose cooldown has run out.</summary>
        public void Attack(Vector3 target, Rigidbody targetRig, Vector3 direction, ForceWeapon forceWeapon)
        {
            if (unit == null || unit.dead) return;
            bool melee = forceWeapon == ForceWeapon.Melee;
            if (forceWeapon != ForceWeapon.leftWeapon) AttackWith(rightWeapon, target, targetRig, direction, melee);
            if (forceWeapon != ForceWeapon.rightWeapon && leftWeapon != rightWeapon)
                AttackWith(leftWeapon, target, targetRig, direction, melee);
        }

        private static void AttackWith(Weapon weapon, Vector3 target, Rigidbody targetRig, Vector3 direction, bool meleeOnly)
        {
            if (weapon == null || !weapon.Ready || (meleeOnly && !(weapon is MeleeWeapon))) return;
            weapon.internalCounter = 0f;
            weapon.Attack(target, targetRig, direction, false);
        }
    }

    /// <summary>Per-holdable grip strengths.</summary>
    public class PidDataInstance
    {
        public Rigidbody rig;
        public float holdingForceMultiplier = 1f;
        public float holdingTorqueMultiplier = 1f;
    }

    /// <summary>Where a holdable sits: its hand grips and its forward and up, in the holder's frame.</summary>
    public class HoldableDataInstance
    {
        public Transform rightHand;
        public Transform leftHand;
        public Vector3 forwardRotation = Vector3.forward;
        public Vector3 upRotation = Vector3.up;
    }

    /// <summary>An object a unit can hold.</summary>
    public class Holdable : MonoBehaviour
    {
        public Rigidbody rig;
        public PidDataInstance pidData;
        public HoldableDataInstance holdableData;
        public DataHandler holderData;
        public bool held;
        public Vector3 forwardRotation = Vector3.forward;
        public Vector3 upRotation = Vector3.up;

        /// <summary>Falls out of the holder's hands.</summary>
        public void Drop()
        {
            if (!held) return;
            HoldingHandler holding = holderData == null ? null : holderData.GetComponent<HoldingHandler>();
            held = false;
            holderData = null;
            if (holding != null) holding.Release(this);
            transform.SetParent(null, true);
            if (rig != null) rig.isKinematic = false;
        }
    }

    /// <summary>Holds objects in the unit's hands and drives them toward their grip targets.</summary>
    public class HoldingHandler : MonoBehaviour
    {
        public enum HandActivity { None, HoldingRightObject, HoldingLeftObject, Boosted }
        public enum HandType { Right, Left }

        public Holdable rightObject;
        public Holdable leftObject;
        public HandActivity rightHandActivity;
        public HandActivity leftHandActivity;
        public ConfigurableJoint leftHandJoint;
        private DataHandler data;

        private void Awake()
        {
            data = GetComponent<DataHandler>();
        }

        internal Transform HandTransform(HandType hand)
        {
            Transform found = data == null ? null : hand == HandType.Right ? data.rightHand : data.leftHand;
            return found != null ? found : transform;
        }

        internal void GrabObject(Holdable holdable, HandType hand, bool twoHanded)
        {
            holdable.held = true;
            holdable.holderData = data;
            holdable.pidData = new PidDataInstance { rig = holdable.rig };
            holdable.holdableData = new HoldableDataInstance
            {
                rightHand = HandTransform(HandType.Right),
                leftHand = HandTransform(HandType.Left),
                forwardRotation = holdable.forwardRotation,
                upRotation = holdable.upRotation
            };
            if (hand == HandType.Right || twoHanded)
            {
                rightObject = holdable;
                rightHandActivity = HandActivity.HoldingRightObject;
            }
            if (hand == HandType.Left || twoHanded)
            {
                leftObject = holdable;
                leftHandActivity = twoHanded ? HandActivity.HoldingRightObject : HandActivity.HoldingLeftObject;
            }
        }

        public void LetGoOfWeapon(GameObject weapon)
        {
            if (weapon == null) return;
            Holdable holdable = weapon.GetComponent<Holdable>();
            if (holdable != null) Release(holdable);
        }

        internal void Release(Holdable holdable)
        {
            if (rightObject == holdable)
            {
                rightObject = null;
                rightHandActivity = HandActivity.None;
            }
            if (leftObject == holdable)
            {
                leftObject = null;
                leftHandActivity = HandActivity.None;
            }
            holdable.held = false;
        }

        internal void LetGoOfAll()
        {
            if (rightObject != null) rightObject.Drop();
            if (leftObject != null) leftObject.Drop();
        }

        private void FixedUpdate()
        {
            if (data == null || data.Dead) return;
            Hold(rightObject, HandType.Right);
            if (leftObject != rightObject) Hold(leftObject, HandType.Left);
        }

        private void Hold(Holdable holdable, HandType hand)
        {
            if (holdable == null || holdable.pidData == null || holdable.holdableData == null) return;
            Transform frame = data.characterForwardObject != null ? data.characterForwardObject : transform;
            AddForce(holdable.pidData, HandTransform(hand).position, 1f);
            AddTorque(holdable.pidData, frame.TransformDirection(holdable.holdableData.forwardRotation), 1f);
            AddTorqueUp(holdable.pidData, frame.TransformDirection(holdable.holdableData.upRotation), 1f);
        }

        // The stand-in has no physics solver: the grip puts the held body at its targets at once.

        /// <summary>Brings the held body to the target position.</summary>
        public void AddForce(PidDataInstance pid, Vector3 target, float multiplier)
        {
            if (pid == null || pid.rig == null) return;
            pid.rig.MovePosition(target);
        }

        /// <summary>Turns the held body's forward to the target direction.</summary>
        public void AddTorque(PidDataInstance pid, Vector3 targetForward, float multiplier)
        {
            if (pid == null || pid.rig == null || targetForward.sqrMagnitude < 0.0001f) return;
            pid.rig.MoveRotation(Quaternion.LookRotation(targetForward, pid.rig.transform.up));
        }

        /// <summary>Turns the held body's up to the target direction.</summary>
        public void AddTorqueUp(PidDataInstance pid, Vector3 targetUp, float multiplier)
        {
            if (pid == null || pid.rig == null || targetUp.sqrMagnitude < 0.0001f) return;
            pid.rig.MoveRotation(Quaternion.LookRotation(pid.rig.transform.forward, targetUp));
        }
    }

    /// <summary>The database entity of a held item.</summary>
    public class WeaponItem : MonoBehaviour
    {
        public Entity Entity = new Entity();
    }

    /// <summary>A force move a weapon's attack makes the body do (a lunge, a bash).</summary>
    [Serializable]
    public class SpellAnimation
    {
        public enum AnimationRig { Weapon, All }

        public AnimationRig animationRig = AnimationRig.All;
        public float force = 5f;
    }

    /// <summary>Plays its force animation a moment after the weapon attacks.</summary>
    public class WeaponForceAnimation : MonoBehaviour
    {
        public SpellAnimation animation = new SpellAnimation();
        public float delay = 0.1f;

        internal void Play(Vector3 position, Rigidbody targetRig)
        {
            StartCoroutine(PlayAnimationAfterDelay(animation, position, targetRig));
        }

        public IEnumerator PlayAnimationAfterDelay(SpellAnimation animation, Vector3 position, Rigidbody targetRig)
        {
            yield return new WaitForSeconds(delay);
            DataHandler data = GetComponentInParent<Weapon>() == null ? null : GetComponentInParent<Weapon>().connectedData;
            if (data == null || data.Dead || data.allRigs == null) yield break;
            Vector3 toward = (targetRig != null ? targetRig.position : position) - data.mainRig.position;
            toward.y = 0f;
            Vector3 push = toward.normalized * animation.force;
            if (animation.animationRig == SpellAnimation.AnimationRig.All)
            {
                foreach (Rigidbody rig in data.allRigs.AllRigs) if (rig != null) rig.AddForce(push, ForceMode.VelocityChange);
            }
            else
            {
                Rigidbody weapon = GetComponentInParent<Weapon>().rigidbody;
                if (weapon != null) weapon.AddForce(push, ForceMode.VelocityChange);
            }
        }
    }
}
