using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>The <see cref="OlympianArsenal.Weapons.LeviathanNeedle"/>'s level unlocks (frozen return, frost burst on a
/// catch, Yggdrasil chopping, instant freeze) and the frost strike status effects behind the instant freeze.</summary>
internal static class LeviathanUnlocks
{
    /// <summary>The frost burst's visual, a clone of fx_fenring_icenova scaled to the burst's radius.</summary>
    public const string BurstPrefab = "OLY_FrostBurst";

    internal static Unlock FrozenReturn;
    internal static Unlock FrostBurst;
    internal static Unlock InstantFreeze;
    internal static Unlock YggdrasilChop;
    internal static ConfigEntry<float> BurstRadius;
    internal static ConfigEntry<float> BurstFrost;
    internal static ConfigEntry<float> BurstFrostPerUpgrade;
    internal static ConfigEntry<bool> BurstBuildsIce;

    // The burst's visual: fx_fenring_icenova with its sounds (bar one) and hazes stripped; fx_iceshard_hit plays
    // beside it at the catcher's centre.
    private const string NovaSource = "fx_fenring_icenova";
    private const string IceHitFx = "fx_iceshard_hit";
    private static GameObject s_burst;
    private static EffectList s_iceHit;
    private static readonly string[] HazeWords = { "poff", "poof", "smoke", "fog", "mist", "dust", "cloud", "haze", "steam" };

    /// <summary>The name hashes of the frost strike status effects, indexed by quality 1 to 4.</summary>
    private static readonly int[] s_strikeHashes = new int[5];
    internal static int StrikeHash(int q) => s_strikeHashes[Quality.Clamp(q)];

    /// <summary>Binds the level unlocks and the frost burst's settings.</summary>
    public static void BindConfig(ConfigFile cfg, string s)
    {
        FrozenReturn = Unlock.Bind(cfg, s, "Frozen return", 2,
            "Level unlock: hits of the axe on its way back build ice twice as fast (each counts as two hits).");
        FrostBurst = Unlock.Bind(cfg, s, "Frost burst on catch", 3,
            "Level unlock: catching the returning axe sends out a small ring of frost that hurts and slows nearby enemies.");
        BurstRadius = Cfg.Synced(cfg, s, "Frost burst radius", 3.5f,
            "Radius of the frost burst in metres.", new AcceptableValueRange<float>(1f, 10f));
        BurstFrost = Cfg.Synced(cfg, s, "Frost burst frost damage", 25f,
            "Frost damage of the burst (it also slows, like any frost damage), scaled by your Axes skill.",
            new AcceptableValueRange<float>(0f, 200f));
        BurstFrostPerUpgrade = Cfg.Synced(cfg, s, "Frost burst frost per upgrade", 5f,
            "Extra frost damage of the burst per quality level above 1.",
            new AcceptableValueRange<float>(0f, 50f));
        BurstBuildsIce = Cfg.Synced(cfg, s, "Frost burst builds ice", false,
            "The frost burst also counts as one hit towards freezing.");
        YggdrasilChop = Unlock.Bind(cfg, s, "Yggdrasil chopping", 3,
            "Level unlock: the axe's swing chops like the Black Metal Axe, so it cuts down the Mistlands' "
            + "Yggdrasil shoots and their logs. Off, or below its level, it chops like the Iron Axe: every other "
            + "tree, but Yggdrasil shoots are too hard. Thrown hits and the special attacks are unchanged.");
        InstantFreeze = Unlock.Bind(cfg, s, "Instant freeze", 4,
            "Level unlock: a thrown axe that hits a creature freezes it at once (not when blocked or parried; "
            + "bosses and frost-immune creatures never freeze, and the refreeze cooldown still applies).");
    }

    public static void Register(ThrowDef def)
    {
        RegisterStrikes();

        LeviathanChop.ReadBlackMetalTier();
        try { CreateBurstFx(); }
        catch (Exception e) { Jotunn.Logger.LogWarning($"{BurstPrefab} not built, the frost burst uses only fx_iceshard_hit: {e.Message}"); }

        UnlockTooltips.Register(4, TooltipLines);
        if (def == null) { Jotunn.Logger.LogWarning("Leviathan throw def not registered: its level unlocks are off"); return; }
        def.ModifyReturnHit = ModifyReturnHit;
        def.OnCatch = OnCatch;
        def.OnProjectileSetup = OnProjectileSetup;
    }

