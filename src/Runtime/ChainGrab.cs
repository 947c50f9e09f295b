using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Blades' fourth attack. Special 2, while holding a blade: the blade is thrown on its chain at the
    /// enemy the crosshair is on. A smaller enemy is yanked towards you, and staggered, so it comes to you;
    /// a big one (a listed creature, a boss, whatever is heavier than "Big weight") pulls you to it.
    /// </summary>
    internal static class ChainGrab
    {
        public const string Section = "Blades of Chaos - Chain grab";

        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> MissCooldown;
        internal static ConfigEntry<float> Reach;
        internal static ConfigEntry<float> AimCone;
        internal static ConfigEntry<float> DamageMult;
        internal static ConfigEntry<float> StopDistance;
        internal static ConfigEntry<float> YankStrength;
        internal static ConfigEntry<float> MaxYank;
        internal static ConfigEntry<float> BigWeight;
        internal static ConfigEntry<float> PullSpeed;
        internal static ConfigEntry<float> GrappleCooldown;
        internal static ConfigEntry<string> BigList;
        internal static ConfigEntry<string> Animation;
        internal static ConfigEntry<bool> PullToFlyers;
        internal static ConfigEntry<bool> HoldToFly;
        internal static ConfigEntry<bool> Grapple;

        /// <summary>
        /// The fourth attack's unlock state.
        /// </summary>
        internal static Unlock Grab;
        private const float GrappleMin = 3f;

        private static SpecialDef s_def;

        /// <summary>
        /// The throw animations the config can pick from.
        /// </summary>
        internal static readonly string[] Animations =
        {
            "spear_throw",
            // A bomb-throwing gesture: an underarm lob.
            "throw_bomb"
        };

        // The throw and hook sounds: their volume, how far they carry and the throw's fade-out.
        private const string ThrowSfx = "OLY_sfx_ChainThrow";
        private const string HookSfx = "OLY_sfx_ChainHook";

        private const float PullStop = 1f;
        private const float MaxYankForce = 3000f;

        private const float ThrowVolume = 0.7f;
        private const float HookVolume = 0.8f;
        private const float SoundRange = 40f;
        private const float ThrowFadeAt = 0.9f;
        private const float SoundFade = 0.5f;

        private static EffectList s_throwFx = new EffectList();
        private static EffectList s_hookFx = new EffectList();
        private static readonly HashSet<string> s_big =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Character> s_chars = new List<Character>();
        private static readonly List<Collider> s_cols = new List<Collider>();

        public static void BindConfig(ConfigFile cfg)
        {
            Grab = Unlock.Bind(cfg, Section, "Chain grab", 4,
                "Special 2 (F1 > Controls > Special 2 key): one blade flies out on its chain at the " +
                "enemy nearest your crosshair. Tap the key: smaller enemies are yanked to you and staggered. " +
                "Hold it: the chain pulls you to them. Big ones and bosses always pull you to them. " +
                "No enemy in sight and the key held: the blade hooks the ground, a tree or a wall and pulls " +
                "you there. It only grabs creatures. Off: the key does nothing with the blades.");
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 20f,
                "Stamina per use (less with Knives skill, as for any attack). Spent when the throw starts.",
                new AcceptableValueRange<float>(0f, 100f), synced: false);
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 6f,
                "Seconds before the next Chain grab. It starts when the blade leaves your hand, so an " +
                "interrupted throw costs none.",
                new AcceptableValueRange<float>(0f, 120f), synced: false);
            MissCooldown = Cfg.Synced(cfg, Section, "Cooldown after a miss", 1.5f,
                "Seconds before the next Chain grab when the blade found nobody to grab.",
                new AcceptableValueRange<float>(0f, 120f), synced: false);
            Reach = Cfg.Synced(cfg, Section, "Reach", 12f,
                "How far (m) the blade flies on its chain.",
                new AcceptableValueRange<float>(2f, 20f), synced: false);
            Cfg.Migrate(Reach, 6f, 12f, "0.5.1");
            AimCone = Cfg.Synced(cfg, Section, "Aim cone degrees", 20f,
                "How far off your crosshair (degrees) an enemy may be and still be grabbed; the one " +
                "nearest the crosshair wins (nearness to you only settles a near tie).",
                new AcceptableValueRange<float>(3f, 60f), synced: false);
            DamageMult = Cfg.Synced(cfg, Section, "Damage multiplier", 1f,
                "The grab's hit as a multiple of the blades' damage (slash and fire), times your Knives skill.",
                new AcceptableValueRange<float>(0f, 5f), synced: false);
            StopDistance = Cfg.Synced(cfg, Section, "Yank stop distance", 1.8f,
                "How far (m) from you a yanked enemy should end up.",
                new AcceptableValueRange<float>(0.5f, 5f), synced: false);
            MaxYank = Cfg.Synced(cfg, Section, "Max yank distance", 12f,
                "The farthest (m) a yanked enemy is pulled towards you. At 12 (the reach) it comes all the " +
                "way; less leaves enemies grabbed from far away short of you. A grab that kills never " +
                "yanks: the body drops where it stood.",
                new AcceptableValueRange<float>(2f, 20f), synced: false);
            YankStrength = Cfg.Synced(cfg, Section, "Yank strength", 1f,
                "A multiplier on the yank: 1 = sized from the enemy's weight to bring it to the stop " +
                "distance; more overshoots, less stops short.",
                new AcceptableValueRange<float>(0f, 3f), synced: false);
            BigWeight = Cfg.Synced(cfg, Section, "Big weight", 40f,
                "Anything this heavy (its physics mass) or heavier pulls you to it instead of being yanked.",
                new AcceptableValueRange<float>(1f, 1000f), synced: false);
            BigList = Cfg.Synced(cfg, Section, "Big creatures",
                "Troll, Lox, GoblinBrute, GoblinBruteBros, Abomination, StoneGolem, SeekerBrute, Morgen, " +
                "Bjorn, Unbjorn, Gjall, Serpent, BonemawSerpent",
                "Creatures (prefab names, comma separated) that always pull you to them, whatever they weigh. Bosses always do.",
                synced: false);
            PullSpeed = Cfg.Synced(cfg, Section, "Pull speed", 20f,
                "How fast (m/s) a big enemy pulls you to it. 24 is the most: any faster and you could fly through a thin wall.",
                new AcceptableValueRange<float>(8f, 24f), synced: false);
            HoldToFly = Cfg.Synced(cfg, Section, "Hold to fly to smaller enemies", true,
                "On: tap the Special 2 key to yank a smaller enemy to you; keep holding it until the blade " +
                "leaves your hand and the chain pulls you to the enemy instead (it is still staggered). " +
                "Big ones and bosses always pull you to them. Small flyers only do this with \"Pull to " +
                "flyers\" on. Off: smaller enemies are always yanked.",
                synced: false);
            Grapple = Cfg.Synced(cfg, Section, "Grapple on a miss", true,
                "On: when no enemy is in the aim cone and you hold the Special 2 key until the blade leaves " +
                "your hand, it bites into whatever you aim at within reach (ground, rock, tree, a wall) and " +
                "pulls you there like a grappling hook. A tap that misses just throws the blade and back. " +
                "Off: every miss does.",
                synced: false);
            GrappleCooldown = Cfg.Synced(cfg, Section, "Grapple cooldown", 2f,
                "Seconds before the next Chain grab after a grapple.",
                new AcceptableValueRange<float>(0f, 120f), synced: false);
            PullToFlyers = Cfg.Synced(cfg, Section, "Pull to flyers", false,
                "On: big flying enemies (Gjall, Moder) pull you up to them too. Off: they only take the hit.",
                synced: false);
            Animation = Cfg.Baked(cfg, Section, "Animation", Animations[0],
                "The throw: spear_throw = a one-handed overhead throw; throw_bomb = an underarm lob.",
                new AcceptableValueList<string>(Animations));

            ParseBig();
            BigList.SettingChanged += (_, __) => ParseBig();
        }

        private static void ParseBig()
        {
            s_big.Clear();
            if (BigList?.Value == null) return;
            foreach (string f in BigList.Value.Split(new[] { ',', ';' }))
            {
                string c = f.Trim();
                if (c.Length > 0) s_big.Add(c);
            }
        }

        public static void Register()
        {
            PlayerFlight.Register();
            GameObject knife = PrefabManager.Cache.GetPrefab<GameObject>("KnifeSkollAndHati");
            Attack knifeSecondary =
                knife ? knife.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
            if (knifeSecondary == null)
                Jotunn.Logger.LogWarning("Chain grab: Skoll and Hati's secondary not found; using a plain attack");

            string anim = Animation?.Value?.Trim();
            Attack template = SpecialAttacks.NoDamageTemplate(
                knifeSecondary, Array.IndexOf(Animations, anim) >= 0 ? anim : Animations[0], Stamina.Value);

            s_throwFx = Sound(ThrowSfx, "sfx_frozenking_chainflurry_fly",
                ThrowVolume, ThrowFadeAt, 2f);
            s_hookFx = Sound(HookSfx, "sfx_frozenking_attackmelee_single_chainback",
                HookVolume, 0f, 3f);

            s_def = new SpecialDef
            {
                Id = "Chaos2",
                NameToken = "$oly_special_chaingrab",
                WeaponId = 2,
                Slot = 2,
                IsOurs = OlympianArsenal.Weapons.BladesOfChaos.IsOurs,
                Unlock = Grab,
                Template = template,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                CanStart = null,
                OnHit = OnHit,
                Icon = BladesIcon()
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(2, TooltipLine);
        }

        private static EffectList Sound(string name, string baseName, float volume, float fadeAt, float ttl)
        {
            GameObject sfx = Effects.BuildEffect(name, baseName, g =>
            {
                Effects.RequireNetworked(g);
                foreach (ZSFX z in g.GetComponentsInChildren<ZSFX>(true))
                {
                    // The clip's own volume range, scaled to the volume we want: the effect's pitch and
                    // volume spreads keep working.
                    float peak = Mathf.Max(z.m_minVol, z.m_maxVol);
                    float f = peak > 0.0001f ? volume / peak : 0f;
                    z.m_minVol = f > 0f ? z.m_minVol * f : volume;
                    z.m_maxVol = f > 0f ? z.m_maxVol * f : volume;
                    z.m_maxConcurrentSources = 0;
                    z.m_closedCaptionToken = "";
                    if (fadeAt > 0f)
                    {
                        z.m_fadeOutOnAwake = true;
                        z.m_fadeOutDelay = fadeAt;
                        z.m_fadeOutDuration = SoundFade;
                    }
                }
                foreach (AudioSource src in g.GetComponentsInChildren<AudioSource>(true))
                    src.maxDistance = Mathf.Min(src.maxDistance, SoundRange);
            }, ttl);
            if (!sfx)
                Jotunn.Logger.LogWarning("Chain grab: " + baseName + " can't be used; the grab is quieter");
            if (!sfx) return new EffectList();
            return new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sfx, m_enabled = true } }
            };
        }

        private static Sprite BladesIcon()
        {
            GameObject p = PrefabManager.Instance.GetPrefab("OLY_BladesOfChaos");
            var icons = p ? p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Special 2 with a blade: throw the blade on its chain at the enemy nearest the crosshair. The
        /// throw animation is playing; the flight starts when its hit frame plays, like the other attacks.
        /// </summary>
        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (!p || w?.m_shared == null || a == null) return;
            Vector3 eye = p.GetEyePoint();
            Vector3 look = p.GetLookDir();
            // The throw, the moment the blade leaves your hand: the chain and the blade spinning out on it.
            s_throwFx?.Create(p.GetCenterPoint(), Quaternion.identity, null, 1f, -1, p.GetZDOID());

            Character ch = FindTarget(p, eye, look, out Collider col);
            if (!ch)
            {
                // Nothing in the aim cone. Held: the blade keeps flying and hooks whatever the crosshair is
                // on within reach: the ground, a tree, a wall, a rock; you fly to that. A tap still throws
                // the blade out and back, so a careless tap is no free pull.
                float reach = Reach.Value;
                Vector3 spot = eye + look * reach;
                bool struck = Physics.Raycast(eye, look, out RaycastHit hit, reach, Targeting.LineOfSightMask,
                    QueryTriggerInteraction.Ignore);
                if (struck) spot = hit.point;
                bool held = SpecialKeys.Held(s_def.Slot);
                if (struck && Grapple.Value && held && hit.distance >= GrappleMin &&
                    StartGrapple(p, hit.point, hit.normal))
                {
                    ChainGrabLook.Throw(p, ZDOID.None, spot, ChainGrabLook.Mode.Grapple);
                    s_hookFx?.Create(spot, Quaternion.identity, null, 1f, -1, p.GetZDOID());
                    // The grapple sets its own, shorter wait.
                    SpecialController.SetCooldown(p, s_def, GrappleCooldown.Value);
                    if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                        Jotunn.Logger.LogInfo("Chain grab: grapple to " + hit.collider.name +
                            " " + hit.distance.ToString("0.0") + " m away");
                    return;
                }
                ChainGrabLook.Throw(p, ZDOID.None, spot, ChainGrabLook.Mode.Miss);
                SpecialController.SetCooldown(p, s_def, MissCooldown.Value);
                if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value) Jotunn.Logger.LogInfo("Chain grab: missed");
                return;
            }
            bool big = IsBig(ch);
            // Held: the chain pulls you to a smaller enemy instead of yanking it.
            // A flyer is only followed when "Pull to flyers" is on, otherwise it is yanked.
            bool holdPull = !big && HoldToFly.Value && SpecialKeys.Held(s_def.Slot) &&
                (!ch.IsFlying() || PullToFlyers.Value);
            bool flyTo = big || holdPull;
            Vector3 hitPoint = ch.GetCenterPoint();
            // The chain goes out on seeing the target; the hit lands once it has flown the distance.
            ChainGrabLook.Throw(p, ch.GetZDOID(), hitPoint, flyTo ? ChainGrabLook.Mode.PullTo : ChainGrabLook.Mode.Yank);
            float wait = Mathf.Max(0.06f, Vector3.Distance(p.GetCenterPoint(), hitPoint) / SoundRange);
            ArsenalQueue.Add(() => Hook(p, w, a, ch, col, big, flyTo), wait);
        }

        /// <summary>
        /// The enemy the blade is aimed at: inside <see cref="Reach"/> of your eye, seen from it, within
        /// <see cref="AimCone"/> of your crosshair, the nearest to the crosshair wins (nearness to you only
        /// settles a near tie).
        /// </summary>
        private static Character FindTarget(Player p, Vector3 eye, Vector3 look, out Collider hitCol)
        {
            hitCol = null;
            float reach = Reach.Value;
            float cone = AimCone.Value;
            int n = Targeting.InSphere(p, eye, reach + 3f, s_chars, s_cols, skipTamed: true);
            Character best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Character ch = s_chars[i];
                if (!ch || ch.IsDead() || !SpecialHits.IsFoe(p, ch) || StructureGuard.IsProtected(ch.gameObject))
                    continue;
                Collider col = i < s_cols.Count ? s_cols[i] : null;
                Vector3 t = ch.GetCenterPoint();
                Vector3 bodyPoint = col
                    ? (col is MeshCollider ? col.ClosestPointOnBounds(eye) : col.ClosestPoint(eye))
                    : t;
                float distance = Vector3.Distance(eye, bodyPoint);
                if (distance > reach) continue;
                // The smaller angle to its centre or to its nearest point: a big body counts whether you
                // point at its centre or at its edge.
                float aim = Mathf.Min(Vector3.Angle(look, t - eye),
                                      distance > 0.05f ? Vector3.Angle(look, bodyPoint - eye) : 0f);
                if (aim > cone) continue;
                if (Physics.Linecast(eye, t, Targeting.LineOfSightMask, QueryTriggerInteraction.Ignore)) continue;
                float score = aim / cone + 0.3f * distance / reach;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = ch;
                    hitCol = col;
                }
            }
            s_chars.Clear();
            s_cols.Clear();
            return best;
        }

        /// <summary>
        /// Whether this enemy is too big and heavy to be pulled to you: a listed creature, or its
        /// rigidbody's mass at least <see cref="BigWeight"/> (bosses always are).
        /// </summary>
        internal static bool IsBig(Character ch)
        {
            if (ch.IsBoss()) return true;
            if (s_big.Count > 0 && s_big.Contains(Utils.GetPrefabName(ch.gameObject))) return true;
            Rigidbody rb = ch.GetComponent<Rigidbody>();
            return rb && rb.mass >= BigWeight.Value;
        }

        private static void Hook(Player p, ItemDrop.ItemData w, Attack a, Character ch, Collider col,
            bool big, bool flyTo)
        {
            if (!p || p.IsDead() || p != Player.m_localPlayer || w?.m_shared == null) return;
            if (p.GetCurrentWeapon() != w) return;
            if (!ch || ch.IsDead()) return;
            Vector3 center = p.GetCenterPoint();
            Vector3 targetPoint = ch.GetCenterPoint();
            if (Vector3.Distance(center, targetPoint) > Reach.Value + 4f) return;
            if (!col || !col.enabled || Projectile.FindHitObject(col) != ch.gameObject) col = ch.GetCollider();

            float skillFactor = p.GetRandomSkillFactor(w.m_shared.m_skillType);
            HitData hit = HitBuilder.Area(a, p, w, ch, col, center, skillFactor, DamageMult.Value, a.m_staggerMultiplier);
            Vector3 delta = ch.transform.position - p.transform.position;
            delta.y = 0f;
            float gap = delta.magnitude;
            hit.m_dir = gap > 0.001f ? delta / gap : p.transform.forward;

            float yank = 0f;
            bool held = false;
            if (!flyTo)
            {
                // Smaller: yanked to you. What we own and isn't blocking is pushed after the hit, anything
                // else through the hit's own push.
                yank = YankForce(ch, gap);
                held = ch.IsOwner() && !ch.IsBlocking();
                hit.m_pushForce = held || hit.GetTotalDamage() >= ch.GetHealth() ? 0f : -yank;
                // To stumble it towards you, and get it out of a guard that would just eat the pull. Bosses
                // and players aren't knocked around by a mere knife.
                if (!ch.IsPlayer() && !ch.IsBoss())
                    hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
            }
            else
            {
                // Flying to it: no push, so it stays where it was hit; a smaller one is still staggered.
                hit.m_pushForce = 0f;
                if (!big && !ch.IsPlayer() && !ch.IsBoss())
                    hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
            }
            ch.Damage(hit);
            bool yanked = hit.m_pushForce != 0f;
            if (held && yank > 0f && !ch.IsDead() && ch.GetHealth() > 0f)
            {
                ch.ApplyPushback(hit.m_dir, -yank);
                yanked = true;
            }
            // The metallic scrape of the chain, where the blade hit, once per grab.
            s_hookFx?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, p.GetZDOID());
            SpecialHits.Finish(a, p, w, 1, hit.m_point, ch.m_enemyAdrenalineMultiplier);

            bool pulling = flyTo && ch.GetHealth() > 0f && StartPull(p, ch);

            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Rigidbody rb = ch.GetComponent<Rigidbody>();
                Jotunn.Logger.LogInfo("Chain grab: " + Utils.GetPrefabName(ch.gameObject) +
                    " (mass " + (rb ? rb.mass : 0f).ToString("0.#") + ") " +
                    (flyTo
                        ? (pulling ? (big ? "pulls you to it" : "held: you fly to it") : "no pull")
                        : (yanked ? "yanked from " + gap.ToString("0.0") + " m (push " +
                            yank.ToString("0") + ")" : "hit from " + gap.ToString("0.0") +
                            " m, no yank (a kill or a hit that looked lethal, or close enough)")));
            }
        }

        private static float YankForce(Character ch, float gap)
        {
            float dist = gap - StopDistance.Value;
            if (dist <= 0.05f) return 0f;
            dist = Mathf.Min(dist * Mathf.Max(0f, YankStrength.Value), MaxYank.Value);
            if (dist <= 0f) return 0f;
            dist += 20f * Time.fixedDeltaTime;
            Rigidbody rb = ch.GetComponent<Rigidbody>();
            float mass = rb ? Mathf.Max(0.5f, rb.mass) : 20f;
            float speedMod = Mathf.Clamp01(1f + ch.GetEquipmentMovementModifier());
            if (speedMod < 0.1f) return 0f;
            float force = 2f * mass * dist / speedMod;
            if (ch.IsFlying() || ch.IsSwimming()) force *= 2f;
            return Mathf.Min(force, MaxYankForce);
        }

        /// <summary>Pulls you towards the enemy. Player-flight only.</summary>
        private static bool StartPull(Player p, Character ch)
        {
            if (!PlayerFlight.Available || PlayerFlight.Flying) return false;
            bool flyer = ch.IsFlying();
            if (flyer && !PullToFlyers.Value) return false;
            if (p.IsAttached() || p.IsEncumbered() || p.IsSwimming() || p.IsDebugFlying() ||
                p.IsTeleporting() || p.IsStaggering() || p.IsKnockedBack())
                return false;
            Vector3 from = p.GetCenterPoint();
            float surface(Vector3 at) => Vector3.Distance(at, Center()) - BodyRadius(ch);
            Vector3 Center() => flyer ? ch.GetCenterPoint() : ch.transform.position + Vector3.up;
            float dist = surface(from);
            if (dist <= PullStop + 0.3f) return false;
            float speed = Mathf.Min(PullSpeed.Value, 24f);
            var f = new Flight
            {
                Name = "Chain grab",
                Aim = start => ch ? Center() : start,
                Distance = start => ch ? surface(start) : 0f,
                ArriveDistance = 1f,
                NearEnough = PullStop + 1.5f,
                Speed = speed,
                Timeout = dist / Mathf.Max(1f, speed) + 0.75f,
                Lean = 30f,
                GrapplingPose = true,
                CameraFov = 0f,
                SoftLanding = 2f,
                FallProtection = 8f,
                StillValid = () => ch && !ch.IsDead(),
                OnEnd = (pl, how) =>
                {
                    if (pl && how == FlightEnd.Cancelled) pl.StopMovementXZ();
                }
            };
            Vector3 toward = Center() - from;
            toward = toward.sqrMagnitude > 1e-6f ? toward.normalized : p.transform.forward;
            return PlayerFlight.Start(p, f, toward * (speed * 0.6f) + Vector3.up * 2f);
        }

        /// <summary>
        /// The grapple: the chain bit something and pulls you to the point where it did. Player-flight
        /// only, like the pull.
        /// </summary>
        private static bool StartGrapple(Player p, Vector3 point, Vector3 normal)
        {
            if (!PlayerFlight.Available || PlayerFlight.Flying) return false;
            if (p.IsAttached() || p.IsEncumbered() || p.IsSwimming() || p.IsDebugFlying() ||
                p.IsTeleporting() || p.IsStaggering() || p.IsKnockedBack())
                return false;
            // A point just off the surface, along its normal, so you land on it and not inside it.
            Vector3 aim = point + normal * 1f;
            float length = Vector3.Distance(p.GetCenterPoint(), aim);
            if (length <= 1.5f) return false;
            float speed = Mathf.Min(PullSpeed.Value, 24f);
            var f = new Flight
            {
                Name = "Chain grapple",
                Aim = from => aim,
                Distance = from => Vector3.Distance(from, aim),
                ArriveDistance = 1f,
                NearEnough = 2.5f,
                Speed = speed,
                Timeout = length / Mathf.Max(1f, speed) + 0.75f,
                Lean = 30f,
                GrapplingPose = true,
                CameraFov = 0f,
                SoftLanding = 2f,
                FallProtection = 8f,
                OnEnd = (pl, how) =>
                {
                    if (pl && how == FlightEnd.Cancelled) pl.StopMovementXZ();
                }
            };
            // Launched towards the point, with a little lift.
            Vector3 dir = (aim - p.GetCenterPoint()).normalized;
            // The pull starts once the chain has reached the point.
            float wait = Mathf.Max(0.06f, Vector3.Distance(p.GetCenterPoint(), point) / SoundRange);
            ArsenalQueue.Add(() =>
            {
                if (p && !p.IsDead() && p == Player.m_localPlayer && !PlayerFlight.Flying)
                    PlayerFlight.Start(p, f, dir * (speed * 0.6f) + Vector3.up * 2f);
            }, wait);
            return true;
        }

        private static float BodyRadius(Character ch)
        {
            CapsuleCollider col = ch.GetCollider();
            if (!col) return ch.GetRadius() * 0.58f;
            Vector3 s = col.transform.lossyScale;
            return col.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
        }

        /// <summary>The unlock's tooltip line, with the current <see cref="Reach"/>.</summary>
        private static void TooltipLine(TipLines t)
        {
            SpecialController.Tip(t, s_def,
                Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_special_chaingrab_tip")
                    .Replace("{0}", TipLines.V(Reach.Value.ToString("0.#"))));
        }
    }
}
