// A plain stand-in for the Unity engine's Bounds (an axis-aligned box), written from the plug-in's callers.
using System;

namespace UnityEngine
{
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        /// <summary>
        /// center and extents cannot be set from outside this stub, unlike Unity, whose setters are
        /// public; SetMinMax below is likewise private here and public in Unity.
        /// </summary>
        public Vector3 center { get; private set; }
        public Vector3 extents { get; private set; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        private void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * 0.5f; center = lo + extents; }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            SetMinMax(new Vector3(MathF.Min(lo.x, point.x), MathF.Min(lo.y, point.y), MathF.Min(lo.z, point.z)),
                new Vector3(MathF.Max(hi.x, point.x), MathF.Max(hi.y, point.y), MathF.Max(hi.z, point.z)));
        }

        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }

        // Grows the size by amount on every axis.
        public void Expand(float amount) { extents += new Vector3(amount, amount, amount) * 0.5f; }

        public bool Intersects(Bounds bounds)
        {
            Vector3 a = min, b = max, c = bounds.min, d = bounds.max;
            return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z;
        }

        // Distance along the ray to where it enters the box (0 when it starts inside).
        public bool IntersectRay(Ray ray, out float distance)
        {
            float near = 0f, far = float.PositiveInfinity;
            Vector3 o = ray.origin, dir = ray.direction, lo = min, hi = max;
            if (!Slab(o.x, dir.x, lo.x, hi.x, ref near, ref far) || !Slab(o.y, dir.y, lo.y, hi.y, ref near, ref far) ||
                !Slab(o.z, dir.z, lo.z, hi.z, ref near, ref far))
            {
                distance = 0f;
                return false;
            }
            distance = near;
            return true;
        }

        private static bool Slab(float o, float d, float lo, float hi, ref float near, ref float far)
        {
            if (d == 0f) return o >= lo && o <= hi;
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            near = MathF.Max(near, t1);
            far = MathF.Min(far, t2);
            return near <= far;
        }
    }
}
