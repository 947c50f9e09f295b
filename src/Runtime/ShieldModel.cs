/*
 * Builds a folding version of the guardian shield on a given prefab, once per run. It loads a
 * part-grouped OBJ and checks its material groups against the plain model's renderer. It then
 * drops the grip group, optionally grows the open shape, and bakes a folded mesh plus a skinned
 * mesh with one bone per spec group. All new objects are assembled under an inactive holder and
 * only then moved under the mesh child and a new "attach_back" object, with OlyShieldFold
 * components wired to their renderers. Spec, Bones and the back transforms are static state later
 * read by the timing properties, ApplyBack and RefreshBack; a failure after the prefab is touched
 * restores the plain mesh and renderer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The guardian shield's folding model: a folded mesh, a skinned moving copy and a back copy,
    // built once over the plain model. On any failure the plain model is put back.
    internal static class ShieldModel
    {
        const string ObjFile  = "guardian_shield.obj";
        const string BronzeGroup = "OLY_GuardianBronze"; // material slot that flashes on parry
        const string GripGroup = "fold_grip";            // left off the open mesh
        /// <summary>
        /// Bounds.Expand grows the size by the given amount, so a skin box 2 units wide becomes 2.2
        /// units wide.
        /// </summary>
        const float BoundsPad = 0.1f;                    // skin bounds grown by this share of their size
        internal static bool HasFold { get; private set; }     // the fold was built
        internal static FoldSpec Spec { get; private set; }    // the spec
        internal static FoldGroup[] Bones { get; private set; } // one group per bone, the fixed one first
        /// <summary>
        /// The spec time is divided by Speed, then clamped; for example 0.065 s at speed 2 gives
        /// 0.0325 s, and with no spec the 0.065 s fallback is used.
        /// </summary>
        internal static float OpenSeconds =>
            Mathf.Clamp((Spec != null ? Spec.OpenSeconds : 0.065f) / Speed, 0.02f, 0.10f);
        /// <summary>
        /// Same scheme with a tighter range: 0.25 s at speed 0.65 gives about 0.385 s, which is
        /// clamped to 0.25 s, while speed 3 gives about 0.083 s.
        /// </summary>
        internal static float FoldSeconds =>
            Mathf.Clamp((Spec != null ? Spec.FoldSeconds : 0.25f) / Speed, 0.05f, 0.25f);
        /// <summary>
        /// A missing config entry means speed 1; otherwise the configured value is held to the
        /// range 0.65 to 3.
        /// </summary>
        static float Speed => Weapons.GuardianShield.FoldSpeed == null ? 1f
            : Mathf.Clamp(Weapons.GuardianShield.FoldSpeed.Value, 0.65f, 3f);

        // The back copy's pivot and model.
        static Transform s_backPivot;
        static Transform s_backModel;

        // built once
        static bool s_built;
        static bool s_hooked;

        /// <summary>
        /// Returns true only when the fold was fully put in place; every early return and every
        /// exception leaves HasFold false, and the finally block then frees whatever meshes were
        /// made.
        /// </summary>
        internal static bool Build(GameObject prefab, Transform meshChild, List<string> materialNames)
        {
            if (s_built)
            {
                Jotunn.Logger.LogWarning("Guardian Shield fold: already built; left as it is");
                return HasFold;
            }
            // Set before anything can fail, so a failed attempt is never retried and a second call
            // only reports the first result.
            s_built = true;
            GameObject build = null;
            GameObject back = null;
            GameObject foldedGo = null;
            GameObject bonesGo = null;
            GameObject skinGo = null;
            OlyShieldFold handFold = null;
            MeshRenderer openRenderer = null;
            Mesh folded = null;
            Mesh skinMesh = null;
            Mesh open = null;
            Mesh original = null;
            MeshFilter filter = null;
            FoldModel model = null;
            // Becomes true just before the first change to the prefab; the catch rolls the prefab
            // back only when this is set.
            bool committed = false;
            try
            {
                string why = null;
                Transform attach = prefab ? prefab.transform.Find("attach") : null;
                MeshFilter meshFilter = meshChild ? meshChild.GetComponent<MeshFilter>() : null;
                openRenderer = meshChild ? meshChild.GetComponent<MeshRenderer>() : null;
                // The checks form an else-if chain, so only the first failing one sets why, and
                // the OBJ is loaded only when all of them pass.
                if (!prefab || !attach)
                {
                    why = "the shield has no 'attach'";
                }
                else if (!meshChild || !meshChild.IsChildOf(attach) || meshChild == attach)
                {
                    why = "the model's mesh is not under 'attach'";
                }
                else if (!meshFilter || !meshFilter.sharedMesh || !openRenderer)
                {
                    why = "the model's mesh has no renderer";
                }
                else if (materialNames == null || materialNames.Count == 0)
                {
                    why = "the model has no material groups";
                }
                else if (openRenderer.sharedMaterials.Length != materialNames.Count)
                {
                    why = string.Format("the model's renderer has {0} materials, the model {1}",
                        openRenderer.sharedMaterials.Length, materialNames.Count);
                }
                if (why == null)
                {
                    // The loader's out message feeds the same why check, so a load failure takes
                    // the same not-available path.
                    FoldObj.TryLoad(WeaponVisuals.FindAsset("Models", ObjFile), out model, out why);
                }
                // Names must match one for one, in order and with ordinal, case-sensitive
                // comparison, because Unity draws submesh i with material i.
                if (why == null && !SameList(model.Materials, materialNames))
                {
                    why = "the parts' materials differ from the plain model's (" +
                        string.Join(", ", model.Materials.ToArray()) + ")";
                }
                // This return still runs the finally block; since skinMesh is null at this point,
                // the loaded model.Mesh is destroyed there.
                if (why != null)
                {
                    NotAvailable(why);
                    return false;
                }

                // Only triangles are removed; the group name stays in GroupNames, so its index
                // still gets a groupBone entry below.
                int grip = model.GroupNames.IndexOf(GripGroup);
                if (grip >= 0) { DropGroup(model, grip); }
                GrowOpen(model, Weapons.GuardianShield.OpenSize);
                // The open copy is taken after GrowOpen, so it carries the grown vertices;
                // DontUnloadUnusedAsset keeps unused-asset sweeps from unloading it.
                open = UnityEngine.Object.Instantiate(model.Mesh);
                open.name = "OLY_guardian_shield_open";
                open.RecalculateTangents();
                open.hideFlags = HideFlags.DontUnloadUnusedAsset;
                filter = meshFilter;

                // bone order: the fixed group first, then the rest as listed
                FoldSpec spec = model.Spec;
                List<FoldGroup> order = new List<FoldGroup>(spec.Groups.Count);
                // If no group is fixed, root is null and the name lookup below throws, which the
                // catch turns into a failed build; if several are fixed, only the first becomes
                // bone 0.
                FoldGroup root = spec.Groups.Find(g => g.Fixed);
                order.Add(root);
                foreach (FoldGroup group in spec.Groups)
                {
                    if (!ReferenceEquals(group, root)) { order.Add(group); }
                }
                FoldGroup[] bones = order.ToArray();
                // Maps each OBJ group index to a bone index, or -1 when no spec group has that
                // name; for groups [fold_grip, plate, rim] with plate fixed, bones are [plate,
                // rim] and the map is [-1, 0, 1].
                int[] groupBone = new int[model.GroupNames.Count];
                for (int g = 0; g < groupBone.Length; g++)
                {
                    groupBone[g] = -1;
                    for (int b = 0; b < bones.Length; b++)
                    {
                        if (bones[b].Name == model.GroupNames[g]) { groupBone[g] = b; break; }
                    }
                }

                folded = FoldObj.Bake(model, groupBone, bones, 1f);
                // The box starts from the grown open mesh and takes in the folded mesh. Because
                // updateWhenOffscreen is off, the skinned renderer's fixed localBounds must cover
                // both poses.
                Bounds bounds = model.Mesh.bounds;
                skinMesh = FoldObj.SkinMesh(model, groupBone, bones.Length);
                bounds.Encapsulate(folded.bounds);
                bounds.Expand(bounds.size * BoundsPad);
                int layer = meshChild.gameObject.layer;
                Material[] materials = openRenderer.sharedMaterials;

                // everything is built inactive first and moved into place only at the end
                build = new GameObject("OLY_fold_build");
                build.SetActive(false);
                foldedGo = Child("OLY_fold_folded", build.transform, layer);
                foldedGo.AddComponent<MeshFilter>().sharedMesh = folded;
                MeshRenderer foldedRenderer = foldedGo.AddComponent<MeshRenderer>();
                CopySettings(openRenderer, foldedRenderer);
                foldedRenderer.sharedMaterials = materials;
                foldedRenderer.enabled = true;

                bonesGo = Child("OLY_fold_bones", build.transform, layer);
                Transform[] boneTransforms = new Transform[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                {
                    boneTransforms[b] = Child(bones[b].Name, bonesGo.transform, layer).transform;
                }
                skinGo = Child("OLY_fold_skin", build.transform, layer);
                SkinnedMeshRenderer skin = skinGo.AddComponent<SkinnedMeshRenderer>();
                CopySettings(openRenderer, skin);
                skin.sharedMesh = skinMesh;
                skin.sharedMaterials = materials;
                skin.bones = boneTransforms;
                skin.rootBone = boneTransforms[0];
                // One bone per vertex, matching the mapping in which each vertex belongs to a
                // single group.
                skin.quality = SkinQuality.Bone1;
                skin.updateWhenOffscreen = false;
                skin.localBounds = bounds;
                // The moving copy starts hidden while the folded renderer is shown.
                skin.enabled = false;

                // The back holder takes attach's layer, while its children use the mesh child's
                // layer.
                back = new GameObject("attach_back") { layer = attach.gameObject.layer };
                back.SetActive(false);
                GameObject backPivot = Child("OLY_back", back.transform, layer);
                GameObject backModel = Child("OLY_back_model", backPivot.transform, layer);
                GameObject backFoldedGo = Child("OLY_back_folded", backModel.transform, layer);
                backFoldedGo.AddComponent<MeshFilter>().sharedMesh = folded;
                MeshRenderer backFolded = backFoldedGo.AddComponent<MeshRenderer>();
                CopySettings(openRenderer, backFolded);
                backFolded.sharedMaterials = materials;
                backFolded.enabled = true;
                GameObject backOpenGo = Child("OLY_back_open", backModel.transform, layer);
                backOpenGo.AddComponent<MeshFilter>().sharedMesh = open;
                MeshRenderer backOpen = backOpenGo.AddComponent<MeshRenderer>();
                CopySettings(openRenderer, backOpen);
                backOpen.sharedMaterials = materials;
                // The back copy starts showing only its folded mesh.
                backOpen.enabled = false;
                // -1 when the bronze material is absent; both folders get the same value, and the
                // log line below reports the missing flash.
                int bronzeSlot = materialNames.IndexOf(BronzeGroup);

                // from here on the prefab is changed; a failure rolls it back
                committed = true;
                foldedGo.transform.SetParent(meshChild, false);
                bonesGo.transform.SetParent(meshChild, false);
                skinGo.transform.SetParent(meshChild, false);
                // The plain renderer is switched off, and the filter is given the open copy;
                // original is kept so the catch can put it back.
                openRenderer.enabled = false;
                original = meshFilter.sharedMesh;
                meshFilter.sharedMesh = open;
                handFold = attach.gameObject.AddComponent<OlyShieldFold>();
                handFold.m_back = false;
                handFold.m_open = openRenderer;
                handFold.m_folded = foldedRenderer;
                handFold.m_skin = skin;
                handFold.m_bones = boneTransforms;
                handFold.m_bronzeSlot = bronzeSlot;

                back.transform.SetParent(prefab.transform, false);
                // The new back object is placed first among the prefab's children; the removal
                // loop below skips it by reference.
                back.transform.SetAsFirstSibling();
                OlyShieldFold backFold = back.AddComponent<OlyShieldFold>();
                backFold.m_back = true;
                backFold.m_open = backOpen;
                backFold.m_folded = backFolded;
                backFold.m_skin = null;
                backFold.m_bones = null;
                backFold.m_bronzeSlot = bronzeSlot;

                // Statics are set only after both folders are wired; the catch clears all of them
                // again.
                Spec = spec;
                Bones = bones;
                s_backPivot = backPivot.transform;
                s_backModel = backModel.transform;
                QualityLooks.Attach(attach, "guardian", new Renderer[] { foldedRenderer, skin }, null, null, null, 0);
                QualityLooks.Attach(back.transform, "guardian", new Renderer[] { backFolded, backOpen }, null, null, null, 0);
                // Needs s_backPivot and s_backModel, which are set just above; otherwise it does
                // nothing.
                ApplyBack();

                // any other back attachment is replaced by this one
                for (int c = prefab.transform.childCount - 1; c >= 0; c--)
                {
                    Transform child = prefab.transform.GetChild(c);
                    if (child != back.transform && child.name == "attach_back")
                    {
                        UnityEngine.Object.DestroyImmediate(child.gameObject);
                    }
                }
                // The holder is empty by now; build is cleared so no later cleanup touches it.
                UnityEngine.Object.DestroyImmediate(build);
                build = null;
                // Set last so the finally block skips all cleanup on success.
                HasFold = true;
                Hook();
                Jotunn.Logger.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "Guardian Shield fold: {0} parts, folded mesh {1} verts, moving copy {2} bones, back copy built " +
                    "(open {3:0.###} s, fold {4:0.###} s, folded size x{5:0.##}){6}",
                    bones.Length, folded.vertexCount, bones.Length, spec.OpenSeconds, spec.FoldSeconds, spec.Scale,
                    bronzeSlot < 0 ? "; no OLY_GuardianBronze material, so no parry flash" : ""));
                return true;
            }
            catch (Exception e)
            {
                // The mesh is restored before RollBack; back is then nulled so finally does not
                // destroy it a second time. If the prefab was never touched, back stays unparented
                // and finally removes it.
                if (committed)
                {
                    if (filter && original) { filter.sharedMesh = original; }
                    RollBack(openRenderer, handFold, foldedGo, bonesGo, skinGo, back);
                    back = null;
                }
                Spec = null;
                Bones = null;
                s_backModel = null;
                s_backPivot = null;
                HasFold = false;
                Jotunn.Logger.LogError(string.Format(
                    "Guardian Shield fold not available ({0}): the plain round shield is used (it blocks the same): {1}",
                    e.Message, e));
                return false;
            }
            finally
            {
                // Runs on every exit; on any failure it frees the holder, an unparented back
                // object and every mesh made here, destroying model.Mesh only when no skin mesh
                // was created.
                if (!HasFold)
                {
                    if (build) { UnityEngine.Object.DestroyImmediate(build); }
                    if (back && !back.transform.parent) { UnityEngine.Object.DestroyImmediate(back); }
                    if (folded) { UnityEngine.Object.Destroy(folded); }
                    if (open) { UnityEngine.Object.Destroy(open); }
                    if (skinMesh) { UnityEngine.Object.Destroy(skinMesh); }
                    else if (model != null && model.Mesh) { UnityEngine.Object.Destroy(model.Mesh); }
                }
            }
        }

        // Removes every triangle whose first corner belongs to the group.
        static void DropGroup(FoldModel model, int group)
        {
            Mesh mesh = model.Mesh;
            int dropped = 0;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                int[] corner = mesh.GetTriangles(sub);
                List<int> kept = new List<int>(corner.Length);
                // The i + 2 bound skips a trailing incomplete triple. Vertices are not removed,
                // only indices.
                for (int i = 0; i + 2 < corner.Length; i += 3)
                {
                    if (model.VertexGroup[corner[i]] == group) { dropped++; continue; }
                    kept.Add(corner[i]); kept.Add(corner[i + 1]); kept.Add(corner[i + 2]);
                }
                // Passing true recalculates the mesh bounds from the kept triangles.
                mesh.SetTriangles(kept, sub, true);
            }
            Jotunn.Logger.LogInfo("Guardian Shield: grip, cuff and straps left off (" +
                dropped + " triangles)");
        }

        // Grows the open shield by k while the folded size stays the same.
        static void GrowOpen(FoldModel model, float k)
        {
            FoldSpec spec = model.Spec;
            // Values of k at or below about 1 leave the model untouched, as does a model with no
            // spec.
            if (k <= 1.0001f || spec == null) { return; }
            float s0 = spec.Scale;
            // The folded scale is divided by k, so grown parts end at the old folded size; with s0
            // = 0.4 and k = 1.25, s = 0.32, and 1.25 × 0.32 = 0.4.
            float s = s0 / k;
            bool[] grown = new bool[model.GroupNames.Count];
            for (int g = 0; g < grown.Length; g++)
            {
                FoldGroup group = spec.Groups.Find(x => x.Name == model.GroupNames[g]);
                // Only non-fixed groups marked Scales are grown; fixed groups and unnamed groups
                // keep their vertices.
                grown[g] = group != null && !group.Fixed && group.Scales;
            }
            Vector3[] vertex = model.Mesh.vertices;
            for (int i = 0; i < vertex.Length; i++)
            {
                // Each VertexGroup entry must be a valid group index, or this lookup throws.
                if (grown[model.VertexGroup[i]]) { vertex[i] *= k; }
            }
            model.Mesh.vertices = vertex;
            model.Mesh.RecalculateBounds();
            foreach (FoldGroup group in spec.Groups)
            {
                if (group.Fixed) { continue; }
                if (!group.Scales)
                {
                    // a group that does not scale turns about the old turn centre
                    if (!group.HasPivot) { group.HasPivot = true; group.Pivot = spec.TurnCentre; }
                    continue;
                }
                // The sink and any pivot of a grown group are scaled together with its vertices.
                group.Sink *= k;
                if (group.HasPivot) { group.Pivot *= k; }
            }
            spec.TurnCentre *= k;
            // Rescales ScalePivot by (1 − s0)/(1 − s); with 0.4 and 0.32 the factor is 0.6/0.68 ≈
            // 0.88. The guard avoids dividing by a value near zero when s is about 1.
            if (Mathf.Abs(1f - s) > 1e-4f) { spec.ScalePivot *= (1f - s0) / (1f - s); }
            spec.Scale = s;
            Jotunn.Logger.LogInfo("Guardian Shield: open size x" + k.ToString("0.##") +
                " (folded bar unchanged)");
        }

        static void NotAvailable(string why)
        {
            Jotunn.Logger.LogWarning("Guardian Shield fold not available (" + why +
                "): the plain round shield is used (it blocks the same)");
        }

        /// <summary>
        /// Destroys the fold components and objects, then turns the plain renderer back on. Mesh
        /// restoring is left to the caller. Errors are only logged, so Build's catch still goes on
        /// to clear its state.
        /// </summary>
        static void RollBack(MeshRenderer openRenderer, OlyShieldFold handFold,
            GameObject foldedGo, GameObject bonesGo, GameObject skinGo, GameObject back)
        {
            try
            {
                if (handFold) { UnityEngine.Object.DestroyImmediate(handFold); }
                if (foldedGo) { UnityEngine.Object.DestroyImmediate(foldedGo); }
                if (bonesGo) { UnityEngine.Object.DestroyImmediate(bonesGo); }
                if (skinGo) { UnityEngine.Object.DestroyImmediate(skinGo); }
                if (back) { UnityEngine.Object.DestroyImmediate(back); }
                if (openRenderer) { openRenderer.enabled = true; }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Guardian Shield fold: rolling back failed " +
                    "(the shield may look wrong; it blocks the same): " + e.Message);
            }
        }

        // Wakes every folder when the folding setting changes.
        static void Hook()
        {
            // Subscribes at most once per run; when the setting entry is missing, nothing is
            // hooked.
            if (s_hooked || Weapons.GuardianShield.FoldingShield == null) { return; }
            s_hooked = true;
            Weapons.GuardianShield.FoldingShield.SettingChanged += delegate { OlyShieldFold.WakeAll(); };
        }

        static void ApplyBack()
        {
            // Does nothing until Build has set both back transforms.
            if (!s_backPivot || !s_backModel) { return; }
            // Missing offset or rotation entries fall back to zero, so the model sits at the pivot
            // with only MeshOnBack turning it.
            Vector3 position = Weapons.GuardianShield.ModelOffset != null
                ? Weapons.GuardianShield.ModelOffset.Value : default;
            Vector3 euler = Weapons.GuardianShield.ModelEuler != null
                ? Weapons.GuardianShield.ModelEuler.Value : default;
            s_backModel.localPosition = position;
            s_backModel.localRotation = Weapons.GuardianShield.MeshOnBack * Quaternion.Euler(euler);
            s_backModel.localScale = Vector3.one * Weapons.GuardianShield.Size;
            // The same position used for the model is passed to the pose call, along with the back
            // offset and rotation settings.
            SheathPose.Pose(s_backPivot,
                SheathPose.BackShieldJoint, SheathPose.BackShieldJoint,
                position,
                Weapons.GuardianShield.BackOffset != null ? Weapons.GuardianShield.BackOffset.Value : Vector3.zero,
                Weapons.GuardianShield.BackEuler != null ? Weapons.GuardianShield.BackEuler.Value : default);
        }

        // Re-poses the back copy and clears the local player's left-back item hash so the
        // shield on the back is set up again.
        static bool s_boundBack;
        static AccessTools.FieldRef<VisEquipment, int> s_leftBackHash;

        public static void RefreshBack()
        {
            // Does nothing when the fold was not built.
            if (!HasFold) { return; }
            ApplyBack();
            // Binding to the private field is tried only once; if it fails, the warning is logged
            // once and later calls only re-pose.
            if (!s_boundBack)
            {
                s_boundBack = true;
                try { s_leftBackHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftBackItemHash"); }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Guardian Shield: live back refresh not available " +
                        "(re-equip to see changes): " + e.Message);
                }
            }
            VisEquipment ve = Player.m_localPlayer
                ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
            // Needs a local player with VisEquipment; otherwise only the re-pose above takes
            // effect.
            if (ve && s_leftBackHash != null) { s_leftBackHash(ve) = 0; }
        }

        // Clears the local player's left item hash so the shield in hand is set up again.
        static bool s_boundHand;
        static AccessTools.FieldRef<VisEquipment, int> s_leftHash;

        /// <summary>
        /// Unlike RefreshBack, this does not check HasFold.
        /// </summary>
        public static void RefreshLocalHand()
        {
            // Bound once, like the back hash; a failed binding leaves s_leftHash null, so later
            // calls do nothing.
            if (!s_boundHand)
            {
                s_boundHand = true;
                try { s_leftHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash"); }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Guardian Shield: live hand refresh not available " +
                        "(re-equip to see changes): " + e.Message);
                }
            }
            VisEquipment ve = Player.m_localPlayer
                ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
            if (ve && s_leftHash != null) { s_leftHash(ve) = 0; }
        }

        /// <summary>
        /// The layer is set before parenting, and worldPositionStays false gives the child an
        /// identity local transform.
        /// </summary>
        static GameObject Child(string name, Transform parent, int layer)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Copies only shadow and probe settings; materials and meshes are assigned by the caller.
        /// </summary>
        static void CopySettings(Renderer from, Renderer to)
        {
            to.shadowCastingMode = from.shadowCastingMode;
            to.receiveShadows = from.receiveShadows;
            to.lightProbeUsage = from.lightProbeUsage;
            to.reflectionProbeUsage = from.reflectionProbeUsage;
        }

        static bool SameList(List<string> a, List<string> b)
        {
            // A null list or a length mismatch counts as different.
            if (a == null || b == null || a.Count != b.Count) { return false; }
            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) { return false; }
            }
            return true;
        }
    }
}
