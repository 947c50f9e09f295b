using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    internal static class ChainGrabLook
    {
        public const float BladeSpeed = 40f;
        private const float MinLeg = 0.06f;

        // How close the wielder must get to the goal before the hold ends.
        private const float ReleaseGap = 2.2f;
        private const float HoldYank = 0.35f;
        private const float YankSpeed = 20f;
        private const float HoldPull = 0.75f;
        private const float MaxHold = 3.5f;
        // Backstop: an animation that outlives its State (gamepad swing, drawn-out crossbow) must not pin anything.
        private const float MaxTotal = 5f;
        // State freshness window -- see Apply.
        private const float FreshOwn = 0.25f;
        private const float FreshRemote = 0.75f;

        private static readonly int T0Key = StringExtensionMethods.GetStableHashCode("OLY_GrabT0");
        private static readonly KeyValuePair<int, int> TargetKey = ZDO.GetHashZDOID("OLY_GrabTarget");
        private static readonly int EndKey = StringExtensionMethods.GetStableHashCode("OLY_GrabEnd");
        private static readonly int ModeKey = StringExtensionMethods.GetStableHashCode("OLY_GrabMode");

        public enum Mode { Miss, Yank, PullTo, Grapple }

        public static void Throw(Player p, ZDOID target, Vector3 end, Mode mode)
        {
            if (!(bool)p || (UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null) return;
            ZNetView nv = p.GetComponent<ZNetView>();
            if (!(bool)nv || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            z.Set(TargetKey, target);
            z.Set(EndKey, end);
            z.Set(ModeKey, (int)mode);
            // Stamped last: a new T0 is what starts the animation.
            z.Set(T0Key, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
        }

        // Per-wielder animation state (captured outbound leg, hold, return origin). Reset on a fresh T0.
        internal sealed class State
        {
            public long T0;
            public float Hold = -1f;
            public float ReleaseT = -1f;
            public bool Done;
            // Time the animation on this client's clock instead of the network clock.
            public bool LocalClock;
            public float LocalStart;
            // Leg durations, fixed once: outbound on a fresh T0, return at release.
            public float TOut;
            public float TBack;
            public Vector3 ReleasePoint;
        }

        // Poses the blade for a live grab and returns its weight, or 0 if no grab is live for this wielder.
        public static float Apply(ZNetView nview, State st, Transform blade, Vector3 centre, float bladeTip)
        {
            if (!(bool)blade || st == null || !(bool)nview || !nview.IsValid()
                || (UnityEngine.Object)ZNet.instance == (UnityEngine.Object)null) return 0f;
            ZDO z = nview.GetZDO();
            if (z == null) return 0f;
            long t0 = z.GetLong(T0Key, 0);
            if (t0 <= 0) return 0f;

            float elapsed = (float)(ZNet.instance.GetTimeSeconds() - t0 / 1000.0);
            Vector3 start = blade.position;
            Quaternion rest = blade.rotation;
            Vector3 end = z.GetVec3(EndKey, start);
            Mode mode = (Mode)z.GetInt(ModeKey, 0);

            // Fresh T0: a stamp that is no longer fresh is skipped.
            // Own streams get the short window; remote ones widen it for the jitter buffer.
            if (st.T0 != t0)
            {
                bool own = nview.IsOwner();
                st.T0 = t0;
                st.Hold = -1f;
                st.ReleaseT = -1f;
                st.Done = elapsed < -1f || elapsed > (own ? FreshOwn : FreshRemote);
                st.LocalClock = !own;
                st.LocalStart = UnityEngine.Time.time;
                st.TOut = Mathf.Max(MinLeg, Vector3.Distance(start, end) / BladeSpeed);
            }
            if (st.Done) return 0f;

            // Remote wielders are timed on this client's clock.
            float local = st.LocalClock ? UnityEngine.Time.time - st.LocalStart : elapsed;
            if (local < 0f || local > MaxTotal)
            {
                if (local > MaxTotal) st.Done = true;
                return 0f;
            }
            Vector3 goal = end;
            Character target = null;
            if (mode == Mode.Yank || mode == Mode.PullTo)
            {
                target = Find(z.GetZDOID(TargetKey));
                if ((bool)target) goal = target.GetCenterPoint();
            }

            Vector3 aim;
            float pull;
            if (local < st.TOut)
            {
                // Ease-out on the outbound leg.
                float f = local / st.TOut;
                f = 1f - (1f - f) * (1f - f);
                aim = Vector3.Lerp(start, goal, f);
                pull = f;
            }
            else
            {
                // At the goal: hold until the wielder closes in or the hold runs out.
                if (st.ReleaseT < 0f)
                {
                    float gap = Vector3.Distance(centre, goal);
                    if (st.Hold < 0f) st.Hold = HoldFor(mode, target, gap);
                    if ((mode != Mode.Miss && gap <= ReleaseGap) || local >= st.TOut + st.Hold)
                    {
                        st.ReleaseT = local;
                        st.ReleasePoint = goal;
                        // Return leg duration is fixed once, at release.
                        st.TBack = Mathf.Max(MinLeg, Vector3.Distance(start, goal) / BladeSpeed);
                    }
                }
                // Until release the blade stays on the goal.
                if (st.ReleaseT < 0f) { aim = goal; pull = 1f; }
                else
                {
                    // Return leg, easing back to rest.
                    float back = (local - st.ReleaseT) / st.TBack;
                    if (back >= 1f) { st.Done = true; return 0f; }
                    back *= back;
                    aim = Vector3.Lerp(st.ReleasePoint, start, back);
                    pull = 1f - back;
                }
            }

            Vector3 to = aim - start;
            float dist = to.magnitude;
            if (dist < 0.05f) return pull;
            to /= dist;
            Vector3 tip = start + to * Mathf.Max(0f, dist - bladeTip);
            Quaternion want = Quaternion.LookRotation(to, Vector3.up);
            blade.SetPositionAndRotation(tip, Quaternion.Slerp(rest, want, Mathf.Clamp01(pull * 4f)));
            return pull;
        }

        private static float HoldFor(Mode mode, Character ch, float gap)
        {
            if (mode == Mode.Yank)
            {
                float speed = (bool)ch && (ch.IsFlying() || ch.IsSwimming()) ? 10f : YankSpeed;
                return Mathf.Min(MaxHold, HoldYank + Mathf.Min(gap, ChainGrab.MaxYank.Value) / speed);
            }
            if (mode == Mode.PullTo || mode == Mode.Grapple)
            {
                float speed = Mathf.Min(ChainGrab.PullSpeed != null ? ChainGrab.PullSpeed.Value : YankSpeed, 24f);
                return Mathf.Min(MaxHold, HoldPull + gap / Mathf.Max(1f, speed));
            }
            return 0.04f;
        }

        private static Character Find(ZDOID id)
        {
            if (id.IsNone() || (UnityEngine.Object)ZNetScene.instance == (UnityEngine.Object)null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return (bool)go ? go.GetComponent<Character>() : null;
        }
    }
}