    /// <summary>With the frozen return unlock, a returning hit that builds ice carries the negated quality as its
    /// item level, so it counts as two hits towards freezing.</summary>
    private static void ModifyReturnHit(HitData hit, ItemDrop.ItemData item)
    {
        if (hit == null) { return; }
        SpartanBond.OnAxeReturnHit(hit.GetAttacker() as Player, hit);
        if (!FrozenReturn.At(item) || !LeviathanFrost.BuildUp) { return; }
        if (hit.m_statusEffectHash != LeviathanFrost.BuildUp.NameHash()) { return; }
        hit.m_itemLevel = (short)(-Quality.Of(item));
    }

    private static void OnCatch(Player p, ItemDrop.ItemData item)
    {
        SpartanBond.OnAxeCatch(p);
        if (!p || p.IsDead() || item?.m_shared == null) { return; }
        if (FrostBurst.At(item)) { Burst(p, item); }
    }

    private static readonly List<Character> s_chars = new List<Character>();
    private static readonly List<Collider> s_cols = new List<Collider>();

    /// <summary>A frost blast around the catcher: frost damage, scaled by the skill factor, to every target in the
    /// radius, and, only when the builds-ice setting is on, the frost build-up with the axe's quality.</summary>
    private static void Burst(Player p, ItemDrop.ItemData item)
    {
        int quality = Quality.Of(item);
        float r = Mathf.Max(1f, BurstRadius.Value);
        Vector3 c = p.GetCenterPoint();
        PlayBurst(p.transform.position, c, r);

        float frost = Mathf.Max(0f, BurstFrost.Value + BurstFrostPerUpgrade.Value * (quality - 1));
        if (frost <= 0f && !BurstBuildsIce.Value) { return; }

        Skills.SkillType skill = item.m_shared.m_skillType;
        int strikeHash = BurstBuildsIce.Value && LeviathanFrost.BuildUp ? LeviathanFrost.BuildUp.NameHash() : 0;
        int hits = Targeting.InSphere(p, c, r, s_chars, s_cols, true, true);
        for (int i = 0; i < hits; i++)
        {
            Character t = s_chars[i];
            if (t)
            {
                HitData.DamageTypes dt = new HitData.DamageTypes { m_frost = frost * p.GetRandomSkillFactor(skill) };
                Vector3 from = t.GetCenterPoint() - c; from.y = 0f;
                HitData hit = HitBuilder.Elemental(p, t, dt, from, 0f, skill, false, true, item.m_shared.m_hitVariant,
                    strikeHash != 0 ? (short)quality : (short)0);
                hit.m_statusEffectHash = strikeHash;
                t.Damage(hit);
            }
        }
        s_chars.Clear();
        s_cols.Clear();
    }

    /// <summary>Spawns the burst's ring at the feet, scaled to the radius, and plays the ice hit at the centre.</summary>
    internal static void PlayBurst(Vector3 feet, Vector3 centre, float radius)
    {
        if (s_burst)
        {
            GameObject ring = UnityEngine.Object.Instantiate(s_burst, feet, Quaternion.identity);
            Vector3 scale = Vector3.one * (radius / NovaRadius);
            ZNetView nv = ring.GetComponent<ZNetView>();
            if (nv && nv.IsValid()) { nv.SetLocalScale(scale); }
            else { ring.transform.localScale = scale; }
        }
        IceHit().Create(centre, Quaternion.identity);
    }

    private static EffectList IceHit()
    {
        if (s_iceHit != null) { return s_iceHit; }
        List<EffectList.EffectData> data = new List<EffectList.EffectData>();
        GameObject shard = ZNetScene.instance ? ZNetScene.instance.GetPrefab(IceHitFx) : null;
        if (shard) { data.Add(new EffectList.EffectData { m_prefab = shard, m_enabled = true, m_variant = -1 }); }
        EffectList list = new EffectList { m_effectPrefabs = data.ToArray() };
        s_iceHit = list;
        return list;
    }

