/*
 * Builds and runs a hammer's secondary area attack: its settings, the effect prefabs for three
 * impact looks and a storm, the cloned Attack that plays it, and the hit and bolt logic of each
 * use. Register builds the look prefabs, storm lists and hit sounds, and has to run before
 * CreateAttack, because WithLooks adds trigger entries only for looks that were built. ApplyLook
 * then switches those entries' enabled flags when the Impact look setting changes. Each use goes
 * through Execute: every character in the sphere is hit, eligible enemies are gathered in a shared
 * static list, and PlanBolts turns that list into delayed sky bolts queued on ArsenalQueue.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The Mjolnir's secondary attack, the Shockwave: an area blow where it lands,
    // then lightning bolts from the sky on the nearest enemies.
    internal static class MjolnirShockwave
    {
        /// <summary>
        /// Config section that every current setting below is bound under.
        /// </summary>
        public const string Section = "Mjolnir - Shockwave";

        // OLY_MjolnirShock_Rocks: the iron sledge's impact, its rock chunks thrown out.
        public const string RockBurstPrefab = "OLY_MjolnirShock_Rocks";
        // OLY_MjolnirShock_Ring: the same impact without its rocks, its waves a blue ripple.
        public const string ShockRingPrefab = "OLY_MjolnirShock_Ring";
        // OLY_MjolnirShock_Lightning: the lightning hit's burst at chest height.
        public const string LightningBurstPrefab = "OLY_MjolnirShock_Lightning";
        public const string StormFxPrefab = "OLY_MjolnirStormFx";
        public const string StormFxL4Prefab = "OLY_MjolnirStormFx_L4";
        /// <summary>
        /// Sound prefab spawned with every impact, both from the attack's trigger list and from
        /// Show.
        /// </summary>
        private const string Thud = "sfx_sledge_iron_hit";
        /// <summary>
        /// Source prefab that the RockBurst and ShockRing looks are built from.
        /// </summary>
        private const string SledgeHit = "vfx_sledge_iron_hit";
        /// <summary>
        /// Child path of the rock particle system inside the source prefab; ShockRing removes it
        /// and RockBurst rescales it.
        /// </summary>
        private const string SledgeRocks = "vfx_troll_rock_destroyed";
        /// <summary>
        /// Child path of the ring particle system that ShockRing recolours.
        /// </summary>
        private const string SledgeRing = "waves";
        private const string LightningHit = "fx_lightningweapon_hit";
        private const string StormBase = "fx_himminafl_aoe";
        /// <summary>
        /// Passed to Effects.ScaleStart and Effects.ScaleBursts for the rock chunks.
        /// </summary>
        private const float RockSize = 3f;
        private const float RockSpeed = 1.4f;
        private const float RockCount = 0.5f;
        /// <summary>
        /// With RippleGap, the ring emits one particle in each of 3 cycles, 0.2 s apart: at 0, 0.2
        /// and 0.4 seconds.
        /// </summary>
        private const int RingRipples = 3;
        private const float RippleGap = 0.2f;
        private const float LightningScale = 2.2f;
        private const float LightningCount = 2f;
        private const float LightningLightRange = 8f;
        private const float LightningLightIntensity = 3f;
        /// <summary>
        /// Lifetime given to each LightFlicker of the lightning look.
        /// </summary>
        private const float LightningLightTtl = 0.4f;
        /// <summary>
        /// Range and height written into the cloned attack; ImpactHeight also lifts the effects
        /// spawned by Show.
        /// </summary>
        private const float ImpactRange = 1.5f;
        private const float ImpactHeight = 0.3f;
        /// <summary>
        /// Metres that every direct child of the lightning look is raised.
        /// </summary>
        private const float ChestLift = 1f;
        /// <summary>
        /// Factor on the knockback once Stronger shockwave applies: the default 2 becomes 2.5.
        /// </summary>
        private const float StrongKnockback = 1.25f;
        private static readonly Color WarmLight = new Color(1f, 0.82f, 0.55f);
        private static readonly Color RingTint = new Color(0.6f, 0.85f, 1f, 1f);
        /// <summary>
        /// Emission colour for the ring material; components above 1 make the colour brighter than
        /// plain white.
        /// </summary>
        private static readonly Color RingGlow = new Color(1.15f, 1.71f, 2.11f, 1f);

        /// <summary>
        /// Bound in BindConfig and read each time the attack is created or used, so BindConfig has
        /// to run first.
        /// </summary>
        internal static ConfigEntry<float> Stamina, Radius, DamageMult, StaggerMult;

        /// <summary>
        /// Storm effect lists built in Register: the base one, and a scaled one for Bigger
        /// shockwave. Either stays null if its prefab could not be built.
        /// </summary>
        private static EffectList s_stormFx, s_stormFxL4;

        // The Shockwave's extra hit sounds: vanilla sfx_club_hit and sfx_weapons_lightning_impact.
        private static readonly string[] HitSounds = new[] { "sfx_club_hit", "sfx_weapons_lightning_impact" };

        /// <summary>
        /// Built in Register from HitSounds and played once at the mean hit point of a use that hit
        /// something.
        /// </summary>
        private static EffectList s_hitSounds;

        internal static ConfigEntry<float> BoltDamage, BoltDamagePerLevel, BoltDelay, BoltInterval;

        internal static ConfigEntry<float> StrongDamageMult, StrongStaggerMult, BigRadius, Knockback;

        internal static ConfigEntry<bool> ThroughWalls, SkyBolts, BoltsNeedSky, BoltsOnWildlife, ThunderClap;
        internal static ConfigEntry<int> MaxBolts, BigMaxBolts, BigBoltsPerEnemy;

        internal static ConfigEntry<string> Animation;
        internal static ConfigEntry<MjolnirImpactLook> ImpactLook;

        public const string DefaultAnimation = "swing_sledge";

        private const string OldSection = "Mjolnir - Slam";

        /// <summary>
        /// Binds every setting under Section. Each binding is followed by a Cfg.Renamed call that
        /// names the key and default the setting had under OldSection, and the call at the end
        /// names two old keys that no longer exist. Of all these settings, only Impact look gets a
        /// change handler.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Stamina = Cfg.Baked(cfg, Section, "Shockwave stamina", 30f,
                "Stamina cost of the Shockwave (Porcupine's secondary attack: 28).",
                new AcceptableValueRange<float>(0f, 100f));
            Cfg.Renamed(cfg, Stamina, OldSection, "Thunder slam stamina", 30f);
            Radius = Cfg.Synced(cfg, Section, "Shockwave radius", 3.5f,
                "Radius of the Shockwave in metres (the two-handed sledges: 4). Only creatures in it are hit; rock, ore, trees and buildings are never touched.",
                new AcceptableValueRange<float>(1f, 8f));
            Cfg.Renamed(cfg, Radius, OldSection, "Thunder slam radius", 3.5f);
            DamageMult = Cfg.Synced(cfg, Section, "Shockwave damage multiplier", 1.5f,
                "Shockwave damage to creatures as a multiple of the hammer's damage. With the default damage that is 135 at level 1 and 150 / 165 / 180 at levels 2-4, before your Clubs skill.",
                new AcceptableValueRange<float>(0f, 5f));
            Cfg.Renamed(cfg, DamageMult, OldSection, "Thunder slam damage multiplier", 1.5f);
            StaggerMult = Cfg.Synced(cfg, Section, "Shockwave stagger multiplier", 3f,
                "How hard the Shockwave staggers (the mace's own: 2).",
                new AcceptableValueRange<float>(0f, 10f));
            Cfg.Renamed(cfg, StaggerMult, OldSection, "Thunder slam stagger multiplier", 3f);
            Knockback = Cfg.Synced(cfg, Section, "Storm knockback (shockwave)", 2f,
                "How hard the Shockwave pushes every creature it hits away from the impact, as a multiple of the hammer's attack force (the mace's own secondary attack: 2, the vanilla sledges: 1). \"Stronger shockwave\" adds a quarter.",
                new AcceptableValueRange<float>(0f, 6f));
            Cfg.Renamed(cfg, Knockback, OldSection, "Storm knockback (slam)", 2f);
            Animation = Cfg.Baked(cfg, Section, "Shockwave animation", DefaultAnimation,
                "The player animation the Shockwave plays. " + "swing_sledge = the sledges' overhead ground slam (two-handed: with a shield it still shows both hands on the haft). " +
                "Others to try: mace_secondary (the mace's one-handed uppercut; the LightningBurst impact look suits it), swing_pickaxe. " +
                "A name the player has no animation for plays nothing.");
            Cfg.Renamed(cfg, Animation, OldSection, "Slam animation", DefaultAnimation);
            ImpactLook = Cfg.Local(cfg, Section, "Impact look", MjolnirImpactLook.ShockRing,
                "What the Shockwave looks like where it lands, each with the sledge's thud: " +
                "RockBurst = the iron sledge's impact: big rock chunks thrown out, its white shock ring and a warm flash; " +
                "ShockRing = a glowing pale-blue ring that ripples out three times and a blue flash, no rocks; " +
                "LightningBurst = a big burst of blue lightning and sparks at chest " +
                "height. Your own choice: everyone sees what your hammer spawns. Changes live. Try them with the console command oly_fx shockwave (or oly_fx shockwave 1, 2 or 3), best with no enemies near: with one in range the storm arcs and sky bolts join in.");
            // Re-applies the look at once when the setting changes. ApplyLook does nothing until
            // an attack's trigger list holds the look entries.
            ImpactLook.SettingChanged += (_, __) => ApplyLook();
            ThroughWalls = Cfg.Synced(cfg, Section, "Shockwave hits through walls", false,
                "Off: a creature behind a wall or rock is not hit by the Shockwave (and gets no sky bolt).");
            Cfg.Renamed(cfg, ThroughWalls, OldSection, "Slam hits through walls", false);
            SkyBolts = Cfg.Synced(cfg, Section, "Sky bolts", true,
                "With an enemy in range, lightning bolts strike from the sky after the Shockwave. Off: always a plain heavy blow.");
            Cfg.Renamed(cfg, SkyBolts, OldSection, "Sky bolts", true);
            MaxBolts = Cfg.Synced(cfg, Section, "Sky bolts max", 3,
                "Most bolts one Shockwave calls down (before the Bigger shockwave).",
                new AcceptableValueRange<int>(1, 12));
            Cfg.Renamed(cfg, MaxBolts, OldSection, "Sky bolts max", 3);
            BoltDamage = Cfg.Synced(cfg, Section, "Sky bolt lightning damage", 30f,
                "Lightning damage of one bolt at item level 1, scaled by your Clubs skill. A creature still staggered by the Shockwave takes double, as from any hit.",
                new AcceptableValueRange<float>(0f, 500f));
            Cfg.Renamed(cfg, BoltDamage, OldSection, "Sky bolt lightning damage", 30f);
            BoltDamagePerLevel = Cfg.Synced(cfg, Section, "Sky bolt damage per upgrade", 6f,
                "Extra bolt damage per item level.",
                new AcceptableValueRange<float>(0f, 100f));
            Cfg.Renamed(cfg, BoltDamagePerLevel, OldSection, "Sky bolt damage per upgrade", 6f);
            BoltDelay = Cfg.Synced(cfg, Section, "Sky bolt delay", 0.08f,
                "Seconds from the Shockwave to the first bolt (0 = at once, which loses the double damage on staggered creatures).",
                new AcceptableValueRange<float>(0f, 2f));
            Cfg.Renamed(cfg, BoltDelay, OldSection, "Sky bolt delay", 0.08f);
            BoltInterval = Cfg.Synced(cfg, Section, "Sky bolt interval", 0.1f,
                "Seconds between bolts.",
                new AcceptableValueRange<float>(0f, 1f));
            Cfg.Renamed(cfg, BoltInterval, OldSection, "Sky bolt interval", 0.1f);
            BoltsNeedSky = Cfg.Synced(cfg, Section, "Sky bolts need open sky", true,
                "Under a roof the bolt becomes a flash on the ground (same damage). Inside dungeons and caves there are never bolts.");
            Cfg.Renamed(cfg, BoltsNeedSky, OldSection, "Sky bolts need open sky", true);
            BoltsOnWildlife = Cfg.Synced(cfg, Section, "Sky bolts on wildlife", true,
                "Off: deer, boars and other animals get no bolts.");
            Cfg.Renamed(cfg, BoltsOnWildlife, OldSection, "Sky bolts on wildlife", true);
            ThunderClap = Cfg.Synced(cfg, Section, "Thunder clap", true,
                "A thunder clap with the first bolt of each Shockwave (everyone nearby hears it).");
            Cfg.Renamed(cfg, ThunderClap, OldSection, "Thunder clap", true);
            StrongDamageMult = Cfg.Synced(cfg, Section, "Stronger shockwave damage multiplier", 1.5f,
                "Shockwave damage multiplier once \"Stronger shockwave\" is unlocked. 1.5 = the same as before it, so the unlock adds stagger and knockback, not damage (0.3.0 had 2 here). The unlock never lowers the damage: below \"Shockwave damage multiplier\" that one is used.",
                new AcceptableValueRange<float>(0f, 6f));
            Cfg.Renamed(cfg, StrongDamageMult, OldSection, "Stronger slam damage multiplier", 2f);
            StrongStaggerMult = Cfg.Synced(cfg, Section, "Stronger shockwave stagger multiplier", 4f,
                "Stagger multiplier once \"Stronger shockwave\" is unlocked (never below \"Shockwave stagger multiplier\": the higher of the two is used).",
                new AcceptableValueRange<float>(0f, 12f));
            Cfg.Renamed(cfg, StrongStaggerMult, OldSection, "Stronger slam stagger multiplier", 4f);
            BigRadius = Cfg.Synced(cfg, Section, "Bigger shockwave radius", 5f,
                "Shockwave radius once \"Bigger shockwave\" is unlocked.",
                new AcceptableValueRange<float>(1f, 10f));
            Cfg.Renamed(cfg, BigRadius, OldSection, "Bigger slam radius", 5f);
            BigMaxBolts = Cfg.Synced(cfg, Section, "Bigger shockwave bolts max", 6,
                "Most bolts per Shockwave once \"Bigger shockwave\" is unlocked.",
                new AcceptableValueRange<int>(1, 12));
            Cfg.Renamed(cfg, BigMaxBolts, OldSection, "Bigger slam bolts max", 6);
            BigBoltsPerEnemy = Cfg.Synced(cfg, Section, "Bigger shockwave bolts per enemy", 2,
                "Bolts on each enemy (nearest first, taking turns) once \"Bigger shockwave\" is unlocked; before that, one each.",
                new AcceptableValueRange<int>(1, 4));
            Cfg.Renamed(cfg, BigBoltsPerEnemy, OldSection, "Bigger slam bolts per enemy", 2);
            Cfg.Removed(cfg, OldSection, "Slam digs the ground", "Slam mines rock");
        }

        // The Shockwave radius: the bigger one once "Bigger shockwave" is unlocked, the base below it.
        public static float ShockRadius(int q)
        {
            // The unlock is checked against the item quality q, so different hammers can use
            // different radii.
            return OlympianArsenal.Weapons.Mjolnir.BiggerShockwave.At(q) ? BigRadius.Value : Radius.Value;
        }

        // The Shockwave damage: the base, or with "Stronger shockwave" the higher of the two.
        public static float ShockDamage(int q)
        {
            // With the defaults (1.5 and 1.5) the result is 1.5 either way. If the stronger value
            // were set to 1.2, Max would still return 1.5, so the unlock cannot lower damage.
            return OlympianArsenal.Weapons.Mjolnir.StrongerShockwave.At(q) ? Mathf.Max(DamageMult.Value, StrongDamageMult.Value) : DamageMult.Value;
        }

        /// <summary>
        /// Stagger multiplier for quality q: the base value, or with Stronger shockwave the higher
        /// of base and stronger (defaults 3 and 4 give 4).
        /// </summary>
        public static float ShockStagger(int q)
        {
            return OlympianArsenal.Weapons.Mjolnir.StrongerShockwave.At(q) ? Mathf.Max(StaggerMult.Value, StrongStaggerMult.Value) : StaggerMult.Value;
        }

        // The Shockwave's outward shove as a multiple of the hammer's attack force;
        // the "Stronger shockwave" unlock adds a quarter more.
        public static float ShockKnockback(int q)
        {
            // Negative values are floored to 0 before the unlock factor is applied.
            float k = Mathf.Max(0f, Knockback.Value);
            return OlympianArsenal.Weapons.Mjolnir.StrongerShockwave.At(q) ? k * StrongKnockback : k;
        }

        /// <summary>
        /// Most bolts one use can call down: the Bigger shockwave cap when it applies, the base cap
        /// otherwise.
        /// </summary>
        public static int BoltCap(int q)
        {
            return OlympianArsenal.Weapons.Mjolnir.BiggerShockwave.At(q) ? BigMaxBolts.Value : MaxBolts.Value;
        }

        /// <summary>
        /// Before Bigger shockwave each enemy gets at most one bolt.
        /// </summary>
        public static int BoltsPerEnemy(int q)
        {
            return OlympianArsenal.Weapons.Mjolnir.BiggerShockwave.At(q) ? BigBoltsPerEnemy.Value : 1;
        }

        // Damage of one bolt: base plus the per-level add.
        public static float BoltLightning(int q)
        {
            // Quality is clamped before the add. With defaults, level 1 gives 30 and level 4 gives
            // 30 + 6 × 3 = 48.
            return BoltDamage.Value + BoltDamagePerLevel.Value * (Quality.Clamp(q) - 1);
        }

        /// <summary>
        /// Ratio of the bigger radius to the base radius, used to scale the L4 storm: the defaults
        /// 5 / 3.5 give about 1.43. The base radius is floored at 0.5 so the ratio stays finite,
        /// and the result is clamped to 1..3.
        /// </summary>
        public static float BigScale
        {
            get { return Mathf.Clamp(BigRadius.Value / Mathf.Max(0.5f, Radius.Value), 1f, 3f); }
        }

        /// <summary>
        /// Builds the three look prefabs into s_looks at their enum indices, then the storm lists
        /// and hit sounds, and logs which ones exist. A look whose build failed stays null, and
        /// later code skips it.
        /// </summary>
        public static void Register()
        {
            s_looks[(int)MjolnirImpactLook.RockBurst] = Effects.BuildEffect(RockBurstPrefab, SledgeHit, BuildRockBurst);
            s_looks[(int)MjolnirImpactLook.ShockRing] = Effects.BuildEffect(ShockRingPrefab, SledgeHit, BuildShockRing);
            s_looks[(int)MjolnirImpactLook.LightningBurst] = Effects.BuildEffect(LightningBurstPrefab, LightningHit, BuildLightningBurst);
            // Read once here, so the L4 storm keeps the scale the radii had at registration.
            float big = BigScale;
            s_stormFx = Fx(Effects.BuildEffect(StormFxPrefab, StormBase, b => BuildStormArcs(b, 1f)));
            s_stormFxL4 = Fx(Effects.BuildEffect(StormFxL4Prefab, StormBase, b => BuildStormArcs(b, big)));
            // The log below reads m_effectPrefabs from this result without a null check.
            s_hitSounds = Effects.With(null, HitSounds);
            Jotunn.Logger.LogInfo(
                "Mjolnir shockwave looks: " + string.Format("rocks={0} ring={1} lightning={2} ",
                s_looks[(int)MjolnirImpactLook.RockBurst] != null,
                s_looks[(int)MjolnirImpactLook.ShockRing] != null,
                s_looks[(int)MjolnirImpactLook.LightningBurst] != null) +
                string.Format("storm={0} storm L4={1} hit sounds={2}",
                    s_stormFx != null, s_stormFxL4 != null, s_hitSounds.m_effectPrefabs.Length));
        }

        /// <summary>
        /// Rock look: the rock chunks resized and their bursts scaled. If the child is missing, a
        /// warning is logged and the look is built without rocks. Every light is recoloured warm.
        /// </summary>
        private static void BuildRockBurst(GameObject go)
        {
            Effects.Crisp(go, 1f, 6f, 1f);
            ParticleSystem rocks = Child<ParticleSystem>(go, SledgeRocks);
            if (rocks)
            {
                Effects.ScaleStart(rocks, RockSize, RockSpeed);
                Effects.ScaleBursts(rocks, RockCount);
            }
            else
            {
                Jotunn.Logger.LogWarning(RockBurstPrefab + ": " + SledgeHit + " has no " + SledgeRocks + "; no rock chunks");
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.color = WarmLight;
            }
        }

        /// <summary>
        /// Ring look built from the same sledge impact. Without the waves child it stays a
        /// recoloured flash and returns early.
        /// </summary>
        private static void BuildShockRing(GameObject go)
        {
            // The rock chunks cut out, the waves child recoloured a glowing blue that
            // ripples out RingRipples times.
            Effects.RemoveChildren(go, SledgeRocks);
            Effects.Crisp(go, 1f, 6f, 1f);
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.color = RingTint;
            }
            ParticleSystem waves = Child<ParticleSystem>(go, SledgeRing);
            if (!waves)
            {
                Jotunn.Logger.LogWarning(ShockRingPrefab + ": " + SledgeHit + " has no " + SledgeRing + "; a plain flash");
                return;
            }
            ParticleSystem.MainModule main = waves.main;
            main.startColor = RingTint;
            ParticleSystem.EmissionModule burst = waves.emission;
            // Replaces all existing bursts with one that fires at time 0 and repeats RingRipples
            // times, RippleGap apart.
            burst.SetBursts(new[] { new ParticleSystem.Burst(0f, new ParticleSystem.MinMaxCurve(1f), RingRipples, RippleGap) });
            // A copy of the ring's shared material with emission on, so the ring glows.
            var r = waves.GetComponent<ParticleSystemRenderer>();
            // Leaves the default material if the renderer or its first material is missing.
            Material[] mats = r ? r.sharedMaterials : null;
            if (mats == null || mats.Length == 0 || !mats[0]) return;
            // Works on a copy, so the material of the source effect is left unchanged.
            var m = new Material(mats[0]) { name = "OLY_" + mats[0].name + "_shockring" };
            m.EnableKeyword("_EMISSION");
            m.SetFloat("_EmissionEnabled", 1f);
            m.SetColor("_EmissionColor", RingGlow);
            mats[0] = m;
            // sharedMaterials hands back an array copy, so assigning the array back is what puts
            // the new material on the renderer.
            r.sharedMaterials = mats;
        }

        /// <summary>
        /// Lightning look: the root's own particles and renderer switched off, then the effect
        /// scaled by LightningScale. Every light is widened and brightened, and each flicker is
        /// shortened to LightningLightTtl.
        /// </summary>
        private static void BuildLightningBurst(GameObject go)
        {
            RootOff(go);
            Effects.Crisp(go, LightningScale, 8f, 2f);
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.range = 8f;
                l.intensity = 3f;
            }
            foreach (LightFlicker f in go.GetComponentsInChildren<LightFlicker>(true))
            {
                f.m_ttl = LightningLightTtl;
            }
            // At chest height: every child lifted above the ground.
            foreach (Transform c in go.transform)
            {
                // Only direct children move; their own children follow through the hierarchy.
                c.localPosition += Vector3.up * ChestLift;
            }
        }

        /// <summary>
        /// Storm arc prefab: the root switched off, the effect scaled by scale, and StormBase set
        /// to start at once. The base storm uses scale 1 and the L4 storm uses BigScale.
        /// </summary>
        private static void BuildStormArcs(GameObject go, float scale)
        {
            RootOff(go);
            Effects.Crisp(go, scale, 8f * scale, 1f);
            Effects.StartAtOnce(go, true, StormBase);
        }

        // Root off: the root's own particle system and renderer switched off; no-op where there is none.
        private static void RootOff(GameObject go)
        {
            var root = go.GetComponent<ParticleSystem>();
            if (!root) return;
            // The emission module is a handle onto the particle system, so setting enabled on this
            // local copy takes effect.
            ParticleSystem.EmissionModule noBurst = root.emission;
            noBurst.enabled = false;
            var rr = go.GetComponent<ParticleSystemRenderer>();
            if (rr) rr.enabled = false;
        }

        /// <summary>
        /// Finds a child by path relative to go. It returns null when the child is missing or has
        /// no T.
        /// </summary>
        private static T Child<T>(GameObject go, string path) where T : Component
        {
            Transform t = go.transform.Find(path);
            return t ? t.GetComponent<T>() : null;
        }

        // The prefab of a look, or null if it could not be built.
        internal static GameObject LookPrefab(MjolnirImpactLook look)
        {
            int i = (int)look;
            // Indices outside s_looks give null instead of throwing.
            return i >= 0 && i < s_looks.Length ? s_looks[i] : null;
        }

        // Spawns a look's effect at the impact, with the thud and the storm wind.
        internal static bool Show(MjolnirImpactLook look, Vector3 at, Quaternion rot)
        {
            // Also usable apart from an attack: it returns false, spawning nothing, when the look
            // was not built.
            GameObject prefab = LookPrefab(look);
            if (!prefab) return false;
            Vector3 where = at + Vector3.up * ImpactHeight;
            UnityEngine.Object.Instantiate(prefab, where, rot);
            // The thud is skipped if Effects.SelfCleaning returns nothing for it.
            GameObject sound = Effects.SelfCleaning(Thud);
            if (sound)
            {
                UnityEngine.Object.Instantiate(sound, where, rot);
            }
            // The wind uses the non-big form and carries no owner id, unlike the one in Execute.
            StormWind.Slam(where, false, ZDOID.None);
            return true;
        }

        /// <summary>
        /// Clones the source attack and reshapes it for the Shockwave. It returns null for a null
        /// source. Damage and force multipliers are set to 1 here; Execute passes the shockwave
        /// damage, stagger and knockback into each hit.
        /// </summary>
        public static Attack CreateAttack(Attack source)
        {
            if (source == null) return null;
            Attack a = Effects.CloneAttack(source);
            // Without the override the attack gets type None, and a warning is logged.
            a.m_attackType = AreaAttackOverride.Installed ? Attack.AttackType.Area : Attack.AttackType.None;
            if (!AreaAttackOverride.Installed)
            {
                Jotunn.Logger.LogWarning("Mjolnir: the area-attack override is not installed; the Shockwave deals no damage");
            }
            // Blank or whitespace-only names fall back to DefaultAnimation, as does a missing
            // binding.
            string name = Animation != null ? Animation.Value?.Trim() : null;
            a.m_attackAnimation = string.IsNullOrEmpty(name) ? DefaultAnimation : name;
            // No chain and no random pick, so the one configured animation is always played.
            a.m_attackChainLevels = 0;
            a.m_attackRandomAnimations = 0;
            a.m_attackRange = ImpactRange;
            a.m_attackHeight = ImpactHeight;
            a.m_attackOffset = 0f;
            // The base radius goes into the clone; Execute sizes its sphere per quality through
            // ShockRadius.
            a.m_attackRayWidth = Radius.Value;
            a.m_attackRayWidthCharExtra = 0f;
            a.m_attackHeightChar1 = a.m_attackHeightChar2 = 0f;
            a.m_attackStamina = Stamina.Value;
            a.m_damageMultiplier = 1f;
            a.m_forceMultiplier = 1f;
            a.m_staggerMultiplier = StaggerMult.Value;
            a.m_hitTerrain = true;
            a.m_pickaxeSpecial = false;
            a.m_spawnOnHit = null;
            a.m_spawnOnHitChance = 0f;
            a.m_spawnOnTrigger = null;
            a.m_snowShovel = false;
            // The thud is added to the source's trigger effects, then one entry for each built
            // look.
            a.m_triggerEffect = WithLooks(Effects.With(a.m_triggerEffect, Thud));
            return a;
        }

        // Every look prefab is an entry of the attack's trigger list, all but the
        // active one disabled. Switching the look switches the entries' flags in place.
        private static EffectList WithLooks(EffectList list)
        {
            // The existing trigger entries come first, and the look entries are appended after
            // them.
            var entries = new List<EffectList.EffectData>();
            if (list?.m_effectPrefabs != null)
            {
                entries.AddRange(list.m_effectPrefabs);
            }
            for (int i = 0; i < s_looks.Length; i++)
            {
                // Each call rebuilds s_lookEntries, so ApplyLook switches the entries of the list
                // built most recently.
                s_lookEntries[i] = null;
                if (!s_looks[i]) continue;
                s_lookEntries[i] = new EffectList.EffectData { m_prefab = s_looks[i], m_enabled = false };
                entries.Add(s_lookEntries[i]);
            }
            var list2 = new EffectList { m_effectPrefabs = entries.ToArray() };
            // Sets the new entries to the current choice before the list is returned.
            ApplyLook();
            return list2;
        }

        /// <summary>
        /// Enables exactly one look entry and disables the others. It does nothing while no look
        /// entries exist.
        /// </summary>
        private static void ApplyLook()
        {
            bool any = Array.Exists(s_lookEntries, e => e != null);
            if (!any) return;
            // The chosen look; if it was not built, ShockRing, then RockBurst, then LightningBurst.
            int want = ImpactLook != null ? (int)ImpactLook.Value : (int)MjolnirImpactLook.ShockRing;
            int on = want;
            // Falls back when the chosen index is out of range or its look was not built. Since at
            // least one entry exists, one of the three fallbacks is found.
            if (on < 0 || on >= s_lookEntries.Length || s_lookEntries[on] == null)
            {
                on = -1;
                foreach (MjolnirImpactLook l in new[]
                    { MjolnirImpactLook.ShockRing, MjolnirImpactLook.RockBurst, MjolnirImpactLook.LightningBurst })
                {
                    if (s_lookEntries[(int)l] != null) { on = (int)l; break; }
                }
            }
            for (int i = 0; i < s_lookEntries.Length; i++)
            {
                if (s_lookEntries[i] != null)
                {
                    s_lookEntries[i].m_enabled = i == on;
                }
            }
            // Logs only when the enabled look changes. The start value of -2 matches no index, so
            // the first call always logs.
            if (on == s_shownLook) return;
            s_shownLook = on;
            Jotunn.Logger.LogInfo("Mjolnir Shockwave impact look: " + (MjolnirImpactLook)on +
                (on != want ? " (" + (MjolnirImpactLook)want + " could not be built)" : ""));
        }

        private static readonly GameObject[] s_looks = new GameObject[3];
        private static readonly EffectList.EffectData[] s_lookEntries = new EffectList.EffectData[3];
        /// <summary>
        /// Index of the look last logged as enabled; starts at -2.
        /// </summary>
        private static int s_shownLook = -2;

        /// <summary>
        /// Scratch lists reused by every Execute. Targeting.InSphere fills s_chars and s_cols, and
        /// s_boltTargets gathers the enemies for bolts.
        /// </summary>
        private static readonly List<Character> s_chars = new List<Character>();
        private static readonly List<Collider> s_cols = new List<Collider>();
        private static readonly List<Character> s_boltTargets = new List<Character>();
        /// <summary>
        /// Names of Safe steps that have already logged a failure.
        /// </summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        /// <summary>
        /// Runs one Shockwave. It hits every character the sphere query returns and finishes the
        /// attack with the hit count and mean hit point. Then, if enabled and with enemies hit, it
        /// queues sky bolts on them. Nothing happens for a null attack, missing player, or item
        /// without shared data.
        /// </summary>
        public static void Execute(Attack a, Player p, ItemDrop.ItemData w)
        {
            if (a == null || !p || w?.m_shared == null) return;
            int q = Quality.Of(w);
            ItemDrop.ItemData.SharedData d = w.m_shared;
            Vector3 centre = AreaAttackOverride.Centre(a, p);
            float radius = ShockRadius(q);
            // The sphere and trigger use the quality radius; the cloned attack's own width is not
            // used here.
            AreaAttackOverride.Sphere(a, centre, radius);
            AreaAttackOverride.PlayTrigger(a, p, centre);
            bool big = OlympianArsenal.Weapons.Mjolnir.BiggerShockwave.At(q);
            // A failure of the wind is logged once and does not stop the hits below.
            Safe("wind", () => StormWind.Slam(centre, big, p.GetZDOID()));
            // The negated ThroughWalls setting is passed in; n is how many entries of s_chars to
            // use.
            int n = Targeting.InSphere(p, centre, radius, s_chars, s_cols, true, !ThroughWalls.Value);
            float force = p.GetRandomSkillFactor(d.m_skillType);
            float damage = ShockDamage(q);
            float stagger = ShockStagger(q);
            float knockback = ShockKnockback(q);
            float adren = 0f;
            Vector3 sum = Vector3.zero;
            int count = 0;
            s_boltTargets.Clear();
            for (int i = 0; i < n; i++)
            {
                Character c = s_chars[i];
                if (!c) continue;
                // s_cols can be shorter than s_chars, in which case null is passed for the
                // collider.
                HitData hit = HitBuilder.Area(a, p, w, c, i < s_cols.Count ? s_cols[i] : null, centre, force, damage, stagger);
                // Scales the push that HitBuilder set by the shockwave knockback, e.g. 2, or 2.5
                // with Stronger shockwave.
                hit.m_pushForce *= knockback;
                c.Damage(hit);
                ++count;
                sum += hit.m_point;
                if (BaseAI.IsEnemy(p, c))
                {
                    // The highest adrenaline multiplier among the enemies hit goes to Finish.
                    adren = Mathf.Max(adren, c.m_enemyAdrenalineMultiplier);
                    // Bolts only on creatures, and on animals only with BoltsOnWildlife.
                    if (!c.IsPlayer() && (BoltsOnWildlife.Value || !(c.GetBaseAI() is AnimalAI)))
                    {
                        s_boltTargets.Add(c);
                    }
                }
            }
            // Emptied so the next use starts clean and no characters stay referenced.
            s_chars.Clear();
            s_cols.Clear();
            // Without hits the centre stands in for the mean hit point.
            AreaAttackOverride.Finish(a, p, w, count, count > 0 ? sum / count : centre, adren, false);
            // One of the hit sounds per shockwave that hit something.
            if (count > 0)
            {
                s_hitSounds?.Create(sum / count, Quaternion.identity, null, 1f, -1, p.GetZDOID());
            }
            // No bolts when they are switched off, no enemy qualified, or the player is in an
            // interior. The list is emptied on this path too.
            if (!SkyBolts.Value || s_boltTargets.Count == 0 || p.InInterior()) { s_boltTargets.Clear(); return; }
            int cap = BoltCap(q);
            // PlanBolts sorts s_boltTargets in place and returns a new list, so clearing the
            // scratch list next leaves the targets intact.
            List<Character> targets = PlanBolts(centre, cap, BoltsPerEnemy(q));
            s_boltTargets.Clear();
            // The L4 storm only with Bigger shockwave and when it was built; otherwise the base
            // storm, which may also be null.
            EffectList storm = big && s_stormFxL4 != null ? s_stormFxL4 : s_stormFx;
            if (storm != null)
            {
                storm.Create(centre, Quaternion.identity, null, 1f, -1, p.GetZDOID());
            }
            float lightning = BoltLightning(q);
            float delay = Mathf.Max(0f, BoltDelay.Value);
            float step = Mathf.Max(0f, BoltInterval.Value);
            bool needSky = BoltsNeedSky.Value;
            bool clap = ThunderClap.Value;
            // Bolt i fires delay + step × i seconds after the hit; with 0.08 and 0.1 that is 0.08,
            // 0.18, 0.28. target and first are declared inside the loop, so each callback keeps
            // its own.
            for (int i = 0; i < targets.Count; ++i)
            {
                Character target = targets[i];
                bool first = i == 0;
                ArsenalQueue.Add(() =>
                {
                    // Checked when the bolt fires: a player or target that is gone or dead by then
                    // gets no bolt.
                    if (!p || p.IsDead() || !target || target.IsDead()) return;
                    // Only the first bolt of the plan can carry the thunder clap.
                    SkyBolt.Strike(p, w, target, lightning, needSky, first && clap);
                }, delay + step * i);
            }
        }

        /// <summary>
        /// Runs a step and catches any exception. HashSet.Add returns false for a name already
        /// seen, so each named step logs its first failure only.
        /// </summary>
        private static void Safe(string what, Action step)
        {
            try { step(); }
            catch (Exception e)
            {
                if (s_warned.Add(what))
                {
                    Jotunn.Logger.LogWarning("Mjolnir shockwave: " + what + " failed: " + e);
                }
            }
        }

        // The enemies around a shock, nearest first, taking turns: up to perEnemy
        // bolts each, no more than the cap in all.
        private static List<Character> PlanBolts(Vector3 centre, int cap, int perEnemy)
        {
            s_boltTargets.Sort((a, b) =>
                (a.transform.position - centre).sqrMagnitude.CompareTo(
                    (b.transform.position - centre).sqrMagnitude));
            var spread = new List<Character>();
            for (int round = 0; round < perEnemy && spread.Count < cap; ++round)
            {
                foreach (Character c in s_boltTargets)
                {
                    if (spread.Count >= cap) break;
                    spread.Add(c);
                }
            }
            return spread;
        }

        /// <summary>
        /// Wraps a built prefab in a one-entry, enabled effect list. A missing prefab gives null,
        /// which callers check before creating.
        /// </summary>
        private static EffectList Fx(GameObject prefab)
        {
            if (!prefab) return null;
            var list = new EffectList();
            list.m_effectPrefabs = new[] {
                new EffectList.EffectData { m_prefab = prefab, m_enabled = true }
            };
            return list;
        }
    }
}
