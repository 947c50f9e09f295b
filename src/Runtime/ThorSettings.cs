/*
 * Binds every setting of the Thor set once through BindConfig and keeps the entries in static
 * fields. The public getters read those fields. Each getter returns its built-in default while its
 * field is still null, then clamps or floors the value. Per-level settings are stored as
 * slash-separated strings: PerLevel picks and parses the part for the set level, and D supplies
 * the matching default from the arrays below. BindConfig therefore has to run before any getter
 * reflects the player's config; before that, every getter answers with the same numbers the
 * bindings use as defaults.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// The Thor armor set's settings: the Power of Thor set ability, the set
/// passives and the Mjolnir Bond, plus the local choices for the bar, the
/// charged glow, the sparks and the storm cloud. Every value falls back to
/// its built-in default when the config is not bound.
/// </summary>
internal static class ThorSettings
{
  /// <summary>
  /// Together with each key, these section names decide where an entry is stored in the config
  /// file, so changing one moves those settings to a new entry and leaves the old value behind.
  /// </summary>
  public const string Section = "Thor Armor - Power of Thor";
  public const string PassiveSection = "Thor Armor - Set bonus";
  public const string BondSection = "Thor Armor - Mjolnir Bond";
  /// <summary>
  /// These fields stay null until BindConfig runs, which is why every getter below checks for null
  /// before reading Value.
  /// </summary>
  static ConfigEntry<bool>? _on, _deathEmpties;
  static ConfigEntry<float>? _perHit, _perFifth, _maxPerHit, _maxPerSecond,
      _perTaken, _maxPerTaken, _perParry, _minStart;
  static ConfigEntry<string>? _time, _charged, _bolt, _blastRadius;
  static ConfigEntry<int>? _boltEvery, _boltEveryFromL2, _chainsL3, _chainsL4;
  static ConfigEntry<float>? _boltGap, _chainShare, _chainRange, _blastDamage,
      _blastPush;
  static ConfigEntry<string>? _rod;
  static ConfigEntry<float>? _rodRange, _rodEvery;
  static ConfigEntry<float>? _stormSeconds;
  static ConfigEntry<bool>? _noWet, _frost, _lightning;
  static ConfigEntry<float>? _stormRunner;
  static ConfigEntry<string>? _carry;
  static ConfigEntry<float>? _hammerStamina;
  static ConfigEntry<bool>? _bond;
  static ConfigEntry<float>? _recall, _specialStamina, _specialCooldown,
      _pullSpeed, _pullDistance, _pullCooldownCut;
  /// <summary>
  /// Unlike the private fields, these entries are exposed directly with no fallback getter, so
  /// anything reading them must cope with null before BindConfig has run.
  /// </summary>
  internal static ConfigEntry<bool>? ShowBar, Sparks, Cloud;
  internal static ConfigEntry<float>? BarHeight, GlowStrength;

  /// <summary>
  /// English texts for the set's status effects, tooltips and messages.
  /// </summary>
  public static readonly Dictionary<string, string> English = new()
  {
    { "se_oly_thorset", "Power of Thor" },
    { "se_oly_thorset_tooltip",
      "Fill the bar by fighting, then press the set ability key." },
    { "se_oly_thor", "Power of Thor!" },
    { "se_oly_thor_tooltip",
      "The storm answers: your hits carry lightning and call bolts from the sky." },
    { "se_oly_thor_charged", "Lightning on every hit" },
    { "se_oly_thor_bolt", "Sky bolt (of the hit)" },
    { "se_oly_thor_wet", "Never wet" },
    { "se_oly_thor_resists", "resists {0}" },
    { "se_oly_thor_frost", "frost" },
    { "se_oly_thor_lightning", "lightning" },
    { "se_oly_thor_carry", "Carry {0}, hammer stamina {1}" },
    { "se_oly_thor_runner", "Stamina regen in rain {0}" },
    { "se_oly_thor_time", "A full bar lasts {0}" },
    { "se_oly_thor_every", "Sky bolt every {0} hits: {1}" },
    { "se_oly_thor_chains", "Bolts jump to {0} more enemies" },
    { "se_oly_thor_blast", "Full-bar blast: {0}" },
    { "se_oly_thor_rod", "Thrown Mjolnir zaps: {0}" },
    { "se_oly_thor_storm", "Thunderstorms fill the bar" },
    { "se_oly_thor_bond", "Mjolnir Bond" },
    { "se_oly_thor_bond1", "faster recall and pull" },
    { "se_oly_thor_bond2", "cheaper specials" },
    { "se_oly_thor_bond3", "faster cooldowns" },
    { "se_oly_thor_bond4", "stronger pull" },
    { "se_oly_thor_now", "You wear level {0} (lowest piece)" },
    { "se_oly_thor_held",
      "Held at level 1: the cross-biome upgrade costs are not in use (see the log)." },
    { "se_oly_thor_off", "Power of Thor is switched off on this server." },
    { "oly_thor_needhalf", "Power of Thor needs half a bar" },
    { "oly_thor_needfmt", "Power of Thor needs {0} of 100" },
    { "oly_thor_hud", "GOD OF THUNDER" },
  };

  /// <summary>
  /// D reads these arrays with the index Quality.Clamp(level) - 1, so each array needs an element
  /// for every level that clamp can return. Each holds the same four numbers as the default string
  /// bound for its setting.
  /// </summary>
  static readonly float[] DefTime = { 10f, 13f, 16f, 20f };
  static readonly float[] DefCharged = { 0.10f, 0.15f, 0.20f, 0.25f };
  static readonly float[] DefBolt = { 0.20f, 0.30f, 0.40f, 0.50f };
  static readonly float[] DefBlast = { 5f, 6f, 7f, 8f };
  static readonly float[] DefCarry = { 25f, 50f, 75f, 100f };
  static readonly float[] DefRod = { 0.10f, 0.15f, 0.20f, 0.25f };

  /// <summary>
  /// Binds the three synced sections first and the local "Thor Armor" choices last. Each Migrate
  /// call comes after the entry it names has been assigned, because it receives that entry.
  /// </summary>
  public static void BindConfig(ConfigFile cfg)
  {
    _on = Cfg.Synced(cfg, Section, "Power of Thor", true,
      "The Thor armor's set ability (tunic, legwraps, hood and cloak worn together): " +
      "fighting fills the bar, and the armor ability key turns it into a few seconds " +
      "of lightning. Off: no bar, no glow.");
    // The numeric entries carry an AcceptableValueRange, yet most getters clamp again. Those
    // getters therefore also return a bounded value when the field holds an out-of-range number.
    _perHit = Cfg.Synced(cfg, Section, "Points per hit", 1f,
      "Points for each hit you land on a creature (any weapon, arrows, throws, " +
      "specials). Players, tamed animals, trees, rocks and buildings never count. " +
      "The bar holds 100.",
      new AcceptableValueRange<float>(0f, 10f));
    _perFifth = Cfg.Synced(cfg, Section, "Points per fifth of health", 1f,
      "Extra points per hit for each fifth of the creature's max health the hit takes.",
      new AcceptableValueRange<float>(0f, 10f));
    _maxPerHit = Cfg.Synced(cfg, Section, "Max points per hit", 2f,
      "At most this many points from one hit.",
      new AcceptableValueRange<float>(0f, 20f));
    _maxPerSecond = Cfg.Synced(cfg, Section, "Max points per second from hits", 3f,
      "At most this many points a second from your hits.",
      new AcceptableValueRange<float>(0f, 50f));
    _perTaken = Cfg.Synced(cfg, Section, "Points per 2.5% of health lost", 0.5f,
      "Points when a creature hurts you: this many per 2.5% of your max health lost after armor.",
      new AcceptableValueRange<float>(0f, 10f));
    _maxPerTaken = Cfg.Synced(cfg, Section, "Max points per hit taken", 4f,
      "At most this many points from one hit you take.",
      new AcceptableValueRange<float>(0f, 50f));
    _perParry = Cfg.Synced(cfg, Section, "Points per parry", 3f, "Points for each clean parry.",
      new AcceptableValueRange<float>(0f, 25f));
    // MinStart clamps to the same 10–100 range declared here, so the getter never returns less
    // than 10 points.
    _minStart = Cfg.Synced(cfg, Section, "Minimum to start", 50f,
      "Power of Thor starts only with at least this many points (50 = half a bar); half a bar lasts half as long.",
      new AcceptableValueRange<float>(10f, 100f));
    _deathEmpties = Cfg.Synced(cfg, Section, "Death empties the bar", true,
      "When you die, Power of Thor ends and the bar empties.");
    // In every Migrate call, the second number equals the default just bound for that entry. For
    // example, 2f is the default of "Max points per hit".
    Cfg.Migrate(_maxPerHit, 3f, 2f, "1.3.0");
    Cfg.Migrate(_maxPerSecond, 5f, 3f, "1.3.0");
    Cfg.Migrate(_perTaken, 1f, 0.5f, "1.3.0");
    Cfg.Migrate(_maxPerTaken, 10f, 4f, "1.3.0");
    Cfg.Migrate(_perParry, 4f, 3f, "1.3.0");
    // The per-level entries are plain strings with no range, so their getters do the bounding
    // after parsing. FullTime, for example, keeps the result within 1–120 seconds.
    _time = Cfg.Synced(cfg, Section, "Full-bar time", "10 / 13 / 16 / 20",
      "Seconds a full bar lasts at set level 1 / 2 / 3 / 4.");
    _charged = Cfg.Synced(cfg, Section, "Lightning on every hit", "0.10 / 0.15 / 0.20 / 0.25",
      "While it burns, every hit you make carries this share of its damage again as lightning (0.10 = +10%), at set level 1 / 2 / 3 / 4. Thrown Mjolnir hits count.");
    // BoltEvery reads this entry only below set level 2. From level 2 it switches to the next
    // entry instead.
    _boltEvery = Cfg.Synced(cfg, Section, "Sky bolt every Nth hit", 4,
      "While it burns, every Nth hit on a creature calls a bolt from the sky onto it.",
      new AcceptableValueRange<int>(1, 20));
    _boltEveryFromL2 = Cfg.Synced(cfg, Section, "Sky bolt every Nth hit from level 2", 3,
      "The same from set level 2 on.",
      new AcceptableValueRange<int>(1, 20));
    _bolt = Cfg.Synced(cfg, Section, "Sky bolt damage", "0.20 / 0.30 / 0.40 / 0.50",
      "A sky bolt's lightning damage as a share of the hit that called it, at set level 1 / 2 / 3 / 4.");
    _boltGap = Cfg.Synced(cfg, Section, "Seconds between sky bolts", 1.5f,
      "At least this long between two sky bolts, so fast weapons don't call one every swing.",
      new AcceptableValueRange<float>(0f, 10f));
    // Chains reads this entry only at level 3, and the level 4 entry at level 4 and above. Below
    // level 3, chaining is fixed at 0 whatever these hold.
    _chainsL3 = Cfg.Synced(cfg, Section, "Bolt chains at level 3", 2,
      "From set level 3, each sky bolt jumps on to this many enemies near the first.",
      new AcceptableValueRange<int>(0, 10));
    _chainsL4 = Cfg.Synced(cfg, Section, "Bolt chains at level 4", 3,
      "The same at set level 4.",
      new AcceptableValueRange<int>(0, 10));
    _chainShare = Cfg.Synced(cfg, Section, "Chain damage", 0.5f,
      "Each chained bolt's damage as a share of the first bolt's.",
      new AcceptableValueRange<float>(0f, 1f));
    _chainRange = Cfg.Synced(cfg, Section, "Chain range", 8f,
      "How far (metres) from the first target a bolt can jump.",
      new AcceptableValueRange<float>(1f, 30f));
    _blastRadius = Cfg.Synced(cfg, Section, "Full-bar blast radius", "5 / 6 / 7 / 8",
      "Started from a FULL bar, a ring of lightning bursts out round you: its reach in metres at set level 1 / 2 / 3 / 4.");
    _blastDamage = Cfg.Synced(cfg, Section, "Full-bar blast damage", 1f,
      "The blast's lightning damage as a share of your weapon's damage (1 = 100%). It staggers and pushes back.",
      new AcceptableValueRange<float>(0f, 5f));
    _blastPush = Cfg.Synced(cfg, Section, "Full-bar blast push", 60f,
      "How hard the blast pushes enemies back (the game's push force; a sledge hits for about 60-100).",
      new AcceptableValueRange<float>(0f, 300f));
    _rod = Cfg.Synced(cfg, Section, "Lightning rod damage", "0.10 / 0.15 / 0.20 / 0.25",
      "While it burns, a thrown Mjolnir (flying, hovering, stuck or lying) zaps the nearest enemy near it " +
      "with this share of Mjolnir's damage as lightning, at set level 1 / 2 / 3 / 4 (0 = off).");
    _rodRange = Cfg.Synced(cfg, Section, "Lightning rod range", 8f,
      "How far (metres) from the thrown Mjolnir it finds an enemy.",
      new AcceptableValueRange<float>(1f, 30f));
    _rodEvery = Cfg.Synced(cfg, Section, "Lightning rod seconds", 1f,
      "Seconds between two zaps of the thrown Mjolnir.",
      new AcceptableValueRange<float>(0.25f, 10f));
    // StormSecondsPerPoint floors this at 0 but lets 0 through, so callers see 0 when the charge
    // is meant to be off.
    _stormSeconds = Cfg.Synced(cfg, Section, "Thunderstorm charge: seconds per point", 3f,
      "Standing outside (no roof over you) in a thunderstorm with the full set, the bar gains one point every this many seconds (not while it burns; 0 = off). Thunderstorm = a weather whose name holds \"thunder\".",
      new AcceptableValueRange<float>(0f, 60f));
    _noWet = Cfg.Synced(cfg, PassiveSection, "Never wet", true,
      "With the full set worn you never get the Wet effect.");
    _frost = Cfg.Synced(cfg, PassiveSection, "Frost resistant", true,
      "With the full set worn you are resistant to frost (no Freezing in the Mountains, as with the wolf armor).");
    _lightning = Cfg.Synced(cfg, PassiveSection, "Lightning resistant", true,
      "With the full set worn you are resistant to lightning; very resistant while Power of Thor burns.");
    _carry = Cfg.Synced(cfg, PassiveSection, "Carry weight", "25 / 50 / 75 / 100",
      "Extra carry weight with the full set worn, at set level 1 / 2 / 3 / 4.");
    _hammerStamina = Cfg.Synced(cfg, PassiveSection, "Hammer and club stamina cut", 0.20f,
      "Club and hammer attacks (Mjolnir too) cost this share less stamina with the full set worn (0.20 = 20% less).",
      new AcceptableValueRange<float>(0f, 0.9f));
    // The second number matches the 0.20 default of the hammer stamina cut bound just above.
    Cfg.Migrate(_hammerStamina, 0.12f, 0.20f, "1.3.0");
    _stormRunner = Cfg.Synced(cfg, PassiveSection, "Storm runner stamina regen", 0.15f,
      "With the full set worn, stamina comes back this much faster while you are out in rain or a storm (no roof over you; 0.15 = 15% faster).",
      new AcceptableValueRange<float>(0f, 2f));
    _bond = Cfg.Synced(cfg, BondSection, "Mjolnir Bond", true,
      "With the full Thor set worn, Mjolnir grows stronger by set level: L1 a faster recall, L2 cheaper specials, L3 faster special cooldowns, " +
      "L4 a stronger pull (each level keeps the ones below it); the pull's cooldown is shorter at every level.");
    _recall = Cfg.Synced(cfg, BondSection, "Recall speed (level 1)", 1.5f,
      "Mjolnir flies back this many times as fast.",
      new AcceptableValueRange<float>(1f, 4f));
    _specialStamina = Cfg.Synced(cfg, BondSection, "Special stamina cut (level 2)", 0.20f,
      "Mjolnir's special attacks cost this share less stamina.",
      new AcceptableValueRange<float>(0f, 0.9f));
    _specialCooldown = Cfg.Synced(cfg, BondSection, "Special cooldown cut (level 3)", 0.25f,
      "Mjolnir's special attacks recharge this share faster.",
      new AcceptableValueRange<float>(0f, 0.9f));
    _pullSpeed = Cfg.Synced(cfg, BondSection, "Pull speed (level 4)", 24f,
      "Mjolnir's pull flies you at this speed (m/s; without the bond: \"Pull speed\"). " +
      "24 is the most any flight goes: faster, the body could pass through a thin wall.",
      new AcceptableValueRange<float>(5f, 24f));
    _pullDistance = Cfg.Synced(cfg, BondSection, "Pull max distance (level 4)", 100f,
      "The pull reaches this far (metres).",
      new AcceptableValueRange<float>(10f, 200f));
    _pullCooldownCut = Cfg.Synced(cfg, BondSection, "Pull cooldown cut per level", 0.5f,
      "Mjolnir's pull cooldown is this many seconds shorter per set level (5 s pull cooldown: 4.5 / 4 / 3.5 / 3 s).",
      new AcceptableValueRange<float>(0f, 5f));
    // These entries use Cfg.Local under their own "Thor Armor" section, unlike the Cfg.Synced
    // entries above.
    ShowBar = Cfg.Local(cfg, "Thor Armor", "Show the Power of Thor bar", true,
      "A slim blue bar just above the game's adrenaline bar while you wear the full set and it holds points (temporary until the new HUD).");
    BarHeight = Cfg.Local(cfg, "Thor Armor", "Power of Thor bar height above the adrenaline bar", 35f,
      "How far above the game's adrenaline bar it sits (screen units).",
      new AcceptableValueRange<float>(0f, 300f));
    GlowStrength = Cfg.Local(cfg, "Thor Armor", "Charged glow strength", 1f,
      "How bright the runes (and Mjolnir with the set) glow as the bar fills (0 = never, 1 = as designed). Only on your screen.",
      new AcceptableValueRange<float>(0f, 3f));
    Sparks = Cfg.Local(cfg, "Thor Armor", "Lightning sparks while active", true,
      "Blue sparks crackle round a wearer while Power of Thor burns (on your screen).");
    Cloud = Cfg.Local(cfg, "Thor Armor", "Storm cloud while active", true,
      "A thundercloud hangs over a wearer while Power of Thor burns, raining round them, lightning flickering in it (on your screen; nobody's weather changes).");
  }

  /// <summary>
  /// Returns the entry's value once bound, otherwise the default given by the caller. Every float
  /// getter funnels through here, so each default appears twice: in BindConfig and at the getter.
  /// </summary>
  static float V(ConfigEntry<float>? e, float def) => e != null ? e.Value : def;

  /// <summary>Per-set-level value from a "0.10 / 0.15 / 0.20 / 0.25" string.</summary>
  internal static float PerLevel(ConfigEntry<string>? e, int level, float def)
  {
    // A null entry or an empty string returns def. def is the level's element from the default
    // array, not a shared constant.
    if (e == null || string.IsNullOrEmpty(e.Value)) return def;
    var p = e.Value.Split('/');
    // The index is clamped to the last part, so a shorter string repeats its last number for
    // higher levels. With "10 / 13" at a level that clamps to 4, the index becomes 1 and the
    // result is 13. A single number such as "12" applies at every level.
    int i = Mathf.Clamp(Quality.Clamp(level) - 1, 0, p.Length - 1);
    // Each part is trimmed and parsed with the invariant culture. " 0.20 " gives 0.20. Because
    // NumberStyles.Float does not allow thousands separators, a part written as "0,20" fails to
    // parse and falls back to def for that level.
    return float.TryParse(p[i].Trim(), NumberStyles.Float,
      CultureInfo.InvariantCulture, out var v) ? v : def;
  }

  /// <summary>
  /// Relies on Quality.Clamp to keep the index inside the four-element default arrays.
  /// </summary>
  static float D(float[] a, int level) => a[Quality.Clamp(level) - 1];

  /// <summary>
  /// The bool getters treat an unbound entry as true, matching the true defaults bound for these
  /// switches.
  /// </summary>
  public static bool On => _on == null || _on.Value;
  public static bool DeathEmpties => _deathEmpties == null || _deathEmpties.Value;
  public static float PerHit => V(_perHit, 1f);
  public static float PerFifth => V(_perFifth, 1f);
  public static float MaxPerHit => V(_maxPerHit, 2f);
  public static float MaxPerSecond => V(_maxPerSecond, 3f);
  public static float PerTaken => V(_perTaken, 0.5f);
  public static float MaxPerTaken => V(_maxPerTaken, 4f);
  public static float PerParry => V(_perParry, 3f);
  /// <summary>
  /// Clamped again here, so a value outside the range still yields 10–100. With the defaults, 50
  /// points, half a bar, is the threshold.
  /// </summary>
  public static float MinStart => Mathf.Clamp(V(_minStart, 50f), 10f, 100f);

  public static float FullTime(int level) =>
    Mathf.Clamp(PerLevel(_time, level, D(DefTime, level)), 1f, 120f);
  /// <summary>
  /// The share passes through PerLevel and is then held within 0–5. With the default string at
  /// level 2, this returns 0.15, meaning +15% of a hit's damage as lightning.
  /// </summary>
  public static float Charged(int level) =>
    Mathf.Clamp(PerLevel(_charged, level, D(DefCharged, level)), 0f, 5f);
  public static float BoltShare(int level) =>
    Mathf.Clamp(PerLevel(_bolt, level, D(DefBolt, level)), 0f, 5f);
  /// <summary>
  /// Chooses the entry by level: below 2 it uses the every-Nth setting (default 4), from 2 on the
  /// level 2 setting (default 3). Mathf.Max keeps the count at least 1.
  /// </summary>
  public static int BoltEvery(int level) => Mathf.Max(1,
    Quality.Clamp(level) >= 2
      ? _boltEveryFromL2 != null ? _boltEveryFromL2.Value : 3
      : _boltEvery != null ? _boltEvery.Value : 4);
  public static float BoltGap => Mathf.Max(0f, V(_boltGap, 1.5f));
  /// <summary>
  /// Returns 0 below level 3, the level 3 entry (default 2) at level 3, and the level 4 entry
  /// (default 3) from level 4. Each branch is floored at 0.
  /// </summary>
  public static int Chains(int level) => Quality.Clamp(level) >= 4
    ? Mathf.Max(0, _chainsL4 != null ? _chainsL4.Value : 3)
    : Quality.Clamp(level) >= 3
      ? Mathf.Max(0, _chainsL3 != null ? _chainsL3.Value : 2)
      : 0;
  /// <summary>
  /// Clamp01 keeps a chained bolt's damage between none and equal to the first bolt's. With the
  /// default 0.5, a 40-damage first bolt chains for 20.
  /// </summary>
  public static float ChainShare => Mathf.Clamp01(V(_chainShare, 0.5f));
  public static float ChainRange => Mathf.Max(1f, V(_chainRange, 8f));
  /// <summary>
  /// Parsed per level like the other strings, then kept within 0–30 metres. The default string
  /// gives 5 at level 1 and 8 at level 4.
  /// </summary>
  public static float BlastRadius(int level) =>
    Mathf.Clamp(PerLevel(_blastRadius, level, D(DefBlast, level)), 0f, 30f);
  public static float BlastDamage => Mathf.Max(0f, V(_blastDamage, 1f));
  public static float BlastPush => Mathf.Max(0f, V(_blastPush, 60f));
  /// <summary>
  /// The lightning rod's damage as a share of the thrown Mjolnir's damage,
  /// per the set level; 0 switches the rod off.
  /// </summary>
  public static float RodShare(int level) =>
    Mathf.Clamp(PerLevel(_rod, level, D(DefRod, level)), 0f, 5f);
  /// <summary>
  /// The rod's range is clamped to the bound 1–30 metres. RodEvery below is floored at 0.25
  /// seconds, the same lower limit as its bound range.
  /// </summary>
  public static float RodRange => Mathf.Clamp(V(_rodRange, 8f), 1f, 30f);
  public static float RodEvery => Mathf.Max(0.25f, V(_rodEvery, 1f));
  public static float StormSecondsPerPoint => Mathf.Max(0f, V(_stormSeconds, 3f));
  public static float StormRunner => Mathf.Clamp(V(_stormRunner, 0.15f), 0f, 2f);
  public static bool NoWet => _noWet == null || _noWet.Value;
  public static bool Frost => _frost == null || _frost.Value;
  public static bool Lightning => _lightning == null || _lightning.Value;
  /// <summary>
  /// Carry weight parses the per-level string and clamps it to 0–1000. The default string gives 25
  /// at level 1 and 100 at level 4.
  /// </summary>
  public static float Carry(int level) =>
    Mathf.Clamp(PerLevel(_carry, level, D(DefCarry, level)), 0f, 1000f);
  public static float HammerStamina => Mathf.Clamp(V(_hammerStamina, 0.2f), 0f, 0.9f);
  public static bool Bond => _bond == null || _bond.Value;
  /// <summary>
  /// RecallSpeed is floored at 1, so the bond never makes the recall slower than without it.
  /// </summary>
  public static float RecallSpeed => Mathf.Max(1f, V(_recall, 1.5f));
  public static float SpecialStaminaCut => Mathf.Clamp(V(_specialStamina, 0.2f), 0f, 0.9f);
  public static float SpecialCooldownCut => Mathf.Clamp(V(_specialCooldown, 0.25f), 0f, 0.9f);
  /// <summary>
  /// These two getters apply no clamp of their own and return the entry's value as read.
  /// </summary>
  public static float PullSpeed => V(_pullSpeed, 24f);
  public static float PullDistance => V(_pullDistance, 100f);
  /// <summary>
  /// Floored at 0 so the per-level cut never becomes negative.
  /// </summary>
  public static float PullCooldownCut => Mathf.Max(0f, V(_pullCooldownCut, 0.5f));
}
