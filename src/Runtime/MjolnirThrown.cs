/*
 * Runs the thrown Mjolnir through its phases. The hammer flies itself (OwnFlight): dead straight up to
 * the throw range, hitting the first creature on its path (after which it drops) or landing on what it
 * meets: stuck in a wall or tree, lying on the ground. Past the range it drops. The pull can halt it in
 * mid-air (Hover), which counts as stuck. A throw armed by the Eye of the Storm forms the storm's eye
 * where it stops instead, and the storm (MjolnirStorm) then runs from OwnerUpdate until its clap, after
 * which the hammer comes back. The recall flies it straight back to the hand, sweeping for hits, and
 * ends in a catch. The ZDO carries the storm's start so every client's MjolnirStormLook shows it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>The thrown Mjolnir: its own flight, landing, hover, storm eye and return.</summary>
    public class MjolnirThrown : ThrownWeapon
    {
        /// <summary>The ThrowRegistry def name.</summary>
        internal const string DefName = "Mjolnir";
        internal const string Section = "Mjolnir - Throw";
        internal const string ProjectilePrefab = "OLY_Mjolnir_projectile";

        private const string SpinChild = "OLY_mjol_spin";
        private const float HeadRadius = 0.2f;          // the head's reach for hits and landings
        private const float SpinDegPerSec = 900f;       // end over end while it flies or returns
        private const float FallGravity = 20f;          // a dropping hammer speeds up by this, m/s²
        private const float FlatGround = 0.7f;          // a surface this level (normal.y) is ground: it lies
        private const float CatchDistance = 0.5f;
        private const float MaxReturn = 5f;             // seconds; a return never lasts longer

        /// <summary>Where the model's hand origin sits from the head's centre, which is the
        /// projectile's origin.</summary>
        public Vector3 m_grip = new Vector3(0f, 0f, -0.35f);

        internal static ConfigEntry<float> ThrowRange, ThrowCooldown;
        internal static ConfigEntry<bool> LandingEffect;
        private static ConfigEntry<float> _throwSpeed, _throwStamina, _throwDamage, _returnSpeed, _returnDamage;

        /// <summary>The throw the Eye of the Storm starts (its own copy of the throw).</summary>
        internal static Attack StormAttack { get; private set; }

        private static EffectList s_landing;
        private static int s_flightMask;

        private Transform m_spin;
        private GameObject m_arcs;
        private MjolnirStormLook m_look;
        private int m_quality;
        private HitData m_hit;
        private Vector3 m_vel, m_from;
        private Character m_skip;           // the creature it already hit
        private float m_hoverSince, m_returnTime;

        /// <summary>Owner side: halted in mid-air (by the pull or as a storm's eye).</summary>
        internal bool Hovering { get; private set; }

        /// <summary>The normal of what it rests on or in; up while it hovers.</summary>
        internal Vector3 RestNormal { get; private set; } = Vector3.up;

        /// <summary>The storm this throw carries, pending until its eye forms.</summary>
        internal MjolnirStorm.Run Storm { get; private set; }
        internal bool StormPending => Storm != null && !Storm.Formed;
        internal bool StormActive => Storm != null && Storm.Formed && !Storm.Clapped;

        internal override bool OwnFlight => true;
        internal override bool HoldsAutoRecall => StormActive;
        protected override float SweepRadius => HeadRadius;

        private static int FlightMask => s_flightMask != 0 ? s_flightMask : s_flightMask = DashPath.WorldMask | Targeting.CharMask;

        // ---------------------------------------------------------------- config and setup

        public static void BindConfig(ConfigFile cfg, Dictionary<string, string> english)
        {
            ThrowRange = Cfg.Synced(cfg, Section, "Throw range", 30f,
                "How far (m) the thrown hammer flies dead straight before it drops.", new AcceptableValueRange<float>(5f, 80f));
            _throwSpeed = Cfg.Synced(cfg, Section, "Throw speed", 30f,
                "How fast the thrown hammer flies, in metres per second.", new AcceptableValueRange<float>(10f, 80f));
            _throwStamina = Cfg.Synced(cfg, Section, "Throw stamina", 15f,
                "Stamina a throw costs.", new AcceptableValueRange<float>(0f, 100f));
            _throwDamage = Cfg.Synced(cfg, Section, "Throw damage multiplier", 1f,
                "Damage of the thrown hammer's hit, as a multiple of a swing.", new AcceptableValueRange<float>(0f, 5f));
            _returnSpeed = Cfg.Synced(cfg, Section, "Return speed", 35f,
                "How fast the recalled hammer flies back, in metres per second (the Thor set's Mjolnir Bond speeds it up).",
                new AcceptableValueRange<float>(10f, 100f));
            _returnDamage = Cfg.Synced(cfg, Section, "Return damage multiplier", 0.5f,
                "Damage dealt to what the returning hammer flies through, as a multiple of a swing.", new AcceptableValueRange<float>(0f, 2f));
            ThrowCooldown = Cfg.Synced(cfg, Section, "Throw cooldown", 0.5f,
                "Seconds the hammer must be back in hand before it can be thrown again.", new AcceptableValueRange<float>(0f, 10f));
            LandingEffect = Cfg.Local(cfg, Section, "Landing flash and thud", true,
                "A flash of lightning and a thud where the thrown hammer lands.");
            LightningArcs.BindConfig(cfg, Section);
            MjolnirPull.BindConfig(cfg);

            english["oly_pull_cooldown"] = "The pull is not ready yet";
            english["oly_pull_blocked"] = "You can't be pulled to Mjolnir right now";
            english["oly_pull_far"] = "Mjolnir is too far away to pull you";
            english["oly_pull_water"] = "Mjolnir is under water";
            english["oly_pull_noroom"] = "Something is in the way to Mjolnir";
        }

        /// <summary>
        /// Builds the thrown hammer and its throw, and registers the throw (its key, the pull on the key
        /// while the hammer is away, the cooldown) with the ThrowRegistry.
        /// </summary>
        public static void Register(GameObject itemPrefab)
        {
            GameObject projectile = CreateProjectile();
            Attack a = CreateThrow(itemPrefab, projectile);
            if (a == null) return;
            StormAttack = Effects.CloneAttack(a);
            s_landing = Effects.With(null, "fx_lightningweapon_hit", "sfx_sledge_iron_hit");
            ThrowRegistry.Register(new ThrowDef
            {
                Name = DefName,
                IsOurs = Mjolnir.IsOurs,
                ThrowIsSecondary = false,
                ThrowAttack = a,
                ThrowButtonOf = () => Controls.MjolnirThrowButton,
                ThrowCooldown = () => ThrowCooldown != null ? ThrowCooldown.Value : 0.5f,
                OnThrowKeyWhileAway = MjolnirPull.TryStart,
                OnPullInterrupted = MjolnirPull.Interrupted,
            });
            MjolnirPull.Register();
        }

        // The projectile: an empty networked object with a Projectile (its Setup starts the throw) and
        // a copy of the hammer's model with its head at the origin, the arcs and the Thor glow.
        private static GameObject CreateProjectile()
        {
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(ProjectilePrefab, true);
            if (!go) return null;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv) nv.m_persistent = false;
            go.AddComponent<ZSyncTransform>();
            Projectile proj = go.AddComponent<Projectile>();
            proj.m_respawnItemOnHit = false;
            proj.m_spawnOnTtl = false;
            proj.m_ttl = 60f;
            MjolnirThrown thrown = go.AddComponent<MjolnirThrown>();

            MjolnirDims d = Mjolnir.HandDims;
            if (d.HeadTopY <= d.HeadBottomY) d = MjolnirDims.Default;
            thrown.m_grip = new Vector3(0f, 0f, -d.HeadCentreY);
            GameObject spin = new GameObject(SpinChild) { layer = go.layer };
            spin.transform.SetParent(go.transform, false);
            GameObject model = Mjolnir.CreateModelCopy(spin.transform, "OLY_mjol_thrown", out Renderer[] renderers);
            if (model)
            {
                model.transform.localPosition = thrown.m_grip;
                if (Mjolnir.HasModel)
                {
                    thrown.m_lookKey = Mjolnir.LookKey;
                    thrown.m_lookRenderers = renderers;
                }
            }
            else
            {
                Logger.LogWarning("Mjolnir: no model to throw; the thrown hammer is invisible (it works the same)");
            }
            LightningArcs.Attach(go, Mathf.Max(HeadRadius, Mathf.Max(d.HalfWidth, d.HalfDepth)), out _);
            OlyThorGlow glow = go.AddComponent<OlyThorGlow>();
            glow.m_thrown = true;
            glow.m_glowMaterials = new[] { "OLY_MjolV2_Stone" };
            glow.m_full = Mjolnir.ThorGlowFull;
            glow.m_sparks = 2;
            glow.m_sparkAt = Vector3.zero;
            glow.m_sparkRadius = 0.16f;
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        // The throw: a copy of the spear throw, or of the hammer's own swing played as a spear throw
        // when there is no spear to borrow it from, launching the thrown hammer.
        private static Attack CreateThrow(GameObject itemPrefab, GameObject projectile)
        {
            if (!projectile) return null;
            GameObject spear = PrefabManager.Cache.GetPrefab<GameObject>("SpearFlint");
            Attack spearThrow = spear ? spear.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
            Attack source = spearThrow;
            if (source == null)
            {
                source = itemPrefab ? itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                if (source == null)
                {
                    Logger.LogWarning("Mjolnir: no attack to throw with; it cannot be thrown");
                    return null;
                }
                Logger.LogWarning("Mjolnir: SpearFlint's throw not found; the throw uses the hammer's swing");
            }
            Attack a = Effects.CloneAttack(source);
            if (source != spearThrow || string.IsNullOrEmpty(a.m_attackAnimation)) a.m_attackAnimation = "spear_throw";
            a.m_attackType = Attack.AttackType.Projectile;
            a.m_attackProjectile = projectile;
            a.m_consumeItem = false;
            a.m_destroyPreviousProjectile = true;        // one hammer out at a time
            a.m_damageMultiplier = 1f;                   // the throw's hit is a swing; the multiplier scales it
            a.m_projectileVel = a.m_projectileVelMin = _throwSpeed != null ? _throwSpeed.Value : 30f;
            a.m_projectileAccuracy = 0f;
            a.m_projectileAccuracyMin = 0f;
            a.m_attackStamina = _throwStamina != null ? _throwStamina.Value : 15f;
            return a;
        }

        /// <summary>The landing's flash and thud at a point; false when they were not built.</summary>
        internal static bool ShowLanding(Vector3 at)
        {
            if (s_landing?.m_effectPrefabs == null || s_landing.m_effectPrefabs.Length == 0) return false;
            s_landing.Create(at, Quaternion.identity, null, 1f, -1, ZDOID.None);
            return true;
        }

        // ---------------------------------------------------------------- every client

        protected override void Awake()
        {
            base.Awake();
            m_spin = transform.Find(SpinChild);
            Transform arcs = transform.Find(LightningArcs.Child);
            m_arcs = arcs ? arcs.gameObject : null;
            // the projectile's own flight is off on every client: the hammer moves itself
            if (m_proj) m_proj.enabled = false;
        }

        /// <summary>The thrower on any client, for the Thor glow.</summary>
        internal Player GlowThrower() => Thrower();

        protected override void ShowQuality(int quality)
        {
            base.ShowQuality(quality);
            m_quality = quality;
        }

        protected override void ShowPhase(ThrowPhase phase)
        {
            base.ShowPhase(phase);
            if (m_spin && phase != ThrowPhase.Flying && phase != ThrowPhase.Returning && phase != ThrowPhase.Falling)
                m_spin.localRotation = Quaternion.identity;
        }

        protected override void VisualUpdate(ThrowPhase phase, float dt)
        {
            if (m_spin && (phase == ThrowPhase.Flying || phase == ThrowPhase.Returning || phase == ThrowPhase.Falling))
                m_spin.Rotate(SpinDegPerSec * dt, 0f, 0f, Space.Self);

            // the arcs: from their level, while it flies, falls, returns, hovers or sticks
            if (m_arcs)
            {
                bool arcs = LightningArcs.On && m_quality >= LightningArcs.Level
                    && phase != ThrowPhase.Lying && phase != ThrowPhase.InHand;
                if (m_arcs.activeSelf != arcs) m_arcs.SetActive(arcs);
            }

            // the storm's rings, loop and (on other clients) arcs
            if (m_nview != null && m_nview.IsValid())
            {
                long t0 = m_nview.GetZDO().GetLong(ThrowKeys.Storm, 0L);
                if (t0 > 0 && m_look == null) m_look = new MjolnirStormLook();
                m_look?.Update(phase, t0, transform.position, Thrower(), m_nview.IsOwner());
            }
        }

        // ---------------------------------------------------------------- the owner

        internal override void OnThrown(Player p, ItemDrop.ItemData item, ThrowDef def, Vector3 vel, HitData hit)
        {
            base.OnThrown(p, item, def, vel, hit);
            m_hit = hit;
            float speed = _throwSpeed != null ? _throwSpeed.Value : 30f;
            m_vel = vel.sqrMagnitude > 1f ? vel : transform.forward * speed;
            m_from = transform.position;
            m_skip = null;
            Hovering = false;
            transform.rotation = Quaternion.LookRotation(m_vel);
            // the Eye of the Storm armed this throw: it carries a storm
            Storm = MjolnirStorm.TakeArmed(p) ? new MjolnirStorm.Run() : null;
            SetStormKey(0);
        }

        protected override void OwnerUpdate(ThrowPhase phase, float dt)
        {
            MjolnirPull.Watchdog(this);
            if (ThrowController.AwayProjectile != this) return;   // caught by the pull
            switch (phase)
            {
                case ThrowPhase.Flying:
                    Fly(dt);
                    break;
                case ThrowPhase.Falling:
                    Fall(dt);
                    break;
                case ThrowPhase.Returning:
                    Return(dt);
                    return;
                case ThrowPhase.Stuck:
                    // a halted hammer drops after a while unless a pull or a storm holds it
                    if (Hovering && !StormActive && !MjolnirPull.IsPulling(this)
                        && Time.time - m_hoverSince > MjolnirPull.HoverSeconds())
                        Drop();
                    break;
            }
            if (Storm != null) MjolnirStorm.OwnerTick(this);
        }

        // Straight flight up to the range: a creature on the path is hit, the world is landed on.
        private void Fly(float dt)
        {
            if (dt <= 0f) return;
            Vector3 pos = transform.position;
            float range = Storm != null ? MjolnirStorm.ThrowRangeOrDefault() : (ThrowRange != null ? ThrowRange.Value : 30f);
            float left = range - (pos - m_from).magnitude;
            Vector3 step = m_vel * dt;
            float len = step.magnitude;
            if (len < 1e-5f) return;
            Vector3 dir = step / len;
            bool last = len >= left;
            if (last) len = Mathf.Max(0f, left);
            if (len > 1e-4f && FindHit(pos, dir, len, FlightMask, out RaycastHit hit, out Character ch))
            {
                Vector3 at = pos + dir * hit.distance;   // the head's centre at contact
                if (ch)
                {
                    HitOnFlight(ch, hit.collider, hit.distance > 0f ? hit.point : pos, dir, at);
                    return;
                }
                Land(at, hit.normal, dir);
                return;
            }
            transform.SetPositionAndRotation(pos + dir * len, Quaternion.LookRotation(dir));
            NetVel(m_vel);
            if (!last) return;
            // the end of its range: a storm forms here, else it drops
            if (Storm != null && BeginEye(transform.position)) return;
            m_vel = new Vector3(m_vel.x, 0f, m_vel.z) * 0.25f;
            SetPhase(ThrowPhase.Falling);
        }

        // A creature met in flight: the throw's hit (a storm throw only with "Storm throw hits"), then
        // a storm forms there, or the hammer drops off it.
        private void HitOnFlight(Character ch, Collider col, Vector3 point, Vector3 dir, Vector3 at)
        {
            transform.position = at;
            if (Storm == null || (MjolnirStorm.ThrowHits != null && MjolnirStorm.ThrowHits.Value))
            {
                HitData h;
                float factor = _throwDamage != null ? _throwDamage.Value : 1f;
                if (m_hit != null)
                {
                    h = m_hit.Clone();
                    h.m_damage.Modify(factor);
                    h.m_point = point;
                    h.m_dir = dir;
                    h.m_hitCollider = col;
                    h.m_ranged = true;
                    h.SetAttacker(OwnerPlayer);
                }
                else
                {
                    h = HitBuilder.Thrown(OwnerPlayer, Item, col, point, dir, factor);
                }
                ModifyThrownHit(h);
                ch.Damage(h);
                Item.m_shared.m_hitEffect?.Create(point, Quaternion.identity, null, 1f, -1, ch.GetZDOID());
                OwnerPlayer.RaiseSkill(Item.m_shared.m_skillType, 1f);
                ThrownHitCharacter(ch);
            }
            if (Storm != null && BeginEye(at)) return;
            m_skip = ch;
            m_vel = -dir * 2f + Vector3.up * 2f;   // it bounces off and drops
            SetPhase(ThrowPhase.Falling);
        }

        // Dropping under gravity until it lands on the world.
        private void Fall(float dt)
        {
            if (dt <= 0f) return;
            m_vel += Vector3.down * (FallGravity * dt);
            Vector3 pos = transform.position;
            Vector3 step = m_vel * dt;
            float len = step.magnitude;
            if (len < 1e-5f) return;
            Vector3 dir = step / len;
            if (FindHit(pos, dir, len, DashPath.WorldMask, out RaycastHit hit, out _))
            {
                Land(pos + dir * hit.distance, hit.normal, dir);
                return;
            }
            transform.position = pos + step;
            NetVel(m_vel);
        }

        // The nearest thing on the path: the world, or a creature it may hit (not the thrower, not its
        // own parts, not the creature it just hit).
        private bool FindHit(Vector3 from, Vector3 dir, float len, int mask, out RaycastHit best, out Character ch)
            => DraupnirSpear.NearestHit(transform, OwnerPlayer, m_skip, m_from, from, dir, HeadRadius, len, mask, out best, out ch);

        // Comes to rest on the world: lying on ground, stuck in anything steeper. A storm throw forms
        // its eye there instead: lifted off the ground, or out from the surface.
        private void Land(Vector3 at, Vector3 normal, Vector3 dir)
        {
            m_vel = Vector3.zero;
            NetVel(Vector3.zero);
            if (normal.sqrMagnitude < 1e-6f) normal = -dir;
            normal.Normalize();
            bool ground = normal.y >= FlatGround;
            if (Storm != null && BeginEye(ground ? Lifted(at) : at + normal * 0.5f)) return;
            RestNormal = normal;
            Quaternion rot = ground
                ? Quaternion.LookRotation(Flat(dir, normal), normal)   // lying flat, the handle along the ground
                : Quaternion.LookRotation(-normal, Vector3.up);        // head in the surface, the handle out
            transform.SetPositionAndRotation(at, rot);
            SetPhase(ground ? ThrowPhase.Lying : ThrowPhase.Stuck);
            if (LandingEffect == null || LandingEffect.Value) ShowLanding(at);
        }

        private static Vector3 Flat(Vector3 dir, Vector3 normal)
        {
            Vector3 f = Vector3.ProjectOnPlane(dir, normal);
            return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
        }

        // A halted hammer let go: it drops from where it hovers.
        private void Drop()
        {
            Hovering = false;
            MjolnirPull.HammerMoves(this);
            m_vel = Vector3.zero;
            SetPhase(ThrowPhase.Falling);
        }

        /// <summary>Halts a flying or falling hammer in mid-air, head up; it counts as stuck at once.</summary>
        internal bool Hover()
        {
            if (!OwnerPlayer || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
            ThrowPhase phase = Phase;
            if (phase != ThrowPhase.Flying && phase != ThrowPhase.Falling) return false;
            Vector3 forward = m_vel.sqrMagnitude > 0.01f ? m_vel : transform.forward;
            m_vel = Vector3.zero;
            NetVel(Vector3.zero);
            transform.rotation = MjolnirStorm.EyeRotation(forward);
            Hovering = true;
            m_hoverSince = Time.time;
            RestNormal = Vector3.up;
            SetPhase(ThrowPhase.Stuck);
            return true;
        }

        /// <summary>The pull made for this hover did not start or was let go: a hover drops; a
        /// hammer resting where it was left stays.</summary>
        internal void PullAbandoned()
        {
            if (Hovering && !StormActive) Drop();
        }

        /// <summary>Owner side: marks a pull running towards this hammer (read by every client).</summary>
        internal void SetPullFlag(bool on)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(ThrowKeys.Pull, on ? 1 : 0);
        }

        // ---------------------------------------------------------------- the storm

        /// <summary>
        /// Forms this throw's storm eye at <paramref name="eye"/>: the hammer hovers there head up, and
        /// the storm starts (once per throw, never on the way back).
        /// </summary>
        internal bool BeginEye(Vector3 eye)
        {
            if (!OwnerPlayer || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
            if (Phase == ThrowPhase.Returning || (Storm != null && Storm.Formed)) return false;
            if (Storm == null) Storm = new MjolnirStorm.Run();
            Vector3 forward = m_vel.sqrMagnitude > 0.01f ? m_vel : eye - OwnerPlayer.transform.position;
            bool moved = (eye - transform.position).sqrMagnitude > 0.01f;
            m_vel = Vector3.zero;
            NetVel(Vector3.zero);
            transform.SetPositionAndRotation(eye, MjolnirStorm.EyeRotation(forward));
            if (moved) MjolnirPull.HammerMoves(this);
            Hovering = true;
            m_hoverSince = Time.time;
            RestNormal = Vector3.up;
            SetPhase(ThrowPhase.Stuck);
            SetStormKey(ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 1L);
            MjolnirStorm.Formed(this, eye);
            return true;
        }

        /// <summary>A point lifted off the floor to the eye's height, kept under a low ceiling.</summary>
        internal Vector3 Lifted(Vector3 pos)
        {
            float h = MjolnirStorm.EyeHeight;
            if (Physics.Raycast(pos + Vector3.up * 0.1f, Vector3.up, out RaycastHit hit, h + 0.5f,
                    DashPath.WorldMask, QueryTriggerInteraction.Ignore))
                h = Mathf.Clamp(hit.distance - 0.4f, 0.3f, h);
            return pos + Vector3.up * h;
        }

        /// <summary>The visible fork of one storm volley.</summary>
        internal void ShowStormArcs(Vector3 eye, List<Character> targets) => MjolnirStormLook.ShowArcs(eye, targets);

        /// <summary>Owner side: the storm's start in network milliseconds for every client's look; 0
        /// clears it.</summary>
        internal void SetStormKey(long key)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(ThrowKeys.Storm, key);
        }

        // ---------------------------------------------------------------- the return

        /// <summary>Owner side: claps a running storm, then flies the hammer back to the hand.</summary>
        internal override void BeginRecall()
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || Phase == ThrowPhase.Returning) return;
            MjolnirStorm.Clap(this);
            Hovering = false;
            MjolnirPull.HammerMoves(this);
            m_vel = Vector3.zero;
            m_returnTime = 0f;
            ClearSweepHits();
            SetPhase(ThrowPhase.Returning);
        }

        // Straight back to the moving hand, hitting what it passes through; caught at the hand.
        private void Return(float dt)
        {
            Vector3 hand = HandPos();
            Vector3 pos = transform.position;
            float speed = Mathf.Max(1f, (_returnSpeed != null ? _returnSpeed.Value : 35f) * ThorBond.RecallMultiplier(OwnerPlayer));
            Vector3 next = Vector3.MoveTowards(pos, hand, speed * dt);
            SweepHits(pos, next, _returnDamage != null ? _returnDamage.Value : 0.5f);
            Vector3 d = hand - pos;
            if (d.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(d);
            transform.position = next;
            if (dt > 0f) NetVel((next - pos) / dt);
            m_returnTime += dt;
            if ((hand - next).sqrMagnitude < CatchDistance * CatchDistance || m_returnTime > MaxReturn)
            {
                MjolnirStorm.ClapOnCatch(this, OwnerPlayer);
                ThrowController.Catch(this);
            }
        }

        protected override void OnDestroy()
        {
            if (Storm != null) MjolnirStorm.Gone(this);
            m_look?.Dispose();
            base.OnDestroy();
        }
    }
}
