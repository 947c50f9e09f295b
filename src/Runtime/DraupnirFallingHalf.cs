/*
 * Spawn builds the fragment's GameObject and seeds its lifetime, scale and random motion, and
 * Update then integrates that motion each frame. Until it rests, Update sweeps a raycast over each
 * frame's step to detect landing before moving; the final shrink and destruction run on age
 * whether or not it has landed.
 */
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // A short-lived fragment on a throwaway GameObject with a shared mesh and materials: it is thrown
    // up with a random spin, falls under gravity until a raycast finds the ground, rests there, and
    // shrinks away over its last half second before being destroyed.
    internal class DraupnirFallingHalf : MonoBehaviour
    {
        private Vector3 m_vel;
        private Vector3 m_spin;
        private Vector3 m_scale;
        private float m_age;
        private float m_life;
        private bool m_resting;

        private static int s_mask;
        /// <summary>
        /// Cached after the first call; a zero mask is not cached and is looked up again.
        /// </summary>
        private static int Mask => s_mask != 0 ? s_mask
            : s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        internal static void Spawn(Vector3 rootPos, Quaternion rootRot, Vector3 rootScale, int layer,
            Mesh mesh, Material[] mats, Vector3 lpos, Quaternion lrot, Vector3 lscale, float life)
        {
            var go = new GameObject("OLY_DraupnirHalf") { layer = layer };
            // The local offset is scaled by the root scale, rotated into world space and added to
            // the root position.
            go.transform.SetPositionAndRotation(rootPos + rootRot * Vector3.Scale(rootScale, lpos), rootRot * lrot);
            go.transform.localScale = lscale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            var half = go.AddComponent<DraupnirFallingHalf>();
            // Floored at 0.1 s so a zero or negative life still gets at least one frame.
            half.m_life = Mathf.Max(0.1f, life);
            half.m_scale = lscale;
            // Up to 0.6 in any direction plus 0.5 upward, so the fragment usually pops up first.
            half.m_vel = Random.insideUnitSphere * 0.6f + Vector3.up * 0.5f;
            half.m_spin = Random.onUnitSphere * 220f;
        }

        private void Update()
        {
            // Capping the step stops one long frame from moving the fragment far past the ground.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            m_age += dt;
            if (m_age >= m_life) { Destroy(gameObject); return; }
            if (!m_resting)
            {
                m_vel += Vector3.down * (20f * dt);
                var stepV = m_vel * dt;
                // The extra 0.05 catches ground just beyond this frame's step; once resting, it
                // never moves or spins again.
                if (Physics.Raycast(transform.position, stepV.normalized, out var hit, stepV.magnitude + 0.05f,
                    Mask, QueryTriggerInteraction.Ignore))
                {
                    transform.position = hit.point + hit.normal * 0.03f; // settle just above the ground
                    m_resting = true;
                }
                else
                {
                    transform.position += stepV;
                    transform.rotation = Quaternion.Euler(m_spin * dt) * transform.rotation;
                }
            }
            float left = m_life - m_age;
            // Example: with 0.25 s left, scale is m_scale times 0.5.
            if (left < 0.5f)
                transform.localScale = m_scale * Mathf.Clamp01(left / 0.5f);
        }
    }
}
