/*
 * Holds the English texts for the special attacks' localization keys and binds every special's
 * settings. It registers each special inside its own exception guard. It also builds the
 * damage-free Attack template the specials play. BindConfig has to run before Register because
 * registration reads the bound entries: PlumeOfPrometheus.Register, for instance, builds its
 * template from Stamina.Value and Animation, which are null until bound. Icon is a small shared
 * helper for the specials' menu icons.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The special attacks: their English texts, their settings, their registration and the
    /// damageless attack template they share.
    /// </summary>
    internal static class SpecialAttacks
    {
        /// <summary>The special attacks' English texts, by localization key.</summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "oly_special1", "Special attack 1" },
            { "oly_special2", "Special attack 2" },
            { "oly_special_slot", "Special {0}" },
            { "oly_special_level", "Level {0}" },
            { "oly_special_locked", "not yet unlocked" },
            { "oly_special_locked_msg", "{0} unlocks at level {1}" },
            { "oly_special_not_ready", "{0} not ready: {1} s" },
            { "oly_special_off", "Special attacks are off: a game update changed the attack code (see the log)" },
            { "oly_special_clash", "Special {0} is on {1}, which {2}: set a free button under Esc > Olympian Arsenal" },
            { "oly_special_clash_attack", "the game also uses for Attack" },
            { "oly_special_clash_secondary", "the game also uses for Secondary attack" },
            { "oly_special_clash_block", "the game also uses for Block" },
            { "oly_special_clash_ours", "this mod also uses for \"{0}\"" },
            { "oly_key_mouse0", "left click" },
            { "oly_key_mouse1", "right click" },
            { "oly_key_mouse2", "middle click" }, { "oly_key_mouse3", "the Forward side button" },
            { "oly_key_mouse4", "the Back side button" }, { "oly_key_none", "not set" },
            { "oly_special_plume", "Plume of Prometheus" },
            { "oly_special_plume_tip", "fire ring {0} m" },
            { "oly_special_helstouch", "Hel's Touch" },
            { "oly_special_helstouch_tip", "frost ring {0} m" },
            { "oly_special_glacialrake", "Glacial Rake" },
            { "oly_special_glacialrake_tip", "ice spikes {0} m" },
            { "oly_special_gale", "Gale" },
            { "oly_special_gale_tip", "wind push {0} m" },
            { "oly_special_judgment", "Judgment" },
            { "oly_special_judgment_tip", "{0} sky bolts, {2} each" },
            { "oly_special_chaingrab", "Chain grab" }, { "oly_special_chaingrab_tip", "yank or fly {0} m" },
            { "oly_special_lightningdash", "Lightning dash" }, { "oly_special_lightningdash_tip", "dash {0} m" },
            { "oly_dash_noroom", "No room to dash" }, { "oly_dash_ground", "Dash from the ground" },
            { "oly_dash_heavy", "Too heavy to dash" }, { "oly_dash_vehicle", "Can't dash on a ship or cart" },
            { "oly_dash_water", "Too deep to dash" }, { "oly_dash_busy", "Can't dash now" },
            { "oly_special_eye", "Eye of the Storm" },
            { "oly_special_eye_tip", "{0} s storm, {2} per arc" },
            { "oly_special_eye_tip_recall", "; {0} claps early" }, { "oly_special_eye_tip_pull", ", {0} flies you in" },
            { "oly_storm_far", "Mjolnir is too far away to call the storm" },
            { "oly_special_split", "Splitting Throw" },
            { "oly_special_split_tip", "3 spears in a fan" }, { "oly_special_split_tip_all", "3 spears, all planted" },
            { "oly_special_ninth", "Ninth Night" },
            { "oly_special_ninth_tip", "{0} spears, {1} m ring" },
            { "oly_ninth_nothere", "No ground there for the spear rain" },
            { "oly_special_volley", "Talon Volley" }, { "oly_special_volley_tip", "{0} arrows in a fan" },
            { "oly_special_secondary", "Secondary attack" },
            { "oly_special_markshot", "Marking shot" }, { "oly_special_markshot_tip", "mark {1} s, +{2}% hits" },
            { "oly_special_hawk", "Spirit Hawk" }, { "oly_special_hawk_tip", "{0} strikes, x{2} damage" },
        };

        /// <summary>
        /// Each special's BindConfig creates the static ConfigEntry fields that its Register, its
        /// hit code and its tooltip read later.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            // Keys first, then each special's own settings.
            SpecialKeys.BindConfig(cfg);
            // Besides its entries, the Plume binding pushes the grip twirl and axis into PlumeGrip
            // and re-pushes them whenever either setting changes.
            PlumeOfPrometheus.BindConfig(cfg);
            ChainGrab.BindConfig(cfg);
            HelsTouch.BindConfig(cfg);
            GlacialRake.BindConfig(cfg);
            Gale.BindConfig(cfg);
            Judgment.BindConfig(cfg);
            LightningDash.BindConfig(cfg);
            MjolnirStorm.BindConfig(cfg);
            SplittingThrow.BindConfig(cfg);
            NinthNight.BindConfig(cfg);
            TalonVolley.BindConfig(cfg);
            SpiritHawk.BindConfig(cfg);
            ChargingPunch.BindConfig(cfg);
            LionsRebound.BindConfig(cfg);
            LionSmash.BindConfig(cfg);
        }

        public static void Register()
        {
            // Each registration is guarded apiece: one special that fails to register costs
            // that special, not all sixteen: the others and the rest of the mod still run.
            Safe("Plume of Prometheus", PlumeOfPrometheus.Register);
            Safe("Chain grab", ChainGrab.Register);
            Safe("Hel's Touch", HelsTouch.Register);
            Safe("Glacial Rake", GlacialRake.Register);
            Safe("Gale", Gale.Register);
            Safe("Judgment", Judgment.Register);
            Safe("Lightning dash", LightningDash.Register);
            Safe("Eye of the Storm", MjolnirStorm.Register);
            Safe("Splitting Throw", SplittingThrow.Register);
            Safe("Ninth Night", NinthNight.Register);
            Safe("Talon Volley", TalonVolley.Register);
            Safe("Marking shot", TalonMarkShot.Register);
            Safe("Spirit Hawk", SpiritHawk.Register);
            Safe("Charging punch", ChargingPunch.Register);
            Safe("Lion's Rebound", LionsRebound.Register);
            Safe("Lion smash", LionSmash.Register);
        }

        /// <summary>The damageless special attacks' shared template: a copy of src (or a plain
        /// attack) playing the given animation for the given stamina, with chains, eitr and
        /// health costs, spawns, reload, looping and bow draw cleared, its multipliers reset to 1,
        /// and hitting creatures only. Each special deals its own damage.</summary>
        internal static Attack NoDamageTemplate(Attack src, string animation, float stamina)
        {
            // With no source attack, a fresh Attack is used and receives the same overrides below.
            Attack a = src != null ? Effects.CloneAttack(src) : new Attack();
            a.m_attackType = Attack.AttackType.None;
            a.m_attackAnimation = animation;
            a.m_attackChainLevels = 0; a.m_attackRandomAnimations = 0;
            // The stamina is fixed into the template when it is built: Plume passes Stamina.Value
            // once at Register, while its SpecialDef reads the live value through a delegate.
            a.m_attackStamina = stamina; a.m_attackEitr = 0f; a.m_attackHealth = 0f; a.m_attackHealthPercentage = 0f;
            // All multipliers start at 1, so each special scales its own hits; Plume, for example,
            // sets m_forceMultiplier from its Knockback setting in OnHit.
            a.m_damageMultiplier = 1f; a.m_forceMultiplier = 1f; a.m_staggerMultiplier = 1f; a.m_lastChainDamageMultiplier = 1f;
            // Cleared so that playing the template does not spawn the source weapon's projectiles
            // or on-hit objects.
            a.m_spawnOnTrigger = null; a.m_spawnOnHit = null; a.m_spawnOnHitChance = 0f;
            // Without these resets, a copied source could eat the item, wait for a reload, loop,
            // attach to its target or toggle flying.
            a.m_consumeItem = false; a.m_requiresReload = false; a.m_attach = false; a.m_loopingAttack = false; a.m_toggleFlying = false;
            a.m_recoilPushback = 0f; a.m_selfDamage = 0; a.m_attackKillsSelf = false;
            a.m_cantUseInDungeon = false;
            // Bow draw is off so a template copied from a bow attack plays straight away rather
            // than waiting for a draw.
            a.m_bowDraw = false;
            a.m_skillHitType = DestructibleType.Character;
            return a;
        }

        /// <summary>The first icon of a prefab's item, or null.</summary>
        internal static Sprite Icon(string prefabName)
        {
            // Returns null when the prefab is missing, has no ItemDrop, or its item has an empty
            // icon array.
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            Sprite[] icons = prefab != null ? (prefab.GetComponent<ItemDrop>() as ItemDrop)?.m_itemData?.m_shared?.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// The name only labels the log line; the logged exception text includes its type, message
        /// and stack trace.
        /// </summary>
        private static void Safe(string what, Action register)
        {
            try { register(); }
            catch (Exception e) { Jotunn.Logger.LogError($"special attack {what} failed to register: {e}"); }
        }
    }
}
