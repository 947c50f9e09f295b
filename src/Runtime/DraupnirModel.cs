using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Draupnir Spear's model, built from its part files (head, upper,
    /// tassels, lower and ring) onto the cloned Fang Spear prefab: in the hand,
    /// on the back and as the thrown copy. Without the files the spear keeps
    /// the Fang Spear's look and works the same.
    /// </summary>
    internal static class DraupnirModel
    {
        internal const string HeadObj = "draupnir_head.obj";
        internal const string UpperObj = "draupnir_upper.obj";
        internal const string TailObj = "draupnir_tail.obj";
        internal const string LowerObj = "draupnir_lower.obj";
        internal const string RingObj = "draupnir_ring.obj";
        internal const string UpperSnapObj = "draupnir_upper_snap.obj";
        internal const string LowerSnapObj = "draupnir_lower_snap.obj";
        internal const string BandObj = "draupnir_wristband.obj";
        internal const string FingerObj = "draupnir_fingerring.obj";
        internal const string FingerBone = "RightHandIndex1";
        internal const string KHead = "drau_head";
        internal const string KUpper = "drau_upper";
        internal const string KTail = "drau_tail";
        internal const string KLower = "drau_lower";
        internal const string KRing = "drau_ring";
        internal const string KUpSnap = "drau_upsnap";
        internal const string KLowSnap = "drau_lowsnap";

        // group names the files carry
        internal const string BladeGroup = "OLY_Drau_Blade";
        internal const string ArmedMap = "OLY_Drau_Blade_Armed";
        internal const string RingsGroup = "OLY_Drau_Rings";

        // the spear's controls in model space
        internal static Vector3 RingPoint;
        internal static Vector3 HeadBase;
        internal static Vector3 Tip;
        internal static Vector3 Hinge;
        internal static Vector3 Butt;

        private static readonly Color PaleGold = new Color(1f, 0.86f, 0.55f, 1f);
        private static Part s_head;
        private static Part s_upper;
        private static Part s_tail;
        private static Part s_lower;
        private static Part s_ring;
        private static Part s_upSnap;
        private static Part s_lowSnap;   // (optional)
        private static Mesh s_band;            // the wrist band, if its file ships
        private static Material[] s_bandMats;
        private static Material s_template;        // the Fang Spear's blade material
        private static Quaternion s_meshRot = Quaternion.identity; // the Fang Spear's own rotation
        private static Vector3 s_grip;             // the Fang Spear child's own rest position
        private static ShadowSource s_shadow;

        /// <summary>The finger ring file ships; without it the wrist band file is used.</summary>
        internal static bool FingerRing { get; private set; }

        /// <summary>The disc model is in play and its poses are measured.</summary>
        internal static bool HasModel { get; private set; }

        /// <summary>
        /// The visual's hand pivot. Null until Build has run.
        /// </summary>
        internal static Transform HandPivot { get; private set; }

        /// <summary>
        /// Builds the spear into the cloned SpearWolfFang prefab, in the hand
        /// and on the back. Returns false when nothing was built so the caller
        /// keeps the Fang Spear's own look.
        /// </summary>
        internal static bool Build(GameObject prefab)
        {
            HasModel = false;
            Transform attach = prefab ? prefab.transform.Find("attach") : null;
            Transform child = prefab ? WeaponVisuals.MeshChildOf(prefab, new ModelSpec()) : null;
            MeshRenderer vanilla = child ? child.GetComponent<MeshRenderer>() : null;
            MeshFilter vanillaFilter = child ? child.GetComponent<MeshFilter>() : null;
            if (!attach || !vanilla || !vanillaFilter || !vanillaFilter.sharedMesh)
            {
                Jotunn.Logger.LogWarning("Draupnir Spear: no mesh under 'attach' on SpearWolfFang; it keeps the Fang Spear's look");
                return false;
            }
            s_template = vanilla.sharedMaterial;
            s_shadow = new ShadowSource
            {
                Cast = vanilla.shadowCastingMode,
                Receive = vanilla.receiveShadows,
                Layer = child.gameObject.layer
            };

            s_head = Load(HeadObj, KHead);
            s_upper = Load(UpperObj, KUpper);
            s_tail = Load(TailObj, KTail);
            s_lower = Load(LowerObj, KLower);
            s_ring = Load(RingObj, KRing);
            if (s_head == null || s_upper == null || s_tail == null
                || s_lower == null || s_ring == null)
            {
                Jotunn.Logger.LogInfo("Draupnir Spear: its model files (art/out/draupnir_spear) are not here yet: it keeps " +
                    "the Fang Spear's look in the hand, on the back and when thrown (it works the same)");
                return false;
            }
            s_upSnap = Load(UpperSnapObj, KUpSnap);
            s_lowSnap = Load(LowerSnapObj, KLowSnap);
            Measure();
            MeasureVanilla(attach, child, out s_meshRot, out s_grip);

            if (!WeaponVisuals.Apply(prefab, Spec())) return false;
            HandPivot = child;

            // looks: every part's per-group materials through the quality pass,
            // the ring's from its own key at level one
            foreach (Part p in new[] { s_head, s_upper, s_tail, s_lower, s_upSnap, s_lowSnap })
                if (p != null) p.Mats = QualityLooks.Build(p.Key, s_template, p.Names, Surfaces)[0];
            s_ring.Mats = QualityLooks.Get(KRing, 1);

            PartSet set = AddParts(child);

            // any other mesh the Fang Spear carries under 'attach' is hidden
            foreach (Renderer rnd in attach.GetComponentsInChildren<Renderer>(true))
            {
                if (!(rnd is MeshRenderer) && !(rnd is SkinnedMeshRenderer)) continue;
                if (rnd.transform == child) continue;
                if (rnd.name.StartsWith("OLY_drau")) continue;
                rnd.enabled = false;
                Jotunn.Logger.LogInfo("Draupnir Spear: hid the Fang Spear's extra mesh '" + rnd.name + "'");
            }

            OlyDraupnirForm form = attach.gameObject.AddComponent<OlyDraupnirForm>();
            form.m_back = false;
            form.Set(child, set, null, vanilla);

            BuildBack(prefab, attach);
            FitBox(prefab, child);
            FitTrail(prefab, child);
            LODGroup lodGroup = prefab.GetComponent<LODGroup>();
            if (lodGroup) lodGroup.RecalculateBounds();

            HasModel = true;
            Jotunn.Logger.LogInfo(string.Format("Draupnir Spear: model built ({0:0.00} m, ring at {1:0.00} m, ",
                Tip.y - Butt.y, RingPoint.y) +
                "snap halves " + (s_upSnap != null && s_lowSnap != null ? "yes" : "no") +
                ", wrist band " + (s_band ? "yes" : "no") + ")");
            return true;
        }

        /// <summary>
        /// Where the spear sits: the Fang Spear's own measured rotation and
        /// grip, plus the configured offset, rotation and scale.
        /// </summary>
        internal static ModelSpec Spec()
        {
            return new ModelSpec
            {
                Obj = RingObj,
                MeshChild = null,
                MeshRotation = s_meshRot,
                Offset = s_grip + (OlympianArsenal.Weapons.Draupnir.ModelOffset != null
                    ? OlympianArsenal.Weapons.Draupnir.ModelOffset.Value : Vector3.zero),
                Euler = OlympianArsenal.Weapons.Draupnir.ModelEuler != null
                    ? OlympianArsenal.Weapons.Draupnir.ModelEuler.Value : Vector3.zero,
                Scale = OlympianArsenal.Weapons.Draupnir.ModelScale != null
                    ? OlympianArsenal.Weapons.Draupnir.ModelScale.Value : 1f,
                TrailBase = 0.2f,
                TrailTip = 1.5f,
                GlowLight = Color.clear,
                Surfaces = Surfaces(1),
                LookKey = KRing,
                SurfacesFor = Surfaces
            };
        }

        /// <summary>
        /// The per-level surface table: every group's own Q2+ files where they
        /// ship, and the blade's and rings' emission maps lit in PaleGold,
        /// scaled by the quality level and the glow setting.
        /// </summary>
        internal static Dictionary<string, SurfaceSpec> Surfaces(int q)
        {
            q = Quality.Clamp(q);
            float glow = QualityLooks.K(q) * (OlympianArsenal.Weapons.Draupnir.SpearGlow != null
                ? Mathf.Max(0f, OlympianArsenal.Weapons.Draupnir.SpearGlow.Value) : 1f);
            Color pale = new Color(PaleGold.r * glow, PaleGold.g * glow, PaleGold.b * glow, 1f);
            string bladeGlow = q >= 3 ? LevelFile(BladeGroup + "_Glow", q, 3, false) : null;
            string ringsGlow = LevelFile(RingsGroup + "_Glow", q, 2, true);
            return new Dictionary<string, SurfaceSpec>
            {
                [BladeGroup] = new SurfaceSpec { Texture = LevelFile(BladeGroup, q, 2, false) ?? BladeGroup,
                    Metallic = 0.75f, Glossiness = 0.5f,
                    EmissionTexture = bladeGlow, Emission = bladeGlow != null && glow > 0f ? pale : Color.black },
                ["OLY_Drau_Gem"] = new SurfaceSpec { Texture = "OLY_Drau_Gem", Metallic = 0.2f, Glossiness = 0.7f },
                ["OLY_Drau_Socket"] = new SurfaceSpec { Texture = LevelFile("OLY_Drau_Socket", q, 2, false) ?? "OLY_Drau_Socket", Metallic = 0.75f, Glossiness = 0.45f },
                [RingsGroup] = new SurfaceSpec { Texture = LevelFile(RingsGroup, q, 2, false) ?? RingsGroup,
                    Metallic = 0.8f, Glossiness = 0.5f,
                    EmissionTexture = ringsGlow, Emission = ringsGlow != null && glow > 0f ? pale : Color.black },
                ["OLY_Drau_Metal"] = new SurfaceSpec { Texture = LevelFile("OLY_Drau_Metal", q, 2, false) ?? "OLY_Drau_Metal", Metallic = 0.7f, Glossiness = 0.4f },
                ["OLY_Drau_Cloth"] = new SurfaceSpec { Texture = LevelFile("OLY_Drau_Cloth", q, 2, false) ?? "OLY_Drau_Cloth", Metallic = 0f, Glossiness = 0.1f },
                ["OLY_Drau_Grip"] = new SurfaceSpec { Texture = LevelFile("OLY_Drau_Grip", q, 2, false) ?? "OLY_Drau_Grip", Metallic = 0.1f, Glossiness = 0.2f },
                ["OLY_Drau_Butt"] = new SurfaceSpec { Texture = LevelFile("OLY_Drau_Butt", q, 2, false) ?? "OLY_Drau_Butt", Metallic = 0.8f, Glossiness = 0.45f },
                ["OLY_Drau_Ring"] = new SurfaceSpec { Texture = "OLY_Drau_Ring", Metallic = 0.85f, Glossiness = 0.55f },
                ["OLY_Drau_WristBand"] = new SurfaceSpec { Texture = "OLY_Drau_WristBand", Metallic = 0.85f, Glossiness = 0.5f },
                ["OLY_Drau_FingerRing"] = new SurfaceSpec { Texture = "OLY_Drau_FingerRing", Metallic = 0.85f, Glossiness = 0.45f }
            };
        }

        /// <summary>Level file name for a stem: QN at most, best set below it, the plain name as the last word.</summary>
        private static string LevelFile(string stem, int q, int from, bool needBase)
        {
            for (int l = Quality.Clamp(q); l >= Mathf.Max(2, from); l--)
                if (WeaponVisuals.HasTexture(stem + "_Q" + l)) return stem + "_Q" + l;
            if (from > 2) return null;
            return needBase && !WeaponVisuals.HasTexture(stem) ? null : stem;
        }

        /// <summary>
        /// The rings group's emission map at the asked level when the quality
        /// pass is on, at level one when it is off.
        /// </summary>
        internal static Texture RingsGlowMap(int q)
        {
            string s = LevelFile(RingsGroup + "_Glow", QualityLooks.Enabled ? q : 1, 2, true);
            return s != null ? WeaponVisuals.GetTexture(s) : null;
        }

        /// <summary>
        /// Drops every spear key's cached per-group materials so they are
        /// rebuilt.
        /// </summary>
        internal static void RefreshLooks()
        {
            foreach (string key in new[] { KHead, KUpper, KTail, KLower, KRing, KUpSnap, KLowSnap })
                QualityLooks.Refresh(key);
        }

        // ---------------------------------------------------------------- parts

        private sealed class Part
        {
            public string Obj;
            public string Key;
            public Mesh Mesh;
            public List<string> Names;
            public Material[] Mats;   // the standard look, shared by every spear
        }

        private struct ShadowSource
        {
            public UnityEngine.Rendering.ShadowCastingMode Cast;
            public bool Receive;
            public int Layer;
        }

        private static Part Load(string obj, string key)
        {
            if (WeaponVisuals.FindAsset("Models", obj) == null) return null;
            Mesh mesh; List<string> names;
            if (!WeaponVisuals.LoadModel(obj, out mesh, out names) || !mesh) return null;
            return new Part { Obj = obj, Key = key, Mesh = mesh, Names = names };
        }

        /// <summary>
        /// The controls in model space: the ring's centre, the head's base and
        /// tip, the tassel hinge and the butt, found on the shipped meshes.
        /// </summary>
        private static void Measure()
        {
            Bounds b = s_head.Mesh.bounds;
            Bounds u = s_tail.Mesh.bounds;
            Bounds l = s_lower.Mesh.bounds;
            RingPoint = s_ring.Mesh.bounds.center;
            HeadBase = new Vector3(0f, b.min.y, 0f);
            Tip = new Vector3(0f, b.max.y, 0f);
            Hinge = new Vector3(0f, u.max.y, 0f);
            Butt = new Vector3(0f, l.min.y, 0f);
        }

        /// <summary>
        /// The Fang Spear child's shaft in the attach frame: a rotation that
        /// stands the model along it and the grip point on it, in the child's
        /// parent frame. Keeps the child's own pose when it cannot be measured.
        /// </summary>
        private static void MeasureVanilla(Transform attach, Transform child, out Quaternion rot, out Vector3 grip)
        {
            rot = child.localRotation;
            grip = child.localPosition;
            try
            {
                Bounds b = child.GetComponent<MeshFilter>().sharedMesh.bounds;
                Vector3 size = Vector3.Scale(b.size, child.localScale);
                Vector3 axis = size.x >= size.y && size.x >= size.z ? Vector3.right
                             : size.y >= size.z ? Vector3.up : Vector3.forward;
                Vector3 half = Vector3.Scale(b.extents, axis);
                Transform parent = child.parent ? child.parent : attach;
                Vector3 p = attach.InverseTransformPoint(child.TransformPoint(b.center - half));
                Vector3 q = attach.InverseTransformPoint(child.TransformPoint(b.center + half));
                Vector3 tip = q.sqrMagnitude <= p.sqrMagnitude ? q : p;
                Vector3 butt = tip == q ? p : q;
                Vector3 dir = tip - butt;
                if (dir.sqrMagnitude < 0.0001f) return;
                dir.Normalize();
                Vector3 near = butt + dir * Vector3.Dot(-butt, dir);   // the grip, on the shaft
                Vector3 shaftDir = parent.InverseTransformDirection(attach.TransformDirection(dir)).normalized;
                rot = Quaternion.FromToRotation(Vector3.up, shaftDir);
                grip = parent.InverseTransformPoint(attach.TransformPoint(near));
                Jotunn.Logger.LogInfo(string.Format("Draupnir Spear: the Fang Spear's shaft in the hand runs along {0} (attach frame, grip to head), ",
                    dir) + string.Format("grip at {0}, head end {1}, butt end {2}", near, tip, butt));
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("Draupnir Spear: could not measure the Fang Spear's pose (" + e.Message + "); using its own");
            }
        }

        // ---------------------------------------------------------- the hierarchy

        internal sealed class PartSet
        {
            public MeshRenderer Head;
            public MeshRenderer Upper;
            public MeshRenderer Tail;
            public MeshRenderer Lower;
            public Transform Hinge;
        }

        /// <summary>
        /// Builds the head/upper/tassels/lower renderers under one pivot, the
        /// tassels hanging from a hinge at the tassel hinge point that the
        /// banner keeps pointing down.
        /// </summary>
        private static PartSet AddParts(Transform pivot)
        {
            PartSet set = new PartSet
            {
                Head = AddRenderer(pivot, "OLY_drau_head", s_head),
                Upper = AddRenderer(pivot, "OLY_drau_upper", s_upper)
            };
            GameObject hinge = new GameObject("OLY_drau_hinge") { layer = s_shadow.Layer };
            hinge.transform.SetParent(pivot, false);
            hinge.transform.localPosition = Hinge;
            set.Hinge = hinge.transform;

            set.Tail = AddRenderer(hinge.transform, "OLY_drau_tail", s_tail);
            set.Tail.transform.localPosition = -Hinge;        // back to the model's own origin
            set.Lower = AddRenderer(pivot, "OLY_drau_lower", s_lower);

            OlyDraupnirBanner banner = hinge.AddComponent<OlyDraupnirBanner>();
            banner.m_maxAngle = 150f;
            return set;
        }

        private static MeshRenderer AddRenderer(Transform parent, string name, Part part)
        {
            GameObject go = new GameObject(name) { layer = s_shadow.Layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = s_shadow.Cast;
            mr.receiveShadows = s_shadow.Receive;
            // the shared look, swapped per quality level by QualityLooks
            mr.sharedMaterials = part.Mats ?? QualityLooks.Get(part.Key, 1);
            QualityLooks.Attach(go.transform, part.Key, new Renderer[] { mr }, null, null, null, 0);
            return mr;
        }

        // ------------------------------------------------------------------ back

        /// <summary>
        /// The spear on the back: a new "attach_back" holding the ring and the
        /// parts at the hand pivot's pose (or the vanilla back mesh's measured
        /// one), plus the finger ring or wrist band when its file ships. The
        /// vanilla back children are destroyed.
        /// </summary>
        private static void BuildBack(GameObject prefab, Transform attach)
        {
            GameObject anchor = null;
            try
            {
                anchor = new GameObject("attach_back") { layer = attach.gameObject.layer };
                anchor.SetActive(false);
                // one child carrying the whole set's pose, at the hand pivot's rest pose
                GameObject pivotGo = new GameObject("OLY_drau_back") { layer = s_shadow.Layer };
                pivotGo.transform.SetParent(anchor.transform, false);
                Transform pivot = pivotGo.transform;
                pivot.localPosition = HandPivot.localPosition;
                pivot.localRotation = HandPivot.localRotation;
                pivot.localScale = HandPivot.localScale;

                // the vanilla back mesh's pose, measured like Build's
                Transform wandChild = prefab.transform.Find("attach_back");
                Transform vanilla = wandChild ? FirstMesh(wandChild) : null;
                if (vanilla)
                {
                    Quaternion rot; Vector3 grip;
                    MeasureVanilla(wandChild, vanilla, out rot, out grip);
                    pivot.localRotation = rot;
                    pivot.localPosition = grip;
                }

                pivotGo.AddComponent<MeshFilter>().sharedMesh = s_ring.Mesh;
                MeshRenderer ring = pivotGo.AddComponent<MeshRenderer>();
                ring.shadowCastingMode = s_shadow.Cast;
                ring.receiveShadows = s_shadow.Receive;
                ring.sharedMaterials = s_ring.Mats;
                PartSet set = AddParts(pivot);

                // the ring's per-quality look on the back slot too
                QualityLooks.Attach(anchor.transform, KRing, new Renderer[] { ring },
                    null, null, null, 0);

                MeshRenderer band = null;
                FingerRing = WeaponVisuals.FindAsset("Models", FingerObj) != null;
                string copyObj = FingerRing ? FingerObj : BandObj;
                Mesh bn; List<string> bnNames;
                if (WeaponVisuals.FindAsset("Models", copyObj) != null
                    && WeaponVisuals.LoadModel(copyObj, out bn, out bnNames) && bn)
                {
                    s_band = bn;
                    s_bandMats = WeaponVisuals.BuildMaterials(s_template, bnNames, Surfaces(1), "_band");
                    GameObject bandGo = new GameObject("OLY_drau_band") { layer = s_shadow.Layer };
                    bandGo.transform.SetParent(anchor.transform, false);
                    bandGo.AddComponent<MeshFilter>().sharedMesh = bn;
                    band = bandGo.AddComponent<MeshRenderer>();
                    band.shadowCastingMode = s_shadow.Cast;
                    band.receiveShadows = s_shadow.Receive;
                    band.sharedMaterials = s_bandMats;
                    band.enabled = false;   // the form's call
                }
                else
                {
                    FingerRing = false;
                    Jotunn.Logger.LogInfo("Draupnir Spear: " + copyObj + " not found: nothing shows when the spear is put away");
                }

                anchor.transform.SetParent(prefab.transform, false);
                anchor.transform.SetAsFirstSibling();
                OlyDraupnirForm bf = anchor.AddComponent<OlyDraupnirForm>();
                bf.m_back = true;
                bf.Set(pivot, set, band, ring);

                // the vanilla back child and any other of that name go
                if (wandChild) Object.DestroyImmediate(wandChild.gameObject);
                for (int i = prefab.transform.childCount - 1; i >= 0; i--)
                {
                    Transform t = prefab.transform.GetChild(i);
                    if (t != anchor.transform && t.name == "attach_back") Object.DestroyImmediate(t.gameObject);
                }
            }
            catch (System.Exception e)
            {
                if (anchor) Object.DestroyImmediate(anchor);
                Jotunn.Logger.LogWarning("Draupnir Spear: its back copy failed (" + e.Message +
                    "); put away it shows as the game shows it");
            }
        }

        /// <summary>The first child under a transform that holds a mesh and a MeshRenderer.</summary>
        private static Transform FirstMesh(Transform under)
        {
            foreach (MeshFilter f in under.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh && f.GetComponent<MeshRenderer>())
                    return f.transform;
            return null;
        }

        /// <summary>
        /// Fits the prefab's box collider to the bounds of every mesh under
        /// the pivot.
        /// </summary>
        private static void FitBox(GameObject prefab, Transform pivot)
        {
            BoxCollider box = prefab.GetComponentInChildren<BoxCollider>(true);
            if (!box) return;
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            foreach (MeshFilter mf in pivot.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                Bounds m = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)     // all corners: the mesh may be off-axis
                {
                    Vector3 c = new Vector3((i & 1) == 0 ? m.min.x : m.max.x,
                                            (i & 2) == 0 ? m.min.y : m.max.y,
                                            (i & 4) == 0 ? m.min.z : m.max.z);
                    Vector3 mine = box.transform.InverseTransformPoint(mf.transform.TransformPoint(c));
                    min = Vector3.Min(min, mine); max = Vector3.Max(max, mine);
                }
            }
            if (min.x > max.x) return;
            box.center = (min + max) * 0.5f;
            box.size = Vector3.Max(max - min, Vector3.one * 0.03f);
        }

        /// <summary>
        /// Stretches the trail over the blade: its base at the head's base
        /// point and its tip at the spear's tip.
        /// </summary>
        private static void FitTrail(GameObject prefab, Transform pivot)
        {
            Transform trail = prefab.transform.Find("attach/equiped/trail");
            if (!trail) return;
            Transform b = trail.Find("base");
            Transform t = trail.Find("tip");
            if (b) b.position = pivot.TransformPoint(HeadBase);
            if (t) t.position = pivot.TransformPoint(Tip);
        }

        // --------------------------------------------------------- the thrown copy

        /// <summary>
        /// The spear's model for a thrown copy, nose-forward with the tip at
        /// the copy's origin, and the renderers, keys and lower-ring data the
        /// DraupnirSpear needs. Returns false with nothing built when the
        /// model is not in play.
        /// </summary>
        internal static bool BuildCopy(GameObject go, DraupnirSpear ds, string modelName)
        {
            if (!HasModel) return false;
            GameObject pivot = new GameObject(modelName) { layer = go.layer };
            pivot.transform.SetParent(go.transform, false);
            pivot.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            pivot.transform.localPosition = -(pivot.transform.localRotation * Tip);  // the tip at the copy's origin

            MeshRenderer head = AddCopyRenderer(pivot.transform, "OLY_drau_head", s_head, go.layer);
            MeshRenderer upper = AddCopyRenderer(pivot.transform, "OLY_drau_upper", s_upper, go.layer);
            GameObject hingeGo = new GameObject("OLY_drau_hinge") { layer = go.layer };
            hingeGo.transform.SetParent(pivot.transform, false);
            hingeGo.transform.localPosition = Hinge;
            MeshRenderer tail = AddCopyRenderer(hingeGo.transform, "OLY_drau_tail", s_tail, go.layer);
            tail.transform.localPosition = -Hinge;
            MeshRenderer lower = AddCopyRenderer(pivot.transform, "OLY_drau_lower", s_lower, go.layer);
            MeshRenderer half = null;
            if (s_upSnap != null)
            {
                half = AddCopyRenderer(pivot.transform, "OLY_drau_upper_snap", s_upSnap, go.layer);
                half.enabled = false;
            }

            ds.m_model = pivot.transform;
            ds.m_flight = new Renderer[] { head, upper, tail, lower };
            // planted: the upper snap half where its file ships, else the upper
            ds.m_planted = new Renderer[] { head, half ? half : upper, tail };
            ds.m_pulse = new Renderer[] { head };
            ds.m_pulseSlot = s_head.Names.IndexOf(BladeGroup);
            // the armed map, or white
            ds.m_pulseMap = WeaponVisuals.HasTexture(ArmedMap) ? WeaponVisuals.GetTexture(ArmedMap) : Texture2D.whiteTexture;
            ds.m_pulseSlot2 = s_head.Names.IndexOf(RingsGroup);
            List<string> parKeys = new List<string> { KHead, KUpper, KTail, KLower };
            List<Renderer> parts = new List<Renderer> { head, upper, tail, lower };
            if (half) { parKeys.Add(KUpSnap); parts.Add(half); }
            ds.m_partKeys = parKeys.ToArray();
            ds.m_partRenderers = parts.ToArray();
            Part ls = s_lowSnap ?? s_lower;
            ds.m_lowerMesh = ls.Mesh;
            ds.m_lowerMats = ls.Mats ?? QualityLooks.Get(ls.Key, 1);
            ds.m_lowerKey = ls.Key;
            ds.m_lowerPos = pivot.transform.localPosition;
            ds.m_lowerRot = pivot.transform.localRotation;
            ds.m_lowerScale = Vector3.one;
            ds.m_radius = 0.08f;
            ds.m_length = Mathf.Max(0.30f, Tip.y - Butt.y);   // whole spear
            return true;
        }

        private static MeshRenderer AddCopyRenderer(Transform parent, string name, Part part, int layer)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = s_shadow.Cast;
            mr.receiveShadows = s_shadow.Receive;
            mr.sharedMaterials = part.Mats ?? QualityLooks.Get(part.Key, 1);
            return mr;
        }
    }

    /// <summary>
    /// Keeps the tassels hanging: turns the hinge toward world down, capped
    /// at m_maxAngle, easing toward it over time.
    /// </summary>
    public class OlyDraupnirBanner : MonoBehaviour
    {
        public float m_maxAngle = 150f;   // the largest correction, in degrees
        public float m_follow = 8f;     // per second toward the target

        private Quaternion _cur = Quaternion.identity;
        private bool _init;

        private void OnEnable() { _init = false; }

        private void LateUpdate()
        {
            Transform p = transform.parent;
            if (!p) return;
            Vector3 worldDown = p.TransformDirection(Vector3.down);
            // the world-space correction from local space's own downward to the
            // world's, capped at m_maxAngle, then expressed in local space
            // through the parent's frame
            Quaternion want;
            if (worldDown.sqrMagnitude < 1e-8f) return;
            else
            {
                Quaternion corr = Quaternion.FromToRotation(worldDown.normalized, Vector3.down);
                corr.ToAngleAxis(out float angle, out Vector3 axis);
                if (angle > m_maxAngle && axis.sqrMagnitude > 1e-6f)
                    corr = Quaternion.AngleAxis(m_maxAngle, axis);
                want = Quaternion.Inverse(p.rotation) * corr * p.rotation;
            }
            if (!_init)
            {
                _cur = want; _init = true;
            }
            else
            {
                _cur = Quaternion.Slerp(_cur, want, 1f - Mathf.Exp(-m_follow * Time.deltaTime));
            }
            transform.localRotation = _cur;
        }
    }
}
