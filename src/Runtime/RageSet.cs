/*
 * Holds the Rage armor set's runtime pieces. RageSettings binds the config entries and turns a set
 * level into concrete numbers by interpolating between a level-1 value and a level-4 value.
 * SE_OLY_Rage is the timed buff that applies those numbers through the stat system and its own
 * damage-taken cut. SE_OLY_RageSet is the worn set effect: it re-reads the worn set level twice a
 * second, passes hits taken and parries to RageMeter, and builds the level ladder in its tooltip.
 * Both effects log each kind of failure once through WarnOnce. SheathPose solves local transforms
 * for items hung on the back bones.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using OlympianArsenal.Armor;

namespace OlympianArsenal.Runtime
{
    /// <summary>The Rage set's numbers and switches.</summary>
    internal static class RageSettings
    {
        /// <summary>
        /// Every synced Rage entry is bound under this section. The bar and visual options use the
        /// "Rage Armor" section instead.
        /// </summary>
        public const string Section = "Rage Armor - Spartan Rage";

        /// <summary>
        /// All of these stay null until BindConfig runs. The getters below then fall back to the
        /// same defaults that BindConfig uses.
        /// </summary>
        private static ConfigEntry<bool> _on, _deathEmpties;
        private static ConfigEntry<float> _perHit, _perFifth, _maxPerHit, _maxPerSecond,
            _perTaken, _maxPerTaken, _perParry, _minStart, _bleed,
            _timeL1, _timeMax, _damageL1, _damageMax, _cutL1, _cutMax, _staggerL1,
            _healAtUnlock, _healMax, _healsPerSecond, _roarRadius, _roarRadiusMax;
        /// <summary>
        /// Each unlock pairs an on/off entry with a level entry; SetUnlock binds both.
        /// </summary>
        internal static Unlock StaggerImmune, HealOnHit, Roar;

        internal static ConfigEntry<bool> ShowBar;
        internal static ConfigEntry<float> BarHeight, GlowStrength;
        internal static ConfigEntry<string> RoarSound;
        internal static ConfigEntry<bool> CloakCloth;

        /// <summary>
        /// These are the English texts for the "$"-prefixed tokens used by the effects.
        /// se_oly_rage_now carries a {0} that Ladder replaces with a roman numeral.
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "se_oly_rageset", "Spartan Rage" },
            { "se_oly_rageset_tooltip", "Fill the bar by fighting, then press the set ability key." },
            { "se_oly_rage", "Spartan Rage!" },
            { "se_oly_rage_tooltip", "Your rage burns: more damage dealt, less damage taken." },
            { "se_oly_rage_time", "A full bar lasts" },
            { "se_oly_rage_damage", "Damage dealt" },
            { "se_oly_rage_cut", "Damage taken" },
            { "se_oly_rage_stagger", "Stagger build-up" },
            { "se_oly_rage_heal", "Health per hit (of max)" },
            { "se_oly_rage_roar", "Roar on a full bar (radius)" },
            { "se_oly_rage_now", "You wear level {0} (lowest piece)" },
            { "se_oly_rage_held", "Held at level 1: the cross-biome upgrade costs are not in use (see the log)." },
            { "se_oly_rage_off", "Spartan Rage is switched off on this server." },
            { "oly_rage_needhalf", "Spartan Rage needs half a bar" },
            { "oly_rage_needfmt", "Spartan Rage needs {0} of 100" },
            { "oly_rage_hud", "RAGE" },
        };

        /// <summary>
        /// Must run before any getter can reflect the user's config. Until then, every value is its
        /// hard-coded default.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            _on = Cfg.Synced(cfg, Section, "Spartan Rage", true,
                "The Rage armor's set bonus (cuirass, greaves, helm and pelt worn together): fighting fills "
              + "the Rage bar, and the armor ability key turns it into a few seconds of more damage dealt "
              + "and less damage taken. Off: the set is plain armor.", null, false);
            _perHit = Cfg.Synced(cfg, Section, "Points per hit", 1f,
                "Rage points for each hit you land on a creature (any weapon, arrows, throws, specials). "
              + "Players, tamed animals, trees, rocks and buildings never count. The bar holds 100.",
                new AcceptableValueRange<float>(0f, 10f), false);
            _perFifth = Cfg.Synced(cfg, Section, "Points per fifth of health", 1f,
                "Extra points per hit for each fifth of the creature's max health the hit takes "
              + "(a hit for 15% of a Fuling's health: 1 + 0.75).",
                new AcceptableValueRange<float>(0f, 10f), false);
            _maxPerHit = Cfg.Synced(cfg, Section, "Max points per hit", 3f,
                "At most this many points from one hit.", new AcceptableValueRange<float>(0f, 20f), false);
            _maxPerSecond = Cfg.Synced(cfg, Section, "Max points per second from hits", 5f,
                "At most this many points a second from your hits, so crowds, area attacks and other "
              + "mods' bonus hits can't fill the bar in one swing.", new AcceptableValueRange<float>(0f, 50f), false);
            _perTaken = Cfg.Synced(cfg, Section, "Points per 2.5% of health lost", 1f,
                "Points when a creature hurts you: this many per 2.5% of your max health lost after armor "
              + "(150 max health, a 30-damage hit: 8). Falls, drowning and players don't count.",
                new AcceptableValueRange<float>(0f, 10f), false);
            _maxPerTaken = Cfg.Synced(cfg, Section, "Max points per hit taken", 10f,
                "At most this many points from one hit you take.", new AcceptableValueRange<float>(0f, 50f), false);
            _perParry = Cfg.Synced(cfg, Section, "Points per parry", 4f,
                "Points for each clean parry.", new AcceptableValueRange<float>(0f, 25f), false);
            _minStart = Cfg.Synced(cfg, Section, "Minimum to start", 50f,
                "Spartan Rage starts only with at least this many points (50 = half a bar). It then burns "
              + "the bar down: half a bar lasts half as long as a full one.",
                new AcceptableValueRange<float>(10f, 100f), false);
            _deathEmpties = Cfg.Synced(cfg, Section, "Death empties the bar", true,
                "When you die, Spartan Rage ends and the bar empties. Off: a part-filled bar waits for you.", null, false);
            _bleed = Cfg.Synced(cfg, Section, "Bleed out of combat", 0f,
                "0 = off: the bar keeps between fights and sessions. Above 0: after 20 seconds without "
              + "a new point, the bar loses this many points a second.",
                new AcceptableValueRange<float>(0f, 10f), false);
            _timeL1 = Cfg.Synced(cfg, Section, "Full-bar time at level 1", 10f,
                "Seconds a full bar of Spartan Rage lasts at set level 1.",
                new AcceptableValueRange<float>(2f, 60f), false);
            _timeMax = Cfg.Synced(cfg, Section, "Full-bar time at max level", 16f,
                "Seconds a full bar lasts at set level 4. Levels 2 and 3 lie in between.",
                new AcceptableValueRange<float>(2f, 60f), false);
            _damageL1 = Cfg.Synced(cfg, Section, "Damage bonus at level 1", 0.15f,
                "Extra damage of every hit you make while Spartan Rage burns, at set level 1 (0.15 = +15%).",
                new AcceptableValueRange<float>(0f, 2f), false);
            _damageMax = Cfg.Synced(cfg, Section, "Damage bonus at max level", 0.30f,
                "The same at set level 4 (0.30 = +30%). Levels 2 and 3 lie in between.",
                new AcceptableValueRange<float>(0f, 2f), false);
            _cutL1 = Cfg.Synced(cfg, Section, "Damage taken cut at level 1", 0.10f,
                "Less damage taken while Spartan Rage burns, at set level 1 (0.10 = 10% less), before blocking and armor.",
                new AcceptableValueRange<float>(0f, 0.9f), false);
            _cutMax = Cfg.Synced(cfg, Section, "Damage taken cut at max level", 0.25f,
                "The same at set level 4. Levels 2 and 3 lie in between.",
                new AcceptableValueRange<float>(0f, 0.9f), false);
            _staggerL1 = Cfg.Synced(cfg, Section, "Stagger build-up at level 1", 0.50f,
                "How much stagger hits build up while Spartan Rage burns, at set level 1 (0.5 = half). "
              + "It falls to none at the \"Stagger immune\" unlock level. A hit that always staggers still does.",
                new AcceptableValueRange<float>(0f, 1f), false);
            // Stagger immune and Roar both default to unlock level 3, and Heal on hit defaults to
            // level 2.
            StaggerImmune = SetUnlock(cfg, Section, "Stagger immune", 3,
                "Set level unlock: while Spartan Rage burns, hits build up no stagger at all.");
            HealOnHit = SetUnlock(cfg, Section, "Heal on hit", 2,
                "Set level unlock: while Spartan Rage burns, each hit on a creature gives back a share of your max health.");
            // Heal interpolates from this value at the unlock level up to the max-level value; see
            // Heal(int).
            _healAtUnlock = Cfg.Synced(cfg, Section, "Heal at unlock level", 0.01f,
                "Health per hit at the unlock level, as a share of your max health (0.01 = 1%).",
                new AcceptableValueRange<float>(0f, 0.2f), false);
            _healMax = Cfg.Synced(cfg, Section, "Heal at max level", 0.02f,
                "Health per hit at set level 4 (0.02 = 2%). The levels between lie in between.",
                new AcceptableValueRange<float>(0f, 0.2f), false);
            _healsPerSecond = Cfg.Synced(cfg, Section, "Max heals per second", 4f,
                "At most this many heals a second.", new AcceptableValueRange<float>(0f, 20f), false);
            Roar = SetUnlock(cfg, Section, "Roar", 3,
                "Set level unlock: starting Spartan Rage from a FULL bar lets out a roar that staggers the "
              + "creatures around you (no damage; bosses and players are never touched).");
            _roarRadius = Cfg.Synced(cfg, Section, "Roar radius", 6f,
                "The roar's reach in metres, from its unlock level.", new AcceptableValueRange<float>(1f, 20f), false);
            _roarRadiusMax = Cfg.Synced(cfg, Section, "Roar radius at max level", 8f,
                "The roar's reach at set level 4.", new AcceptableValueRange<float>(1f, 20f), false);

            ShowBar = Cfg.Local(cfg, "Rage Armor", "Show the Rage bar", true,
                "A slim Rage bar just above the game's adrenaline bar, while you wear the full set and it holds points.", null);
            BarHeight = Cfg.Local(cfg, "Rage Armor", "Rage bar height above the adrenaline bar", 35f,
                "How far above the game's adrenaline bar the Rage bar sits (screen units).", new AcceptableValueRange<float>(0f, 300f));
            GlowStrength = Cfg.Local(cfg, "Rage Armor", "Rune glow strength", 1f,
                "How bright the armor's runes burn as the bar fills (0 = never glow, 1 = as designed, 2 = brighter). Only on your screen.",
                new AcceptableValueRange<float>(0f, 2f));
            RoarSound = Cfg.Advanced(cfg, "Rage Armor", "Roar sound", "sfx_goblinbrute_taunt",
                "The game's sound effect played with the roar (a prefab name; empty = none). Other players hear the default sound; "
              + "a different one may play on your screen only.", null);
            // Cfg.Removed is called for the "Cloak cloth" key of the "31 Black Bear Armor"
            // section.
            Cfg.Removed(cfg, "31 Black Bear Armor", new string[] { "Cloak cloth" });
        }

        /// <summary>
        /// Binds two synced entries per unlock: "&lt;name&gt;" for the switch and "&lt;name&gt;
        /// unlock level" (range 1 to 4). The default level goes through Quality.Clamp first.
        /// </summary>
        private static Unlock SetUnlock(ConfigFile cfg, string section, string name, int level, string what)
        {
            return new Unlock
            {
                On = Cfg.Synced(cfg, section, name, true,
                    what + " (The set's level is its lowest piece's level.)", null, false),
                Level = Cfg.Synced(cfg, section, name + " unlock level", Quality.Clamp(level),
                    "Set level (your lowest worn Rage armor piece's level) from which "
                                         + name + " is unlocked.", new AcceptableValueRange<int>(1, 4), false),
            };
        }

        /// <summary>
        /// Returns the default when BindConfig has not run yet, so settings can be read safely at
        /// any time.
        /// </summary>
        private static float V(ConfigEntry<float> e, float def) { return e == null ? def : e.Value; }

        /// <summary>0 at level 1 .. 1 at 4: levels 2 and 3 lie in between.</summary>
        private static float LevelT(int level) { return Mathf.Clamp01((Quality.Clamp(level) - 1) / 3f); }

        /// <summary>
        /// On and DeathEmpties count as switched on while their entries are unbound.
        /// </summary>
        public static bool On { get { return _on == null || _on.Value; } }
        public static bool DeathEmpties { get { return _deathEmpties == null || _deathEmpties.Value; } }
        public static float PerHit { get { return V(_perHit, 1f); } }
        public static float PerFifth { get { return V(_perFifth, 1f); } }
        public static float MaxPerHit { get { return V(_maxPerHit, 3f); } }
        public static float MaxPerSecond { get { return V(_maxPerSecond, 5f); } }
        public static float PerTaken { get { return V(_perTaken, 1f); } }
        public static float MaxPerTaken { get { return V(_maxPerTaken, 10f); } }
        public static float PerParry { get { return V(_perParry, 4f); } }
        /// <summary>
        /// Re-clamps to the same 10 to 100 range as the config entry. The two lines below keep
        /// Bleed and HealsPerSecond non-negative.
        /// </summary>
        public static float MinStart { get { return Mathf.Clamp(V(_minStart, 50f), 10f, 100f); } }
        public static float Bleed { get { return Mathf.Max(0f, V(_bleed, 0f)); } }
        public static float HealsPerSecond { get { return Mathf.Max(0f, V(_healsPerSecond, 4f)); } }

        /// <summary>Seconds a full bar lasts at this level.</summary>
        public static float FullTime(int level)
        { return Mathf.Max(1f, Mathf.Lerp(V(_timeL1, 10f), V(_timeMax, 16f), LevelT(level))); }

        /// <summary>Bonus damage fraction at this level (0.15 = +15%), for the tooltip.</summary>
        public static float Damage(int level)
        { return Mathf.Max(0f, Mathf.Lerp(V(_damageL1, 0.15f), V(_damageMax, 0.30f), LevelT(level))); }

        /// <summary>Damage taken cut fraction at this level (0.1 = 10% less), for the tooltip.</summary>
        public static float Cut(int level)
        { return Mathf.Clamp(Mathf.Lerp(V(_cutL1, 0.1f), V(_cutMax, 0.25f), LevelT(level)), 0f, 0.9f); }

        /// <summary>The stagger build-up of hits during Spartan Rage at this level: level 1's share, falling
        /// to none at the "Stagger immune" unlock level (levels in between lie in between).</summary>
        public static float StaggerBuild(int level)
        {
            // Example with the defaults (0.5 at level 1, immune at level 3): level 1 gives 0.5 ×
            // (1 − 0/2) = 0.5, level 2 gives 0.5 × (1 − 1/2) = 0.25, and level 3 or 4 gives 0.
            float full = Mathf.Clamp01(V(_staggerL1, 0.5f));
            int set = Quality.Clamp(level);
            // With the immunity unlock switched off, every level keeps the full level-1 share.
            if (StaggerImmune == null || !StaggerImmune.On.Value) return full;
            int need = Quality.Clamp(StaggerImmune.Level.Value);
            if (set >= need) return 0f;
            // need ≤ 1 is also caught by the line above, since any set level is at least the
            // unlock level then. The guard still keeps the division away from zero.
            return need <= 1 ? 0f : full * (1f - (set - 1f) / (need - 1f));
        }

        /// <summary>Health share healed per hit during Spartan Rage at this level: the unlock value at the
        /// unlock level, up to the max value at level 4; 0 without the unlock.</summary>
        public static float Heal(int level)
        {
            // The unlock's At(level) decides whether the level has healing at all; below it the
            // result is 0.
            if (HealOnHit == null || !HealOnHit.At(level)) return 0f;
            int set = Quality.Clamp(level);
            int from = Quality.Clamp(HealOnHit.Level.Value);
            // t runs from 0 at the unlock level to 1 at level 4. With the unlock at 2 and the
            // defaults 0.01 and 0.02, level 3 gives t = 0.5 and heals 0.015. An unlock at level 4
            // uses the unlock value directly.
            float t = from >= 4 ? 0f : Mathf.Clamp01((set - from) / (float)(4 - from));
            return Mathf.Clamp(Mathf.Lerp(V(_healAtUnlock, 0.01f), V(_healMax, 0.02f), t), 0f, 0.2f);
        }

        /// <summary>Roar reach at this level: the unlock radius below level 4, the max-level
        /// radius at 4; 0 without the unlock.</summary>
        public static float RoarRadius(int level)
        {
            if (Roar == null || !Roar.At(level)) return 0f;
            // With the defaults, the roar reaches 6 m from its unlock level up to level 3 and 8 m
            // at level 4.
            return Quality.Clamp(level) >= 4 ? V(_roarRadiusMax, 8f) : V(_roarRadius, 6f);
        }
    }

    /// <summary>
    /// Spartan Rage, the buff while the bar burns: damage and stagger modifiers through the stat system,
    /// the damage taken cut in OnDamaged; its tooltip names the numbers.
    /// </summary>
    public class SE_OLY_Rage : SE_Stats
    {
        /// <summary>
        /// The stable hash of this name identifies the buff among the character's status effects.
        /// </summary>
        internal const string SEName = "SE_OLY_Rage";
        internal static readonly int Hash = SEName.GetStableHashCode();
        /// <summary>
        /// Starts at level 1 and is overwritten by Begin.
        /// </summary>
        private int m_rageLevel = 1;
        /// <summary>
        /// The damage-taken cut fraction set by Apply and used in OnDamaged; 0 applies no cut.
        /// </summary>
        private float m_cut;

        /// <summary>The level of the set whose burn this is.</summary>
        internal int RageLevel { get { return m_rageLevel; } }

        /// <summary>The template; Begin sets the level and the lapse.</summary>
        public static SE_OLY_Rage CreateTemplate(Sprite icon)
        {
            // The buff template is built in code rather than loaded as an asset.
            SE_OLY_Rage e = ScriptableObject.CreateInstance<SE_OLY_Rage>();
            e.name = SEName;
            e.m_name = "$se_oly_rage";
            e.m_tooltip = "$se_oly_rage_tooltip";
            e.m_icon = icon;
            e.m_ttl = 10f;                 // Begin sets the real lapse
            // Setting the attack skill to All lets m_damageModifier boost hits from every skill
            // type.
            e.m_modifyAttackSkill = Skills.SkillType.All;
            // DontUnloadUnusedAsset keeps Unity from unloading this runtime-made ScriptableObject
            // while nothing references it.
            e.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return e;
        }

        /// <summary>A fresh burn at this level, for exactly this long.</summary>
        internal void Begin(int level, float seconds)
        {
            // The lapse has a half-second floor. Resetting m_time restarts the countdown, so
            // calling Begin again gives a full fresh burn.
            m_rageLevel = Quality.Clamp(level);
            m_ttl = Mathf.Max(0.5f, seconds);
            m_time = 0f;
            // Apply must run after the level is set, because every number it writes comes from
            // m_rageLevel.
            Apply();
        }

        /// <summary>Stats and taken cut from the level.</summary>
        internal void Apply()
        {
            // Example at level 2 with the defaults: the damage modifier is 1.20 and the cut is
            // 0.15. The stagger modifier is −0.75, from a build-up of 0.25.
            m_modifyAttackSkill = Skills.SkillType.All;
            m_damageModifier = 1f + RageSettings.Damage(m_rageLevel);
            // This turns the build-up share into a negative modifier: a build-up of 0.5 gives
            // −0.5, and full immunity gives −1.
            m_staggerModifier = -(1f - RageSettings.StaggerBuild(m_rageLevel));
            m_cut = RageSettings.Cut(m_rageLevel);
        }

        /// <summary>
        /// The base handler runs first. The cut then scales the whole hit by (1 − cut), e.g. 0.85
        /// for a 15% cut.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            // A failure here is logged once and leaves the hit unchanged.
            try { if (hit != null && m_cut > 0f) hit.ApplyModifier(1f - m_cut); }
            catch (Exception e) { SE_OLY_RageSet.WarnOnce("the damage taken cut", e); }
        }

        public override string GetTooltipString()
        {
            // The base tooltip is kept separately so that any failure while appending falls back
            // to it unchanged.
            string baseTip = base.GetTooltipString();
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(baseTip);
                sb.Append('\n');
                // The damage line is read back from the applied modifier, e.g. 1.20 becomes
                // "+20%".
                sb.AppendFormat("{0}: <color=orange>{1}</color>\n", L("$se_oly_rage_damage"), Pct(m_damageModifier - 1f));
                sb.AppendFormat("{0}: <color=orange>{1}</color>\n", L("$se_oly_rage_cut"), Pct(-m_cut));
                float heal = RageSettings.Heal(m_rageLevel);
                // The heal line appears only when the buff's level has the heal unlock.
                if (heal > 0f) sb.AppendFormat("{0}: <color=orange>{1}%</color>\n", L("$se_oly_rage_heal"), (heal * 100f).ToString("0.#"));
                return sb.ToString().TrimEnd('\n');
            }
            catch (Exception e) { SE_OLY_RageSet.WarnOnce("the Rage tooltip", e); return baseTip; }
        }

        /// <summary>
        /// The three-part format puts a sign on non-zero values: 0.2 becomes "+20%", −0.15 becomes
        /// "−15%", and 0 becomes "0%".
        /// </summary>
        private static string Pct(float f) { return (f * 100f).ToString("+0;-0;0") + "%"; }
        private static string L(string token) { return LocalizationManager.Instance.TryTranslate(token); }
    }

    /// <summary>
    /// Spartan Rage's set-wide status effect, worn on the full set: shows the bar's fill on its icon,
    /// feeds hits taken and parries to the meter, and its tooltip shows the level ladder.
    /// </summary>
    public class SE_OLY_RageSet : SE_Stats
    {
        /// <summary>
        /// LocalWearerLevel finds the worn instance through this hash.
        /// </summary>
        internal const string SEName = "SE_OLY_RageSet";
        internal static readonly int Hash = SEName.GetStableHashCode();
        /// <summary>
        /// The worn set level is re-read at most every half second, not every frame.
        /// </summary>
        private const float RefreshEvery = 0.5f;
        /// <summary>
        /// These are the ladder colours: reached levels are orange, and higher levels are grey.
        /// </summary>
        private const string Reached = "orange", Later = "#8a8a8a";

        /// <summary>
        /// The set level shown by the ladder. Refresh sets it for a worn instance, and SetLevel
        /// sets it for one with no character.
        /// </summary>
        private int m_level = 1;
        private float m_refreshTimer;

        internal int Level { get { return m_level; } }

        public static SE_OLY_RageSet CreateTemplate(Sprite icon)
        {
            SE_OLY_RageSet e = ScriptableObject.CreateInstance<SE_OLY_RageSet>();
            e.name = SEName;
            e.m_name = "$se_oly_rageset";
            e.m_tooltip = "$se_oly_rageset_tooltip";
            e.m_icon = icon;
            // A lapse of 0 keeps the effect on for as long as the set is worn.
            e.m_ttl = 0f;                   // worn
            e.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return e;
        }

        /// <summary>
        /// Clearing the handler first means Stop never unhooks a delegate left over from an earlier
        /// setup. Refresh runs straight away so the level is right before the first timer tick.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            m_refreshTimer = 0f;
            m_onDamagedHandler = null;
            Refresh();
            // Hits taken count for the local player only.
            try
            {
                // Other characters wearing the set never add points to this client's meter.
                if ((bool)character && character == Player.m_localPlayer)
                {
                    m_onDamagedHandler = OnDamagedFill;
                    character.m_onDamaged += m_onDamagedHandler;
                }
            }
            catch (Exception e) { WarnOnce("listening for hits taken", e); }
        }

        /// <summary>
        /// The stored delegate instance is removed before base.Stop so the character stops calling
        /// into an ended effect.
        /// </summary>
        public override void Stop()
        {
            try
            {
                if (m_onDamagedHandler != null && m_character)
                    m_character.m_onDamaged -= m_onDamagedHandler;
                m_onDamagedHandler = null;
            }
            catch (Exception e) { WarnOnce("unhooking hits taken", e); }
            base.Stop();
        }

        private System.Action<float, Character> m_onDamagedHandler;

        /// <summary>
        /// Example: with 0.016 s frames, Refresh runs on about every 32nd frame, after which the
        /// timer restarts from 0.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            m_refreshTimer += dt;
            if (m_refreshTimer < RefreshEvery) return;
            m_refreshTimer = 0f;
            Refresh();
        }

        /// <summary>
        /// Applies only to an instance with no character, such as a tooltip copy. A worn instance
        /// takes its level from Refresh instead. When RageArmor.HoldAtLevel1 is set, the level is
        /// forced to 1.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel <= 0 || m_character != null) return;
            m_level = RageArmor.HoldAtLevel1 ? 1 : Quality.Clamp(itemLevel);
        }

        // ----- Meter ---------------------------------------------------------

        private static readonly string[] s_percent = new string[101];
        /// <summary>
        /// Caches the string for each whole percent from 0 to 100 the first time it is asked for.
        /// Later calls return the same string without building a new one.
        /// </summary>
        private static string Percent(int v)
        {
            v = Mathf.Clamp(v, 0, 100);
            return s_percent[v] ?? (s_percent[v] = v + "%");
        }

        /// <summary>
        /// Shows only for the local player's own worn effect while Rage is on; otherwise the text
        /// is empty.
        /// </summary>
        public override string GetIconText()
        {
            try
            {
                if (m_character == null || m_character != Player.m_localPlayer || !RageSettings.On) return "";
                // The bar is floored, so 57.8 points show as "57%".
                return Percent(Mathf.FloorToInt(RageMeter.Bar));
            }
            catch (Exception e) { WarnOnce("the icon text", e); return ""; }
        }

        // Notes the frame in which a creature hit this bearer, so a timed block in that frame counts as a parry.
        private int m_creatureHitFrame = -1;

        /// <summary>
        /// Records the current frame only for hits from a creature that is neither a player nor
        /// tamed. Any other hit resets the mark to −1, so no parry can be credited for it.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            m_creatureHitFrame = attacker && !attacker.IsPlayer() && !attacker.IsTamed()
                ? Time.frameCount : -1;
        }

        /// <summary>
        /// Parry points are given only when this frame matches the recorded creature hit on the
        /// local player.
        /// </summary>
        public override void ModifyTimedBlockBonus(ref float timedBlockBonus)
        {
            base.ModifyTimedBlockBonus(ref timedBlockBonus);
            try
            {
                if (m_character && m_character == Player.m_localPlayer && m_creatureHitFrame == Time.frameCount)
                    RageMeter.OnParry();
            }
            catch (Exception e) { WarnOnce("the parry points", e); }
        }

        // Bond of the Bear: cheaper axe and spear attacks and throws.
        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            // The Bond of the Bear discount is applied through SpartanBond after the base stamina
            // change.
            base.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
            SpartanBond.AttackStamina(m_character as Humanoid, baseStaminaUse, ref staminaUse);
        }

        /// <summary>
        /// Subscribed to the character's damage event in Setup; a failure is logged once and the
        /// points are skipped.
        /// </summary>
        private void OnDamagedFill(float damage, Character attacker)
        {
            try { RageMeter.OnDamageTaken(m_character, damage, attacker); }
            catch (Exception e) { WarnOnce("the points for hits taken", e); }
        }

        // ----- Tooltip -------------------------------------------------------

        public override string GetTooltipString()
        {
            // Empty tooltip sections can leave runs of three or more newlines. These are squeezed
            // to double newlines until none are left, then the trailing newlines are trimmed.
            string baseTip = base.GetTooltipString();
            try { string tip = baseTip + Ladder(); while (tip.Contains("\n\n\n")) tip = tip.Replace("\n\n\n", "\n\n"); return tip.TrimEnd('\n'); }
            catch (Exception e) { WarnOnce("the tooltip", e); return baseTip; }
        }

        /// <summary>
        /// A missing Humanoid reads as level 1, and a failure reading the worn pieces also falls
        /// back to level 1.
        /// </summary>
        private void Refresh()
        {
            try { m_level = Quality.Clamp((object)(m_character as Humanoid) == null ? 1 : RageArmor.WornSetLevel(m_character as Humanoid)); }
            catch (Exception e) { m_level = 1; WarnOnce("reading the worn pieces' levels", e); }
        }
        /// <summary>
        /// Builds rows of "label: v1 / v2 / v3 / v4". Example at shown level 2 with the defaults:
        /// the full-bar time row reads "10 s / 12 s / 14 s / 16 s", with the first two values
        /// orange.
        /// </summary>
        private string Ladder()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // While the set is off, only the off notice is shown.
            if (!RageSettings.On) { sb.Append('\n').Append(L("$se_oly_rage_off")).Append('\n'); return sb.ToString(); }
            bool held = RageArmor.HoldAtLevel1;
            int shown = held ? 1 : Quality.Clamp(m_level), top = held ? 1 : 4; // the ladder runs the authored 1–4: the held preview flattens it to 1
            // The heal and roar rows appear only when the shown level already has that unlock.
            // Inside a row, levels below the unlock show "-".
            bool healUnlocked = RageSettings.Heal(shown) > 0f;
            bool roarUnlocked = RageSettings.RoarRadius(shown) > 0f;
            System.Text.StringBuilder sb2 = new System.Text.StringBuilder();
            Row(sb2, "$se_oly_rage_time", shown, top, q => RageSettings.FullTime(q).ToString("0.#") + " s");
            Row(sb2, "$se_oly_rage_damage", shown, top, q => Pct(RageSettings.Damage(q)));
            Row(sb2, "$se_oly_rage_cut", shown, top, q => Pct(-RageSettings.Cut(q)));
            Row(sb2, "$se_oly_rage_stagger", shown, top, q => (RageSettings.StaggerBuild(q) * 100f).ToString("0") + "%");
            if (healUnlocked) Row(sb2, "$se_oly_rage_heal", shown, top, q => RageSettings.Heal(q) > 0f ? (RageSettings.Heal(q) * 100f).ToString("0.#") + "%" : "-");
            if (roarUnlocked) Row(sb2, "$se_oly_rage_roar", shown, top, q => RageSettings.RoarRadius(q) > 0f ? RageSettings.RoarRadius(q).ToString("0.#") + " m" : "-");
            sb.Append('\n').Append(sb2);
            sb.Append(SpartanBond.Tooltip(shown));
            // An instance with a character notes its own level. A copy with no character notes the
            // local wearer's level instead, and notes nothing when that is 0.
            if (held) sb.Append('\n').Append(L("$se_oly_rage_held")).Append('\n');
            else { int noted = m_character != null ? shown : LocalWearerLevel(); if (noted > 0) sb.Append('\n').Append(L("$se_oly_rage_now").Replace("{0}", s_roman[Quality.Clamp(noted)])).Append('\n'); }
            return sb.ToString();
        }
        /// <summary>
        /// Each value is orange when q ≤ shown and grey otherwise. The value delegate is called
        /// once per level from 1 to top.
        /// </summary>
        private static void Row(System.Text.StringBuilder sb, string token, int shown, int top, System.Func<int, string> value)
        {
            sb.Append(L(token)).Append(':');
            for (int q = 1; q <= top; q++)
                sb.Append(q == 1 ? " " : " / ").Append("<color=").Append(q <= shown ? Reached : Later).Append('>').Append(value(q)).Append("</color>");
            sb.Append('\n');
        }
        /// <summary>
        /// This lets a tooltip copy with no character name the level the local player is actually
        /// wearing.
        /// </summary>
        private static int LocalWearerLevel()
        {
            Player p = Player.m_localPlayer;
            SE_OLY_RageSet s = p && p.GetSEMan() != null ? p.GetSEMan().GetStatusEffect(Hash) as SE_OLY_RageSet : null;
            return s ? s.m_level : 0; // 0 while the local player doesn't wear the set
        }
        private static string Pct(float f) { return (f * 100f).ToString("+0;-0;0") + "%"; }
        private static string L(string token) { return LocalizationManager.Instance.TryTranslate(token); }

        /// <summary>
        /// Index 0 is empty so that the numerals line up with levels 1 to 4.
        /// </summary>
        private static readonly string[] s_roman = { "", "I", "II", "III", "IV" };

        /// <summary>
        /// The static set keys on the failure description, so each kind of failure is logged only
        /// once per session, whatever instance raised it.
        /// </summary>
        internal static void WarnOnce(string what, Exception e)
        {
            if (!s_warned.Add(what)) return;
            Jotunn.Logger.LogWarning("Spartan Rage: " + what + " failed (logged once; the game goes on unchanged): " + e);
        }
        private static readonly HashSet<string> s_warned = new HashSet<string>();
    }

    /// <summary>The sheathed pose on the back: posing helpers and the settled back joints.</summary>
    internal static class SheathPose
    {
        /// <summary>
        /// Looked up once by RefreshLocalBack; it stays null if the lookup fails.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<VisEquipment, int> s_rightBackHash;
        /// <summary>
        /// Set before the lookup runs, so a failed lookup is not retried on every call.
        /// </summary>
        private static bool s_bound;

        /// <summary>Pose onto a bone: rotation conjugated by the settled joint,
        /// anchor-solved so the anchor stays fixed on the bone.</summary>
        public static void Pose(Transform pivot, Quaternion joint, Quaternion designed, Vector3 anchor,
            Vector3 offset, Vector3 euler)
        {
            // The rotation is the chosen Euler turn applied to the designed rotation, expressed in
            // the settled joint's space. The position is then solved so that anchor, mapped
            // through q, lands at inv × offset in the bone's space.
            if (!pivot) return;
            Quaternion inv = Quaternion.Inverse(joint);
            Quaternion q = inv * Quaternion.Euler(euler) * designed;
            pivot.localRotation = q;
            pivot.localPosition = inv * offset - q * anchor;
        }

        /// <summary>Live refresh: clearing the local player's cached right-back item hash
        /// makes VisEquipment rebuild the back attachment. The field access is looked up once.</summary>
        public static void RefreshLocalBack()
        {
            // Tries to bind the field access on the first call only.
            if (!s_bound)
            {
                s_bound = true;
                try { s_rightBackHash = HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash"); }
                catch (Exception e) { Jotunn.Logger.LogWarning("sheathed pose: live refresh not available (re-equip to see changes): " + e.Message); }
            }
            VisEquipment me = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
            // Zeroing the cached hash makes it differ from the equipped item's hash. Without a
            // bound accessor, this call does nothing.
            if (me && s_rightBackHash != null) s_rightBackHash(me) = 0;
        }

        /// <summary>
        /// Returns the unit quaternion, or identity for a near-zero input, which also guards the
        /// division.
        /// </summary>
        private static Quaternion Normalised(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 1e-6f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }
        /// <summary>
        /// Multiplies the normalised steps from left to right, so the first step is the outermost
        /// rotation.
        /// </summary>
        private static Quaternion Chain(params Quaternion[] chain)
        {
            Quaternion q = Quaternion.identity;
            foreach (Quaternion step in chain) q = q * Normalised(step);
            return q;
        }

        // settled joints: the spine's rotation in the body, then the back attach points' own locals in that space
        private static readonly Quaternion SpineInBody = Chain(
            new Quaternion(-0.707f, 0.000f, 0.000f, 0.707f),
            new Quaternion(0.707f, 0.000f, 0.000f, 0.707f),
            new Quaternion(-0.039f, 0f, 0f, 0.999f),
            new Quaternion(-0.010f, 0f, 0f, 1.000f));
        /// <summary>
        /// Static fields initialise in textual order, so SpineInBody must stay declared above the
        /// two joints built from it. Both joints are the spine rotation followed by the attach
        /// point's own normalised local rotation.
        /// </summary>
        public static readonly Quaternion BackShieldJoint = SpineInBody * Normalised(
            new Quaternion(0.101f, -0.680f, -0.695f, -0.212f));
        /// <summary>
        /// Like BackShieldJoint, this value is meant to be passed to Pose as its settled joint.
        /// </summary>
        public static readonly Quaternion BackOneHandedJoint = SpineInBody * Normalised(
            new Quaternion(0.696f, -0.228f, -0.179f, 0.657f));
    }
}
