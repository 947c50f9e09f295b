using Jotunn.Configs;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The Leviathan Axe as a throwable: flies until it hits (sticks in the world on a
    // terrain/static hit, flies back shortly after a creature hit), sinks when it lands in
    // water, and returns on recall along a curve. Visuals spin the child mesh, never the
    // prefab root.
    public class LeviathanThrown : ThrownWeapon
    {
        internal const string DefName = "Leviathan";
        // m_spinVisual spins in flight and on the way back; while stuck, m_biteOffset and
        // BiteRotation seat the blade in the ground.
        public Transform m_spinVisual;
        public float m_spinDegPerSec = 1080f;
        public Vector3 m_biteOffset = new Vector3(0f, 0f, -0.15f);
        static readonly Quaternion BiteRotation = Quaternion.Euler(20f, 0f, 0f);

        Vector3 m_returnStart;
        Vector3 m_prevPos;
        Vector3 m_curveSide;
        float m_returnTime;
        float m_returnDuration;
        float m_recallAt = -1f;
        bool m_hitWater;
        Vector3 m_sinkVel;
        const float SinkMax = 6f, SinkAccel = 8f, SinkDrag = 2f; // water descent numbers
        const string FrostGlowChild = "OLY_FrostGlow";
        Light m_frostGlow;
        float m_frostGlowBase = -1f;

        internal static ThrowDef CreateDef() => new ThrowDef
        {
            Name = DefName,
            IsOurs = i => LeviathanAxe.IsOurs(i),
            ThrowIsSecondary = true,
            ThrowAttack = null,
            ThrowButtonOf = () => Controls.LeviathanThrowButton,
            ThrowKeyOverridesRadial = () => false,
            AutoRecallSeconds = () => LeviathanAxe.AutoRecallSeconds.Value,
            AutoRecallDistance = () => LeviathanAxe.AutoRecallDistance.Value,
            ThrowCooldown = null,
            ReachForWeapon = () => LeviathanAxe.ReachForAxe.Value,
            FlightCap = 6f
        };

        protected override void Awake()
        {
            base.Awake();
            if (m_proj) m_proj.m_onHit += OnProjectileHit;
        }

        internal override void OnThrown(Player p, ItemDrop.ItemData item, ThrowDef def, Vector3 vel, HitData hit)
        {
            base.OnThrown(p, item, def, vel, hit);
            // Keep the projectile alive well past the auto-recall time.
            if (m_proj) m_proj.m_stayTTL = LeviathanAxe.AutoRecallSeconds.Value + 30f;
        }

        // Owner only: water hits start the sink; a creature hit lands the thrown hit and
        // calls the axe back after a brief beat.
        void OnProjectileHit(Collider collider, Vector3 point, bool water)
        {
            if (!OwnerPlayer || Phase != ThrowPhase.Flying) return;
            if (water) { m_hitWater = true; return; }
            GameObject go = collider ? Projectile.FindHitObject(collider) : null;
            Character target = go ? go.GetComponent<Character>() : null;
            if (!target) return;
            m_recallAt = Time.time + 0.3f; // brief beat on the impact pose before flying home
            ThrownHitCharacter(target);
        }

        protected override bool ShouldReach(ThrowPhase phase) => phase == ThrowPhase.Returning && LeviathanAxe.ReachForAxe.Value;

        // Spin the visual while it is moving.
        protected override void VisualUpdate(ThrowPhase phase, float dt)
        {
            if (m_spinVisual && (phase == ThrowPhase.Flying || phase == ThrowPhase.Returning))
                m_spinVisual.Rotate(m_spinDegPerSec * dt, 0f, 0f, Space.Self);
        }

        protected override void OwnerUpdate(ThrowPhase phase, float dt)
        {
            if (phase == ThrowPhase.Flying && m_proj && m_proj.enabled && ThrowAcc.ProjDidHit(m_proj))
            {
                if (m_hitWater) BeginSink(); else SetPhase(ThrowPhase.Stuck);
            }
            else if (phase == ThrowPhase.Falling) UpdateSink(dt);
            else if (phase == ThrowPhase.Returning) UpdateReturn(dt);
            if (m_recallAt > 0f && Time.time >= m_recallAt && Phase != ThrowPhase.Returning)
            {
                m_recallAt = -1f;
                BeginRecall();
            }
        }

        protected override void ShowPhase(ThrowPhase phase)
        {
            base.ShowPhase(phase);
            if (!m_spinVisual) return;
            if (phase == ThrowPhase.Stuck) { m_spinVisual.localRotation = BiteRotation; m_spinVisual.localPosition = m_biteOffset; }
            else m_spinVisual.localPosition = Vector3.zero;
        }

        void BeginSink()
        {
            m_hitWater = false;
            Vector3 vel = m_proj ? m_proj.GetVelocity() : Vector3.zero;
            if (m_proj)
            {
                ThrowAcc.ProjAttachParent(m_proj) = null; // a former creature parent can't carry the sink
                m_proj.enabled = false; // transform driven from here
            }
            m_sinkVel = new Vector3(vel.x, 0f, vel.z) * 0.1f + Vector3.down * 1.5f;
            SetPhase(ThrowPhase.Falling);
        }

        void UpdateSink(float dt)
        {
            if (dt <= 0f) return;
            Vector3 sinkH = new Vector3(m_sinkVel.x, 0f, m_sinkVel.z) * Mathf.Max(0f, 1f - SinkDrag * dt);
            float fall = Mathf.Min(SinkMax, -m_sinkVel.y + SinkAccel * dt);
            m_sinkVel = sinkH + Vector3.down * fall;
            Vector3 pos = transform.position;
            Vector3 step = m_sinkVel * dt;
            if (Physics.Raycast(pos, step.normalized, out RaycastHit hit, step.magnitude + 0.2f,
                DashPath.WorldMask, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point;
                Vector3 flat = step.sqrMagnitude > 1e-6f ? new Vector3(step.x, 0f, step.z).normalized + Vector3.forward * 1e-3f : Vector3.forward;
                transform.rotation = Quaternion.LookRotation(Vector3.down, flat); // blade in the seafloor/sand
                NetVel(Vector3.zero);
                SetPhase(ThrowPhase.Stuck);
                return;
            }
            transform.position = pos + step;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Vector3.down), 4f * dt);
            NetVel(m_sinkVel);
        }

        // Return branch is allowed out of flight AND stick.
        internal override void BeginRecall()
        {
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || Phase == ThrowPhase.Returning) return;
            if (m_proj)
            {
                ThrowAcc.ProjAttachParent(m_proj) = null; // stop the stick-carry write (it would fight the curve)
                m_proj.enabled = false; // transform is driven here
                ThrowAcc.ProjDidHit(m_proj) = false;
                NetVel(Vector3.zero);
            }
            m_prevPos = m_returnStart = transform.position;
            Vector3 hand = HandPos();
            float dist = Vector3.Distance(m_returnStart, hand);
            m_returnDuration = Mathf.Clamp(dist / Mathf.Max(1f, LeviathanAxe.ReturnSpeed.Value), 0.25f, 2f);
            m_returnTime = 0f;
            Vector3 fromV = hand - m_returnStart;
            Vector3 dir = fromV.normalized;
            m_curveSide = Vector3.Cross(dir, Vector3.up).normalized * Mathf.Min(dist * 0.25f, 4f)
                * LeviathanAxe.ReturnCurve.Value;
            ClearSweepHits();
            SetPhase(ThrowPhase.Returning);
        }

        void UpdateReturn(float dt)
        {
            m_returnTime += dt;
            float t = Mathf.Clamp01(m_returnTime / m_returnDuration);
            float ease = t * t * (3f - 2f * t); // smoothstep speed in/out
            Vector3 hand = HandPos();
            // Bezier bowing out sideways (flight or stick origin), following the hand the whole way.
            Vector3 control = (m_returnStart + hand) * 0.5f + m_curveSide + Vector3.up;
            float u = 1f - ease;
            Vector3 pos = u * u * m_returnStart + 2f * u * ease * control + ease * ease * hand;
            // Sweep hits along the segment travelled this frame.
            SweepHits(m_prevPos, pos, LeviathanAxe.ReturnDamage.Value);
            transform.position = pos;
            Vector3 path = pos - m_prevPos;
            if (path.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(path);
            if (dt > 0f) NetVel(path / dt);
            m_prevPos = pos;
            if (t >= 1f || (hand - pos).sqrMagnitude < 0.09f || m_returnTime > 5f) ThrowController.Catch(this);
        }

        protected override void ShowQuality(int quality)
        {
            base.ShowQuality(quality);
            if (m_frostGlowBase < 0f)
            {
                Transform g = transform.Find(FrostGlowChild);
                m_frostGlow = g ? g.GetComponent<Light>() : null;
                m_frostGlowBase = m_frostGlow ? m_frostGlow.intensity : 0f;
            }
            if (m_frostGlow) m_frostGlow.intensity = m_frostGlowBase * QualityLooks.K(quality);
        }

        protected override void OnDestroy()
        {
            if (m_proj) m_proj.m_onHit -= OnProjectileHit;
            base.OnDestroy();
        }
    }
}
