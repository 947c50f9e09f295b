using BepInEx.Configuration;
using System;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // A sky bolt built from the game's lightning AOE. Style A flashes high above the target and lets the sparks rain
    // down; style B is a column from the target up into the sky. The pair is kept so one look can be weighed against the
    // other without reloading.
    internal static class SkyBolt
    {
        public const string PrefabA = "OLY_SkyBolt_A";
        public const string PrefabB = "OLY_SkyBolt_B";
        public const string GroundPrefab = "OLY_SkyBolt_Ground";

        private const string ThunderPrefab = "sfx_staffthunderblood_thunder";

        internal static ConfigEntry<Style> BoltStyle;

        private static GameObject s_boltA, s_boltB, s_ground, s_thunder;
        private static bool s_warned;

        public static void BindConfig(ConfigFile cfg)
        {
            BoltStyle = Cfg.Local(cfg, "Effects", "Sky bolt style", Style.B,
                "Look of the sky bolts (Mjolnir's Shockwave, the Blade of Olympus' Storm strike). A = the Obliterator strike: " +
                "the bolt flashes high above the target and sparks rain down. B = an instant column from the target up into " +
                "the sky. Only the look changes; the strike always lands at once. Try both with the console command " +
                "oly_fx bolt A / oly_fx bolt B.");
        }

        public static void Register()
        {
            s_boltA = Effects.BuildEffect(PrefabA, "lightningAOE", (bolt) => TrimBolt(bolt, groundUp: false), 6f);
            s_boltB = Effects.BuildEffect(PrefabB, "lightningAOE", (bolt) => TrimBolt(bolt, groundUp: true), 6f);
            s_ground = Effects.BuildEffect(GroundPrefab, "fx_himminafl_hit", (row) =>
            {
                Effects.RemoveChildren(row, "poff_ring");
                SparesEffectLayer(row);
            }, 0f);
            s_thunder = Effects.SelfCleaning(ThunderPrefab);

            Jotunn.Logger.LogInfo($"sky bolt effects: A={(bool)s_boltA} B={(bool)s_boltB} ground={(bool)s_ground} " +
                $"thunder={(bool)s_thunder}");
        }

        // The bolt is only ever shown: the area, rod, glow and shockwave rows go, the shockwave plane is kept but shrunk,
        // and the camera shake is made weaker but wider.
        private static void TrimBolt(GameObject bolt, bool groundUp)
        {
            Effects.RemoveChildren(bolt, "AOE_ROD", "AOE_AREA", "glow", "poff_ring", "shockwave");

            var plane = bolt.transform.Find("shockwave_plane");
            var planeEmitter = plane ? plane.GetComponent<ParticleSystem>() : null;
            if (planeEmitter)
            {
                var main = planeEmitter.main;
                main.startSizeMultiplier *= 0.3f;
            }

            var shaker = bolt.GetComponent<CamShaker>();
            if (shaker)
            {
                shaker.m_strength = 0.8f;
                shaker.m_range = 30f;
            }

            SparesEffectLayer(bolt);

            if (groundUp)
            {
                // The column goes up: ground it on the target and drop the rod.
                var lighting = bolt.transform.Find("Lighting");
                if (lighting) lighting.localPosition = Vector3.zero;

                Effects.RemoveChildren(bolt, "Lighting_rod");
            }
        }

        // Every light in the tree stops lighting the "effect" layer.
        private static void SparesEffectLayer(GameObject row)
        {
            var layer = UnityEngine.LayerMask.NameToLayer("effect");
            if (layer < 0 || !row) return;

            foreach (var light in row.GetComponentsInChildren<Light>(true))
            {
                light.cullingMask &= ~(1 << layer);
            }
        }

        public static GameObject Bolt(Style style)
        {
            var bolt = style == Style.A ? s_boltA : s_boltB;
            if (bolt) return bolt;
            return style != Style.A ? s_boltA : s_boltB;
        }

        public static GameObject Ground => s_ground;

        /// <summary>Show the bolt's strike where it lands. Ground: the ground hit effect; otherwise the bolt of the given
        /// style (the configured one when none is given). The thunder clap is the caller's choice.</summary>
        public static void Show(Vector3 at, bool ground, bool thunderClap, Style? style = null)
        {
            var bolt = ground ? s_ground : Bolt(style ?? BoltStyle?.Value ?? Style.B);
            if (bolt) UnityEngine.Object.Instantiate(bolt, at, Quaternion.identity);

            if (thunderClap && !s_thunder && ZNetScene.instance) s_thunder = ZNetScene.instance.GetPrefab(ThunderPrefab);
            if (thunderClap && s_thunder) UnityEngine.Object.Instantiate(s_thunder, at, Quaternion.identity);
        }

        public static HitData BoltHit(Player p, ItemDrop.ItemData w, Character ch, float lightning)
        {
            var skill = w?.m_shared != null ? w.m_shared.m_skillType : Skills.SkillType.None;
            float skillFactor = p != null ? p.GetRandomSkillFactor(skill) : 1f;

            var dmg = new HitData.DamageTypes
            {
                m_lightning = Mathf.Max(0f, lightning) * skillFactor,
            };

            // The knockback aims out from the striker when there is one.
            var push = (ch && p) ? ch.transform.position - p.transform.position : Vector3.forward;
            push.y = 0f;
            if (push.sqrMagnitude < 0.0001f) push = p ? p.transform.forward : Vector3.forward;

            var hit = HitBuilder.Elemental(p, ch, dmg, push, 0f, skill, false, false, -1, (short)Quality.Of(w));
            hit.m_ranged = true;
            if (w != null) hit.m_itemWorldLevel = (byte)w.m_worldLevel;
            return hit;
        }

        /// <summary>The strike's whole result: the bolt where the target stands (the ground effect indoors or under a
        /// roof when open sky is needed), the thunder clap, and the lightning damage.</summary>
        public static void Strike(Player p, ItemDrop.ItemData w, Character ch, float lightning, bool needOpenSky, bool thunderClap)
        {
            if (!p || p != Player.m_localPlayer || !ch || ch == p || ch.IsDead() || w == null) return;

            try
            {
                bool inside = p.InInterior();
                bool ground = inside || (needOpenSky && Cover.IsUnderRoof(ch.GetTopPoint() + Vector3.up * 0.3f));

                // No thunder clap indoors.
                Show(ch.transform.position, ground, thunderClap && !inside);
            }
            catch (Exception e)
            {
                if (!s_warned) Jotunn.Logger.LogWarning("sky bolt effect failed: " + e.Message);
                s_warned = true;
            }

            ch.Damage(BoltHit(p, w, ch, lightning));
        }

        public enum Style
        {
            A,
            B
        }
    }
}
