using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // Mjolnir's Special 2 — the Eye of the Storm. Hand: the throw happens at once (stamina spent then,
    // like any throw); where it stops a storm forms — it pulls enemies in, lightning arcs into the nearest,
    // a thunderclap when it closes — and the hammer comes back. Away (thrown or lying): the key stops it where
    // it is and turns it into the storm; the stamina is spent when that works.
    static class MjolnirStorm
    {
        public const string Section = "Mjolnir - Eye of the Storm";

        internal const float EyeHeight = 1.2f;

        internal static Unlock EyeUnlock;
        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> StormSeconds, StormRange, Reach;
        internal static ConfigEntry<float> InhaleRadius, InhaleInterval, InhalePull, InhaleStop, InhalePushForce;
        internal static ConfigEntry<float> ArcRadius, ArcInterval, ArcDamage, ArcPerLevel;
        internal static ConfigEntry<float> ClapRadius, ClapMult, ClapStagger, ClapBlow, ClapPushForce, ClapBossBlow;
        internal static ConfigEntry<int> MaxArcTargets;
        internal static ConfigEntry<bool> ThrowHits, InhaleBosses, StormSound;

        const float HoldForCatch = 15f; // the longest a thrown hammer is waited for once the storm is over

        static SpecialDef s_def;
        static EffectList s_clapGround, s_clapAir; // the thunderclap at the ground; the clap in the air at the eye
        static bool s_registered;

        // The thrown "all of a sudden" choice: the Attack armed when its throw begins, taken by the next
        // attack to start (see TakeArmed).
        static Attack s_armed;
        static Player s_armedBy;
        static float s_armedAt;
        const float ArmedSeconds = 2f;
        const float ClapGroundReach = 3f; // how far below the eye the thunderclap's own ground effect is placed

        static int s_groundMask;
        static int GroundMask => s_groundMask == 0 ? (s_groundMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle")) : s_groundMask;

        // ---------------------------------------------------------------- config

        public static void BindConfig(ConfigFile cfg)
        {
            EyeUnlock = Unlock.Bind(cfg, Section, "Eye of the Storm", 4,
                "Special 2 (F1 > Controls > Special 2 key): throw Mjolnir and it stops in mid-air as a storm that drags enemies " +
                "in, arcs lightning into the nearest and ends in a thunderclap; with the hammer already thrown the key turns it " +
                "into the storm where it is. Creatures only. Off: the key does nothing with the hammer.");
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 40f,
                "Stamina per use (less with Clubs skill, as for any attack). From the hand it is spent as the throw starts, like any throw; with the hammer already thrown, when the eye forms.",
                new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 20f,
                "Seconds before the next Eye of the Storm. It starts when the eye forms, so a storm throw that never forms one (interrupted, or into a shield dome) costs none.",
                new AcceptableValueRange<float>(0f, 300f));
            StormSeconds = Cfg.Synced(cfg, Section, "Storm seconds", 4f,
                "How long the storm runs before its thunderclap (the recall key claps it early).", new AcceptableValueRange<float>(1f, 10f));
            StormRange = Cfg.Synced(cfg, Section, "Storm throw range", 25f,
                "How far (m) a storm throw flies when it meets nothing before the eye forms in mid-air.", new AcceptableValueRange<float>(5f, 80f));
            ThrowHits = Cfg.Synced(cfg, Section, "Storm throw hits", false,
                "The first enemy the storm throw meets also takes a normal thrown hit (\"Throw damage multiplier\"). Off: the throw only sets the storm up there; the damage comes from the arcs and the clap.");
            Reach = Cfg.Synced(cfg, Section, "Reach while thrown", 50f,
                "How far away (m) your thrown Mjolnir may be for the key to turn it into the storm.", new AcceptableValueRange<float>(5f, 150f));

            InhaleRadius = Cfg.Synced(cfg, Section, "Inhale radius", 8f,
                "How far around the eye (m) the wind drags enemies in.", new AcceptableValueRange<float>(2f, 16f));
            InhaleInterval = Cfg.Synced(cfg, Section, "Inhale interval", 1f,
                "Seconds between two drags of the wind (the first comes at once).", new AcceptableValueRange<float>(0.25f, 3f));
            InhalePull = Cfg.Synced(cfg, Section, "Inhale pull per pulse", 3f,
                "How far (m) one drag pulls an enemy towards the eye, at most (0 = no drag). No damage, no stagger.",
                new AcceptableValueRange<float>(0f, 8f));
            InhaleStop = Cfg.Synced(cfg, Section, "Inhale stop distance", 1.5f,
                "The wind never drags an enemy closer to the eye than this (m).", new AcceptableValueRange<float>(0.5f, 4f));
            InhalePushForce = Cfg.Synced(cfg, Section, "Inhale push force", 360f,
                "Caps the drag for heavy enemies: they move about 0.5 x this / their weight metres per drag (a 60 kg Lox 3 m).",
                new AcceptableValueRange<float>(0f, 3000f));
            InhaleBosses = Cfg.Synced(cfg, Section, "Inhale pulls bosses", false,
                "Off: the wind leaves bosses where they are (the arcs and the clap still hit them).");

            ArcRadius = Cfg.Synced(cfg, Section, "Arc radius", 4f,
                "How far from the eye (m) the lightning arcs reach.", new AcceptableValueRange<float>(1f, 10f));
            ArcInterval = Cfg.Synced(cfg, Section, "Arc interval", 0.5f,
                "Seconds between two volleys of arcs.", new AcceptableValueRange<float>(0.1f, 2f));
            MaxArcTargets = Cfg.Synced(cfg, Section, "Arc targets", 3,
                "How many enemies (nearest first) one volley strikes.", new AcceptableValueRange<int>(1, 8));
            ArcDamage = Cfg.Synced(cfg, Section, "Arc lightning damage", 20f,
                "Lightning damage of one arc at level 1, times your Clubs skill. Arcs never stagger.",
                new AcceptableValueRange<float>(0f, 500f));
            ArcPerLevel = Cfg.Synced(cfg, Section, "Arc damage per upgrade", 5f,
                "Extra arc damage per item level above 1.", new AcceptableValueRange<float>(0f, 100f));

            ClapRadius = Cfg.Synced(cfg, Section, "Clap radius", 5f,
                "How far around the eye (m) the closing thunderclap hits.", new AcceptableValueRange<float>(1f, 12f));
            ClapMult = Cfg.Synced(cfg, Section, "Clap damage multiplier", 1.5f,
                "Damage of the thunderclap, as a multiple of a normal swing (blunt and lightning, times your Clubs skill).",
                new AcceptableValueRange<float>(0f, 5f));
            ClapStagger = Cfg.Synced(cfg, Section, "Clap stagger multiplier", 3f,
                "How hard the thunderclap staggers, as a multiple of a normal hit.", new AcceptableValueRange<float>(0f, 10f));
            ClapBlow = Cfg.Synced(cfg, Section, "Clap blow distance", 6f,
                "How far (m) the thunderclap blows light enemies away from the eye (anything up to about 30 kg).",
                new AcceptableValueRange<float>(0f, 15f));
            ClapPushForce = Cfg.Synced(cfg, Section, "Clap push force", 360f,
                "Caps the blow for heavy enemies: they fly about 0.5 x this / their weight metres.",
                new AcceptableValueRange<float>(0f, 3000f));
            ClapBossBlow = Cfg.Synced(cfg, Section, "Clap boss blow distance", 1.8f,
                "How far (m) the thunderclap blows a boss away (0 = not at all).", new AcceptableValueRange<float>(0f, 10f));

            StormSound = Cfg.Local(cfg, Section, "Storm sound", true,
                "A quiet whirling-wind loop while a storm runs (yours and other players'). Only changes what you hear. Changes live.");
        }

        // ---------------------------------------------------------------- wiring

        public static void Register()
        {
            if (s_registered) return;
            s_registered = true;
            try { MjolnirStormLook.Register(); }
            catch (Exception e) { Logger.LogError($"Eye of the Storm look failed to register (storms show no rings, arcs or loop): {e}"); }
            s_clapGround = Effects.With(null, new[] { "OLY_MjolnirWindRing_L4", "OLY_MjolnirStormFx_L4" });
            s_clapAir = Effects.With(null, new[] { ClapWind, ClapThunder });

            Attack attack = MjolnirThrown.StormAttack;
            if (attack == null)
            {
                Logger.LogWarning("Eye of the Storm: Mjolnir's throw was not built; the Special 2 key does nothing with the hammer");
                return;
            }
            attack.m_attackStamina = Stamina.Value;
            s_def = new SpecialDef
            {
                Id = "Mjolnir2",
                NameToken = "$oly_special_eye",
                WeaponId = 3,
                Slot = 2,
                IsOurs = Mjolnir.IsOurs,
                Unlock = EyeUnlock,
                Template = attack,
                Throws = true,
                OnStarted = Arm,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                WhileAway = WhileAway,
                UseWhileAway = StopThrown,
                // A fresh throw must not start while the hammer is still away or has only just been caught.
                CanStart = (p, item) => ThrowController.IsAway(p, item) || ThrowController.SinceCatch < (MjolnirThrown.ThrowCooldown != null ? MjolnirThrown.ThrowCooldown.Value : 0.5f) ? "" : null,
                Icon = SpecialAttacks.Icon("OLY_Mjolnir"),
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(3, TooltipLine);
        }

        static void TooltipLine(TipLines t)
        {
            string desc = T("$oly_special_eye_tip")
                .Replace("{0}", TipLines.V(Seconds().ToString("0.#")))
                .Replace("{1}", TipLines.V((InhaleRadius?.Value ?? 8f).ToString("0.#")))
                .Replace("{2}", TipLines.V(ArcLightning(t.Q).ToString("0")));
            SpecialController.Tip(t, s_def, desc);
        }

        static string T(string token) => LocalizationManager.Instance.TryTranslate(token);

        // ---------------------------------------------------------------- common numbers

        internal static float Seconds() => StormSeconds == null ? 4f : Mathf.Max(1f, StormSeconds.Value);
        internal static float InhaleEvery() => InhaleInterval == null ? 1f : Mathf.Max(0.1f, InhaleInterval.Value);
        internal static float ArcEvery() => ArcInterval == null ? 0.5f : Mathf.Max(0.05f, ArcInterval.Value);
        // How many pulses fit in a storm of this length (the count is held in the run, not left to the clock).
        internal static int InhaleCount(float dur) => Mathf.Max(1, Mathf.FloorToInt(dur / InhaleEvery() + 0.001f));
        internal static int ArcCount(float dur) => Mathf.Max(1, Mathf.FloorToInt(dur / ArcEvery() + 0.001f));
        internal static float ThrowRangeOrDefault() => StormRange == null ? 25f : StormRange.Value;

        internal static float ArcLightning(int q) => ArcDamage == null ? 20f :
            Mathf.Max(0f, ArcDamage.Value + ArcPerLevel.Value * (Quality.Clamp(q) - 1));

        // Keeps just the yaw of the given direction: the effect lies flat, pointing up.
        internal static Quaternion EyeRotation(Vector3 forward)
        {
            Vector3 f = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (f.sqrMagnitude < 0.0001f) f = Vector3.forward;
            return Quaternion.LookRotation(Vector3.up, f.normalized);
        }

        // ---------------------------------------------------------------- the hand: throw, then storm

        static void Arm(Player p, ItemDrop.ItemData _, Attack attack)
        {
            s_armed = attack;
            s_armedBy = p;
            s_armedAt = Time.time;
        }

        // The attack the Eye's throw just started — once — or nothing (wrong person, stale, another weapon).
        internal static bool TakeArmed(Player p)
        {
            Attack a = s_armed;
            Player by = s_armedBy;
            float t = s_armedAt;
            s_armed = null;
            s_armedBy = null;
            if (a == null || !p || p != by || Time.time - t >= ArmedSeconds) return false;
            try { return AttackStarter.Current(p) == a; }
            catch (Exception e) { Warn("arming", e); return false; }
        }

        // The key is used while the hammer is away: a pending storm is formed where the hammer is;
        // otherwise it only counts when a storm already runs (one per throw).
        static bool WhileAway(Player p, ItemDrop.ItemData w)
        {
            if (!ThrowController.IsAway(p, w)) return false;
            var h = ThrowController.AwayProjectile as MjolnirThrown;
            if (!h) return false;
            if (h.StormPending)
            {
                h.BeginEye(h.transform.position); // a hover throw's pending storm
                return true;
            }
            return h.StormActive;
        }

        // Hammer thrown: the key stops it here and makes the storm; the stamina is spent only when that works.
        static string StopThrown(Player p, ItemDrop.ItemData w)
        {
            var h = ThrowController.AwayProjectile as MjolnirThrown;
            if (!h || !p || s_def == null) return "";
            if (h.Pulling) return ""; // the hammer is on its way back
            ThrowPhase ph = h.Phase;
            if (ph == ThrowPhase.Returning || ph == ThrowPhase.Flying) return "";
            Vector3 pos = h.transform.position;
            float range = Reach?.Value ?? 50f;
            if ((pos - p.GetCenterPoint()).sqrMagnitude > range * range) return "$oly_storm_far";
            if (Floating.GetLiquidLevel(pos, 1f, LiquidType.All) > pos.y) return "$oly_pull_water";
            float cost = Mathf.Max(0f, Stamina.Value) * ThorBond.SpecialStamina(p, s_def);
            float staminaCost = SpecialController.AttackStamina(p, w, s_def.Template, cost, true);
            if (staminaCost > 0f && !p.HaveStamina(staminaCost + 0.1f))
            {
                if (Hud.instance) Hud.instance.StaminaBarEmptyFlash();
                return "";
            }
            // The eye is laid where the hammer lies: lifted off the floor when lying, off the surface when
            // stuck; mid-air wherever it hovers.
            Vector3 eye = pos;
            if (!h.Hovering && ph == ThrowPhase.Lying) eye = h.Lifted(pos);
            else if (!h.Hovering && ph == ThrowPhase.Stuck) eye = pos + h.RestNormal * 0.5f;
            if (!h.BeginEye(eye)) return "";
            p.UseStamina(staminaCost);
            return null;
        }

        // ---------------------------------------------------------------- the storm (runs on the owner's machine)

        // The run belongs to the hammer (h.Storm); forming it starts the cooldown.
        internal static void Formed(MjolnirThrown h, Vector3 eye)
        {
            Run s = h ? h.Storm : null;
            if (s == null) return;
            s.Formed = true;
            s.Eye = eye;
            s.Start = Time.time;
            s.NextInhale = s.Start;                        // the wind starts drawing in at once
            s.NextArc = s.Start + ArcEvery() * 0.5f;       // the first volley follows half an interval later
            // The cooldown runs from the throw that made the storm, not from an aborted one.
            if (s_def != null && h.OwnerPlayer) SpecialController.SetCooldown(h.OwnerPlayer, s_def, Cooldown?.Value ?? 20f);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Logger.LogInfo($"Eye of the Storm: formed at {eye} for {Seconds():0.#} s");
        }

        // The owner's tick: the wind, the arcs, the end of the storm (the hammer makes its way back).
        internal static void OwnerTick(MjolnirThrown h)
        {
            Run s = h.Storm;
            if (s == null || !s.Formed || s.Clapped) return;
            Player p = h.OwnerPlayer;
            ItemDrop.ItemData w = h.Item;
            if (!p || w?.m_shared == null) { h.BeginRecall(); return; }
            float now = Time.time;
            float elapsed = now - s.Start;
            float dur = Seconds();
            if (elapsed < dur)
            {
                if (s.Inhales < InhaleCount(dur) && now >= s.NextInhale)
                {
                    s.Inhales++; // one per due slot
                    s.NextInhale += InhaleEvery();
                    try { Inhale(p, w, s.Eye); } catch (Exception e) { Warn("inhale", e); }
                }
                if (s.Arcs < ArcCount(dur) && now >= s.NextArc)
                {
                    s.Arcs++;
                    s.NextArc += ArcEvery();
                    try { Volley(h, p, w, s.Eye); } catch (Exception e) { Warn("arcs", e); }
                }
            }
            else if (!MjolnirPull.IsPulling(h) || elapsed >= dur + HoldForCatch)
                h.BeginRecall();
        }

        // The wind: every enemy around the eye is pulled towards it (shortened, never past the stop
        // distance). No damage, no stagger.
        static void Inhale(Player p, ItemDrop.ItemData w, Vector3 eye)
        {
            float pull = Mathf.Max(0f, InhalePull.Value);
            if (pull <= 0f) return;
            Skills.SkillType sk = w.m_shared.m_skillType;
            int n = Targeting.InSphere(p, eye, InhaleRadius.Value, s_chars, s_cols, true, true);
            int pulled = 0;
            for (int i = 0; i < n; i++)
            {
                Character ch = s_chars[i];
                if (!ch || ch.IsDead() || !SpecialHits.IsFoe(p, ch) || StructureGuard.IsProtected(ch.gameObject)) continue;
                if (ch.IsBoss() && !InhaleBosses.Value) continue;
                Vector3 d = ch.transform.position - eye;
                d.y = 0f; // the wind draws along the ground: height is never closed
                float dist = d.magnitude;
                float step = Mathf.Min(pull, dist - InhaleStop.Value); // never past stop distance
                if (step < 0.1f) continue;
                d /= dist;
                float motion = Mathf.Min(step, 0.5f * Mathf.Max(0f, InhalePushForce.Value) / Mass(ch)); // heavy: less
                float f = ForceFor(ch, motion, 3000f);
                if (f <= 0f) continue;
                HitData hit = HitBuilder.Elemental(p, ch, default, d, -f, sk, false, true, w.m_shared.m_hitVariant);
                hit.m_backstabBonus = 1f;
                hit.m_staggerMultiplier = 0f; // the wind never stops an enemy in its tracks
                hit.m_hitCollider = i < s_cols.Count ? s_cols[i] : null;
                ch.Damage(hit);
                pulled++;
            }
            s_chars.Clear();
            s_cols.Clear();
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Logger.LogInfo($"Eye of the Storm: inhale, {pulled} of {n} pulled");
        }

        // One volley of lightning: the nearest foes in reach get a lightning hit of arc damage
        // (see MjolnirThrown.ShowStormArcs for the visible arcs).
        static void Volley(MjolnirThrown h, Player p, ItemDrop.ItemData w, Vector3 eye)
        {
            int n = ArcTargets(p, eye, s_arcTargets);
            if (n <= 0) return;
            h.ShowStormArcs(eye, s_arcTargets);             // the visible fork, however many land afterwards
            float dmg = ArcLightning(Quality.Of(w));
            for (int i = 0; i < n; i++)
            {
                Character ch = s_arcTargets[i];
                if (!ch || ch.IsDead()) continue;
                HitData hit = SkyBolt.BoltHit(p, w, ch, dmg);
                hit.m_staggerMultiplier = 0f; // arcs never stagger
                ch.Damage(hit);
            }
            s_arcTargets.Clear();
            p.RaiseSkill(w.m_shared.m_skillType, 1f);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Logger.LogInfo($"Eye of the Storm: arcs to {n}, {dmg:0} lightning each before the skill roll");
        }

        // The nearest foes in reach, in distance order and at most "Arc targets" of them, into a reused list.
        internal static int ArcTargets(Player thrower, Vector3 eye, List<Character> into)
        {
            into.Clear();
            if (!thrower || ArcRadius == null) return 0;
            int n = Targeting.InSphere(thrower, eye, ArcRadius.Value, s_scan, s_scanCols, true, true);
            for (int i = 0; i < n; i++)
            {
                Character ch = s_scan[i];
                if (ch && !ch.IsDead() && SpecialHits.IsFoe(thrower, ch) && !StructureGuard.IsProtected(ch.gameObject)) into.Add(ch);
            }
            s_scan.Clear();
            s_scanCols.Clear();
            if (into.Count > 1) into.Sort((a, b) =>
            {
                float d = (a.GetCenterPoint() - eye).sqrMagnitude;
                return d.CompareTo((b.GetCenterPoint() - eye).sqrMagnitude);
            });
            int most = Mathf.Max(1, MaxArcTargets?.Value ?? 3);
            if (into.Count > most) into.RemoveRange(most, into.Count - most);
            return into.Count;
        }

        // The storm's end: the thunderclap. Once only — Clapped guards two endings arriving together.
        internal static void Clap(MjolnirThrown h)
        {
            Run s = h ? h.Storm : null;
            if (s == null || !s.Formed || s.Clapped) return;
            s.Clapped = true;
            h.SetStormKey(0);
            ClapAt(h.OwnerPlayer, h.Item, s.Eye);
        }

        // The hammer is caught before the storm's time ran out: the storm ends there — its clap runs
        // a frame later, after the catch.
        internal static void ClapOnCatch(MjolnirThrown h, Player p)
        {
            Run s = h ? h.Storm : null;
            if (s == null || !s.Formed || s.Clapped) return;
            s.Clapped = true;
            h.SetStormKey(0);
            ItemDrop.ItemData w = h.Item;
            Vector3 eye = s.Eye;
            ArsenalQueue.Add(() => ClapAt(p, w, eye), 0f);
        }

        // The thunderclap itself: every living foe in range takes clap damage and is blown away from the eye;
        // the thrower gains skill and adrenaline when it hits. On the thrower's machine only.
        static void ClapAt(Player p, ItemDrop.ItemData w, Vector3 eye)
        {
            if (!p || p.IsDead() || w?.m_shared == null) return;
            try { ShowClapFx(eye, p.GetZDOID()); } catch (Exception e) { Warn("clap effect", e); }
            Skills.SkillType sk = w.m_shared.m_skillType;
            int n = Targeting.InSphere(p, eye, ClapRadius.Value, s_chars, s_cols, true, true);
            int hit = 0;
            for (int i = 0; i < n; i++)
            {
                Character ch = s_chars[i];
                if (!ch || ch.IsDead() || !SpecialHits.IsFoe(p, ch) || StructureGuard.IsProtected(ch.gameObject)) continue;
                Collider col = i < s_cols.Count ? s_cols[i] : null;
                // The clap's impact point on the target: the nearest point of its collider to the eye.
                Vector3 cp = col ? (col is MeshCollider mc ? mc.ClosestPointOnBounds(eye) : col.ClosestPoint(eye)) : ch.GetCenterPoint();
                Vector3 attackDir = ch.transform.position - eye;
                attackDir.y = 0f; // a flat blow
                if (attackDir.sqrMagnitude < 0.0001f) attackDir = ch.transform.position - p.transform.position;
                attackDir.y = 0f;
                attackDir = attackDir.sqrMagnitude > 0.0001f ? attackDir.normalized : p.transform.forward;
                HitData hd = HitBuilder.Thrown(p, w, col, cp, attackDir, Mathf.Max(0f, ClapMult.Value));
                hd.m_damage.m_chop = 0f;          // the clap is a thunderclap: blunt + lightning only
                hd.m_damage.m_pickaxe = 0f;
                hd.m_toolTier = 0;                // no tier check on the hit itself
                hd.m_staggerMultiplier = Mathf.Max(0f, ClapStagger.Value);
                hd.m_ranged = true;               // a clap from several metres away
                float blow = ch.IsBoss() ? ClapBossBlow.Value : Mathf.Min(ClapBlow.Value, 0.5f * Mathf.Max(0f, ClapPushForce.Value) / Mass(ch));
                hd.m_pushForce = ForceFor(ch, blow, 6000f);
                ch.Damage(hd);
                w.m_shared.m_hitEffect?.Create(cp, Quaternion.identity, null, 1f, -1, ch.GetZDOID());
                hit++;
            }
            s_chars.Clear();
            s_cols.Clear();
            if (hit > 0)
            {
                p.RaiseSkill(sk, 1f);
                p.AddAdrenaline(2f);
            }
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Logger.LogInfo($"Eye of the Storm: thunderclap, {hit} of {n} hit");
        }

        static readonly HashSet<string> s_failed = new HashSet<string>();
        static readonly List<Character> s_chars = new List<Character>();
        static readonly List<Collider> s_cols = new List<Collider>();
        static readonly List<Character> s_arcTargets = new List<Character>();
        static readonly List<Character> s_scan = new List<Character>();
        static readonly List<Collider> s_scanCols = new List<Collider>();

        // The thunderclap's sounds in the air at the eye.
        const string ClapWind = "sfx_frozenking_frozentwirl_wind";
        const string ClapThunder = "sfx_staffthunderblood_thunder";

        // The clap's visuals: the ground effect a few metres under the eye (or at the eye when no ground is
        // near) and the air effect at the eye. False if neither effect loaded.
        internal static bool ShowClapFx(Vector3 eye, ZDOID owner)
        {
            bool ground = s_clapGround?.m_effectPrefabs != null && s_clapGround.m_effectPrefabs.Length > 0;
            bool air = s_clapAir?.m_effectPrefabs != null && s_clapAir.m_effectPrefabs.Length > 0;
            if (!ground && !air) return false;
            Vector3 spot = eye;
            if (Physics.Raycast(eye + Vector3.up * 0.1f, Vector3.down,
                    out RaycastHit hit, ClapGroundReach + 0.1f, GroundMask, QueryTriggerInteraction.Ignore))
                spot = hit.point;
            if (ground) s_clapGround.Create(spot, Quaternion.identity, null, 1f, -1, owner);
            if (air) s_clapAir.Create(eye, Quaternion.identity, null, 1f, -1, owner);
            return true;
        }

        // The hammer went away mid-storm: the storm ends for it, no clap.
        internal static void Gone(MjolnirThrown h)
        {
            Run s = h?.Storm;
            if (s == null || !s.Formed || s.Clapped) return;
            s.Clapped = true;
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Logger.LogInfo("Eye of the Storm: the hammer went away mid-storm; no clap");
        }

        // An enemy's own mass for its push.
        static float Mass(Character ch)
        {
            var rb = ch ? ch.GetComponent<Rigidbody>() : null;
            return rb ? Mathf.Max(0.5f, rb.mass) : 20f; // no body: behaves as a 20 kg creature
        }

        // The push force that moves `ch` a few metres, counted against its mass and its equipment load
        // (doubled for fliers and swimmers), capped. 0 if the target does not move.
        internal static float ForceFor(Character ch, float metres, float cap)
        {
            if (!ch || metres <= 0.05f) return 0f;
            float load = Mathf.Clamp01(1f + ch.GetEquipmentMovementModifier());
            if (load < 0.1f) return 0f; // too loaded to be carried
            float f = 2f * Mass(ch) * (metres + 20f * Time.fixedDeltaTime) / load;
            if (ch.IsFlying() || ch.IsSwimming()) f *= 2f;
            return Mathf.Min(f, cap);
        }

        static void Warn(string what, Exception e)
        {
            if (s_failed.Add(what)) Logger.LogWarning($"Eye of the Storm {what} failed: {e}");
        }

        // One storm's state, held by the hammer that made it.
        internal sealed class Run
        {
            public bool Formed;
            public bool Clapped;
            public float Start;
            public float NextInhale;
            public float NextArc;
            public int Inhales;
            public int Arcs;
            public Vector3 Eye;
        }
    }
}
