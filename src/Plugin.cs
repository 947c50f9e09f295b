/*
 * Sets up the mod's settings, controls, English texts, console commands and Harmony patches in
 * Awake, then adds its items only once the base game prefabs exist. Start does the steps that need
 * the Harmony instance from Awake, and AddItems runs a single time from Jotunn's prefab event.
 * Each registration runs through Safe, so one failure is logged and the rest still run. Update and
 * FixedUpdate drive the runtime systems every frame and every physics step in a fixed order.
 * OnDestroy removes all patches made under this plugin's Harmony id.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.DebugTools;
using OlympianArsenal.Armor;
using OlympianArsenal.Runtime;
using OlympianArsenal.Weapons;

namespace OlympianArsenal
{
    /// <summary>
    /// The GUID here is also the Harmony id used in Awake. The Jotunn network attribute requires
    /// every connected player to run this mod, with versions that match down to the minor number.
    /// </summary>
    [BepInPlugin("com.olympianarsenal.valheim", "OlympianArsenal", "2.3.1")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Folder that holds the plugin's DLL, set at the start of Awake and written into the load
        /// message.
        /// </summary>
        internal static string Dir;
        /// <summary>
        /// Static so other code can read the flag without a Plugin reference; it defaults to false.
        /// </summary>
        internal static ConfigEntry<bool> TraceAttacks;
        /// <summary>
        /// Kept after Awake so Start can hand it to the installers and OnDestroy can undo every
        /// patch made with it.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Info.Location is the full path of the plugin's assembly, so taking its directory
            // gives the install folder.
            Dir = Path.GetDirectoryName(Info.Location);

            // The version is bound before any other setting, and Cfg.StampVersion is called only
            // after the last binding, so the version step surrounds the whole configuration pass.
            Cfg.BindVersion(Config);
            TraceAttacks = Cfg.Advanced(Config, "Debug", "Trace attacks", false,
                "Log every attack trigger of our weapons (for tuning).");
            KeysMenu.BindConfig(Config);
            Controls.BindConfig(Config);
            PadCombos.BindConfig(Config);
            StructureGuard.BindConfig(Config);
            QualityLooks.BindConfig(Config);
            Hugin.BindConfig(Config);
            StandPoses.BindConfig(Config);
            EpicLootNames.BindConfig(Config);
            SkyBolt.BindConfig(Config);
            BladeOfOlympus.BindConfig(Config);
            BladesOfChaos.BindConfig(Config);
            LeviathanAxe.BindConfig(Config);
            Mjolnir.BindConfig(Config);
            HuldraPick.BindConfig(Config);
            GuardianShield.BindConfig(Config);
            Draupnir.BindConfig(Config);
            TalonBow.BindConfig(Config);
            NemeanCestus.BindConfig(Config);
            NemeanIronStance.BindConfig(Config);
            NemeanAnchor.BindConfig(Config);
            RunicQuiver.BindConfig(Config);
            QuiverCfg.BindConfig(Config);
            ValkyrieArmor.BindConfig(Config);
            RageArmor.BindConfig(Config);
            RageSettings.BindConfig(Config);
            SpartanBond.BindConfig(Config);
            ThorArmor.BindConfig(Config);
            ThorSettings.BindConfig(Config);
            BodyHiding.BindConfig(Config);
            // Upgrade costs are bound in one call over the item classes' cost paths. The armor
            // sets give one path per piece: chest, legs, and helmet or hood, plus a cloak for Rage
            // and Thor.
            UpgradeCosts.BindConfig(Config, new UpgradeCosts.Path[] {
                BladesOfChaos.Costs, LeviathanAxe.Costs, Mjolnir.Costs, BladeOfOlympus.Costs,
                ValkyrieArmor.ChestCosts, ValkyrieArmor.LegsCosts, ValkyrieArmor.HelmetCosts,
                HuldraPick.Costs, GuardianShield.Costs,
                RageArmor.ChestCosts, RageArmor.LegsCosts, RageArmor.HelmetCosts, RageArmor.CloakCosts,
                Draupnir.Costs, TalonBow.Costs, NemeanCestus.Costs, RunicQuiver.Costs,
                ThorArmor.ChestCosts, ThorArmor.LegsCosts, ThorArmor.HoodCosts, ThorArmor.CloakCosts });
            SpecialAttacks.BindConfig(Config);
            SecondaryCooldowns.BindConfig(Config);
            HudSettings.BindConfig(Config);
            Cfg.StampVersion();

            // Inputs are added only after all settings are bound. For example, Controls.BindConfig
            // has already run before Controls.AddInput.
            Controls.AddInput();
            Mjolnir.AddInput();
            SpecialKeys.AddInput();
            KeyRows.Watch();
            // Registers the throw definition for the Leviathan axe, which ThrowController runs
            // through in Update and FixedUpdate.
            ThrowRegistry.Register(LeviathanThrown.CreateDef());

            // Every text table goes into the English localization in Awake, before any item
            // exists, so names and tooltips resolve once AddItems registers the items.
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("English", Controls.English);
            loc.AddTranslation("English", PadCombos.English);
            loc.AddTranslation("English", BladeOfOlympus.English);
            loc.AddTranslation("English", BladesOfChaos.English);
            loc.AddTranslation("English", ChaosWarmth.English);
            loc.AddTranslation("English", LeviathanAxe.English);
            loc.AddTranslation("English", LeviathanFrost.English);
            loc.AddTranslation("English", Mjolnir.English);
            loc.AddTranslation("English", HuldraPick.English);
            loc.AddTranslation("English", GuardianShield.English);
            loc.AddTranslation("English", Draupnir.English);
            loc.AddTranslation("English", TalonBow.English);
            loc.AddTranslation("English", NemeanCestus.English);
            loc.AddTranslation("English", LionsRebound.English);
            loc.AddTranslation("English", LionSmash.English);
            loc.AddTranslation("English", NemeanIronStance.English);
            loc.AddTranslation("English", NemeanAnchor.English);
            loc.AddTranslation("English", ChargingPunch.English);
            loc.AddTranslation("English", RunicQuiver.English);
            loc.AddTranslation("English", QuiverAmmo.English);
            loc.AddTranslation("English", QuiverWindow.English);
            loc.AddTranslation("English", QuiverBuff.English);
            loc.AddTranslation("English", QuiverCompat.English);
            loc.AddTranslation("English", ValkyrieArmor.English);
            loc.AddTranslation("English", RageArmor.English);
            loc.AddTranslation("English", RageSettings.English);
            loc.AddTranslation("English", SpartanBond.English);
            loc.AddTranslation("English", ThorArmor.English);
            loc.AddTranslation("English", ThorSettings.English);
            loc.AddTranslation("English", UpgradeCosts.English);
            loc.AddTranslation("English", TipLines.English);
            loc.AddTranslation("English", Hugin.English);
            loc.AddTranslation("English", SpecialAttacks.English);
            loc.AddTranslation("English", SecondaryCooldowns.English);
            loc.AddTranslation("English", HudSettings.English);
            loc.AddTranslation("English", HudPlayers.English);
            loc.AddTranslation("English", KeyRows.English);

            CommandManager.Instance.AddConsoleCommand(new OlyDumpCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyTuneCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyFxCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyRageCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyThorCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyStandCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyHuginCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyHudCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyQuiverCommand());

            // Items are added only when the base game prefabs exist, because the Register methods
            // run from this event and not from Awake.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;

            _harmony = new Harmony("com.olympianarsenal.valheim");
            // PatchAll applies every Harmony patch class found in this assembly, under the
            // plugin's id.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Jotunn.Logger.LogInfo($"OlympianArsenal 2.3.1 loaded from {Dir}");
        }

        /// <summary>
        /// Start runs after Awake, so _harmony already exists. Patches made by these installers use
        /// the same id and are removed by OnDestroy along with the rest.
        /// </summary>
        private void Start()
        {
            Controls.WarnAboutKeyConflicts();
            EpicLootNames.Install(_harmony);
            AzuVanityLevels.Install(_harmony);
            QuiverCompat.Install(_harmony);
        }

        private void AddItems()
        {
            // Unsubscribing first means the registrations run only once, even if the event is
            // raised again later.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            // The shared effects are registered before all the items.
            Safe("Shared effects", SkyBolt.Register);
            Safe("Blade of Olympus", BladeOfOlympus.Register);
            Safe("Blades of Chaos", BladesOfChaos.Register);
            Safe("Leviathan Axe", LeviathanAxe.Register);
            Safe("Mjolnir", Mjolnir.Register);
            Safe("Huldra Pick", HuldraPick.Register);
            Safe("Guardian Shield", GuardianShield.Register);
            Safe("Draupnir Spear", Draupnir.Register);
            Safe("Talon Bow", TalonBow.Register);
            Safe("Nemean Cestus", NemeanCestus.Register);
            Safe("Iron stance", NemeanIronStance.Register);
            Safe("Chain anchor", NemeanAnchor.Register);
            Safe("Runic Quiver", RunicQuiver.Register);
            Safe("Special attacks", SpecialAttacks.Register);
            Safe("Secondary cooldowns", SecondaryCooldowns.Register);
            Safe("Valkyrie armor", ValkyrieArmor.Register);
            Safe("Rage armor", RageArmor.Register);
            Safe("Thor armor", ThorArmor.Register);
            Safe("Wall stands", WallStands.Register);
            Safe("Level icons", LevelIcons.Register);
        }

        // One broken item/recipe must not abort the remaining registrations
        private static void Safe(string what, System.Action register)
        {
            // For example, if Mjolnir.Register throws, the log shows "Mjolnir failed to register:
            // …" with the exception, and Huldra Pick is still tried next.
            try { register(); }
            catch (System.Exception e) { Jotunn.Logger.LogError($"{what} failed to register: {e}"); }
        }

        /// <summary>
        /// Runs once per frame in a fixed order. RageMeter and ThorMeter tick before RageHud and
        /// ThorHud, so each HUD reads the meter after this frame's update, and OlyHud runs last.
        /// </summary>
        private void Update()
        {
            PadCombos.Tick();
            ThrowController.Tick();
            DraupnirSpears.Tick();
            DraupnirPrompt.Tick();
            TalonDraw.Tick();
            TalonMarkView.Tick();
            QuiverAmmo.Tick();
            QuiverWindow.Tick();
            QuiverBuff.Tick();
            QuiverWorn.Tick();
            SpecialController.Tick();
            PlayerFlight.Tick();
            LightningDash.Tick();
            NemeanAnchor.Tick();
            ArsenalQueue.Tick();
            Controls.TickClashNote();
            RageMeter.Tick();
            RageHud.Tick();
            RageGlowMaps.Tick();
            ThorMeter.Tick();
            ThorHud.Tick();
            OlyHud.Tick();
        }

        /// <summary>
        /// Runs on the physics step for the three systems that also tick in Update: throws,
        /// Draupnir spears and special attacks.
        /// </summary>
        private void FixedUpdate()
        {
            ThrowController.FixedTick();
            DraupnirSpears.FixedTick();
            SpecialController.FixedTick();
        }

        private void OnDestroy()
        {
            // The null check skips unpatching when Awake stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
