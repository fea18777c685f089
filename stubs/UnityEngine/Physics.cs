// Plain stand-in for the Unity engine's physics components and queries, written from the plug-in's callers; no physics engine is rebuilt.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    /// <summary>Holds what is set; forces change the velocities at once, nothing integrates the motion.</summary>
    public class Rigidbody : Component
    {
        bool m_Sleeping;
        Vector3 m_Velocity, m_AngularVelocity;

        public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; m_Sleeping = false; } }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Defaults to (1, 1, 1) in this stub and is never recomputed, whereas Unity derives the
        /// inertia tensor from the attached colliders and the mass until it is set by hand.
        /// </summary>
        public Vector3 inertiaTensor { get; set; } = new Vector3(1f, 1f, 1f);
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Starts at zero here and stays wherever it is set, whereas Unity computes the centre of
        /// mass from the attached colliders until it is set by hand.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// MovePosition and MoveRotation set the transform at once in this stub, whereas in Unity
        /// the move takes effect during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;

        public void Sleep() { m_Sleeping = true; m_Velocity = m_AngularVelocity = Vector3.zero; }
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;

        /// <summary>Force: ×fixedDeltaTime/mass; Acceleration: ×fixedDeltaTime; Impulse: /mass; VelocityChange: as given.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += force * Scale(mode, mass);
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        /// <summary>As AddForce, the inertia tensor taking the place of the mass for Force and Impulse.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Quaternion frame = rotation * inertiaTensorRotation;
            Vector3 local = Quaternion.Inverse(frame) * torque, inertia = inertiaTensor;
            local = new Vector3(local.x * Scale(mode, inertia.x), local.y * Scale(mode, inertia.y), local.z * Scale(mode, inertia.z));
            angularVelocity += frame * local;
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        static float Scale(ForceMode mode, float mass) => mode switch
        {
            ForceMode.Force => mass > 0f ? Time.fixedDeltaTime / mass : 0f,
            ForceMode.Acceleration => Time.fixedDeltaTime,
            ForceMode.Impulse => mass > 0f ? 1f / mass : 0f,
            _ => 1f,
        };
    }

    /// <summary>Every collider answers the plain queries as an oriented box.</summary>
    internal struct Box
    {
        public Vector3 center, half;
        public Quaternion rotation;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The nearest Rigidbody on this GameObject or up its hierarchy.</summary>
        public Rigidbody attachedRigidbody
        {
            get { for (Transform t = transform; t is not null; t = t.m_Parent) { var body = t.m_GameObject.GetComponent<Rigidbody>(); if (body is not null) return body; } return null; }
        }
        public Bounds bounds
        {
            get
            {
                Box s = WorldBox();
                Vector3 x = s.rotation * new Vector3(s.half.x, 0f, 0f), y = s.rotation * new Vector3(0f, s.half.y, 0f), z = s.rotation * new Vector3(0f, 0f, s.half.z);
                var ext = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(s.center, ext * 2f);
            }
        }
        public Vector3 ClosestPoint(Vector3 position) => Physics.Closest(WorldBox(), position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Cast(this, WorldBox(), ray.origin, ray.direction.normalized, maxDistance, 0f, out hitInfo);

        internal Box WorldBox() => BoxAt(transform.position, transform.rotation);
        internal virtual Box BoxAt(Vector3 position, Quaternion rotation) => MakeBox(position, rotation, Vector3.zero, Vector3.zero);
        internal Box MakeBox(Vector3 position, Quaternion rotation, Vector3 center, Vector3 size)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 half = Vector3.Scale(size, scale) * 0.5f;
            return new Box { center = position + rotation * Vector3.Scale(center, scale), rotation = rotation, half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)) };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        internal override Box BoxAt(Vector3 position, Quaternion rotation) => MakeBox(position, rotation, center, size);
    }

    /// <summary>Answers queries as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Box BoxAt(Vector3 position, Quaternion rotation)
            => sharedMesh is null ? base.BoxAt(position, rotation) : MakeBox(position, rotation, sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider?.attachedRigidbody;
        public Transform transform => m_Collider?.transform;
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal, Collider self, Collider other) { this.point = point; this.normal = normal; thisCollider = self; otherCollider = other; separation = 0f; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }
        /// <summary>
        /// Always 0 here because the constructor never sets it, whereas Unity reports the distance
        /// between the shapes at the contact, negative when they overlap.
        /// </summary>
        public float separation { get; }
    }

    /// <summary>Describes the other side of a contact reported through StandInPlayerLoop.Collide.</summary>
    public class Collision
    {
        readonly ContactPoint[] m_Contacts;
        internal Collision(Collider other, Collider self, Vector3 relativeVelocity, Vector3 impulse, Vector3 point, Vector3 normal)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            m_Contacts = new[] { new ContactPoint(point, normal, self, other) };
        }
        public Collider collider { get; }
        public Rigidbody rigidbody => collider.attachedRigidbody;
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public int contactCount => m_Contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly HashSet<(int, int)> s_IgnoredPairs = new HashSet<(int, int)>();
        static readonly bool[,] s_IgnoredLayers = new bool[32, 32];

        /// <summary>
        /// Nothing in this stub reads the ignored pairs or layers except the Get methods, so they
        /// never stop contacts the way they do in Unity.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Pair(collider1, collider2);
            if (ignore) s_IgnoredPairs.Add(key); else s_IgnoredPairs.Remove(key);
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_IgnoredPairs.Contains(Pair(collider1, collider2));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { s_IgnoredLayers[layer1, layer2] = ignore; s_IgnoredLayers[layer2, layer1] = ignore; }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoredLayers[layer1, layer2];
        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        internal static void Forget() => s_IgnoredPairs.Clear();

        /// <summary>
        /// Empty in this stub because every query reads each collider's transform at call time,
        /// whereas Unity copies pending transform changes into its physics scene here.
        /// </summary>
        public static void SyncTransforms() { }

        // ---- queries over the live colliders ----

        static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction triggers)
        {
            bool skipTriggers = triggers == QueryTriggerInteraction.Ignore || (triggers == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers);
            foreach (Collider c in s_Colliders)
                if (c.enabled && !c.m_Destroyed && c.m_GameObject.activeInHierarchy && (layerMask & (1 << c.m_GameObject.layer)) != 0 && !(skipTriggers && c.isTrigger))
                    yield return c;
        }

        static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (Collider c in Live(layerMask, triggers))
                if (Cast(c, c.WorldBox(), origin, direction, maxDistance, radius, out RaycastHit hit)) hits.Add(hit);
            // Sorting nearest first puts SphereCastAll and the NonAlloc results in order here,
            // whereas Unity leaves the order of those results undefined.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }
        static int Fill<T>(List<T> found, T[] results) { int n = Math.Min(found.Count, results.Length); found.CopyTo(0, results, 0, n); return n; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        static List<Collider> Overlap(Func<Box, bool> touches, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            foreach (Collider c in Live(layerMask, triggers)) if (touches(c.WorldBox())) found.Add(c);
            return found;
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(b => (Closest(b, position) - position).sqrMagnitude <= radius * radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Box { center = center, half = halfExtents, rotation = orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f ? Quaternion.identity : orientation };
            return Fill(Overlap(b => Separating(query, b, out _, out _), mask, queryTriggerInteraction), results);
        }

        /// <summary>Box against box by separating axes: the shallowest axis gives the direction that moves A out of B.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
            => Separating(colliderA.BoxAt(positionA, rotationA), colliderB.BoxAt(positionB, rotationB), out direction, out distance);

        // ---- plain geometry ----

        /// <summary>A ray (or a sphere of <paramref name="inflate"/> swept along it, as a grown box) against a box; a start inside reports no hit.</summary>
        internal static bool Cast(Collider c, Box s, Vector3 o, Vector3 d, float maxDistance, float inflate, out RaycastHit hit)
        {
            hit = default;
            Quaternion inv = Quaternion.Inverse(s.rotation);
            Vector3 lo = inv * (o - s.center), ld = inv * d, h = s.half + new Vector3(inflate, inflate, inflate);
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            Vector3 enterNormal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = At(lo, i), di = At(ld, i), hi = At(h, i);
                if (Math.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tEnter) { tEnter = t1; enterNormal = Axis(i) * sign; }
                tExit = Math.Min(tExit, t2);
            }
            if (tEnter > tExit || tEnter < 0f || tEnter > maxDistance) return false;
            Vector3 normal = s.rotation * enterNormal;
            hit = new RaycastHit { m_Collider = c, distance = tEnter, normal = normal, point = o + d * tEnter - normal * inflate };
            return true;
        }
        static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        internal static Vector3 Closest(Box s, Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(s.rotation) * (p - s.center);
            local = new Vector3(Math.Clamp(local.x, -s.half.x, s.half.x), Math.Clamp(local.y, -s.half.y, s.half.y), Math.Clamp(local.z, -s.half.z, s.half.z));
            return s.center + s.rotation * local;
        }

        /// <summary>Direction moves <paramref name="x"/> out of <paramref name="y"/> by <paramref name="depth"/>.</summary>
        static bool Separating(Box x, Box y, out Vector3 direction, out float depth)
        {
            direction = Vector3.zero; depth = float.PositiveInfinity;
            Vector3[] ax = { x.rotation * Vector3.right, x.rotation * Vector3.up, x.rotation * Vector3.forward };
            Vector3[] ay = { y.rotation * Vector3.right, y.rotation * Vector3.up, y.rotation * Vector3.forward };
            var axes = new List<Vector3>(ax);
            axes.AddRange(ay);
            foreach (Vector3 i in ax) foreach (Vector3 j in ay) axes.Add(Vector3.Cross(i, j));
            Vector3 between = x.center - y.center;
            foreach (Vector3 raw in axes)
            {
                if (raw.sqrMagnitude < 1e-10f) continue;
                Vector3 l = raw.normalized;
                float rx = 0f, ry = 0f;
                for (int k = 0; k < 3; k++) { rx += Math.Abs(Vector3.Dot(ax[k], l)) * At(x.half, k); ry += Math.Abs(Vector3.Dot(ay[k], l)) * At(y.half, k); }
                float along = Vector3.Dot(between, l), overlap = rx + ry - Math.Abs(along);
                if (overlap <= 0f) { direction = Vector3.zero; depth = 0f; return false; }
                if (overlap < depth) { depth = overlap; direction = along >= 0f ? l : -l; }
            }
            return true;
        }
    }

    // ---- joints: they hold what is set ----

    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum RotationDriveMode { XYAndZ, Slerp }
    public enum JointProjectionMode { None, PositionAndRotation, PositionOnly }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
    }


    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public JointProjectionMode projectionMode { get; set; }
    }
}
