/*
 * Runs the Nemean Cestus secondary: a short dash along planned walkable ground, then either one
 * closing strike or, with Bulldozer, a chain lash. BindConfig must run before Register, because
 * Register reads Stamina and Animation and the SpecialDef delegates read the config entries on
 * every use. When the special lands, OnHit checks again whether a charge may start and plans the
 * path. A path too short to fly queues the closing action at once; otherwise a PlayerFlight runs,
 * whose OnStep checks for foes ahead and whose OnEnd stops the body and queues Strike or Lash. The
 * static lists are shared scratch space that each user clears after reading; s_carried carries
 * scooped foes from Scoop to the lash.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
///   The Nemean Cestus secondary: a dash forward over walkable ground that ends in one closing hit
///   on what is in front of the fists. Longer dash lengthens it and hits harder, Unstoppable keeps
///   hits from staggering or pushing the charger, and Bulldozer scoops smaller enemies up on the
///   way and ends in a chain lash, one lion head left and one right.
/// </summary>
internal static class ChargingPunch
{
    /// <summary>
    /// Config section under which every entry of this class is bound.
    /// </summary>
    public const string Section = "Nemean Cestus - Charging punch";

    /// <summary>The moves the dash may start with (the Animation setting).</summary>
    internal static readonly string[] Animations = { "battleaxe_secondary", "unarmed_attack1", "greatsword_secondary" };

    /// <summary>
    /// Level unlocks; each is tested with At against the weapon in use, so one config can give
    /// different players different moves.
    /// </summary>
    internal static Unlock ChargeUnlock, LongerUnlock, UnstoppableUnlock, BulldozerUnlock;
    internal static ConfigEntry<float> Stamina, Cooldown, Distance, Speed, Damage, Stagger, Knockback, HitRadius;
    internal static ConfigEntry<float> LongerDistance, LongerDamage, ScoopDamage, LashDamage, LashHeadSize, ChargeBackSeconds;
    internal static ConfigEntry<string> Animation;

    /// <summary>
    /// Null until Register has run; ArmChargeBack does nothing while it is null.
    /// </summary>
    private static SpecialDef s_def;

    /// <summary>
    /// Scratch buffers filled by Targeting, shared by EnemyAhead, Strike, Scoop and LashRun; every
    /// caller clears them after reading, so they are empty between uses.
    /// </summary>
    private static readonly List<Character> s_chars = new List<Character>();
    private static readonly List<Collider> s_cols = new List<Collider>();
    /// <summary>
    /// Names of the failures already logged by Warn.
    /// </summary>
    private static readonly HashSet<string> s_failed = new HashSet<string>();

    /// <summary>Kept from the walls (see DashPath.Plan).</summary>
    private const float WallGap = 0.6f;
    /// <summary>
    /// The shortest planned path that still starts a flight. The same 0.3 m also sets the dust's
    /// side offset, the fallback hand offset in the lash and the slack added to the flight's
    /// timeout.
    /// </summary>
    private const float MinDash = 0.3f;
    /// <summary>The step down the path may take.</summary>
    private const float MaxDrop = 2f;
    /// <summary>How far ahead of the flight point the flight aims; also places the closing hit's centre, in radii.</summary>
    private const float AimAhead = 0.8f;
    /// <summary>The cap on the scoop's push.</summary>
    private const float MaxPushForce = 3000f;
    /// <summary>Radius of the chain between a hand and its lion head.</summary>
    private const float LashChainRadius = 0.25f;
    /// <summary>The point of the lash curve from which the lion heads hit.</summary>
    private const float LashHeadsFrom = 0.2f;

    /// <summary>Set while an Unstoppable charge is under way.</summary>
    private static bool s_unstoppable;
    /// <summary>The enemies a Bulldozer charge scooped up.</summary>
    private static readonly List<Character> s_carried = new List<Character>();

    /// <summary>The enemy a Lion's Rebound bit, and until when the charge aims at it.</summary>
    private static Character s_backTarget;
    /// <summary>
    /// Time.time until which Forward aims at s_backTarget; OnHit zeroes it, so one charge uses up
    /// the charge-back aim.
    /// </summary>
    private static float s_backUntil;

    /// <summary>English names and the tooltip clauses.</summary>
    public static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        { "oly_special_chargingpunch", "Charging punch" },
        { "oly_special_chargingpunch_tip", "dash {0} m, x{1} hit" },
        { "oly_nemean_now_unstoppable", "Unstoppable charge: hits can't stagger or push you while you charge" },
        { "oly_nemean_later_unstoppable", "unstoppable charge" },
        { "oly_nemean_now_bulldozer", "Bulldozer: the charge carries smaller enemies and ends in a chain lash" },
        { "oly_nemean_later_bulldozer", "bulldozer" },
    };

    /// <summary>
    /// Reads false once PlayerFlight is no longer flying, even if the flag is still set.
    /// </summary>
    internal static bool Unstoppable => s_unstoppable && PlayerFlight.Flying;

    /// <summary>
    /// Only Animation is bound with Cfg.Baked, and it is read only in Register, so a change to it
    /// reaches the template only when Register runs again.
    /// </summary>
    public static void BindConfig(ConfigFile cfg)
    {
        ChargeUnlock = Unlock.Bind(cfg, Section, "Charging punch", level: 1, "The secondary attack: dash forward behind your fists and end in one big hit on what is in front of you.");
        Stamina = Cfg.Synced(cfg, Section, "Stamina", 30f, "Stamina per use.", new AcceptableValueRange<float>(0, 100));
        Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 5f, "Seconds before the next Charging punch, from the dash's start.", new AcceptableValueRange<float>(0, 120));
        Distance = Cfg.Synced(cfg, Section, "Distance", 5f, "How far (m) the dash goes at the most (level 1).", new AcceptableValueRange<float>(2, 15));
        Speed = Cfg.Synced(cfg, Section, "Speed", 18f, "Dash speed (m/s).", new AcceptableValueRange<float>(8, 24));
        Damage = Cfg.Synced(cfg, Section, "Damage", 2f, "The closing hit, times a punch's damage (level 1).", new AcceptableValueRange<float>(0, 20));
        Stagger = Cfg.Synced(cfg, Section, "Stagger", 4f, "Stagger multiplier of the closing hit.", new AcceptableValueRange<float>(0, 100));
        Knockback = Cfg.Synced(cfg, Section, "Knockback", 3f, "Push of the closing hit, times the fists' own.", new AcceptableValueRange<float>(0, 20));
        HitRadius = Cfg.Synced(cfg, Section, "Hit radius", 1.8f, "Radius (m) of the closing hit, in front of you.", new AcceptableValueRange<float>(0.5f, 5));
        LongerUnlock = Unlock.Bind(cfg, Section, "Longer dash", level: 2, "Level unlock: the charge goes further and hits harder.");
        LongerDistance = Cfg.Synced(cfg, Section, "Longer dash distance", 7f, "Dash distance (m) with Longer dash.", new AcceptableValueRange<float>(2, 15));
        LongerDamage = Cfg.Synced(cfg, Section, "Longer dash damage", 2.5f, "The closing hit with Longer dash, times a punch's damage.", new AcceptableValueRange<float>(0, 20));
        UnstoppableUnlock = Unlock.Bind(cfg, Section, "Unstoppable", level: 3, "Level unlock: while you charge, hits can't stagger you or push you back (you still take their damage).");
        BulldozerUnlock = Unlock.Bind(cfg, Section, "Bulldozer", level: 4, "Level unlock: smaller enemies on the way are scooped up and carried ahead of your fists (big ones and bosses stop the charge), and it ends in a chain lash: one lion head left, one right.");
        ScoopDamage = Cfg.Synced(cfg, Section, "Bulldozer scoop damage", 0.5f, "The hit when an enemy is scooped up, times a punch's damage.", new AcceptableValueRange<float>(0, 10));
        LashDamage = Cfg.Synced(cfg, Section, "Chain lash damage", 2f, "The chain lash at the end, times a punch's damage.", new AcceptableValueRange<float>(0, 20));
        LashHeadSize = Cfg.Synced(cfg, Section, "Chain lash head size", 0.7f,
            "How near (m) a lion head must come to an enemy for the chain lash to hit it (the chains between hit for half).",
            new AcceptableValueRange<float>(0.2f, 2f));
        // A value of 0 turns the charge-back off, because ArmChargeBack returns early when it is
        // not above zero.
        ChargeBackSeconds = Cfg.Synced(cfg, Section, "Charge back seconds", 4f, "After a Lion's Rebound the Charging punch is ready at once and, for this long, aims at the enemy you bit.", new AcceptableValueRange<float>(0, 15));
        Animation = Cfg.Baked(cfg, Section, "Animation", Animations[0], "The move that starts the dash: battleaxe_secondary = a two-handed shove; unarmed_attack1 = a punch; greatsword_secondary = the greatsword's lunge.", new AcceptableValueList<string>(Animations));
    }

    public static void Register()
    {
        // Sets up the flight system that OnHit starts.
        PlayerFlight.Register();

        // The secondary's motion comes from the battleaxe's secondary attack, as a template without damage.
        GameObject axe = PrefabManager.Cache.GetPrefab<GameObject>("Battleaxe");
        // A missing prefab, component or attack gives a null here, which is passed on to
        // NoDamageTemplate as it is.
        Attack ax = axe ? axe.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
        // The setting is trimmed and checked against Animations; " unarmed_attack1 " is used as
        // unarmed_attack1, and any value not in the list falls back to battleaxe_secondary.
        string pick = Animation?.Value?.Trim();
        Attack template = SpecialAttacks.NoDamageTemplate(ax, Array.IndexOf(Animations, pick) >= 0 ? pick : Animations[0], Stamina.Value);

        // CanStart goes through Refusal, where a null return lets the charge start and any other
        // return refuses it; OnHit makes the same check.
        s_def = new SpecialDef
        {
            Id = "NemeanCharge",
            NameToken = "$oly_special_chargingpunch",
            WeaponId = WeaponIds.NemeanCestus,
            Slot = 3,
            IsOurs = NemeanCestus.IsOurs,
            Unlock = ChargeUnlock,
            Template = template,
            Stamina = () => Stamina.Value,
            StaminaAtHit = false,
            Cooldown = () => Cooldown.Value,
            CanStart = (p, w) => Refusal(p),
            OnHit = OnHit,
            Icon = SpecialAttacks.Icon("OLY_NemeanCestus"),
        };
        SpecialController.Register(s_def);
        UnlockTooltips.Register(WeaponIds.NemeanCestus, TooltipLine);
    }

    /// <summary>
    ///   After a Lion's Rebound: the charge is ready at once and, for a while, aims at the enemy that was bitten.
    /// </summary>
    internal static void ArmChargeBack(Player p, Character bitten)
    {
        // No player, no registered special or a charge-back time of zero or less leaves the
        // cooldown and aim untouched.
        if (!p || s_def == null || ChargeBackSeconds.Value <= 0)
        {
            return;
        }
        s_backTarget = bitten;
        s_backUntil = Time.time + ChargeBackSeconds.Value;
        // A cooldown of 0 makes the charge ready at once; a failure here is logged once and the
        // aim still stays armed.
        try { SpecialController.SetCooldown(p, s_def, 0); }
        catch (Exception e) { Warn("charge back", e); }
    }

    /// <summary>
    /// Longer dash switches distance and damage together: with the defaults, 5 m at x2 becomes 7 m
    /// at x2.5.
    /// </summary>
    private static float DistanceFor(ItemDrop.ItemData w) => LongerUnlock.At(w) ? LongerDistance.Value : Distance.Value;
    private static float DamageFor(ItemDrop.ItemData w) => LongerUnlock.At(w) ? LongerDamage.Value : Damage.Value;

    /// <summary>The dash's flat direction: toward a charge-back target while it lasts, else the look yaw.</summary>
    private static Vector3 Forward(Player p)
    {
        // The charge-back aim holds only while the target exists, is alive and the time has not
        // run out.
        if (s_backTarget && Time.time < s_backUntil && !s_backTarget.IsDead())
        {
            Vector3 d = s_backTarget.transform.position - p.transform.position;
            d.y = 0;
            // A target under 0.5 m away on the flat (squared 0.25) gives no usable direction, so
            // the look yaw is used instead.
            if (d.sqrMagnitude > 0.25f)
            {
                return d.normalized;
            }
        }
        // The yaw is flattened to the ground plane; if that leaves almost nothing, the body's own
        // forward is the fallback.
        Vector3 f = p.GetLookYaw() * Vector3.forward;
        f.y = 0;
        return f.sqrMagnitude > 1e-6f ? f.normalized : p.transform.forward;
    }

    /// <summary>Across walkable ground or not at all: the path itself lives in DashPath.</summary>
    private static DashPath.Result Plan(Player p, ItemDrop.ItemData w)
    {
        // The path may run as far as DistanceFor allows, keep WallGap from walls and step down at
        // most MaxDrop.
        return DashPath.Plan(p, Forward(p), DistanceFor(w), WallGap, 0f, MaxDrop, true, true, true);
    }

    /// <summary>The few things that refuse a charge.</summary>
    private static string Refusal(Player p)
    {
        // A charge needs the flight system free, the player on the ground and not swimming,
        // debug-flying or encumbered.
        if (!p || !PlayerFlight.Available || PlayerFlight.Flying || p.IsSwimming() || p.IsDebugFlying() || !p.IsOnGround() || p.IsEncumbered())
        {
            return "";
        }
        return null;
    }

    /// <summary>
    /// Called when the special's attack lands; the dash itself starts from here, not from the
    /// animation.
    /// </summary>
    private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
    {
        if (!p || w?.m_shared == null || a == null)
        {
            return;
        }
        // Things may have changed since the attack began; a refused charge gets a cooldown of 1
        // instead of the full one.
        if (Refusal(p) != null)
        {
            SpecialController.SetCooldown(p, s_def, 1);
            return;
        }
        DashPath.Result path = Plan(p, w);
        // Cleared after Plan, because Plan has to read the charge-back aim through Forward first.
        s_backUntil = 0;
        bool dozer = BulldozerUnlock.At(w);
        // A path under 0.3 m (a wall or drop right ahead) skips the flight: dust, then the closing
        // action, in place.
        if (path.Length < MinDash)
        {
            KickDust(p, path.Dir);
            if (dozer)
            {
                ArsenalQueue.Add(() => Lash(p, w, a, path.Dir));
            }
            else
            {
                ArsenalQueue.Add(() => Strike(p, w, a, path.Dir));
            }
            return;
        }

        // Both are per-charge state: Unstoppable for this flight only, and no foes carried over
        // from an earlier charge.
        s_unstoppable = UnstoppableUnlock.At(w);
        s_carried.Clear();

        // Capped at 24 m/s, the top of the Speed setting's range.
        float cruise = Mathf.Min(Speed.Value, 24f);
        float leg = path.Length;
        // Height of the body's centre above the feet; foot points on the path are lifted by it so
        // that Aim and Distance work with centre positions.
        float centreH = p.GetCenterPoint().y - p.transform.position.y;
        Vector3 end = path.EndFoot + Vector3.up * centreH;
        // Shared by the OnStep and OnEnd closures so that OnEnd's body runs once and OnStep stops
        // asking for more steps after it.
        bool done = false;

        // The flight aims 0.8 m ahead of its progress along the path, never past its end: on a 5 m
        // leg at 4.5 m it aims at 5 m. Timeout is the leg's travel time plus 0.3 s, e.g. 7 m at 18
        // m/s gives about 0.69 s. FallProtection adds the time to fall MaxDrop: with gravity 9.81,
        // sqrt(4/9.81) ≈ 0.64 s, so 0.94 s.
        Flight flight = new Flight
        {
            Name = "Charging punch",
            Aim = c => path.FootAt(Mathf.Min(leg, path.Progress(c) + AimAhead)) + Vector3.up * (centreH + 0.05f),
            Distance = c => Vector3.Distance(c, end),
            ArriveDistance = 0.35f,
            NearEnough = 100f,
            Speed = cruise,
            Timeout = leg / Mathf.Max(1f, cruise) + MinDash,
            Lean = 0,
            GrapplingPose = false,
            IgnoreVehicles = true,
            CameraFov = 0,
            SoftLanding = 0f,
            FallProtection = MinDash + Mathf.Sqrt(2f * MaxDrop / Mathf.Max(1f, -Physics.gravity.y)),
            EaseIn = 30f,
            RampFrom = 0.85f,
            RampUp = 0.05f,
            OnStep = (pl, c) =>
            {
                // Dust is throttled in TrailDust. The step goes on only while the charge is not
                // done and nothing blocks it: a foe ahead without Bulldozer, or a player or big
                // foe with it.
                TrailDust(pl);
                return !done && !(dozer ? Scoop(pl, w, a, path.Dir, end) : EnemyAhead(pl, path.Dir));
            },

            OnEnd = (pl, how) =>
            {
                // Guards against a second call; the closing action is queued once.
                if (done)
                {
                    return;
                }
                done = true;
                // Cleared before the early returns below, so Unstoppable never outlasts the
                // flight.
                s_unstoppable = false;
                // A charge that ends in water has no closing action.
                if (pl && pl.IsSwimming())
                {
                    return;
                }
                try
                {
                    if (pl && !pl.IsDead())
                    {
                        Vector3 v = pl.GetVelocity();
                        // Horizontal speed and any upward speed are dropped, while a fall keeps
                        // its speed, so the charger stops at the end without hanging in the air.
                        pl.SetVelocity(new Vector3(0f, Mathf.Min(v.y, 0f), 0f));
                    }
                }
                catch (Exception e)
                {
                    Warn("end", e);
                }

                KickDust(pl, path.Dir);
                if (dozer)
                {
                    ArsenalQueue.Add(() => Lash(pl, w, a, path.Dir));
                }
                else
                {
                    ArsenalQueue.Add(() => Strike(pl, w, a, path.Dir));
                }
            },
        };

        // The flight starts at 85% of cruise speed. If it can't start, the flag is reset and the
        // charge gets a cooldown of 1.
        if (!PlayerFlight.Start(p, flight, path.Dir * (cruise * 0.85f)))
        {
            s_unstoppable = false;
            SpecialController.SetCooldown(p, s_def, 1);
        }
    }

    /// <summary>Whether a living foe stands just ahead of the charge: running into one ends the flight.</summary>
    private static bool EnemyAhead(Player p, Vector3 dir)
    {
        if (!p)
        {
            return false;
        }
        // A 0.9 m sphere centred 1 m ahead of the body's centre; the loop stops at the first
        // living foe.
        int n = Targeting.InSphere(p, p.GetCenterPoint() + dir * 1f, 0.9f, s_chars, s_cols, true, false);
        bool hit = false;
        for (int i = 0; i < n && !hit; i++)
        {
            if (s_chars[i] && !s_chars[i].IsDead() && SpecialHits.IsFoe(p, s_chars[i]))
            {
                hit = true;
            }
        }
        s_chars.Clear();
        s_cols.Clear();
        return hit;
    }

    /// <summary>
    ///   The closing hit: every foe in a sphere in front of the charger, then the structures there.
    /// </summary>
    private static void Strike(Player p, ItemDrop.ItemData w, Attack a, Vector3 dir)
    {
        try
        {
            // Hits are dealt only for the local player and only while it is alive with a weapon
            // that has shared data.
            if (!p || p != Player.m_localPlayer || p.IsDead() || w?.m_shared == null)
            {
                return;
            }
            float rad = HitRadius.Value;
            // The sphere's centre sits 0.8 radii ahead: with a 1.8 m radius it is 1.44 m out, so
            // the sphere reaches 3.24 m ahead and 0.36 m behind the centre point.
            Vector3 at = p.GetCenterPoint() + dir * (rad * AimAhead);

            // One skill roll is shared by every foe and structure in this hit.
            float skill = p.GetRandomSkillFactor(w.m_shared.m_skillType);
            int n = Targeting.InSphere(p, at, rad, s_chars, s_cols, true, true);
            int hits = 0;
            float maxAdr = 0;
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                Character ch = s_chars[i];
                if (ch && !ch.IsDead() && SpecialHits.IsFoe(p, ch) && !StructureGuard.IsProtected(ch.gameObject))
                {
                    HitData h = HitBuilder.Area(a, p, w, ch, s_cols[i], p.GetCenterPoint(), skill, DamageFor(w), Stagger.Value);
                    h.m_backstabBonus = 1f;
                    // Push is the fists' own attack force times the roll times the Knockback
                    // setting, e.g. times 3 by default.
                    h.m_pushForce = w.m_shared.m_attackForce * skill * Knockback.Value;
                    ch.Damage(h);
                    hits++;
                    // The hit points are averaged for Finish; with no hits the sphere's centre is
                    // used.
                    sum += h.m_point;
                    maxAdr = Mathf.Max(maxAdr, ch.m_enemyAdrenalineMultiplier);
                }
            }
            s_chars.Clear();
            s_cols.Clear();

            // Structures are hit after the characters, with the same roll and the same sphere.
            HitStructures(a, p, w, dir, skill);
            SpecialHits.Finish(a, p, w, hits, hits > 0 ? sum / hits : at, maxAdr, true);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo($"Charging punch: {hits} of {n} hit");
            }
        }
        catch (Exception e)
        {
            Warn("strike", e);
        }
    }

    /// <summary>
    /// The overlap query fills at most these 48 slots per hit.
    /// </summary>
    private static readonly Collider[] s_structCols = new Collider[48];
    private static readonly HashSet<IDestructible> s_structSeen = new HashSet<IDestructible>();

    /// <summary>The same hit against placed structures and destructibles that are not trees.</summary>
    private static int HitStructures(Attack a, Player p, ItemDrop.ItemData w, Vector3 dir, float skill)
    {
        int done = 0;
        try
        {
            float rad = HitRadius.Value;
            Vector3 at = p.GetCenterPoint() + dir * (rad * AimAhead);
            int n = Physics.OverlapSphereNonAlloc(at, rad, s_structCols, DashPath.WorldMask, QueryTriggerInteraction.Ignore);
            s_structSeen.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = s_structCols[i];
                // Colliders on characters are skipped, since Strike has already dealt with those.
                if (!col || col.GetComponentInParent<Character>())
                {
                    continue;
                }
                IDestructible id = col.GetComponentInParent<IDestructible>();
                // A structure with several colliders is damaged only once per call.
                if (id == null || !s_structSeen.Add(id))
                {
                    continue;
                }
                // Only building pieces (WearNTear) and Destructibles that are not trees pass; any
                // other IDestructible is skipped.
                if (!(id is WearNTear) && !(id is Destructible de && de.m_destructibleType != DestructibleType.Tree))
                {
                    continue;
                }
                GameObject root = (id as Component)?.gameObject;
                if (!root || StructureGuard.IsProtected(root))
                {
                    continue;
                }
                // Structures take stagger 1 and no push.
                HitData sh = HitBuilder.Area(a, p, w, null, col, p.GetCenterPoint(), skill, DamageFor(w), 1f);
                sh.m_pushForce = 0;
                id.Damage(sh);
                done++;
            }
            // Emptied after use so the buffer holds no references to colliders between hits.
            Array.Clear(s_structCols, 0, n);
            s_structSeen.Clear();
        }
        catch (Exception e)
        {
            Warn("structures", e);
        }
        return done;
    }

    /// <summary>
    ///   Bulldozer's scoop: every living foe just ahead of the charge. A player or a big one stops the
    ///   charge (the return value); any other is scooped up once, with a small hit that pushes it on
    ///   to the dash's end.
    /// </summary>
    private static bool Scoop(Player p, ItemDrop.ItemData w, Attack a, Vector3 dir, Vector3 end)
    {
        // A missing player never blocks the charge.
        if (!p)
        {
            return false;
        }
        bool stop = false;
        // A sphere of 1.0 m (AimAhead + 0.2) centred 1 m ahead. A stopper sets the flag but the
        // loop goes on, so smaller foes beside it are still scooped in the same step.
        int n = Targeting.InSphere(p, p.GetCenterPoint() + dir * 1f, AimAhead + 0.2f, s_chars, s_cols, true, false);
        try
        {
            for (int i = 0; i < n; i++)
            {
                Character ch = s_chars[i];
                if (ch && !ch.IsDead() && SpecialHits.IsFoe(p, ch))
                {
                    if (ch.IsPlayer() || ChainGrab.IsBig(ch))
                    {
                        stop = true;
                        continue;
                    }
                    // s_carried makes each foe take the scoop hit once per charge, however many
                    // steps it stays ahead.
                    if (!s_carried.Contains(ch))
                    {
                        s_carried.Add(ch);
                        float skill = p.GetRandomSkillFactor(w.m_shared.m_skillType);
                        HitData h = HitBuilder.Area(a, p, w, ch, s_cols[i], p.GetCenterPoint(), skill, ScoopDamage.Value, 1f);
                        h.m_backstabBonus = 1f;
                        h.m_dir = dir;
                        // The push aims to carry the foe to the dash's end plus 1.2 m, so it stays
                        // in front of the fists when they arrive.
                        h.m_pushForce = PushForce(ch, Vector3.Distance(ch.transform.position, end) + 1.2f);
                        ch.Damage(h);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Warn("scoop", e);
        }
        finally
        {
            // Cleared in finally so a failed step still leaves the buffers empty for the next
            // user.
            s_chars.Clear();
            s_cols.Clear();
        }
        return stop;
    }

    /// <summary>
    ///   The push that carries a body over the given distance, from its mass and its movement
    ///   modifier, doubled for flying or swimming ones and capped.
    /// </summary>
    internal static float PushForce(Character ch, float travel)
    {
        // Travel of 0.05 m or less means no push.
        if (travel <= 0.05f)
        {
            return 0;
        }
        // Adds 20 physics steps of travel (0.4 m at 0.02 s per step). Worked: 4 m becomes 4.4 m; a
        // 50 kg body with modifier 0 has fric 1, so force is 2·50·4.4 = 440, or 880 if it flies or
        // swims, capped at 3000.
        travel += 20f * Time.fixedDeltaTime;
        Rigidbody rb = ch.GetComponent<Rigidbody>();
        // Mass is at least 0.5, and 20 when there is no Rigidbody.
        float mass = rb ? Mathf.Max(0.5f, rb.mass) : 20f;
        float fric = Mathf.Clamp01(1f + ch.GetEquipmentMovementModifier());
        // Equipment slowing the body by 90% or more gives no push at all rather than a huge one.
        if (fric < 0.1f)
        {
            return 0;
        }
        float force = 2f * mass * travel / fric;
        if (ch.IsFlying() || ch.IsSwimming())
        {
            force *= 2f;
        }
        return Mathf.Min(force, MaxPushForce);
    }

    /// <summary>A dust trail behind the charge.</summary>
    private const float TrailEvery = 0.08f;
    /// <summary>
    /// The next Time.time at which the trail may puff; shared by every charge.
    /// </summary>
    private static float s_nextDust;

    private static void TrailDust(Player p)
    {
        if (!p || Time.time < s_nextDust)
        {
            return;
        }
        s_nextDust = Time.time + TrailEvery;
        // A puff is made only where ground is found within 0.4 m of the feet.
        if (NemeanDust.Ground(p.transform.position, 0.4f, out Vector3 ground))
        {
            NemeanDust.Puff(p, ground, FootStep.MotionType.Land);
        }
    }

    /// <summary>A puff either side of where the body ended.</summary>
    private static void KickDust(Player p, Vector3 dir)
    {
        if (!p || p.IsDead())
        {
            return;
        }
        // Cross(up, dir) is horizontal and at right angles to the dash, so the two puffs land 0.3
        // m to either side of a point 0.5 m ahead of the feet.
        Vector3 side = Vector3.Cross(Vector3.up, dir).normalized * MinDash;
        Vector3 at = p.transform.position + dir * 0.5f;
        if (NemeanDust.Ground(at + side, WallGap, out Vector3 l))
        {
            NemeanDust.Puff(p, l, FootStep.MotionType.Land);
        }
        if (NemeanDust.Ground(at - side, WallGap, out Vector3 r))
        {
            NemeanDust.Puff(p, r, FootStep.MotionType.Land);
        }
    }

    /// <summary>
    ///   The chain lash: the structures in front are hit at once, then after the windup both lion
    ///   heads sweep along NemeanRig's lash curve, and the chains between hands and heads hit for half.
    ///   The carried enemies are hit once at its start.
    /// </summary>
    private static void Lash(Player p, ItemDrop.ItemData w, Attack a, Vector3 dir)
    {
        try
        {
            if (!p || p != Player.m_localPlayer || p.IsDead() || w?.m_shared == null)
            {
                return;
            }
            // Structures are hit at once with their own skill roll; characters wait for the
            // windup.
            HitStructures(a, p, w, dir, p.GetRandomSkillFactor(w.m_shared.m_skillType));
            // The lash's aim point, 0.5 m ahead of and 0.4 m above the body's centre.
            Vector3 target = p.GetCenterPoint() + dir * 0.5f + Vector3.up * 0.4f;
            NemeanShots.Mark(p, 4, target, null, 0);
            float windup = NemeanPoses.LashWindup;
            // Start is set to the end of the windup, so the first step's time since Start begins
            // at about zero; the whole lash shares one skill roll.
            ArsenalQueue.Add(new LashRun { P = p, W = w, A = a, Target = target, Start = Time.time + windup, Skill = p.GetRandomSkillFactor(w.m_shared.m_skillType) }.Step, windup);
        }
        catch (Exception e)
        {
            Warn("lash", e);
        }
    }

    /// <summary>The chain lash, run a step at a time in the queue until its curve ends.</summary>
    private sealed class LashRun
    {
        public Player P;
        public ItemDrop.ItemData W;
        public Attack A;
        public Vector3 Target;
        public float Start;
        public float Skill;

        /// <summary>
        /// Per side, index 0 for the right hand and 1 for the left: whether a head point exists
        /// yet, and where it was on the last step.
        /// </summary>
        private readonly bool[] _had = new bool[2];
        private readonly Vector3[] _lastTip = new Vector3[2];
        /// <summary>
        /// Every character the lash has damaged; each is hit at most once across the carried hit,
        /// the heads and the chains.
        /// </summary>
        private readonly HashSet<Character> _done = new HashSet<Character>();
        private bool _carriedDone, _finished;
        private int _hits;
        /// <summary>
        /// Hits of the current step only, used to place one hit effect per step.
        /// </summary>
        private int _frameHits;
        private float _maxAdr;
        private Vector3 _sum;
        private Vector3 _frameSum;

        public void Step()
        {
            if (_finished)
            {
                return;
            }
            try
            {
                if (!P || P.IsDead() || W?.m_shared == null)
                {
                    Finish();
                    return;
                }
                // Seconds since the windup ended; LashCurve and LashPointAt are sampled at this
                // time.
                float a = Time.time - Start;
                _frameHits = 0;
                _frameSum = Vector3.zero;
                // On the first step, carried foes still within 6 m take full lash damage and
                // stagger, and land in _done so the heads skip them afterwards.
                if (!_carriedDone)
                {
                    _carriedDone = true;
                    Vector3 mid = P.GetCenterPoint();
                    foreach (Character ch in ChargingPunch.s_carried)
                    {
                        if (ch && !ch.IsDead() && Vector3.Distance(ch.transform.position, P.transform.position) <= 6f)
                        {
                            Hit(ch, ch.GetCollider(), mid, ChargingPunch.LashDamage.Value, ChargingPunch.Stagger.Value);
                        }
                    }
                    ChargingPunch.s_carried.Clear();
                }

                float melt = NemeanRig.LashCurve(a);
                // The heads do no damage until the curve reaches 0.2.
                if (melt >= ChargingPunch.LashHeadsFrom)
                {
                    Transform body = P.transform;
                    VisEquipment eq = P.GetComponent<VisEquipment>();
                    Vector3 axis = P.GetCenterPoint();
                    for (int i = 0; i < 2; i++)
                    {
                        float side = i == 0 ? 1f : -1f;
                        Transform tip = eq ? (i == 0 ? eq.m_rightHand : eq.m_leftHand) : null;
                        // Without a hand bone, the chain starts 0.3 m to that side of the body's
                        // centre.
                        Vector3 at = tip ? tip.position : axis + body.right * (ChargingPunch.MinDash * side);
                        // The head moves from the hand toward the curve's point as the curve
                        // grows, and at 1 it sits on the lash point.
                        Vector3 meet = Vector3.Lerp(at, NemeanRig.LashPointAt(Target, body.right, body.forward, a, side), melt);
                        // The head: everything it passed through since the last step.
                        Vector3 from = _had[i] ? _lastTip[i] : meet;
                        int headHits = Targeting.InCapsule(P, from, meet, ChargingPunch.LashHeadSize.Value, ChargingPunch.s_chars, ChargingPunch.s_cols, true, axis);
                        for (int j = 0; j < headHits; j++)
                        {
                            Hit(ChargingPunch.s_chars[j], ChargingPunch.s_cols[j], meet, ChargingPunch.LashDamage.Value, ChargingPunch.Stagger.Value);
                        }

                        // Half, over the chain between the hand and the head.
                        Vector3 span = meet - at;
                        float reach = span.magnitude;
                        // The chain is checked only when the head is more than its size plus 0.1 m
                        // from the hand, and it stops one head size short of the head: reach 2 m
                        // with size 0.7 m gives a 1.3 m chain.
                        if (reach > ChargingPunch.LashHeadSize.Value + 0.1f)
                        {
                            Vector3 chainTip = meet - span / reach * ChargingPunch.LashHeadSize.Value;
                            int midHits = Targeting.InCapsule(P, at, chainTip, ChargingPunch.LashChainRadius, ChargingPunch.s_chars, ChargingPunch.s_cols, true, axis);
                            for (int j = 0; j < midHits; j++)
                            {
                                // Hit where the chain passes nearest to each of them.
                                Character victim = ChargingPunch.s_chars[j];
                                // NearestOn puts the chain hit where the chain passes closest to
                                // the victim's centre.
                                Vector3 touch = victim ? NearestOn(at, chainTip, victim.GetCenterPoint()) : chainTip;
                                // Chains hit for half damage and half stagger; a foe the head has
                                // already hit is skipped through _done.
                                Hit(victim, ChargingPunch.s_cols[j], touch, ChargingPunch.LashDamage.Value * 0.5f, ChargingPunch.Stagger.Value * 0.5f);
                            }
                        }

                        ChargingPunch.s_chars.Clear();
                        ChargingPunch.s_cols.Clear();
                        _lastTip[i] = meet;
                        _had[i] = true;
                    }
                }

                // One hit effect per step, at the average of this step's hit points.
                if (_frameHits > 0)
                {
                    Vector3 at = _frameSum / _frameHits;
                    W.m_shared.m_hitEffect?.Create(at, Quaternion.identity, null, 1f, -1, P.GetZDOID());
                    A?.m_hitEffect?.Create(at, Quaternion.identity, null, 1f, -1, P.GetZDOID());
                }
                // Re-queued until 0.48 s after the windup, then finished.
                if (a < 0.48f)
                {
                    ArsenalQueue.Add(Step);
                }
                else
                {
                    Finish();
                }
            }
            catch (Exception e)
            {
                ChargingPunch.Warn("lash", e);
                Finish();
            }
        }

        /// <summary>
        /// Projects q onto segment ab and clamps to the ends: a=(0,0,0), b=(2,0,0), q=(3,1,0) gives
        /// t = 6/4 = 1.5, clamped to 1, so b. A segment that is almost a point returns a.
        /// </summary>
        private static Vector3 NearestOn(Vector3 a, Vector3 b, Vector3 q)
        {
            Vector3 ab = b - a;
            float d2 = ab.sqrMagnitude;
            return d2 < 1e-6f ? a : (a + ab * Mathf.Clamp01(Vector3.Dot(q - a, ab) / d2));
        }

        private void Hit(Character ch, Collider col, Vector3 centre, float mult, float stagger)
        {
            // Filters come before _done.Add, so a character refused here is not marked and can
            // still be hit later.
            if (!ch || ch.IsDead() || !SpecialHits.IsFoe(P, ch) || StructureGuard.IsProtected(ch.gameObject) || !_done.Add(ch))
            {
                return;
            }
            HitData h = HitBuilder.Area(A, P, W, ch, col, centre, Skill, mult, stagger);
            h.m_backstabBonus = 1f;
            ch.Damage(h);
            _hits++;
            _frameHits++;
            _sum += h.m_point;
            _frameSum += h.m_point;
            _maxAdr = Mathf.Max(_maxAdr, ch.m_enemyAdrenalineMultiplier);
        }

        /// <summary>
        /// Runs once, whether the curve ended, the player died or a step failed; it releases the
        /// carried foes and reports the totals.
        /// </summary>
        private void Finish()
        {
            if (_finished)
            {
                return;
            }
            _finished = true;
            ChargingPunch.s_carried.Clear();
            if (P && W?.m_shared != null)
            {
                // With no hits, the lash's aim point stands in for the hit centre.
                SpecialHits.Finish(A, P, W, _hits, _hits > 0 ? _sum / _hits : Target, _maxAdr, false);
            }
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo($"Charging punch: chain lash, {_hits} hit");
            }
        }
    }

    private static void TooltipLine(TipLines t)
    {
        // Same switch as DistanceFor and DamageFor, tested against the tooltip's item.
        bool longer = LongerUnlock.At(t.Q);
        float m = longer ? LongerDistance.Value : Distance.Value;
        float d = longer ? LongerDamage.Value : Damage.Value;
        // "0.#" drops a zero fraction, so 7 and 2.5 show as "7" and "2.5" in place of {0} and {1}.
        SpecialController.Tip(t, s_def, LocalizationManager.Instance.TryTranslate("$oly_special_chargingpunch_tip")
            .Replace("{0}", TipLines.V(m.ToString("0.#"))).Replace("{1}", TipLines.V(d.ToString("0.#"))));
        t.Unlock(UnstoppableUnlock, TipLines.T("$oly_nemean_now_unstoppable"), "$oly_nemean_later_unstoppable");
        t.Unlock(BulldozerUnlock, TipLines.T("$oly_nemean_now_bulldozer"), "$oly_nemean_later_bulldozer");
    }

    /// <summary>
    /// Each kind of failure is logged once; the set is never cleared here, so repeats stay silent.
    /// </summary>
    private static void Warn(string what, Exception e)
    {
        if (s_failed.Add(what))
        {
            Jotunn.Logger.LogWarning($"Charging punch {what} failed: {e}");
        }
    }
}
