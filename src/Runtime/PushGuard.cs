/*
 * Harmony patches on Character's Stagger, RPC_Damage, ApplyPushback and UpdateMotion that act on
 * the local player only. While ChargingPunch.Unstoppable is set, or while a smash window is open,
 * they cancel stagger and knockback. During a smash they also pin the player's horizontal
 * position. HoldForSmash must be called when a smash starts: it sets the window's end time and the
 * anchor point that the UpdateMotion postfix pulls the rigidbody back to.
 */
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Keeps the local player from being staggered or pushed while the charging punch is
    /// unstoppable, and holds them in place while a smash runs.
    /// </summary>
    internal static class PushGuard
    {
        /// <summary>
        /// Time.time at which the smash hold ends; it starts at 0, so Smashing stays false until
        /// HoldForSmash runs.
        /// </summary>
        private static float s_smashUntil;
        private static Vector3 s_anchor;
        private static AccessTools.FieldRef<Character, Rigidbody> s_body;
        /// <summary>
        /// Guards the accessor lookup so it happens only once, even if it fails or is later
        /// cleared.
        /// </summary>
        private static bool s_bodyTried;

        /// <summary>Holds the player where they stand for the given seconds of a smash.</summary>
        internal static void HoldForSmash(Player p, float seconds)
        {
            // Example: at Time.time 50 with seconds 1.5 the hold lasts until 51.5; a null player
            // keeps the previous anchor.
            s_smashUntil = Time.time + seconds;
            if (p) s_anchor = p.transform.position;
        }

        private static bool Smashing(Character c)
        {
            // The InAttack check ends the hold as soon as the attack finishes, even if time is
            // left in the window.
            return c && c == Player.m_localPlayer && Time.time < s_smashUntil && c.InAttack();
        }

        private static bool Guarded(Character c)
        {
            if (!c || c != Player.m_localPlayer) return false;
            if (ChargingPunch.Unstoppable) return true;
            return Smashing(c);
        }

        [HarmonyPatch(typeof(Character), "Stagger")]
        private static class NoStagger
        {
            /// <summary>
            /// Returning false skips the game's Stagger entirely for a guarded player.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Character __instance) => !Guarded(__instance);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class NoHitPush
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit)
            {
                // The hit itself still lands; only its push force and stagger are zeroed before
                // the game applies it.
                if (hit == null || !Guarded(__instance)) return;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyPushback", new System.Type[] { typeof(Vector3), typeof(float) })]
        private static class NoPush
        {
            [HarmonyPrefix]
            private static bool Prefix(Character __instance) => !Guarded(__instance);
        }

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class HoldInPlace
        {
            [HarmonyPostfix]
            private static void Postfix(Character __instance)
            {
                if (!Smashing(__instance)) return;
                try
                {
                    if (!s_bodyTried)
                    {
                        s_bodyTried = true;
                        s_body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
                    }
                    Rigidbody body = s_body != null ? s_body(__instance) : null;
                    if (!body) return;
                    Vector3 pos = body.position;
                    // 0.0004 is 0.02 m squared, so horizontal drift under 2 cm is left alone.
                    if (new Vector2(pos.x - s_anchor.x, pos.z - s_anchor.z).sqrMagnitude < 0.0004f) return;
                    // Y is kept so falling still works, and horizontal velocity is zeroed so the
                    // next physics step does not carry the body off the anchor.
                    body.position = new Vector3(s_anchor.x, pos.y, s_anchor.z);
                    Vector3 v = body.linearVelocity;
                    body.linearVelocity = new Vector3(0f, v.y, 0f);
                }
                catch (System.Exception)
                {
                    // After a failure the accessor is dropped, and s_bodyTried stays true, so the
                    // hold does nothing for the rest of the session.
                    s_body = null;
                }
            }
        }
    }
}
