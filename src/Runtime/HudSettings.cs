/*
 * Holds the Olympian HUD's settings as BepInEx config entries, all bound by BindConfig under one
 * section, plus the English texts for the labels the HUD draws itself. The fields stay null until
 * BindConfig runs, so readers check for null first: On does this for the master switch, and
 * OlyHud's Drop and BlockSize fall back to their defaults when LowerHud or HudSize is unset.
 * OlyHud reads On each frame to decide whether to build or tear down the HUD, then reads
 * HideKeyHints, LowerHud and HudSize while it runs.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace OlympianArsenal.Runtime {
  // Our own HUD: small Greek masks (left: the guardian power circle with
  // health / stamina / eitr / food; right: the weapon runes and the armor
  // ability circle), rune icons on the compass, and a clock under it.
  internal static class HudSettings {
    /// <summary>
    /// Serves as the section for every entry and also as the key of the master switch, so that
    /// switch shows under the section's own name.
    /// </summary>
    public const string Section = "Olympian HUD";

    /// <summary>
    /// The master switch: when it is off, OlyHud.Tick tears down any built root and the game's HUD
    /// is shown again.
    /// </summary>
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> LeftBlock;
    public static ConfigEntry<bool> RightBlock;
    public static ConfigEntry<bool> Compass;
    public static ConfigEntry<bool> Clock;
    public static ConfigEntry<bool> Players;
    /// <summary>
    /// When on, the tombstone ignores PinRange; when off, it fades out like any other pin.
    /// </summary>
    public static ConfigEntry<bool> TombAlways;
    public static ConfigEntry<bool> HomeAlways;
    public static ConfigEntry<bool> MapBorder;
    /// <summary>
    /// OlyHud reads this every late frame: when on, the game's KeyHints and the other mod's admin
    /// icons are added to the transforms it hides.
    /// </summary>
    public static ConfigEntry<bool> HideKeyHints;
    /// <summary>
    /// OlyHud.Drop turns this into 46 units when on and 0 when off or not yet bound.
    /// </summary>
    public static ConfigEntry<bool> LowerHud;
    public static ConfigEntry<ClockMode> ClockFormat;
    /// <summary>
    /// OlyHud.BlockSize scales this by 1.05: 100 gives 1.05, 70 gives 0.735 and 150 gives 1.575.
    /// Before binding it counts as 100.
    /// </summary>
    public static ConfigEntry<int> HudSize;
    public static ConfigEntry<int> CompassSize;
    /// <summary>
    /// A percent from 0 to 50, where 0 turns the warning off.
    /// </summary>
    public static ConfigEntry<int> LowHealth;
    /// <summary>
    /// Seconds from 2 to 30, counted from the last activity before the blocks fade.
    /// </summary>
    public static ConfigEntry<int> FadeAfter;
    public static ConfigEntry<bool> FadeIdle;
    public static ConfigEntry<FadedLook> FadeLook;

    // How far away map pins still show on the compass.
    public static ConfigEntry<float> PinRange;

    /// <summary>
    /// Only chooses how the clock text is written: Hours12 gives 3:45 PM and Hours24 gives 15:45.
    /// </summary>
    public enum ClockMode { Hours12, Hours24 }
    /// <summary>
    /// Hidden removes faded blocks entirely, while Faint keeps them dimly visible.
    /// </summary>
    public enum FadedLook { Hidden, Faint }
    // The quiver's arrow row: shown or not, and where (null = shown, Default).
    public static ConfigEntry<bool> ArrowRow;
    public static ConfigEntry<ArrowPlace> ArrowRowPlace;
    /// <summary>
    /// The four places the quiver row can sit; Default puts it by the runic attacks at the bottom
    /// right.
    /// </summary>
    public enum ArrowPlace { Default, AboveHealth, UnderMinimap, RightEdge }

    /// <summary>
    /// Has to run before anything reads these fields, because they are null until then. Entries
    /// with range: use a BepInEx AcceptableValueRange, which holds saved and edited values within
    /// those bounds.
    /// </summary>
    public static void BindConfig(ConfigFile cfg) {
      // Off keeps the game's HUD (and the vanilla compass) exactly as
      // before: the parts below switch things on, and each of them hides only
      // the parts of the game's HUD it shows instead.
      Enabled = Cfg.Local(cfg, Section, Section, true,
        "Our own HUD in the Greek + Norse style. Off = no Olympian HUD at"
        + " all: the game's own HUD exactly as before. On = the parts"
        + " switched on below; each part hides only the game's parts it"
        + " shows instead.");
      // The parts below only switch pieces on. Each of them hides only the game's parts it shows
      // in their place.
      LeftBlock = Cfg.Local(cfg, Section, "Health, stamina and guardian power", true,
        "Bottom left: the guardian power circle with health, stamina, eitr"
        + " and the three foods. Off = the game's own."
      );
      RightBlock = Cfg.Local(cfg, Section, "Runic attacks and armor ability", true,
        "Bottom right: the weapon's three runes (specials and secondary"
        + " attack, with their cooldowns) and the armor ability circle"
        + " (Spartan Rage, Power of Thor). Off = the game's cooldown icons"
        + " and the old Rage / Thor bars."
      );
      Compass = Cfg.Local(cfg, Section, "Compass", true,
        "The compass along the top of the screen, with map pins.");
      TombAlways = Cfg.Local(cfg, Section, "Tombstone always on the compass", true,
        "Your own tombstone shows on the compass at any distance, in red and a"
        + " little bigger. Off = it shows like any other map pin (fading out"
        + " at the compass pin range).");
      HomeAlways = Cfg.Local(cfg, Section, "Home always on the compass", true,
        "Your home (the bed you spawn at) shows on the compass at any"
        + " distance, in green and a little bigger. Off = it shows like any"
        + " other map pin (fading out at the compass pin range).");
      Players = Cfg.Local(cfg, Section, "Other players on the compass", true,
        "Other players who show on the map (their \"Visible to other players\""
        + " is ticked) show on the compass with their name and distance,"
        + " fading out at the compass pin range. On the big map, the"
        + " \"Compass players\" button picks who shows and who shows at any"
        + " distance.");
      Clock = Cfg.Local(cfg, Section, "Clock", true,
        "The day, the time of day and the time under the compass.");
      MapBorder = Cfg.Local(cfg, Section, "Minimap border", true,
        "The iron border round the small map (Greek key left in the guardian"
        + " power's colour, runes right in the armor ability's).");
      HideKeyHints = Cfg.Local(cfg, Section, "Hide key hints", false,
        "Hides the game's key hints along the bottom right (Attack, Block,"
        + " Dodge ...) while the Olympian HUD is on.");
      LowerHud = Cfg.Local(cfg, Section, "Lower the HUD", false,
        "Moves the bottom left and bottom right blocks down to the screen's"
        + " edge. Off = they sit higher, clear of the game's key hints (turn"
        + " this on together with Hide key hints).");
      // The default is 300 metres, and the allowed range is 50 to 2000. Pins fade as they get
      // nearer this distance and disappear at it.
      PinRange = Cfg.Local(cfg, Section,
        "Compass pin range", 300f,
        "How far away (metres) map pins still show on the compass. They fade"
        + " as they get farther and are gone at this distance. Your home (the"
        + " bed you spawn at) and your tombstone always show, however far"
        + " away (each has its own switch).",
        range: new AcceptableValueRange<float>(50f, 2000f));
      ClockFormat = Cfg.Local(cfg, Section, "Clock format", ClockMode.Hours12,
        "12 hours (3:45 PM) or 24 hours (15:45).");
      // A percentage that is applied on top of the game's own GUI scale, not in place of it.
      HudSize = Cfg.Local(cfg, Section, "HUD size", 100,
        "Size of the two bottom blocks in percent (100 = as designed), on top"
        + " of the game's own GUI scale.",
        range: new AcceptableValueRange<int>(70, 150));
      // Uses the same 70 to 150 percent range as HudSize, but sizes only the compass and the
      // clock.
      CompassSize = Cfg.Local(cfg, Section, "Compass size", 100,
        "Size of the compass and the clock in percent (100 = as designed)."
        + " Big sizes can reach the hotbar's last slot.",
        range: new AcceptableValueRange<int>(70, 150));
      LowHealth = Cfg.Local(cfg, Section, "Low health warning", 25,
        "Below this much health (percent) the health bar pulses and the"
        + " iron frame round the bars glows red in a heartbeat, faster the"
        + " lower it gets. 0 = off.",
        range: new AcceptableValueRange<int>(0, 50));
      // Applies only to the two bottom blocks; the compass never fades.
      FadeIdle = Cfg.Local(cfg, Section, "Fade when idle", true,
        "The two bottom blocks fade out when nothing is happening (health,"
        + " stamina and eitr full, nothing cooling down, no damage taken) and"
        + " comes back at once when you fight, get hit, use stamina or draw a"
        + " weapon, and when the guardian power becomes ready. The compass"
        + " always stays.");
      FadeAfter = Cfg.Local(cfg, Section, "Fade after (seconds)", 5,
        "How long nothing must happen before the block fades out.",
        range: new AcceptableValueRange<int>(2, 30));
      FadeLook = Cfg.Local(cfg, Section, "Faded look", FadedLook.Hidden,
        "Hidden = faded blocks are gone; Faint = they stay as a faint ghost.");
      ArrowRow = Cfg.Local(cfg, Section, "Quiver arrow row", true,
        "The worn Runic Quiver's arrows as a row of slots, with their counts;"
        + " the one the bow shoots is lit. Off = no row.");
      ArrowRowPlace = Cfg.Local(cfg, Section, "Quiver arrow row place", ArrowPlace.Default,
        "Where the arrow row sits: Default = by the runic attacks (bottom"
        + " right), AboveHealth = above the health block, UnderMinimap = under"
        + " the small map, RightEdge = a column up the right edge.");
    }

    /// <summary>
    /// Returns false until BindConfig has run, so anything that asks too early treats the HUD as
    /// off rather than failing on a null entry.
    /// </summary>
    public static bool On => Enabled != null && Enabled.Value;

    // The visible labels we draw ourselves (rage, thor, levels, the clock,
    // the days) in English.
    public static readonly Dictionary<string, string> English
      = new Dictionary<string, string> {
        { "oly_hud_rage", "RAGE" },
        { "oly_hud_thor", "THOR" },
        { "oly_hud_level", "L{0}" },
        { "oly_hud_day", "Day {0}" },
        { "oly_hud_midnight", "Midnight" },
        { "oly_hud_night", "Night" },
        { "oly_hud_dawn", "Dawn" },
        { "oly_hud_morning", "Morning" },
        { "oly_hud_noon", "Noon" },
        { "oly_hud_afternoon", "Afternoon" },
        { "oly_hud_evening", "Evening" },
    };

  }
}
