/*
 * Drives one flight at a time for the local player, moving them toward a target. Start records the
 * player and a Flight description in static fields. A Harmony postfix on Character.UpdateMotion
 * then calls Drive every motion step, which pushes the player toward the Flight's Aim point with
 * ForceJump. End clears that state, restores pose, camera FOV and fall protection, then runs the
 * Flight's OnEnd. Tick must be called every frame so an undriven flight gets cancelled, and
 * Register must run first or flights get no fall-protection effect.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    /// <summary>Shared physics for the pulls and dashes that carry the player through the air (hammer pull, chain grab, lightning dash).</summary>
    [HarmonyPatch]
    internal static class PlayerFlight
    {
        /// <summary>
        /// The flown player and its Flight are set together in Start and cleared together in End;
        /// Flying needs both.
        /// </summary>
        private static Player s_player;
        private static Flight s_flight;

        /// <summary>
        /// s_t is seconds since Start, s_stall is seconds without progress, s_lastDist is the
        /// closest distance reached so far, and s_lastDrive is the Time.time of the last Drive
        /// call, which Tick reads.
        /// </summary>
        private static float s_t, s_stall, s_lastDist, s_lastDrive;

        /// <summary>
        /// False when the flight began in water; it becomes true once the player is out of water,
        /// so a FromWater flight is not ended by the water it started in.
        /// </summary>
        private static bool s_wasDry;

        /// <summary>
        /// Level facing taken at Start; KeepFacing flights with LeanBack pitch around this instead
        /// of turning to the travel direction.
        /// </summary>
        private static Vector3 s_facing;

        /// <summary>
        /// Whether Start set the grappling animation flag, so End clears it only then.
        /// </summary>
        private static bool s_anim;

        /// <summary>
        /// Whether Start changed the camera FOV, so End resets it only then.
        /// </summary>
        private static bool s_fovSet;

        /// <summary>
        /// Set by Prepare; when false the motion patch is not applied and Start always returns
        /// false.
        /// </summary>
        private static bool s_driveFound;

        /// <summary>The fall-protection status effect held during a flight.</summary>
        private static SE_OLY_ThunderFlight s_template;

        /// <summary>
        /// Cached layer mask; zero means it has not been looked up yet.
        /// </summary>
        private static int s_vehicleMask;

        /// <summary>
        /// Upper bound on flight speed in m/s, whatever Flight.Speed asks for.
        /// </summary>
        public const float MaxSpeed = 24f;

        /// <summary>
        /// A flight whose best distance has not improved for longer than this ends as Arrived if
        /// within NearEnough, else GaveUp.
        /// </summary>
        private const float StallSeconds = 0.4f;

        private static int VehicleMask
        {
            get
            {
                if (s_vehicleMask == 0) return s_vehicleMask = LayerMask.GetMask("vehicle");
                return s_vehicleMask;
            }
        }

        public static bool Available => s_driveFound;

        /// <summary>
        /// Uses Unity's object truthiness, so a destroyed player counts as not flying even before
        /// End clears the fields.
        /// </summary>
        public static bool Flying => s_flight != null && s_player;

        /// <summary>
        /// True only for the exact Flight instance passed to Start, so an item can check that its
        /// own flight is still the one running.
        /// </summary>
        public static bool IsFlying(Flight f) => f != null && s_flight == f && s_player;

        /// <summary>The fall code's highest point in the air; kept at the current height during a flight so a fall is counted from there.</summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        public static void Register()
        {
            // A second call returns once the template exists, so the status effect is added only
            // once.
            if (s_template) return;
            s_template = SE_OLY_ThunderFlight.CreateTemplate();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(s_template, false));
        }

        /// <summary>An item starts a grab, drag or dash. False when the prerequisites are missing (no player, no aim or distance, already flying, no drive patch).</summary>
        public static bool Start(Player p, Flight f, Vector3 kick)
        {
            // Only one flight at a time: Start while Flying returns false and leaves the running
            // flight unchanged.
            if (!s_driveFound || !p || f == null || f.Aim == null || f.Distance == null || Flying) return false;
            s_player = p;
            s_flight = f;
            s_t = 0f; s_stall = 0f;
            s_wasDry = !p.IsSwimming();
            s_lastDrive = Time.time;
            // Seeds the progress check, so the first step counts as progress only if it gets more
            // than 0.02 m closer.
            s_lastDist = f.Distance(p.GetCenterPoint());
            s_facing = p.transform.forward;
            s_facing.y = 0f;
            // Falls back to world forward when the player faces straight up or down, so
            // LookRotation never gets a zero vector.
            s_facing = s_facing.sqrMagnitude > 1e-6f ? s_facing.normalized : Vector3.forward;
            HoldFallProtection(p);
            // The assignment inside the condition records whether the pose was set, so End undoes
            // only what was done.
            if (s_anim = f.GrapplingPose)
            {
                p.GetZAnim()?.SetBool("grappling", true);
            }

            s_fovSet = f.CameraFov > 0f && GameCamera.instance;
            if (s_fovSet) GameCamera.instance.SetTempFOV(f.CameraFov, 0.1f);
            // The optional initial impulse is applied only when it is not near zero.
            if (kick.sqrMagnitude > 1e-6f) p.ForceJump(kick, false);
            if (Plugin.TraceAttacks is { Value: true })
            {
                Jotunn.Logger.LogInfo($"{f.Name}: flight started ({s_lastDist:0.0} m, {Mathf.Min(f.Speed, MaxSpeed):0} m/s)");
            }

            return true;
        }

        /// <summary>Ends the given flight, but only if it is the current one.</summary>
        public static void Stop(Flight f, FlightEnd how)
        {
            // A caller holding an older Flight cannot end a newer one.
            if (f != null && s_flight == f) End(how);
        }

        /// <summary>Called every frame: a flight that the motion patch has not driven for a second is cancelled.</summary>
        public static void Tick()
        {
            if (s_flight != null && Time.time - s_lastDrive > 1f) End(FlightEnd.Cancelled);
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Looks for the exact UpdateMotion(float) overload; returning false makes Harmony skip
            // Character_UpdateMotion entirely.
            s_driveFound = AccessTools.Method(typeof(Character), "UpdateMotion", new Type[] { typeof(float) }) != null;
            if (!s_driveFound)
            {
                Jotunn.Logger.LogWarning("Character.UpdateMotion not found: Mjolnir's pull to hammer, the Chain grab's pull and the Lightning dash are unavailable");
            }

            return s_driveFound;
        }

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        [HarmonyPostfix]
        private static void Character_UpdateMotion(Character __instance, float dt)
        {
            // The postfix runs for every character; only the flown player is driven.
            if (__instance != s_player) return;
            try
            {
                Drive(dt);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"{s_flight?.Name ?? "flight"} stopped after an error: {ex.Message}");
                // Any exception cancels the flight, so the player is not left in flight state with
                // the static fields still set.
                End(FlightEnd.Cancelled);
            }
        }

        private static void Drive(float dt)
        {
            // Refreshed first, so Tick sees the flight as driven even on a step that ends it
            // below.
            s_lastDrive = Time.time;
            Player p = s_player;
            Flight f = s_flight;
            // Only the local player is flown; death, teleport, being attached, debug flying,
            // stagger or knockback cancel the flight.
            if (!p || f == null || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() || p.IsAttached() || p.IsDebugFlying() || p.IsStaggering() || p.IsKnockedBack())
            {
                End(FlightEnd.Cancelled);
                return;
            }

            if (f.StillValid != null && !f.StillValid())
            {
                End(FlightEnd.Cancelled);
                return;
            }

            // Holding block or pressing jump cancels; the pad block button is ignored while
            // PadCombos.BlockFromCombo is set.
            if (ZInput.GetButton("Block") || (ZInput.GetButton("JoyBlock") && !PadCombos.BlockFromCombo) || ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"))
            {
                End(FlightEnd.Cancelled);
                return;
            }

            s_t += dt;
            Vector3 center = p.GetCenterPoint();
            float left = f.Distance(center);
            // OnStep returning false ends the flight as Arrived, before the distance check.
            if (f.OnStep != null && !f.OnStep(p, center))
            {
                End(FlightEnd.Arrived);
                return;
            }

            if (left <= f.ArriveDistance)
            {
                End(FlightEnd.Arrived);
                return;
            }

            // Progress means beating the best distance by more than 0.02 m. Example: with
            // s_lastDist 10, a left of 9.99 adds dt to s_stall, while 9.9 resets it. s_lastDist
            // keeps the minimum, so drifting away and coming back does not count as progress.
            s_stall = left < s_lastDist - 0.02f ? 0f : s_stall + dt;
            s_lastDist = Mathf.Min(s_lastDist, left);

            // A vehicle in the way ends the flight where it connects.
            bool hitVehicle = !f.IgnoreVehicles && s_t > 0.25f && Physics.CheckSphere(center, 0.9f, VehicleMask, QueryTriggerInteraction.Ignore);
            bool swimming = p.IsSwimming();
            if (!swimming) s_wasDry = true;
            // Swimming ends the flight after 0.3 s, except a FromWater flight still in the water
            // it started in.
            bool intoWater = s_t > 0.3f && swimming && (!f.FromWater || s_wasDry);
            if (s_stall > StallSeconds || s_t > f.Timeout || intoWater || hitVehicle)
            {
                // Even when ending on stall, timeout, water or a vehicle, being within NearEnough
                // counts as Arrived.
                End(left <= f.NearEnough ? FlightEnd.Arrived : FlightEnd.GaveUp);
                return;
            }

            Vector3 target = f.Aim(center);
            Vector3 direction = target - center;
            direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : p.transform.forward;
            // The cap is min(Speed, 24), limited again by max(6, left*EaseIn) so the flight slows
            // near the target but never below 6 m/s. It is then scaled by a ramp from RampFrom to
            // 1 over RampUp seconds. Example: Speed 30, EaseIn 4, left 3, RampFrom 0.5, RampUp
            // 0.2, s_t 0.1 gives min(24, 12) = 12, times Lerp(0.5, 1, 0.5) = 0.75, so 9 m/s.
            float speed = Mathf.Min(Mathf.Min(f.Speed, MaxSpeed), Mathf.Max(6f, left * f.EaseIn)) * Mathf.Lerp(f.RampFrom, 1f, s_t / Mathf.Max(0.01f, f.RampUp));
            // Pushed again every motion step toward the freshly computed Aim point, so a moving
            // target is followed.
            p.ForceJump(direction * speed, false);
            MaxAirAltitude(p) = p.transform.position.y;
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            if (flat.sqrMagnitude > 1e-4f && !f.KeepFacing)
            {
                // Faces the level travel direction, tilted toward the true direction by at most
                // Lean degrees.
                p.transform.rotation = Quaternion.LookRotation(Vector3.RotateTowards(flat.normalized, direction, Mathf.Max(0f, f.Lean) * Mathf.Deg2Rad, 0f), Vector3.up);
            }
            else if (f.KeepFacing && f.LeanBack > 0f)
            {
                // Lean-back eases in over the first 0.08 s and fades out over the last 1.5 m.
                // Example: LeanBack 20, s_t 0.04, left 0.75 gives 20*0.5*0.5 = 5 degrees pitched
                // back.
                float back = f.LeanBack * Mathf.Clamp01(s_t / 0.08f) * Mathf.Clamp01(left / 1.5f);
                p.transform.rotation = Quaternion.LookRotation(s_facing, Vector3.up) * Quaternion.Euler(-back, 0f, 0f);
            }
        }

        private static void End(FlightEnd how)
        {
            Player p = s_player;
            Flight f = s_flight;
            // Nothing is running, so a second End does nothing.
            if (p is null && f == null) return;
            // Cleared before cleanup and OnEnd so Flying is already false there, and a nested End
            // returns at once.
            s_player = null;
            s_flight = null;
            try
            {
                if (p)
                {
                    if (s_anim) p.GetZAnim()?.SetBool("grappling", false);
                    StandUp(p);
                    // Resets the fall start to the landing height so the flight itself counts as
                    // no fall.
                    MaxAirAltitude(p) = p.transform.position.y;
                    ReleaseFallProtection(p, f);
                }

                if (s_fovSet && GameCamera.instance) GameCamera.instance.ResetTempFOV();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"{f?.Name ?? "flight"} cleanup: {ex.Message}");
            }

            // Flags are reset even if cleanup threw, so the next flight starts clean.
            s_anim = false;
            s_fovSet = false;
            if (Plugin.TraceAttacks is { Value: true })
            {
                Jotunn.Logger.LogInfo($"{f?.Name ?? "flight"}: flight ended ({how}, {s_t:0.00} s)");
            }

            // OnEnd runs last, after cleanup; an exception from it is only logged.
            try
            {
                f?.OnEnd?.Invoke(p, how);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"{f?.Name ?? "flight"} end: {ex.Message}");
            }
        }

        /// <summary>Turns the player upright again, facing along the level forward (or look) direction.</summary>
        private static void StandUp(Player p)
        {
            // Removes the pitch left by Lean or LeanBack; if both forward and look are vertical,
            // the rotation is left as it is.
            Vector3 flat = p.transform.forward;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.001f)
            {
                flat = p.GetLookDir();
                flat.y = 0f;
            }

            if (flat.sqrMagnitude > 1e-6f)
            {
                p.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            }
        }

        /// <summary>Holds fall protection for the whole flight: a flight must not end in fall damage, whatever its length.</summary>
        private static void HoldFallProtection(Player p)
        {
            if (!s_template) return;
            SEMan se = p.GetSEMan();
            // Reuses a running effect instead of adding a second one, then calls Hold on it.
            SE_OLY_ThunderFlight eff = se.GetStatusEffect(SE_OLY_ThunderFlight.Hash) as SE_OLY_ThunderFlight;
            if (!eff) eff = se.AddStatusEffect(s_template) as SE_OLY_ThunderFlight;
            if (eff) eff.Hold();
        }

        /// <summary>Ends the protection with the flight's own soft-landing and fall-protection values.</summary>
        private static void ReleaseFallProtection(Player p, Flight f)
        {
            if (p.GetSEMan()?.GetStatusEffect(SE_OLY_ThunderFlight.Hash) is SE_OLY_ThunderFlight eff && eff)
            {
                // Without a Flight, the defaults 4 and 10 are passed instead.
                eff.Release(f != null ? f.SoftLanding : 4f, f?.FallProtection ?? 10f);
            }
        }
    }
}
