using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Every client sees the lightning dash. The effects are built at runtime from existing prefabs.
    //
    // The state is the player's ZDO: OLY_DashFrom and OLY_DashTo (where he stood and where he landed)
    // and OLY_DashT0 last, which says a dash just started. Only the owner writes them. Every client
    // reads them back in Tick() and draws an arc every ArcEvery metres along the path the player
    // travels, plus one on the rest of the line where it ends.
    internal static class DashLook
    {
        public const string ArcPrefab = "OLY_DashArc";
        public const string SfxPrefab = "OLY_DashSfx";

        private const string ArcBase = "fx_chainlightning_spread";
        private static readonly string[] SfxBases = { "sfx_staff_lightning_fire", "sfx_StaffLightning_fire" };

        private const float SfxVolume = 0.8f; // the loudest source of the set is scaled to this
        private const float SfxRange = 30f;   // a flash you see, not one you hear across the map
        private const float SfxFadeAt = 1.3f;
        private const float SfxFade = 0.5f;

        private const float SfxTtl = 2f;
        private const float ArcTtl = 2f;

        private const float ArcEvery = 1.75f;
        private const float ArcLast = 0.3f;   // the rest of the line gets its own arc only if longer than this

        private const float FreshOwn = 0.25f;   // a dash first seen older than this (s) is not drawn:
        private const float FreshRemote = 0.75f; // for the owner, and for everyone else
        private const float MaxSeconds = 0.8f;
        private const float SlowAfter = 0.25f;
        private const float SlowSpeed = 3f;     // m/s: under this, a quarter of a second in, it has stopped
        private const int MaxArcsPerFrame = 8;  // the rest follow in later frames

        // ZDO keys.
        private static readonly int FromKey = "OLY_DashFrom".GetStableHashCode();
        private static readonly int ToKey = "OLY_DashTo".GetStableHashCode();
        private static readonly int T0Key = "OLY_DashT0".GetStableHashCode();

        private sealed class State
        {
            public long T0;            // the dash this is following
            public bool Done;          // over, or too old to draw
            public bool Own;           // the player in question is this client's
            public float Start;        // the dash, as this client sees it, started at (Time.time)
            public float Len;          // how far it ran, on the flat
            public float CentreH;      // the collider centre's height above his feet
            public Vector3 From;
            public Vector3 Dir;
            public Vector3 Last;       // the point the line has been drawn up to
            public int Frame;
            public Collider Col;
            public int Added;          // what Exclude returned, handed back to Unexclude
            public int OldPriority;
            public bool Raised;
        }
        private static readonly System.Collections.Generic.Dictionary<ZDOID, State> s_states
            = new System.Collections.Generic.Dictionary<ZDOID, State>();
        private static readonly System.Collections.Generic.List<ZDOID> s_gone
            = new System.Collections.Generic.List<ZDOID>();

        // --- prefabs --------------------------------------------------------------------------

        public static void Register()
        {
            s_arc = Effects.BuildEffect(ArcPrefab, ArcBase, g =>
            {
                Effects.RemoveChildren(g, "Light"); // every dash would carry a light

                foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                    if (r && StormWind.IsHaze(r))
                    {
                        var em = ps.emission; em.enabled = false; r.enabled = false;
                    }
                }

                MakeLocal(g);
            }, ArcTtl, true);
            if (!s_arc)
                Jotunn.Logger.LogWarning("Lightning dash: fx_chainlightning_spread can't be used; the dash has no lightning trail");

            s_sfx = null;
            foreach (string basePrefab in SfxBases)
            {
                s_sfx = Effects.BuildEffect(SfxPrefab, basePrefab, EditSound, SfxTtl, true);
                if (s_sfx) break;
            }
            if (!s_sfx)
                Jotunn.Logger.LogWarning("Lightning dash: no Lightning staff sound found; the dash is silent");
        }

        private static void EditSound(GameObject g)
        {
            ZSFX[] zsfx = g.GetComponentsInChildren<ZSFX>(true);
            float peak = 0f;
            foreach (ZSFX z in zsfx) peak = Mathf.Max(peak, Mathf.Max(z.m_minVol, z.m_maxVol));
            float k = peak > 1e-4f ? SfxVolume / peak : 0f;
            foreach (ZSFX z in zsfx)
            {
                z.m_minVol = k > 0f ? z.m_minVol * k : SfxVolume;
                z.m_maxVol = k > 0f ? z.m_maxVol * k : SfxVolume;
                z.m_maxConcurrentSources = 0;   // no cap on copies playing at once
                z.m_closedCaptionToken = "";    // no closed caption
                z.m_fadeOutOnAwake = true;
                z.m_fadeOutDelay = SfxFadeAt;
                z.m_fadeOutDuration = SfxFade;
            }
            foreach (AudioSource src in g.GetComponentsInChildren<AudioSource>(true))
            {
                src.maxDistance = Mathf.Min(src.maxDistance, SfxRange);
            }
            MakeLocal(g);
        }

        private static GameObject s_arc;
        private static GameObject s_sfx;

        // Every client spawns its own copy: the effect carries no networking components.
        private static void MakeLocal(GameObject g)
        {
            foreach (ZSyncTransform z in g.GetComponentsInChildren<ZSyncTransform>(true))
                Object.DestroyImmediate(z);
            foreach (ZNetView n in g.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(n);
        }

        // --- the owner's write ----------------------------------------------------------------

        // The owner writes the dash into his ZDO for every client to read.
        public static void Dash(Player p, Vector3 from, Vector3 to)
        {
            if (!p || ZNet.instance == null) return;
            ZNetView nview = p.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;

            ZDO z = nview.GetZDO();
            z.Set(FromKey, from);
            z.Set(ToKey, to);
            z.Set(T0Key, (long)(ZNet.instance.GetTimeSeconds() * 1000));
        }

        // --- every client's pickup -----------------------------------------------------------

        // Called every frame: reads every player's dash back out of his ZDO.
        public static void Tick()
        {
            if (ZNet.instance == null)
            {
                // Out of the world: let go of every dash still followed.
                if (s_states.Count > 0) Forget();
                return;
            }
            int frame = Time.frameCount;
            double now = ZNet.instance.GetTimeSeconds();
            bool visuals = !ZNet.instance.IsDedicated();

            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p) continue;
                ZNetView nview = p.GetComponent<ZNetView>();
                if (!nview || !nview.IsValid()) continue;

                ZDO z = nview.GetZDO();
                long t0 = z.GetLong(T0Key, 0);
                if (t0 <= 0) continue;

                if (!s_states.TryGetValue(z.m_uid, out State st)) s_states[z.m_uid] = st = new State();
                st.Frame = frame;

                if (st.T0 != t0) Begin(st, p, nview, z, t0, now, visuals);
                if (!st.Done) Follow(st, p, visuals);
            }

            if (s_states.Count == 0) return;   // the steady state: nobody dashing

            foreach (System.Collections.Generic.KeyValuePair<ZDOID, State> kv in s_states)
                if (kv.Value.Frame != frame) s_gone.Add(kv.Key);
            foreach (ZDOID id in s_gone)
            {
                Finish(s_states[id]);
                s_states.Remove(id);
            }
            s_gone.Clear();
        }

        private static void Begin(State st, Player pl, ZNetView nview, ZDO zdo, long t0, double now, bool visuals)
        {
            Finish(st);   // a dash still followed ends here
            st.T0 = t0;

            float age = (float)(now - t0 / 1000.0);
            bool own = nview.IsOwner();
            float fresh = own ? FreshOwn : FreshRemote;
            st.Done = age < -1f || age > fresh;
            if (st.Done) return;

            st.Own = own;
            st.From = zdo.GetVec3(FromKey, pl.transform.position);
            Vector3 to = zdo.GetVec3(ToKey, st.From);
            Vector3 flat = to - st.From; flat.y = 0f;
            st.Len = flat.magnitude;
            st.Dir = st.Len > 1e-3f ? flat / st.Len : pl.transform.forward;
            st.CentreH = pl.GetCenterPoint().y - pl.transform.position.y;
            st.Last = st.From + Vector3.up * st.CentreH;
            st.Start = Time.time;

            if (visuals && s_sfx)
                Object.Instantiate(s_sfx, pl.GetCenterPoint(), Quaternion.identity);

            // A remote copy's collider is excluded while it follows the dash, and given back in Finish().
            if (!own)
            {
                CapsuleCollider col = pl.GetCollider();
                if (col)
                {
                    st.Col = col;
                    st.Added = LightningDash.Exclude(col, out st.OldPriority, out st.Raised);
                }
            }
        }

        // --- the line, as far as this client has been told about it ------------------------------

        private static void Follow(State st, Player pl, bool visuals)
        {
            Vector3 now = pl.GetCenterPoint();

            // Never past the end of the dash.
            Vector3 rel = now - st.From; rel.y = 0f;
            float d = Vector3.Dot(rel, st.Dir);
            if (d > st.Len) now -= st.Dir * (d - st.Len);

            // One arc every ArcEvery metres, a few per frame at most; the rest catch up later.
            Vector3 dl = now - st.Last;
            for (int made = 0; dl.magnitude >= ArcEvery && made < MaxArcsPerFrame; made++)
            {
                Vector3 to = st.Last + dl.normalized * ArcEvery;
                if (visuals) Arc(st.Last, to, false);
                st.Last = to;
                dl = now - st.Last;
            }

            // Over after MaxSeconds, or once he has slowed down: the rest of the line gets a last arc.
            float age = Time.time - st.Start;
            bool stopped = age > MaxSeconds
                || (age > SlowAfter && pl.GetVelocity().magnitude < SlowSpeed);
            if (stopped)
            {
                if (visuals && dl.magnitude > ArcLast) Arc(st.Last, now, false);
                Finish(st);
            }
        }

        // --- teardown --------------------------------------------------------------------------

        private static void Finish(State st)
        {
            st.Done = true;
            Collider col = st.Col;
            st.Col = null;
            if (col) LightningDash.Unexclude(col, st.Added, st.OldPriority, st.Raised);
            st.Added = 0;
            st.Raised = false;
        }

        private static void Forget()
        {
            foreach (State st in s_states.Values) Finish(st);
            s_states.Clear();
        }

        // An arc from a to b, turned at random about its own axis and stretched to the length.
        private static void Arc(Vector3 a, Vector3 b, bool always)
        {
            if (!s_arc) return;
            if (!always && LightningDash.Trail != null && !LightningDash.Trail.Value) return;
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.05f) return;
            Quaternion rot = Quaternion.LookRotation(d / len)
                * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            Object.Instantiate(s_arc, a, rot).transform.localScale = Vector3.one * len;
        }

        // --- the console check ------------------------------------------------------------------

        // Plays the dash's look in front of the player: the sound and four arcs in a row.
        public static void Preview(Player p, Terminal context)
        {
            if (!p) return;
            if (!s_arc && !s_sfx)
            {
                context?.AddString("oly_fx dash: the dash effects were not built (see the log)");
                return;
            }

            Vector3 dir = p.GetLookYaw() * Vector3.forward;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : p.transform.forward;
            Vector3 at = p.transform.position + Vector3.up * 1.2f + dir * 0.5f;

            if (s_sfx)
                Object.Instantiate(s_sfx, at, Quaternion.identity);
            for (int i = 0; i < 4; i++)
                Arc(at + dir * (ArcEvery * i), at + dir * (ArcEvery * (i + 1)), true);

            context?.AddString(string.Format("oly_fx: {0} x4 over {1:0.#} m and {2} (local only, as every client ",
                ArcPrefab, ArcEvery * 4, SfxPrefab) + "builds the dash's look)");
        }
    }
}
