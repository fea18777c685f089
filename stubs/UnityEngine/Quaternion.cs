// A plain stand-in for the Unity engine's Quaternion, written from the plug-in's callers.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Quaternion maths for the rotations the plug-in's callers use: building rotations from an
    /// axis and angle, from two directions or from a look direction, then inverting, measuring,
    /// interpolating and composing them with other rotations and with vectors. LookRotation builds
    /// an orthonormal basis and converts it through FromBasis, and RotateTowards relies on Angle
    /// and SlerpUnclamped.
    /// </summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        private static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        private static Quaternion Normalize(Quaternion q)
        {
            float m = MathF.Sqrt(Dot(q, q));
            return m < 1e-12f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        // Rotation of angle degrees about axis (positive turns +z towards +x about +y).
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude == 0f) return identity;
            float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(h));
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < 1e-12f ? q : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        // Angle in degrees between two rotations, 0..180.
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
            return d > 1f - 1e-6f ? 0f : 2f * MathF.Acos(d) * Mathf.Rad2Deg;
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -1f + 1e-6f)
            {
                Vector3 axis = Vector3.Cross(a, MathF.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        // Maps +z to forward and +y towards upwards; a zero forward gives identity.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            // A zero forward returns identity silently here, while Unity also returns identity but
            // logs a "Look rotation viewing vector is zero" message.
            if (f.sqrMagnitude == 0f) return identity;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude == 0f) return FromToRotation(Vector3.forward, f);
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        // Rotation whose matrix has the columns r, u, f.
        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float trace = r.x + u.y + f.z, s;
            if (trace > 0f)
            {
                s = MathF.Sqrt(trace + 1f) * 2f;
                return Normalize(new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s));
            }
            if (r.x > u.y && r.x > f.z)
            {
                s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return Normalize(new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s));
            }
            if (u.y > f.z)
            {
                s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return Normalize(new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s));
            }
            s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return Normalize(new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        private static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0f) { d = -d; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            float wa, wb;
            if (d > 0.9995f) { wa = 1f - t; wb = t; }
            else
            {
                float theta = MathF.Acos(d), sin = MathF.Sin(theta);
                wa = MathF.Sin((1f - t) * theta) / sin;
                wb = MathF.Sin(t * theta) / sin;
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }

        // Turns from towards to by at most maxDegreesDelta.
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle == 0f ? to : SlerpUnclamped(from, to, MathF.Min(1f, maxDegreesDelta / angle));
        }

        // Composition: rotates by b first, then by a.
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(qv x v) + 2 qv x (qv x v)
            Vector3 qv = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(qv, v) * 2f;
            return v + t * q.w + Vector3.Cross(qv, t);
        }
    }
}
