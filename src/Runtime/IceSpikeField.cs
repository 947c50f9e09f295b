/*
 * Builds and plays a lane of ice spikes that rise one after another at given ground points, hold
 * upright, then shrink away. Register loads up to three spike mesh variants and their materials
 * once and registers a non-persistent networked prefab. Spawn instantiates that prefab and writes
 * the point list, step delay, hold time and a server-time start stamp onto its ZDO. On each
 * client, Update waits for that stamp, builds child spike objects once from the ZDO, and scales
 * each spike by its age. The owner destroys the object when the lane ends, and a non-owner claims
 * and destroys it after a grace period.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>Glacial Rake's frost lane: ice spikes that burst from the ground one after another along the given points, stay frozen for a beat, then shatter. One networked prefab per use: the points and timing live on its ZDO, so every client builds the same lane locally.</summary>
    public class IceSpikeField : MonoBehaviour
    {
        public const string PrefabName = "OLY_IceSpikeField";

        /// <summary>
        /// A start of 0 or less means no stamp yet, so Update does nothing until Spawn writes it.
        /// </summary>
        private static readonly int StartKey = "oly_rake_t0".GetStableHashCode();        // long: server time at spawn, ms
        private static readonly int CountKey = "oly_rake_n".GetStableHashCode();         // int: steps built
        private static readonly int StepKey = "oly_rake_step".GetStableHashCode();       // float: seconds between bursts
        private static readonly int HoldKey = "oly_rake_hold".GetStableHashCode();       // float: seconds frozen upright
        /// <summary>
        /// Holds the hashes of "oly_rake_p0" through "oly_rake_p11", one per possible step, so
        /// point i always uses key i.
        /// </summary>
        private static readonly int[] PointKeys = Keys("oly_rake_p");                    // Vector3: spike i's foot
        internal const int MaxSteps = 12;

        private static readonly string[] Kinds = { "ice_spikes_1.obj", "ice_spikes_2.obj", "ice_spikes_3.obj" };
        /// <summary>
        /// Index-aligned with s_mats: entry v of each belongs to the same loaded model.
        /// </summary>
        private static Mesh[] s_meshes;       // per variant
        private static Material[][] s_mats;   // per variant
        private static GameObject s_prefab;

        private const float Rise = 0.10f;     // burst upward
        private const float Shatter = 0.18f;  // shrink away
        internal const float DefaultHold = 1.2f; // frozen time per spike
        /// <summary>
        /// A non-owner waits this long past the lane's lifetime before it takes the object over and
        /// removes it.
        /// </summary>
        private const float OrphanGrace = 5f; // ownerless instance: adopt, then clean up

        /// <summary>
        /// The last spike starts (steps-1) delays late and then rises, holds and shatters; for
        /// example 12 steps, 0.05 s delay and 1.2 s hold give 0.55 + 0.10 + 1.2 + 0.18 = 2.03 s.
        /// </summary>
        internal static float Lifetime(int steps, float stepDelay, float hold) => stepDelay * Mathf.Max(0, steps - 1) + Rise + hold + Shatter;
        /// <summary>
        /// The moment spike `step` begins to shrink; for step 3 with 0.05 s delay and 1.2 s hold
        /// that is 0.15 + 0.10 + 1.2 = 1.45 s.
        /// </summary>
        internal static float ShatterStart(int step, float stepDelay, float hold) => stepDelay * Mathf.Max(0, step) + Rise + hold;

        private readonly List<Transform> _steps = new List<Transform>();
        private ZNetView _nview;
        /// <summary>
        /// The step delay and hold defaults are replaced by ZDO values in Build before any spike is
        /// scaled.
        /// </summary>
        private float _stepDelay, _hold = DefaultHold;
        private int _count;
        private bool _built;

        private static int[] Keys(string stem)
        {
            var k = new int[MaxSteps];
            for (int i = 0; i < MaxSteps; i++) k[i] = (stem + i).GetStableHashCode();
            return k;
        }

        internal static bool Register()
        {
            // Once the prefab exists, later calls return at once without reloading meshes.
            if (s_prefab) return true;
            var meshes = new List<Mesh>(); var mats = new List<Material[]>();
            // The material of the AxeIron prefab's first mesh renderer is the base for every spike
            // material; if it is missing, no variant is kept.
            var bronze = PrefabManager.Cache.GetPrefab<GameObject>("AxeIron")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            // A variant is added only when its model loads and the base material exists, which
            // keeps the mesh and material lists the same length.
            foreach (var kind in Kinds)
                if (WeaponVisuals.LoadModel(kind, out var m, out var names) && bronze)
                {
                    meshes.Add(m);
                    mats.Add(WeaponVisuals.BuildMaterials(bronze, names, new Dictionary<string, SurfaceSpec>
                    {
                        ["OLY_Ice"] = new SurfaceSpec { Texture = "OLY_Ice", Metallic = 0.10f, Glossiness = 0.85f, Emission = new Color(0.10f, 0.28f, 0.45f) },
                    }, ""));
                }
            // The prefab is still registered without meshes, so the lane syncs but Build creates
            // no spikes.
            if (meshes.Count == 0) Jotunn.Logger.LogWarning("Glacial Rake: the ice spike meshes (ice_spikes_1-3.obj) were not found; the lane shows no spikes on this computer");
            s_meshes = meshes.ToArray();
            s_mats = mats.ToArray();

            var prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            if (!prefab) return false;
            // Removes the empty prefab's collider and renderer parts, leaving the ZNetView and
            // this component, because the spikes are built as children at runtime.
            var col = prefab.GetComponent<Collider>(); if (col) DestroyImmediate(col);
            var mr = prefab.GetComponent<MeshRenderer>(); if (mr) DestroyImmediate(mr);
            var mf = prefab.GetComponent<MeshFilter>(); if (mf) DestroyImmediate(mf);
            var nview = prefab.GetComponent<ZNetView>();
            // Non-persistent, so a lane is not saved with the world.
            nview.m_persistent = false; nview.m_distant = true;
            prefab.AddComponent<IceSpikeField>();
            PrefabManager.Instance.AddPrefab(prefab);
            s_prefab = prefab;
            return true;
        }

        /// <summary>Spawn the lane at the swing's centre. `points` are the ground points, nearest first; each spike grows upward there; `hold` is how long each one stays frozen.</summary>
        internal static GameObject Spawn(Vector3 origin, Quaternion forward, List<Vector3> points, float stepDelay, float hold)
        {
            // Returns null without spawning when there is nothing to place or no network.
            if (!s_prefab || points == null || points.Count == 0 || ZNet.instance == null) return null;
            var go = Instantiate(s_prefab, origin, forward);
            var nview = go.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid()) return go;
            var zdo = nview.GetZDO();
            // Points beyond MaxSteps are dropped, because only that many point keys exist.
            int count = Mathf.Min(points.Count, MaxSteps);
            zdo.Set(CountKey, count);
            zdo.Set(StepKey, stepDelay);
            zdo.Set(HoldKey, hold);
            for (int i = 0; i < count; i++) zdo.Set(PointKeys[i], points[i]);
            // The start stamp is written last, after the count, timing and points it depends on.
            zdo.Set(StartKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            return go;
        }

        private void Awake() => _nview = GetComponent<ZNetView>();

        private void Update()
        {
            if (!_nview || !_nview.IsValid() || ZNet.instance == null) return;
            var zdo = _nview.GetZDO();
            long start = zdo.GetLong(StartKey, 0L);
            if (start <= 0) return; // spawned but not yet stamped
            // The lane is built only after the stamp is present, so Build reads a filled ZDO.
            if (!_built) Build(zdo);

            // Age comes from the shared server clock, so every client sees each spike at the same
            // stage.
            float age = (float)(ZNet.instance.GetTimeSeconds() - start / 1000.0);
            for (int i = 0; i < _steps.Count; i++)
            {
                var spike = _steps[i];
                if (!spike) continue;
                // Spike i starts i step delays after the start.
                float local = age - _stepDelay * i;
                float size;
                // Before its turn size is 0. During the rise it eases from 0.05 to 1 over 0.1 s.
                // It stays at 1 for the hold, then falls linearly to 0 over 0.18 s.
                if (local <= 0f) size = 0f;
                else if (local < Rise) size = Mathf.SmoothStep(0.05f, 1f, local / Rise);
                else if (local < Rise + _hold) size = 1f;
                else size = Mathf.Clamp01(1f - (local - Rise - _hold) / Shatter);
                // A fully shrunk or unstarted spike is hidden.
                spike.gameObject.SetActive(size > 0.001f);
                // Height follows size directly, and all three axes also shrink from 1 to 0.85; at
                // size 0.5 the scale is (0.925, 0.4625, 0.925).
                spike.localScale = new Vector3(1f, size, 1f) * Mathf.Lerp(0.85f, 1f, size);
            }

            float lifetime = Lifetime(_count, _stepDelay, _hold);
            if (_nview.IsOwner())
            {
                // The owner waits one extra rise time past the lifetime so the last shrink
                // completes before removal.
                if (age > lifetime + Rise) ZNetScene.instance?.Destroy(gameObject);
            }
            else if (age > lifetime + OrphanGrace)
            {
                // Takes ownership first, then removes the object that its owner left behind.
                _nview.ClaimOwnership();
                ZNetScene.instance?.Destroy(gameObject);
            }
        }

        private void Build(ZDO zdo)
        {
            // Set first so the build runs once, even when no meshes are loaded.
            _built = true;
            // A negative delay is raised to 0, which makes all spikes rise together.
            _stepDelay = Mathf.Max(0f, zdo.GetFloat(StepKey, 0.05f));
            // Hold is kept between 0.2 and 30 s, and the count between 0 and MaxSteps, whatever
            // the ZDO holds.
            _hold = Mathf.Clamp(zdo.GetFloat(HoldKey, DefaultHold), 0.2f, 30f);
            int count = Mathf.Clamp(zdo.GetInt(CountKey, 0), 0, MaxSteps);
            _count = count;
            // Without meshes, no children are made; the count is still kept so the lifetime and
            // cleanup run.
            if (s_meshes == null || s_meshes.Length == 0) return;
            for (int i = 0; i < count; i++)
            {
                // A missing point falls back to the lane's own position.
                var pos = zdo.GetVec3(PointKeys[i], transform.position);
                // Variants cycle by index; with three meshes, spikes 0, 1, 2, 3 use variants 0, 1,
                // 2, 0.
                int v = i % s_meshes.Length;
                var go = new GameObject("step" + i);
                go.transform.SetParent(transform, false);
                // Yaw alternates between 90 and 270 degrees relative to the lane, so neighbouring
                // spikes face opposite ways.
                go.transform.SetPositionAndRotation(pos, transform.rotation * Quaternion.Euler(0f, 90f + (i % 2) * 180f, 0f));
                go.AddComponent<MeshFilter>().sharedMesh = s_meshes[v];
                var mr = (Renderer)go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = s_mats[v];
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Spikes start hidden; Update shows each one when its size rises above zero.
                go.SetActive(false);
                _steps.Add(go.transform);
            }
        }
    }
}
