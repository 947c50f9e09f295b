// Stand-in for UnityEngine's Transform: hierarchy and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        protected Transform() { }

        // Takes the place of another transform of the same GameObject (a RectTransform replacing a Transform).
        internal void TakeOver(Transform old)
        {
            m_LocalPosition = old.m_LocalPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            m_Parent = old.m_Parent;
            if (m_Parent != null)
            {
                int i = m_Parent.m_Children.IndexOf(old);
                if (i >= 0) m_Parent.m_Children[i] = this;
                else m_Parent.m_Children.Add(this);
            }
            foreach (Transform c in old.m_Children)
            {
                c.m_Parent = this;
                m_Children.Add(c);
            }
            old.m_Children.Clear();
            old.m_Parent = null;
        }

        /// <summary>Called on a transform after its parent changed (stand-in hook for subtypes).</summary>
        internal virtual void ParentChanged() { }

        /// <summary>Called on a transform after its local position, rotation or scale was set.</summary>
        internal virtual void LocalPoseChanged() { }

        // ---- Hierarchy ---------------------------------------------------------------------------

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, null) == false && !IsAlive(parent)) parent = null;
            if (parent == m_Parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of a transform to itself or one of its children.");
                return;
            }
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 wx = TransformVector(Vector3.right), wy = TransformVector(Vector3.up), wz = TransformVector(Vector3.forward);

            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);

            if (worldPositionStays)
            {
                m_LocalPosition = parent != null ? parent.InverseTransformPoint(wp) : wp;
                m_LocalRotation = parent != null ? Quaternion.Inverse(parent.rotation) * wr : wr;
                if (parent != null)
                {
                    Vector3 lx = parent.InverseTransformVector(wx), ly = parent.InverseTransformVector(wy), lz = parent.InverseTransformVector(wz);
                    m_LocalScale = new Vector3(
                        Vector3.Dot(m_LocalRotation * Vector3.right, lx),
                        Vector3.Dot(m_LocalRotation * Vector3.up, ly),
                        Vector3.Dot(m_LocalRotation * Vector3.forward, lz));
                }
                else m_LocalScale = new Vector3(Vector3.Dot(wr * Vector3.right, wx), Vector3.Dot(wr * Vector3.up, wy), Vector3.Dot(wr * Vector3.forward, wz));
            }
            ParentChanged();
            LocalPoseChanged();
            if (m_GameObject != null && m_GameObject.m_AppliedActive != m_GameObject.activeInHierarchy)
                m_GameObject.ApplyActiveState();
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// A transform with no parent always reports index 0 here. Unity instead gives a root its
        /// place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // A root transform ignores this call here. Unity reorders roots within the scene's
            // root list.
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            if (index < 0) index = 0;
            if (index > list.Count) index = list.Count;
            list.Insert(index, this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren()
        {
            foreach (Transform c in m_Children.ToArray()) c.SetParent(null, true);
        }

        public IEnumerator GetEnumerator() => new Enumerator(this);

        private sealed class Enumerator : IEnumerator
        {
            private readonly Transform m_Outer;
            private int m_Index = -1;

            public Enumerator(Transform outer) { m_Outer = outer; }

            public object Current => m_Outer.GetChild(m_Index);

            public bool MoveNext() => m_Outer.childCount > ++m_Index;

            public void Reset() => m_Index = -1;
        }

        // ---- Local pose ----------------------------------------------------------------------

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; LocalPoseChanged(); }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = Quaternion.Normalize(value); LocalPoseChanged(); }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; LocalPoseChanged(); }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            m_LocalPosition = localPosition;
            m_LocalRotation = Quaternion.Normalize(localRotation);
            LocalPoseChanged();
        }

        // ---- World pose ----------------------------------------------------------------------

        public Vector3 position
        {
            get => m_Parent != null ? m_Parent.TransformPoint(m_LocalPosition) : m_LocalPosition;
            set => localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get
            {
                Quaternion q = m_LocalRotation;
                for (Transform p = m_Parent; p != null; p = p.m_Parent) q = p.m_LocalRotation * q;
                return q;
            }
            set => localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>World scale: the diagonal of the world rotation-scale matrix seen in the world rotation.</summary>
        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent == null) return m_LocalScale;
                Quaternion r = rotation;
                return new Vector3(
                    Vector3.Dot(r * Vector3.right, TransformVector(Vector3.right)),
                    Vector3.Dot(r * Vector3.up, TransformVector(Vector3.up)),
                    Vector3.Dot(r * Vector3.forward, TransformVector(Vector3.forward)));
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            m_LocalPosition = m_Parent != null ? m_Parent.InverseTransformPoint(position) : position;
            m_LocalRotation = Quaternion.Normalize(m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * rotation : rotation);
            LocalPoseChanged();
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent != null ? m_Parent.localToWorldMatrix * m : m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- Conversions -----------------------------------------------------------------------

        public Vector3 TransformPoint(Vector3 position)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                position = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, position) + t.m_LocalPosition;
            return position;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            List<Transform> chain = Chain();
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                Transform t = chain[i];
                position = DivScale(Quaternion.Inverse(t.m_LocalRotation) * (position - t.m_LocalPosition), t.m_LocalScale);
            }
            return position;
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                vector = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, vector);
            return vector;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            List<Transform> chain = Chain();
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                Transform t = chain[i];
                vector = DivScale(Quaternion.Inverse(t.m_LocalRotation) * vector, t.m_LocalScale);
            }
            return vector;
        }

        private List<Transform> Chain()
        {
            var chain = new List<Transform>();
            for (Transform t = this; t != null; t = t.m_Parent) chain.Add(t);
            return chain;
        }

        private static Vector3 DivScale(Vector3 v, Vector3 s) => new Vector3(
            s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        // ---- Moving ----------------------------------------------------------------------------

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }
}
