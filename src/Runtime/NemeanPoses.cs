using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// The arms' poses over the gauntlets' shots, and the timings the shots, the sounds and the
    /// charging punch's lash share with them. Ages are seconds since the shot was thrown.
    ///   jab (1): the left arm punches out and back; lash (4): both arms wind up, then lunge;
    ///   rebound (5): the right arm bites, the left one later, both let go after the rip;
    ///   anchor (6): the right arm throws at the spot; smashdown (7): both arms follow the
    ///   whipped heads, reel them in over the pulls, hold at rest while the slam runs, then let go.
    /// `oly_tune nemean pose rest [6 numbers]` and `pose name value` change them live.
    internal static class NemeanPoses
    {
        /// The bones a pose moves; any of them may be missing.
        internal struct Rig
        {
            public Transform Root, Spine1, Spine2, UpR, ForeR, HandR, UpL, ForeL, HandL;
        }

        /// The wind-up before the lash lunges.
        public static float LashWindup = 0.25f;
        /// The smashdown's end: the arms are free again.
        public static float SmashEnd = 1.9f;
        /// The weight of the last pose applied (0 = none), for traces.
        public static float LastWeight;

        // The smash: the hold while the whip lands, the reel's hand-over-hand pulls, the rest held
        // while his slam runs, and how slow his own attack plays through the reel.
        private static float s_pull1 = 0.16f, s_pull2 = 0.55f, s_pullTime = 0.39f;
        private static float s_slamFrom = 0.94f, s_slamTo = 1.55f;
        private static float s_smashSpeed = 0.35f;
        // The rebound lets go this long after the rip.
        private static float s_reboundTail = 0.45f;

        // Where the hands rest at the end of the reel, in torso space and arm lengths, and where
        // their elbows point: hand x y z, elbow x y z (the left arm mirrored).
        private static readonly float[] s_rest = { 0.25f, -0.35f, 0.55f, 0.6f, -0.5f, -0.3f };

        /// The rebound's pose end, for a rip at ripAt.
        public static float ReboundEnd(float ripAt) => ripAt + s_reboundTail;

        /// When the reel's pulls start.
        public static IEnumerable<float> SmashPullStarts()
        {
            yield return s_pull1;
            yield return s_pull2;
        }

        /// How taut the chains are while a pull runs: 0 slack to 1 taut.
        public static float ReelTension(float t)
        {
            float best = 0f;
            foreach (float s in SmashPullStarts())
            {
                float u = (t - s) / s_pullTime;
                if (u > 0f && u < 1f) best = Mathf.Max(best, Mathf.Sin(u * Mathf.PI));
            }
            return best;
        }

        /// The share of the reel still to go at t: 1 until the first pull, one step per pull, 0 at
        /// the end. Never negative here: the pulls drive the reel.
        public static float ReelLeft(float t)
        {
            float left = 1f, step = 0.5f;
            foreach (float s in SmashPullStarts())
                left -= step * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - s) / s_pullTime));
            return Mathf.Clamp01(left);
        }

        /// His attack animation's speed through the smash pose: slowed while the heads are reeled.
        public static float SmashAnimSpeed(float t) => t >= NemeanRig.SmashHold && t < s_slamFrom ? s_smashSpeed : 1f;

        /// Poses the arms for a shot at this age, reaching for aimR and aimL, scaled by fade. False
        /// when the shot poses nothing now.
        public static bool Apply(in Rig rig, int kind, float age, Vector3 aimR, Vector3 aimL, float fade)
        {
            float wR, wL;
            bool rest = false;
            switch (kind)
            {
                case 1: wR = 0f; wL = Bump(age, 0f, 0.08f, 0.3f, 0.5f); break;
                case 4: wR = wL = Bump(age, 0f, LashWindup + 0.1f, LashWindup + 0.45f, LashWindup + 0.65f); break;
                case 5:
                    float rip = NemeanRig.RipAt();
                    wR = Bump(age, 0f, 0.1f, rip, ReboundEnd(rip));
                    wL = Bump(age, 0.15f, 0.3f, rip, ReboundEnd(rip));
                    break;
                case 6: wR = Bump(age, 0f, 0.1f, 1.2f, 1.6f); wL = 0f; break;
                case 7:
                    wR = wL = Bump(age, 0f, NemeanRig.SmashHold, s_slamTo, SmashEnd);
                    rest = age >= s_slamFrom;
                    break;
                default: wR = wL = 0f; break;
            }
            wR *= Mathf.Clamp01(fade);
            wL *= Mathf.Clamp01(fade);
            LastWeight = Mathf.Max(wR, wL);
            if (LastWeight <= 0f || !rig.Root) return false;

            Vector3 mid = (wR > 0f ? aimR : aimL) * 0.5f + (wL > 0f ? aimL : aimR) * 0.5f;
            Turn(rig.Root, rig.Spine2, mid, 0.3f * LastWeight);
            if (wR > 0f) Reach(rig.Root, rig.UpR, rig.ForeR, rig.HandR, aimR, wR, rest, 1f);
            if (wL > 0f) Reach(rig.Root, rig.UpL, rig.ForeL, rig.HandL, aimL, wL, rest, -1f);
            return true;
        }

        // 0 before from, up to 1 by full, held to hold, down to 0 by end.
        private static float Bump(float t, float from, float full, float hold, float end)
        {
            if (t <= from || t >= end) return 0f;
            if (t < full) return Mathf.SmoothStep(0f, 1f, (t - from) / Mathf.Max(full - from, 1e-4f));
            if (t <= hold) return 1f;
            return 1f - Mathf.SmoothStep(0f, 1f, (t - hold) / Mathf.Max(end - hold, 1e-4f));
        }

        // The chest turns part of the way toward where the arms reach, about the up axis.
        private static void Turn(Transform root, Transform spine, Vector3 aim, float w)
        {
            if (!spine || w <= 0f) return;
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, Vector3.up);
            Vector3 to = Vector3.ProjectOnPlane(aim - spine.position, Vector3.up);
            if (fwd.sqrMagnitude < 1e-6f || to.sqrMagnitude < 1e-6f) return;
            spine.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(fwd, to), w) * spine.rotation;
        }

        // Swings the upper arm so the hand points at the aim (or at the rest place), then rolls it
        // about the shoulder-hand line so the elbow points as the rest says.
        private static void Reach(Transform root, Transform up, Transform fore, Transform hand, Vector3 aim,
            float w, bool rest, float side)
        {
            if (!up || !hand) return;
            Vector3 shoulder = up.position;
            float len = fore ? Vector3.Distance(shoulder, fore.position) + Vector3.Distance(fore.position, hand.position)
                : Vector3.Distance(shoulder, hand.position);
            if (rest)
                aim = shoulder + root.TransformDirection(new Vector3(s_rest[0] * side, s_rest[1], s_rest[2])) * len;
            Vector3 now = hand.position - shoulder, want = aim - shoulder;
            if (now.sqrMagnitude < 1e-8f || want.sqrMagnitude < 1e-8f) return;
            up.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(now, want), w) * up.rotation;
            if (!fore) return;
            Vector3 line = (hand.position - shoulder).normalized;
            Vector3 elbow = Vector3.ProjectOnPlane(fore.position - shoulder, line);
            Vector3 wantElbow = Vector3.ProjectOnPlane(root.TransformDirection(new Vector3(s_rest[3] * side, s_rest[4], s_rest[5])), line);
            if (elbow.sqrMagnitude < 1e-8f || wantElbow.sqrMagnitude < 1e-8f) return;
            float roll = Vector3.SignedAngle(elbow, wantElbow, line) * w * (rest ? 1f : 0.5f);
            up.rotation = Quaternion.AngleAxis(roll, line) * up.rotation;
        }

        /// `pose rest`: the rest pose, set from six numbers when given (hand x y z, elbow x y z).
        public static string Rest6(float[] v6)
        {
            if (v6 != null && v6.Length >= 6) for (int i = 0; i < 6; i++) s_rest[i] = v6[i];
            return string.Format(CultureInfo.InvariantCulture,
                "nemean pose rest: hand {0:0.00} {1:0.00} {2:0.00} elbow {3:0.00} {4:0.00} {5:0.00}",
                s_rest[0], s_rest[1], s_rest[2], s_rest[3], s_rest[4], s_rest[5]);
        }

        /// `pose name value`: sets one timing (seconds, or the speed share) and lists them all.
        public static string Take(string name, string value)
        {
            if (!float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || v < 0f)
                return "nemean pose: " + value + " is not a number (pose <name> <value>)";
            switch (name.ToLowerInvariant())
            {
                case "windup": LashWindup = v; break;
                case "smashend": SmashEnd = v; break;
                case "pull1": s_pull1 = v; break;
                case "pull2": s_pull2 = v; break;
                case "pulltime": s_pullTime = Mathf.Max(0.01f, v); break;
                case "slamfrom": s_slamFrom = v; break;
                case "slamto": s_slamTo = v; break;
                case "speed": s_smashSpeed = Mathf.Clamp(v, 0.05f, 1f); break;
                case "rebound": s_reboundTail = v; break;
                default: return "nemean pose: no timing '" + name + "' (windup, smashend, pull1, pull2, pulltime, slamfrom, slamto, speed, rebound)";
            }
            return string.Format(CultureInfo.InvariantCulture,
                "nemean pose: windup {0:0.00} smashend {1:0.00} pull1 {2:0.00} pull2 {3:0.00} pulltime {4:0.00} slamfrom {5:0.00} slamto {6:0.00} speed {7:0.00} rebound {8:0.00}",
                LashWindup, SmashEnd, s_pull1, s_pull2, s_pullTime, s_slamFrom, s_slamTo, s_smashSpeed, s_reboundTail);
        }
    }
}
