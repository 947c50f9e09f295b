/*
 * Gates bonuses for two weapons on a worn armour set's level and on a Rage meter, reading tunable
 * values from config entries bound in BindConfig. Every hook starts from Level, which gives 0 for
 * anyone but the local player, when the set is not worn or when the toggle is off, so callers need
 * no checks of their own. The hooks either change values handed in (stamina by ref, hit damage and
 * stagger, cooldown, damage and recall factors, spear count) or add points through RageMeter.Add.
 * Two pieces of static state link pairs of calls: a return-hit counter runs from OnAxeReturnHit
 * calls up to OnAxeCatch, and a remembered frozen target runs from BeforeHit to AfterHit of the
 * same hit. Until BindConfig has run, V hands back built-in defaults.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Bond of the Bear: with the whole Black Bear set on, the Leviathan Axe and the Draupnir Spear
    /// feed off the set and its Rage.
    ///
    /// Level is the set's level, clamped to the quality range.
    /// Lv 1 every level: both weapons use 15% less stamina with attack, secondary attack and throw,
    ///      and their runic attacks deal more damage; a full-bar Spartan Rage started with the
    ///      Leviathan Axe drawn or thrown freezes enemies within 4 m.
    /// Lv 2: axe catches add Rage (6 after a hit), a Draupnir detonation 2 per creature up to a cap,
    ///      dead frozen enemies 8.
    /// Lv 3: runic attacks recharge faster; while Rage burns - the axe recalls twice as fast, its
    ///      throw-back hits stagger, and hits on frozen enemies deal 25% more.
    /// Lv 4: while Rage burns - throws cost no stamina and one more spear may be out.
    ///
    /// Everything happens only for the local player with the set worn.
    /// </summary>
    internal static class SpartanBond
    {
        /// <summary>
        /// Config section under which every entry in BindConfig is bound.
        /// </summary>
        public const string Section = "Rage Armor - Bond of the Bear";

        /// <summary>From here, axe catches, Draupnir blasts and frozen kills feed the Rage bar.</summary>
        const int FeedLevel = 2;

        /// <summary>From here, runic attacks recharge faster, and while Rage burns the axe recalls faster and frozen enemies take more damage.</summary>
        const int RageWeaponLevel = 3;

        /// <summary>From here, while Rage burns, throws are free and more spears may be out.</summary>
        const int RageThrowLevel = 4;

        /// <summary>
        /// Master toggle: when it is false, Level returns 0 and Tooltip returns an empty string, so
        /// every bonus stops at once.
        /// </summary>
        static ConfigEntry<bool> _on;
        static ConfigEntry<bool> _freeThrows;
        static ConfigEntry<float> _stamina, _roarFrost;
        static ConfigEntry<float> _freezeRadius, _freezeRadiusMax;
        /// <summary>
        /// Rage points handed to RageMeter.Add from FeedLevel up; these are null until BindConfig
        /// runs, and V then returns the default given at each call site.
        /// </summary>
        static ConfigEntry<float> _catch, _catchHit, _perBlast, _blastMax, _frozenKill;
        static ConfigEntry<float> _recall, _frozenBonus;
        static ConfigEntry<float> _runicCooldown, _runicDamage;
        static ConfigEntry<int> _extraSpears;

        /// <summary>
        /// Until this runs, every getter below uses the default passed to V, and each of those
        /// defaults matches the default bound here.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            _on = Cfg.Synced(cfg, Section, "Bond of the Bear", true,
                "With the full Black Bear set worn, the Leviathan Axe and the Draupnir Spear grow stronger " +
                "by set level: cheaper attacks always, L1 a freezing roar with the axe, L2 catches, blasts and " +
                "frozen kills fill the Rage bar, L3 a faster recall and more damage to frozen enemies while Rage " +
                "burns, L4 free throws and one more spear while Rage burns. Off: the set leaves them as they are.");
            // AttackStamina clamps this again to 0 to 0.9, so the discount can never exceed 90% of
            // the base cost.
            _stamina = Cfg.Synced(cfg, Section, "Axe and spear stamina", 0.15f,
                "Leviathan Axe and Draupnir Spear attacks and throws cost this share less stamina with the full " +
                "set worn (0.15 = 15% less).", new AcceptableValueRange<float>(0f, 0.9f));
            _runicCooldown = Cfg.Synced(cfg, Section, "Runic attack cooldown cut (level 3)", 0.25f,
                "From set level 3, the Leviathan Axe's and the Draupnir Spear's runic attacks (Hel's Touch, " +
                "Glacial Rake, Splitting Throw, Ninth Night) recharge this share faster (0.25 = cooldowns 25% shorter).",
                new AcceptableValueRange<float>(0f, 0.9f));
            _runicDamage = Cfg.Synced(cfg, Section, "Runic attack damage bonus", 0.2f,
                "With the full set worn, the axe's and the spear's runic attacks deal this much more damage " +
                "(0.2 = +20%).", new AcceptableValueRange<float>(0f, 2f));
            _freezeRadius = Cfg.Synced(cfg, Section, "Roar freeze radius", 4f,
                "Starting Spartan Rage from a FULL bar with the Leviathan Axe drawn or thrown freezes the creatures " +
                "within this many metres, at set level 1 (bosses and frost-immune creatures never freeze).",
                new AcceptableValueRange<float>(0f, 20f));
            // FreezeRadius blends from the level-1 radius to this one; a maximum below the base
            // makes the radius shrink as the level rises.
            _freezeRadiusMax = Cfg.Synced(cfg, Section, "Roar freeze radius at max level", 8f,
                "The same at set level 4. Levels 2 and 3 lie in between.", new AcceptableValueRange<float>(0f, 20f));
            _roarFrost = Cfg.Synced(cfg, Section, "Roar frost damage", 10f, "Frost damage of the freezing roar.",
                new AcceptableValueRange<float>(1f, 100f));
            _catch = Cfg.Synced(cfg, Section, "Rage per axe catch", 3f,
                "Rage points for catching the recalled axe (set level 2+, while Rage is not burning).",
                new AcceptableValueRange<float>(0f, 25f));
            _catchHit = Cfg.Synced(cfg, Section, "Rage per axe catch after a hit", 6f, "The same when the axe hit a creature on its way back.",
                new AcceptableValueRange<float>(0f, 25f));
            _perBlast = Cfg.Synced(cfg, Section, "Rage per enemy in a spear blast", 2f,
                "Rage points for each creature a Draupnir detonation hits (set level 2+).", new AcceptableValueRange<float>(0f, 25f));
            _blastMax = Cfg.Synced(cfg, Section, "Max Rage per spear blast", 10f, "At most this many points from one detonation.",
                new AcceptableValueRange<float>(0f, 100f));
            _frozenKill = Cfg.Synced(cfg, Section, "Rage per frozen kill", 8f, "Rage points for killing a frozen creature (set level 2+).",
                new AcceptableValueRange<float>(0f, 50f));

            // The lower bound of 1 matches the Mathf.Max(1, …) in RecallMultiplier, so a recall is
            // never slowed.
            _recall = Cfg.Synced(cfg, Section, "Rage recall speed", 2f,
                "While Spartan Rage burns (set level 3+), the Leviathan Axe flies back this many times as fast " +
                "and staggers what it passes through.", new AcceptableValueRange<float>(1f, 4f));
            _frozenBonus = Cfg.Synced(cfg, Section, "Frozen damage bonus", 0.25f,
                "While Spartan Rage burns (set level 3+), your hits on frozen creatures deal this much more " +
                "(0.25 = +25%), with the axe or the spear in use.", new AcceptableValueRange<float>(0f, 2f));
            _freeThrows = Cfg.Synced(cfg, Section, "Free throws in Rage", true,
                "While Spartan Rage burns (set level 4), throwing the axe or a spear costs no stamina. " +
                "You still need enough stamina for a normal throw to start one.");
            _extraSpears = Cfg.Synced(cfg, Section, "Extra spears in Rage", 1,
                "While Spartan Rage burns (set level 4), this many more Draupnir spears can be out at once.",
                new AcceptableValueRange<int>(0, 5));
        }

        /// <summary>
        /// Returns the entry's value, or the given default when the entry is still null because
        /// BindConfig has not bound it yet.
        /// </summary>
        static float V(ConfigEntry<float> e, float def) { return e != null ? e.Value : def; }

        /// <summary>The worn level - 0 unless the set is on and worn. This is the gate of the whole feature.</summary>
        public static int Level(Player p)
        {
            // The null and local-player checks come first, so a null from a failed Player cast, or
            // any other player, always gets level 0.
            if (p == null || p != Player.m_localPlayer || !RageMeter.Wearing) return 0;
            if (_on != null && !_on.Value) return 0;
            // Clamps the set's level into the quality range, so FreezeRadius and the level
            // thresholds never see a level outside it.
            return Quality.Clamp(RageMeter.SetLevel);
        }

        /// <summary>Level and Rage burning.</summary>
        static bool Burning(Player p, int level) { return RageMeter.Active && Level(p) >= level; }

        /// <summary>
        /// The bond weapons are exactly these two; the stamina hook and the Using check both rest
        /// on this test.
        /// </summary>
        static bool IsBondWeapon(ItemDrop.ItemData item) { return LeviathanAxe.IsOurs(item) || Draupnir.IsOurs(item); }

        static bool IsFrozen(Character c)
        {
            // Unity's bool test is false for a destroyed Character, so a target removed mid-hit
            // reads as not frozen.
            if (!c) return false;
            SEMan sem = c.GetSEMan();
            if (sem == null) return false;
            return sem.HaveStatusEffect(LeviathanFrost.FrozenHash);
        }

        /// <summary>Either of our weapons equipped, or of them out on a throw / stuck in something.</summary>
        static bool Using(Player p)
        {
            // A bond weapon counts as in use in three ways: held in hand, the axe away on a throw,
            // or any Draupnir spear still out. BeforeHit relies on this so the frozen bonus also
            // applies while a weapon is thrown.
            if (IsBondWeapon(p.GetCurrentWeapon())) return true;
            if (ThrowController.AwayProjectile is LeviathanThrown) return true;
            return DraupnirSpears.Spears.Count > 0;
        }

        /// <summary>
        /// Attack, secondary attack and throw stamina for both bond weapons. Throws are identified as
        /// exactly the throw attack's cost times the player's equipment attack stamina modifier; at
        /// level 4 while Rage burns they cost nothing, everything else costs the configured share less.
        /// </summary>
        public static void AttackStamina(Humanoid h, float baseStaminaUse, ref float staminaUse)
        {
            Player p = h as Player;
            // Level also rejects humanoids that are not players, because the cast above yields
            // null for them.
            if (Level(p) < 1) return;
            ItemDrop.ItemData weapon = h.GetCurrentWeapon();
            if (!IsBondWeapon(weapon)) return;
            // A throw is free only with all three of these: level 4 with Rage burning, the
            // free-throw toggle on (or not yet bound), and the cost recognised as a throw.
            // Anything else gets the normal discount below.
            if (Burning(p, RageThrowLevel) && (_freeThrows == null || _freeThrows.Value) && IsThrowCost(p, weapon, baseStaminaUse))
            {
                staminaUse = 0f;
                return;
            }
            // The cut is a share of the base cost, not of the current value, so it adds to other
            // changes already made to staminaUse. For example, a base of 20 at 0.15 takes 3 off,
            // leaving 17 if staminaUse was still 20.
            staminaUse -= baseStaminaUse * Mathf.Clamp(V(_stamina, 0.15f), 0f, 0.9f);
        }

        static bool IsThrowCost(Player p, ItemDrop.ItemData w, float baseStaminaUse)
        {
            ItemDrop.ItemData.SharedData shared = w.m_shared;
            // The spear's throw is its own Attack; for the axe, the secondary attack is taken as
            // the throw.
            Attack throwAttack = Draupnir.IsOurs(w) ? DraupnirSpear.ThrowAttack : shared.m_secondaryAttack;
            // A throw cost of zero or less cannot be recognised, so such a cost never counts as a
            // throw.
            if (throwAttack == null || throwAttack.m_attackStamina <= 0f) return false;
            float cost = throwAttack.m_attackStamina;
            // a throw cost its own number: if either attack carries the same one, the number is ambiguous
            if (shared.m_attack != null && Mathf.Approximately(shared.m_attack.m_attackStamina, cost)) return false;
            if (throwAttack != shared.m_secondaryAttack && shared.m_secondaryAttack != null &&
                Mathf.Approximately(shared.m_secondaryAttack.m_attackStamina, cost)) return false;
            // Compares the base cost with the throw cost scaled by the equipment modifier, within
            // 0.01. With a throw cost of 10 and a modifier of -0.2, a base of 8 counts as a throw,
            // while a primary attack costing 12 does not.
            return Mathf.Abs(baseStaminaUse - cost * (1f + p.GetEquipmentAttackStaminaModifier())) < 0.01f;
        }

        /// <summary>
        /// Special definitions with WeaponId 4 or 14 count as the bond weapons' runic attacks;
        /// every other id keeps a factor of 1.
        /// </summary>
        static bool IsBondSpecial(SpecialDef d) { return d != null && (d.WeaponId == 4 || d.WeaponId == 14); }

        /// <summary>
        /// Cooldown factor of the two bond weapons' runic attacks. Every other special, and the two
        /// bond weapons' below level 3, keep a factor of exactly 1.
        /// </summary>
        public static float SpecialCooldown(Player p, SpecialDef d)
        {
            if (!IsBondSpecial(d) || Level(p) < RageWeaponLevel) return 1f;
            // A share of 0.25 gives a factor of 0.75, so a 20 s cooldown becomes 15 s; the 0.9
            // clamp keeps the factor at 0.1 or above.
            return 1f - Mathf.Clamp(V(_runicCooldown, 0.25f), 0f, 0.9f);
        }

        /// <summary>Damage factor of the bond weapons' runic attacks with the set worn.</summary>
        public static float RunicDamage(Player p)
        {
            if (Level(p) < 1) return 1f;
            // The factor does not check which weapon is in use, so callers must apply it only to
            // runic attacks; the Max with 0 keeps it at 1 or more, and 0.2 gives 1.2.
            return 1f + Mathf.Max(0f, V(_runicDamage, 0.2f));
        }

        /// <summary>Radius of the freezing roar at this level, in metres (levels 2-3 are evenly split in between).</summary>
        public static float FreezeRadius(int level)
        {
            // Level 1 maps to t = 0 and level 4 to t = 1. With 4 m and 8 m, level 2 gives about
            // 5.33 m and level 3 about 6.67 m, and Clamp01 keeps t between 0 and 1 for any level.
            return Mathf.Lerp(V(_freezeRadius, 4f), V(_freezeRadiusMax, 8f), Mathf.Clamp01((Quality.Clamp(level) - 1) / 3f));
        }

        /// <summary>
        /// Freeze with the roar at a full-bar Rage start: every creature within the radius takes frost
        /// with the axe's skill, hit variant, quality and strike status effect.
        /// </summary>
        public static void OnRageStart(Player p, bool full)
        {
            int level = Level(p);
            // The roar freezes only when Rage starts from a full bar with the set worn.
            if (!full || level < 1) return;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // If the axe is not in hand, falls back to the item of the axe still away on a throw;
            // the next check requires the result still to be the axe.
            if (!LeviathanAxe.IsOurs(weapon)) weapon = (ThrowController.AwayProjectile as LeviathanThrown)?.Item;
            if (!LeviathanAxe.IsOurs(weapon)) return;
            float radius = FreezeRadius(level);
            // A configured radius of 0 skips the burst and all damage.
            if (radius <= 0f) return;
            int q = Quality.Of(weapon);
            int frostHash = LeviathanUnlocks.StrikeHash(q);
            // A zero hash gives no strike effect for this quality, and in that case no frost
            // damage is dealt either.
            if (frostHash == 0) return;
            Vector3 from = p.GetCenterPoint();
            LeviathanUnlocks.PlayBurst(p.transform.position, from, radius);
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            // Fills the shared scratch lists and returns how many entries of s_chars to read.
            int count = Targeting.InSphere(p, from, radius, s_chars, s_cols, true, true);
            for (int i = 0; i < count; i++)
            {
                Character c = s_chars[i];
                // Skips entries destroyed since the query.
                if (!c) continue;
                Vector3 d = c.GetCenterPoint() - from;
                // Flattens the direction from the player, so the hit points horizontally outward
                // whatever the height difference.
                d.y = 0f;
                HitData hit = HitBuilder.Elemental(p, c, new HitData.DamageTypes { m_frost = V(_roarFrost, 10f) },
                    d, 0f, skill, false, false, weapon.m_shared.m_hitVariant, (short)q);
                // The strike status effect travels on the hit itself, so every creature damaged
                // below receives it through Damage.
                hit.m_statusEffectHash = frostHash;
                c.Damage(hit);
            }
            // Empties the scratch lists, so no Character references linger until the next roar.
            s_chars.Clear();
            s_cols.Clear();
        }

        /// <summary>Every axe hit of the way back feeds the catch and may stagger.</summary>
        public static void OnAxeReturnHit(Player p, HitData hit)
        {
            // Counts every return hit at every level, so OnAxeCatch can tell a catch after a hit
            // from a bare catch.
            s_returnHits++;
            // Raises stagger to at least 4 but never lowers a larger multiplier that is already
            // set.
            if (hit != null && Burning(p, RageWeaponLevel)) hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 4f);
        }

        /// <summary>The axe has come back: feed the Rage bar with its catch.</summary>
        public static void OnAxeCatch(Player p)
        {
            bool hit = s_returnHits > 0;
            // The counter is reset before the level check, so hits from a throw made below level 2
            // never carry over into a later catch.
            s_returnHits = 0;
            if (Level(p) < FeedLevel) return;
            // One or more return hits give 6 points by default; none give 3.
            RageMeter.Add(hit ? V(_catchHit, 6f) : V(_catch, 3f));
        }

        /// <summary>Feed the Rage bar with a detonation's hits (capped).</summary>
        public static void OnSpearBlast(Player p, int creatures)
        {
            if (creatures <= 0 || Level(p) < FeedLevel) return;
            // For example, 7 creatures at 2 points each make 14, which is capped at 10, while 3
            // creatures give 6.
            RageMeter.Add(Mathf.Min(V(_blastMax, 10f), creatures * V(_perBlast, 2f)));
        }

        /// <summary>RecallSpeed multiplier of the next throw; 1 unless Rage burns with the set.</summary>
        public static float RecallMultiplier(Player p)
        {
            if (!Burning(p, RageWeaponLevel)) return 1f;
            // Floored at 1 so a recall is never slower than normal; 2 means twice as fast.
            return Mathf.Max(1f, V(_recall, 2f));
        }

        /// <summary>Before a hit of any weapon: remembers a frozen target, and while Rage burns with a bond weapon in use the hit deals the bonus more.</summary>
        public static void BeforeHit(Character target, HitData hit)
        {
            // Cleared first, so a target from an earlier hit that never reached AfterHit cannot be
            // credited to this one.
            s_frozenTarget = null;
            Player p = Player.m_localPlayer;
            if (hit == null || !target || Level(p) < 1) return;
            // Only the local player's own hits are counted.
            if (hit.GetAttacker() != p) return;
            // Players, tamed creatures and targets that are not frozen get no bonus and are not
            // remembered.
            if (target.IsPlayer() || target.IsTamed() || !IsFrozen(target)) return;
            s_frozenTarget = target;
            // Modify scales every damage type of the hit, so 100 frost and 40 slash at 0.25 become
            // 125 and 50. The target is remembered even without Rage, so kills still feed the bar
            // from level 2.
            if (Burning(p, RageWeaponLevel) && Using(p)) hit.m_damage.Modify(1f + Mathf.Max(0f, V(_frozenBonus, 0.25f)));
        }

        /// <summary>After a hit of any weapon: a dead frozen creature fills the Rage bar.</summary>
        public static void AfterHit(Character target)
        {
            Character was = s_frozenTarget;
            s_frozenTarget = null;
            // Only the target that BeforeHit remembered is credited, so killing some other
            // character earns nothing.
            if (!was || was != target) return;
            if (Level(Player.m_localPlayer) < FeedLevel) return;
            // Either a death or health at zero or below is enough to credit the kill.
            if (target.IsDead() || target.GetHealth() <= 0f) RageMeter.Add(V(_frozenKill, 8f));
        }

        /// <summary>Extra spears out at once while Rage burns with the set (level 4), else none.</summary>
        public static int ExtraSpears(Player p)
        {
            if (!Burning(p, RageThrowLevel)) return 0;
            // The fallback of 1 matches the bound default, and negative values floor to 0.
            return Mathf.Max(0, _extraSpears != null ? _extraSpears.Value : 1);
        }

        /// <summary>What the set does at this level, for the tooltips; empty when the set is off.</summary>
        public static string Tooltip(int level)
        {
            // A null toggle, before BindConfig has run, counts as on.
            if (_on != null && !_on.Value) return "";
            // Uses the same clamp as Level, so a level past the range shows the lines of the
            // highest level.
            int l = Quality.Clamp(level);
            var b = new System.Text.StringBuilder();
            b.Append('\n').Append(TipLines.T("$se_oly_bond_head")).Append('\n');
            // Shares print as whole percentages: 0.15 prints as 15%.
            b.Append(TipLines.F("$se_oly_bond_stamina", (V(_stamina, 0.15f) * 100f).ToString("0") + "%")).Append('\n');
            b.Append(TipLines.F("$se_oly_bond_runic", (V(_runicDamage, 0.2f) * 100f).ToString("0") + "%")).Append('\n');
            // "0.#" keeps one decimal, so the level-2 default prints as 5.3.
            b.Append(TipLines.F("$se_oly_bond_freeze", FreezeRadius(l).ToString("0.#"))).Append('\n');
            if (l >= 2) b.Append(TipLines.T("$se_oly_bond_feed")).Append('\n');
            if (l >= 3) b.Append(TipLines.F("$se_oly_bond_runic3", (V(_runicCooldown, 0.25f) * 100f).ToString("0") + "%")).Append('\n');
            if (l >= 3) b.Append(TipLines.F("$se_oly_bond_rage3", V(_recall, 2f).ToString("0.#"), (V(_frozenBonus, 0.25f) * 100f).ToString("0") + "%")).Append('\n');
            // Shows the configured count as it stands, without the floor at 0 that ExtraSpears
            // applies.
            if (l >= 4) b.Append(TipLines.F("$se_oly_bond_rage4", (_extraSpears != null ? _extraSpears.Value : 1).ToString())).Append('\n');
            return b.ToString();
        }

        // -------------------------------------------------------------------- scratch

        static readonly List<Character> s_chars = new List<Character>();
        /// <summary>
        /// Scratch lists reused by OnRageStart's sphere query, so a roar does not allocate new
        /// ones; both are cleared after each use.
        /// </summary>
        static readonly List<Collider> s_cols = new List<Collider>();
        /// <summary>
        /// Return hits since the last catch; OnAxeCatch reads it and resets it.
        /// </summary>
        static int s_returnHits;
        /// <summary>
        /// Frozen target of the hit in progress: BeforeHit sets it and AfterHit consumes it.
        /// </summary>
        static Character s_frozenTarget;

        /// <summary>The English terms of the set's tooltip lines.</summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "se_oly_bond_head", "Bond of the Bear (Leviathan Axe, Draupnir Spear)" },
            { "se_oly_bond_stamina", "Attacks and throws cost {0} less stamina" },
            { "se_oly_bond_runic", "Runic attacks deal {0} more damage" },
            { "se_oly_bond_runic3", "Runic attacks recharge {0} faster" },
            { "se_oly_bond_freeze", "A full-bar Rage with the axe freezes enemies within {0} m" },
            { "se_oly_bond_feed", "Axe catches, spear blasts and frozen kills fill the bar" },
            { "se_oly_bond_rage3", "In Rage: axe recall x{0}, frozen enemies take {1} more" },
            { "se_oly_bond_rage4", "In Rage: throws cost no stamina, {0} more spear out" },
        };
    }
}
