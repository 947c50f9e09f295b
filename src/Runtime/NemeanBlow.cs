using System;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// Follows the weapon's shown quality level and swaps the head and sleeve meshes to match it,
    /// checked twice a second.
    public class NemeanStatic : MonoBehaviour
    {
        private OlyQualityLook _look;
        private MeshFilter _head, _sleeve;
        private int _level = -1;
        private float _next;

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            if (!_look)
            {
                var wo = transform.parent ? transform.parent.Find("OLY_quality") : null;
                _look = wo ? wo.GetComponent<OlyQualityLook>() : null;
                _head = transform.Find("head")?.GetComponent<MeshFilter>();
                _sleeve = transform.Find("sleeve")?.GetComponent<MeshFilter>();
            }
            int lv = QualityLooks.LookLevel(_look ? _look.ShownQuality : 1);
            if (lv == _level) return;
            _level = lv;
            if (_head && Weapons.NemeanCestus.Heads[lv - 1]) _head.sharedMesh = Weapons.NemeanCestus.Heads[lv - 1];
            if (_sleeve && Weapons.NemeanCestus.Sleeves[lv - 1]) _sleeve.sharedMesh = Weapons.NemeanCestus.Sleeves[lv - 1];
        }
    }

    /// One shot's fist dust: grains start on the ground below the fist, then each one in its own time
    /// window swings around and rises onto a point of the model's bounds, growing in quickly and
    /// shrinking near its end. The grains use the game's dig pebbles when they can be found, else a
    /// plain dot of ours, tinted to the ground colour.
    public class NemeanSand : MonoBehaviour
    {
        internal static int Count = 160;
        internal static float SizeMin = 0.025f, SizeMax = 0.055f;

        // Where the grain came from: the dig tool's pebbles (a mesh or billboards — the two need
        // different scales), else a plain dot of ours, tinted at the sand.
        private static float s_meshSize = 1f;
        private static ParticleSystemRenderMode s_mode = ParticleSystemRenderMode.Billboard;
        private static bool s_searched, s_unlit;
        private static Material s_mat;
        private static Mesh s_mesh;

        // Ground-material bits of each colour group.
        private const int SnowBits = 28688, StoneBits = 260, EarthBits = 8, GrassBits = 3584, WoodBits = 32;

        /// Starts the dust from the fist onto the model; null when there is no model or no grain look.
        internal static NemeanSand Begin(Transform model, Vector3 fist, float dur, Color colour)
        {
            if (!model) return null;
            FindLook();
            if (!s_mat) return null;                        // no grain look: a shot without dust
            var mf = model.GetComponent<MeshFilter>();
            var go = new GameObject("OLY_nemean_sand");
            var s = go.AddComponent<NemeanSand>();
            s._model = model;
            s._local = mf && mf.sharedMesh ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.1f);
            s._dur = Mathf.Max(0.1f, dur);
            s._from = fist;
            s._groundY = NemeanDust.Ground(fist, 2.5f, out var gp) ? gp.y : fist.y - 1f;
            s.Build(colour);
            return s;
        }

        /// The colour the grains start as, after the ground struck; plain sand wherever the surface
        /// isn't one of the known groups.
        internal static Color GroundColour(Vector3 point)
        {
            var g = (int)NemeanDust.GroundAt(point);
            if ((g & SnowBits) != 0) return new Color(0.92f, 0.94f, 1f);
            if ((g & StoneBits) != 0) return new Color(0.62f, 0.60f, 0.56f);
            if ((g & EarthBits) != 0) return new Color(0.58f, 0.42f, 0.26f);
            if ((g & GrassBits) != 0) return new Color(0.32f, 0.29f, 0.27f);
            if ((g & WoodBits) != 0) return new Color(0.40f, 0.31f, 0.21f);
            return new Color(0.76f, 0.63f, 0.44f);              // sand
        }

        private Transform _model;                   // gone if the player is
        private Bounds _local;
        private float _dur, _age, _groundY;
        private Vector3 _from;
        private ParticleSystem _ps;
        private ParticleSystem.Particle[] _parts;
        private Vector3[] _off;
        private float[] _ang, _rad, _t0, _t1, _size, _spin;

        /// A world-space particle system with no emission of its own: every grain is emitted once
        /// below the fist, hidden, and moved per particle in LateUpdate.
        private void Build(Color colour)
        {
            _ps = gameObject.AddComponent<ParticleSystem>();
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = Count;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.startLifetime = 30f;                   // ours dies first, by construction
            var emission = _ps.emission; emission.enabled = false;
            var shape = _ps.shape; shape.enabled = false;

            var pr = GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = s_mat;
            pr.renderMode = s_mode;
            if (s_mode == ParticleSystemRenderMode.Mesh && s_mesh)
            {
                pr.mesh = s_mesh;
                pr.alignment = ParticleSystemRenderSpace.World;
            }
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = true;
            if (s_unlit)                                                // our unlit dot: darkened with the ambient light
            {
                float lift = Mathf.Clamp(0.3f + RenderSettings.ambientLight.grayscale * 1.4f, 0.25f, 1f);
                colour = new Color(colour.r * lift, colour.g * lift, colour.b * lift, 1f);
            }

            _parts = new ParticleSystem.Particle[Count];
            _off = new Vector3[Count]; _ang = new float[Count]; _rad = new float[Count];
            _t0 = new float[Count]; _t1 = new float[Count]; _size = new float[Count]; _spin = new float[Count];
            _ps.Play();
            for (int i = 0; i < Count; i++)
            {
                _off[i] = new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), UnityEngine.Random.Range(-0.8f, 0.8f), UnityEngine.Random.Range(-0.8f, 0.8f));
                _ang[i] = UnityEngine.Random.Range(0f, 6.2831855f);
                _rad[i] = UnityEngine.Random.Range(0.3f, 0.85f);        // how far out it swings at the start
                _t0[i] = _dur * UnityEngine.Random.Range(0f, 0.3f);      // when this grain sets off
                _t1[i] = _dur * UnityEngine.Random.Range(0.6f, 0.95f);   // ... and when it has arrived
                _spin[i] = UnityEngine.Random.Range(2.5f, 4.5f);        // turns around its path while it goes
                float punch = UnityEngine.Random.Range(SizeMin, SizeMax);
                _size[i] = s_mode == ParticleSystemRenderMode.Mesh ? punch / s_meshSize : punch;   // land in the world as `punch` metres

                float shade = UnityEngine.Random.Range(0.8f, 1.1f);
                _ps.Emit(new ParticleSystem.EmitParams
                {
                    position = new Vector3(_from.x, _groundY, _from.z),     // every grain leaves from the ground below the fist
                    startSize = 0f, startLifetime = 30f,
                    startColor = new Color(Mathf.Clamp01(colour.r * shade), Mathf.Clamp01(colour.g * shade), Mathf.Clamp01(colour.b * shade), 1f),
                    rotation3D = new Vector3(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f)),
                    randomSeed = (uint)(i + 1), velocity = Vector3.zero, applyShapeToPosition = false
                }, 1);
            }
        }

        void LateUpdate()
        {
            _age += Time.deltaTime;
            if (!_model || !_model.gameObject.activeInHierarchy || _age > _dur + 0.1f || !_ps)
            { Destroy(gameObject); return; }
            int n = _ps.GetParticles(_parts);
            for (int k = 0; k < n; k++)
            {
                int i = (int)_parts[k].randomSeed - 1;                  // Emit tags each from this, above zero
                if (i < 0 || i >= Count) continue;
                if (_age < _t0[i]) { _parts[k].startSize = 0f; continue; }      // not set off yet: hidden
                float f = Mathf.Clamp01((_age - _t0[i]) / Mathf.Max(0.01f, _t1[i] - _t0[i]));
                if (f >= 1f) { _parts[k].startSize = 0f; continue; }            // arrived: out of sight
                // Its destination on the model's bounds, and the eased path towards it
                Vector3 dest = _model.TransformPoint(_local.center + Vector3.Scale(_off[i], _local.extents));
                float e = f * f * (3f - 2f * f);
                Vector3 from = Vector3.Lerp(_from, dest, e);
                float ang = _ang[i] + _spin[i] * (1f - (1f - f) * (1f - f));    // and swings round it while it does
                float rad = _rad[i] * (1f - e);
                // ... and rises while it does: near the ground at the start, up to the destination at the end
                float ry = Mathf.Lerp(_groundY + 0.03f, dest.y, Mathf.Pow(f, 1.3f));
                _parts[k].position = new Vector3(from.x + Mathf.Cos(ang) * rad, ry, from.z + Mathf.Sin(ang) * rad);
                // grows in quickly, shrinks to 30% over the last fifth
                float grow = Mathf.Min(1f, f * 6f) * (f > 0.8f ? Mathf.Lerp(1f, 0.3f, (f - 0.8f) / 0.2f) : 1f);
                _parts[k].startSize = _size[i] * grow;
            }
            _ps.SetParticles(_parts, n);
        }

        /// Picks the grain look once: a pebble renderer of the game's dig effect (a rock or stone one
        /// if no pebble), else a plain soft dot on the sprite shader.
        private static void FindLook()
        {
            if (s_searched) return;
            s_searched = true;
            try
            {
                var pebble = PrefabManager.Cache.GetPrefab<GameObject>("vfx_Place_digg");
                ParticleSystemRenderer pick = null;
                if (pebble)
                {
                    foreach (var pr in pebble.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (!pr || !pr.sharedMaterial) continue;
                        string label = (pr.name + " " + pr.sharedMaterial.name).ToLowerInvariant();
                        if (label.Contains("pebble")) { pick = pr; break; }
                        if (!pick && (label.Contains("rock") || label.Contains("stone"))) pick = pr;
                    }
                }
                if (pick && (pick.renderMode != ParticleSystemRenderMode.Mesh || pick.mesh))
                {
                    s_mat = pick.sharedMaterial;
                    s_mode = pick.renderMode == ParticleSystemRenderMode.Mesh ? ParticleSystemRenderMode.Mesh : ParticleSystemRenderMode.Billboard;
                    s_mesh = s_mode == ParticleSystemRenderMode.Mesh ? pick.mesh : null;
                    if (s_mesh)
                    {
                        var bb = s_mesh.bounds.size; s_meshSize = Mathf.Max(0.0001f, Mathf.Max(bb.x, Mathf.Max(bb.y, bb.z)));
                    }
                    Jotunn.Logger.LogInfo("Nemean regrow: sand grains = vfx_Place_digg/" + pick.name + " ('" + s_mat.name + "', shader "
                        + string.Format("{0}, {1}", s_mat.shader ? s_mat.shader.name : "?", pick.renderMode)
                        + (s_mesh ? string.Format(", mesh {0} {1:0.###} m", s_mesh.name, s_meshSize) : "") + ")");
                    return;
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Nemean regrow: the dig pebbles can't be used (" + ex.Message + ")");
            }

            // Ours: a soft dot, tinted per grain
            var sh = Shader.Find("Sprites/Default");
            if (!sh) return;
            s_mat = new Material(sh)
            {
                name = "OLY_nemean_sand",
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                mainTexture = Dot()
            };
            s_mode = ParticleSystemRenderMode.Billboard;
            s_unlit = true;
            Jotunn.Logger.LogInfo("Nemean regrow: no dig pebbles found; sand grains are plain dots");
        }
        static Texture2D Dot()
        {
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "OLY_nemean_sand_dot" };
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    float d = new Vector2(x + 0.5f - 8f, y + 0.5f - 8f).magnitude / 8f;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) * 3f)));
                }
            t.Apply();
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }
    }
}
