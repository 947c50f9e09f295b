using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Hawk Form for talon_bow. A clone of a vanilla arrow's
    /// ZNetView/Projectile/ZSyncTransform scaffold, stripped of everything physical,
    /// carrying a silver hawk launched from where the bow was loosed.
    /// </summary>
    internal static class TalonHawk
    {
        /// <summary>
        /// The prefab name also serves as the body's surface and texture key in BuildLook.
        /// </summary>
        public const string Prefab = "OLY_TalonHawk";
        private const string Source = "bow_projectile";

        // ZDO
        internal static readonly int ZdoState = "oly_hawk_state".GetStableHashCode();
        /// <summary>
        /// Stable string hashes give the same ZDO keys on every client.
        /// </summary>
        internal static readonly int ZdoHits = "oly_hawk_hits".GetStableHashCode();

        // Phase machine, replicated through ZDO.
        internal const int Seek = 0;
        internal const int Dive = 1;
        internal const int Climb = 2;
        internal const int Fade = 3;

        /// <summary>
        /// Stays null until CreatePrefab finishes, so every early return leaves the hawk off.
        /// </summary>
        static GameObject s_prefab;

        /// <summary>The local player's hawk, if one is still alive.</summary>
        internal static OlyTalonHawk LocalAlive;

        /// <summary>
        /// Relies on Unity's bool conversion of the stored prefab.
        /// </summary>
        public static bool CanLaunch => s_prefab;

        public static void CreatePrefab()
        {
            // A second call does nothing once the prefab exists.
            if (s_prefab)
            {
                return;
            }
            var proto = PrefabManager.Instance.GetPrefab(Source);
            if (!proto)
            {
                Jotunn.Logger.LogWarning("Talon Bow: no " + Source
                    + "; the Spirit Hawk is off");
                return;
            }
            var go = PrefabManager.Instance.CreateClonedPrefab(Prefab, proto);
            if (!go)
            {
                return;
            }
            var netView = go.GetComponent<ZNetView>();
            if (!netView)
            {
                // A clone without a ZNetView cannot sync, so it is removed again and s_prefab
                // stays null.
                PrefabManager.Instance.DestroyPrefab(Prefab);
                Jotunn.Logger.LogWarning("Talon Bow: " + Source
                    + " has no ZNetView; the Spirit Hawk is off");
                return;
            }
            netView.m_persistent = false; // an ornament of the charge, not a world object
            // The arrow's own spawns, visuals and projectile logic go.
            var projectile = go.GetComponent<Projectile>();
            // Without the Projectile's own behaviour, the hawk does not spawn items, change
            // visuals or act on hits.
            if (projectile)
            {
                projectile.m_canChangeVisuals = false;
                projectile.m_respawnItemOnHit = false;
                projectile.m_spawnItem = null;
                projectile.m_spawnOnHit = null;
                projectile.m_randomSpawnOnHit?.Clear();
                projectile.m_visual = null;
                projectile.enabled = false;
            }
            var sync = go.GetComponent<ZSyncTransform>();
            if (!sync)
            {
                sync = go.AddComponent<ZSyncTransform>();
            }
            // Position and rotation are replicated; scale is left local.
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
            sync.m_syncScale = false;
            // No colliders and no rigidbodies.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                // DestroyImmediate removes the component at once, where Destroy would defer
                // removal to later in the frame.
                Object.DestroyImmediate(c);
            }
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(rb);
            }
            // Renderers and emitters on the clone itself are switched off.
            foreach (var r in go.GetComponents<Renderer>())
            {
                r.enabled = false;
            }
            foreach (var ps in go.GetComponents<ParticleSystem>())
            {
                var em = ps.emission;
                em.enabled = false;
            }
            // Every child object of the clone is removed at once.
            var doomed = new System.Collections.Generic.List<GameObject>();
            foreach (Transform child in go.transform)
            {
                doomed.Add(child.gameObject);
            }
            foreach (var child in doomed)
            {
                Object.DestroyImmediate(child);
            }

            // The hawk component and its look are added after stripping, so the pieces BuildLook
            // adds are the clone's only children.
            var hawk = go.AddComponent<OlyTalonHawk>();
            BuildLook(go, hawk);
            PrefabManager.Instance.AddPrefab(go);
            // Set last, so CanLaunch turns true only for a fully built prefab.
            s_prefab = go;
        }

        // Hinges are the root's local points where each wing meets the body.
        internal static readonly Vector3 HingeL = new Vector3(-0.045f, 0f, -0.015f);
        /// <summary>
        /// Mirrors HingeL across X.
        /// </summary>
        internal static readonly Vector3 HingeR = new Vector3(0.045f, 0f, -0.015f);

        // Wing tips, where the ribbons attach.
        internal static readonly Vector3 TipL = new Vector3(-0.7f, 0f, -0.066f);
        /// <summary>
        /// BuildLook places the ribbons at these points, mirrored across X.
        /// </summary>
        internal static readonly Vector3 TipR = new Vector3(0.7f, 0f, -0.066f);

        /// <summary>The hawk's look: body and wings on one glow contract, wing-tip
        /// ribbons and a hidden ring template. Imported meshes on the board's shared
        /// template (TalonFx) when present, otherwise stand-in meshes with solid
        /// materials.</summary>
        static void BuildLook(GameObject go, OlyTalonHawk hawk)
        {
            // Body, wings and ribbons go under this child, which is stored as hawk.m_visual; the
            // ring sits on the root instead.
            var visual = new GameObject("visual") { layer = go.layer }.transform;
            visual.SetParent(go.transform, false);
            hawk.m_visual = visual;
            Material[] mats;
            Mesh body, left, right;
            System.Collections.Generic.List<string> bodyNames;
            if (TalonFx.TryLoad("talon_hawk_body.obj", out body, out bodyNames)
                & TalonFx.TryLoad("talon_hawk_wing_l.obj", out left, out _)
                & TalonFx.TryLoad("talon_hawk_wing_r.obj", out right, out _))
            {
                // The glow colour is white × GlowAt(4) with alpha reset to 1, matching what
                // RefreshGlow paints.
                var g = Color.white * TalonFx.GlowAt(4);
                g.a = 1f;
                // Without a _Glow texture, emission is black and the materials are not tracked, so
                // the glow setting never reaches them.
                var glow = WeaponVisuals.HasTexture(Prefab + "_Glow") ? Prefab + "_Glow" : null;
                mats = TalonFx.Build(bodyNames, new System.Collections.Generic.Dictionary<string, SurfaceSpec>
                {
                    [Prefab] = new SurfaceSpec
                    {
                        Texture = Prefab, Metallic = 0f, Glossiness = 0.3f,
                        EmissionTexture = glow,
                        Emission = glow != null ? g : Color.black
                    }
                }, "_hawk");
                if (glow != null)
                {
                    TalonFx.TrackGlow(mats);
                }
            }
            else
            {
                Jotunn.Logger.LogInfo("talon_hawk_*.obj not found yet: the Spirit Hawk "
                    + "uses its stand-in shape");
                body = TalonFx.HawkBody();
                left = TalonFx.HawkWing(-1);
                right = TalonFx.HawkWing(1);
                // Body and both wings share this single solid material.
                mats = new[]
                {
                    TalonFx.Solid("TalonHawkStandIn", TalonFx.Blue, 1.8f)
                };
            }
            TalonFx.Child(visual, "body", body, mats, Vector3.zero, Quaternion.identity);
            // Wing transforms sit at the hinge points and are stored on the hawk.
            hawk.m_wingL = TalonFx.Child(visual, "wing_l", left, mats, HingeL,
                Quaternion.identity).transform;
            hawk.m_wingR = TalonFx.Child(visual, "wing_r", right, mats, HingeR,
                Quaternion.identity).transform;

            if (TalonFx.TryLoad("talon_arrow_trail.obj", out var trail, out var trailNames))
            {
                // One ribbon at each wing tip, hidden until shown.
                var g = Color.white * TalonFx.GlowAt(4);
                g.a = 1f;
                var glow = WeaponVisuals.HasTexture("OLY_TalonTrail_Glow")
                    ? "OLY_TalonTrail_Glow" : null;
                var ribbonMats = TalonFx.Build(trailNames,
                    new System.Collections.Generic.Dictionary<string, SurfaceSpec>
                    {
                        ["OLY_TalonTrail"] = new SurfaceSpec
                        {
                            Texture = "OLY_TalonTrail",
                            EmissionTexture = glow,
                            Emission = glow != null ? g : Color.black
                        }
                    }, "_hawk");
                if (glow != null)
                {
                    TalonFx.TrackGlow(ribbonMats);
                }
                hawk.m_ribbonL = TalonFx.Child(visual, "ribbon_l", trail,
                    ribbonMats, TipL, Quaternion.identity).transform;
                hawk.m_ribbonR = TalonFx.Child(visual, "ribbon_r", trail,
                    ribbonMats, TipR, Quaternion.identity).transform;
                // Both ribbons get the same scale: 0.6 across and 0.8 along Z.
                hawk.m_ribbonR.localScale = hawk.m_ribbonL.localScale =
                    new Vector3(0.6f, 0.6f, 0.8f);
                hawk.m_ribbonL.gameObject.SetActive(false);
                hawk.m_ribbonR.gameObject.SetActive(false);
            }

            // The mark: a ring on the root, kept inactive as a template.
            Mesh ringMesh;
            System.Collections.Generic.List<string> ringNames;
            if (TalonFx.TryLoad("talon_ring.obj", out ringMesh, out ringNames))
            {
                var g = Color.white * TalonFx.GlowAt(4);
                g.a = 1f;
                var glow = WeaponVisuals.HasTexture(
                    "OLY_TalonRing_Glow") ? "OLY_TalonRing_Glow" : null;
                mats = TalonFx.Build(ringNames, new System.Collections.Generic.Dictionary<string, SurfaceSpec>
                {
                    ["OLY_TalonRing"] = new SurfaceSpec
                    {
                        Texture = "OLY_TalonRing",
                        EmissionTexture = glow,
                        Emission = glow != null ? g : Color.black
                    }
                }, "_hawk");
                if (glow != null)
                {
                    TalonFx.TrackGlow(mats);
                }
            }
            else
            {
                ringMesh = TalonFx.Ring(1f, 0.03f, 48);
                mats = new[]
                {
                    TalonFx.Solid("TalonRingStandIn", TalonFx.BrightBlue, 2f)
                };
            }
            var ring = TalonFx.Child(go.transform, "ring", ringMesh, mats,
                Vector3.zero, Quaternion.identity);
            // Kept inactive and stored as m_ringTemplate, so it never renders as part of the hawk
            // itself.
            ring.SetActive(false);
            hawk.m_ringTemplate = ring;
        }

        /// <summary>
        /// Loose the hawk from where the arrow left the string, along the aim (or the
        /// player's facing when the aim is zero). False when it cannot be launched.
        /// </summary>
        public static bool Launch(Player p, ItemDrop.ItemData w, Vector3 pos, Vector3 aim)
        {
            // Returns false when the prefab was never built, when there is no player or when there
            // is no weapon.
            if (!s_prefab || !p || w == null)
            {
                return false;
            }
            // An aim whose squared length is 1e-6 or less, about 0.001 long, falls back to the
            // player's forward direction.
            aim = aim.sqrMagnitude > 1e-6f ? aim.normalized : p.transform.forward;
            var go = Object.Instantiate(s_prefab, pos, Quaternion.LookRotation(aim));
            var hawk = go.GetComponent<OlyTalonHawk>();
            if (!hawk)
            {
                // A copy without OlyTalonHawk is removed through ZNetScene, and the launch reports
                // false.
                ZNetScene.instance.Destroy(go);
                return false;
            }
            // Only a copy that has its hawk component goes on to Init, with the aim already
            // normalized.
            hawk.Init(p, w, aim);
            return true;
        }
    }
}
