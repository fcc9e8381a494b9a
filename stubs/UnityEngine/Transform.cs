// Stand-in for the engine: position, rotation and scale in a hierarchy. Local values are kept;
// world values are worked out through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [SerializeField] private Vector3 m_LocalPosition = Vector3.zero;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;
        private Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        /// <summary>Setting the parent keeps the world position and rotation.</summary>
        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        internal void SetParent(Transform value, bool worldPositionStays)
        {
            if (m_Parent == value)
                return;
            Vector3 p = position;
            Quaternion r = rotation;
            if (m_Parent != null)
                m_Parent.children.Remove(this);
            m_Parent = value;
            if (value != null)
                value.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
            }
            Simulation.Reparented(gameObject);
        }

        public IEnumerator GetEnumerator()
        {
            return new List<Transform>(children).GetEnumerator();
        }

        /// <summary>The child of that name; a path "a/b" goes down one level per name.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children)
                    if (c.name == part && !c.destroyed)
                    {
                        next = c;
                        break;
                    }
                if (next == null)
                    return null;
                t = next;
            }
            return t;
        }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        /// <summary>The scale in the world: the product of the scales down the hierarchy.</summary>
        public Vector3 lossyScale
        {
            get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }

        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        /// <summary>A point from local space to world space (scale, rotation and position).</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? inParent : m_Parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition), m_LocalScale);
        }

        /// <summary>A direction from local space to world space: rotation only.</summary>
        public Vector3 TransformDirection(Vector3 d)
        {
            return rotation * d;
        }

        public Vector3 InverseTransformDirection(Vector3 d)
        {
            return Quaternion.Inverse(rotation) * d;
        }

        /// <summary>A vector from local space to world space: scale and rotation, no position.</summary>
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 inParent = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent == null ? inParent : m_Parent.TransformVector(inParent);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = m_Parent == null ? v : m_Parent.InverseTransformVector(v);
            return Divide(Quaternion.Inverse(m_LocalRotation) * inParent, m_LocalScale);
        }

        /// <summary>Turns the transform by angle degrees about the world axis through point.</summary>
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        private static Vector3 Divide(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);
        }
    }

    /// <summary>The Transform of a UI object.</summary>
    public sealed class RectTransform : Transform
    {
    }
}
