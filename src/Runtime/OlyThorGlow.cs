using System;
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The charged glow, spark arcs and storm cloud of Mjolnir, held or thrown. The component stops
    // driving when its holder is gone, and the sparks are its own children.
    public class OlyThorGlow : MonoBehaviour
    {
        // Emission strength at full charge.
        public float m_full = 1.5f;
        // Spark scale when the sparks sit on this object rather than over the holder.
        public float m_sparkRadius = 0.15f;
        // A material glows when its name contains one of these.
        public string[] m_glowMaterials;
        // 0, none; 1, over the holding player; otherwise at m_sparkAt on this object.
        public int m_sparks;
        // Where the sparks sit when they are not over the holder.
        public Vector3 m_sparkAt;

        // Set on a thrown head, whose owner is read from the throw.
        public bool m_thrown;

        bool m_started, m_dead;
        ZNetView m_nview;
        MjolnirThrown m_throw;
        Renderer[] m_renderers;
        readonly List<Renderer> m_lit = new List<Renderer>();
        readonly List<Material> m_instanced = new List<Material>();
        readonly List<Material[]> m_instancedSets = new List<Material[]>();
        GameObject m_sparkObj;
        float m_retryAt;
        ThorCloud m_cloud;
        float m_shown = -1f;

        public static readonly Color Rest = new Color(0.0001f, 0.0001f, 0.0001f, 1f);

        static int s_emissionColor = -1;
        static readonly List<Material> s_now = new List<Material>();
        static readonly List<Character> s_rodNear = new List<Character>();
        static readonly List<Collider> s_rodCols = new List<Collider>();

        void Update()
        {
            if (m_dead) return;
            try
            {
                if (!m_started) Begin();
                if (m_dead) return;
                Drive();
            }
            catch (Exception ex)
            {
                m_dead = true;
                SE_OLY_ThorSet.WarnOnce("the charged glow", ex);
            }
        }

        void Begin()
        {
            m_started = true;
            if (s_emissionColor < 0) s_emissionColor = Shader.PropertyToID("_EmissionColor");
            Renderer[] all = GetComponentsInChildren<Renderer>(true);
            List<Renderer> mine = new List<Renderer>();
            foreach (Renderer r in all)
            {
                if (r is MeshRenderer || r is SkinnedMeshRenderer) mine.Add(r);
            }
            m_renderers = mine.ToArray();
            if (m_thrown)
            {
                m_throw = GetComponent<MjolnirThrown>();
                return;
            }
            Player p = GetComponentInParent<Player>();
            m_nview = p != null ? p.GetComponent<ZNetView>() : null;
            if (m_nview == null) m_dead = true;
        }

        // A thrown head has no owner of its own, so the thrower is looked up from the throw, at most
        // twice a second until found. Until then there is no meter and no glow at all.
        ZNetView Owner()
        {
            if (!m_thrown) return m_nview;
            if (m_nview != null || Time.time < m_retryAt) return m_nview;
            m_retryAt = Time.time + 0.5f;
            Player p = m_throw != null ? m_throw.GlowThrower() : null;
            m_nview = p != null ? p.GetComponent<ZNetView>() : null;
            return m_nview;
        }

        void Drive()
        {
            ZNetView owner = Owner();
            int level;
            bool key;
            float bolt = ThorMeter.GlowOf(owner != null ? ThorMeter.Read(owner) : 0, out key, out level);
            float strength = ThorSettings.GlowStrength != null ? ThorSettings.GlowStrength.Value : 1f;
            float want = level > 0 && ThorSettings.On ? bolt * m_full * strength : 0f;
            Sparks(key && level > 0 && ThorSettings.On && (ThorSettings.Sparks == null || ThorSettings.Sparks.Value));
            Cloud(key && level > 0 && ThorSettings.On && (ThorSettings.Cloud == null || ThorSettings.Cloud.Value));
            RodLook(key && level > 0 && ThorSettings.On, level);
            if (want <= 0.001f)
            {
                if (m_shown != 0f && m_instanced.Count > 0 && StillOurs()) SetColor(Rest);
                m_shown = 0f;
                return;
            }
            if (m_instanced.Count == 0 || !StillOurs())
            {
                // Nothing instanced yet, or the materials were replaced since: instance again.
                Instance();
                m_shown = -1f;
            }
            if (Mathf.Abs(want - m_shown) < 0.004f) return;
            m_shown = want;
            SetColor(new Color(want, want, want, 1f));
        }

        void SetColor(Color c)
        {
            c.a = 1f;
            for (int i = 0; i < m_instanced.Count; i++)
            {
                Material m = m_instanced[i];
                if (m) m.SetColor(s_emissionColor, c);
            }
        }

        // A material glows when its name contains one of m_glowMaterials.
        bool Glows(Material m)
        {
            if (!m || m_glowMaterials == null) return false;
            for (int i = 0; i < m_glowMaterials.Length; i++)
            {
                if (string.IsNullOrEmpty(m_glowMaterials[i])) continue;
                if (m.name.IndexOf(m_glowMaterials[i], StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        // Every lit renderer still wears the instanced material sets made for it.
        bool StillOurs()
        {
            for (int i = 0; i < m_lit.Count; i++)
            {
                Renderer r = m_lit[i];
                if (!r) continue;
                r.GetSharedMaterials(s_now);
                Material[] mine = m_instancedSets[i];
                if (s_now.Count != mine.Length) return false;
                for (int j = 0; j < mine.Length; j++)
                    if (!ReferenceEquals(s_now[j], mine[j])) return false;
            }
            s_now.Clear();
            return true;
        }

        // Instancing makes the emission this component's own.
        void Instance()
        {
            Release();
            if (m_renderers == null) return;
            foreach (Renderer r in m_renderers)
            {
                if (r == null) continue;
                Material[] orig = r.sharedMaterials;
                Material[] mine = null;
                for (int i = 0; i < orig.Length; i++)
                {
                    if (!Glows(orig[i])) continue;
                    if (mine == null) mine = (Material[])orig.Clone();
                    Material copy = new Material(orig[i]) { name = orig[i].name + " (thor)" };
                    mine[i] = copy;
                    m_instanced.Add(copy);
                }
                if (mine == null) continue;
                r.sharedMaterials = mine;
                m_lit.Add(r);
                m_origSets.Add(orig);
                m_instancedSets.Add(mine);
            }
        }

        // Only a renderer still wearing its own instances goes back to what it wore; the instances
        // are destroyed either way.
        void Release()
        {
            for (int i = 0; i < m_lit.Count; i++)
            {
                Renderer r = m_lit[i];
                if (!r) continue;
                Material[] now = r.sharedMaterials, mine = m_instancedSets[i];
                bool ours = now.Length == mine.Length;
                for (int j = 0; j < now.Length && ours; j++) ours = ReferenceEquals(now[j], mine[j]);
                if (ours) r.sharedMaterials = m_origSets[i];
            }
            for (int i = 0; i < m_instanced.Count; i++)
            {
                Material m = m_instanced[i];
                if (m) Destroy(m);
            }
            m_instanced.Clear();
            m_lit.Clear();
            m_origSets.Clear();
            m_instancedSets.Clear();
        }
        readonly List<Material[]> m_origSets = new List<Material[]>();

        // Spark arcs while charged, removed again when the charge goes. Without a spark prefab the
        // sparks are turned off for good.
        void Sparks(bool on)
        {
            if (m_sparks == 0) return;
            if (on && m_sparkObj == null)
            {
                Transform under; Vector3 at; float scale;
                if (m_sparks == 1)
                {
                    Player p = GetComponentInParent<Player>();
                    under = p != null ? p.transform : transform;
                    at = new Vector3(0f, 1.05f, 0f);
                    scale = 0.75f;
                }
                else
                {
                    under = transform;
                    at = m_sparkAt;
                    scale = m_sparkRadius;
                }
                GameObject prefab = LightningArcs.Sparks(scale, m_sparks == 1);
                if (prefab == null) { m_sparks = 0; return; }
                m_sparkObj = Instantiate(prefab, under);
                m_sparkObj.transform.localPosition = at;
                m_sparkObj.transform.localRotation = Quaternion.identity;
                m_sparkObj.SetActive(true);
            }
            else if (!on && m_sparkObj != null)
            {
                Destroy(m_sparkObj);
                m_sparkObj = null;
            }
        }

        // The storm cloud over the holding player, only for the held sparks.
        void Cloud(bool on)
        {
            if (m_sparks != 1) return;
            if (on && m_cloud == null)
            {
                Player p = GetComponentInParent<Player>();
                if (p != null) m_cloud = ThorCloud.Create(p.transform);
            }
            else if (!on && m_cloud != null)
            {
                m_cloud.Dismiss();
                m_cloud = null;
            }
        }

        // While a thrown head is in its rod phase, it arcs to a nearby target every RodEvery seconds.
        void RodLook(bool on, int level)
        {
            if (!m_thrown || m_throw == null) return;
            if (!on || m_throw.OwnerPlayer || !ThorStorm.RodPhase(m_throw.Phase) || ThorSettings.RodShare(level) <= 0f)
            {
                m_nextRodLook = Time.time + ThorSettings.RodEvery;
                return;
            }
            if (Time.time < m_nextRodLook) return;
            m_nextRodLook = Time.time + ThorSettings.RodEvery;
            Player owner = m_throw.GlowThrower();
            if (owner == null) return;
            Vector3 point = ThorStorm.RodPoint(this);
            Character target = ThorStorm.RodTarget(owner, point, s_rodNear, s_rodCols);
            if (target != null) MjolnirStormLook.ArcTo(point, target.GetCenterPoint());
        }
        float m_nextRodLook;

        void OnDisable()
        {
            if (m_sparkObj != null) Destroy(m_sparkObj);
            m_sparkObj = null;
            if (m_cloud != null) m_cloud.Dismiss();
            m_cloud = null;
        }

        void OnDestroy()
        {
            if (m_cloud != null) m_cloud.Dismiss();
            if (m_sparkObj != null) Destroy(m_sparkObj);
            for (int i = 0; i < m_instanced.Count; i++)
            {
                Material m = m_instanced[i];
                if (m) Destroy(m);
            }
            m_instanced.Clear();
        }
    }
}
