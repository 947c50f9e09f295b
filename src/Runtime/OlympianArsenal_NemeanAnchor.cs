using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

using static OlympianArsenal.Weapons.NemeanCestus;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Nemean Cestus's chain anchor, and a lion that does the bite.
    ///
    /// Pressed with the cestus drawn: a lion head flies to what the camera is aiming at, bites in
    /// with a dust puff, and then the line between you and the bite pulls you to it, for the
    /// cestus's own stamina and a short cooldown. Not while already flying.
    /// </summary>
    internal static class NemeanAnchor
    {
        public const string Section = "Nemean Cestus - Chain anchor";

        internal static Unlock AnchorUnlock;
        internal static ConfigEntry<float> Stamina, Cooldown, Reach, Speed, HeadSpeed;

        private const float MinGap = 3f;          // too close to the point: the lion stays home
        private const float ArriveGap = 1.0f;     // the lion settles next to what it bit

        internal const float BiteSeconds = 0.15f;   // even a near bite has a moment of the lion, not an instant

        internal static float BiteTime(float distance)
            => Mathf.Max(BiteSeconds, distance / Mathf.Max(1f, HeadSpeed != null ? HeadSpeed.Value : 60f));
        private static float s_readyAt, s_toldAt;
        private static readonly HashSet<string> s_failed = new HashSet<string>();

        public static void BindConfig(ConfigFile cfg)
        {
            AnchorUnlock = Unlock.Bind(cfg, Section, "Chain anchor", 3,
                "With the Cestus drawn, the Mjolnir throw / pull key (G): a lion head flies to the ground, rock, tree or wall you aim at, bites in, and the chain pulls you there.");
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 15f,
                "Stamina per use.", new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 5f,
                "Seconds before the next Chain anchor.", new AcceptableValueRange<float>(0f, 60f));
            Reach = Cfg.Synced(cfg, Section, "Reach", 15f,
                "How far (m) the lion head reaches.", new AcceptableValueRange<float>(5f, 30f));
            Speed = Cfg.Synced(cfg, Section, "Speed", 20f,
                "Speed (m/s) of the pull.", new AcceptableValueRange<float>(8f, 24f));
            HeadSpeed = Cfg.Synced(cfg, Section, "Head speed", 60f,
                "How fast (m/s) the lion head flies out before the pull starts (a far bite takes a moment; the Blades of Chaos' chain flies at 40). Never quicker than 0.15 s.",
                new AcceptableValueRange<float>(20f, 150f));
        }

        public static void Register()
        {
            PlayerFlight.Register();
            UnlockTooltips.Register(22, t =>
            {
                t.Unlock(AnchorUnlock, TipLines.T("$oly_nemean_now_anchor"), "$oly_nemean_later_anchor");
            });
        }

        internal static bool Wants(Player p)
            => IsOurs((bool)p ? p.GetCurrentWeapon() : null) && AnchorUnlock != null && AnchorUnlock.At(p.GetCurrentWeapon());

        /// <summary>The throw key, while the cestus is drawn: fire the lion.</summary>
        public static void Tick()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (!(bool)p || !Controls.Pressed(Controls.MjolnirThrowButton)) return;
                ItemDrop.ItemData w = p.GetCurrentWeapon();
                if (!IsOurs(w) || AnchorUnlock == null) return;
                if (!AnchorUnlock.At(w))
                {
                    Tell(p, Localization.instance.Localize("$oly_special_locked_msg").Replace("{0}",
                        Localization.instance.Localize("$oly_nemean_anchor")).Replace("{1}", AnchorUnlock.Level.Value.ToString()));
                    return;
                }
                if (Time.time < s_readyAt)
                {
                    Tell(p, Localization.instance.Localize("$oly_anchor_wait").Replace("{0}", Mathf.CeilToInt(s_readyAt - Time.time).ToString()));
                    return;
                }
                if (!PlayerFlight.Available || PlayerFlight.Flying
                    || p.InAttack() || p.InDodge() || p.IsAttached() || p.IsEncumbered()
                    || p.IsSwimming() || p.IsDebugFlying() || p.IsTeleporting()
                    || p.IsStaggering() || p.IsKnockedBack()) return;

                Vector3 point, normal;
                Collider surface;
                if (!Aim(p, out point, out normal, out surface)) { Tell(p, "$oly_anchor_nothing"); return; }

                float cost = Stamina.Value;
                if (cost > 0f && !p.HaveStamina(cost + 0.1f)) { Hud.instance?.StaminaBarEmptyFlash(); return; }
                if (cost > 0f) p.UseStamina(cost);
                s_readyAt = Time.time + Cooldown.Value;

                // The lion flies out first; the pull starts once it has bitten.
                float bite = BiteTime(Vector3.Distance(p.GetCenterPoint(), point));
                NemeanShots.Mark(p, 6, point, null, bite - BiteSeconds);
                StartPull(p, point, normal, surface, bite);
                if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                    Jotunn.Logger.LogInfo($"Chain anchor: {Vector3.Distance(p.GetCenterPoint(), point):0.0} m");
            }
            catch (Exception e) { Warn("press", e); }
        }

        /// <summary>Where the camera looks. A hit without a character in the way, far enough off.</summary>
        private static bool Aim(Player p, out Vector3 point, out Vector3 normal, out Collider surface)
        {
            point = normal = Vector3.zero;
            surface = null;
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
            if (!cam) return false;
            Vector3 eye = cam.position;
            float toMe = Vector3.Distance(eye, p.GetCenterPoint());
            RaycastHit hit;
            if (!Physics.Raycast(eye, cam.forward, out hit, Reach.Value + toMe, DashPath.WorldMask, QueryTriggerInteraction.Ignore)) return false;
            if (hit.collider && hit.collider.GetComponentInParent<Character>()) return false;          // bite rock, not a body (the bash is there)
            float d = Vector3.Distance(p.GetCenterPoint(), hit.point);
            if (d < MinGap || d > Reach.Value) return false;
            point = hit.point; normal = hit.normal; surface = hit.collider;
            return true;
        }

        private static void StartPull(Player p, Vector3 point, Vector3 normal, Collider surface, float bite)
        {
            Vector3 aim = point + normal * ArriveGap;        // a step off the wall, not inside it
            Vector3 here = p.GetCenterPoint();
            float dist = Vector3.Distance(here, aim);
            float speed = Mathf.Min(Speed.Value, 24f);       // the config's ceiling

            // The bite lands at the end of the lion's flight; the pull starts along the direction
            // toward the aim point.
            Flight f = new Flight
            {
                Name = "Chain anchor",
                Aim = from => aim,
                Distance = from => Vector3.Distance(from, aim),
                ArriveDistance = ArriveGap,
                NearEnough = 2.5f,
                Speed = speed,
                Timeout = dist / Mathf.Max(1f, speed) + 0.75f,
                Lean = 30f,
                GrapplingPose = true,
                CameraFov = 0f,
                SoftLanding = 2f,
                FallProtection = 8f,
                OnEnd = (pl, how) => { if (pl && how == FlightEnd.Arrived) pl.StopMovementXZ(); }
            };
            Vector3 dir = (aim - here).normalized;
            // once the lion has arrived: the dust of the bite, then the pull
            ArsenalQueue.Add(() =>
            {
                if (p && !p.IsDead() && p == Player.m_localPlayer && !PlayerFlight.Flying)
                {
                    NemeanDust.Bite(p, point, normal, surface);
                    PlayerFlight.Start(p, f, dir * (speed * 0.6f) + Vector3.up * 2f);
                }
            }, bite);
        }

        private static void Tell(Player p, string msg)
        {
            if (Time.time - s_toldAt < 0.5f) return;
            s_toldAt = Time.time;
            p.Message(MessageHud.MessageType.Center, msg);
        }

        private static void Warn(string what, Exception e)
        {
            if (!s_failed.Add(what)) return;
            Jotunn.Logger.LogWarning($"Chain anchor {what} failed: {e}");
        }

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "oly_nemean_anchor", "Chain anchor" },
            { "oly_nemean_now_anchor", "Chain anchor (G): a lion head bites into what you aim at and pulls you there" },
            { "oly_nemean_later_anchor", "chain anchor" },
            { "oly_anchor_nothing", "Nothing to anchor to" },
            { "oly_anchor_wait", "Chain anchor ready in {0} s" },
        };
    }

    /// <summary>
    /// The cestus's chain jab: the last step of the plain attack's chain reaches farther,
    /// staggers per the config, and marks a lion at its hit time.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class NemeanAttacks
    {
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel = AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
        private static bool s_warned;
        private static Attack s_pendingJab;     // the chain jab, waiting for its hit frame
        private static readonly System.Collections.Generic.List<Character> s_chars = new System.Collections.Generic.List<Character>();
        private static readonly System.Collections.Generic.List<Collider> s_cols = new System.Collections.Generic.List<Collider>();

        [HarmonyPostfix]
        private static void Postfix(Attack __instance, bool __result, Humanoid character, ItemDrop.ItemData weapon)
        {
            if (!__result || character != Player.m_localPlayer || !IsOurs(weapon)) return;
            try
            {
                var shared = weapon.m_shared;
                if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                    Jotunn.Logger.LogInfo($"Nemean attack start: {__instance.m_attackAnimation} type {__instance.m_attackType} chain "
                        + $"{ChainLevel(__instance)}/{__instance.m_attackChainLevels} (item's: {shared.m_attack?.m_attackAnimation})");
                if (__instance.m_attackChainLevels <= 1) return;
                bool lastInChain = ChainLevel(__instance) == __instance.m_attackChainLevels - 1;
                if (!lastInChain) return;

                // The jab is the plain melee attack's last chain step: its animation is the
                // item's own attack animation.
                if (shared.m_attack == null || __instance.m_attackAnimation != shared.m_attack.m_attackAnimation) return;
                float reach = JabReach.Value;
                __instance.m_attackRange = Mathf.Max(__instance.m_attackRange, reach);
                __instance.m_attackRayWidth = Mathf.Max(__instance.m_attackRayWidth, 0.35f);
                __instance.m_staggerMultiplier *= Mathf.Max(0f, JabStagger.Value);
                s_pendingJab = __instance;
            }
            catch (Exception e)
            {
                if (!s_warned) Jotunn.Logger.LogWarning($"Nemean Cestus: attack setup failed (plain punch): {e}");
                s_warned = true;
            }
        }

        /// <summary>The closest foe on the line ahead of the eyes, inside the jab's reach; straight forward at the reach when nothing stands there (the mark still flies, toward where you're swinging).</summary>
        private static bool FirstBody(Player p, Vector3 from, float reach, out Vector3 point)
        {
            point = Vector3.zero;
            Vector3 flat = p.transform.forward;
            flat.y = 0f;
            if (flat.sqrMagnitude < 1e-6f) return false;
            flat.Normalize();
            int n = Targeting.InSphere(p, from, reach + 0.5f, s_chars, s_cols);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Character c = s_chars[i];
                Collider col = s_cols[i];
                if (!c || !col || c.IsDead() || !SpecialHits.IsFoe(p, c)) continue;
                Vector3 near = col is MeshCollider ? col.ClosestPointOnBounds(from) : col.ClosestPoint(from);
                Vector3 to = near - from;
                to.y = 0f;
                float dist = to.magnitude;
                if (dist > reach || dist >= best) continue;
                if (dist > 0.2f && Vector3.Dot(to / dist, flat) < 0.64f) continue;   // ahead within ~50°
                best = dist; point = near;
            }
            s_chars.Clear();
            s_cols.Clear();
            return best < float.MaxValue;
        }

        /// <summary>The jab's lion, once: at the chain-jab hit time (the punch has travelled), to the first foe on the line ahead (within the reach), else straight ahead at the reach.</summary>
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Trigger
        {
            [HarmonyPostfix]
            private static void Postfix(Attack __instance)
            {
                if (s_pendingJab == null || __instance != s_pendingJab) return;
                s_pendingJab = null;
                try
                {
                    Player p = Player.m_localPlayer;
                    if (!p) return;
                    Vector3 from = p.GetCenterPoint() + Vector3.up * 0.2f;
                    float reach = JabReach.Value;
                    // aim along where the character looks, flattened: the jab travels the way you
                    // point, the body being in the way or not
                    Vector3 ahead = p.GetLookDir();
                    ahead.y = 0f;
                    ahead = ahead.sqrMagnitude > 1e-6f ? ahead.normalized : p.transform.forward;
                    Vector3 point = FirstBody(p, from, reach, out Vector3 body) ? body : from + ahead * reach;
                    NemeanShots.Mark(p, 1, point);
                }
                catch (Exception e)
                {
                    if (!s_warned) Jotunn.Logger.LogWarning($"Nemean Cestus: chain jab look failed: {e}");
                    s_warned = true;
                }
            }
        }
    }
}
