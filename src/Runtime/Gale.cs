/*
 * Sets up and runs Gale, the hammer special that shoves nearby creatures away without harming
 * them. BindConfig must run before Register, because Register reads Stamina and Animation to build
 * the attack template and registers a SpecialDef that reads the other settings whenever it is
 * used. When the special's attack goes off, OnHit collects characters in a sphere around the
 * wielder into the two shared static lists. Each live, hostile, unprotected creature then gets a
 * zero-stagger hit whose push comes from PushFor. The lists are cleared once every blast finishes.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// Gale: a wind blast around the wielder that pushes every creature away. No damage, no
/// stagger.
/// </summary>
internal static class Gale
{
    /// <summary>
    /// Section heading under which every Gale setting is stored, and the key the settings are bound
    /// with.
    /// </summary>
    public const string Section = "Mjolnir - Gale";

    internal static Unlock GaleUnlock;

    internal static ConfigEntry<float> Stamina;
    internal static ConfigEntry<float> Cooldown;
    internal static ConfigEntry<float> Radius;
    internal static ConfigEntry<float> PushDistance;
    internal static ConfigEntry<float> PushForce;
    internal static ConfigEntry<float> BossPush;
    internal static ConfigEntry<string> Animation;

    /// <summary>
    /// The first entry is both the config default and the fallback Register uses when the stored
    /// value is not in this list.
    /// </summary>
    internal static readonly string[] Animations = { "atgeir_secondary", "battleaxe_secondary" };

    public static void BindConfig(ConfigFile cfg)
    {
        GaleUnlock = Unlock.Bind(cfg, Section, "Gale", 2,
            "Special 1 (F1 > Controls > Special 1 key): a wind blast shoves every enemy around you away. No damage, no stagger. Creatures only. Off: the key does nothing with the hammer.");
        Stamina = Cfg.Synced(cfg, Section, "Stamina", 15f,
            "Stamina per use (less with Clubs skill, as for any attack).", new AcceptableValueRange<float>(0f, 100f));
        Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 5f,
            "Seconds before the next Gale. It starts when the wind goes off, so an interrupted sweep costs none.",
            new AcceptableValueRange<float>(0f, 120f));
        Radius = Cfg.Synced(cfg, Section, "Radius", 6f, "How far around you (m) the wind reaches.",
            new AcceptableValueRange<float>(1f, 12f));
        PushDistance = Cfg.Synced(cfg, Section, "Push distance", 6f,
            "How far (m) the wind shoves light enemies (anything up to about 30 kg).", new AcceptableValueRange<float>(0.5f, 15f));
        PushForce = Cfg.Synced(cfg, Section, "Push force", 360f,
            "Caps the shove for heavy enemies: they travel about 0.5 x this / their weight metres "
            + "(a 50 kg Fuling berserker 3.6 m, a 60 kg Lox 3 m).",
            new AcceptableValueRange<float>(0f, 3000f));
        BossPush = Cfg.Synced(cfg, Section, "Boss push distance", 1.8f,
            "How far (m) the wind shoves a boss (0 = not at all).", new AcceptableValueRange<float>(0f, 10f));
        Animation = Cfg.Baked(cfg, Section, "Animation", Animations[0],
            "The sweep: atgeir_secondary = the atgeir's 360° spin; battleaxe_secondary = the battleaxe's shove.",
            new AcceptableValueList<string>(Animations));
    }

    public static void Register()
    {
        // The Iron Atgeir's secondary, its 360° sweep, as the template, with a quieter start
        // and hit.
        GameObject atgeir = PrefabManager.Cache.GetPrefab<GameObject>("AtgeirIron");
        // A missing prefab, ItemDrop or shared data leaves src null, and the template is then
        // built from nothing but the fallback warning below.
        Attack src = atgeir ? atgeir.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
        if (src == null) Jotunn.Logger.LogWarning("Gale: the Iron Atgeir's secondary not found; using a plain attack");

        // The value is trimmed and looked up again, so an unlisted or mistyped name falls back to
        // Animations[0] rather than reaching the template.
        string anim = Animation?.Value?.Trim();
        int ai = System.Array.IndexOf(Animations, anim);
        Attack template = SpecialAttacks.NoDamageTemplate(src, ai >= 0 ? anim : Animations[0], Stamina.Value);
        // The noise values replace whatever the atgeir's secondary carried, making the start and
        // hit quieter.
        template.m_attackStartNoise = 2f;
        template.m_attackHitNoise = 4f;

        s_def = new SpecialDef
        {
            Id = "Mjolnir1",
            NameToken = "$oly_special_gale",
            WeaponId = 3,
            Slot = 1,
            IsOurs = Weapons.Mjolnir.IsOurs,
            Unlock = GaleUnlock,
            Template = template,
            Stamina = () => Stamina.Value,
            // The wind goes off the instant the sweep begins, so a dodged-out blast costs
            // the attack but not the Cooldown.
            StaminaAtHit = false,
            Cooldown = () => Cooldown.Value,
            WhileAway = (p, item) => ThrowController.IsAway(p, item),
            CanStart = (p, item) => ThrowController.IsAway(p, item) ? "" : null,
            OnHit = OnHit,
            Icon = SpecialAttacks.Icon("OLY_Mjolnir"),
        };
        SpecialController.Register(s_def);
        // Uses the same weapon id, 3, as the SpecialDef so the tooltip line attaches to the
        // hammer.
        UnlockTooltips.Register(3, TooltipLine);
    }

    /// <summary>
    /// Turns a creature's weight into a push force. Light creatures travel PushDistance, heavier
    /// ones 0.5 × PushForce / mass metres, and bosses BossPush metres. For a 50 kg creature with
    /// defaults, min(6, 0.5 × 360 / 50) = 3.6 m, and with a 0.02 s fixed step and factor 1 the
    /// force is 2 × 50 × (3.6 + 0.4) = 400.
    /// </summary>
    private static float PushFor(Character ch)
    {
        Rigidbody body = ch.GetComponent<Rigidbody>();
        // A body lighter than 0.5 kg counts as 0.5 kg so the division cannot blow up; a creature
        // with no Rigidbody counts as 20 kg.
        float mass = body ? Mathf.Max(0.5f, body.mass) : 20f;
        float dist = ch.IsBoss() ? BossPush.Value : Mathf.Min(PushDistance.Value, 0.5f * PushForce.Value / mass);
        if (dist <= 0.05f) return 0f;           // boss push off, or a tiny heavy one
        // The equipment modifier is added to 1 and clamped to 0–1, and the force is then divided
        // by it. A creature whose gear slows it needs more force to cover the same distance, and
        // below 0.1 it is not pushed at all.
        float factor = Mathf.Clamp01(1f + ch.GetEquipmentMovementModifier());
        if (factor < 0.1f) return 0f;
        float step = 2f * mass * (dist + 20f * Time.fixedDeltaTime) / factor;
        // Flying and swimming creatures get twice the force, and every result is capped at 6000.
        if (ch.IsFlying() || ch.IsSwimming()) step *= 2f;
        return Mathf.Min(step, 6000f);
    }

    private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
    {
        if (!p || w?.m_shared == null || a == null) return;

        float r = Radius.Value;
        Vector3 centre = p.GetCenterPoint();
        // Called once per blast, before any targeting, so it fires even when nobody is in range.
        StormWind.Gale(p.transform.position, p.GetZDOID());

        Skills.SkillType skill = w.m_shared.m_skillType;

        // Fills s_chars and s_cols and returns how many characters were found.
        int n = Targeting.InSphere(p, centre, r, s_chars, s_cols);
        int hits = 0;
        float maxAdrenaline = 0f;
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            Character ch = s_chars[i];
            if (!ch || ch.IsDead() || !SpecialHits.IsFoe(p, ch) || StructureGuard.IsProtected(ch.gameObject)) continue;
            Vector3 dir = ch.transform.position - p.transform.position; dir.y = 0f;
            // A creature standing at the wielder's exact horizontal spot has no outward direction,
            // so it is pushed along the wielder's facing instead.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : p.transform.forward;
            float push = PushFor(ch);
            // A zero push means a boss with BossPush at 0, a too-heavy creature or one held in
            // place by its gear, and such creatures get no hit at all.
            if (push <= 0f) continue;
            // The damage argument is left at its default and the push from PushFor is passed in,
            // so the hit only moves the target.
            HitData hd = HitBuilder.Elemental(p, ch, default, dir, push, skill, false, true,
                w.m_shared.m_hitVariant);
            // A multiplier of 1 stops a blast from behind from being scaled up as a backstab.
            hd.m_backstabBonus = 1f;
            hd.m_staggerMultiplier = 0f;                     // no stagger
            // s_cols may hold fewer entries than the count found, so the collider is guarded by
            // index.
            hd.m_hitCollider = i < s_cols.Count ? s_cols[i] : null;
            ch.Damage(hd);
            hits++;
            sum += hd.m_point;
            maxAdrenaline = Mathf.Max(maxAdrenaline, ch.m_enemyAdrenalineMultiplier);
        }
        // The lists are static and reused by every blast, so they are emptied to drop references
        // to the characters.
        s_chars.Clear(); s_cols.Clear();
        if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            Jotunn.Logger.LogInfo($"Gale: {hits} of {n} in {r:0.#} m pushed");
    }

    private static void TooltipLine(TipLines t)
    {
        // Fills the {0} placeholder in the translated tip with the radius, shown with at most one
        // decimal.
        SpecialController.Tip(t, s_def, LocalizationManager.Instance.TryTranslate("$oly_special_gale_tip")
            .Replace("{0}", TipLines.V(Radius.Value.ToString("0.#"))));
    }

    /// <summary>
    /// Scratch buffers shared by every OnHit call, which only works because calls never overlap.
    /// </summary>
    private static readonly List<Character> s_chars = new();
    private static readonly List<Collider> s_cols = new();

    private static SpecialDef s_def;
}
