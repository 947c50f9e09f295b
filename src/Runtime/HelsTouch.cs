/*
 * Sets up and runs Hel's Touch, the axe special that freezes and staggers every foe in a ring
 * around the wielder. BindConfig must run before Register, which builds the template from the Iron
 * Axe's secondary with an extra start sound and registers the SpecialDef. AxeInHand and
 * RecallWhileAway serve as this special's start check and away handler, and GlacialRake uses them
 * too; either one triggers the axe's recall while it is thrown if SpecialsRecall allows. When the
 * attack goes off, OnHit finds characters in a sphere, sends each hostile one an area hit with
 * frost buildup and reports the totals through SpecialHits.Finish.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// Hel's Touch: plant the axe, and a frost ring around the wielder hurts, slows, staggers and
/// pushes back every enemy in it and adds to the frost they carry. Casts only with the axe in
/// hand; with the axe thrown, the key recalls it instead.
/// </summary>
internal static class HelsTouch
{
    public const string Section = "Leviathan Axe - Hels Touch";
    private const string PressSfx = "sfx_icestaff_start";

    internal static Unlock Touch;

    internal static ConfigEntry<float> Stamina;
    internal static ConfigEntry<float> Cooldown;
    internal static ConfigEntry<float> Radius;
    internal static ConfigEntry<float> DamageMult;
    internal static ConfigEntry<float> StaggerMult;
    internal static ConfigEntry<float> Knockback;
    internal static ConfigEntry<string> Animation;
    internal static ConfigEntry<bool> SpecialsRecall;

    /// <summary>
    /// The first entry is the default and the fallback for any unlisted stored name.
    /// </summary>
    internal static readonly string[] Animations = { "staff_shield", "swing_sledge", "axe_secondary" };

    public static void BindConfig(ConfigFile cfg)
    {
        Touch = Unlock.Bind(cfg, Section, "Hels Touch", 2,
            "Special 1 (F1 > Controls > Special 1 key): plant the axe, and a frost ring around you "
            + "hurts, slows and staggers the enemies in it and tops their ice up to one hit short of freezing. "
            + "Creatures only. Off: the key does nothing with the axe.");
        Stamina = Cfg.Synced(cfg, Section, "Stamina", 20f,
            "Stamina per use (less with Axes skill, as for any attack).", new AcceptableValueRange<float>(0f, 100f));
        Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 10f,
            "Seconds before the next Hel's Touch. It starts when the ring goes off, so an interrupted one costs none.",
            new AcceptableValueRange<float>(0f, 120f));
        Radius = Cfg.Synced(cfg, Section, "Ring radius", 4.5f,
            "Radius (m) of the frost ring around you.", new AcceptableValueRange<float>(1f, 10f));
        DamageMult = Cfg.Synced(cfg, Section, "Damage multiplier", 0.6f,
            "The ring's damage as a multiple of the axe's damage (slash and frost), times your Axes skill.",
            new AcceptableValueRange<float>(0f, 5f));
        StaggerMult = Cfg.Synced(cfg, Section, "Stagger multiplier", 4f,
            "How hard the ring staggers (a normal hit: 1). Its stagger is its slash damage times this.",
            new AcceptableValueRange<float>(0f, 10f));
        Knockback = Cfg.Synced(cfg, Section, "Knockback multiplier", 2f,
            "How hard the ring pushes enemies outward, as a multiple of the axe's attack force.",
            new AcceptableValueRange<float>(0f, 20f));
        Animation = Cfg.Baked(cfg, Section, "Animation", Animations[0],
            "The plant: staff_shield = the staffs' shield-raising motion; swing_sledge = the sledges' overhead slam; "
            + "axe_secondary = the axe's own heavy swing.",
            new AcceptableValueList<string>(Animations));
        // Stored under the shared "Leviathan Axe" section, not this special's own, because both of
        // the axe's special keys read it.
        SpecialsRecall = Cfg.Synced(cfg, "Leviathan Axe", "Special keys recall the thrown axe", true,
            "With the axe thrown, a special key (F1 > Controls) calls it back, like the recall key. "
            + "Off: it does nothing then.");
    }

    public static void Register()
    {
        // The Iron Axe's secondary as the template, with the ice staff's start sound.
        GameObject axe = PrefabManager.Cache.GetPrefab<GameObject>("AxeIron");
        Attack src = axe ? axe.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
        if (src == null) Jotunn.Logger.LogWarning("Hel's Touch: the Iron Axe's secondary not found; using a plain attack");

        string anim = Animation?.Value?.Trim();
        int ai = System.Array.IndexOf(Animations, anim);
        Attack template = SpecialAttacks.NoDamageTemplate(src, ai >= 0 ? anim : Animations[0], Stamina.Value);
        // Adds the ice staff's start sound to whatever start effect the template already carries,
        // rather than replacing it.
        template.m_startEffect = Effects.With(template.m_startEffect, PressSfx);

        s_def = new SpecialDef
        {
            Id = "Leviathan1",
            NameToken = "$oly_special_helstouch",
            WeaponId = 4,
            Slot = 1,
            IsOurs = Weapons.LeviathanAxe.IsOurs,
            Unlock = Touch,
            Template = template,
            Stamina = () => Stamina.Value,
            // Hel answers at once: the ring goes off the instant the swing begins, so a
            // dodged-out plant costs the attack but not the Cooldown.
            StaminaAtHit = false,
            Cooldown = () => Cooldown.Value,
            WhileAway = RecallWhileAway,
            CanStart = AxeInHand,
            OnHit = OnHit,
            Icon = SpecialAttacks.Icon("OLY_LeviathanAxe"),
        };
        SpecialController.Register(s_def);
        UnlockTooltips.Register(4, TooltipLine);
    }

    /// <summary>With the axe away the key calls it back, unless the special keys' recall is
    /// off; either way the key casts nothing then.</summary>
    internal static string AxeInHand(Player p, ItemDrop.ItemData item)
    {
        // Null is returned while the axe is in hand, and "" while it is thrown.
        if (!ThrowController.IsAway(p, item)) return null;
        // A setting that has not been bound yet counts as on, matching its default of true.
        if (SpecialsRecall == null || SpecialsRecall.Value) ThrowController.BeginRecall();
        return "";
    }

    /// <summary>True while the axe is away — the key then answers with the recall instead
    /// (or, with SpecialsRecall off, not at all).</summary>
    internal static bool RecallWhileAway(Player p, ItemDrop.ItemData item)
    {
        // Same recall rule as AxeInHand, but reported as true or false for the WhileAway hook.
        if (!ThrowController.IsAway(p, item)) return false;
        if (SpecialsRecall == null || SpecialsRecall.Value) ThrowController.BeginRecall();
        return true;                                                 // with recall off the key simply does nothing
    }

    private static readonly List<Character> s_chars = new();
    private static readonly List<Collider> s_cols = new();

    private static SpecialDef s_def;

    private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
    {
        if (!p || w?.m_shared == null || a == null) return;

        float r = Radius.Value;
        Vector3 centre = p.GetCenterPoint();
        LeviathanUnlocks.PlayBurst(p.transform.position, centre, r);
        // Set on the attack before any hit is built, so the outward push scales with Knockback;
        // the default of 2 doubles the attack's force.
        a.m_forceMultiplier = Knockback.Value;

        // One skill factor for every hit.
        float skill = p.GetRandomSkillFactor(w.m_shared.m_skillType);
        int q = Quality.Of(w);
        // 0 means no frost status is attached, whether LeviathanFrost is off, unbound or has no
        // buildup effect.
        int statusHash = LeviathanFrost.Enabled != null && LeviathanFrost.Enabled.Value && LeviathanFrost.BuildUp ? LeviathanFrost.BuildUp.NameHash() : 0;

        float maxAdrenaline = 0f;
        int n = Targeting.InSphere(p, centre, r, s_chars, s_cols);
        int hits = 0;
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            Character ch = s_chars[i];
            if (!ch || ch.IsDead() || !SpecialHits.IsFoe(p, ch) || StructureGuard.IsProtected(ch.gameObject)) continue;
            HitData hd = HitBuilder.Area(a, p, w, ch, i < s_cols.Count ? s_cols[i] : null, centre, skill,
                DamageMult.Value * SpartanBond.RunicDamage(p), StaggerMult.Value);
            // A hit with no usable direction would push nowhere, so it gets the flattened
            // direction from the wielder, or the wielder's facing when the two stand at the same
            // spot.
            if (hd.m_dir.sqrMagnitude < 0.0001f)
            {
                // No direction: push straight out from the wielder.
                Vector3 d = ch.transform.position - p.transform.position; d.y = 0f;
                hd.m_dir = d.sqrMagnitude > 0.0001f ? d.normalized : p.transform.forward;
            }
            hd.m_backstabBonus = 1f;                             // no backstab bonus
            if (statusHash != 0)
            {
                hd.m_statusEffectHash = statusHash;
                // The level is 100 plus weapon quality, where Glacial Rake's spikes use 200 plus
                // quality.
                hd.m_itemLevel = (short)(100 + q);
            }
            ch.Damage(hd);
            hits++;
            sum += hd.m_point;
            maxAdrenaline = Mathf.Max(maxAdrenaline, ch.m_enemyAdrenalineMultiplier);
        }
        // The static lists are shared by every cast, so they are emptied before the next one.
        s_chars.Clear(); s_cols.Clear();
        // Passes the average hit point, or the ring's centre when no enemy was hit.
        SpecialHits.Finish(a, p, w, hits, hits > 0 ? sum / hits : centre, maxAdrenaline);
        if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            Jotunn.Logger.LogInfo($"Hel's Touch: {hits} of {n} in {r:0.#} m hit (x{DamageMult.Value}, stagger x{StaggerMult.Value}, ice {(statusHash != 0 ? "topped up" : "off")})");
    }

    private static void TooltipLine(TipLines t)
    {
        // Fills {0} in the translated tip with the ring radius, shown with at most one decimal.
        SpecialController.Tip(t, s_def, LocalizationManager.Instance.TryTranslate("$oly_special_helstouch_tip").Replace("{0}", TipLines.V(
            Radius.Value.ToString("0.#"))));
    }
}
