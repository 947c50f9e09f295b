using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Blade of Olympus's quality levels: more chains on the forked lightning, a Storm strike on the strongest
    /// enemy a Divine Reckoning hits, and Wrath of Olympus (a wider area that staggers everything).
    /// </summary>
    internal static class OlympusUnlocks
    {
        private const string Section = "Blade of Olympus";
        private const string ChainL2Prefab = "OLY_ChainLightning_Olympus_L2";

        internal static Unlock ExtraChain, Storm, Wrath;

        internal static ConfigEntry<float> StormLightning, StormLightningPerLevel, WrathRadius;
        internal static ConfigEntry<bool> StormNeedsOpenSky, WrathStaggersBosses;

        private static GameObject s_chain, s_chainL2;

        public static void BindConfig(ConfigFile cfg)
        {
            ExtraChain = Unlock.Bind(cfg, Section, "Chain lightning extra target", 2,
                "Chain lightning (primary attack and Divine Reckoning) forks to one more enemy at every jump.");
            Storm = Unlock.Bind(cfg, Section, "Storm strike", 3,
                "Divine Reckoning calls a lightning bolt from the sky onto the strongest enemy it hits (bosses first).");
            StormLightning = Cfg.Synced(cfg, Section, "Storm strike lightning damage", 100f,
                "Lightning damage of the Storm strike bolt; each quality level above 1 adds 'Storm strike lightning per upgrade'.",
                new AcceptableValueRange<float>(0f, 1000f));
            StormLightningPerLevel = Cfg.Synced(cfg, Section, "Storm strike lightning per upgrade", 20f,
                "Extra Storm strike lightning damage per quality level.",
                new AcceptableValueRange<float>(0f, 500f));
            StormNeedsOpenSky = Cfg.Synced(cfg, Section, "Storm strike needs open sky", true,
                "On: under a roof the bolt becomes a ground flash (same damage). Off: it strikes through roofs. "
                + "Indoors (dungeons) it is always a ground flash.");
            Wrath = Unlock.Bind(cfg, Section, "Wrath of Olympus", 4,
                "Divine Reckoning hits a wider area and staggers every enemy it hits.");
            WrathRadius = Cfg.Synced(cfg, Section, "Wrath of Olympus radius", 6f,
                "Radius (m) of Divine Reckoning with Wrath of Olympus (never smaller than 'Divine Reckoning radius').",
                new AcceptableValueRange<float>(1f, 15f));
            WrathStaggersBosses = Cfg.Synced(cfg, Section, "Wrath of Olympus staggers bosses", false,
                "Wrath of Olympus also staggers bosses.");
        }

        /// <summary>
        /// Clone the chain lightning once, with one more target per jump.
        /// </summary>
        public static void Register(GameObject chain)
        {
            s_chain = chain;
            s_chainL2 = null;
            if (!chain) return;
            GameObject l2 = PrefabManager.Instance.CreateClonedPrefab(ChainL2Prefab, chain);
            if (!l2)
            {
                Jotunn.Logger.LogWarning("could not clone the chain lightning; Chain lightning extra target is disabled");
                return;
            }
            // The clone chains into itself, not into the original prefab.
            Aoe aoe = l2.GetComponent<Aoe>();
            if (aoe)
            {
                aoe.m_chainObj = l2;
                aoe.m_chainMinTargets++;
                aoe.m_chainMaxTargets++;
            }
            PrefabManager.Instance.AddPrefab(l2);
            s_chainL2 = l2;
        }

        /// <summary>
        /// Swap an attack's chain lightning for the extra-target clone once it is unlocked for the item.
        /// </summary>
        public static void PerAttack(Attack attack, ItemDrop.ItemData w)
        {
            if (attack == null || !s_chain || !s_chainL2) return;
            if (attack.m_spawnOnHit == s_chain && ExtraChain.At(w)) attack.m_spawnOnHit = s_chainL2;
        }

        /// <summary>
        /// The chain lightning prefab for an item: the extra-target clone once unlocked.
        /// </summary>
        internal static GameObject ChainFor(ItemDrop.ItemData w)
            => s_chainL2 && ExtraChain != null && ExtraChain.At(w) ? s_chainL2 : s_chain;

        /// <summary>
        /// Storm strike lightning at a quality: the base plus a per-level bonus, never negative.
        /// </summary>
        public static float StormDamage(int q)
            => Mathf.Max(0f, StormLightning.Value + StormLightningPerLevel.Value * (Quality.Clamp(q) - 1));

        public static void TooltipLines(TipLines t)
        {
            t.Unlock(ExtraChain, TipLines.T("$oly_olympus_now_chain"), "$oly_olympus_later_chain");
            t.Unlock(Storm, TipLines.T("$oly_olympus_now_storm"), "$oly_olympus_later_storm");
            t.Unlock(Wrath, TipLines.T("$oly_olympus_now_wrath"), "$oly_olympus_later_wrath");
        }
    }
}
