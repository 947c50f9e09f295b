/*
 * A thrown copy of the Draupnir Spear. The weapon's secondary attack launches the
 * OLY_Draupnir_projectile prefab; the Projectile.Setup patch turns its vanilla flight off and calls
 * Launch, and the specials call Spawn. From then on the copy flies itself on the thrower's client: dead
 * straight for the straight range, then it drops, keeping a share of its speed. A creature it meets
 * takes a hit and the copy sticks in it (or drops at its feet); the world plants it. A planted copy
 * arms after the arm delay, pulses while it waits, fades when its lifetime is up, and the detonate
 * key (DraupnirBlast) sets it off. The side copies of an early Splitting Throw break on contact.
 */
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>The component on a thrown Draupnir copy: its flight, its plant and its end.</summary>
    public class DraupnirSpear : MonoBehaviour
    {
        internal const string ProjectilePrefab = "OLY_Draupnir_projectile";

        /// <summary>What a copy is: the weapon's own throw, a side copy that breaks on contact, a side
        /// copy that plants, or an extra copy of a special (the Ninth Night rain).</summary>
        public enum Kind { Throw, Flying, Planted, Extra }

        /// <summary>Where a copy is: in the air, planted in the world, stuck in a creature, or going.</summary>
        public enum State { Flying, Planted, InCreature, Fading }

        // ---- filled by DraupnirModel.BuildCopy ----
        public Transform m_model;              // the model's pivot, the tip at the copy's origin
        public Renderer[] m_flight;            // shown while it flies
        public Renderer[] m_planted;           // shown once it has snapped
        public Renderer[] m_pulse;             // the renderers that pulse while armed
        public int m_pulseSlot = -1;           // their blade material slot
        public int m_pulseSlot2 = -1;          // their rings material slot
        public Texture m_pulseMap;             // the blade's armed emission map
        public string[] m_partKeys;            // each part's quality look key ...
        public Renderer[] m_partRenderers;     // ... and its renderer
        public Mesh m_lowerMesh;               // the lower half that breaks off on a plant
        public Material[] m_lowerMats;
        public string m_lowerKey;
        public Vector3 m_lowerPos;
        public Quaternion m_lowerRot = Quaternion.identity;
        public Vector3 m_lowerScale = Vector3.one;
        public float m_radius = 0.08f;         // the shaft's radius, for its path
        public float m_length = 2.25f;         // the whole spear

        private static readonly Color PaleGold = new Color(1f, 0.86f, 0.55f, 1f);
        private const float MaxFlight = 8f;          // seconds in the air before a lost copy fades
        private const float FadeSeconds = 0.5f;
        private const float HalfLife = 2.5f;         // the broken-off lower half
        private const float HostMemory = 5f;         // Deep bite counts a creature hit this long (not stuck in it)
        private const float LastSeconds = 5f;        // the pulse quickens in the last seconds of a copy's life
        private const float CentreBack = 0.35f;      // the blast centre, back from the buried tip along the shaft

        private static GameObject s_prefab;
        private static int s_mask, s_emissionMap = -1, s_emissionColor;
        private static MaterialPropertyBlock s_block;
        private static readonly RaycastHit[] s_hits = new RaycastHit[32];

        private ZNetView m_nview;
        private Player m_owner;
        private ItemDrop.ItemData m_item;
        private HitData m_hit;
        private Kind m_kind;
        private float m_factor = 1f;
        private State m_state;
        private bool m_launched;
        private bool m_dropping;
        private Vector3 m_vel;
        private Vector3 m_from;
        private float m_launchedAt;
        private float m_plantedAt;
        private float m_lifeStart = -1f;
        private Character m_host;              // the creature it is stuck in
        private Vector3 m_hostPos;
        private Quaternion m_hostRot;
        private Character m_lastHit;           // the creature it last hit, for Deep bite and to fly past it
        private float m_lastHitAt;
        private bool m_pulsing;
        private float m_pulsePhase;
        private Vector3 m_fadeScale;
        private float m_fadeStart;

        /// <summary>The weapon's throw, the secondary attack Register built.</summary>
        internal static Attack ThrowAttack { get; private set; }

        /// <summary>Whether copies can be made at all (the projectile was built).</summary>
        internal static bool CanSpawn => s_prefab;

        /// <summary>The thrown copy's hit as a multiple of a poke.</summary>
        internal static float ThrowFactor => Draupnir.ThrowDamage != null ? Mathf.Max(0f, Draupnir.ThrowDamage.Value) : 1.5f;

        internal Player Owner => m_owner;
        internal ItemDrop.ItemData Item => m_item;
        internal State Current => m_state;
        internal DraupnirSpearKind SpearKind => m_kind == Kind.Throw ? DraupnirSpearKind.Melee : DraupnirSpearKind.Extra;

        /// <summary>Still in play: launched and neither fading nor gone.</summary>
        internal bool Valid => this && m_launched && m_state != State.Fading;

        /// <summary>Planted or stuck, and past its arm delay: the next detonation sets it off.</summary>
        internal bool Armed => Valid && m_owner && (m_state == State.Planted || m_state == State.InCreature)
            && Time.time - m_plantedAt >= (Draupnir.ArmDelay != null ? Draupnir.ArmDelay.Value : 0.25f);

        /// <summary>The creature a blast from this copy bites deep into: the one it is stuck in, or,
        /// for a short while, the one it hit before it dropped.</summary>
        internal Character DeepHost
        {
            get
            {
                if (m_state == State.InCreature && m_host) return m_host;
                return m_lastHit && !m_lastHit.IsDead() && Time.time - m_lastHitAt <= HostMemory ? m_lastHit : null;
            }
        }

        /// <summary>Where its blast starts: the buried tip inside a creature, else a little back
        /// along the shaft from the tip in the ground.</summary>
        internal Vector3 BlastCentre => m_state == State.InCreature
            ? transform.position
            : transform.position - transform.forward * Mathf.Min(CentreBack, m_length * 0.5f);

        private static int Mask => s_mask != 0 ? s_mask : s_mask = DashPath.WorldMask | Targeting.CharMask;

        // ---------------------------------------------------------------- setup

        /// <summary>
        /// Builds the thrown copy from the secondary attack's projectile and returns the throw that
        /// launches it, or null when the secondary attack throws nothing.
        /// </summary>
        internal static Attack Register(Attack secondary)
        {
            if (secondary == null || !secondary.m_attackProjectile)
            {
                Logger.LogWarning("Draupnir Spear: the base spear's secondary attack throws nothing; no throw");
                return null;
            }
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, secondary.m_attackProjectile);
            if (!go) return null;
            Projectile proj = go.GetComponent<Projectile>();
            if (proj)
            {
                // the copy never turns back into an item and never blasts on its own
                proj.m_spawnItem = null;
                proj.m_respawnItemOnHit = false;
                proj.m_spawnOnTtl = false;
                proj.m_aoe = 0f;
            }
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv) nv.m_persistent = false;
            DraupnirSpear ds = go.AddComponent<DraupnirSpear>();
            try
            {
                if (DraupnirModel.BuildCopy(go, ds, "OLY_drau_copy"))
                {
                    // the copy's own model only: the base projectile's look goes
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                        if (!r.transform.IsChildOf(ds.m_model)) r.enabled = false;
                }
                else
                {
                    Logger.LogInfo("Draupnir Spear: no spear model; a thrown copy looks like the base spear");
                }
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("Draupnir Spear: the thrown copy's model failed (it looks like the base spear): " + e.Message);
            }
            PrefabManager.Instance.AddPrefab(go);
            s_prefab = go;

            Attack a = Effects.CloneAttack(secondary);
            a.m_attackType = Attack.AttackType.Projectile;
            a.m_attackProjectile = go;
            a.m_consumeItem = false;
            a.m_destroyPreviousProjectile = false;   // each copy plants on its own
            a.m_damageMultiplier = 1f;               // the attack's hit is a poke; ThrowFactor scales it
            a.m_projectileAccuracy = 0f;
            a.m_projectileAccuracyMin = 0f;
            ThrowAttack = a;
            ApplyThrowConfig();
            return a;
        }

        /// <summary>Puts the throw's stamina and speed settings on the throw.</summary>
        internal static void ApplyThrowConfig()
        {
            Attack a = ThrowAttack;
            if (a == null) return;
            if (Draupnir.ThrowStamina != null) a.m_attackStamina = Draupnir.ThrowStamina.Value;
            if (Draupnir.ThrowSpeed != null) a.m_projectileVel = a.m_projectileVelMin = Draupnir.ThrowSpeed.Value;
        }

        /// <summary>
        /// The throw's direction from <paramref name="pos"/>: toward what the crosshair points at
        /// (within the straight range) with "Aim at crosshair", else <paramref name="aim"/>.
        /// </summary>
        internal static Vector3 AimDir(Player p, Vector3 pos, Vector3 aim)
        {
            aim = aim.sqrMagnitude > 1e-6f ? aim.normalized : (p ? p.transform.forward : Vector3.forward);
            if (!p || Draupnir.AimAtCrosshair == null || !Draupnir.AimAtCrosshair.Value || !GameCamera.instance) return aim;
            Transform cam = GameCamera.instance.transform;
            Vector3 origin = cam.position, dir = cam.forward;
            float fromEye = Mathf.Max(0f, Vector3.Dot(p.GetEyePoint() - origin, dir));
            float range = Draupnir.StraightRange != null ? Draupnir.StraightRange.Value : 50f;
            Vector3 target = origin + dir * (fromEye + range);
            float best = float.MaxValue;
            int n = Physics.RaycastNonAlloc(origin, dir, s_hits, fromEye + range, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_hits[i];
                if (!h.collider || h.distance < fromEye || h.distance >= best) continue;
                if (Projectile.FindHitObject(h.collider) == p.gameObject) continue;
                best = h.distance;
                target = h.point;
            }
            Vector3 to = target - pos;
            return to.sqrMagnitude > 1f ? to.normalized : aim;
        }

        /// <summary>A new copy at <paramref name="from"/>, flying along <paramref name="dir"/> at the
        /// throw speed; <paramref name="straight"/> off, it drops from the start.</summary>
        internal static bool Spawn(Player p, ItemDrop.ItemData item, Vector3 from, Vector3 dir, Kind kind, float factor, bool straight)
        {
            if (!s_prefab || !p || item == null) return false;
            if (dir.sqrMagnitude < 1e-6f) dir = p.transform.forward;
            dir.Normalize();
            GameObject go = Instantiate(s_prefab, from, Quaternion.LookRotation(dir));
            Projectile proj = go.GetComponent<Projectile>();
            if (proj) proj.enabled = false;   // the copy flies itself
            DraupnirSpear ds = go.GetComponent<DraupnirSpear>();
            if (!ds)
            {
                Destroy(go);
                return false;
            }
            float speed = Draupnir.ThrowSpeed != null ? Draupnir.ThrowSpeed.Value : 50f;
            ds.Launch(p, item, dir * speed, null, kind, factor, straight, false);
            return true;
        }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Sends this copy off on the thrower's client: its look for the item's level, its flight,
        /// and a place in the planted-spears registry. A throw from the hand aims at the crosshair
        /// and lets the spear in the hand re-form.
        /// </summary>
        internal void Launch(Player owner, ItemDrop.ItemData item, Vector3 velocity, HitData hit, Kind kind, float factor,
            bool straight, bool fromHand)
        {
            if (!owner || item == null)
            {
                DestroyNow();
                return;
            }
            m_owner = owner;
            m_item = item;
            m_hit = hit;
            m_kind = kind;
            m_factor = Mathf.Max(0f, factor);
            float speed = Mathf.Max(1f, velocity.magnitude);
            Vector3 dir = velocity.sqrMagnitude > 1e-6f ? velocity.normalized : transform.forward;
            if (fromHand)
            {
                dir = AimDir(owner, transform.position, dir);
                OlyDraupnirForm.OnThrown(owner);
            }
            m_dropping = !straight;
            m_vel = dir * (m_dropping ? speed * Momentum() : speed);
            m_from = transform.position;
            m_launchedAt = Time.time;
            m_state = State.Flying;
            m_launched = true;
            transform.rotation = Quaternion.LookRotation(dir);
            ShowQuality(Quality.Of(item));
            Show(m_flight, true);
            DraupnirSpears.Add(this);
        }

        private void ShowQuality(int q)
        {
            if (m_partKeys == null || m_partRenderers == null) return;
            for (int i = 0; i < m_partKeys.Length && i < m_partRenderers.Length; i++)
                if (m_partRenderers[i] && !string.IsNullOrEmpty(m_partKeys[i])) QualityLooks.ApplyTo(m_partKeys[i], q, m_partRenderers[i]);
        }

        private static float Momentum() => Draupnir.Momentum != null ? Mathf.Clamp01(Draupnir.Momentum.Value) : 0.3f;

        // ---------------------------------------------------------------- per frame

        private void Update()
        {
            if (!m_launched) return;
            try
            {
                float dt = Time.deltaTime;
                switch (m_state)
                {
                    case State.Flying:
                        Fly(dt);
                        break;
                    case State.InCreature:
                        Ride();
                        break;
                    case State.Fading:
                        Fade();
                        return;
                }
                if (m_state == State.Planted || m_state == State.InCreature)
                {
                    float life = Draupnir.Lifetime != null ? Draupnir.Lifetime.Value : 60f;
                    if (Time.time - m_lifeStart >= life)
                    {
                        BeginFade();
                        return;
                    }
                    Pulse(life);
                }
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("Draupnir Spear: a thrown copy failed and goes: " + e.Message);
                DestroyNow();
            }
        }

        // One step of flight: straight, then dropping with the fall gravity; what the step meets
        // decides the rest.
        private void Fly(float dt)
        {
            if (dt <= 0f) return;
            if (Time.time - m_launchedAt > MaxFlight)
            {
                BeginFade();
                return;
            }
            Vector3 pos = transform.position;
            float straight = Draupnir.StraightRange != null ? Draupnir.StraightRange.Value : 50f;
            if (!m_dropping && (pos - m_from).sqrMagnitude >= straight * straight)
            {
                m_dropping = true;
                m_vel *= Momentum();
            }
            if (m_dropping) m_vel += Vector3.down * ((Draupnir.FallGravity != null ? Draupnir.FallGravity.Value : 25f) * dt);
            Vector3 step = m_vel * dt;
            float len = step.magnitude;
            if (len < 1e-5f) return;
            Vector3 dir = step / len;

            // a shield dome met from outside
            if (Draupnir.StopAtDomes != null && Draupnir.StopAtDomes.Value
                && !ShieldGenerator.IsInsideShield(pos) && ShieldGenerator.IsInsideShield(pos + step))
            {
                transform.position = pos + step * 0.5f;
                Break();
                return;
            }

            if (!FindHit(pos, dir, len, out RaycastHit hit, out Character ch))
            {
                transform.position = pos + step;
                transform.rotation = Quaternion.LookRotation(dir);
                return;
            }
            // a zero distance: it overlapped at the start of the step, where no point is given
            Vector3 at = hit.distance == 0f ? pos : hit.point;
            transform.SetPositionAndRotation(at, Quaternion.LookRotation(dir));
            if (ch)
            {
                HitCreature(ch, hit.collider, at, dir);
                return;
            }
            if (m_kind == Kind.Flying)
            {
                Break();
                return;
            }
            Settle(State.Planted);
        }

        // The nearest thing on the step: the world, or a creature it may hit. The thrower, its own
        // parts and the creature it just hit are passed through.
        private bool FindHit(Vector3 from, Vector3 dir, float len, out RaycastHit best, out Character ch)
            => NearestHit(transform, m_owner, m_lastHit, m_from, from, dir, Mathf.Max(0.02f, m_radius), len, Mask, out best, out ch);

        /// <summary>
        /// The nearest thing a thrown weapon's sphere meets on a step: the world, or a creature its
        /// thrower may hit. Its own parts and <paramref name="skip"/> are passed through, and so is the
        /// world it started inside, right where it left the hand at <paramref name="start"/>.
        /// </summary>
        internal static bool NearestHit(Transform self, Player owner, Character skip, Vector3 start, Vector3 from, Vector3 dir,
            float radius, float len, int mask, out RaycastHit best, out Character ch)
        {
            best = default;
            ch = null;
            bool found = false;
            int n = Physics.SphereCastNonAlloc(from, radius, dir, s_hits, len, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_hits[i];
                if (!h.collider || h.collider.transform.IsChildOf(self) || (found && h.distance >= best.distance)) continue;
                GameObject go = Projectile.FindHitObject(h.collider);
                Character c = go ? go.GetComponent<Character>() : null;
                if (c && (c == owner || c == skip || !Targeting.IsValidTarget(owner, c))) continue;
                if (!c && h.distance == 0f && (from - start).sqrMagnitude < 1f) continue;
                best = h;
                ch = c;
                found = true;
            }
            return found;
        }

        // A creature on the path takes the copy's hit; then the copy breaks, sticks in it, or drops
        // at its feet.
        private void HitCreature(Character ch, Collider col, Vector3 point, Vector3 dir)
        {
            HitData h;
            if (m_hit != null)
            {
                h = m_hit.Clone();
                h.m_damage.Modify(m_factor);
                h.m_point = point;
                h.m_dir = dir;
                h.m_hitCollider = col;
                h.m_ranged = true;
                h.SetAttacker(m_owner);
            }
            else
            {
                h = HitBuilder.Thrown(m_owner, m_item, col, point, dir, m_factor);
            }
            ch.Damage(h);
            m_item.m_shared.m_hitEffect?.Create(point, Quaternion.identity, null, 1f, -1, ch.GetZDOID());
            m_owner.RaiseSkill(m_item.m_shared.m_skillType, 1f);
            m_lastHit = ch;
            m_lastHitAt = Time.time;
            if (m_kind == Kind.Flying)
            {
                Break();
                return;
            }
            if (Draupnir.StickInCreatures != null && Draupnir.StickInCreatures.Value && !ch.IsDead())
            {
                m_host = ch;
                m_hostPos = ch.transform.InverseTransformPoint(transform.position);
                m_hostRot = Quaternion.Inverse(ch.transform.rotation) * transform.rotation;
                Settle(State.InCreature);
                return;
            }
            // it drops where it hit and plants at the creature's feet
            m_dropping = true;
            m_vel = Vector3.down;
        }

        // Stuck in a creature: rides along; when the creature dies or goes it drops and plants.
        private void Ride()
        {
            if (m_host && !m_host.IsDead())
            {
                Transform t = m_host.transform;
                transform.SetPositionAndRotation(t.TransformPoint(m_hostPos), t.rotation * m_hostRot);
                return;
            }
            m_host = null;
            m_state = State.Flying;
            m_dropping = true;
            m_vel = Vector3.zero;
            m_launchedAt = Time.time;
            ClearPulse();
        }

        // Comes to rest: the lower half snaps off and it arms after the arm delay (it joined the
        // registry at its launch). Its lifetime runs from its first rest.
        private void Settle(State state)
        {
            m_state = state;
            m_vel = Vector3.zero;
            m_plantedAt = Time.time;
            bool first = m_lifeStart < 0f;
            if (first) m_lifeStart = Time.time;
            if (first && Draupnir.SnapEffect != null && Draupnir.SnapEffect.Value && m_lowerMesh && m_planted != null)
            {
                SpawnHalf();
                Show(m_flight, false);
                Show(m_planted, true);
            }
            if (first) DraupnirSpears.OnPlanted(this);
        }

        // A side copy meets something and breaks: its lower half falls, the rest goes.
        private void Break()
        {
            SpawnHalf();
            DestroyNow();
        }

        private void SpawnHalf()
        {
            if (!m_lowerMesh || m_lowerMats == null) return;
            Transform t = m_model ? m_model.parent : transform;
            DraupnirFallingHalf.Spawn(t.position, t.rotation, t.lossyScale, gameObject.layer,
                m_lowerMesh, m_lowerMats, m_lowerPos, m_lowerRot, m_lowerScale, HalfLife);
        }

        private static void Show(Renderer[] set, bool on)
        {
            if (set == null) return;
            foreach (Renderer r in set)
                if (r) r.enabled = on;
        }

        // ---------------------------------------------------------------- the armed pulse

        // A slow pale-gold pulse in the blade and the rings while armed, quicker in its last seconds.
        private void Pulse(float life)
        {
            float glow = Draupnir.Glow != null ? Draupnir.Glow.Value : 1f;
            bool on = Armed && glow > 0f && (Draupnir.PlantedPulse == null || Draupnir.PlantedPulse.Value)
                && m_pulse != null && m_pulseSlot >= 0;
            if (!on)
            {
                ClearPulse();
                return;
            }
            if (s_emissionMap < 0)
            {
                s_emissionMap = Shader.PropertyToID("_EmissionMap");
                s_emissionColor = Shader.PropertyToID("_EmissionColor");
                s_block = new MaterialPropertyBlock();
            }
            float left = life - (Time.time - m_lifeStart);
            float period = left < LastSeconds ? 0.5f : 2f;
            m_pulsePhase += Time.deltaTime * (2f * Mathf.PI / period);
            float k = 0.25f + 0.75f * (0.5f + 0.5f * Mathf.Sin(m_pulsePhase));
            Color c = PaleGold * (glow * k);
            c.a = 1f;
            Texture rings = m_pulseSlot2 >= 0 ? DraupnirModel.RingsGlowMap(m_item != null ? Quality.Of(m_item) : 1) : null;
            foreach (Renderer r in m_pulse)
            {
                if (!r) continue;
                SetSlot(r, m_pulseSlot, m_pulseMap ? m_pulseMap : Texture2D.whiteTexture, c);
                if (rings) SetSlot(r, m_pulseSlot2, rings, c);
            }
            m_pulsing = true;
        }

        private static void SetSlot(Renderer r, int slot, Texture map, Color c)
        {
            s_block.Clear();
            r.GetPropertyBlock(s_block, slot);
            s_block.SetTexture(s_emissionMap, map);
            s_block.SetColor(s_emissionColor, c);
            r.SetPropertyBlock(s_block, slot);
        }

        private void ClearPulse()
        {
            if (!m_pulsing) return;
            m_pulsing = false;
            if (m_pulse == null || s_block == null) return;
            s_block.Clear();
            foreach (Renderer r in m_pulse)
            {
                if (!r) continue;
                if (m_pulseSlot >= 0) r.SetPropertyBlock(s_block, m_pulseSlot);
                if (m_pulseSlot2 >= 0) r.SetPropertyBlock(s_block, m_pulseSlot2);
            }
        }

        // ---------------------------------------------------------------- the end

        /// <summary>Lets the copy shrink away without a blast; it leaves the registry at once.</summary>
        internal void BeginFade()
        {
            if (m_state == State.Fading) return;
            DraupnirSpears.Remove(this);
            ClearPulse();
            m_state = State.Fading;
            m_launched = true;
            m_fadeStart = Time.time;
            m_fadeScale = transform.localScale;
        }

        private void Fade()
        {
            float t = (Time.time - m_fadeStart) / FadeSeconds;
            if (t >= 1f)
            {
                DestroyNow();
                return;
            }
            transform.localScale = m_fadeScale * (1f - t);
        }

        /// <summary>Removes the copy at once.</summary>
        internal void DestroyNow()
        {
            DraupnirSpears.Remove(this);
            m_state = State.Fading;
            if (!this) return;
            if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }

        private void OnDestroy()
        {
            DraupnirSpears.Remove(this);
        }
    }
}
