/*
 * Stand-in for the engine's Transform, written from what the components call: a local pose
 * (position, rotation, scale) under an optional parent, with world position and rotation worked
 * out through the parent chain.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return m_localRotation.eulerAngles; }
            set { m_localRotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Transform parent
        {
            get { return m_parent; }
        }

        public Vector3 TransformPoint(Vector3 localPoint)
        {
            return position + rotation * Vector3.Scale(lossyScale, localPoint);
        }

        public Vector3 InverseTransformPoint(Vector3 worldPoint)
        {
            Vector3 scale = lossyScale;
            Vector3 p = Quaternion.Inverse(rotation) * (worldPoint - position);
            return new Vector3(p.x / scale.x, p.y / scale.y, p.z / scale.z);
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>
        /// With worldPositionStays the world pose is kept and the local pose recomputed; otherwise
        /// the local pose is kept. Moving under an inactive parent deactivates the object.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = newParent;
            if (newParent != null)
            {
                newParent.m_children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            gameObject.RefreshTree();
        }

        /// <summary>
        /// True for this transform itself and for any of its descendants of parent.
        /// </summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first direct child with that name, or null.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in m_children)
            {
                if (child.name == childName)
                {
                    return child;
                }
            }
            return null;
        }
    }
}
