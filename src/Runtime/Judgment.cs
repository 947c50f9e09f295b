/*
 * Defines a held special for the Blade of Olympus that calls lightning bolts onto nearby enemies.
 * BindConfig creates the settings, and Register builds a no-damage attack template from another
 * sword's secondary and registers the special with its callbacks and tooltip line. On hit, OnHit
 * picks the nearest foes in a radius and queues one Bolt per foe at fixed intervals. Any bolts
 * left over are queued as Spare ground strikes for show. Letting go early runs OnFizzle, which
 * shows a small effect only.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    internal static class Judgment
    {
        public const string Section = "Blade of Olympus - Judgment";
        private const string ChargeSfx = "sfx_StaffLightning_charge";
        internal static Unlock JudgmentUnlock;
        internal static ConfigEntry<float> Cooldown, Radius, BoltDamage, BoltPerLevel, BoltInterval, Stamina, Lockout;
        internal static ConfigEntry<int> MaxBolts;
        internal static ConfigEntry<bool> NeedOpenSky, SpareBolts;
        private static SpecialDef s_def;

        public static void BindConfig(ConfigFile cfg)
        {
            JudgmentUnlock = Unlock.Bind(cfg, Section, "Judgment", 2,
                "Special 1 (F1 > Controls > Special 1 key), held: a wind-up of about a second, then sky bolts strike up to 8 enemies around you. "
                + "Let go early and the bolts are called off (no stamina, no cooldown; the swing itself still finishes). Creatures only. "
                + "Off: the key does nothing with the sword.");
            // Stamina is charged when the hit lands (StaminaAtHit in Register), so a fizzle costs
            // none.
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 40f, "Stamina per use (less with Swords skill), spent only when the bolts come down: a fizzle costs nothing.", new AcceptableValueRange<float>(0f, 100f), false);
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 30f, "Seconds before the next Judgment, from when the bolts come down.", new AcceptableValueRange<float>(0f, 300f), false);
            Lockout = Cfg.Synced(cfg, Section, "Fizzle lockout seconds", 1.5f, "After letting go early: seconds before you can try again.", new AcceptableValueRange<float>(0f, 10f), false);
            Radius = Cfg.Synced(cfg, Section, "Radius", 8f, "How far around you (m) the bolts find enemies.", new AcceptableValueRange<float>(2f, 20f), false);
            MaxBolts = Cfg.Synced(cfg, Section, "Bolts", 8, "How many bolts come down (one per enemy, nearest first).", new AcceptableValueRange<int>(1, 16), false);
            BoltDamage = Cfg.Synced(cfg, Section, "Bolt lightning damage", 80f, "Lightning damage of a bolt at level 1, times your Swords skill.", new AcceptableValueRange<float>(0f, 1000f), false);
            BoltPerLevel = Cfg.Synced(cfg, Section, "Bolt damage per upgrade", 15f, "Extra bolt damage per item level above 1.", new AcceptableValueRange<float>(0f, 200f), false);
            // The default interval equals FirstDelay, 0.05 s.
            BoltInterval = Cfg.Synced(cfg, Section, "Bolt interval", FirstDelay, "Seconds between bolts.", new AcceptableValueRange<float>(0f, 1f), false);
            NeedOpenSky = Cfg.Synced(cfg, Section, "Bolts need open sky", true, "Under a roof a bolt becomes a flash on the ground (same damage). Indoors it always is.", null, false);
            SpareBolts = Cfg.Local(cfg, Section, "Spare bolts for show", true, "Bolts left over (fewer enemies than bolts) strike the ground around you, just for show (everyone sees them).", null);
        }

        public static void Register()
        {
            var src = PrefabManager.Cache.GetPrefab<GameObject>("THSwordKrom");
            // The animation and start effect come from THSwordKrom's secondary attack when it
            // exists.
            var krom = src ? src.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
            if (krom == null) Jotunn.Logger.LogWarning("Judgment: Krom's secondary not found; using a plain attack");
            // Without that attack, a template with the "greatsword_secondary" animation is used.
            var template = SpecialAttacks.NoDamageTemplate(krom, krom != null ? krom.m_attackAnimation : "greatsword_secondary", 0f);
            template.m_startEffect = Effects.With(krom != null ? krom.m_startEffect : null, ChargeSfx);
            // Built here with the other effects.
            s_fizzle = Effects.With(null, FizzleFx);
            // Hold plus FizzleLockout makes this a held special: an early release calls OnFizzle
            // and blocks retries for the lockout time, while OnHit runs when the swing connects.
            s_def = new SpecialDef
            {
                Id = "Olympus1",
                NameToken = "$oly_special_judgment",
                WeaponId = 1,
                Slot = 1,
                IsOurs = OlympianArsenal.Weapons.BladeOfOlympus.IsOurs,
                Unlock = JudgmentUnlock,
                Template = template,
                Stamina = () => Stamina.Value,
                StaminaAtHit = true,
                Cooldown = () => Cooldown.Value,
                Hold = true,
                FizzleLockout = () => Lockout.Value,
                OnFizzle = OnFizzle,
                CanStart = null,
                OnHit = OnHit,
                Icon = SpecialAttacks.Icon("OLY_BladeOfOlympus"),
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(1, TooltipLine);
        }

        private const string FizzleFx = "fx_lightningweapon_hit";
        private const float FirstDelay = 0.05f;
        private static EffectList s_fizzle = new EffectList();
        /// <summary>
        /// Shared scratch buffers for Targeting; OnHit copies what it needs out and clears them
        /// before queuing anything.
        /// </summary>
        private static readonly List<Character> s_chars = new List<Character>();
        private static readonly List<Collider> s_cols = new List<Collider>();

        private static void OnFizzle(Player p, ItemDrop.ItemData w)
        {
            // The effect is spawned 0.7 m ahead of the player's centre and 0.4 m up.
            if (!p) return;
            // Fizzle effect just ahead of the player
            s_fizzle?.Create(p.GetCenterPoint() + p.transform.forward * 0.7f + Vector3.up * 0.4f, Quaternion.identity, null, 1f, -1, p.GetZDOID());
        }

        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (!p || w?.m_shared == null || a == null) return;
            int lv = Quality.Of(w);
            // Damage per bolt grows linearly with item level; with the defaults, level 3 gives 80
            // + 15 × 2 = 110.
            float lightning = BoltDamage.Value + BoltPerLevel.Value * (lv - 1);
            float radius = Radius.Value;
            var center = p.GetCenterPoint();
            int n = Targeting.InSphere(p, center, radius, s_chars, s_cols, true, true);
            var foes = new List<Character>(n);
            for (int i = 0; i < n; i++)
            {
                var c = s_chars[i];
                // Dead characters, non-foes and protected objects are skipped.
                if (!c || c.IsDead() || !SpecialHits.IsFoe(p, c) || StructureGuard.IsProtected(c.gameObject)) continue;
                foes.Add(c);
            }
            s_chars.Clear(); s_cols.Clear();
            // Sorted by squared distance to the player's centre, so the nearest foes get bolts
            // first.
            foes.Sort((x, y) => ((x.transform.position - center).sqrMagnitude).CompareTo((y.transform.position - center).sqrMagnitude));
            int bolts = Mathf.Max(1, MaxBolts.Value);
            // Each foe gets at most one bolt; with 3 foes and 8 bolts, hits is 3 and 5 bolts are
            // left over.
            int hits = Mathf.Min(foes.Count, bolts);
            // Capture now: the player may be gone before the bolts land
            bool interior = p.InInterior();
            bool needSky = NeedOpenSky.Value;
            float gap = Mathf.Max(0f, BoltInterval.Value);
            float maxMul = 0f;
            Vector3 hitSpot = Vector3.zero;
            for (int i = 0; i < hits; i++)
            {
                var ch = foes[i];
                // `ch` and `clap` are declared inside the loop, so each queued bolt keeps its own
                // target and flag.
                bool clap = i == 0; // one thunderclap per cast
                hitSpot += ch.GetCenterPoint();
                maxMul = Mathf.Max(maxMul, ch.m_enemyAdrenalineMultiplier);
                // Bolt i lands FirstDelay plus i intervals later; with a 0.05 s interval, bolt 0
                // lands at 0.05 s and bolt 3 at 0.20 s.
                ArsenalQueue.Add(() => Bolt(p, w, ch, lightning, needSky, clap), FirstDelay + gap * i);
            }
            // Extra bolts: nobody left to shoot, so the sky keeps striking the ground around you for show
            if (!interior && SpareBolts.Value)
                for (int i = hits; i < bolts; i++)
                {
                    float ang = Random.Range(0f, 360f);
                    // Each spare lands at a random bearing, 60 to 100 percent of the radius from
                    // the player's feet.
                    Vector3 at = p.transform.position + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * (radius * Random.Range(0.6f, 1f));
                    // A spare gets the thunderclap only when no foe was hit, so each cast has at
                    // most one clap.
                    bool clap = hits == 0 && i == 0;
                    // Spares keep counting from `hits`, so they fall after the real bolts on the
                    // same rhythm.
                    ArsenalQueue.Add(() => Spare(p, at, clap), FirstDelay + gap * i);
                }
            // Reports the hit count and the average position of the struck foes, or the player's
            // centre when none were hit.
            SpecialHits.Finish(a, p, w, hits, hits > 0 ? hitSpot / hits : center, maxMul, false);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Jotunn.Logger.LogInfo($"Judgment: {hits} bolts on {foes.Count} enemies in {radius:0.#} m ({lightning:0} lightning each)");
        }

        private static void Bolt(Player p, ItemDrop.ItemData w, Character ch, float lightning, bool needSky, bool clap)
        {
            // Each bolt checks again at landing time and is dropped if the caster died, is not the
            // local player, or the target is gone.
            if (!p || p.IsDead() || p != Player.m_localPlayer || !ch || ch.IsDead() || w == null) return;
            bool interior = p.InInterior();
            try
            {
                // The bolt is drawn as a ground flash indoors, or under a roof just above the
                // target's top when open sky is required.
                bool canFall = interior || (needSky && Cover.IsUnderRoof(ch.GetTopPoint() + Vector3.up * 0.3f));
                // No thunderclap plays indoors.
                SkyBolt.Show(ch.transform.position, canFall, clap && !interior);
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Judgment bolt effect failed: " + e.Message); }
            // An exception in the effect is only logged, so the damage below is still dealt.
            var hit = SkyBolt.BoltHit(p, w, ch, lightning);
            // Ordinary creatures get a large stagger multiplier; bosses and players keep their
            // normal value.
            if (!ch.IsBoss() && !ch.IsPlayer()) hit.m_staggerMultiplier = 100f;
            ch.Damage(hit);
        }

        private static void Spare(Player p, UnityEngine.Vector3 at, bool clap)
        {
            if (!p || p.IsDead() || p != Player.m_localPlayer || ZoneSystem.instance == null) return;
            // The strike height is found by a downward ray from 3 m above the spot over 8 m, or
            // the terrain height when the ray hits nothing.
            if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var rh, 8f, Targeting.LineOfSightMask, QueryTriggerInteraction.Ignore))
                at.y = rh.point.y;
            else
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            // Over water the strike sits on the liquid surface when that is higher.
            at.y = Mathf.Max(at.y, Floating.GetLiquidLevel(at, 1f, LiquidType.All));
            if (Cover.IsUnderRoof(at + Vector3.up * 2f)) return; // sheltered spot: no sky bolt here
            SkyBolt.Show(at, false, clap);
        }

        private static void TooltipLine(TipLines t)
        {
            // Fills the tip's placeholders with the bolt count, the radius and the per-bolt damage
            // at the tooltip item's clamped quality.
            SpecialController.Tip(t, s_def,
                Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_special_judgment_tip").Replace("{0}", TipLines.V(MaxBolts.Value.ToString())).Replace("{1}", TipLines.V(Radius.Value.ToString("0.#"))).Replace("{2}", TipLines.V((BoltDamage.Value + BoltPerLevel.Value * (Quality.Clamp(t.Q) - 1)).ToString("0"))));
        }
    }
}
