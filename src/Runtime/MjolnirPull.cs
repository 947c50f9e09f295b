using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // --- The pull ------------------------------------------------------------------
    //
    // Through the hammer's throw key: if it still flies it stops in mid-air where
    // it is, and whether it hovered, is stuck in a wall or tree, or is lying on the
    // ground, the caster flies to wherever it is. Its level (PullToHammer, 3 by
    // default) is what switches the pull on; below that the key only calls. On
    // arrival the hammer is caught (with the storm's clap), and a hammer stuck in
    // a wall gives a little hop up. Fall damage is waived for the pull and a
    // while after (FallProtection, SoftLanding).
    internal static class MjolnirPull
    {
        internal const string Section = "Mjolnir - Pull";

        // Filled by BindConfig.
        internal static Unlock PullToHammer;
        internal static ConfigEntry<float> Stamina;       // stamina per pull
        internal static ConfigEntry<float> Cooldown;      // seconds between pulls
        internal static ConfigEntry<float> Speed;         // flight speed, m/s
        internal static ConfigEntry<float> MaxDistance;   // farthest away it can pull you (the throw's range when higher)
        internal static ConfigEntry<float> Timeout;       // the flight never runs longer
        internal static ConfigEntry<float> CatchRadius;   // how close counts as caught, m
        internal static ConfigEntry<float> ArrivalHop;    // a little hop on reaching a hammer stuck in a wall
        internal static ConfigEntry<float> FallProtection;
        internal static ConfigEntry<float> SoftLanding;
        internal static ConfigEntry<float> HoverTimeout;  // a halted (hovering) hammer drops after this
        internal static ConfigEntry<bool> NeedsClearPath;

        // Aesthetics, client side (the grappling hook's look: its pose, its
        // sound).
        internal static ConfigEntry<float> Lean;
        internal static ConfigEntry<float> CameraFov;     // 0 = off
        internal static ConfigEntry<MjolnirPullPose> Pose;
        internal static ConfigEntry<bool> PullSound;

        // The flight in progress — one at a time, all of this client side.
        private static MjolnirThrown s_hammer;
        private static Flight s_flight;
        private static bool s_hop;
        private static float s_readyAt = -999f;
        // Anything in a straight line to the hammer that blocks the pull — a
        // wall, the ground, a building, a ship.
        private static int s_pathMask;
        // The grappling hook's rushing sound, resolved once at Register.
        internal static GameObject LoopSound;

        private static int PathMask => s_pathMask == 0
            ? s_pathMask = LayerMask.GetMask(
                "piece", "Default", "static_solid", "Default_small", "terrain", "vehicle")
            : s_pathMask;

        public static void BindConfig(ConfigFile cfg)
        {
            PullToHammer = OlympianArsenal.Weapons.Mjolnir.PullToHammer ?? Unlock.Bind(cfg, "Mjolnir", "Pull to hammer", 3,
                "Its throw key (Controls) pulls you through the air to your thrown Mjolnir: while it still flies it halts in mid-air first; lying or stuck, you fly to where it is. Below its unlock level, or off, the key calls the hammer back instead.");
            Stamina = Cfg.Synced(cfg, Section, "Pull stamina", 20f,
                "Stamina a pull costs. Without enough, nothing happens.", new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Pull cooldown", 5f,
                "Seconds between two pulls (the Thor set's Mjolnir Bond takes some off).",
                new AcceptableValueRange<float>(0f, 60f));
            Cfg.Migrate(Cooldown, 6f, 5f, "2.2.1");
            Speed = Cfg.Synced(cfg, Section, "Pull speed", 20f,
                "Flight speed of the pull in metres per second. 24 is the most: any faster and you could fly through a thin wall.",
                new AcceptableValueRange<float>(8f, 24f));
            MaxDistance = Cfg.Synced(cfg, Section, "Pull max distance", 80f,
                "The farthest away Mjolnir can be to pull you (metres). Never less than \"Throw range\", so a hammer you just threw is always in reach.",
                new AcceptableValueRange<float>(5f, 150f));
            Timeout = Cfg.Synced(cfg, Section, "Pull timeout", 6f,
                "A pull never lasts longer than this many seconds (an 80 m pull at 20 m/s needs 5).", new AcceptableValueRange<float>(1f, 15f));
            CatchRadius = Cfg.Synced(cfg, Section, "Pull catch radius", 1.6f,
                "How close you must get to Mjolnir to catch it (metres).", new AcceptableValueRange<float>(0.8f, 4f));
            ArrivalHop = Cfg.Synced(cfg, Section, "Pull arrival hop", 5f,
                "A little upward hop when you reach a hammer stuck in a wall or tree, to help you up onto the ledge (0 = none).",
                new AcceptableValueRange<float>(0f, 15f));
            NeedsClearPath = Cfg.Synced(cfg, Section, "Pull needs clear path", true,
                "Refuse a pull when a wall, the ground, a building or a ship is in the way (checked before any stamina is spent).");
            FallProtection = Cfg.Synced(cfg, Section, "Pull fall protection", 4f,
                "After a pull you take no fall damage until you land, for at most this many seconds in all (caught in mid-air, you fall from where the hammer hovered: a drop that takes longer than this hurts as usual).",
                new AcceptableValueRange<float>(1f, 30f));
            SoftLanding = Cfg.Synced(cfg, Section, "Soft landing after a pull", 4f,
                "For this many seconds after a pull ends (a catch, in mid-air or not, or a pull that stopped) you take no fall damage at all, even if you touch down and fall again; after that the protection ends at your first landing. 0 = only until the first landing.",
                new AcceptableValueRange<float>(0f, 15f));
            Cfg.Migrate(MaxDistance, 50f, 80f, "0.3.0");
            Cfg.Migrate(Timeout, 3.5f, 6f, "0.3.0");
            Cfg.Migrate(FallProtection, 6f, 10f, "0.3.0");
            Cfg.Migrate(FallProtection, 10f, 4f, "1.2.0");
            HoverTimeout = Cfg.Synced(cfg, Section, "Hover timeout", 8f,
                "A Mjolnir halted in mid-air by the pull key drops after this many seconds if no pull towards it is under way.",
                new AcceptableValueRange<float>(1f, 30f));
            Lean = Cfg.Local(cfg, Section, "Pull lean", 45f,
                "How far your body leans into the flight, in degrees (0 = upright).", new AcceptableValueRange<float>(0f, 80f));
            CameraFov = Cfg.Local(cfg, Section, "Pull camera FOV", 0f,
                "Widen the camera's field of view to this during a pull for a sense of speed (0 = off; the grappling hook uses 110).",
                new AcceptableValueRange<float>(0f, 130f));
            Pose = Cfg.Local(cfg, Section, "Pull pose", MjolnirPullPose.Grappling,
                "Grappling: the grappling hook's flying pose. Falling: the normal falling pose.");
            PullSound = Cfg.Local(cfg, Section, "Pull sound", true,
                "Play the grappling hook's rushing sound during a pull.");
        }

        public static void Register()
        {
            PlayerFlight.Register();
            GameObject pull = PrefabManager.Cache.GetPrefab<GameObject>("sfx_grapplinghook_pull");
            LoopSound = pull && !pull.GetComponent<ZNetView>() ? pull : null;
        }

        internal static bool IsPulling(MjolnirThrown hammer) =>
            !ReferenceEquals(hammer, null) && ReferenceEquals(s_hammer, hammer) && PlayerFlight.IsFlying(s_flight);

        internal static float HoverSeconds()
            => HoverTimeout != null ? Mathf.Max(1f, HoverTimeout.Value) : 8f;

        // How far away Mjolnir may be to pull you: the pull's own range, never
        // less than the throw's.
        private static float Reach()
        {
            float reach = Mathf.Max(ThorBond.PullDistance(Player.m_localPlayer, MaxDistance.Value),
                MjolnirThrown.ThrowRange != null ? MjolnirThrown.ThrowRange.Value : 0f);
            return reach;
        }

        // Ticks the flight while this hammer is the one being pulled to.
        internal static void Watchdog(MjolnirThrown hammer)
        {
            if (IsPulling(hammer))
            {
                PlayerFlight.Tick();
            }
        }

        // --- Start ---------------------------------------------------------------
        //
        // `tw` is the thrown hammer; its Phase decides:
        //   Flying / Falling - it still flies: the hammer hovers where it is;
        //   Stuck / Lying    - it rests where it was left: the hammer is the target;
        //   anything else    - no pull.
        internal static bool TryStart(Player p, ItemDrop.ItemData item, ThrownWeapon tw)
        {
            // A press during a flight does nothing else.
            if (PlayerFlight.Flying)
            {
                return true;
            }
            if (!PlayerFlight.Available || PullToHammer == null || !PullToHammer.At(item))
            {
                return false;
            }
            MjolnirThrown hammer = tw as MjolnirThrown;
            if (!hammer || !p)
            {
                return false;
            }
            ThrowPhase phase = hammer.Phase;
            bool flying = phase == ThrowPhase.Flying || phase == ThrowPhase.Falling;
            // Neither flying nor resting: nothing to pull to.
            if (!flying && phase != ThrowPhase.Stuck && phase != ThrowPhase.Lying)
            {
                return true;
            }
            if (Time.time < s_readyAt)
            {
                p.Message(MessageHud.MessageType.Center, "$oly_pull_cooldown");
                return true;
            }
            // States that rule out a pull.
            if (p.IsDead() || p.IsTeleporting() || p.IsAttached() || p.IsEncumbered()
                || p.IsDebugFlying() || ((!flying && !hammer.Hovering) && p.InAttack())
                || p.InDodge() || p.IsStaggering() || p.IsKnockedBack() || p.InPlaceMode())
            {
                p.Message(MessageHud.MessageType.Center, "$oly_pull_blocked");
                return true;
            }
            Vector3 from = p.GetCenterPoint();
            Vector3 aim = AimPoint(hammer, from, phase);
            float d = Vector3.Distance(from, aim);
            float reach = Reach();
            if (d > reach)
            {
                p.Message(MessageHud.MessageType.Center, "$oly_pull_far");
                return true;
            }
            // No pull to a hammer under the surface of any liquid.
            Vector3 target = hammer.transform.position;
            if (Floating.GetLiquidLevel(target, 1f, LiquidType.All) > target.y)
            {
                p.Message(MessageHud.MessageType.Center, "$oly_pull_water");
                return true;
            }
            Vector3 dir = d > 0.01f ? (aim - from) / d : p.transform.forward;
            // A straight path: hits within the last few metres of the aim are
            // the wall the hammer rests against.
            const float skin = 2.5f;   // the wall the hammer rests against
            if (NeedsClearPath.Value && d > skin
                && Physics.SphereCast(from, 0.3f, dir, out RaycastHit hit, d, PathMask,
                        QueryTriggerInteraction.Ignore)
                && hit.distance < d - skin)
            {
                p.Message(MessageHud.MessageType.Center, "$oly_pull_noroom");
                return true;
            }
            float cost = Mathf.Max(0f, Stamina.Value) * Game.m_moveStaminaRate;
            if (cost > 0f && !p.HaveStamina(cost * Game.m_staminaRate))
            {
                if (Hud.instance)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
                return true;
            }
            // Still flying: halt it in mid-air first; a refusal means no pull.
            if (flying && !hammer.Hover())
            {
                return true;
            }
            // The pull is spent and on cooldown from here, whether or not the
            // flight goes on.
            p.UseStamina(cost);
            s_readyAt = Time.time + Mathf.Max(0f, ThorBond.PullCooldown(p, Cooldown.Value));
            float speed = Mathf.Min(ThorBond.PullSpeed(p, Speed.Value), 24f);
            MjolnirThrown h = hammer;
            Flight f = new Flight
            {
                Name = "Mjolnir pull",
                FromWater = true,
                // The hammer, tracked to where it actually is.
                Aim = from => AimPoint(h, from, h.Phase),
                Distance = from => Vector3.Distance(from, h.transform.position),
                ArriveDistance = CatchRadius.Value,
                NearEnough = 3f,
                Speed = speed,
                Timeout = Mathf.Min(Timeout.Value, d / Mathf.Max(1f, speed) + 1f),
                Lean = Mathf.Max(0f, Lean.Value),
                GrapplingPose = Pose.Value == MjolnirPullPose.Grappling,
                CameraFov = CameraFov.Value,
                SoftLanding = SoftLanding.Value,
                FallProtection = FallProtection.Value,
                // The hammer still there and resting.
                StillValid = () => h && (h.Phase == ThrowPhase.Stuck || h.Phase == ThrowPhase.Lying),
                OnEnd = OnPullEnd
            };
            s_hammer = hammer;
            s_flight = f;
            // Only a hammer stuck in a wall (not a floor or ceiling) gives a hop.
            s_hop = phase == ThrowPhase.Stuck
                && Mathf.Abs(hammer.RestNormal.y) < 0.5f;
            if (!PlayerFlight.Start(p, f, dir * (speed * 0.6f) + Vector3.up * 4f))
            {
                s_hammer = null;
                s_flight = null;
                // Stuck and Lying still rest where they are; a hover made for
                // this pull is let go.
                if (flying)
                {
                    hammer.PullAbandoned();
                }
                return true;
            }
            hammer.SetPullFlag(true);
            return true;
        }

        // --- The aim -------------------------------------------------------------

        // Where the caster aims: a hammer lying on the ground a little above it,
        // one stuck in something a little out from it towards the caster, and
        // any other the hammer itself.
        private static Vector3 AimPoint(MjolnirThrown h, Vector3 from, ThrowPhase phase)
        {
            Vector3 mjolnir = h.transform.position;
            if (phase == ThrowPhase.Lying)
            {
                return mjolnir + Vector3.up * 0.9f;
            }
            if (phase != ThrowPhase.Stuck || h.Hovering)
            {
                return mjolnir;
            }
            Vector3 towards = from - mjolnir;
            return towards.sqrMagnitude > 1e-4f
                ? mjolnir + towards.normalized * 0.6f
                : mjolnir;
        }

        // --- Ending --------------------------------------------------------------

        // The key abandoned it mid-flight: the caster lets go, the hammer stops
        // where it is.
        internal static void Cancel(Player p) => PlayerFlight.Stop(s_flight, FlightEnd.Cancelled);

        // Something else ended the pull: the hammer is no longer pulled to.
        internal static void Interrupted(Player p, ThrownWeapon tw)
        {
            MjolnirThrown h = tw as MjolnirThrown;
            if (h)
            {
                h.SetPullFlag(false);
            }
            PlayerFlight.Stop(s_flight, FlightEnd.Interrupted);
        }

        // Something moved the hammer mid-flight: the pull ends.
        internal static void HammerMoves(MjolnirThrown h)
        {
            if (ReferenceEquals(s_hammer, h) && !ReferenceEquals(h, null))
            {
                PlayerFlight.Stop(s_flight, FlightEnd.Interrupted);
            }
        }

        // --- The end -------------------------------------------------------------

        private static void OnPullEnd(Player p, FlightEnd how)
        {
            MjolnirThrown h = s_hammer;
            bool hop = s_hop;
            s_hammer = null;
            s_flight = null;
            if (h)
            {
                h.SetPullFlag(false);
            }
            if (how == FlightEnd.Cancelled && h)
            {
                h.PullAbandoned();
            }
            if (how != FlightEnd.Arrived || !p || !h)
            {
                return;
            }
            try
            {
                MjolnirStorm.ClapOnCatch(h, p);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Eye of the Storm: the clap on the catch failed: " + e.Message);
            }
            ThrowController.Catch(h);
            // A hammer stuck in a wall: a small hop up onto the ledge.
            if (hop && ArrivalHop.Value > 0f)
            {
                p.ForceJump(Vector3.up * ArrivalHop.Value, false);
            }
            else
            {
                p.StopMovementXZ();
            }
        }
    }
}
