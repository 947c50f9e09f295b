using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    ///     The storm round the stuck hammer: rings spread out from the eye on
    ///     a fixed clock, lightning arcs reach from the eye to the targets, and
    ///     a looping storm sound plays from start to stop. The loop is started
    ///     and stopped here. Every piece is a local effect; the storm's timing
    ///     comes from MjolnirStorm.
    /// </summary>
    internal sealed class MjolnirStormLook
    {
        public const string ArcPrefab = "OLY_MjolnirEyeArc";
        public const string RingPrefab = "OLY_MjolnirEyeRing";
        public const string LoopPrefab = "OLY_sfx_MjolnirEyeLoop";
        public const string CracklePrefab = "OLY_sfx_MjolnirEyeCrackle";

        /// <summary>Chain lightning arcs, without their smoke.</summary>
        private const string ArcBase = "fx_chainlightning_spread";

        /// <summary>Seeker ground slam ring, trimmed to the storm's size.</summary>
        private const string RingBase = "vfx_seekerbrute_groundslam";

        /// <summary>The storm's looping sound.</summary>
        private const string LoopBase = "sfx_frozenking_frozentwirl_tornado";

        /// <summary>The bare wind loop, as a fallback if the base loop is missing.</summary>
        private const string LoopFallback = "sfx_frozenking_frozentwirl_wind";
        private const float LoopVolume = 0.35f;
        private const float LoopFadeIn = 0.3f;
        private const float LoopFadeOut = 0.5f;

        /// <summary>The thunder crack played with a volley of arcs.</summary>
        private const string CrackleBase = "sfx_weapons_lightning_impact";
        private const float CrackleVolume = 0.5f;

        /// <summary>How far the storm's sounds are heard.</summary>
        private const float Hearing = 25f;

        /// <summary>Seconds of stagger before a local start: a one-frame hitch must not cost a ring.</summary>
        private const float Grace = 0.5f;

        /// <summary>
        ///     How long past the storm's duration a throw is still taken up, and
        ///     how long the look keeps running before it stops itself.
        /// </summary>
        private const float LateLimit = 16f;

        /// <summary>Lifetime of an arc and of a crackle.</summary>
        private const float ArcTtl = 2f;

        /// <summary>Lifetime of the loop prefab unless its end is moved later.</summary>
        private const float LoopBackstop = 12f;
        private static GameObject s_arc;
        private static GameObject s_ring;
        private static GameObject s_loop;
        private static GameObject s_crackle;
        private static bool s_registered;
        private long m_t0;
        private bool m_running;
        private float m_localStart;
        private int m_rings;
        private int m_volleys;
        private GameObject m_loop;

        public static bool Built => s_arc || s_ring || s_loop || s_crackle;

        /// <summary>
        ///     Builds the four storm effects once, from the game's VFX and SFX.
        ///     Camera shakes and network components are stripped at build time.
        /// </summary>
        public static void Register()
        {
            if (s_registered)
                return;

            s_registered = true;
            float big = MjolnirShockwave.Radius != null && MjolnirShockwave.BigRadius != null
                ? MjolnirShockwave.BigScale
                : 1.4f;

            s_arc = Checked(Effects.BuildEffect(ArcPrefab, ArcBase, go =>
                {
                    // The smoke puffs belong to a strike that hit the ground.
                    Effects.RemoveChildren(go, "Lightning/smoke");
                    Effects.Crisp(go, 1f, 4f, 1f);
                    foreach (LightFlicker flicker in go.GetComponentsInChildren<LightFlicker>(true))
                    {
                        flicker.m_fadeInDuration = 0f;
                        flicker.m_ttl = 0.3f;
                        flicker.m_fadeDuration = 0.15f;
                    }

                    MakeLocal(go);
                },
                ArcTtl, true));

            s_ring = Checked(Effects.BuildEffect(RingPrefab, RingBase, go =>
                {
                    StormWind.TrimRing(go, 0.7f * big);
                    MakeLocal(go);
                },
                2f, true));

            // The roar is a wanted sound; what knocks the camera is not.
            string loopBase = PrefabManager.Cache.GetPrefab<GameObject>(LoopBase)
                ? LoopBase
                : LoopFallback;
            s_loop = Checked(Effects.BuildEffect(LoopPrefab, loopBase, go =>
                {
                    foreach (CamShaker shake in go.GetComponentsInChildren<CamShaker>(true))
                        Object.DestroyImmediate(shake);

                    foreach (ZSFX zsfx in go.GetComponentsInChildren<ZSFX>(true))
                    {
                        zsfx.m_minVol = zsfx.m_maxVol = LoopVolume;
                        zsfx.m_maxConcurrentSources = 0;
                        zsfx.m_closedCaptionToken = "";
                        zsfx.m_secondaryCaptionToken = "";
                        zsfx.m_fadeInDuration = LoopFadeIn;
                        zsfx.m_fadeOutDuration = LoopFadeOut;
                        zsfx.m_fadeOutOnAwake = false;
                    }

                    foreach (AudioSource source in go.GetComponentsInChildren<AudioSource>(true))
                    {
                        source.loop = true;
                        source.playOnAwake = false;
                        source.minDistance = 2f;
                        source.maxDistance = Hearing;
                    }

                    MakeLocal(go);
                },
                LoopBackstop, true));

            s_crackle = Checked(Effects.BuildEffect(CracklePrefab, CrackleBase, go =>
                {
                    foreach (ZSFX zsfx in go.GetComponentsInChildren<ZSFX>(true))
                    {
                        zsfx.m_minVol = zsfx.m_maxVol = CrackleVolume;
                        zsfx.m_maxConcurrentSources = 0;
                    }

                    foreach (AudioSource source in go.GetComponentsInChildren<AudioSource>(true))
                        source.maxDistance = Hearing;

                    MakeLocal(go);
                },
                ArcTtl, true));

            Jotunn.Logger.LogInfo(
                $"Mjolnir eye of the storm: arc={(bool)s_arc} ring={(bool)s_ring} loop={(bool)s_loop} " +
                $"crackle={(bool)s_crackle}{(loopBase != LoopBase ? " (loop from " + loopBase + ")" : "")}");
        }

        /// <summary>
        ///     A canned effect must not carry a network identity: the
        ///     ZSyncTransform and ZNetView components are removed so the clone
        ///     stays a purely local effect.
        /// </summary>
        internal static void MakeLocal(GameObject go)
        {
            foreach (ZSyncTransform sync in go.GetComponentsInChildren<ZSyncTransform>(true))
                Object.DestroyImmediate(sync);

            foreach (ZNetView netView in go.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(netView);
        }

        private static GameObject Checked(GameObject go)
        {
            if (go && go.GetComponentInChildren<ZNetView>(true))
            {
                Jotunn.Logger.LogError(go.name + " still has a ZNetView after MakeLocal; it is not used");
                return null;
            }

            return go;
        }

        /// <param name="thrower">The thrower, for the arcs' targets.</param>
        internal void Update(ThrowPhase phase, long t0, Vector3 eye, Player thrower, bool owner)
        {
            if (t0 <= 0 || phase != ThrowPhase.Stuck)
            {
                if (m_running)
                    Stop();

                return;
            }

            float duration = MjolnirStorm.Seconds();
            int wantRings = MjolnirStorm.InhaleCount(duration);
            int wantVolleys = MjolnirStorm.ArcCount(duration);
            float every = MjolnirStorm.InhaleEvery();
            float arcEvery = MjolnirStorm.ArcEvery();

            float elapsed;
            if (t0 != m_t0)
            {
                // A new throw: restart the clock (the hammer is reused).
                m_t0 = t0;
                m_running = false;
                double age = ZNet.instance ? ZNet.instance.GetTimeSeconds() - t0 / 1000d : 0d;
                if (age < -1 || age > duration + LateLimit)
                    return;

                float done = Mathf.Clamp((float)age, 0, duration);
                m_localStart = Time.time - done;
                m_rings = Passed(done - Grace, 0, every, wantRings);
                m_volleys = Passed(done - Grace, arcEvery * 0.5f, arcEvery, wantVolleys);
                m_running = true;
            }

            if (!m_running)
                return;

            elapsed = Time.time - m_localStart;
            if (elapsed > duration + LateLimit)
            {
                Stop();
                return;
            }

            bool sound = MjolnirStorm.StormSound == null || MjolnirStorm.StormSound.Value;
            if (sound && !m_loop && s_loop)
                StartLoop(eye, duration + LateLimit - elapsed + 1);
            else if (!sound && m_loop)
                FadeLoop();

            // No rings or arcs once the storm's duration is over.
            if (elapsed >= duration)
                return;

            if (m_rings < wantRings && elapsed >= m_rings * every)
            {
                m_rings++;
                if (s_ring)
                    Object.Instantiate(s_ring, eye, Quaternion.identity);
            }

            // Arcs are shown here only on the clients that do not own the hammer.
            if (owner || m_volleys >= wantVolleys || elapsed < arcEvery * (0.5f + m_volleys))
                return;

            m_volleys++;
            if (thrower && MjolnirStorm.ArcTargets(thrower, eye, s_remote) > 0)
                ShowArcs(eye, s_remote);

            s_remote.Clear();
        }

        private static int Passed(float t, float first, float every, int count) =>
            t <= first ? 0 : Mathf.Clamp(Mathf.CeilToInt((t - first) / Mathf.Max(0.01f, every)), 0, count);

        internal void Dispose() => Stop();

        private void Stop()
        {
            m_running = false;
            FadeLoop();
        }

        /// <summary>
        ///     The loop instance is parented to nothing; its backstop destroys
        ///     it if it is never faded out.
        /// </summary>
        private void StartLoop(Vector3 eye, float life)
        {
            m_loop = Object.Instantiate(s_loop, eye, Quaternion.identity);
            // The backstop runs a fixed 12 s; a longer storm moves it to its real end.
            var backstop = m_loop.GetComponent<TimedDestruction>();
            if (backstop && life > LoopBackstop)
            {
                backstop.CancelInvoke();
                backstop.Trigger(life);
            }
        }

        private void FadeLoop()
        {
            var loop = m_loop;
            m_loop = null;
            if (!loop)
                return;

            var sfx = loop.GetComponentInChildren<ZSFX>();
            if (sfx)
                sfx.FadeOut();

            Object.Destroy(loop, 0.6f);
        }

        /// <summary>
        ///     One lightning arc from the eye toward each listed target's
        ///     centre, and one crackle if any arc was shown.
        /// </summary>
        internal static void ShowArcs(Vector3 eye, List<Character> targets)
        {
            if (targets == null)
                return;

            int shown = 0;
            foreach (Character target in targets)
            {
                if (target && ArcTo(eye, target.GetCenterPoint()))
                    shown++;
            }

            if (shown > 0 && s_crackle)
                Object.Instantiate(s_crackle, eye, Quaternion.identity);
        }

        internal static bool ArcTo(Vector3 from, Vector3 to)
        {
            if (!s_arc)
                return false;

            Vector3 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.2f)
                return false;

            var clone = Object.Instantiate(s_arc, from, Quaternion.LookRotation(delta / length));
            clone.transform.localScale = Vector3.one * length;
            return true;
        }

        internal static IEnumerator Preview(Player p, Vector3 ground, string part, Terminal ctx)
        {
            var eye = ground + Vector3.up * 1.2f;
            float dur = MjolnirStorm.Seconds();
            float inhale = MjolnirStorm.InhaleEvery();
            float every = MjolnirStorm.ArcEvery();
            int rings = MjolnirStorm.InhaleCount(dur);
            int volleys = MjolnirStorm.ArcCount(dur);
            bool all = string.IsNullOrEmpty(part);
            bool doRings = all || part == "rings";
            bool doArcs = all || part == "arc";
            bool doSound = all || part == "sound";

            if (part == "clap")
            {
                PreviewClap(p, ground, ctx);
                yield break;
            }

            var fwd = p ? Vector3.ProjectOnPlane(p.transform.forward, Vector3.up) : Vector3.forward;
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = Vector3.forward;

            fwd.Normalize();
            var hammer = all ? HammerCopy(eye, fwd, dur + 3) : null;
            var loop = doSound && s_loop ? Object.Instantiate(s_loop, eye, Quaternion.identity) : null;
            Say(ctx,
                $"oly_fx eye: {(all ? "a whole storm" : part)} for {dur:0.#} s at {eye}" +
                (all && !hammer ? " (no hammer copy: the model is missing)" : "") +
                (doSound && !loop ? " (the loop was not built)" : ""));

            float start = Time.time;
            int r = 0, v = 0;
            while (Time.time - start < dur)
            {
                if (!p)
                    yield break;

                float t = Time.time - start;
                if (doRings && r < rings && t >= r * inhale)
                {
                    r++;
                    if (s_ring)
                        Object.Instantiate(s_ring, eye, Quaternion.identity);

                    Say(ctx, $"oly_fx eye: ring {r}/{rings} at {t:0.00} s{(s_ring ? "" : " (not built)")}");
                }

                if (doArcs && v < volleys && t >= every * (0.5f + v))
                {
                    int n = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        var dir = Quaternion.Euler(0, 40f * v + 120 * i, 0) * fwd;
                        if (ArcTo(eye, ground + Vector3.up + dir * 3))
                            n++;
                    }

                    if (n > 0 && s_crackle)
                        Object.Instantiate(s_crackle, eye, Quaternion.identity);

                    Say(ctx, $"oly_fx eye: arc volley {++v}/{volleys} at {t:0.00} s, {n} arcs");
                }

                yield return null;
            }

            if (loop)
            {
                var live = loop.GetComponentInChildren<ZSFX>();
                if (live)
                    live.FadeOut();

                Object.Destroy(loop, 0.6f);
            }

            if (all)
                Say(ctx, MjolnirStorm.ShowClapFx(eye, p ? p.GetZDOID() : ZDOID.None)
                    ? $"oly_fx eye: the thunderclap at {dur:0.#} s"
                    : "oly_fx eye: the clap's effects were not built");

            if (hammer)
                Object.Destroy(hammer);

            Say(ctx, "oly_fx eye: done");
        }

        /// <summary>Fires the clap's effects once and says whether they were shown.</summary>
        internal static void PreviewClap(Player p, Vector3 ground, Terminal ctx)
        {
            var eye = ground + Vector3.up * 1.2f;
            Say(ctx, MjolnirStorm.ShowClapFx(eye, p ? p.GetZDOID() : ZDOID.None)
                ? $"oly_fx eye: the thunderclap at {eye}"
                : "oly_fx eye: the clap's effects were not built (see LogOutput.log)");
        }

        private static GameObject HammerCopy(Vector3 eye, Vector3 forward, float life)
        {
            var hammer = Mjolnir.CreateModelCopy(null, "OLY_EyePreviewHammer", out Renderer[] _);
            if (!hammer)
                return null;

            // Held head-up at the thrown hammer's grip.
            var rotation = MjolnirStorm.EyeRotation(forward);
            var prefab = PrefabManager.Instance.GetPrefab("OLY_Mjolnir_projectile");
            var thrown = prefab ? prefab.GetComponent<MjolnirThrown>() : null;
            var grip = thrown ? thrown.m_grip : new Vector3(0, 0, -0.35f);
            hammer.transform.SetPositionAndRotation(eye + rotation * grip, rotation);
            Object.Destroy(hammer, life);
            return hammer;
        }

        private static void Say(Terminal ctx, string line)
        {
            ctx?.AddString(line);
            Jotunn.Logger.LogInfo(line);
        }

        private static readonly List<Character> s_remote = new();
    }
}
