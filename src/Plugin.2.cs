/*
 * Entry point that wires the mod into BepInEx and Jotunn. Awake binds every config section, then
 * stamps the config version, registers inputs, English translations and console commands, defers
 * item registration to the vanilla-prefab event, and applies the assembly's Harmony patches. Start
 * hands the Harmony instance created in Awake to a later install step. AddItems registers weapons,
 * armor and related systems once, with each registration isolated so one failure does not stop the
 * rest. Update and FixedUpdate tick the runtime systems every frame and every physics step, and
 * OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Armor;
using OlympianArsenal.DebugTools;
using OlympianArsenal.Runtime;
using OlympianArsenal.Weapons;

namespace OlympianArsenal
{
    /// <summary>
    /// The same id string is reused as the Harmony id in Awake. With EveryoneMustHaveMod and Minor
    /// strictness, Jotunn expects every peer to have the mod, with versions matching up to the
    /// minor number.
    /// </summary>
    [BepInPlugin("com.olympianarsenal.valheim", "OlympianArsenal", "2.2.3")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Folder that holds the plugin assembly. It is set at the start of Awake and stays null
        /// until then.
        /// </summary>
        internal static string Dir;

        /// <summary>
        /// Bound in Awake and off by default. It is static so other classes can read it without a
        /// Plugin reference.
        /// </summary>
        internal static ConfigEntry<bool> TraceAttacks;

        /// <summary>
        /// Created near the end of Awake, then used by Start and OnDestroy.
        /// </summary>
        Harmony _harmony;

        void Awake()
        {
            // Info.Location is the full path of the plugin DLL, so this keeps only its folder.
            Dir = System.IO.Path.GetDirectoryName(Info.Location);

            // Config first, so everything can read settings while registering.
            Cfg.BindVersion(Config); // version of the config file
            // Every binding sits between BindVersion and the StampVersion call below, so all
            // sections are bound before the stamp is written.
            TraceAttacks = Cfg.Advanced(Config, "Debug", "Trace attacks",
                false, "Log every attack trigger of our weapons (for tuning).");
            KeysMenu.BindConfig(Config); // shared key-row toggles
            Controls.BindConfig(Config); // control remaps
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
            ValkyrieArmor.BindConfig(Config);
            RageArmor.BindConfig(Config);
            RageSettings.BindConfig(Config);
            ThorArmor.BindConfig(Config);
            ThorSettings.BindConfig(Config);
            BodyHiding.BindConfig(Config);
            // Takes the static cost tables of each upgradable item in one call, so one config
            // section covers all of them.
            UpgradeCosts.BindConfig(Config,
                BladesOfChaos.Costs, LeviathanAxe.Costs, Mjolnir.Costs,
                BladeOfOlympus.Costs,
                ValkyrieArmor.ChestCosts, ValkyrieArmor.LegsCosts,
                ValkyrieArmor.HelmetCosts,
                HuldraPick.Costs, GuardianShield.Costs,
                RageArmor.ChestCosts, RageArmor.LegsCosts, RageArmor.HelmetCosts,
                RageArmor.CloakCosts,
                Draupnir.Costs, TalonBow.Costs, NemeanCestus.Costs,
                ThorArmor.ChestCosts, ThorArmor.LegsCosts, ThorArmor.HoodCosts,
                ThorArmor.CloakCosts);
            SpecialAttacks.BindConfig(Config);
            SecondaryCooldowns.BindConfig(Config);
            HudSettings.BindConfig(Config);

            // Runs only after every BindConfig call above has finished.
            Cfg.StampVersion();

            // Inputs are added after config binding, so they can use the remapped keys bound
            // above.
            Controls.AddInput();
            Mjolnir.AddInput();
            SpecialKeys.AddInput();
            KeyRows.Watch();
            // Throw boomerangs: each registers its aim HUD + landing.
            ThrowRegistry.Register(LeviathanThrown.CreateDef());

            // Each class supplies its own English token table, and all of them merge into the
            // single Jotunn localization.
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("English", Controls.English);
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
            loc.AddTranslation("English", ValkyrieArmor.English);
            loc.AddTranslation("English", RageArmor.English);
            loc.AddTranslation("English", RageSettings.English);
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

            // Admin / debug console tools (Jotunn console commands).
            CommandManager.Instance.AddConsoleCommand(new OlyDumpCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyTuneCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyFxCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyRageCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyThorCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyStandCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyHuginCommand());
            CommandManager.Instance.AddConsoleCommand(new OlyHudCommand());

            // Items need the Valheim prefab table, so they are added once
            // the vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            // PatchAll scans this whole assembly for patch classes. It runs after config binding,
            // so patched code can read settings from the first call.
            _harmony = new Harmony("com.olympianarsenal.valheim");
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Jotunn.Logger.LogInfo("OlympianArsenal 2.2.3 loaded from " + Dir);
        }

        void Start()
        {
            // Unity calls Start after Awake, so every config entry and input bound above already
            // exists here.
            Controls.WarnAboutKeyConflicts();
            // Needs the Harmony instance, which exists only once Awake has reached its end.
            EpicLootNames.Install(_harmony);
        }

        void AddItems()
        {
            // Unsubscribing first makes registration run only once, even if the event fires again
            // later.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;

            // Registrations run in the listed order. Each label appears only in the error log when
            // that step throws.
            Safe(SkyBolt.Register, "Shared effects");
            Safe(BladeOfOlympus.Register, "Blade of Olympus");
            Safe(BladesOfChaos.Register, "Blades of Chaos");
            Safe(LeviathanAxe.Register, "Leviathan Axe");
            Safe(Mjolnir.Register, "Mjolnir");
            Safe(HuldraPick.Register, "Huldra Pick");
            Safe(GuardianShield.Register, "Guardian Shield");
            Safe(Draupnir.Register, "Draupnir Spear");
            Safe(TalonBow.Register, "Talon Bow");
            Safe(NemeanCestus.Register, "Nemean Cestus");
            Safe(NemeanIronStance.Register, "Iron stance");
            Safe(NemeanAnchor.Register, "Chain anchor");
            Safe(SpecialAttacks.Register, "Special attacks");
            Safe(SecondaryCooldowns.Register, "Secondary cooldowns");
            Safe(ValkyrieArmor.Register, "Valkyrie armor");
            Safe(RageArmor.Register, "Rage armor");
            Safe(ThorArmor.Register, "Thor armor");
            Safe(WallStands.Register, "Wall stands");
            Safe(LevelIcons.Register, "Level icons");
        }

        // Each initialiser is independent: a failure in one does not stop
        // the others, and it names itself in the log.
        static void Safe(System.Action register, string what)
        {
            // Catches every exception type and logs it with the full exception text, then returns
            // normally so AddItems moves on to the next entry.
            try { register(); }
            catch (System.Exception e)
            { Jotunn.Logger.LogError(what + " failed to register: " + e); }
        }

        void Update()
        {
            // Systems tick in this fixed order each frame. For example, RageMeter updates before
            // RageHud, so the HUD reads the meter from the same frame.
            ThrowController.Tick();
            DraupnirSpears.Tick();
            DraupnirPrompt.Tick();
            TalonDraw.Tick();
            TalonMarkView.Tick();
            SpecialController.Tick();
            PlayerFlight.Tick();
            LightningDash.Tick();
            NemeanAnchor.Tick();
            ArsenalQueue.Tick();
            // Ticked every frame alongside the gameplay systems.
            Controls.TickClashNote();
            RageMeter.Tick();
            RageHud.Tick();
            RageGlowMaps.Tick();
            ThorMeter.Tick();
            ThorHud.Tick();
            // OlyHud ticks last, after every meter and HUD above.
            OlyHud.Tick();
        }

        void FixedUpdate()
        {
            // Physics runs on the fixed step; aiming here keeps the
            // predicted arc aligned with the rigidbody the throw uses.
            ThrowController.FixedTick();
            // Spear and special-attack physics follow the throw controller on the same fixed step.
            DraupnirSpears.FixedTick();
            SpecialController.FixedTick();
        }

        void OnDestroy()
        {
            // The null check covers an Awake that threw before the Harmony instance was created.
            // UnpatchSelf removes only the patches made under this instance's id.
            _harmony?.UnpatchSelf();
        }
    }
}
