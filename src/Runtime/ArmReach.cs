using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Bends a player's right arm toward a target point, blended in while reaching and out once released, posed just
    /// before rendering.
    /// </summary>
    internal static class ArmReach
    {
        private const float BlendIn = 0.12f, BlendOut = 0.3f, Straighten = 0.85f;
        private const float YawLeft = -30f, YawRight = 80f, PitchMax = 60f, BehindLeft = -120f;

        // The aim follows exponentially (a fixed fraction of what is left per second) rather than at a constant rate,
        // so a target that jumps each frame never makes it snap. Source:
        // https://www.gamedeveloper.com/programming/improved-lerp-smoothing-
        private const float AimRate = 10f;

        private static readonly Dictionary<Player, State> s_states = new Dictionary<Player, State>();
        private static readonly List<Player> s_gone = new List<Player>();
        private static bool s_hooked;

        public static void Reach(Player p, Vector3 target)
        {
            if (!p) return;
            if (!s_states.TryGetValue(p, out State s))
            {
                s = Make(p);
                if (s == null) return;
                s_states[p] = s;
                if (!s_hooked)
                {
                    Application.onBeforeRender += Pose;
                    s_hooked = true;
                }
            }
            s.Target = target;
            s.Active = true;
        }

        public static void Release(Player p)
        {
            if (p && s_states.TryGetValue(p, out State s)) s.Active = false;
        }

        private static State Make(Player p)
        {
            VisEquipment vis = p.GetVisEquipment();
            Transform[] bones = vis && vis.m_bodyModel ? vis.m_bodyModel.bones : null;
            if (bones == null) return null;
            var s = new State { P = p };
            foreach (Transform t in bones)
            {
                if (!t) continue;
                switch (t.name)
                {
                    case "RightArm": s.Upper = t; break;
                    case "RightForeArm": s.Fore = t; break;
                    case "RightHand": s.Hand = t; break;
                }
            }
            return s.Upper && s.Fore && s.Hand ? s : null;
        }

        /// <summary>Before rendering: pose every reaching arm, drop the states that are gone or fully released, and unhook
        /// once none are left.</summary>
        private static void Pose()
        {
            float dt = Time.deltaTime;
            foreach (var kv in s_states)
            {
                State s = kv.Value;
                if (!s.P || !s.Upper || !s.Fore || !s.Hand) { s_gone.Add(kv.Key); continue; }
                // Put back the game's pose from before the last posing, when the bones still hold what was posed.
                if (s.Posed && s.Upper.localRotation == s.PostUpper && s.Fore.localRotation == s.PostFore)
                {
                    s.Upper.localRotation = s.PreUpper;
                    s.Fore.localRotation = s.PreFore;
                }
                s.Posed = false;
                // Blend in while active and out once released, eased at both ends (Hermite).
                s.W = Mathf.MoveTowards(s.W, s.Active ? 1f : 0f, dt / (s.Active ? BlendIn : BlendOut));
                if (s.W <= 0f)
                {
                    if (!s.Active) s_gone.Add(kv.Key);
                    continue;
                }
                float t = s.W * s.W * (3f - 2f * s.W);
                Apply(s, t);
            }
            foreach (Player p in s_gone) s_states.Remove(p);
            s_gone.Clear();
            if (s_states.Count == 0)
            {
                Application.onBeforeRender -= Pose;
                s_hooked = false;
            }
        }

        private static void Apply(State s, float w)
        {
            // Record the game's pose first, then set the reach, so the next frame can restore the game's pose before the
            // bones are rebuilt (see Pose).
            s.PreUpper = s.Upper.localRotation;
            s.PreFore = s.Fore.localRotation;

            Vector3 bentTo = s.Fore.position - s.Upper.position;
            Vector3 handTo = s.Hand.position - s.Fore.position;
            if (bentTo.sqrMagnitude > 1e-6f && handTo.sqrMagnitude > 1e-6f)
                s.Fore.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(handTo, bentTo), Straighten * w) * s.Fore.rotation;

            Vector3 aim = s.Target - s.Upper.position;
            Vector3 arm = s.Hand.position - s.Upper.position;
            if (aim.sqrMagnitude > 1e-4f && arm.sqrMagnitude > 1e-6f)
            {
                aim = Reachable(((Component)s.P).transform, aim.normalized);
                // Track the aim across frames; the first frame takes the aim as it is.
                s.Aim = s.Aim.sqrMagnitude < 0.5f ? aim : Vector3.Slerp(s.Aim, aim, 1f - Mathf.Exp(-AimRate * Time.deltaTime)).normalized;
                s.Upper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(arm, s.Aim), w) * s.Upper.rotation;
            }

            // Record what is there now, so the next frame can put the game's pose back before these bones are rebuilt.
            s.PostUpper = s.Upper.localRotation;
            s.PostFore = s.Fore.localRotation;
            s.Posed = true;
        }

        /// <summary>Clamp an aim to the arm's comfortable range around the body: yaw between <see cref="YawLeft"/> and
        /// <see cref="YawRight"/>, pitch within <see cref="PitchMax"/> either way; an aim far behind on the left goes to the
        /// right limit.</summary>
        private static Vector3 Reachable(Transform body, Vector3 dir)
        {
            Vector3 local = body.InverseTransformDirection(dir);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            if (yaw < BehindLeft) yaw = YawRight;
            yaw = Mathf.Clamp(yaw, YawLeft, YawRight);
            float e = Mathf.Clamp(pitch, -PitchMax, PitchMax);
            float ry = yaw * Mathf.Deg2Rad, rp = e * Mathf.Deg2Rad;
            return body.TransformDirection(new Vector3(Mathf.Sin(ry) * Mathf.Cos(rp), Mathf.Sin(rp), Mathf.Cos(ry) * Mathf.Cos(rp)));
        }

        private class State
        {
            public Player P;
            public Transform Upper, Fore, Hand;
            public Vector3 Target, Aim;
            public bool Active, Posed;
            public float W;
            /// <summary>The bone rotations as the game left them before posing, and as posed.</summary>
            public Quaternion PreUpper, PreFore, PostUpper, PostFore;
        }
    }
}
