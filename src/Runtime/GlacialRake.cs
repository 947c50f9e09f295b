/*
 * Sets up and runs Glacial Rake, the axe special that sends a lane of ice spikes forward.
 * BindConfig must run before Register, which registers the spike field, loads the shatter sound,
 * builds the template from the Iron Axe's secondary and registers a SpecialDef. When the attack
 * goes off, OnHit traces a lane of ground points one metre apart, spawns the spike visuals and
 * queues one HitStep per point on ArsenalQueue, each later than the one before. Every queued step
 * shares one HashSet and one Tally, so each enemy is hit only once per lane. The step with the
 * last point reports the totals through SpecialHits.Finish.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// Glacial Rake: a heavy chop sends a lane of ice spikes racing ahead, one 1 m step after
/// another. Each enemy on the lane is hit once, with the axe's damage, stagger and frost
/// buildup. The crystals linger, then shatter with a sound.
/// </summary>
internal static class GlacialRake
{
    public const string Section = "Leviathan Axe - Glacial Rake";
    // Delay (s) before the first step hits.
    private const float RiseLead = 0.05f;
    // How far (m) the ground may rise or fall from one step to the next before the lane stops.
    private const float MaxClimb = 1.2f;

    internal static Unlock RakeUnlock;

    internal static ConfigEntry<float> Stamina;
    internal static ConfigEntry<float> Cooldown;
    internal static ConfigEntry<float> Length;
    internal static ConfigEntry<float> Width;
    internal static ConfigEntry<float> StepDelay;
    internal static ConfigEntry<float> Linger;
    internal static ConfigEntry<float> DamageMult;
    internal static ConfigEntry<float> StaggerMult;
    internal static ConfigEntry<string> Animation;

    internal static readonly string[] Animations = { "axe_secondary", "swing_sledge" };

    private const string ShatterSfx = "sfx_ice_destroyed";

    public static void BindConfig(ConfigFile cfg)
    {
        RakeUnlock = Unlock.Bind(cfg, Section, "Glacial Rake", 4,
            "Special 2 (F1 > Controls > Special 2 key): a heavy chop sends a lane of ice spikes racing ahead of you. "
            + "Enemies that already carry ice freeze at once; the rest get two hits' worth of ice. "
            + "Creatures only. Off: the key does nothing with the axe.");
        Stamina = Cfg.Synced(cfg, Section, "Stamina", 30f,
            "Stamina per use (less with Axes skill, as for any attack).", new AcceptableValueRange<float>(0f, 100f));
        Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 18f,
            "Seconds before the next Glacial Rake. It starts when the spikes set off, so an interrupted chop costs none.",
            new AcceptableValueRange<float>(0f, 120f));
        Length = Cfg.Synced(cfg, Section, "Lane length", 8f,
            "How far (m) the spikes race ahead, in 1 m steps.", new AcceptableValueRange<float>(2f, 12f));
        Width = Cfg.Synced(cfg, Section, "Lane width", 2.4f,
            "How wide (m) the lane hits.", new AcceptableValueRange<float>(1f, 6f));
        // Defaults to RiseLead, 0.05 s, so with 8 steps the last spike rises 0.05 + 7 × 0.05 = 0.4
        // s after the chop.
        StepDelay = Cfg.Synced(cfg, Section, "Seconds per step", RiseLead,
            "How fast the spikes race: seconds from one 1 m step to the next.", new AcceptableValueRange<float>(0.01f, 0.3f));
        Linger = Cfg.Synced(cfg, Section, "Crystal linger seconds", 8f,
            "How long (seconds) the ice crystals stay up before they shatter. Looks only: "
            + "each enemy is still hit once, as the spikes rise.",
            new AcceptableValueRange<float>(0.5f, 15f));
        DamageMult = Cfg.Synced(cfg, Section, "Damage multiplier", 1f,
            "The spikes' damage as a multiple of the axe's damage (slash and frost), times your Axes skill.",
            new AcceptableValueRange<float>(0f, 5f));
        StaggerMult = Cfg.Synced(cfg, Section, "Stagger multiplier", 3f,
            "How hard the spikes stagger (a normal hit: 1).", new AcceptableValueRange<float>(0f, 10f));
        Animation = Cfg.Baked(cfg, Section, "Animation", Animations[0],
            "The chop: axe_secondary = the axe's own overhead heavy swing; swing_sledge = the sledges' two-handed slam.",
            new AcceptableValueList<string>(Animations));
    }

    public static void Register()
    {
        IceSpikeField.Register();
        // Kept in a field so PlayShatter can replay the sound later without rebuilding it.
        s_shatterSfx = Effects.With(null, ShatterSfx);

        // The Iron Axe's secondary as the template.
        GameObject axe = PrefabManager.Cache.GetPrefab<GameObject>("AxeIron");
        Attack src = axe ? axe.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
        if (src == null) Jotunn.Logger.LogWarning("Glacial Rake: the Iron Axe's secondary not found; using a plain attack");

        string anim = Animation?.Value?.Trim();
        int ai = System.Array.IndexOf(Animations, anim);
        // As in Gale and Hel's Touch, a stored name not found in Animations falls back to the
        // first entry.
        Attack template = SpecialAttacks.NoDamageTemplate(src, ai >= 0 ? anim : Animations[0], Stamina.Value);

        s_def = new SpecialDef
        {
            Id = "Leviathan2",
            NameToken = "$oly_special_glacialrake",
            WeaponId = 4,
            Slot = 2,
            IsOurs = Weapons.LeviathanAxe.IsOurs,
            Unlock = RakeUnlock,
            Template = template,
            Stamina = () => Stamina.Value,
            // The spikes start with the blade-blow, so a dodged-out chop costs the attack but
            // not the Cooldown.
            StaminaAtHit = false,
            Cooldown = () => Cooldown.Value,
            WhileAway = HelsTouch.RecallWhileAway,
            CanStart = HelsTouch.AxeInHand,
            OnHit = OnHit,
            Icon = SpecialAttacks.Icon("OLY_LeviathanAxe"),
        };
        SpecialController.Register(s_def);
        UnlockTooltips.Register(4, TooltipLine);
    }

    private static readonly List<Character> s_chars = new();
    private static readonly List<Collider> s_cols = new();

    /// <summary>
    /// Stays 0 until the mask is first read.
    /// </summary>
    private static int s_groundMask;

    // The ground the lane rides on.
    private static int GroundMask
    {
        get
        {
            // The mask is looked up by layer name on first use and cached, so later reads skip the
            // lookup.
            if (s_groundMask == 0)
                return s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            return s_groundMask;
        }
    }

    private static SpecialDef s_def;
    private static EffectList s_shatterSfx;

    /// <summary>The lane's points, one per metre ahead: each on the ground, within MaxClimb
    /// of the last and in clear sight of it. The lane ends at the first step that fails;
    /// spots under water get no spike.</summary>
    private static List<Vector3> Lane(Vector3 origin, Vector3 fwd, int steps)
    {
        // With 8 steps from flat open ground this yields 8 points, but it may yield fewer when the
        // lane is cut short or crosses water.
        var pts = new List<Vector3>(steps);
        Vector3 prev = origin;
        for (int s = 1; s <= steps; s++)
        {
            // Each probe starts 2.5 m above the spot s metres ahead and casts 6 m down, so it
            // finds ground from 2.5 m above to 3.5 m below the wielder's height.
            var from = origin + fwd * s + Vector3.up * 2.5f;
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit rh, 6f, GroundMask, QueryTriggerInteraction.Ignore)) break;
            var at = rh.point;
            // The height check and the line of sight at 0.7 m both compare against the previous
            // ground point, starting from the wielder's own position. A ledge or wall ends the
            // lane rather than letting it jump.
            if (Mathf.Abs(at.y - prev.y) > MaxClimb ||
                Physics.Linecast(prev + Vector3.up * 0.7f, at + Vector3.up * 0.7f, GroundMask, QueryTriggerInteraction.Ignore)) break;
            // prev moves on even for a point dropped under water, so the lane can keep running
            // across shallow water and leave a gap.
            prev = at;
            // No spike under water.
            if (!(Floating.GetLiquidLevel(at) > at.y + 0.2f)) pts.Add(at);
        }
        return pts;
    }

    private static void PlayShatter(Player p, GameObject field, Vector3 at)
    {
        // Plays only on the local player's client, and only while the spike field still exists
        // when the queued call finally runs.
        if (!p || p != Player.m_localPlayer || !field || !ZNetScene.instance || s_shatterSfx == null) return;
        s_shatterSfx.Create(at, Quaternion.identity);
    }

    // Each step hits the enemies around its own spike, once per enemy per lane; the last
    // step finishes the attack.
    private static void HitStep(Player p, ItemDrop.ItemData w, Attack a, Vector3 at, float skill,
                                int q, HashSet<Character> done, Tally tally, bool last)
    {
        // Each step runs after a delay, so the wielder may have died or stopped being the local
        // player by the time it fires. The step then does nothing.
        if (!p || p.IsDead() || p != Player.m_localPlayer || w?.m_shared == null) return;
        // Read on every step, so the frost buildup follows the LeviathanFrost settings as they
        // stand when that step fires.
        int statusHash = LeviathanFrost.Enabled != null && LeviathanFrost.Enabled.Value && LeviathanFrost.BuildUp ? LeviathanFrost.BuildUp.NameHash() : 0;
        // The spike's own seat height: a little above the floor.
        Vector3 centre = at + Vector3.up * 0.6f;
        a.m_forceMultiplier = 0f;                                // a spike shoves nothing sideways
        // The search radius is half the lane width plus 0.3 m; with the default 2.4 m width that
        // is 1.5 m around each spike.
        int n = Targeting.InSphere(p, centre, Width.Value * 0.5f + 0.3f, s_chars, s_cols);
        for (int i = 0; i < n; i++)
        {
            Character ch = s_chars[i];
            if (!ch || ch.IsDead() || done.Contains(ch) || !SpecialHits.IsFoe(p, ch) || StructureGuard.IsProtected(ch.gameObject)) continue;
            // The enemy is marked before it is hit, so an enemy standing within reach of two
            // neighbouring spikes counts only for the first.
            done.Add(ch);
            HitData hd = HitBuilder.Area(a, p, w, ch, i < s_cols.Count ? s_cols[i] : null, centre, skill,
                DamageMult.Value * SpartanBond.RunicDamage(p), StaggerMult.Value);
            hd.m_backstabBonus = 1f;
            hd.m_pushForce = 0f;
            if (statusHash != 0)
            {
                hd.m_statusEffectHash = statusHash;
                // Sets the item level to 200 plus weapon quality alongside the frost status, where
                // Hel's Touch uses 100 plus quality for the same status.
                hd.m_itemLevel = (short)(200 + q);
            }
            ch.Damage(hd);
            tally.Hits++;
            tally.Sum += hd.m_point;
            tally.MaxAdrenaline = Mathf.Max(tally.MaxAdrenaline, ch.m_enemyAdrenalineMultiplier);
        }
        s_chars.Clear(); s_cols.Clear();

        if (!last) return;
        // Reports the average point of all hits on the lane, or this last spike's spot when
        // nothing was hit.
        SpecialHits.Finish(a, p, w, tally.Hits, tally.Hits > 0 ? tally.Sum / tally.Hits : at, tally.MaxAdrenaline);
        if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            Jotunn.Logger.LogInfo($"Glacial Rake: {tally.Hits} enemies hit along the lane");
    }

    private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
    {
        if (!p || w?.m_shared == null || a == null) return;

        // The facing is flattened so the lane runs level, and a straight-up or straight-down
        // facing falls back to world forward.
        Vector3 fwd = p.transform.forward; fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
        fwd.Normalize();
        // The length is rounded and clamped to 1–12 steps; for example, 8.4 m gives 8 steps.
        var pts = Lane(p.transform.position, fwd, Mathf.Clamp(Mathf.RoundToInt(Length.Value), 1, 12));
        if (pts.Count == 0)
        {
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Jotunn.Logger.LogInfo("Glacial Rake: no room for a lane");
            return;                                              // no lane: nothing to hit
        }

        // Floors of 0.01 s and 0.2 s keep the schedule and the visuals from collapsing to zero.
        float stepDelay = Mathf.Max(0.01f, StepDelay.Value);
        float linger = Mathf.Max(0.2f, Linger.Value);
        GameObject field = IceSpikeField.Spawn(p.transform.position, Quaternion.LookRotation(fwd), pts, stepDelay, linger);
        LeviathanFrost.PlayFreeze(pts[0] + Vector3.up * 0.3f);
        if (field)
        {
            // The shatter plays at the middle spike, index (Count − 1) / 2, which is index 3 for 8
            // points and sits 0.5 m above the ground.
            Vector3 shatterAt = pts[(pts.Count - 1) / 2] + Vector3.up * 0.5f;
            ArsenalQueue.Add(() => PlayShatter(p, field, shatterAt),
                IceSpikeField.ShatterStart((pts.Count - 1) / 2, stepDelay, linger));
        }

        // Rolled once, so every spike on the lane hits with the same skill factor.
        float skill = p.GetRandomSkillFactor(w.m_shared.m_skillType);
        int q = Quality.Of(w);
        var done = new HashSet<Character>();
        var tally = new Tally();
        // Step i is queued RiseLead + i × stepDelay seconds out; the fourth step, with defaults,
        // fires at 0.05 + 3 × 0.05 = 0.2 s.
        for (int i = 0; i < pts.Count; i++)
        {
            int idx = i;
            Vector3 at = pts[i];
            bool last = i == pts.Count - 1;
            // The closure captures the per-iteration at and last values, and the final point has
            // the largest delay of all the steps.
            ArsenalQueue.Add(() => HitStep(p, w, a, at, skill, q, done, tally, last), RiseLead + idx * stepDelay);
        }
    }

    private static void TooltipLine(TipLines t)
    {
        SpecialController.Tip(t, s_def, LocalizationManager.Instance.TryTranslate("$oly_special_glacialrake_tip").Replace("{0}", TipLines.V(
            Length.Value.ToString("0"))));
    }

    /// <summary>
    /// A class rather than a struct, so every queued step adds to the same counts instead of a
    /// copy.
    /// </summary>
    private sealed class Tally { public int Hits; public float MaxAdrenaline; public Vector3 Sum; }
}
