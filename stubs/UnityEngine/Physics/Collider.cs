// Stand-in for UnityEngine's Collider: a physics shape on a GameObject that queries in Physics find.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        // The enabled colliders on active objects, in the order they became live; Physics queries run over these.
        internal static readonly List<Collider> s_live = new List<Collider>();

        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                m_enabled = value;
                ApplyState();
            }
        }

        public bool isTrigger { get; set; }

        /// <summary>Layers this collider makes no contacts with (honoured by the Rigidbody step; queries ignore it, as Unity).</summary>
        public LayerMask excludeLayers { get; set; }

        public int layerOverridePriority { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space axis-aligned bounds of the shape (empty when disabled or inactive, as Unity).</summary>
        public Bounds bounds
        {
            get
            {
                if (!IsLive || !TryGetShape(out PhysicsShape s)) return new Bounds(transform ? transform.position : Vector3.zero, Vector3.zero);
                return s.GetBounds();
            }
        }

        /// <summary>Closest point on (or in) the collider to position.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!TryGetShape(out PhysicsShape s)) return position;
            return s.ClosestPoint(position);
        }

        /// <summary>Closest point on the collider's world bounds to position.</summary>
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>True when the collider takes part in physics queries: enabled, not destroyed, on an active object.</summary>
        internal bool IsLive => this != null && m_enabled && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>Registers the collider with Physics while it is live (the OnEnable/OnDisable points), unregisters otherwise.</summary>
        internal override void ApplyState()
        {
            bool live = IsLive;
            bool listed = s_live.Contains(this);
            if (live && !listed) s_live.Add(this);
            else if (!live && listed) s_live.Remove(this);
        }

        internal override void BeforeDestroy(bool disablePhase)
        {
            if (disablePhase) s_live.Remove(this);
        }

        /// <summary>The collider's world shape from its Transform (position, rotation, lossyScale).</summary>
        internal virtual bool TryGetShape(out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }
    }
}
