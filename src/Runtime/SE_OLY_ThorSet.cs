using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using OlympianArsenal.Armor;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Power of Thor, the set's status effect. While worn it gives carry weight, the resists, a cheaper club swing
    /// and faster stamina regen in a storm. The status bar shows the charge. The tooltip lists the set's values for
    /// the worn level, read from ThorSettings as the runtime reads them.
    /// </summary>
    public class SE_OLY_ThorSet : SE_Stats
    {
        /// <summary>The status effect's name. Hash is taken from it.</summary>
        internal const string SEName = "SE_OLY_ThorSet";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        private const float RefreshEvery = 0.5f;
        private const string NameToken = "$se_oly_thorset"; // "Set of Thor"

        /// <summary>The level of the worn set, 1..4.</summary>
        internal int Level => m_level;
        private int m_level = 1;

        /// <summary>The colour values are set in within the tooltip.</summary>
        private const string Reached = "#8fd0ff";

        /// <summary>Time since the last Refresh.</summary>
        private float m_refreshTimer;

        /// <summary>The frame in which an untamed creature's hit last landed, or -1.</summary>
        private int m_creatureHitFrame = -1;

        private System.Action<float, Character> m_onDamagedHandler;   // Character.m_onDamaged listener wired to OnDamagedFill (for clean removal)

        public static SE_OLY_ThorSet CreateTemplate(Sprite icon)
        {
            var se = ScriptableObject.CreateInstance<SE_OLY_ThorSet>();

            se.name = SEName;
            se.m_name = NameToken;
            se.m_tooltip = "$se_oly_thorset_tooltip";
            se.m_icon = icon;
            se.m_ttl = 0; // persists while worn
            se.m_mods = new List<HitData.DamageModPair>();
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;

            return se;
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            m_refreshTimer = 0f;
            m_onDamagedHandler = null;

            m_mods = new List<HitData.DamageModPair>();
            Refresh();

            try
            {
                if (character && character == Player.m_localPlayer)
                {
                    m_onDamagedHandler = OnDamagedFill;
                    character.m_onDamaged += m_onDamagedHandler;

                    // With NoWet set, putting the set on dries the wearer at once.
                    if (ThorSettings.NoWet)
                        character.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                }
            } catch (Exception e) { WarnOnce("listening for hits taken", e); }
        }

        public override void Stop()
        {
            try
            {
                if (m_onDamagedHandler != null && m_character)
                    m_character.m_onDamaged -= m_onDamagedHandler;
                m_onDamagedHandler = null;
            } catch (Exception e) { WarnOnce("unhooking hits taken", e); }

            base.Stop();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            m_name = ThorMeter.Active && m_character == Player.m_localPlayer ? "" : NameToken;

            m_refreshTimer += dt;
            if (m_refreshTimer < RefreshEvery) return;
            m_refreshTimer = 0f;
            Refresh();
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel <= 0 || m_character != null) return;

            // Only an unworn instance takes its level from the item. HoldAtLevel1 keeps it at I.
            m_level = ThorArmor.HoldAtLevel1 ? 1 : Quality.Clamp(itemLevel);
        }

        private static readonly string[] s_percent = new string[101];
        private static string Percent(int v) => s_percent[v = Mathf.Clamp(v, 0, 100)] ?? (s_percent[v] = v + "%");

        /// <summary>The status bar text: the local wearer's charge as a percentage.</summary>
        public override string GetIconText()
        {
            try
            {
                if (m_character == null || m_character != Player.m_localPlayer || !ThorSettings.On) return "";
                return Percent(Mathf.FloorToInt(ThorMeter.Bar));
            }
            catch (Exception e) { WarnOnce("the icon text", e); return ""; }
        }

        // ---- parrying ----------------------------------------------------------------------------------------

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);

            // Remember the frame an untamed creature's hit landed: a timed block in that same frame is a parry.
            m_creatureHitFrame = (attacker && !attacker.IsPlayer() && !attacker.IsTamed()) ? Time.frameCount : -1;
        }

        public override void ModifyTimedBlockBonus(ref float timedBlockBonus)
        {
            base.ModifyTimedBlockBonus(ref timedBlockBonus);

            try
            {
                if (m_character && m_character == Player.m_localPlayer && m_creatureHitFrame == Time.frameCount)
                    ThorMeter.OnParry(); // this frame's hit was a blocked NPC hit
            }
            catch (Exception e) { WarnOnce("the parry points", e); }
        }

        // ---- the whole set's per-frame effects ---------------------------------------------------------------

        /// <summary>Hammer Stamina: a club swing costs the HammerStamina share of its base cost less.</summary>
        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            base.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);

            try
            {
                if (m_character is not Humanoid wearer) return;

                var weapon = wearer.GetCurrentWeapon();
                if (weapon?.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Clubs) return;

                staminaUse -= baseStaminaUse * ThorSettings.HammerStamina;
            }
            catch (Exception e) { WarnOnce("the hammer stamina", e); }
        }

        private void OnDamagedFill(float damage, Character attacker)
        {
            try { ThorMeter.OnDamageTaken(m_character, damage, attacker); }  // the charge each hit adds
            catch (Exception e) { WarnOnce("the points for hits taken", e); }
        }

        // ---- the tooltip -------------------------------------------------------------------------------------

        public override string GetTooltipString()
        {
            var tip = base.GetTooltipString();

            try
            {
                var block = tip + Ladder();
                while (block.Contains("\n\n\n")) block = block.Replace("\n\n\n", "\n\n");
                return block.TrimEnd('\n');
            }
            catch (Exception e) { WarnOnce("the tooltip", e); return tip; }
        }

        private void Refresh()
        {
            try
            {
                m_level = Quality.Clamp(m_character is Humanoid char_ ? ThorArmor.WornSetLevel(char_) : m_level);
            }
            catch (Exception e) { m_level = 1; WarnOnce("reading the worn pieces' levels", e); }

            try
            {
                if (m_character == null) return;

                // Carry moves with the level; the resists follow their settings.
                var weight = ThorSettings.Carry(m_level);
                if (m_addMaxCarryWeight != weight) m_addMaxCarryWeight = weight;

                m_mods ??= new List<HitData.DamageModPair>();
                m_mods.Clear();
                if (ThorSettings.Frost) m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
                if (ThorSettings.Lightning) m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Resistant });

                // Storm Runner: faster stamina regen for the local wearer while out in a storm.
                var inStorm = false;
                if (ThorSettings.StormRunner > 0f && m_character is Player stormWearer && stormWearer == Player.m_localPlayer)
                    ThorStorm.Weather(stormWearer, out inStorm, out _);
                m_staminaRegenMultiplier = inStorm ? 1f + ThorSettings.StormRunner : 1f;
            }
            catch (Exception e) { WarnOnce("the set's passives", e); }
        }

        /// <summary>The set's values for the worn level, read from ThorSettings as the runtime reads them.</summary>
        private string Ladder()
        {
            var held = ThorArmor.HoldAtLevel1;
            var lvl = held ? 1 : Quality.Clamp(m_level);

            var sb = new StringBuilder();
            sb.Append("\n\n");

            // Defence: the resists and No Wetness on one line.
            var resists = new List<string>(2);
            if (ThorSettings.Frost) resists.Add(Lang("$se_oly_thor_frost"));
            if (ThorSettings.Lightning) resists.Add(Lang("$se_oly_thor_lightning"));

            var defence = new List<string>(2);
            if (ThorSettings.NoWet) defence.Add(Lang("$se_oly_thor_wet"));
            if (resists.Count > 0) defence.Add(Lang("$se_oly_thor_resists").Replace("{0}", string.Join(", ", resists)));
            if (defence.Count > 0)
            {
                var line = string.Join(", ", defence);
                sb.Append(char.ToUpperInvariant(line[0])).Append(line, 1, line.Length - 1).Append('\n');
            }

            // Carry and Hammer Stamina, then Storm Runner.
            sb.Append(Fill("$se_oly_thor_carry", "+" + ThorSettings.Carry(lvl).ToString("0"), Pct(-ThorSettings.HammerStamina))).Append('\n');
            if (ThorSettings.StormRunner > 0f) sb.Append(Fill("$se_oly_thor_runner", Pct(ThorSettings.StormRunner))).Append('\n');

            // The charge and the bolts, while Thor is on.
            if (ThorSettings.On)
            {
                sb.Append('\n').Append(Fill("$se_oly_thor_time", ThorSettings.FullTime(lvl).ToString("0.#") + " s")).Append('\n');
                sb.Append(Lang("$se_oly_thor_charged")).Append(": ").Append(Colour(Pct(ThorSettings.Charged(lvl)))).Append('\n');
                sb.Append(Fill("$se_oly_thor_every", ThorSettings.BoltEvery(lvl).ToString(), Share(ThorSettings.BoltShare(lvl)))).Append('\n');
                var tierChains = ThorSettings.Chains(lvl);
                if (tierChains > 0) sb.Append(Fill("$se_oly_thor_chains", tierChains.ToString())).Append('\n');
                var blast = ThorSettings.BlastRadius(lvl);
                if (blast > 0f) sb.Append(Fill("$se_oly_thor_blast", blast.ToString("0.#") + " m")).Append('\n');
                var rodShare = ThorSettings.RodShare(lvl);
                if (rodShare > 0f) sb.Append(Fill("$se_oly_thor_rod", Share(rodShare))).Append('\n');
                if (ThorSettings.StormSecondsPerPoint > 0f) sb.Append(Lang("$se_oly_thor_storm")).Append('\n');
            }
            else
            {
                sb.Append('\n').Append(Lang("$se_oly_thor_off")).Append('\n');
            }

            // The bond's tiers up to the worn level.
            if (ThorSettings.Bond)
            {
                var tierNames = new List<string>(4);
                for (var i = 1; i <= lvl; i++) tierNames.Add(Lang("$se_oly_thor_bond" + i));
                sb.Append(Lang("$se_oly_thor_bond")).Append(": ").Append(Colour(string.Join(", ", tierNames))).Append('\n');
            }

            if (held)
            {
                sb.Append('\n').Append(Lang("$se_oly_thor_held")).Append('\n');
            }
            else if (m_character == null)
            {
                // An unworn copy: name the level the local player wears, when it differs.
                var wornLevel = LocalWearerLevel();
                if (wornLevel > 0 && wornLevel != lvl)
                    sb.Append('\n').Append(Fill("$se_oly_thor_now", s_roman[Quality.Clamp(wornLevel)])).Append('\n');
            }

            return sb.ToString();
        }

        private static readonly string[] s_roman = new string[] { "", "I", "II", "III", "IV" };

        /// <summary>Sets a value in the tooltip's highlight colour.</summary>
        private static string Colour(string value) => $"<color={Reached}>{value}</color>";

        /// <summary>Translates a token and sets {0} and {1} in it, in the highlight colour.</summary>
        private static string Fill(string token, string a, string b = null)
        {
            var x = Lang(token).Replace("{0}", Colour(a));
            return b == null ? x : x.Replace("{1}", Colour(b));
        }

        private static string Share(float f) => (f * 100f).ToString("0") + "%";

        /// <summary>The level of the local player's own Thor set effect; 0 when they wear none.</summary>
        private static int LocalWearerLevel()
        {
            var p = Player.m_localPlayer;
            var se = p && p.GetSEMan()?.GetStatusEffect(Hash) is SE_OLY_ThorSet s ? s : null;
            return se ? se.Level : 0;
        }

        private static string Pct(float f) => (f * 100f).ToString("+0;-0;0") + "%";

        private static string Lang(string token) => LocalizationManager.Instance.TryTranslate(token);
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        /// <summary>A failure in a passive is logged the first time it happens and then forgotten about: it runs every
        /// 0.5 s and the line must not — a re-throw would take the rest of the refresh, and the display with it.</summary>
        internal static void WarnOnce(string what, Exception e)
        {
            if (!s_warned.Add(what)) return;
            Jotunn.Logger.LogWarning($"Power of Thor: {what} failed (logged once; the game goes on unchanged): {e}");
        }
    }

    /// <summary>What the worn Thor set adds to weapon 3's abilities while Bond is on; the local player only.</summary>
    internal static class ThorBond
    {
        /// <summary>The level the wearer's Thor set adds up to while the bond is on, or 0.</summary>
        public static int Level(Player p) =>
            !p || p != Player.m_localPlayer || !ThorMeter.WearingSet || !ThorSettings.Bond ? 0 : Quality.Clamp(ThorMeter.SetLevel);

        /// <summary>Tier 1: the recall speed.</summary>
        public static float RecallMultiplier(Player p) => Level(p) < 1 ? 1f : ThorSettings.RecallSpeed;

        /// <summary>Tiers 2 and 3: a special's stamina and cooldown cuts.</summary>
        public static float SpecialStamina(Player p, SpecialDef d) => d == null || d.WeaponId != 3 || Level(p) < 2 ? 1f : 1f - ThorSettings.SpecialStaminaCut;

        public static float SpecialCooldown(Player p, SpecialDef d) => d == null || d.WeaponId != 3 || Level(p) < 3 ? 1f : 1f - ThorSettings.SpecialCooldownCut;

        /// <summary>Tier 4: floors for the pull's speed and distance; a higher plain value stays.</summary>
        public static float PullSpeed(Player p, float plain) => Level(p) < 4 ? plain : Mathf.Max(plain, ThorSettings.PullSpeed);
        public static float PullDistance(Player p, float plain) => Level(p) < 4 ? plain : Mathf.Max(plain, ThorSettings.PullDistance);

        /// <summary>Each level takes PullCooldownCut off the pull's cooldown, never below zero.</summary>
        public static float PullCooldown(Player p, float plain) => Mathf.Max(0f, plain - Level(p) * ThorSettings.PullCooldownCut);
    }
}