    /// <summary>The radius fx_fenring_icenova's ring is scaled against.</summary>
    private const float NovaRadius = 7.5f;

    /// <summary>The one sound child the clone keeps.</summary>
    private const string KeptSound = "sfx_1";

    /// <summary>Life and fade of the burst's light flickers, seconds.</summary>
    private const float BurstLightTtl = 1f, BurstLightFade = 0.6f;

    /// <summary>How long the burst prefab lives, seconds.</summary>
    private const float BurstLife = 3.6f;

    /// <summary>Clones fx_fenring_icenova into the burst prefab: drops its sounds (bar one) and hazes, refuses the
    /// copy if it carries anything harmful, starts it at once, scales it and its lights to the configured radius,
    /// shortens its flickers and life, softens its camera shake and registers it.</summary>
    private static void CreateBurstFx()
    {
        GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(NovaSource);
        if (!source) { Jotunn.Logger.LogWarning($"{NovaSource} not found: the frost burst shows only {IceHitFx}"); return; }
        GameObject burst = PrefabManager.Instance.CreateClonedPrefab(BurstPrefab, source);
        if (!burst) { return; } // CreateClonedPrefab already logged why
        List<string> removed = new List<string>();
        foreach (Transform t in burst.GetComponentsInChildren<Transform>(true))
        {
            if (!t || t == burst.transform) { continue; }
            string lower = t.name.ToLowerInvariant();
            if ((lower.StartsWith("sfx") && lower != KeptSound) || IsHaze(lower))
            {
                removed.Add(t.name);
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
        }
        // The burst deals its own hits; a copy that carries anything harmful is not used
        string hostile = NotJustALook(burst);
        if (hostile != null)
        {
            Jotunn.Logger.LogError($"{BurstPrefab}: the {NovaSource} copy contains {hostile}; not used");
            return;
        }

        float pause = Effects.StartAtOnce(burst, false, NovaSource);
        float factor = Mathf.Max(1f, BurstRadius.Value) / NovaRadius;
        foreach (ParticleSystem ps in burst.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        foreach (Light light in burst.GetComponentsInChildren<Light>(true))
        {
            light.range *= factor; // colour + falloff stay the source's
        }
        foreach (LightFlicker f in burst.GetComponentsInChildren<LightFlicker>(true))
        {
            f.m_fadeInDuration = 0f;
            f.m_ttl = BurstLightTtl;
            f.m_fadeDuration = BurstLightFade;
        }
        TimedDestruction td = burst.GetComponent<TimedDestruction>();
        if (td) { td.m_timeout = BurstLife; }
        // Kept, but softer and shorter-ranged.
        foreach (CamShaker shake in burst.GetComponentsInChildren<CamShaker>(true))
        {
            shake.m_strength = Mathf.Min(shake.m_strength, 0.3f);
            shake.m_range = Mathf.Min(shake.m_range, 8f);
        }
        burst.transform.localScale = Vector3.one * factor;

        ZNetView nv = burst.GetComponent<ZNetView>();
        if (nv)
        {
            nv.m_persistent = false; // an instant burst
            nv.m_syncInitialScale = true;
        }
        else { Jotunn.Logger.LogWarning($"{BurstPrefab}: {NovaSource} has no ZNetView, so only the thrower sees the ring"); }
        PrefabManager.Instance.AddPrefab(burst);
        s_burst = burst;
        List<string> kept = new List<string>();
        foreach (Transform t in burst.transform) { kept.Add(t.name); }
        Jotunn.Logger.LogDebug($"{BurstPrefab}: kept [{string.Join(", ", kept)}], " +
                               $"removed [{string.Join(", ", removed)}], scale {factor:0.##}, " +
                               $"starts {pause:0.##} s sooner");
    }

    /// <summary>Whether a lower-cased child name names a haze (smoke, fog, dust and the like).</summary>
    private static bool IsHaze(string lowerName)
    {
        foreach (string word in HazeWords) { if (lowerName.Contains(word)) { return true; } }
        return false;
    }

    /// <summary>What in the copy does more than look, or null: area damage, projectiles, terrain edits, cinders,
    /// spawners, items, creatures or pieces.</summary>
    private static string NotJustALook(GameObject go)
    {
        if (go.GetComponentInChildren<Aoe>(true)) { return "area damage (Aoe)"; }
        if (go.GetComponentInChildren<Projectile>(true)) { return "a projectile"; }
        if (go.GetComponentInChildren<TerrainOp>(true) || go.GetComponentInChildren<TerrainModifier>(true)) { return "a terrain edit"; }
        if (go.GetComponentInChildren<CinderSpawner>(true) || go.GetComponentInChildren<Cinder>(true)) { return "fire cinders"; }
        if (go.GetComponentInChildren<SpawnAbility>(true)) { return "a spawner"; }
        if (go.GetComponentInChildren<ItemDrop>(true) || go.GetComponentInChildren<Character>(true) || go.GetComponentInChildren<Piece>(true)) { return "an item, creature or piece"; }
        return null;
    }

    /// <summary>Registers one frost strike status effect per quality 1 to 4 and keeps their name hashes.</summary>
    private static void RegisterStrikes()
    {
        for (int q = 1; q <= 4; q++)
        {
            SE_OLY_FrostStrike strike = ScriptableObject.CreateInstance<SE_OLY_FrostStrike>();
            strike.name = "SE_OLY_FrostStrike_Q" + q;
            strike.m_name = "$se_oly_frozen";
            strike.m_quality = q;
            strike.m_ttl = 0f;
            strike.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(strike, fixReference: false));
            s_strikeHashes[q] = strike.NameHash();
        }
    }

    /// <summary>With the instant freeze unlock, swaps the thrown projectile's frost build-up for the frost strike of
    /// the axe's quality.</summary>
    private static void OnProjectileSetup(Projectile proj, ItemDrop.ItemData item)
    {
        if (!proj || !InstantFreeze.At(item) || !LeviathanFrost.BuildUp) { return; }
        int strikeHash = s_strikeHashes[Quality.Of(item)];
        AccessTools.FieldRef<Projectile, int> field = ProjStatus;
        if (strikeHash == 0 || field == null) { return; }
        if (field(proj) != LeviathanFrost.BuildUp.NameHash()) { return; }
        field(proj) = strikeHash;
    }

    /// <summary>Projectile.m_statusEffectHash, bound on first use.</summary>
    private static bool s_projStatusBound;
    private static AccessTools.FieldRef<Projectile, int> s_projStatus; // null when the field isn't there
    private static AccessTools.FieldRef<Projectile, int> ProjStatus
    {
        get
        {
            if (s_projStatusBound) { return s_projStatus; }
            s_projStatusBound = true;
            try { s_projStatus = AccessTools.FieldRefAccess<Projectile, int>("m_statusEffectHash"); }
            catch (Exception e) { Jotunn.Logger.LogWarning($"Leviathan instant freeze unavailable (Projectile.m_statusEffectHash): {e.Message}"); }
            return s_projStatus;
        }
    }

    private static void TooltipLines(TipLines t)
    {
        KeyCode secondary = Controls.LeviathanThrowKey?.Value ?? KeyCode.None;
        string throwName = secondary != KeyCode.None ? TipLines.Key(secondary) : TipLines.T("$oly_levi_secondary");
        string recall = TipLines.Key(Controls.RecallKey?.Value ?? KeyCode.None);
        if (recall.Length > 0) { t.Add(TipLines.F("$oly_levi_keys", throwName, recall)); }
        t.Unlock(FrozenReturn, TipLines.T("$oly_levi_now_frozenreturn"), "$oly_levi_later_frozenreturn");
        t.Unlock(FrostBurst, TipLines.T("$oly_levi_now_frostburst"), "$oly_levi_later_frostburst");
        t.Unlock(YggdrasilChop, TipLines.T("$oly_levi_now_yggdrasil"), "$oly_levi_later_yggdrasil");
        t.Unlock(InstantFreeze, TipLines.T("$oly_levi_now_instantfreeze"), "$oly_levi_later_instantfreeze");
    }
}

/// <summary>The status effect behind the instant freeze: it freezes its target at once and spends its frost
/// build-up.</summary>
public class SE_OLY_FrostStrike : StatusEffect
{
    /// <summary>The axe quality the strike freezes with.</summary>
    public int m_quality = 1;

