/*
 * Adds a Nemean Cestus special that plays a borrowed sledge slam with its damage stripped, then
 * deals its own area damage. When the attack starts, OnStarted picks a target spot with Spot and
 * stamps the time. When the attack's hit fires, Slam reuses that spot if it is under three seconds
 * old, then waits for the arm rig's windup before calling Blast. Blast plays the stolen ground
 * effect and a selectable shockwave, then damages and pushes each foe in the radius outward. The
 * shared lists s_chars and s_cols are filled by Targeting.InSphere and cleared after each use, so
 * each query starts empty.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using OlympianArsenal.Weapons;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Nemean Cestus special 2: both lion heads fly up on their chains (the
    /// windup) and slam down on the nearest enemy in front of the player -
    /// a ground blast with a shockwave, pushing foes away from the impact.
    /// </summary>
    internal static class LionSmash
    {
        public const string Section = "Nemean Cestus - Lion smash";

        internal static Unlock SmashUnlock;
        /// <summary>
        /// These stay null until BindConfig runs, and Register reads Stamina.Value, so BindConfig
        /// must be called first.
        /// </summary>
        internal static ConfigEntry<float> Stamina, Cooldown, Distance, Radius, Damage, Stagger, Push;

        /// <summary>Shockwave effects the fx command chooses from</summary>
        private static readonly string[] Waves =
        {
            "vfx_troll_log_hitground", "vfx_bjorn_groundslam", "fx_goblinbrute_groundslam",
            "fx_frozenking_chain_ground_impact_1",
        };
        /// <summary>
        /// Holds a letter A to D that picks from Waves, "off", or a raw effect name; FxCommand sets
        /// it and WaveName reads it.
        /// </summary>
        private static string s_wave = "A";

        private static SpecialDef s_def;
        /// <summary>The stolen slam's own ground effect, fired once at impact</summary>
        private static EffectList s_slamFx;
        /// <summary>Where the slam is aimed: the nearest enemy in front, picked when the attack starts</summary>
        private static Vector3 s_at;
        /// <summary>
        /// Starting at -10 makes the three-second freshness test in Slam fail until OnStarted has
        /// stamped a real time, so that first use aims again.
        /// </summary>
        private static float s_atTime = -10f;

        /// <summary>
        /// s_chars and s_cols are filled in step: index i in both refers to the same hit, which
        /// Blast relies on when it passes s_cols[i] to HitBuilder.
        /// </summary>
        private static readonly List<Character> s_chars = new List<Character>();
        private static readonly List<Collider> s_cols = new List<Collider>();
        /// <summary>
        /// Failure kinds already logged, so Warn reports each kind only once.
        /// </summary>
        private static readonly HashSet<string> s_failed = new HashSet<string>();

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["oly_special_lionsmash"] = "Lion smash",
            ["oly_special_lionsmash_tip"] = "{0} m blast, x{1}",
        };

        public static void BindConfig(ConfigFile cfg)
        {
            SmashUnlock = Unlock.Bind(cfg, Section, "Lion smash", 4, "Special 2: both lion heads fly up on their chains and slam down on the nearest enemy in front of you.");
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 25f, "Stamina per use.", new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 6f, "Seconds before the next Lion smash.", new AcceptableValueRange<float>(0f, 120f));
            Distance = Cfg.Synced(cfg, Section, "Distance", 5f, "Both fists slam down on the nearest enemy in front of you up to this far (m), or this far ahead when there is none.", new AcceptableValueRange<float>(1f, 10f));
            Radius = Cfg.Synced(cfg, Section, "Radius", 4f, "Radius (m) of the blast where the fists land.", new AcceptableValueRange<float>(0.5f, 6f));
            Cfg.Migrate(Radius, 2.5f, 4f, "2.2.1");
            Damage = Cfg.Synced(cfg, Section, "Damage", 1.5f, "Damage of the Lion smash, times a punch's.", new AcceptableValueRange<float>(0f, 10f));
            Stagger = Cfg.Synced(cfg, Section, "Stagger", 2f, "Stagger multiplier of the Lion smash.", new AcceptableValueRange<float>(0f, 10f));
            Push = Cfg.Synced(cfg, Section, "Push", 1f, "Enemies in the blast are knocked out to this far (m) past its edge; big ones and bosses move a fifth of that.", new AcceptableValueRange<float>(0f, 5f));
        }

        public static void Register()
        {
            GameObject b = PrefabManager.Cache.GetPrefab<GameObject>("SledgeIron");
            Attack stolen = b ? b.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
            // With no sledge found, the template is built from a null attack with the plain
            // unarmed animation.
            if (stolen == null) Jotunn.Logger.LogWarning("SledgeIron not found; the Lion smash plays a punch");
            Attack template = SpecialAttacks.NoDamageTemplate(stolen, stolen != null ? stolen.m_attackAnimation : "unarmed_attack1", Stamina.Value);
            // The slam's trigger effect is moved out and the template's is emptied, so the effect
            // plays only at the blast centre, after the windup delay.
            s_slamFx = template.m_triggerEffect;
            template.m_triggerEffect = new EffectList();

            s_def = new SpecialDef
            {
                Id = "Nemean2",
                NameToken = "$oly_special_lionsmash",
                WeaponId = 22,
                Slot = 2,
                IsOurs = NemeanCestus.IsOurs,
                Unlock = SmashUnlock,
                Template = template,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                OnStarted = (p, w, a) =>
                {
                    PushGuard.HoldForSmash(p, 3f);
                    // The chosen spot and its time are read later by Slam's three-second test.
                    s_at = Spot(p);
                    s_atTime = Time.time;
                    NemeanShots.Mark(p, 2, s_at, null, 0f);
                },
                OnHit = Slam,
                Icon = SpecialAttacks.Icon("OLY_NemeanCestus"),
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(22, TooltipLine);
        }

        /// <summary>The blast's centre: the nearest enemy in front, else the distance ahead</summary>
        private static Vector3 Spot(Player p)
        {
            Vector3 aim = p.GetLookYaw() * Vector3.forward;
            aim.y = 0f;
            // Yaw is flattened onto the ground plane; if nothing is left, the body's forward is
            // used instead.
            aim = aim.sqrMagnitude > 1e-6f ? aim.normalized : p.transform.forward;
            float want = Distance.Value;
            Vector3 at = p.transform.position + aim * want;

            // The search reaches half a metre past Distance, so a foe slightly beyond the
            // configured distance can still be chosen.
            int n = Targeting.InSphere(p, p.GetCenterPoint(), want + 0.5f, s_chars, s_cols, true, true);
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Character c = s_chars[i];
                if (!c || c.IsDead() || !SpecialHits.IsFoe(p, c)) continue;
                Vector3 d = c.transform.position - p.transform.position;
                d.y = 0f;
                float flat = d.magnitude;
                // Skips foes closer than 0.5 m, foes outside a cone of about 53 degrees each side
                // (dot below 0.6), and foes no nearer than the best found so far. For example, a
                // foe 3 m away at 30 degrees gives a dot of about 0.87 and is kept.
                if (flat < 0.5f || Vector3.Dot(d / flat, aim) < 0.6f || flat >= nearest) continue;
                nearest = flat;
                at = p.transform.position + d;
            }
            s_chars.Clear();
            s_cols.Clear();

            // The ray starts 2.5 m above and runs 6 m down, so ground from 2.5 m above to 3.5 m
            // below the spot is found; otherwise the flat spot is returned.
            if (Physics.Raycast(at + Vector3.up * 2.5f, Vector3.down, out RaycastHit ground, 6f, DashPath.WorldMask))
                return ground.point;
            return at;
        }

        private static void Slam(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (a == null || !p || w?.m_shared == null) return;
            // Use the centre picked when the attack started if it is recent,
            // otherwise aim again
            Vector3 centre = Time.time - s_atTime < 3f ? s_at : Spot(p);
            NemeanShots.Mark(p, 7, centre, null, 0f);
            // The impact waits for the windup: by the time the heads come
            // down, the arms have finished rising up their chains
            float delay = NemeanRig.LocalWhipLands > 0f && NemeanRig.LocalWhipLands > Time.time - 1f
                ? Mathf.Clamp(NemeanRig.LocalWhipLands - Time.time, 0f, 0.3f) : 0.18f;
            // Delays this small run the blast at once instead of queueing it.
            if (delay > 0.005f)
                ArsenalQueue.Add(() => Blast(p, w, a, centre), delay);
            else
                Blast(p, w, a, centre);
        }

        private static void Blast(Player p, ItemDrop.ItemData w, Attack a, Vector3 centre)
        {
            // The queued call can run after the player has died or the weapon has gone, so
            // everything is checked again.
            if (!p || p.IsDead() || w?.m_shared == null || a == null) return;
            float radius = Radius.Value;
            try
            {
                s_slamFx?.Create(centre, Quaternion.identity, null, 1f, -1, p.GetZDOID());
            }
            catch (Exception e) { Warn("effect", e); }
            Wave(p, centre);

            float skill = p.GetRandomSkillFactor(w.m_shared.m_skillType);
            // The sphere is raised half a metre so the ground-snapped centre still catches bodies
            // standing on it.
            int n = Targeting.InSphere(p, centre + Vector3.up * 0.5f, radius, s_chars, s_cols, true, false);
            int landed = 0;
            Vector3 at = Vector3.zero;
            float adrenaline = 0f;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    Character c = s_chars[i];
                    if (!c || c.IsDead() || !SpecialHits.IsFoe(p, c) || StructureGuard.IsProtected(c.gameObject)) continue;
                    try
                    {
                        HitData h = HitBuilder.Area(a, p, w, c, s_cols[i], centre, skill, Damage.Value, Stagger.Value);
                        // A bonus of 1 keeps this blast from being multiplied as a sneak hit.
                        h.m_backstabBonus = 1f;
                        Vector3 d = c.transform.position - centre;
                        d.y = 0f;
                        float flat = d.magnitude;
                        // A foe standing almost on the centre has no outward direction, so it is
                        // pushed along the player's facing.
                        Vector3 dir = flat > 0.1f ? d / flat : p.transform.forward;
                        // Out past the edge, nearer it hardest; big ones and
                        // bosses are pushed a fifth of the distance
                        float push = Mathf.Max(0f, radius - flat) + Push.Value;
                        if (ChainGrab.IsBig(c)) push *= 0.2f;
                        h.m_dir = dir;
                        h.m_pushForce = ChargingPunch.PushForce(c, push);
                        // Only the largest adrenaline multiplier among the foes hit is passed on
                        // to Finish.
                        adrenaline = Mathf.Max(adrenaline, c.m_enemyAdrenalineMultiplier);
                        c.Damage(h);
                        // Hit points are summed so Finish receives their average, or the centre
                        // when nothing was hit.
                        at += h.m_point;
                        landed++;
                    }
                    catch (Exception e) { Warn("hit", e); }
                }
            }
            finally
            {
                // Clearing in finally empties the shared lists even if the loop throws.
                s_chars.Clear();
                s_cols.Clear();
            }
            SpecialHits.Finish(a, p, w, landed, landed > 0 ? at / landed : centre, adrenaline, true);
            if (Plugin.TraceAttacks?.Value == true)
                Jotunn.Logger.LogInfo($"Lion smash: {landed} of {n} hit at {Vector3.Distance(p.transform.position, centre):0.0} m");
        }

        private static void Wave(Player p, Vector3 centre)
        {
            try
            {
                string name = WaveName();
                GameObject batch = name != null ? Effects.SelfCleaning(name) : null;
                // An unknown name or "off" yields no object, and no wave plays.
                if (!batch) return;
                EffectList one = new EffectList();
                one.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = batch, m_enabled = true } };
                one.Create(centre, Quaternion.identity, null, 1f, -1, p.GetZDOID());
            }
            catch (Exception e) { Warn("shockwave", e); }
        }

        private static string WaveName()
        {
            // Letters map to Waves entries, "off" gives null, and any other stored text is used as
            // an effect name as it is.
            switch (s_wave)
            {
                case "A": return Waves[0];
                case "B": return Waves[1];
                case "C": return Waves[2];
                case "D": return Waves[3];
                case "off": return null;
                default: return s_wave;
            }
        }

        internal static string FxCommand(string[] a)
        {
            if (a.Length > 0)
            {
                switch (a[0])
                {
                    case "play":
                        Player p = Player.m_localPlayer;
                        if (!p) return "no player";
                        Wave(p, Spot(p));
                        break;
                    default:
                        // A single letter is accepted in either case and stored in upper case.
                        // Names starting with fx_ or vfx_ are stored unchecked, so a wrong name
                        // just plays nothing. Anything else returns the usage text and leaves
                        // s_wave unchanged.
                        if (a[0].Length == 1 && "ABCD".IndexOf(char.ToUpperInvariant(a[0][0])) >= 0)
                            s_wave = a[0].ToUpperInvariant();
                        else if (a[0] == "off" || a[0].StartsWith("fx_") || a[0].StartsWith("vfx_"))
                            s_wave = a[0];
                        else
                            return "oly_tune nemean fx A|B|C|D|off|<effect name>|play";
                        break;
                }
            }
            // Reached with no argument, after "play", or after a change, and reports the current
            // choice and every lettered option.
            return "lion smash shockwave = " + s_wave + " (" + (WaveName() ?? "none") + ")  "
                + "[A " + Waves[0] + " | B " + Waves[1] + " | C " + Waves[2] + " | D " + Waves[3] + "]";
        }

        private static void TooltipLine(TipLines t)
        {
            // Radius and damage are formatted with "0.#", so 4 shows as "4" and 1.5 as "1.5".
            SpecialController.Tip(t, s_def,
                LocalizationManager.Instance.TryTranslate("$oly_special_lionsmash_tip")
                    .Replace("{0}", TipLines.V(Radius.Value.ToString("0.#")))
                    .Replace("{1}", TipLines.V(Damage.Value.ToString("0.#"))));
        }

        private static void Warn(string what, Exception e)
        {
            // HashSet.Add returns false for a key already present, so repeats of the same failure
            // stay silent.
            if (s_failed.Add(what)) Jotunn.Logger.LogWarning($"Lion smash {what} failed: {e}");
        }
    }
}
