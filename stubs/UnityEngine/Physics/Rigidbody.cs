// Stand-in for UnityEngine's Rigidbody: keeps its physical values; forces change velocity; a simple step moves free bodies.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        // Bodies on active objects; each physics step moves the non-kinematic ones.
        private static readonly List<Rigidbody> s_live = new List<Rigidbody>();
        private const float SkinWidth = 0.01f;

        static Rigidbody()
        {
            EngineLoop.AfterFixedUpdate += Step;
        }

        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 centerOfMass { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        /// <summary>Changes the velocity as Unity's modes do: Force and Acceleration over one fixed step,
        /// Impulse and VelocityChange at once; Force and Impulse divide by mass.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force / m * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / m; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        public void WakeUp() { }

        internal override void ApplyState()
        {
            bool live = this != null && gameObject != null && gameObject.activeInHierarchy;
            bool listed = s_live.Contains(this);
            if (live && !listed) s_live.Add(this);
            else if (!live && listed) s_live.Remove(this);
        }

        internal override void BeforeDestroy(bool disablePhase)
        {
            if (disablePhase) s_live.Remove(this);
        }

        private static void Step(float dt)
        {
            if (dt <= 0f) return;
            foreach (Rigidbody rb in s_live.ToArray())
            {
                if (rb != null && !rb.isKinematic && rb.gameObject.activeInHierarchy) rb.Integrate(dt);
            }
        }

        /// <summary>Gravity into velocity, velocity into position, stopped (and slid) by the colliders of other objects
        /// that the body's own colliders would run into; angular velocity turns the body.</summary>
        private void Integrate(float dt)
        {
            if (useGravity) linearVelocity += Physics.gravity * dt;
            Vector3 move = linearVelocity * dt;
            if (move.sqrMagnitude > 1e-12f)
            {
                foreach (Collider own in GetComponentsInChildren<Collider>())
                {
                    if (own.isTrigger || !own.IsLive || own.attachedRigidbody != this) continue;
                    if (!own.TryGetShape(out PhysicsShape shape)) continue;
                    move = Physics.BlockMove(this, own, shape, move, SkinWidth, out Vector3 blockNormal);
                    if (blockNormal != Vector3.zero)
                    {
                        float into = Vector3.Dot(linearVelocity, blockNormal);
                        if (into < 0f) linearVelocity -= blockNormal * into;
                    }
                }
                transform.position += move;
            }
            Vector3 w = angularVelocity;
            float speed = w.magnitude;
            if (speed > 1e-6f)
                transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * transform.rotation;
        }
    }
}
