/*
 * Holds the item's constants, config entries, English strings, upgrade-cost path and per-level
 * surface specs. BindConfig creates every entry and wires change handlers. Those handlers push
 * values into ChaosBladesRig and ChaosChainHeat, refresh the quality looks, toggle the warmth, or
 * re-lay the back pose. PushRigSettings runs once during binding and again on each relevant
 * change, so static rig fields always reflect the current settings. SurfacesFor is the callback
 * QualityLooks uses to build the blade materials for each level, and it re-reads the eye-gem and
 * rune-glow settings each time it is called.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;

namespace OlympianArsenal.Weapons {
  // Twin fire blades: slash plus fire damage, a long whip-like primary attack, and the
  // atgeir's 360 spin as the secondary attack. The fit in the hands comes from
  // oly_tune chaosR / chaosL.
  internal static partial class BladesOfChaos {
    /// <summary>
    /// IsOurs accepts an item whose drop prefab has this name or whose shared name is Token, so
    /// either match identifies the weapon.
    /// </summary>
    public const string Prefab = "OLY_BladesOfChaos";
    /// <summary>
    /// Used as the item's name; the English table holds the same key without the leading $.
    /// </summary>
    public const string Token = "$item_oly_bladesofchaos";
    /// <summary>
    /// The clone source; BuildVisuals needs the material on its attach/skoll child.
    /// </summary>
    private const string BasePrefab = "KnifeSkollAndHati";
    private const string Obj = "blades_of_chaos_r.obj";

    private static readonly Vector3 HiltLocal = new Vector3(0f, -0.11f, 0f);
    /// <summary>
    /// A 180° turn about the (0, 1, 1) diagonal: it swaps local y and z and flips x. The y-up blade
    /// mesh therefore points along z. Used for the hand blades and the ground cross.
    /// </summary>
    private static readonly Quaternion MeshInHand =
        new Quaternion(0f, 0.7071068f, 0.7071068f, 0f);

    /// <summary>
    /// One key shared by Build, Attach and Refresh in QualityLooks, so a refresh reaches every
    /// renderer registered under it.
    /// </summary>
    private const string LookKey = "chaos";
    private const string PowerSE = "SE_OLY_ChaosPower"; // the Progression unlock status effect

    // Combat numbers from the config file only.
    private static ConfigEntry<float> _slash, _slashPerLevel, _fire, _firePerLevel,
        _reach, _spinStamina, _spinRange, _spinRangeLow, _lightIntensity;
    /// <summary>
    /// Read by other classes and copied into ChaosBladesRig by PushRigSettings.
    /// </summary>
    internal static ConfigEntry<Vector3> OffsetR, OffsetL, EulerR, EulerL;
    internal static ConfigEntry<float> ModelScale;
    internal static ConfigEntry<bool> Chains;
    internal static ConfigEntry<float> WrapRadius, WrapArmour;
    internal static ConfigEntry<float> ChainWidth;
    internal static ConfigEntry<bool> SpinFlyOut;
    internal static ConfigEntry<ChainGlowStyle> ChainGlow;
    // Flames fade when you stop fighting (local — how it looks to you; remote players
    // see their own setting).
    internal static ConfigEntry<bool> FlamesOnlyWhenFighting;
    /// <summary>
    /// Allowed range is 0.5 to 60 seconds.
    /// </summary>
    internal static ConfigEntry<float> FlamesLinger;
    // Parked over the back shield by default, shown on the body while the item is worn. 
    internal static ConfigEntry<Vector3> BackOffset, BackEuler;
    // Angle (degrees) between the two sheathed blades, in every pose — on the back, on
    // the ground, on item stands: 76 = the codex X (38 deg each side of vertical).
    internal static ConfigEntry<float> BackSpread;
    /// <summary>
    /// The fallback wherever BackSpread is still null.
    /// </summary>
    private const float DefaultSpread = 76f;
    // where each hand holds the blade (model space): 14 cm apart.
    private const float GripApart = 0.14f;
    /// <summary>
    /// The two blades sit at ±0.02 m depth, so their meshes do not share one plane where they
    /// cross.
    /// </summary>
    private const float CrossDepth = 0.02f;
    /// <summary>
    /// No change handler is attached to the scare setting here; it is read only when the prefab is
    /// built.
    /// </summary>
    private static ConfigEntry<bool> _scareFire, _warmth, _warmthSheathed;
    // the crossed pair on the back and on the ground, re-laid when the settings change
    private static Transform s_backCross, s_groundCross;

    /// <summary>
    /// Keys have no $ prefix, while code refers to them as $key. The {0} and {1} slots are filled
    /// by whatever formats the unlock tooltips.
    /// </summary>
    public static readonly Dictionary<string, string> English = new Dictionary<string, string> {
      { "item_oly_bladesofchaos", "Blades of Chaos" },
      { "item_oly_bladesofchaos_description", "Twin blades of the underworld, chained to your arms." },
      { "se_oly_chaospower", "Powers" },
      // the tooltip and upgrade-menu strings
      { "oly_chaos_level", "Level {0}" },
      { "oly_chaos_locked", "not yet unlocked" },
      { "oly_chaos_hotter", "Hotter flames: burns last {0} s, +{1}% fire damage" },
      { "oly_chaos_ember", "Ember burst: every {0} hits on one enemy set off a fire burst around it" },
      { "oly_chaos_cyclone", "Cyclone of Chaos: the spin flings the blades out on their chains" },
      { "oly_chaos_now_hotter", "Burns {0} s, +{1}% fire" },
      { "oly_chaos_now_ember", "Ember burst every {0} hits" },
      { "oly_chaos_now_cyclone", "Spin: Cyclone of Chaos" },
      { "oly_chaos_later_hotter", "hotter flames" },
      { "oly_chaos_later_ember", "ember burst" },
      { "oly_chaos_later_cyclone", "Cyclone of Chaos" },
      { "se_oly_chaosflame", "Chaos flames" },
    };

    /// <summary>
    /// Blood swaps the bright ember gem texture for the deep one in SurfacesFor.
    /// </summary>
    internal enum EyeGemColour { Ember, Blood }
    private static ConfigEntry<EyeGemColour> _eyeGem;
    private const float DefaultRuneGlow = 1.5f;
    // The glow on the chaos (rune) blades — the fire in the rune tree and
    // the inscription on the blades. 0 = off.
    internal static ConfigEntry<float> RuneGlowLevel;
    /// <summary>
    /// A grey colour, so it scales the emission evenly: 1.5 gives (1.5, 1.5, 1.5) and 0 turns the
    /// glow off. Before binding it falls back to the default.
    /// </summary>
    private static Color RuneGlow {
      get { float v = RuneGlowLevel != null ? RuneGlowLevel.Value : DefaultRuneGlow; return new Color(v, v, v); }
    }
    /// <summary>
    /// The first number in each Classic row matches the Craft string (16, 2, 3, 4) and the second
    /// matches Level2 (5, 1, 2, with Chain's 0 left out). WeaponId 2 is the same id Register passes
    /// for the status effect, hit hook and tooltips.
    /// </summary>
    internal static readonly UpgradeCosts.Path Costs = new UpgradeCosts.Path {
      Prefab = Prefab, Weapon = "Blades of Chaos", WeaponId = 2,
      Classic = new[] {
        new UpgradeCosts.Row("Iron", 16, 5), new UpgradeCosts.Row("Chain", 2, 0),
        new UpgradeCosts.Row("SurtlingCore", 3, 1), new UpgradeCosts.Row("LeatherScraps", 4, 2) },
      Craft = "Iron:16, Chain:2, SurtlingCore:3, LeatherScraps:4",
      Level2 = "Iron:5, SurtlingCore:1, LeatherScraps:2",
      Level3 = "Silver:10, Obsidian:5, SurtlingCore:2",
      Level4 = "BlackMetal:15, Silver:5, SurtlingCore:4",
      Where2 = "$oly_where_swamp", Where3 = "$oly_where_mountains", Where4 = "$oly_where_plains",
    };

    /// <summary>
    /// Must run before Register and before any PushRigSettings call, since both read these entries
    /// without checking for null.
    /// </summary>
    public static void BindConfig(ConfigFile cfg) {
      _slash = Cfg.Baked(cfg, "Blades of Chaos", "Slash damage", 48f,
          "Base slash damage.", null);
      _slashPerLevel = Cfg.Baked(cfg, "Blades of Chaos", "Slash per upgrade", 5f,
          "Extra slash damage per quality level.", null);
      _fire = Cfg.Baked(cfg, "Blades of Chaos", "Fire damage", 24f,
          "Base fire damage (sets enemies burning).", null);
      _firePerLevel = Cfg.Baked(cfg, "Blades of Chaos", "Fire per upgrade", 4f,
          "Extra fire damage per quality level.", null);
      Cfg.Migrate(_slash, 40f, 48f, "2.0.0");
      Cfg.Migrate(_slashPerLevel, 4f, 5f, "2.0.0");
      Cfg.Migrate(_fire, 20f, 24f, "2.0.0");
      Cfg.Migrate(_firePerLevel, 3f, 4f, "2.0.0");
      _reach = Cfg.Baked(cfg, "Blades of Chaos", "Reach", 4.5f,
          "Reach of the whip-like primary attack in metres (vanilla knives: ~1.8).", null);
      _spinStamina = Cfg.Baked(cfg, "Blades of Chaos", "Cyclone of Chaos stamina", 30f,
          "Stamina cost of the 360° spin.", null);
      _spinRange = Cfg.Synced(cfg, "Blades of Chaos", "Cyclone of Chaos range", 4.5f,
          "Radius (m) of the full Cyclone of Chaos, where the blades are thrown out on their chains.", null);
      _spinRangeLow = Cfg.Synced(cfg, "Blades of Chaos", "Spin range below Cyclone level", 3f,
          "Radius (m) of the ordinary spin before the Cyclone unlocks, or with it switched off (vanilla atgeir spin: 3).", null);
      // Has to come before the Cyclone handlers at the end, which reach into the entries this call
      // creates.
      ChaosUnlocks.BindConfig(cfg, "Blades of Chaos");
      _lightIntensity = Cfg.Baked(cfg, "Blades of Chaos", "Fire light intensity", 0.8f,
          "Brightness of each blade's firelight (0 = off). At 1, two blades together are about as bright as a torch.", null);
      Cfg.Migrate(_lightIntensity, 1f, 0.8f, "1.0.0");
      FlamesOnlyWhenFighting = Cfg.Local(cfg, "Blades of Chaos", "Flames only when fighting", true,
          "Show the fire along the blades only while you fight: it flares up when a blade hits a creature (and during the spin), stays for \"Flames linger\" seconds after the last hit and goes out again, so the blades' pattern shows while you walk. " +
          "The firelight, the fire that keeps animals away and the warmth stay as they are. Off: the blades burn all the time, as before. " +
          "Changes live; your own view (what other players see follows their setting).", null);
      FlamesLinger = Cfg.Local(cfg, "Blades of Chaos", "Flames linger", 6f,
          "Seconds the flames keep burning after your last hit on a creature.",
          new AcceptableValueRange<float>(0.5f, 60f));
      _warmth = Cfg.Synced(cfg, "Blades of Chaos", "Warmth", true,
          "While equipped, the blades' fire keeps you warm: no Cold or Freezing (like the wolf cape), which also means frost resistance.", null);
      _warmthSheathed = Cfg.Synced(cfg, "Blades of Chaos", "Warmth while sheathed", true,
          "Keep the warmth while the blades are on your back, not only while drawn.", null);
      // applied live
      _warmth.SettingChanged += (_, __) => ChaosWarmth.Enabled = _warmth.Value;
      _warmthSheathed.SettingChanged += (_, __) => ChaosWarmth.WhileSheathed = _warmthSheathed.Value;
      // Copied once now as well, so the warmth has its values from the start and not only after a
      // change.
      ChaosWarmth.Enabled = _warmth.Value;
      ChaosWarmth.WhileSheathed = _warmthSheathed.Value;
      _eyeGem = Cfg.Local(cfg, "Blades of Chaos", "Eye gem", EyeGemColour.Ember,
          "Colour of the glowing gems in the guards' eye sockets.", null);
      // A refresh rebuilds the looks through SurfacesFor, which re-reads the eye gem and RuneGlow;
      // the same holds for the rune glow handler.
      _eyeGem.SettingChanged += (_, __) => QualityLooks.Refresh(LookKey);
      RuneGlowLevel = Cfg.Local(cfg, "Blades of Chaos", "Rune glow", DefaultRuneGlow,
          "Brightness of the fire in the rune tree and the inscription on the blades, from level 2 (level 1 has plain silver runes with no glow). It glows all the time, flames or not; 0 = off. " +
          "Changes live.",
          new AcceptableValueRange<float>(0f, 4f));
      RuneGlowLevel.SettingChanged += (_, __) => QualityLooks.Refresh(LookKey);
      _scareFire = Cfg.Baked(cfg, "Blades of Chaos", "Scare fire-fearing creatures", true,
          "While drawn, the blades count as fire like a carried torch: creatures that fear fire keep away.", null);
      Chains = Cfg.Local(cfg, "Blades of Chaos", "Show chains", true,
          "Draw the chains from the forearms to the blades.", null);
      WrapRadius = Cfg.Local(cfg, "Blades of Chaos", "Chain wrap radius", 0.07f,
          "How far (m) the chain wraps out from the forearm bone. Raise it if the chain sinks into your arms.",
          new AcceptableValueRange<float>(0.03f, 0.15f));
      Cfg.Migrate(WrapRadius, 0.058f, 0.07f, "1.0.0");
      ChainWidth = Cfg.Local(cfg, "Blades of Chaos", "Chain thickness", 0.045f,
          "Thickness (m) of the chains.",
          new AcceptableValueRange<float>(0.015f, 0.12f));
      SpinFlyOut = Cfg.Local(cfg, "Blades of Chaos", "Cyclone blades fly out", true,
          "During Cyclone of Chaos the blades fly out on their chains to the spin's damage radius.", null);
      WrapArmour = Cfg.Local(cfg, "Blades of Chaos", "Chain wrap extra with chest armour", 0.046f,
          "Extra wrap radius (m) while chest armour (which covers the arms) is worn.",
          new AcceptableValueRange<float>(0f, 0.1f));
      Cfg.Migrate(WrapArmour, 0.016f, 0.046f, "1.0.0");
      ChainGlow = Cfg.Local(cfg, "Blades of Chaos", "Chain glow", ChainGlowStyle.Links,
          "With Looks / Upgrade looks on, the chains glow from the pommel out from level 2 (level 4: the whole chain). Links: each heated link glows in its own shape. Band: a glowing core down the middle of the chain (try it if the glowing links don't sit on the chain's links). Off: no chain glow. Changes live.", null);
      OffsetR = Cfg.Advanced(cfg, "Debug: model fit", "Chaos right offset", Vector3.zero,
          "Right blade position in the hand (oly_tune chaosR).", null);
      EulerR = Cfg.Advanced(cfg, "Debug: model fit", "Chaos right rotation", Vector3.zero,
          "Right blade extra rotation (degrees).", null);
      OffsetL = Cfg.Advanced(cfg, "Debug: model fit", "Chaos left offset", Vector3.zero,
          "Left blade position in the hand (oly_tune chaosL).", null);
      EulerL = Cfg.Advanced(cfg, "Debug: model fit", "Chaos left rotation", Vector3.zero,
          "Left blade extra rotation (degrees).", null);
      ModelScale = Cfg.Advanced(cfg, "Debug: model fit", "Chaos scale", 1f,
          "Blade scale in the hands.", null);
      BackOffset = Cfg.Advanced(cfg, "Debug: model fit", "Chaos back offset", new Vector3(0f, 0.10f, 0f),
          "Where the crossed blades sit on your back, in metres from the back slot: x = to your right, y = up, z = forward (into the back). (0, 0, 0) = the blades cross right at the slot. Changes live.", null);
      BackEuler = Cfg.Advanced(cfg, "Debug: model fit", "Chaos back rotation", Vector3.zero,
          "Extra turn of the crossed blades, in degrees: x tilts the tips towards (+) or away from (-) your back, y turns the pair about the vertical, z leans the whole X to your left (+) or right (-). (0, 0, 0) = upright and flat on the back, like the inventory icon. Changes live.", null);
      // Its 10 to 150 range lies inside LayoutCross's 1 to 179 clamp, so the clamp only matters
      // for values that bypass this entry.
      BackSpread = Cfg.Advanced(cfg, "Debug: model fit", "Chaos back spread", DefaultSpread,
          "Angle (degrees) between the two sheathed blades (also on the ground and on item stands): 76 = the inventory icon's X, 38 degrees each side of vertical. Changes live.",
          new AcceptableValueRange<float>(10f, 150f));
      // 68 -> 76: the inventory icon's X is 76 deg (38 each side of vertical)
      Cfg.Migrate(BackSpread, 68f, DefaultSpread, "1.2.0");
      // All three back settings re-lay the crosses and re-pose the local back at once.
      BackOffset.SettingChanged += (_, __) => RefreshBack();
      BackEuler.SettingChanged += (_, __) => RefreshBack();
      BackSpread.SettingChanged += (_, __) => RefreshBack();
      // The first push happens before any handler exists, so the rig starts with the bound values.
      PushRigSettings();
      FlamesOnlyWhenFighting.SettingChanged += (_, __) => PushRigSettings();
      FlamesLinger.SettingChanged += (_, __) => PushRigSettings();
      OffsetR.SettingChanged += (_, __) => PushRigSettings();
      OffsetL.SettingChanged += (_, __) => PushRigSettings();
      EulerR.SettingChanged += (_, __) => PushRigSettings();
      EulerL.SettingChanged += (_, __) => PushRigSettings();
      ModelScale.SettingChanged += (_, __) => PushRigSettings();
      Chains.SettingChanged += (_, __) => PushRigSettings();
      WrapRadius.SettingChanged += (_, __) => PushRigSettings();
      WrapArmour.SettingChanged += (_, __) => PushRigSettings();
      ChainWidth.SettingChanged += (_, __) => PushRigSettings();
      SpinFlyOut.SettingChanged += (_, __) => PushRigSettings();
      ChainGlow.SettingChanged += (_, __) => PushRigSettings();
      // Only the full Cyclone range reaches the rig; the low spin range is not pushed.
      _spinRange.SettingChanged += (_, __) => PushRigSettings();
      ChaosUnlocks.Cyclone.On.SettingChanged += (_, __) => PushRigSettings();
      ChaosUnlocks.Cyclone.Level.SettingChanged += (_, __) => PushRigSettings();
    }

    /// <summary>
    /// Copies values into static fields on each call. The unguarded reads need every entry bound.
    /// Only the last three are null-checked.
    /// </summary>
    public static void PushRigSettings() {
      ChaosBladesRig.OffsetR = OffsetR.Value;
      ChaosBladesRig.OffsetL = OffsetL.Value;
      ChaosBladesRig.EulerR = EulerR.Value;
      ChaosBladesRig.EulerL = EulerL.Value;
      ChaosBladesRig.Scale = ModelScale.Value;
      ChaosBladesRig.ChainsOn = Chains.Value;
      ChaosBladesRig.WrapRadius = WrapRadius.Value;
      ChaosBladesRig.WrapArmourExtra = WrapArmour.Value;
      ChaosBladesRig.ChainWidth = ChainWidth.Value;
      ChaosBladesRig.SpinFlyOut = SpinFlyOut.Value;
      ChaosBladesRig.SpinReach = _spinRange.Value;
      ChaosBladesRig.CycloneOn = ChaosUnlocks.Cyclone.On.Value;
      ChaosBladesRig.CycloneLevel = ChaosUnlocks.Cyclone.Level.Value;
      if (ChainGlow != null) ChaosChainHeat.Style = ChainGlow.Value;
      if (FlamesOnlyWhenFighting != null) ChaosBladesRig.FlamesGated = FlamesOnlyWhenFighting.Value;
      if (FlamesLinger != null) ChaosBladesRig.FlamesLinger = FlamesLinger.Value;
    }

    /// <summary>
    /// Called with a quality level, which is clamped first. Textures fall back to the base design
    /// when no per-quality one exists. Gem emission e is 0 at q 1, then 0.5, 0.95 and 1.4 for q 2
    /// to 4; the deep gem gets 0.7 of that (0.98 at q 4). Blood changes the gem's texture but keeps
    /// its emission.
    /// </summary>
    private static Dictionary<string, SurfaceSpec> SurfacesFor(int level) {
      int q = Quality.Clamp(level);
      string design = WeaponVisuals.TextureOr("OLY_ChaosR_Design_Q" + q, "OLY_ChaosR_Design");
      string glow = WeaponVisuals.TextureOr("OLY_ChaosR_DesignGlow_Q" + q, "OLY_ChaosR_DesignGlow_Q1");
      float e = q <= 1 ? 0f : 0.5f + 0.45f * (q - 2);
      bool blood = _eyeGem != null && _eyeGem.Value == EyeGemColour.Blood;
      return new Dictionary<string, SurfaceSpec> {
        { "OLY_ChaosR_Design", new SurfaceSpec { Texture = design,
            Metallic = 0.55f, Glossiness = 0.5f, MetalColor = new Color(0.92f, 0.92f, 0.92f),
            EmissionTexture = glow, Emission = RuneGlow } },
        // the eye gems: bright ember (brighter with each level), or dark blood
        { "OLY_ChaosR_Ember", new SurfaceSpec { Texture = blood ? "OLY_ChaosR_EmberDeep" : "OLY_ChaosR_Ember",
            Metallic = 0f, Glossiness = 0.8f, Emission = new Color(e, e, e) } },
        { "OLY_ChaosR_EmberDeep", new SurfaceSpec { Texture = "OLY_ChaosR_EmberDeep",
            Metallic = 0f, Glossiness = 0.8f, Emission = new Color(e * 0.7f, e * 0.7f, e * 0.7f) } },
        { "OLY_ChaosR_Claw", new SurfaceSpec { Texture = "OLY_ChaosR_Claw",
            Metallic = 0.6f, Glossiness = 0.55f, MetalColor = new Color(0.9f, 0.9f, 0.9f) } },
        { "OLY_ChaosR_HeadSide", new SurfaceSpec { Texture = "OLY_ChaosR_HeadSide",
            Metallic = 0.55f, Glossiness = 0.5f, MetalColor = new Color(0.9f, 0.9f, 0.9f) } },
        { "OLY_ChaosR_Iron", new SurfaceSpec { Texture = "OLY_ChaosR_Iron",
            Metallic = 0.7f, Glossiness = 0.45f, MetalColor = new Color(0.85f, 0.85f, 0.85f) } },
        { "OLY_ChaosR_Leather", new SurfaceSpec { Texture = "OLY_ChaosR_Leather",
            Metallic = 0f, Glossiness = 0.15f } },
      };
    }
  }
}
