/*
 * Runs a per-weapon cooldown for the secondary attacks of three weapons, with lengths from synced
 * config, and shows the remaining time as a status effect. BindConfig creates one definition per
 * weapon prefab, and Register later creates each definition's status effect. Started stores the
 * ready time by prefab, and Blocked refuses the secondary with a throttled message while time is
 * left. Left and StatusIcons read the same times. The cooldown belongs to the prefab, so every
 * copy of a weapon shares it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Logger = Jotunn.Logger;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>Per-weapon cooldowns for the secondary attacks, shown as status effects.</summary>
    internal static class SecondaryCooldowns
    {
        /// <summary>
        /// One weapon's cooldown: prefab key, matching predicate, per-weapon label, configured
        /// length, and its status effect once registered.
        /// </summary>
        private sealed class Def
        {
            public string Prefab;
            public Func<ItemDrop.ItemData, bool> IsOurs;
            public Func<ItemDrop.ItemData, string> NameToken;
            public ConfigEntry<float> Seconds;
            public StatusEffect SE;
        }

        private const float MessageEvery = 1f;

        private static readonly List<Def> s_defs = new List<Def>();
        /// <summary>
        /// Game time at which each prefab's secondary is ready again.
        /// </summary>
        private static readonly Dictionary<string, float> s_readyAt = new Dictionary<string, float>();
        /// <summary>
        /// Shared by all weapons, so one message per second covers them all.
        /// </summary>
        private static float s_nextMessage;

        /// <summary>English fallbacks for the timer label: token -> text.</summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "oly_secondary_chaos_spin", "Chaos spin" },
            { "oly_secondary_chaos_cyclone", "Cyclone of Chaos" },
            { "oly_secondary_olympus_reckoning", "Divine Reckoning" },
            { "oly_secondary_mjolnir_shockwave", "Shockwave" },
        };

        /// <summary>
        /// Length of each prefab's most recently started cooldown, used for the overlay's fill.
        /// </summary>
        private static readonly Dictionary<string, float> s_total = new Dictionary<string, float>();
        /// <summary>
        /// Labels already warned about, so each failure is logged once.
        /// </summary>
        private static readonly HashSet<string> s_failed = new HashSet<string>();

        public static void BindConfig(ConfigFile cfg)
        {
            Add(cfg, "Blades of Chaos", "OLY_BladesOfChaos", BladesOfChaos.IsOurs, "Spin cooldown", 3f,
                "Seconds before the spin (the Cyclone of Chaos from its unlock level) can be used again. 0 = no cooldown.",
                w => ChaosUnlocks.Cyclone != null && ChaosUnlocks.Cyclone.At(w) ? "$oly_secondary_chaos_cyclone" : "$oly_secondary_chaos_spin");
            Add(cfg, "Blade of Olympus", "OLY_BladeOfOlympus", BladeOfOlympus.IsOurs, "Divine Reckoning cooldown", 5f,
                "Seconds before Divine Reckoning (the secondary attack) can be used again. 0 = no cooldown.",
                w => "$oly_secondary_olympus_reckoning");
            Add(cfg, "Mjolnir", "OLY_Mjolnir", Mjolnir.IsOurs, "Shockwave cooldown", 4f,
                "Seconds before the Shockwave (the secondary attack) can be used again. 0 = no cooldown.",
                w => "$oly_secondary_mjolnir_shockwave");
        }

        /// <param name="nameToken">The effect's name (the timer's label) per weapon: token or English text.</param>
        private static void Add(ConfigFile cfg, string section, string prefab,
            Func<ItemDrop.ItemData, bool> isOurs, string key, float seconds, string desc, Func<ItemDrop.ItemData, string> nameToken)
        {
            // Adding the same prefab again replaces its definition.
            s_defs.RemoveAll(d => d.Prefab == prefab);
            s_defs.Add(new Def { Prefab = prefab, IsOurs = isOurs, NameToken = nameToken,
                                 Seconds = Cfg.Synced(cfg, section, key, seconds, desc, new AcceptableValueRange<float>(0f, 30f)) });
        }

        /// <summary>Creates and registers the cooldown status effects.</summary>
        public static void Register()
        {
            foreach (Def d in s_defs)
            {
                // Effects already created are kept, so calling Register again makes no duplicates.
                if (d.SE)
                {
                    continue;
                }
                var se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = "SE_OLY_SecondaryCooldown_" + d.Prefab; // stable across versions (status effect hashes)
                // Built without a weapon, so the label is the default one, such as the plain spin
                // for the Blades of Chaos.
                se.m_name = d.NameToken(null);
                se.m_cooldownIcon = true;
                se.m_icon = SpecialAttacks.Icon(d.Prefab);
                // The effect lasts at least 1 second even when the config is 0; Show later sets
                // the real remaining time.
                se.m_ttl = Mathf.Max(1f, d.Seconds.Value);
                se.hideFlags = HideFlags.DontUnloadUnusedAsset; // kept across asset unloads
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
                d.SE = se;
            }
        }

        private static Def Find(ItemDrop.ItemData w)
        {
            if (w?.m_shared == null) return null;
            foreach (Def d in s_defs)
                if (d.IsOurs(w)) return d;
            return null;
        }

        /// <summary>
        /// Remaining seconds, clamped at 0; a prefab that has never started reads as 0.
        /// </summary>
        private static float Left(Def d)
            => s_readyAt.TryGetValue(d.Prefab, out float t) ? Mathf.Max(0f, t - Time.time) : 0f;

        public static bool Has(ItemDrop.ItemData w)
        {
            Def d = Find(w);
            // A configured length of 0 means the weapon has no cooldown.
            return d != null && d.Seconds.Value > 0f;
        }

        /// <summary>The cooldown's state (remaining and full length in seconds) for the special attacks' button overlay.</summary>
        public static float Left(ItemDrop.ItemData w, out float total)
        {
            Def d = Find(w);
            total = 0f;
            if (d == null) return 0f;
            // total stays 0 when the weapon's cooldown has never started.
            s_total.TryGetValue(d.Prefab, out total);
            return Left(d);
        }

        /// <summary>Shows (or removes) the cooldown icons.</summary>
        public static void StatusIcons(Player p, bool show)
        {
            if (!p) return;
            foreach (Def d in s_defs)
            {
                if (!d.SE) continue;
                try
                {
                    float left = Left(d);
                    // Hiding removes every effect, while showing re-adds only those with time
                    // left.
                    if (!show) p.GetSEMan().RemoveStatusEffect(d.SE.NameHash(), true);
                    else if (left > 0f) Show(p, d, null, left);
                }
                catch (Exception e) { Warn(d.Prefab + " icon", e); }
            }
        }

        /// <summary>True (with a message) while the given weapon's secondary is cooling down.</summary>
        public static bool Blocked(Humanoid h, ItemDrop.ItemData w)
        {
            Def d = Find(w);
            if (d == null) return false;
            float left = Left(d);
            if (left <= 0f) return false;
            try
            {
                // Once per second max, and never while winding an attack up.
                if (h is Player p && !p.InAttack() && Time.time >= s_nextMessage)
                {
                    s_nextMessage = Time.time + MessageEvery;
                    string name = LocalizationManager.Instance.TryTranslate(d.NameToken(w));
                    // {0} takes the translated label and {1} the seconds rounded up, so 2.3 s left
                    // reads as 3.
                    p.Message(MessageHud.MessageType.Center, LocalizationManager.Instance.TryTranslate("$oly_special_not_ready")
                        .Replace("{0}", name).Replace("{1}", Mathf.CeilToInt(left).ToString()));
                    Show(p, d, w, left); // the remaining time on the effects' own panel
                }
            }
            catch (Exception e) { Warn("message", e); }
            // The secondary stays blocked even when no message was shown this time.
            return true;
        }

        /// <summary>The weapon's secondary started: starts that weapon's cooldown.</summary>
        public static void Started(Humanoid h, ItemDrop.ItemData w)
        {
            Def d = Find(w);
            if (d == null) return;
            float seconds = Mathf.Max(0f, d.Seconds.Value);
            // A length of 0 clears any running cooldown; its stored total is left unchanged.
            if (seconds <= 0f) { s_readyAt.Remove(d.Prefab); return; }
            s_readyAt[d.Prefab] = Time.time + seconds;
            s_total[d.Prefab] = seconds;
            if (h is Player p) Show(p, d, w, seconds); // the effects panel shows the countdown
        }

        /// <summary>Puts the countdown on the effects panel while the cooldown lasts.
        /// Updated in place (the timer restarts with the remaining seconds).</summary>
        private static void Show(Player p, Def d, ItemDrop.ItemData w, float seconds)
        {
            try
            {
                if (!p || !d.SE || !d.SE.m_icon || seconds <= 0f)
                    return;
                // Not while the HUD's right part is showing.
                if (OlyHud.PartShowing("right")) return;
                SEMan man = p.GetSEMan();
                // An effect already on the player is reused, and its timer restarts with the given
                // seconds, so 2.3 s left shows a 2.3 s countdown.
                StatusEffect se = man.GetStatusEffect(d.SE.NameHash());
                if (!se) se = man.AddStatusEffect(d.SE, true, 0, 0f, -1);
                if (!se) return;
                // Without a weapon, the label stays as it was.
                if (w != null) se.m_name = d.NameToken(w); // the label for this weapon
                se.ResetTime();
                se.m_ttl = seconds;
            }
            catch (Exception e) { Warn(d.Prefab + " icon", e); }
        }

        private static void Warn(string what, Exception e)
        {
            // Only the first failure for each label is logged.
            if (s_failed.Add(what)) Logger.LogWarning($"secondary cooldown {what} failed: {e}");
        }
    }
}
