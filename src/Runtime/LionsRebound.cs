using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Nemean Cestus, special 1: a point-blank punch whose lion head bites in and stuns, and the recoil throws you back - launching the instant the bite registers,
    /// not when the animation ends. On the flight back the other head's hit lands, then the biting head rips free. The Charging punch is ready at once.
    /// </summary>
    internal static class LionsRebound
    {
        public const string Section = "Nemean Cestus - Lions Rebound";

        internal static Unlock ReboundUnlock;
        internal static ConfigEntry<float> WindUp;
        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> Reach;
        internal static ConfigEntry<float> BiteDamage;
        internal static ConfigEntry<float> LaunchDistance, LaunchSpeed;
        internal static ConfigEntry<float> LeftDelay, LeftDamage, LeftStagger;
        internal static ConfigEntry<float> RipDelay, RipDamage;
        internal static ConfigEntry<float> RipPull;

        private static SpecialDef s_def;
        private static readonly List<Character> s_chars = new List<Character>();
        private static readonly List<Collider> s_cols = new List<Collider>();
        private static readonly HashSet<string> s_failed = new HashSet<string>();

        private const float WallGap = 0.6f;
        private const float MinRoom = 1f;
        private const float MaxDrop = 2f;
        private const float ArcHeight = 0.5f;
        private const float LeanBack = 25f; // deg - the tilt of the flight back
        private static float s_nextDust;    // when the next dust puff of the flight is allowed

        public static void BindConfig(ConfigFile cfg)
        {
            ReboundUnlock = Unlock.Bind(cfg, Section, "Lions Rebound", 2,
                "Special 1: a point-blank punch whose lion head bites in and stuns the enemy while the recoil throws you back; the other head hits it mid-flight, then the first rips free. The Charging punch is ready at once to charge back.");
            WindUp = Cfg.Synced(cfg, Section, "Wind-up speed", 1.5f, "The punch plays this many times as fast until the bite, so the launch back comes sooner (1 = the game's speed).", new AcceptableValueRange<float>(1f, 3f));
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 25f, "Stamina per use.", new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 8f, "Seconds before the next Rebound.", new AcceptableValueRange<float>(0f, 120f));
            Reach = Cfg.Synced(cfg, Section, "Reach", 2.5f, "The punch bites an enemy up to this far in front of you (m).", new AcceptableValueRange<float>(1f, 6f));
            BiteDamage = Cfg.Synced(cfg, Section, "Bite damage", 1f, "The bite, times a punch's damage (it also stuns).", new AcceptableValueRange<float>(0f, 10f));
            LaunchDistance = Cfg.Synced(cfg, Section, "Launch distance", 6f, "How far (m) the recoil throws you back.", new AcceptableValueRange<float>(0f, 12f));
            LaunchSpeed = Cfg.Synced(cfg, Section, "Launch speed", 11f, "Speed (m/s) of the flight back.", new AcceptableValueRange<float>(6f, 24f));
            LeftDelay = Cfg.Synced(cfg, Section, "Left head delay", 0.25f, "Seconds after the bite when the other head hits (mid-flight).", new AcceptableValueRange<float>(0.1f, 1.5f));
            LeftDamage = Cfg.Synced(cfg, Section, "Left head damage", 0.75f, "The other head's hit, times a punch's damage (it lands on the bite's stun, which the game doubles).", new AcceptableValueRange<float>(0f, 10f));
            LeftStagger = Cfg.Synced(cfg, Section, "Left head stagger", 2f, "Stagger multiplier of the other head's hit.", new AcceptableValueRange<float>(0f, 10f));
            RipDelay = Cfg.Synced(cfg, Section, "Rip-out delay", 0.8f, "Seconds after the bite when the biting head rips free.", new AcceptableValueRange<float>(0.2f, 2f));
            RipDamage = Cfg.Synced(cfg, Section, "Rip-out damage", 0.5f, "The rip-out hit, times a punch's damage (it lands on the bite's stun, which the game doubles).", new AcceptableValueRange<float>(0f, 10f));
            RipPull = Cfg.Synced(cfg, Section, "Rip-out pull", 60f, "How hard the rip-out yanks the enemy towards you (a push force; never big enemies or bosses; 0 = off).", new AcceptableValueRange<float>(0f, 300f));
        }

        public static void Register()
        {
            PlayerFlight.Register();
            s_def = new SpecialDef
            {
                Id = "Nemean1",
                NameToken = "$oly_special_lionsrebound",
                WeaponId = WeaponIds.NemeanCestus,
                Slot = 1,
                IsOurs = OlympianArsenal.Weapons.NemeanCestus.IsOurs,
                Unlock = ReboundUnlock,
                Template = SpecialAttacks.NoDamageTemplate(null, "unarmed_attack1", Stamina.Value),
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                CanStart = (p, w) => Target(p, out _) ? null : "$oly_rebound_nothing",
                OnStarted = (p, w, a) => FastWindUp(p),
                OnHit = OnHit,
                HitAtEndIfMissed = true,
                Icon = SpecialAttacks.Icon("OLY_NemeanCestus")
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(WeaponIds.NemeanCestus, TooltipLine);
        }

        private static Vector3 Forward(Player p)
        {
            Vector3 f = p.GetLookYaw() * Vector3.forward; // only the horizontal counts for the target
            f.y = 0f;
            return f.sqrMagnitude > 0.000001f ? f.normalized : p.transform.forward;
        }

        /// <summary>The nearest creature inside the reach that stays in front of the player - the point-blank target.</summary>
        private static bool Target(Player p, out Character best, out Collider bestCol)
        {
            best = null; bestCol = null;
            if (!p) return false;
            Vector3 fwd = Forward(p);
            float reach = Reach.Value;
            int n = Targeting.InSphere(p, p.GetCenterPoint(), reach + 1.5f, s_chars, s_cols, true, true);
            float bestDist = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Character c = s_chars[i];
                if (!c || c.IsDead() || !SpecialHits.IsFoe(p, c)) continue;
                Vector3 to = c.transform.position - p.transform.position;
                to.y = 0f;
                float d = to.magnitude;
                float edge = d - BodyRadius(c); // the body's surface, so a large creature close by counts as close
                if (edge > reach || edge >= bestDist) continue;
                if (d > 0.3f && Vector3.Dot(to / d, fwd) < 0.5f) continue; // roughly in front
                bestDist = edge; best = c; bestCol = s_cols[i];
            }
            s_chars.Clear();
            s_cols.Clear();
            return (bool)best;
        }

        private static bool Target(Player p, out Character best) => Target(p, out best, out _);

        /// <summary>The bite's hit: the player is turned point-blank at the enemy first.</summary>
        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            NormalSpeed(p);
            if (!p || w?.m_shared == null || a == null) return;
            if (!Target(p, out Character c, out Collider col))
            {
                p.Message(MessageHud.MessageType.Center, "$oly_rebound_nothing");
                SpecialController.SetCooldown(p, s_def, 1f); // only a short cooldown for a punch into the air
                return;
            }
            Vector3 to = c.transform.position - p.transform.position;
            to.y = 0f;
            to = to.sqrMagnitude > 0.0001f ? to.normalized : Forward(p);
            p.transform.rotation = Quaternion.LookRotation(to, Vector3.up); // point-blank, facing the enemy
            Hit(p, w, a, c, col, BiteDamage.Value, 1f, true, 0f);
            NemeanShots.Mark(p, NemeanShots.Rebound, c.GetCenterPoint(), c, 0f);
            Launch(p, -to);
            // The other head bites while you are in flight, then the first one rips free.
            Character target = c;
            ArsenalQueue.Add(() =>
            {
                if (Alive(p, w, target)) Hit(p, w, a, target, target.GetCollider(), LeftDamage.Value, LeftStagger.Value, false, 0f);
            }, LeftDelay.Value);
            ArsenalQueue.Add(() =>
            {
                if (Alive(p, w, target)) Hit(p, w, a, target, target.GetCollider(), RipDamage.Value, 0f, false, RipPull.Value);
                if (p && p == Player.m_localPlayer && !p.IsDead()) ChargingPunch.ArmChargeBack(p, target);
            }, RipDelay.Value);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Logger.LogInfo($"Lion's Rebound: bit {Utils.GetPrefabName(c.gameObject)}");
        }

        /// <summary>Whether the wind-up is currently sped up, and until when at the latest.</summary>
        private static bool s_fast;
        private static float s_fastUntil;

        private static void FastWindUp(Player p)
        {
            float mult = WindUp?.Value ?? 1f;
            if (!p || mult <= 1.001f || p.GetZAnim() == null) return;
            s_fast = true;
            s_fastUntil = Time.time + 1.5f;
            s_setSpeed = -1f;
            KeepFast(p, mult);
        }

        /// <summary>What the animation speed should be after our last SetSpeed, so a write of that value can be told apart from another change.</summary>
        private static float s_setSpeed;

        private static AccessTools.FieldRef<ZSyncAnimation, Animator> s_animator;
        private static bool s_animatorTried;

        /// <summary>Keeps the wind-up at WindUp times the punch's own (skill) speed, frame by frame, until the bite (or any other end, or 1.5s).</summary>
        private static void KeepFast(Player p, float mult)
        {
            if (!s_fast) return;
            if (!p || p.IsDead() || Time.time > s_fastUntil) { NormalSpeed(p); return; } // never leave it fast
            try
            {
                var z = p.GetZAnim();
                if (!s_animatorTried) { s_animatorTried = true; s_animator = AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator"); }
                var anim = z && s_animator != null ? s_animator(z) : null;
                if (anim)
                {
                    float sp = anim.speed;
                    if (Mathf.Abs(sp - s_setSpeed) > 0.001f && sp > 0.01f)
                    {
                        s_setSpeed = sp * mult;
                        z.SetSpeed(s_setSpeed);
                        if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                            Logger.LogInfo($"Lion's Rebound wind-up: speed {sp:0.##} -> {s_setSpeed:0.##} (in attack {p.InAttack()})");
                    }
                }
            }
            catch (Exception e) { Warn("wind-up", e); }
            ArsenalQueue.Add(() => KeepFast(p, mult), 0f);
        }

        private static void NormalSpeed(Player p)
        {
            if (!s_fast) return;
            s_fast = false;
            try
            {
                var z = p ? p.GetZAnim() : null;
                var anim = z && s_animator != null ? s_animator(z) : null;
                float punch = WindUp != null ? Mathf.Max(1f, WindUp.Value) : 1f;
                if (anim && s_setSpeed > 0f && Mathf.Abs(anim.speed - s_setSpeed) <= 0.001f) z.SetSpeed(s_setSpeed / punch); // back to the punch's own (skill) speed
            }
            catch (Exception e) { Warn("wind-up", e); }
        }

        private static bool Alive(Player p, ItemDrop.ItemData w, Character t)
            => p && p == Player.m_localPlayer && !p.IsDead() && t && !t.IsDead() && w?.m_shared != null && ((Humanoid)p).GetCurrentWeapon() == w;

        /// <summary>
        /// One registered hit from the player's centre; pull > 0 drags the target towards you (a push force, never players or big enemies): the rip-out jerk.
        /// A stun is a long stagger, bosses excepted.
        /// </summary>
        private static void Hit(Player p, ItemDrop.ItemData w, Attack a, Character ch, Collider col, float mult, float stagger, bool stun, float pull)
        {
            try
            {
                float skill = p.GetRandomSkillFactor(w.m_shared.m_skillType);
                var hit = HitBuilder.Area(a, p, w, ch, col, p.GetCenterPoint(), skill, mult, stagger);
                hit.m_backstabBonus = 1f; // a point-blank bite is no backstab
                hit.m_pushForce = 0f;     // no shove away
                Vector3 toP = p.transform.position - ch.transform.position;
                toP.y = 0f;
                if (pull > 0f && toP.sqrMagnitude > 0.25f && !ch.IsPlayer() && !ChainGrab.IsBig(ch))
                {
                    hit.m_dir = toP.normalized; // towards the player
                    hit.m_pushForce = pull;
                }
                if (stun && !ch.IsPlayer() && !ch.IsBoss()) hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f); // a long stagger, bosses excepted
                ch.Damage(hit);
                SpecialHits.Finish(a, p, w, 1, hit.m_point, ch.m_enemyAdrenalineMultiplier, true);
            }
            catch (Exception e) { Warn("hit", e); }
        }

        /// <summary>The flight back: along a planned path behind the player with a small arc, stopping short of walls.</summary>
        private static void Launch(Player p, Vector3 back)
        {
            try
            {
                if (LaunchDistance.Value < 0.5f || !PlayerFlight.Available || PlayerFlight.Flying) return;
                if (DashPath.StartRefusal(p) != null) return;
                var path = DashPath.Plan(p, back, LaunchDistance.Value, WallGap, MinRoom, MaxDrop, false, false, false);
                if (path.Refusal != null || path.Length < 0.5f) return;
                float speed = Mathf.Min(LaunchSpeed.Value, 24f), len = path.Length;
                float centreH = p.GetCenterPoint().y - p.transform.position.y;
                Vector3 end = path.EndFoot + Vector3.up * centreH;
                var flight = new Flight
                {
                    Name = "Lion's Rebound",
                    Aim = c => { float t = Mathf.Min(len, path.Progress(c) + 0.8f); return path.FootAt(t) + Vector3.up * (centreH + 0.05f + ArcHeight * Mathf.Sin(Mathf.PI * t / len)); },
                    Distance = c => Vector3.Distance(c, end),
                    ArriveDistance = 0.35f,
                    NearEnough = 100f,
                    Speed = speed,
                    Timeout = len / Mathf.Max(1f, speed) + 0.4f,
                    Lean = 0f,
                    GrapplingPose = false,
                    KeepFacing = true,
                    LeanBack = LeanBack,
                    CameraFov = 0f, // no FOV change
                    SoftLanding = 0f,
                    FallProtection = 0.3f + Mathf.Sqrt(4f / Mathf.Max(1f, -Physics.gravity.y)),
                    EaseIn = 8f,
                    RampFrom = 1f,
                    RampUp = 0.05f,
                    // Dust puffs along the way, rate-limited
                    OnStep = (pl, cur) =>
                    {
                        if (pl && Time.time >= s_nextDust && NemeanDust.Ground(pl.transform.position, 0.25f, out Vector3 pg))
                        { s_nextDust = Time.time + 0.05f; NemeanDust.Puff(pl, pg, FootStep.MotionType.Run, FootStep.GroundMaterial.None, false); }
                        return true;
                    },
                    // On landing: stop, and a landing puff at each foot
                    OnEnd = (pl, how) =>
                    {
                        if (pl && !pl.IsDead())
                        {
                            pl.StopMovementXZ();
                            Vector3 side = pl.transform.right * 0.25f;
                            if (NemeanDust.Ground(pl.transform.position + side, WallGap, out Vector3 g1)) NemeanDust.Puff(pl, g1, FootStep.MotionType.Land, FootStep.GroundMaterial.None, false);
                            if (NemeanDust.Ground(pl.transform.position - side, WallGap, out Vector3 g2)) NemeanDust.Puff(pl, g2, FootStep.MotionType.Land, FootStep.GroundMaterial.None, false);
                        }
                    }
                };
                PlayerFlight.Start(p, flight, back * speed + Vector3.up * 2f); // punched away from the enemy, with a lift
            }
            catch (Exception e) { Warn("launch", e); }
        }

        /// <summary>A creature's body radius, so distances can be measured to its surface.</summary>
        private static float BodyRadius(Character ch)
        {
            var c = ch.GetCollider() as CapsuleCollider;
            if (!c) return ch.GetRadius() * 0.58f;
            var s = c.transform.lossyScale;
            return c.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
        }

        private static void TooltipLine(TipLines t)
            => SpecialController.Tip(t, s_def, LocalizationManager.Instance.TryTranslate("$oly_special_lionsrebound_tip").Replace("{0}", TipLines.V(LaunchDistance.Value.ToString("0.#"))));

        private static void Warn(string what, Exception e)
        {
            if (s_failed.Add(what)) Logger.LogWarning($"Lion's Rebound {what} failed: {e}");
        }

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "oly_special_lionsrebound", "Lion's Rebound" },
            { "oly_special_lionsrebound_tip", "bite + stun, leap back {0} m" },
            { "oly_rebound_nothing", "Nothing close enough to bite" }
        };
    }
}
