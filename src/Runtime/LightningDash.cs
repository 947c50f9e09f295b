using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using OlympianArsenal.Weapons;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// "Blade of Olympus - Lightning dash" (Special 2): a lightning dash along the player's view with Krom's
    /// stats. It passes through enemies while it lasts, hits each enemy once with the sword's chain
    /// lightning, flings it aside and keeps going.
    ///
    /// DashPath plans the ground (walls, drops, water, ships and carts stop it short); a 'Flight' does the
    /// moving. Ground starts only.
    ///
    /// Bosses take the hit but only the boss push aside distance. One per use (per-weapon special
    /// cooldown via SpecialController).
    ///
    /// The pass-through adds the character layers to the player's collider excludeLayers and raises its
    /// layerOverridePriority before the flight starts; both are handed back when it ends.
    /// </summary>
    internal static class LightningDash
    {
        public const string Section = "Blade of Olympus - Lightning dash";

        // The flight's dials (not config): how far ahead of his body the heading point sits, how close his
        // body must come to the planned end, and what counts as standing still for the stuck finish.
        private const float AimAhead = 0.8f;
        private const float ArriveSlack = 0.15f;
        private const float StuckAfter = 0.1f;
        private const float StuckWindow = 0.06f;
        private const float StuckGain = 0.2f;
        /// <summary>Reach added to an enemy's body radius when a queued hit is still dealt.</summary>
        private const float HitRange = 4f;
        private const float AsideCap = 500f;
        private const float MaxPush = 6000f;
        /// <summary>How long the layer exclusion outlives a finish inside a creature.</summary>
        private const float LingerSeconds = 1f;
        /// <summary>Past this many seconds the exclusion is put back on the spot.</summary>
        private const float HardCap = 3f;
        /// <summary>Priority the exclusion needs while a body is passed.</summary>
        private const int OverridePriority = 1000;

        internal static Unlock DashUnlock;

        // Config. Synced where the combat tuning is shared, local where it is cosmetic, baked where it
        // swaps a shared prefab's field.
        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> Distance;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<float> DamageMult;
        internal static ConfigEntry<float> StaggerMult;
        internal static ConfigEntry<float> ChainChance;
        internal static ConfigEntry<float> PushAside;
        internal static ConfigEntry<float> BossPushAside;
        internal static ConfigEntry<float> HitReach;
        internal static ConfigEntry<float> WallGap;
        internal static ConfigEntry<float> MinRoom;
        internal static ConfigEntry<float> MaxDrop;
        internal static ConfigEntry<float> RefusedCooldown;
        internal static ConfigEntry<bool> Invincible;
        internal static ConfigEntry<bool> Trail;
        /// <summary>The swing played. Stored value is the name; "battleaxe_secondary" is the default;
        /// the greatsword sweeps (Krom) are the alternatives.</summary>
        internal static ConfigEntry<string> Animation;
        /// <summary>The dash's choices (game attack clips).</summary>
        internal static readonly string[] Animations = new[] { "battleaxe_secondary", "greatsword1", "greatsword0" };

        private static SpecialDef s_def;

        /// <summary>The dash going - one at a time.</summary>
        private sealed class Run
        {
            public Player P;
            public ItemDrop.ItemData W;
            public Attack A;
            public DashPath.Result Path;
            public Flight Flight;
            public float Skill;
            public float CentreH;
            public float Since;
            public readonly HashSet<Character> Seen = new HashSet<Character>();
            /// <summary>(time, progress) samples - the stuck finish compares the newest with a little earlier.</summary>
            public readonly List<Vector2> Track = new List<Vector2>();
            public int Hits;
            public Vector3 Sum;
            public float MaxAdr;
            public bool Ended;
            public bool Stuck;
        }

        private static Run s_run;

        private static readonly Collider[] s_cols = new Collider[64];

        // --- pass-through: the collider exclusion ---
        // Restored when the flight ends, plus the lingering window for dashes ended inside a creature.
        private static Collider s_col;
        private static Player s_owner;
        private static int s_added;
        private static int s_oldPriority;
        private static bool s_raised;
        private static bool s_on;
        private static bool s_lingering;
        private static float s_since;
        private static float s_lingerUntil;
        // The dodge-protection window while a lightning dash runs (per its Invincible dial) - the
        // Player.IsDodgeInvincible postfix below.
        private static bool s_invincible;

        /// <summary>Binds the dash's config: the enable key, the tuning under
        /// "Blade of Olympus - Lightning dash" (defaults: 30 stamina, 8 s cooldown, 7 m, 22 m/s,
        /// damage ×1, stagger ×2, chance 1, push 2 / boss 0.5).</summary>
        public static void BindConfig(BepInEx.Configuration.ConfigFile cfg)
        {
            DashUnlock = Unlock.Bind(cfg, Section, "Lightning dash", 4,
                "Special 2 (F1 > Controls > Special 2 key): a lightning dash along your view. You pass through enemies; each is struck once" +
                " with chain lightning and flung aside. Ground starts only; it stops short of walls, drops," +
                " water, ships and carts. Off: the key does nothing with the sword.");
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 30f,
                "Stamina per use (less with Swords skill, as for any attack). Spent when the shove starts.",
                new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 8f,
                "Seconds before the next Lightning dash. It starts when you dash off, so an interrupted shove costs none.",
                new AcceptableValueRange<float>(0f, 120f));
            Distance = Cfg.Synced(cfg, Section, "Distance", 7f,
                "How far (m) the dash goes when nothing is in the way.",
                new AcceptableValueRange<float>(3f, 10f));
            Speed = Cfg.Synced(cfg, Section, "Dash speed", 22f,
                "How fast (m/s) you dash. 24 is the most: any faster and you could fly through a thin wall.",
                new AcceptableValueRange<float>(8f, 24f));
            DamageMult = Cfg.Synced(cfg, Section, "Damage multiplier", 1f,
                "Each enemy's hit as a multiple of a sword swing (slash and lightning), times your Swords skill.",
                new AcceptableValueRange<float>(0f, 5f));
            StaggerMult = Cfg.Synced(cfg, Section, "Stagger multiplier", 2f,
                "How much harder than a swing the hit staggers (most bosses barely stagger at all).",
                new AcceptableValueRange<float>(0f, 10f));
            ChainChance = Cfg.Synced(cfg, Section, "Chain lightning chance", 1f,
                "Chance per enemy hit to release the sword's chain lightning (it jumps on to nearby enemies).",
                new AcceptableValueRange<float>(0f, 1f));
            PushAside = Cfg.Synced(cfg, Section, "Push aside distance", 2f,
                "How far (m) an enemy you pass is flung to the side (less for heavy ones; 0 = not at all).",
                new AcceptableValueRange<float>(0f, 6f));
            BossPushAside = Cfg.Synced(cfg, Section, "Boss push aside distance", 0.5f,
                "How far (m) a boss is flung to the side.",
                new AcceptableValueRange<float>(0f, 3f));
            HitReach = Cfg.Synced(cfg, Section, "Hit reach", 0.6f,
                "How far (m) beyond your body an enemy may be and still be hit as you pass.",
                new AcceptableValueRange<float>(0.1f, 2f));
            WallGap = Cfg.Synced(cfg, Section, "Wall gap", 0.6f,
                "How far (m) short of a wall, a building, a ship or a cart the dash stops.",
                new AcceptableValueRange<float>(0.2f, 2f));
            MinRoom = Cfg.Synced(cfg, Section, "Minimum room", 1.5f,
                "A dash shorter than this (m) is refused (No room to dash).",
                new AcceptableValueRange<float>(0.5f, 5f));
            MaxDrop = Cfg.Synced(cfg, Section, "Max drop", 2f,
                "The deepest step down (m) the dash follows; at a deeper drop it stops at the edge.",
                new AcceptableValueRange<float>(0.5f, 6f));
            Invincible = Cfg.Synced(cfg, Section, "Invincible while dashing", false,
                "On: hits that a dodge avoids miss you while you glide (as in a dodge roll). Off: you can be hit mid-dash.");
            RefusedCooldown = Cfg.Synced(cfg, Section, "Cooldown after a refusal", 1f,
                "Seconds before the next try when the dash is refused at the last moment (you turned towards a wall during the shove). The stamina stays spent.",
                new AcceptableValueRange<float>(0f, 10f));
            Animation = Cfg.Baked(cfg, Section, "Animation", Animations[0],
                "The swing you dash off with: battleaxe_secondary = a quick two-handed shove; greatsword1 = Krom's second sweep; greatsword0 = Krom's first sweep (slower).",
                new AcceptableValueList<string>(Animations));
            Trail = Cfg.Local(cfg, Section, "Lightning trail", true,
                "A trail of lightning arcs behind a dashing player (yours and others'). Only what you see; changes live.");
        }

        /// <summary>The dash's animation from its config, on a NoDamage copy of Krom's swing. Registers
        /// 'Special 2' with its trigger, cost and cooldown.</summary>
        public static void Register()
        {
            PlayerFlight.Register();

            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>("THSwordKrom");
            Attack template = prefab
                ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack
                : null;
            if (template == null) Jotunn.Logger.LogWarning("Lightning dash: Krom's swing not found; using a plain attack");
            string clip = Animation?.Value?.Trim();
            Attack attack = SpecialAttacks.NoDamageTemplate(template,
                Array.IndexOf(Animations, clip) >= 0 ? clip : Animations[0], Stamina.Value);

            DashLook.Register();

            s_def = new SpecialDef {
                Id = "Olympus2", NameToken = "$oly_special_lightningdash", WeaponId = 1, Slot = 2,
                IsOurs = BladeOfOlympus.IsOurs, Unlock = DashUnlock,
                Template = attack,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                CanStart = CanStart, OnHit = OnHit,
                Icon = SpecialAttacks.Icon("OLY_BladeOfOlympus"),
            };
            SpecialController.Register(s_def);

            UnlockTooltips.Register(1, TooltipLine);
        }

        /// <summary>The aimed direction: the look, level; the body facing if the look is not valid.</summary>
        private static Vector3 Forward(Player p)
        {
            Vector3 f = p.GetLookYaw() * Vector3.forward;
            f.y = 0f;
            return f.sqrMagnitude > 1e-6f ? f.normalized : p.transform.forward;
        }

        private static DashPath.Result Plan(Player p) =>
            DashPath.Plan(p, Forward(p), Distance.Value, WallGap.Value, MinRoom.Value, MaxDrop.Value,
                false, false, false);

        private static string CanStart(Player p, ItemDrop.ItemData w)
        {
            return DashPath.StartRefusal(p) ?? Plan(p).Refusal;
        }

        /// <summary>The shove itself: plans, refuses at the last moment (a wall in the corridor that
        /// CanStart did not see), or runs the 'Flight'.</summary>
        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (!p || w?.m_shared == null || a == null) return;
            string refusal = DashPath.StartRefusal(p);
            DashPath.Result path = null;
            if (refusal == null)
            {
                path = Plan(p);
                refusal = path.Refusal;
            }
            if (refusal != null) { Refuse(p, refusal); return; }

            Begin(p, w, a, path);
        }

        /// <summary>The shove did nothing: message and a short try-again cooldown.</summary>
        private static void Refuse(Player p, string why)
        {
            p.Message(MessageHud.MessageType.Center, why);
            SpecialController.SetCooldown(p, s_def, RefusedCooldown.Value);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Jotunn.Logger.LogInfo($"Lightning dash: refused ({why})");
        }

        /// <summary>Switches to the shove: the lightning chain, the pass-through, and the 'Flight'.</summary>
        private static void Begin(Player p, ItemDrop.ItemData w, Attack a, DashPath.Result path)
        {
            var run = new Run {
                P = p, W = w, A = a, Path = path, Since = Time.time,
                Skill = p.GetRandomSkillFactor(w.m_shared.m_skillType),
                CentreH = p.GetCenterPoint().y - p.transform.position.y,
            };
            // The chain rides on every hit of the swing; the chance is the dial.
            a.m_spawnOnHit = OlympusUnlocks.ChainFor(w);
            a.m_spawnOnHitChance = ChainChance.Value;

            // One at a time: the pass-through handed back first, then begun over.
            Restore();
            PassThrough(p);
            s_invincible = Invincible.Value;

            float speed = Mathf.Min(Speed.Value, 24f);
            float len = path.Length;
            float centreH = run.CentreH;
            Vector3 end = path.EndFoot + Vector3.up * centreH;
            var flight = new Flight {
                Name = "Lightning dash",
                // The heading a touch ahead of him along the planned path (clamped to the end).
                Aim = c => path.FootAt(Mathf.Min(len, path.Progress(c) + AimAhead)) + Vector3.up * (centreH + 0.05f),
                // Everything measured from the planned end.
                Distance = c => Vector3.Distance(c, end),
                ArriveDistance = 0.35f, NearEnough = 100f, Speed = speed,
                Timeout = len / Mathf.Max(1f, speed) + 0.3f,
                Lean = 0f, GrapplingPose = false, CameraFov = 0f, SoftLanding = 0f,
                // A ground dash may end lower than it started (a planned step down): the fall from the
                // drop to the landing is no fall damage.
                FallProtection = 0.3f + Mathf.Sqrt(2f * Mathf.Max(0f, MaxDrop.Value) / Mathf.Max(1f, -Physics.gravity.y)),
                EaseIn = 30f, RampFrom = 0.85f, RampUp = 0.05f,
                StillValid = null,
                OnStep = (pl, c) => Step(run, pl),
                OnEnd = (pl, how) => OnEnd(run, pl, how),
            };
            run.Flight = flight;
            s_run = run;

            bool up = PlayerFlight.Start(p, flight, path.Dir * (speed * 0.85f));
            if (!up)
            {
                // Busy: hand back the pass-through and say so.
                s_run = null;
                Restore();
                s_invincible = false;
                Refuse(p, "$oly_dash_busy");
                return;
            }
            DashLook.Dash(p, path.Start, path.EndFoot);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Jotunn.Logger.LogInfo(string.Format(
                    "Lightning dash: {0:0.0} m planned", len) +
                    (path.Why != DashPath.Stop.None
                        ? $", stopped by {path.Why} at {path.StopAt:0.0} m" : "") +
                    (path.Moved ? ", end moved off a creature" : ""));
        }

        /// <summary>The per-fixed-step work: touch what is around the capsule and report whether the
        /// shove is still going (false once the body is at the end, or stuck).</summary>
        private static bool Step(Run run, Player p)
        {
            if (run.Ended || !p) return false;
            float now = Time.time;

            // Arriving: measured along the path, with slack.
            float along = run.Path.Progress(p.transform.position);
            if (along >= run.Path.Length - ArriveSlack) return false;

            // Stuck: asking and not moving. Judged across a little time, so small steps per fixed step
            // do not trip it by chance.
            var track = run.Track;
            track.Add(new Vector2(now, along));
            while (track.Count >= 2 && now - track[1].x >= StuckWindow) track.RemoveAt(0);
            if (now - run.Since > StuckAfter && now - track[0].x >= StuckWindow - 1e-4f && along - track[0].y < StuckGain)
            {
                run.Stuck = true;
                return false;
            }

            Touch(run, p);
            return true;
        }

        /// <summary>Whoever the player is touching this fixed step (reach beyond the capsule, foe test,
        /// line of sight) gets hit once; each hit is dispatched via ArsenalQueue.</summary>
        private static void Touch(Run run, Player p)
        {
            Vector3 pos = p.transform.position;
            float r = 0.49f + HitReach.Value;
            int n = Physics.OverlapCapsuleNonAlloc(
                pos + Vector3.up * 0.5f, pos + Vector3.up * 1.4f, r, s_cols,
                Targeting.CharMask, QueryTriggerInteraction.UseGlobal);
            try
            {
                for (int i = 0; i < n; i++)
                {
                    var col = s_cols[i];
                    if (!col) continue;

                    var hit = Projectile.FindHitObject(col);
                    var ch = hit ? hit.GetComponent<Character>() : null;
                    if (!ch || ch == (Character)p || run.Seen.Contains(ch)) continue;
                    if (!Targeting.IsValidTarget((Character)p, ch) || ch.IsTamed()) continue;
                    if (!SpecialHits.IsFoe(p, ch)) continue;
                    if (StructureGuard.IsProtected(ch.gameObject)) continue;
                    if (Physics.Linecast((p).GetCenterPoint(), ch.GetCenterPoint(),
                            Targeting.LineOfSightMask, QueryTriggerInteraction.Ignore)) continue;

                    run.Seen.Add(ch);
                    Vector3 side = Side(run, ch);
                    Character target = ch;
                    Collider hitCol = col;
                    ArsenalQueue.Add(() => Hit(run, target, hitCol, side));
                }
            }
            finally
            {
                Array.Clear(s_cols, 0, n);
            }
        }

        /// <summary>The flung-aside direction: across the heading, away from the path; the alternation
        /// settles the dead ahead case.</summary>
        private static Vector3 Side(Run run, Character ch)
        {
            Vector3 fwd = run.Path.Dir;
            Vector3 left = Vector3.Cross(Vector3.up, fwd);
            Vector3 off = ch.transform.position - run.Path.Start;
            off.y = 0f;
            float s = Vector3.Dot(off, left);
            float sign = Mathf.Abs(s) < ArriveSlack
                ? (run.Seen.Count % 2 == 0 ? 1f : -1f)
                : Mathf.Sign(s);
            return (left * sign + fwd * 0.35f).normalized;
        }

        /// <summary>The touch's hit in a queued step: the blade still in hand, the body still there and
        /// alive, and still within reach.</summary>
        private static void Hit(Run run, Character ch, Collider col, Vector3 side)
        {
            Player p = run.P;
            ItemDrop.ItemData w = run.W;
            if (!p || p.IsDead() || p != Player.m_localPlayer || w?.m_shared == null) return;
            if (p.GetCurrentWeapon() != w) return;
            if (!ch || ch.IsDead()) return;
            Vector3 center = p.GetCenterPoint();
            if (Vector3.Distance(center, ch.GetCenterPoint()) > HitRange + BodyRadius(ch)) return;
            // Keep the touched collider while it still belongs to the body, else take the character's own.
            if (!col || !col.enabled || Projectile.FindHitObject(col) != ch.gameObject) col = ch.GetCollider();

            var hit = HitBuilder.Area(run.A, p, w, ch, col, center, run.Skill, DamageMult.Value, StaggerMult.Value);
            hit.m_dir = side;
            hit.m_pushForce = AsideForce(ch);
            float total = hit.GetTotalDamage();

            AreaAttackOverride.SpawnOnHit(run.A, ch.gameObject);
            ch.Damage(hit);
            var atk = p.GetZDOID();
            w.m_shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, atk);
            run.A.m_hitEffect?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, atk);

            run.Hits++;
            run.Sum += hit.m_point;
            run.MaxAdr = Mathf.Max(run.MaxAdr, ch.m_enemyAdrenalineMultiplier);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                var crb = ch.GetComponent<Rigidbody>();
                Jotunn.Logger.LogInfo($"Lightning dash: hit {Utils.GetPrefabName(ch.gameObject)} " +
                    $"(mass {(crb ? crb.mass : 0f):0.#}, {total:0} damage, push {hit.m_pushForce:0})");
            }
        }

        /// <summary>How hard a creature is flung sideways: scaled by its rigidbody's mass (heavy ones are
        /// flung less), by its movement modifier, doubled for flyers and swimmers, capped.</summary>
        private static float AsideForce(Character ch)
        {
            var rb = ch.GetComponent<Rigidbody>();
            float mass = rb ? Mathf.Max(0.5f, rb.mass) : 20f;
            float asideCap = ch.IsBoss() ? BossPushAside.Value : Mathf.Min(PushAside.Value, 250f / mass);
            if (asideCap <= 0.05f) return 0f;

            float move = Mathf.Clamp01(1f + ch.GetEquipmentMovementModifier());
            if (move < StuckAfter) return 0f;
            float force = 2f * mass * (asideCap + 20f * Time.fixedDeltaTime) / move;
            if (ch.IsFlying() || ch.IsSwimming()) force *= 2f;
            return Mathf.Min(force, MaxPush);
        }

        /// <summary>The capsule's radius in world units.</summary>
        private static float BodyRadius(Character ch)
        {
            var cap = ch.GetCollider();
            if (!cap) return 1f;
            var scale = cap.transform.lossyScale;
            return cap.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }

        /// <summary>The flight's end: collisions handed back (or kept a moment inside a creature), a last
        /// touch, upward velocity dropped, and the post-hit effects queued.</summary>
        private static void OnEnd(Run run, Player p, FlightEnd how)
        {
            if (run.Ended) return;
            run.Ended = true;
            if (s_run == run) s_run = null;

            try { EndCollisions(p); } catch (Exception e) { Warn("collisions", e); Restore(); }
            finally { s_invincible = false; }

            try
            {
                if (p && !p.IsDead() && !p.IsTeleporting())
                {
                    Touch(run, p);          // the last step may end while clear of overlap
                    var v = p.GetVelocity();
                    p.SetVelocity(new Vector3(0f, Mathf.Min(v.y, 0f), 0f));
                }
            }
            catch (Exception e) { Warn("end", e); }

            // The post-hit effects, queued after the touches.
            ArsenalQueue.Add(() =>
            {
                Player q = run.P;
                if (!q || q.IsDead() || run.Hits <= 0) return;
                SpecialHits.Finish(run.A, q, run.W, run.Hits, run.Sum / run.Hits, run.MaxAdr, false);
            }, 0.05f);

            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                float end = p ? run.Path.Progress(p.transform.position) : 0f;
                Jotunn.Logger.LogInfo($"Lightning dash: ended {how}{(run.Stuck ? " (stuck)" : "")} at {end:0.0} of " +
                    $"{run.Path.Length:0.0} m, {run.Seen.Count} enemies struck" +
                    (s_lingering ? ", inside a creature: pass-through kept a moment" : ""));
            }
        }

        // --- the per-player collider exclusion (restored when the dash ends, lingering while a body is
        //     under the capsule) ---

        /// <summary>Adds the character layers to the collider's excludeLayers and raises its
        /// layerOverridePriority. Returns the bits added.</summary>
        internal static int Exclude(Collider col, out int oldPriority, out bool raised)
        {
            oldPriority = 0;
            raised = false;
            if (!col) return 0;

            int old = col.excludeLayers.value;
            int added = Targeting.CharMask & ~old;
            col.excludeLayers = (LayerMask)(old | Targeting.CharMask);
            oldPriority = col.layerOverridePriority;
            if (oldPriority < OverridePriority)
            {
                col.layerOverridePriority = OverridePriority;
                raised = true;
            }
            return added;
        }

        /// <summary>Reverse of <see cref="Exclude"/>: drops what it added and hands the priority back when
        /// nothing changed it meanwhile.</summary>
        internal static void Unexclude(Collider col, int added, int oldPriority, bool raised)
        {
            if (!col) return;
            col.excludeLayers = (LayerMask)(col.excludeLayers.value & ~added);
            if (raised && col.layerOverridePriority == OverridePriority)
                col.layerOverridePriority = oldPriority;
        }

        /// <summary>The start of a dash: pass through characters, per capsule.</summary>
        private static void PassThrough(Player p)
        {
            var col = p.GetCollider();
            if (!col) return;

            s_added = Exclude(col, out s_oldPriority, out s_raised);
            s_col = col;
            s_owner = p;
            s_since = Time.time;
            s_lingering = false;
            s_on = true;
        }

        /// <summary>Hands the exclusion back (start of a new dash, or a forced finish), unconditionally.</summary>
        private static void Restore()
        {
            var col = s_col;
            int added = s_added;
            int oldPriority = s_oldPriority;
            bool raised = s_raised;
            s_col = null;
            s_owner = null;
            s_added = 0;
            s_raised = false;
            s_lingering = false;
            s_on = false;
            Unexclude(col, added, oldPriority, raised);
        }

        /// <summary>The dash's end: a body still overlapping keeps the exclusion a moment (see
        /// 'LingerSeconds'; the watchdog lets it go then), a clear one gives it back on the spot.</summary>
        private static void EndCollisions(Player p)
        {
            if (s_on && p && !p.IsDead() && !p.IsTeleporting() && DashPath.Occupied(p, p.transform.position))
            {
                s_lingering = true;
                s_lingerUntil = Time.time + LingerSeconds;
            }
            else Restore();
        }

        /// <summary>The run's watchdog plus the exclusion lingering beyond it, then the dash look.</summary>
        public static void Tick()
        {
            try { Watchdog(); }
            catch (Exception e)
            {
                Warn("watchdog", e);
                try { Restore(); }
                catch (Exception r) { Warn("restore", r); }
            }

            try { DashLook.Tick(); }
            catch (Exception e) { Warn("look", e); }
        }

        private static void Watchdog()
        {
            // A run whose flight is gone ends here if it did not end itself.
            var run = s_run;
            bool flying = run != null && PlayerFlight.IsFlying(run.Flight);
            if (run != null && !flying)
            {
                if (!run.Ended) OnEnd(run, run.P, FlightEnd.Cancelled);
                s_run = null;
            }

            // The dodge window lives exactly as long as the dash flight does.
            if (s_invincible && !flying) s_invincible = false;

            if (!s_on) return;

            if (!s_owner || !s_col) { Restore(); return; }
            if (Time.time - s_since > HardCap) { if (flying) PlayerFlight.Stop(run.Flight, FlightEnd.Cancelled); Restore(); return; }

            // Never restore under a flying run.
            if (flying) return;

            // Lingering inside a creature: kept until the body is clear or the window is over.
            if (s_lingering && !s_owner.IsDead() && !s_owner.IsTeleporting() && Time.time <= s_lingerUntil
                && DashPath.Occupied(s_owner, s_owner.transform.position))
                return;

            Restore();
        }

        /// <summary>One line per cause per session.</summary>
        private static readonly HashSet<string> s_failed = new HashSet<string>();
        private static void Warn(string what, Exception e)
        {
            if (s_failed.Add(what)) Jotunn.Logger.LogWarning($"Lightning dash {what} failed: {e}");
        }

        /// <summary>Special 2's tooltip line: the reach.</summary>
        private static void TooltipLine(TipLines t)
        {
            SpecialController.Tip(t, s_def,
                LocalizationManager.Instance.TryTranslate("$oly_special_lightningdash_tip").Replace("{0}",
                    TipLines.V(Distance.Value.ToString("0.#"))));
        }

        /// <summary>The dash's dodge window: hits that a dodge avoids miss the local player while the
        /// dash runs with its Invincible dial on.</summary>
        [HarmonyPatch(typeof(Player), "IsDodgeInvincible")]
        private static class DodgePatch
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (__result || !LightningDash.s_invincible) return;
                try { if (__instance == Player.m_localPlayer) __result = true; }
                catch (Exception e) { LightningDash.Warn("invincibility", e); }
            }
        }
    }
}
