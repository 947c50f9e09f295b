using System;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    ///     The shared flight of the set's charges - Mjolnir's pull, the Chain grab's pull and the
    ///     Lightning dash - one owner of the controls at a time.
    ///     Character.UpdateMotion is driven in a postfix: ForceJump(v) adds the pull each frame and the
    ///     fall is measured from the current height so no fall damage builds up.
    ///     The flight ends on arriving, on stalling, on landing in water, on touching a vehicle, on its
    ///     timeout, on the player blocking or jumping, or when a data flight's step says so. At the end
    ///     the body is stood up and the held fall protection is released as a softened landing.
    /// </summary>
    [HarmonyPatch]
    internal static class PlayerFlight
    {
        /// <summary>
        ///     The top speed of any flight.
        /// </summary>
        public const float MaxSpeed = 24f;
        private const float EPS = 1e-06f;
        private const float DriveTimeoutSeconds = 1f;
        private const float ProgressEps = 0.02f;
        private const float FallSoftenSeconds = 4f;
        private const float FallProtectSeconds = 10f;
        private static Player s_player;
        private static Flight s_flight;
        private static float s_t;
        private static float s_stall;
        private static float s_lastDist;
        private static float s_lastDrive;
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static bool s_wasDry;
        private const float StallSeconds = 0.4f;
        private static Vector3 s_facing;
        private static bool s_anim;
        private static bool s_fovSet;
        private static bool s_driveFound;
        private static SE_OLY_ThunderFlight s_template;
        private static int s_vehicleMask;
        private static int VehicleMask
        {
            get
            {
                if (s_vehicleMask == 0)
                {
                    s_vehicleMask = LayerMask.GetMask("vehicle");
                }
                return s_vehicleMask;
            }
        }
        public static bool Available => s_driveFound;

        public static bool Flying => s_flight != null && s_player;

        public static bool IsFlying(Flight f)
        {
            return f != null && ReferenceEquals(s_flight, f) && s_player;
        }

        public static void Register()
        {
            if (s_template)
            {
                return;
            }
            s_template = SE_OLY_ThunderFlight.CreateTemplate();
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                new Jotunn.Entities.CustomStatusEffect(s_template, false));
        }

        public static bool Start(Player p, Flight f, Vector3 kick)
        {
            if (!s_driveFound || !p || f == null || f.Aim == null || f.Distance == null || Flying)
            {
                return false;
            }
            s_player = p;
            s_flight = f;
            s_t = 0f;
            s_stall = 0f;
            s_wasDry = !p.IsSwimming();
            // the watchdog is in the driver, keyed off time passing, not frames of the charge
            s_lastDrive = Time.time;
            s_lastDist = f.Distance(p.GetCenterPoint());
            // facing is taken once, at liftoff
            s_facing = p.transform.forward;
            s_facing.y = 0f;
            s_facing = s_facing.sqrMagnitude > EPS ? s_facing.normalized : Vector3.forward;
            // the fall protection is held for the whole flight
            HoldFallProtection(p);
            s_anim = f.GrapplingPose;
            if (s_anim)
            {
                p.GetZAnim()?.SetBool("grappling", true);
            }
            // the camera takes the flight's field of view while it lasts
            s_fovSet = f.CameraFov > 0f && GameCamera.instance;
            if (s_fovSet)
            {
                GameCamera.instance.SetTempFOV(f.CameraFov, 0.1f);
            }
            if (kick.sqrMagnitude > EPS)
            {
                p.ForceJump(kick, false);
            }
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo(string.Format("{0}: flight started ({1:0.0} m, {2:0} m/s)",
                    f.Name, s_lastDist, Mathf.Min(f.Speed, MaxSpeed)));
            }
            return true;
        }

        public static void Stop(Flight f, FlightEnd how)
        {
            if (f != null && ReferenceEquals(s_flight, f))
            {
                End(how);
            }
        }

        /// <summary>
        ///     The watchdog - ends a flight that the motion pass has stopped driving.
        /// </summary>
        public static void Tick()
        {
            if (s_flight != null && Time.time - s_lastDrive > DriveTimeoutSeconds)
            {
                End(FlightEnd.Cancelled);
            }
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            s_driveFound = AccessTools.Method(typeof(Character), "UpdateMotion",
                new[] { typeof(float) }) != null;
            if (!s_driveFound)
            {
                Jotunn.Logger.LogWarning("Character.UpdateMotion not found: Mjolnir's pull to hammer, "
                                         + "the Chain grab's pull and the Lightning dash are unavailable");
            }
            return s_driveFound;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static void Character_UpdateMotion(Character __instance, float dt)
        {
            if (!ReferenceEquals(__instance, s_player))
            {
                return;
            }
            try
            {
                Drive(dt);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning((s_flight?.Name ?? "flight") + " stopped after an error: " + ex.Message);
                End(FlightEnd.Cancelled);
            }
        }

        private static void Drive(float dt)
        {
            s_lastDrive = Time.time;
            Player p = s_player;
            Flight f = s_flight;
            if (!p || f == null || !ReferenceEquals(p, Player.m_localPlayer) || p.IsDead() ||
                p.IsTeleporting() || p.IsAttached() || p.IsDebugFlying() || p.IsStaggering() ||
                p.IsKnockedBack())
            {
                End(FlightEnd.Cancelled);
                return;
            }
            if (f.StillValid != null && !f.StillValid())
            {
                End(FlightEnd.Cancelled);
                return;
            }
            if (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") ||
                ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"))
            {
                End(FlightEnd.Cancelled);
                return;
            }
            s_t += dt;
            var pos = p.GetCenterPoint();
            float dist = f.Distance(pos);
            // a data flight decides each step whether it goes on
            if (f.OnStep != null && !f.OnStep(p, pos))
            {
                End(FlightEnd.Arrived);
                return;
            }
            if (dist <= f.ArriveDistance)
            {
                End(FlightEnd.Arrived);
                return;
            }
            // progress is measured against the closest distance so far
            if (dist < s_lastDist - ProgressEps)
            {
                s_stall = 0f;
            }
            else
            {
                s_stall += dt;
            }
            s_lastDist = Mathf.Min(s_lastDist, dist);
            // touching a vehicle ends the flight - not in the first frames, and not for a flight
            // that ignores vehicles
            bool vehicle = !f.IgnoreVehicles && s_t > 0.25f &&
                Physics.CheckSphere(pos, 0.9f, VehicleMask, QueryTriggerInteraction.Ignore);
            bool wet = p.IsSwimming();
            // a flight that left from the water only lands in it after it has been dry
            if (!wet)
            {
                s_wasDry = true;
            }
            bool landed = s_t > 0.3f && wet && (!f.FromWater || s_wasDry);
            if (s_stall > StallSeconds || s_t > f.Timeout || landed || vehicle)
            {
                // close enough counts as arriving
                End(dist <= f.NearEnough ? FlightEnd.Arrived : FlightEnd.Blocked);
                return;
            }
            // gain limited by the remaining distance so the flight arrives exactly, and ramping up
            // from RampFrom over RampUp seconds
            var toAim = f.Aim(pos) - pos;
            var dir = toAim.sqrMagnitude > EPS ? toAim.normalized : p.transform.forward;
            float gain = Mathf.Min(Mathf.Min(f.Speed, MaxSpeed), Mathf.Max(6f, dist * f.EaseIn))
                * Mathf.Lerp(f.RampFrom, 1f, s_t / Mathf.Max(0.01f, f.RampUp));
            p.ForceJump(dir * gain, false);
            // the fall is measured from the current height, so no fall damage builds up in flight
            MaxAirAltitude(p) = p.transform.position.y;
            var flat = new Vector3(dir.x, 0f, dir.z);
            // the body turns into the flight, tilted toward the aim by at most Lean degrees
            if (flat.sqrMagnitude > 0.0001f && !f.KeepFacing)
            {
                p.transform.rotation = Quaternion.LookRotation(
                    Vector3.RotateTowards(flat.normalized, dir, Mathf.Max(0f, f.Lean) * Mathf.Deg2Rad, 0f),
                    Vector3.up);
            }
            else if (f.KeepFacing && f.LeanBack > 0f)
            {
                // the facing is kept and the body leans back, easing in over the first frames and
                // out near the aim
                float lean = f.LeanBack * Mathf.Clamp01(s_t / 0.08f)
                    * Mathf.Clamp01(dist / 1.5f);
                p.transform.rotation = Quaternion.LookRotation(s_facing, Vector3.up) *
                    Quaternion.Euler(-lean, 0f, 0f);
            }
        }

        private static void End(FlightEnd how)
        {
            Player p = s_player;
            Flight f = s_flight;
            if (ReferenceEquals(p, null) && f == null)
            {
                return;
            }
            s_player = null;
            s_flight = null;
            try
            {
                if (p)
                {
                    if (s_anim)
                    {
                        p.GetZAnim()?.SetBool("grappling", false);
                    }
                    // the body is stood up facing the way it was facing
                    StandUp(p);
                    // the next fall is measured from here
                    MaxAirAltitude(p) = p.transform.position.y;
                    ReleaseFallProtection(p, f);
                }
                if (s_fovSet && GameCamera.instance)
                {
                    GameCamera.instance.ResetTempFOV();
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning((f?.Name ?? "flight") + " cleanup: " + ex.Message);
            }
            s_anim = false;
            s_fovSet = false;
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo(string.Format("{0}: flight ended ({1}, {2:0.00} s)",
                    f?.Name ?? "flight", how, s_t));
            }
            try
            {
                f?.OnEnd?.Invoke(p, how);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning((f?.Name ?? "flight") + " end: " + ex.Message);
            }
        }

        /// <summary>
        ///     Levels the body to its horizontal facing, or to the look direction when it faces
        ///     straight up or down.
        /// </summary>
        private static void StandUp(Player p)
        {
            var fwd = p.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f)
            {
                fwd = p.GetLookDir();
                fwd.y = 0f;
            }
            if (fwd.sqrMagnitude > EPS)
            {
                p.transform.rotation = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            }
        }

        /// <summary>
        ///     Holds the flight's fall protection status effect, adding it when it isn't there.
        /// </summary>
        private static void HoldFallProtection(Player p)
        {
            if (!s_template)
            {
                return;
            }
            SEMan sm = p.GetSEMan();
            var se = sm.GetStatusEffect(SE_OLY_ThunderFlight.Hash) as SE_OLY_ThunderFlight;
            if (!se)
            {
                se = sm.AddStatusEffect(s_template, false, 0, 0f, -1) as SE_OLY_ThunderFlight;
            }
            if (se)
            {
                se.Hold();
            }
        }

        private static void ReleaseFallProtection(Player p, Flight f)
        {
            SEMan sm = p.GetSEMan();
            if (sm?.GetStatusEffect(SE_OLY_ThunderFlight.Hash) is SE_OLY_ThunderFlight se && se)
            {
                // the flight's own landing times, or the defaults
                se.Release(f != null ? f.SoftLanding : FallSoftenSeconds,
                           f != null ? f.FallProtection : FallProtectSeconds);
            }
        }
    }
}