    public override bool CanAdd(Character character)
    {
        return LeviathanFrost.CanFreeze(character) && !character.GetSEMan().HaveStatusEffect(LeviathanFrost.FrozenHash);
    }

    /// <summary>Freezes the character with the strike's quality as the effect is added, and spends its frost
    /// build-up.</summary>
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        if (!m_character || !LeviathanFrost.CanFreeze(m_character)) { return; }
        LeviathanFrost.Freeze(m_character, m_quality);
        if (LeviathanFrost.BuildUp)
        {
            SE_OLY_FrostBite bite = m_character.GetSEMan().GetStatusEffect(LeviathanFrost.BuildUp.NameHash()) as SE_OLY_FrostBite;
            bite?.Spend();
        }
    }

    public override bool IsDone() { return true; }
}

/// <summary>The Nemean Cestus's iron stance: blocking costs less stamina and a blocked hit is answered with a punch
/// back at the attacker, on a cooldown; a perfect block, with its own unlock, sends a stronger parry counter.</summary>
internal static class NemeanIronStance
{
    public const string Section = "Nemean Cestus - Iron stance";
    internal static Unlock StanceUnlock;
    internal static Unlock ParryUnlock;
    internal static ConfigEntry<float> BlockStamina;
    internal static ConfigEntry<float> CounterDamage;
    internal static ConfigEntry<float> CounterStagger;
    internal static ConfigEntry<float> CounterEvery;
    internal static ConfigEntry<float> CounterReach;
    internal static ConfigEntry<float> ParryDamage;
    internal static ConfigEntry<float> ParryStagger;
    private static readonly AccessTools.FieldRef<Humanoid, float> s_blockTimer =
        AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer"); // -1 = didn't block last frame, else its age
    private static float s_nextCounter;

