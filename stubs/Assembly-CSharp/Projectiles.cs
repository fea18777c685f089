// Plain stand-in for the game's projectile components, written from the plug-in's callers. Not
// the game's code: a projectile flies under gravity, its trail is ray-cast each frame and a hit
// damages and sticks; there is no pooling.
// Patched methods whose names the plug-in does not give (stand-in choices): MoveTransform.Update,
// MoveTransform.InitializeVelocity, ProjectileHit.Hit, ProjectileHit.ResetProjectile,
// ProjectileHit.ReleaseProjectile, ProjectileStick.Stick.
using System;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Moves a projectile each frame: gravity, drag, then the step along its velocity.</summary>
    public class MoveTransform : MonoBehaviour
    {
        public Vector3 velocity;
        public float speed = 35f;
        public float gravity = 15f;
        public float drag;
        private float velMultiplier = 1f;
        private bool useYDrag = false;
        private bool UseCappedDeltaTime = true;
        private bool velocityInitialized;

        internal float VelocityMultiplier { get { return velMultiplier; } }

        private void Start()
        {
            if (!velocityInitialized) InitializeVelocity();
        }

        /// <summary>Launches along the projectile's forward at its speed.</summary>
        public void InitializeVelocity()
        {
            velocity = transform.forward * speed;
            velocityInitialized = true;
        }

        private void Update()
        {
            if (!velocityInitialized) return;
            float step = UseCappedDeltaTime ? Mathf.Min(Time.deltaTime, 0.02f) : Time.deltaTime;
            if (step <= 0f) return;
            velocity += Vector3.down * gravity * step;
            Vector3 move = velocity * velMultiplier * step;
            transform.position += move;
            if (move.sqrMagnitude > 0.000001f) transform.rotation = Quaternion.LookRotation(move);
            float keep = 1f - step * drag;
            velocity = new Vector3(velocity.x * keep, useYDrag ? velocity.y * keep : velocity.y, velocity.z * keep);
        }
    }

    /// <summary>Ray-casts the path a projectile moved this frame and reports what it crossed.</summary>
    public class RaycastTrail : MonoBehaviour
    {
        public LayerMask mask = ~0;
        private Vector3 lastPos;
        private Vector3 deltaPos;
        private bool started;
        private readonly RaycastHit[] hits = new RaycastHit[16];

        private void LateUpdate()
        {
            ProjectileHit hit = GetComponent<ProjectileHit>();
            if (!started || hit == null || hit.done)
            {
                started = true;
                lastPos = transform.position;
                return;
            }
            deltaPos = transform.position - lastPos;
            float distance = deltaPos.magnitude;
            if (distance > 0.0001f)
            {
                int count = Physics.RaycastNonAlloc(lastPos, deltaPos / distance, hits, distance, mask, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, 0, count, new HitDistance());
                for (int i = 0; i < count; i++)
                {
                    if (hits[i].collider == null || hits[i].collider.transform.IsChildOf(transform)) continue;
                    Vector3 before = transform.position;
                    hit.Hit(hits[i]);
                    if (hit.done || transform.position != before) break;
                }
            }
            lastPos = transform.position;
        }

        private sealed class HitDistance : System.Collections.Generic.IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
        }
    }

    /// <summary>What a projectile does when it strikes something.</summary>
    public class ProjectileHit : MonoBehaviour
    {
        public float damage = 30f;
        public bool done;
        public bool ignoreTeamMates = true;
        public bool alwaysHitTeamMates;
        public bool IsManagedByPool;
        public Action ReleaseSelf;

        /// <summary>
        /// Damages the struck unit and sticks in what was hit; team-mates are passed through unless
        /// the projectile may hit them, and the shooter never is hit.
        /// </summary>
        public void Hit(RaycastHit sentHit)
        {
            if (done || sentHit.collider == null) return;
            TeamHolder holder = GetComponent<TeamHolder>();
            Unit unit = sentHit.collider.GetComponentInParent<Unit>();
            if (unit != null && holder != null)
            {
                if (holder.spawner == unit.gameObject) return;
                if (unit.Team == holder.team && ignoreTeamMates && !alwaysHitTeamMates) return;
            }
            done = true;
            MoveTransform move = GetComponent<MoveTransform>();
            Vector3 direction = move != null ? move.velocity.normalized : transform.forward;
            HealthHandler health = sentHit.collider.GetComponentInParent<HealthHandler>();
            Unit shooter = holder == null || holder.spawner == null ? null : holder.spawner.GetComponent<Unit>();
            if (health != null) health.TakeDamage(damage, direction, shooter, DamageType.Default);
            transform.position = sentHit.point;
            ProjectileStick stick = GetComponent<ProjectileStick>();
            if (stick != null) stick.Stick(sentHit);
            DisableProjectile();
        }

        /// <summary>Stops the projectile: no more movement or hits.</summary>
        public void DisableProjectile()
        {
            done = true;
            MoveTransform move = GetComponent<MoveTransform>();
            if (move != null) move.enabled = false;
        }

        /// <summary>Readies a pooled projectile for another shot.</summary>
        public void ResetProjectile()
        {
            done = false;
            MoveTransform move = GetComponent<MoveTransform>();
            if (move != null) move.enabled = true;
        }

        /// <summary>Hands a pooled projectile back to its pool.</summary>
        public void ReleaseProjectile()
        {
            if (ReleaseSelf != null) ReleaseSelf();
        }
    }

    /// <summary>Keeps a projectile stuck in what it hit.</summary>
    public class ProjectileStick : MonoBehaviour
    {
        public Transform target;
        public Rigidbody targetRig;
        public bool stuck;

        public void Stick(RaycastHit hit)
        {
            target = hit.transform;
            targetRig = hit.rigidbody;
            stuck = true;
            transform.SetParent(target, true);
        }

        /// <summary>Lets go of the target (when it is gone, or a pool takes the projectile back).</summary>
        public void Release()
        {
            if (!stuck) return;
            stuck = false;
            target = null;
            targetRig = null;
            transform.SetParent(null, true);
        }

        private void Update()
        {
            if (stuck && target == null) Release();
        }
    }

    /// <summary>The team a spawned object fights for, and who spawned it.</summary>
    public class TeamHolder : MonoBehaviour
    {
        public Team team;
        public GameObject spawner;
    }

    /// <summary>The database entity of a projectile prefab.</summary>
    public class ProjectileEntity : MonoBehaviour
    {
        public Entity Entity = new Entity();
    }

    /// <summary>The sandbox tools' spawner of objects in front of the camera.</summary>
    public class CameraSpawnObject : MonoBehaviour
    {
        internal GameObject[] objectsToSpawn = new GameObject[0];
    }
}
