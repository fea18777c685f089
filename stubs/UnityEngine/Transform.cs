// Plain stand-in for the Unity engine's Transform hierarchy, written from the plug-in's callers.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A parent/child hierarchy holding a local pose; the world pose is derived from the parents.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent is null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        /// <summary>The product of the scales up the hierarchy (rotation skew ignored, as the engine's is approximate).</summary>
        public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent is null ? local : m_Parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_Parent is null ? p : m_Parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition), m_LocalScale);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent is null ? local : m_Parent.TransformVector(local);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent is null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Divide(new Vector3(1f, 1f, 1f), m_LocalScale))
                    * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_LocalRotation), new Vector3(1f, 1f, 1f))
                    * Matrix4x4.TRS(-m_LocalPosition, Quaternion.identity, new Vector3(1f, 1f, 1f));
                return m_Parent is null ? local : local * m_Parent.worldToLocalMatrix;
            }
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_Parent is not null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        /// <summary>
        /// An index outside 0 to childCount − 1 throws the list's ArgumentOutOfRangeException here,
        /// while Unity throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => new List<Transform>(m_Children).GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);
        /// <summary>Re-parents; with worldPositionStays the world pose is kept. A change of active state sends OnEnable/OnDisable.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            bool wasActive = m_GameObject.activeInHierarchy;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                m_LocalScale = parent is null ? s : Divide(s, parent.lossyScale);
            }
            if (m_GameObject.activeInHierarchy != wasActive) StandInPlayerLoop.ActiveChanged(m_GameObject, !wasActive);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_Parent) if (t == parent) return true;
            return false;
        }

        /// <summary>Finds a child by name, or by a path such as "a/b".</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children) if (child.name == part) { next = child; break; }
                if (next is null) return null;
                current = next;
            }
            return current;
        }
    }
}