    /// <summary>Failure kinds already warned about (<see cref="Warn"/>).</summary>
    private static readonly HashSet<string> s_failed = new HashSet<string>();

    /// <summary>English text for the Cestus's tooltip tokens.</summary>
    public static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        { "oly_nemean_now_ironstance", "Iron stance: blocking costs {0}% stamina and punches back" },
        { "oly_nemean_later_ironstance", "iron stance" },
        { "oly_nemean_now_parry", "Parry counter: a perfect block sends both lion heads back ({0}x)" },
        { "oly_nemean_later_parry", "parry counter" },
    };

    public static void BindConfig(ConfigFile cfg)
    {
        StanceUnlock = Unlock.Bind(cfg, Section, "Iron stance", 1,
            "Blocking with the Cestus costs less stamina, and every blocked hit is answered with a chain punch back.");
        BlockStamina = Cfg.Synced(cfg, Section, "Block stamina", 0.75f,
            "Share of the game's block stamina cost you still pay while blocking with the Cestus (1 = vanilla).",
            new AcceptableValueRange<float>(0f, 1f));
        CounterDamage = Cfg.Synced(cfg, Section, "Counter damage", 1.5f,
            "The chain punch back, times a punch's damage.", new AcceptableValueRange<float>(0f, 10f));
        CounterStagger = Cfg.Synced(cfg, Section, "Counter stagger", 2f,
            "Stagger multiplier of the chain punch back.", new AcceptableValueRange<float>(0f, 10f));
        CounterEvery = Cfg.Synced(cfg, Section, "Counter every", 0.5f,
            "Shortest time (s) between two punches back.", new AcceptableValueRange<float>(0f, 5f));
        CounterReach = Cfg.Synced(cfg, Section, "Counter reach", 6f,
            "The chain punch reaches attackers up to this far (m).", new AcceptableValueRange<float>(1f, 15f));
        ParryUnlock = Unlock.Bind(cfg, Section, "Parry counter", 1,
            "A perfect block (parry) with the Cestus sends both lion heads back at the attacker instead of one.");
        ParryDamage = Cfg.Synced(cfg, Section, "Parry damage", 2.5f,
            "The parry counter's punch, times a punch's damage, as it lands (the game's x2 on a staggered enemy is taken out).",
            new AcceptableValueRange<float>(0f, 10f));
        ParryStagger = Cfg.Synced(cfg, Section, "Parry stagger", 3f,
            "Stagger multiplier of the parry counter.", new AcceptableValueRange<float>(0f, 10f));
    }

    public static void Register()
    {
        UnlockTooltips.Register(22, TooltipLine);
    }

    private static void TooltipLine(TipLines t)
    {
        t.Unlock(StanceUnlock,
            TipLines.T(LocalizationManager.Instance.TryTranslate("$oly_nemean_now_ironstance").Replace("{0}", Mathf.RoundToInt(BlockStamina.Value * 100f).ToString())),
            "$oly_nemean_later_ironstance");
        t.Unlock(ParryUnlock,
            TipLines.T(LocalizationManager.Instance.TryTranslate("$oly_nemean_now_parry").Replace("{0}", ParryDamage.Value.ToString("0.#", CultureInfo.InvariantCulture))),
            "$oly_nemean_later_parry");
    }

    /// <summary>One punch back at the attacker after a block, or the parry counter when <paramref name="parry"/>:
    /// only at a valid foe within reach, with the weapon's damage times the configured factor (the parry counter
    /// halved on a staggering target, which the game doubles), its own stagger and no backstab bonus. Trace
    /// logging gates on <c>TraceAttacks</c>.</summary>
    private static void Punch(Player p, ItemDrop.ItemData w, Character t, bool parry)
    {
        try
        {
            bool trace = Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value;
            if (!p || p != Player.m_localPlayer || p.IsDead() || !t || t.IsDead() || w?.m_shared == null) { return; }
            if (!SpecialHits.IsFoe(p, t) || !Targeting.IsValidTarget(p, t)) { if (trace) { Jotunn.Logger.LogInfo($"Iron stance: no punch back ({t.name} not a valid target)"); } return; }
            Vector3 from = t.GetCenterPoint() - p.GetCenterPoint();
            if (from.sqrMagnitude > CounterReach.Value * CounterReach.Value) { if (trace) { Jotunn.Logger.LogInfo($"Iron stance: no punch back ({from.magnitude:0.0} m, out of reach)"); } return; }

            bool staggered = t.IsStaggering();
            float factor = parry
                ? Mathf.Max(0f, ParryDamage.Value) * (staggered ? 0.5f : 1f)
                : Mathf.Max(0f, CounterDamage.Value);
            if (trace) { Jotunn.Logger.LogInfo($"Iron stance: {(parry ? "PARRY counter" : "punch back")} on {t.name}, x{factor:0.00}" + ((parry && staggered) ? " (staggering: the game doubles it)" : "")); }

            HitData.DamageTypes dt = w.GetDamage();
            dt.Modify(p.GetRandomSkillFactor(w.m_shared.m_skillType) * factor);
            HitData hit = HitBuilder.Elemental(p, t, dt, from,
                                               w.m_shared.m_attackForce * (parry ? 3f : 1.5f),
                                               w.m_shared.m_skillType, true, true,
                                               w.m_shared.m_hitVariant, (short)w.m_quality);
            hit.m_staggerMultiplier = Mathf.Max(0f, parry ? ParryStagger.Value : CounterStagger.Value);
            hit.m_backstabBonus = 1f; // no backstab bonus
            t.Damage(hit);
            w.m_shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, p.GetZDOID());
            NemeanShots.Mark(p, parry ? 8 : 3, t.GetCenterPoint());
            p.RaiseSkill(w.m_shared.m_skillType, 1f);
        }
        catch (Exception e) { Warn("punch", e); }
    }

    /// <summary>Warns once per failure kind.</summary>
    private static void Warn(string what, Exception e)
    {
        if (s_failed.Add(what)) { Jotunn.Logger.LogWarning($"Iron stance {what} failed: {e}"); }
    }

    /// <summary>Humanoid.BlockAttack for the local player with the Cestus: the prefix cuts the block stamina drains
    /// and tells a perfect block from a plain one, the postfix puts the drains back and queues the punch back at
    /// the attacker of a blocked hit.</summary>
    [HarmonyPatch]
    private static class Block
    {
        private static MethodBase s_target;

        [HarmonyPrepare]
        private static bool Prepare()
        {
            if (s_target != null) { return true; }
            s_target = AccessTools.Method(typeof(Humanoid), "BlockAttack",
                new[] { typeof(HitData), typeof(Character) });
            if (s_target == null) { Jotunn.Logger.LogWarning("Humanoid.BlockAttack not found (game update?): no Iron stance"); }
            return s_target != null;
        }

        [HarmonyTargetMethod]
        private static MethodBase Target() => s_target;

        private struct Saved
        {
            public bool On;
            public bool Parry;
            public float Drain;
            public float Perfect;
        }

        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, out Saved __state)
        {
            __state = default;
            if (__instance != Player.m_localPlayer) { return; } // only the local player's blocks
            try
            {
                ItemDrop.ItemData wep = __instance.GetCurrentWeapon();
                if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                {
                    Jotunn.Logger.LogInfo($"Iron stance: BlockAttack with {wep?.m_dropPrefab?.name ?? "nothing"} q{wep?.m_quality ?? 0}");
                }
                if (!OlympianArsenal.Weapons.NemeanCestus.IsOurs(wep) || !StanceUnlock.At(wep)) { return; }
                ItemDrop.ItemData left = __instance.LeftItem ?? wep;
                float timer = s_blockTimer(__instance);
                float parryBonus = left?.m_shared != null ? left.m_shared.m_timedBlockBonus : 0f;
                bool parry = parryBonus > 1f && timer != -1f && timer < 0.25f;
                if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                {
                    Jotunn.Logger.LogInfo($"Iron stance: block timer {timer:0.000}, parry bonus {parryBonus}, parry {parry}");
                }
                __state = new Saved { On = true, Parry = parry && ParryUnlock.At(wep),
                                      Drain = __instance.m_blockStaminaDrain, Perfect = __instance.m_perfectBlockStaminaDrain };
                float factor = Mathf.Clamp01(BlockStamina.Value);
                __instance.m_blockStaminaDrain *= factor;
                __instance.m_perfectBlockStaminaDrain *= factor;
            }
            catch (Exception e) { Warn("stamina", e); }
        }

        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, Saved __state)
        {
            if (!__state.On) { return; }
            __instance.m_blockStaminaDrain = __state.Drain;
            __instance.m_perfectBlockStaminaDrain = __state.Perfect;
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo($"Iron stance: block by {(attacker ? attacker.name : "?")}, blocked {__result}, " +
                                      $"counter {(Time.time >= s_nextCounter ? "ready" : "waiting")}");
            }
            try
            {
                if (!__result || !attacker || attacker == (Character)__instance) { return; }
                bool parry = __state.Parry;
                if (!parry && Time.time < s_nextCounter) { return; }
                Player p = (Player)__instance;
                ItemDrop.ItemData w = p.GetCurrentWeapon();
                if (w == null) { return; }
                s_nextCounter = Time.time + CounterEvery.Value;
                ArsenalQueue.Add(() => Punch(p, w, attacker, parry));
            }
            catch (Exception e) { Warn("block", e); }
        }
    }
}

/// <summary>Hands a started Blade of Olympus attack to <see cref="OlympusUnlocks.PerAttack"/>.</summary>
[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class OlympusAttackData
{
    private static void Postfix(bool __result, Attack ___m_currentAttack)
    {
        if (!__result || ___m_currentAttack == null) { return; }
        try
        {
            ItemDrop.ItemData item = ___m_currentAttack.GetWeapon();
            if (Weapons.BladeOfOlympus.IsOurs(item)) { OlympusUnlocks.PerAttack(___m_currentAttack, item); }
        }
        catch (Exception e) { Jotunn.Logger.LogWarning($"Blade of Olympus attack data failed: {e.Message}"); }
    }
}
