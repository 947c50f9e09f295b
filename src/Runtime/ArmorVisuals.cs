/*
 * Builds skinned armor meshes from OBJ files and fits them onto armor item prefabs so that they
 * bend with the Player body. Apply checks the spec and gets a body rig, read once from the Player
 * prefab's skinned body and then cached. It loads the OBJ into a mesh weighted to that rig's bones
 * and wraps the mesh in a new attach_skin object that carries an OlyArmorLook. It then swaps that
 * object in for the prefab's worn children and may give the item a new armor material. Other plate
 * styles are handed to ArmorStyles as builders that run the same loading path later. Any mesh,
 * skin or material that is not handed over to the prefab is destroyed on the way out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OlympianArsenal.Runtime
{
    /// <summary>Chest, legs, helmet and cape meshes skinned to the worn player body.</summary>
    internal static class ArmorVisuals
    {
        /// <summary>
        /// One armor model, used both for the top-level model and for each entry in Styles.
        /// MaterialTag, RequiredTextures and RequireWeights are read only when a style is built.
        /// ClothObj is accepted only for the Cape slot.
        /// </summary>
        internal sealed class ArmorModelSpec
        {
            /// <summary>OBJ under Models/.</summary>
            public string Obj;
            /// <summary>Chest, Legs, Helmet or Cape.</summary>
            public string Slot;
            /// <summary>Registry key of the look.</summary>
            public string LookKey;
            /// <summary>Per submesh surfaces for a quality level.</summary>
            public Func<int, Dictionary<string, SurfaceSpec>> SurfacesFor;
            /// <summary>Vanilla item whose armor material is the fallback body layer.</summary>
            public string BodyMaterialFrom;
            /// <summary>Chest or legs body texture Models/&lt;base&gt;.png, put on a copy of the body material
            /// that becomes the item's armor material.</summary>
            public string BaseLayerTexture;
            /// <summary>Other plate styles sharing this model, by style name.</summary>
            public Dictionary<string, ArmorModelSpec> Styles;
            /// <summary>Suffix of a style's material names.</summary>
            public string MaterialTag;
            /// <summary>Textures a style needs before it can be built.</summary>
            public string[] RequiredTextures;
            /// <summary>A style needs the OBJ's .weights file.</summary>
            public bool RequireWeights;
            /// <summary>Cape only: an extra OBJ for the cloth part.</summary>
            public string ClothObj;
            /// <summary>
            /// Copied unchanged into the look component's m_ownBounds, next to the bounds computed
            /// in BuildSkin.
            /// </summary>
            public bool OwnBounds;
            /// <summary>Cape only: the model is added beside the vanilla cape.</summary>
            public bool KeepVanilla;
        }

        /// <summary>The vanilla Player's skinned mesh, in bone order with the prefab->root matrix and bindposes.</summary>
        private sealed class BodyRig
        {
            /// <summary>
            /// Equal to Bindposes.Length; here it only shows up in the log line Apply writes.
            /// </summary>
            public int BoneCount;
            /// <summary>
            /// Index i matches bone i of the body renderer, so the bone indices that BoneIndex
            /// hands out point into this array.
            /// </summary>
            public Matrix4x4[] Bindposes;                                  // prefab space -> bone space
            public Dictionary<string, int> BoneIndex;                      // first bone of each name
            /// <summary>
            /// Maps prefab-space points into the root bone's local space, which is the space of
            /// SkinnedMeshRenderer.localBounds; CullingBounds moves mesh corners through it.
            /// </summary>
            public Matrix4x4 PrefabToRootBone;
            public Bounds BodyBounds;                                      // the Player mesh's, in its own space
        }

        /// <summary>
        /// Parsed from spec.Slot by TryParseSlot, ignoring case; its ToString gives the mesh child
        /// name and the look's m_slot.
        /// </summary>
        private enum ArmorSlot
        {
            Chest,
            Legs,
            Helmet,
            Cape
        }

        /// <summary>
        /// Null both before the first attempt and after a failed one; s_rigTried tells the two
        /// apart, so a failed lookup is not retried.
        /// </summary>
        private static BodyRig s_rig;
        private static bool s_rigTried;

        /// <summary>Child under the vanilla attach_skin that holds the skinned cloth.</summary>
        public const string ClothChild = "cloth";
        /// <summary>
        /// Bounds.Expand adds this to the size on every axis, so each face of a cape's bounds moves
        /// out by 0.6.
        /// </summary>
        private const float CapeSwing = 1.2f;                              // cape bounds expansion
        /// <summary>
        /// Name given to the new skin object, and the child name looked up on item prefabs.
        /// </summary>
        public const string SkinName = "attach_skin";
        /// <summary>
        /// For bounds of size 2 on an axis, the size grows by 0.5, so each face moves out by 0.25.
        /// </summary>
        private const float BoundsPad = 0.25f;                             // fraction of the bounds size

        /// <summary>Replaces the armor a clone shows with a skinned model; false keeps its vanilla look.</summary>
        public static bool Apply(GameObject itemPrefab, ArmorModelSpec spec)
        {
            // Used as the prefix of every log line, so a null prefab still logs readably.
            string who = itemPrefab ? itemPrefab.name : "null";
            // A spec with no OBJ, look key or surface function is refused before anything is
            // created.
            if (!itemPrefab || spec == null || string.IsNullOrEmpty(spec.Obj)
                || string.IsNullOrEmpty(spec.LookKey) || spec.SurfacesFor == null)
            {
                Jotunn.Logger.LogError("armor model (" + who + "): incomplete model spec");
                return false;
            }
            if (!TryParseSlot(spec.Slot, out ArmorSlot slot))
            {
                Jotunn.Logger.LogError("armor model (" + who + "): unknown slot '" + spec.Slot + "' (Chest, Legs, Helmet or Cape)");
                return false;
            }
            // Cloth is built as a second renderer beside the main one, and that is supported only
            // for capes.
            if (!string.IsNullOrEmpty(spec.ClothObj) && slot != ArmorSlot.Cape)
            {
                Jotunn.Logger.LogError("armor model (" + who + "): a cloth OBJ needs the Cape slot");
                return false;
            }

            // These locals exist so the finally block can tell what was handed to the prefab.
            // committed means the mesh now belongs to it. baseLayerMine means ownBase became the
            // item's armor material and must not be destroyed.
            GameObject skin = null;
            Mesh mesh = null;
            Mesh clothMesh = null;
            Material ownBase = null;                                   // armor body texture, ours to destroy
            bool committed = false;
            bool baseLayerMine = false;
            try
            {
                // A null rig means the Player skeleton was not found, and the item keeps its
                // vanilla look unchanged.
                BodyRig rig = Rig();
                if (rig == null) return false;

                Transform itemRoot = itemPrefab.transform;
                // Helmets anchor on the first child named attach or attach_skin; the other slots
                // look only for attach_skin.
                Transform vanillaAttach = slot == ArmorSlot.Helmet
                    ? FirstHelmetAttach(itemRoot)
                    : itemRoot.Find(SkinName);
                // The template supplies the base material and the shadow and probe settings copied
                // onto the new renderers.
                Renderer template = FirstRenderer(vanillaAttach);
                if (!template)
                {
                    Jotunn.Logger.LogError("armor model (" + who + "): no worn renderer under '"
                        + (vanillaAttach ? vanillaAttach.name : SkinName) + "' to take a material from");
                    return false;
                }

                // Kept as the template for the style builders that are registered after the
                // commit.
                Material vanilla = template.sharedMaterial;
                mesh = LoadSkinned(spec, slot, rig, who, out List<string> names);
                if (!mesh) return false;

                // names comes back from the loader, one per submesh. Only the first element of
                // what QualityLooks.Build returns goes on the renderer.
                Material[] mats = QualityLooks.Build(spec.LookKey, template.sharedMaterial, names, spec.SurfacesFor)[0];

                Material[] clothMats = null;
                if (!string.IsNullOrEmpty(spec.ClothObj))
                {
                    // The cloth loads through a spec that carries only the cloth OBJ, so weights
                    // are looked up beside that file. Its looks are keyed LookKey + "_cloth", the
                    // same key BuildSkin assigns to the cloth renderer.
                    clothMesh = LoadSkinned(new ArmorModelSpec { Obj = spec.ClothObj }, slot, rig, who, out List<string> clothNames);
                    if (!clothMesh) return false;
                    clothMats = QualityLooks.Build(spec.LookKey + "_cloth", template.sharedMaterial, clothNames, spec.SurfacesFor)[0];
                }

                Material bodyMaterial = null;
                string bodyMaterialNote = null;
                var itemDrop = itemPrefab.GetComponent<ItemDrop>();
                // The armor material can only be replaced when the item has shared data to write
                // it into.
                bool hasShared = itemDrop && itemDrop.m_itemData?.m_shared != null;
                // A base-layer texture is used only for chest and legs, because BuildBaseLayer
                // knows the texture properties of just those two slots.
                if (hasShared && (slot == ArmorSlot.Chest || slot == ArmorSlot.Legs)
                    && !string.IsNullOrEmpty(spec.BaseLayerTexture))
                {
                    // Chest and legs: the base texture goes onto a copy of the body material, which becomes
                    // the item's armor material; the prefab's own assets are not touched.
                    if (WeaponVisuals.HasTexture(spec.BaseLayerTexture))
                    {
                        ownBase = BuildBaseLayer(spec, slot, who);
                        if (ownBase)
                        {
                            bodyMaterial = ownBase;
                            bodyMaterialNote = spec.BaseLayerTexture + " (ours)";
                        }
                    }
                    else
                    {
                        Jotunn.Logger.LogInfo("armor model (" + who + "): " + spec.BaseLayerTexture
                            + ".png not found; " + (string.IsNullOrEmpty(spec.BodyMaterialFrom)
                                ? "the clone's body layer stays" : "body layer from " + spec.BodyMaterialFrom));
                    }
                }
                // Reached when no base layer was built, whether its texture was missing or
                // BuildBaseLayer returned null. Without shared item data the material found here
                // would have nowhere to go, so it is dropped.
                if (!bodyMaterial && !string.IsNullOrEmpty(spec.BodyMaterialFrom))
                {
                    bodyMaterial = VanillaArmorMaterial(spec.BodyMaterialFrom);
                    if (!bodyMaterial || !hasShared)
                    {
                        Jotunn.Logger.LogWarning("armor model (" + who + "): no body layer from " + spec.BodyMaterialFrom + "; the clone's stays");
                        bodyMaterial = null;
                    }
                    else
                    {
                        bodyMaterialNote = spec.BodyMaterialFrom;
                    }
                }

                // The skin is built fully, bounds and look included, before any child of the
                // prefab is removed, so a failure here leaves the prefab untouched.
                skin = BuildSkin(spec, slot, rig, mesh, mats, template, vanillaAttach, clothMesh, clothMats);

                // Cape kept beside the vanilla one: the model goes under the vanilla attach_skin, which
                // takes over the look component.
                string moved = "";
                if (spec.Obj != null && slot == ArmorSlot.Cape
                    && vanillaAttach != null && spec.KeepVanilla)
                {
                    // The renderers move under the vanilla attach. The emptied skin is not nulled,
                    // so the finally block destroys it.
                    while (skin.transform.childCount > 0)
                        skin.transform.GetChild(0).SetParent(vanillaAttach, false);
                    // Nulled so the finally block does not destroy a cloth mesh that the moved
                    // renderer now uses.
                    clothMesh = null;
                    var mine = skin.GetComponent<OlyArmorLook>();
                    // The look settings are copied field by field because the skin's own component
                    // is destroyed along with the skin. In this path no body material is applied
                    // and no styles are registered.
                    var look = vanillaAttach.gameObject.AddComponent<OlyArmorLook>();
                    look.m_key = mine.m_key;
                    look.m_slot = mine.m_slot;
                    look.m_renderers = mine.m_renderers;
                    look.m_rendererKeys = mine.m_rendererKeys;
                    look.m_ownBounds = mine.m_ownBounds;
                    look.m_bounds = mine.m_bounds;
                    committed = true;
                    ArmorLooks.Enable();
                    Jotunn.Logger.LogInfo($"{who}: armor model {spec.Obj} added beside the vanilla cape ({mesh.vertexCount} verts)");
                    return true;
                }

                // Helmet: the vanilla attach stays and only an earlier skin is replaced. Elsewhere every
                // attach_ child is replaced.
                if (slot == ArmorSlot.Helmet)
                {
                    // Children are removed from the end backwards. DestroyImmediate takes each one
                    // out at once, so the lower indices still to be visited stay valid.
                    for (int i = itemRoot.childCount - 1; i >= 0; i--)
                    {
                        Transform child = itemRoot.GetChild(i);
                        if (child.name == SkinName) { moved += " " + child.name; Object.DestroyImmediate(child.gameObject); }
                    }
                }
                else
                {
                    for (int i = itemRoot.childCount - 1; i >= 0; i--)
                    {
                        Transform child = itemRoot.GetChild(i);
                        // Ordinal prefix test: every child whose name starts with attach_ is
                        // removed, the previous skin included.
                        if (!child.name.StartsWith("attach_", StringComparison.Ordinal)) continue;
                        moved += " " + child.name;
                        Object.DestroyImmediate(child.gameObject);
                    }
                }
                // worldPositionStays false keeps the skin's identity local transform under the
                // item root.
                skin.transform.SetParent(itemRoot, false);
                // At index 0 the skin comes before the vanilla attach, so a later
                // FirstHelmetAttach on this prefab returns the skin.
                if (slot == ArmorSlot.Helmet) skin.transform.SetSiblingIndex(0);
                // Ownership of the skin, the cloth mesh and the main mesh passes to the prefab
                // here; the nulls and the flag stop the finally block from destroying them.
                skin = null;
                clothMesh = null;
                committed = true;
                if (bodyMaterial)
                {
                    itemDrop.m_itemData.m_shared.m_armorMaterial = bodyMaterial;
                    // Only when the material that was applied is our own copy must it survive the
                    // finally block.
                    baseLayerMine = ReferenceEquals(bodyMaterial, ownBase);
                }
                ArmorLooks.Enable();
                Jotunn.Logger.LogInfo(who + ": armor model " + spec.Obj
                    + (string.IsNullOrEmpty(spec.ClothObj) ? "" : " + " + spec.ClothObj) + $" ({mesh.vertexCount} verts, {mesh.subMeshCount} materials, "
                    + $"{rig.BoneCount} bones; replaced:{(moved.Length > 0 ? moved : " nothing")}"
                    + "; body layer: " + (bodyMaterial ? bodyMaterialNote : "the clone's own") + ")");
                // Styles are registered after the commit. The vanilla material is their template,
                // and the first built material is the fallback.
                if (spec.Styles != null && spec.Styles.Count > 0)
                    RegisterStyles(spec, slot, vanilla, mats.Length != 0 ? mats[0] : null, mesh, CullingBounds(mesh, rig), who);
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"armor model ({who}) failed: {ex}");
                // If the prefab was already changed before the exception, the change stays and is
                // reported as applied.
                return committed;
            }
            finally
            {
                // Destroyed here only on the paths that did not hand the skin to the prefab: early
                // failures, the kept-vanilla cape, and exceptions.
                if (skin) Object.DestroyImmediate(skin);
                if (!committed && mesh) Object.Destroy(mesh);
                if (clothMesh) Object.Destroy(clothMesh);
                // A base-layer copy that was built but not applied is discarded here.
                if (!baseLayerMine && ownBase) Object.Destroy(ownBase);
            }
        }

        /// <summary>The other plate styles sharing this model are registered with builders, so each can
        /// be built when asked for.</summary>
        private static void RegisterStyles(ArmorModelSpec spec, ArmorSlot slot,
            Material template, Material fallbackTemplate, Mesh baseMesh, Bounds baseBounds, string who)
        {
            // A failure here only warns; the base model already applied to the prefab stays.
            try
            {
                var builders = new Dictionary<string, ArmorStyles.Builder>();
                foreach (var kv in spec.Styles)
                {
                    string style = kv.Key;
                    ArmorModelSpec variant = kv.Value;
                    if (string.IsNullOrEmpty(style) || variant == null) continue;
                    // The lambda captures this iteration's variant and style, so each builder
                    // works on its own entry. It uses the vanilla material when present, else the
                    // fallback.
                    builders[style] = (out string blocked) => BuildStyle(variant, slot,
                        template ? template : fallbackTemplate, who + " (" + style + ")", out blocked);
                }
                ArmorStyles.Register(spec.LookKey, who,
                    new ArmorStyles.Model { Mesh = baseMesh, LookKey = spec.LookKey, Bounds = baseBounds },
                    builders);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("armor model (" + who + "): its other plate styles are not available: " + ex.Message);
            }
        }

        /// <summary>
        /// Called through a registered builder when a style is asked for. It returns null and sets
        /// why instead of logging, so the caller can report the reason.
        /// </summary>
        private static ArmorStyles.Model BuildStyle(ArmorModelSpec spec, ArmorSlot slot,
            Material template, string who, out string why)
        {
            why = null;
            if (string.IsNullOrEmpty(spec.Obj) || string.IsNullOrEmpty(spec.LookKey) || spec.SurfacesFor == null)
            {
                why = "incomplete model spec";
                return null;
            }
            BodyRig rig = Rig();
            if (rig == null || !template) { why = rig == null ? "the body skeleton was not found" : "no material to build on"; return null; }

            // Every missing file is reported at once.
            var missing = new List<string>();
            // Every check runs before any return, so one message can list all the missing files
            // together.
            if (WeaponVisuals.FindAsset("Models", spec.Obj) == null) missing.Add(spec.Obj);
            // For example, Helm.obj needs Helm.weights.
            string weights = Path.ChangeExtension(spec.Obj, ".weights");
            if (spec.RequireWeights && WeaponVisuals.FindAsset("Models", weights) == null)
                missing.Add(weights);
            if (spec.RequiredTextures != null)
                foreach (string tex in spec.RequiredTextures)
                    if (!WeaponVisuals.HasTexture(tex)) missing.Add(tex + ".png");
            if (missing.Count > 0)
            {
                why = string.Join(", ", missing.ToArray()) + " not found (under " + Plugin.Dir + ")";
                return null;
            }

            // Loads and weights the style's own mesh, and registers the style's look under tag-suffixed names.
            Mesh mesh = LoadSkinned(spec, slot, rig, who, out List<string> names);
            if (!mesh) { why = spec.Obj + " could not be loaded (see the lines above)"; return null; }
            try
            {
                // Each submesh name gets the tag as a suffix; for example, Plate with tag _B
                // becomes Plate_B. This keeps a style's materials apart from the base model's
                // under the same look key.
                string tag = spec.MaterialTag ?? "";
                var tagged = new List<string>(names.Count);
                foreach (string n in names) tagged.Add(n + tag);
                // Only the registration done by this call matters here; its return value is not
                // used.
                QualityLooks.Build(spec.LookKey, template, tagged, TagSurfaces(spec.SurfacesFor, tag));
                Jotunn.Logger.LogInfo(string.Format(
                    "{0}: armor model {1} ready ({2} verts, {3} materials)", who, spec.Obj, mesh.vertexCount, mesh.subMeshCount));
                return new ArmorStyles.Model
                {
                    Mesh = mesh, LookKey = spec.LookKey, Bounds = CullingBounds(mesh, rig)
                };
            }
            catch
            {
                // The mesh never reaches the caller on a throw, so it is destroyed before the
                // exception goes on.
                Object.Destroy(mesh);
                throw;
            }
        }

        /// <summary>Same per-style surfaces, the registry keys carrying the material tag.</summary>
        private static Func<int, Dictionary<string, SurfaceSpec>> TagSurfaces(
            Func<int, Dictionary<string, SurfaceSpec>> surfaces, string tag)
        {
            // With no tag the keys already match the untagged names, so the original function is
            // returned as it is.
            if (string.IsNullOrEmpty(tag)) return surfaces;
            return q =>
            {
                Dictionary<string, SurfaceSpec> spec = surfaces(q);
                // A null surface set for a quality level is passed through unchanged.
                if (spec == null) return null;
                var tagged = new Dictionary<string, SurfaceSpec>(spec.Count);
                // Keys get the same suffix that BuildStyle puts on the submesh names, so each
                // surface still finds its submesh.
                foreach (KeyValuePair<string, SurfaceSpec> e in spec) tagged[e.Key + tag] = e.Value;
                return tagged;
            };
        }

        private static GameObject BuildSkin(ArmorModelSpec spec, ArmorSlot slot, BodyRig rig, Mesh mesh, Material[] mats,
            Renderer template, Transform worn, Mesh clothMesh = null, Material[] clothMats = null)
        {
            // Created inactive; nothing in this method activates it.
            var skin = new GameObject(SkinName);
            skin.SetActive(false);
            // Take the worn piece's layer, else the template's.
            skin.layer = worn ? worn.gameObject.layer : template.gameObject.layer;

            // For example, the Chest slot gives a child named OLY_chest.
            var meshGo = new GameObject("OLY_" + slot.ToString().ToLowerInvariant()) { layer = template.gameObject.layer };
            meshGo.transform.SetParent(skin.transform, false);
            SkinnedMeshRenderer smr = AddSkinned(meshGo, mesh, mats, template);
            // The cloth renderer and the main renderer share one set of bounds that encloses both
            // meshes, so neither is culled while the other is seen.
            Bounds bounds = CullingBounds(mesh, rig);

            SkinnedMeshRenderer clothR = null;
            if (clothMesh)
            {
                var clothGo = new GameObject(ClothChild) { layer = template.gameObject.layer };
                clothGo.transform.SetParent(skin.transform, false);
                clothR = AddSkinned(clothGo, clothMesh, clothMats, template);
                bounds.Encapsulate(CullingBounds(clothMesh, rig));
            }
            // Capes get extra room beyond the body-based bounds.
            if (slot == ArmorSlot.Cape)
                bounds.Expand(CapeSwing);
            smr.localBounds = bounds;
            if (clothR) clothR.localBounds = bounds;

            var look = skin.AddComponent<OlyArmorLook>();
            look.m_key = spec.LookKey;
            look.m_slot = slot.ToString();
            look.m_renderers = clothR ? new Renderer[] { smr, clothR } : new Renderer[] { smr };
            // Each renderer's own look key; the cloth has its own.
            look.m_rendererKeys = clothR ? new string[] { spec.LookKey, spec.LookKey + "_cloth" } : null;
            look.m_ownBounds = spec.OwnBounds;
            look.m_bounds = bounds;
            return skin;
        }

        private static SkinnedMeshRenderer AddSkinned(GameObject go, Mesh mesh, Material[] mats, Renderer template)
        {
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.sharedMaterials = mats;
            // Culling uses the fixed local bounds set by the caller.
            smr.updateWhenOffscreen = false;
            // Shadow and probe settings follow the worn vanilla renderer, so the new piece is lit
            // the same way.
            smr.shadowCastingMode = template.shadowCastingMode;
            smr.receiveShadows = template.receiveShadows;
            smr.lightProbeUsage = template.lightProbeUsage;
            smr.reflectionProbeUsage = template.reflectionProbeUsage;
            return smr;
        }

        /// <summary>Bounds in root bone space enclosing the model and the body, padded by a fraction of their
        /// size so the skin stays visible as it moves with the body.</summary>
        private static Bounds CullingBounds(Mesh mesh, BodyRig rig)
        {
            // All eight corners are moved, not only the center and extents, because the matrix can
            // rotate the box. For example, c = 5 is binary 101, which gives max x, min y and max
            // z.
            var fromMesh = mesh.bounds;
            var b = new Bounds(rig.PrefabToRootBone.MultiplyPoint3x4(fromMesh.center), Vector3.zero);
            for (int c = 0; c < 8; c++)
            {
                var p = new Vector3((c & 1) == 0 ? fromMesh.min.x : fromMesh.max.x,
                                    (c & 2) == 0 ? fromMesh.min.y : fromMesh.max.y,
                                    (c & 4) == 0 ? fromMesh.min.z : fromMesh.max.z);
                b.Encapsulate(rig.PrefabToRootBone.MultiplyPoint3x4(p));
            }
            // A body with zero-size bounds is skipped, so only the mesh's own box is used then.
            if (rig.BodyBounds.size.sqrMagnitude > 0f)
                b.Encapsulate(rig.BodyBounds);
            // The padding scales with the box: a box 1.8 high grows by 0.45 in height.
            b.Expand(b.size * BoundsPad);
            return b;
        }

        /// <summary>The OBJ loaded into a mesh skinned to the body rig, each vertex weighted to its group's bone.</summary>
        private static Mesh LoadSkinned(ArmorModelSpec spec, ArmorSlot slot, BodyRig rig, string who, out List<string> names)
        {
            // names is always assigned, even on the null returns, so the out parameter is valid.
            names = new List<string>();
            string path = WeaponVisuals.FindAsset("Models", spec.Obj);
            if (path == null)
            {
                Jotunn.Logger.LogError("armor model (" + who + "): " + spec.Obj + " not found (under " + Plugin.Dir + ")");
                return null;
            }
            var boneNames = new List<string>();
            var faceGroup = new List<int>();
            var influences = new List<int>();
            // The loader fills the lists: names per submesh, boneNames per vertex group, faceGroup
            // as one group index per vertex, and influences per vertex.
            Mesh mesh = ObjLoader.LoadObj(path, names, boneNames, faceGroup, influences);
            try
            {
                // Weighting needs exactly one group entry per vertex, and an empty mesh is refused
                // as well.
                if (faceGroup.Count != mesh.vertexCount || mesh.vertexCount == 0)
                {
                    Jotunn.Logger.LogError($"armor model ({who}): {spec.Obj} has {mesh.vertexCount} vertices but {faceGroup.Count} group entries");
                    Object.Destroy(mesh);
                    return null;
                }
                string slotBone = SlotBone(slot);
                // Vertices with no usable group ride the slot's bone; if the body lacks that bone
                // too, they ride bone 0.
                if (!rig.BoneIndex.TryGetValue(slotBone, out int fallbackBone))
                {
                    Jotunn.Logger.LogWarning("armor model (" + who + "): the body has no " + slotBone + "; loose vertices follow bone 0");
                    fallbackBone = 0;
                }
                // One rigid influence per vertex, on its group's bone.
                var fromBone = new int[boneNames.Count];
                var known = new bool[boneNames.Count];
                List<string> unknown = null;
                // A group whose name is not a body bone maps to the fallback bone and is listed in
                // the warning.
                for (int g = 0; g < boneNames.Count; g++)
                {
                    known[g] = rig.BoneIndex.TryGetValue(boneNames[g], out int bone);
                    fromBone[g] = known[g] ? bone : fallbackBone;
                    if (!known[g]) (unknown ?? (unknown = new List<string>())).Add(boneNames[g]);
                }
                var weights = new BoneWeight[mesh.vertexCount];
                int dropped = 0;
                // For example, group -1 is out of range and is weighted to the fallback bone. An
                // in-range group with an unknown name reaches the fallback through fromBone. Both
                // are counted in dropped.
                for (int v = 0; v < weights.Length; v++)
                {
                    int group = faceGroup[v];
                    bool owned = group >= 0 && group < fromBone.Length;
                    if (!owned || !known[group])
                        dropped++;
                    weights[v] = new BoneWeight { boneIndex0 = owned ? fromBone[group] : fallbackBone, weight0 = 1f };
                }
                if (dropped > 0)
                    Jotunn.Logger.LogWarning($"armor model ({who}): {dropped} vertices in no body bone's group"
                        + (unknown != null ? " (unknown groups: " + string.Join(", ", unknown.ToArray()) + ")" : "")
                        + " follow " + slotBone);
                // Blended per-vertex influences from a weights file replace the rigid groups where the
                // OBJ carries a source for every vertex.
                if (influences.Count == mesh.vertexCount)
                {
                    ArmorWeights.TryApply(spec.Obj, path, influences, faceGroup, weights, rig.BoneIndex, who);
                }
                else
                {
                    Jotunn.Logger.LogWarning($"armor model ({who}): {spec.Obj} has {mesh.vertexCount} vertices but "
                        + $"{influences.Count} sources; no blended weights (rigid groups)");
                }

                mesh.name = "OLY_" + Path.GetFileNameWithoutExtension(spec.Obj);
                mesh.boneWeights = weights;
                // The rig's bindposes assume the OBJ vertices are in Player prefab space.
                mesh.bindposes = rig.Bindposes;
                return mesh;
            }
            catch
            {
                Object.Destroy(mesh);
                throw;
            }
        }

        /// <summary>The vanilla Player's skinned body: its bones, the prefab->root matrix and the bindposes for the loaded meshes.</summary>
        private static BodyRig Rig()
        {
            // The rig is worked out once, and that result, null included, is returned from then
            // on.
            if (s_rigTried) return s_rig;
            s_rigTried = true;

            GameObject player = PlayerPrefab();
            // PlayerPrefab returns only objects that passed IsPlayerPrefab, so the VisEquipment
            // and its body model exist here.
            SkinnedMeshRenderer body = player ? player.GetComponent<VisEquipment>().m_bodyModel : null;
            Transform[] bones = body ? body.bones : null;
            if (bones == null || bones.Length == 0)
            {
                Jotunn.Logger.LogError("armor models: the Player prefab's body skeleton was not found; armor keeps its vanilla looks");
                return null;
            }
            // A single missing bone would break the bone-index mapping, so the whole rig is
            // refused.
            for (int i = 0; i < bones.Length; i++)
                if (!bones[i])
                {
                    Jotunn.Logger.LogError($"armor models: the Player prefab's body bone {i} is missing; armor keeps its vanilla looks");
                    return null;
                }
            // A count other than 53 only warns, and the skinning goes ahead with the bones as
            // found.
            if (bones.Length != 53)
                Jotunn.Logger.LogWarning($"armor models: the Player body has {bones.Length} bones (53 expected); skinning to them as they are");

            var prefabToWorld = player.transform.localToWorldMatrix;
            var rig = new BodyRig
            {
                BoneCount = bones.Length,
                Bindposes = new Matrix4x4[bones.Length],
                BoneIndex = new Dictionary<string, int>(bones.Length),
                BodyBounds = body.localBounds
            };
            for (int i = 0; i < bones.Length; i++)
            {
                // Each bindpose maps prefab space into bone i's space as the prefab stands, so
                // loaded vertices start out where the prefab body is.
                rig.Bindposes[i] = bones[i].worldToLocalMatrix * prefabToWorld;
                if (!rig.BoneIndex.ContainsKey(bones[i].name)) rig.BoneIndex[bones[i].name] = i;
            }
            // Without a root bone, bone 0 is taken as the space for the bounds.
            Transform root = body.rootBone ? body.rootBone : bones[0];
            rig.PrefabToRootBone = root.worldToLocalMatrix * prefabToWorld;
            s_rig = rig;
            return rig;
        }

        /// <summary>The vanilla Player prefab: the start screen's, else the prefab cache's, else the scene's; null when none is found.</summary>
        internal static GameObject PlayerPrefab()
        {
            // Sources are tried in order, and each candidate has to pass IsPlayerPrefab before it
            // is used.
            var fejd = FejdStartup.instance;
            if (fejd && IsPlayerPrefab(fejd.m_playerPrefab)) return fejd.m_playerPrefab;
            var cached = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("Player");
            if (IsPlayerPrefab(cached)) return cached;
            var inScene = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
            return IsPlayerPrefab(inScene) ? inScene : null;
        }

        private static bool IsPlayerPrefab(GameObject go)
        {
            // Accepts only a root-level object with a Player component and a VisEquipment that has
            // a body model.
            if (!go || go.transform.parent || !go.GetComponent<Player>()) return false;
            var ve = go.GetComponent<VisEquipment>();
            return ve && ve.m_bodyModel;
        }

        /// <summary>The armor material of a vanilla item, from the prefab cache.</summary>
        private static Material VanillaArmorMaterial(string prefab)
        {
            var it = Jotunn.Managers.PrefabManager.Cache.GetPrefab<ItemDrop>(prefab);
            if (!it) return null;
            return it.m_itemData?.m_shared?.m_armorMaterial;
        }

        /// <summary>A copy of the body material with the slot's texture switched to Models/&lt;base&gt;.png, its
        /// normal map cleared and its metal map taken from Models/&lt;base&gt;_Metal.png when present.</summary>
        private static Material BuildBaseLayer(ArmorModelSpec spec, ArmorSlot slot, string who)
        {
            // own is held outside the try, so the catch can destroy a copy that was made before
            // the exception.
            Material own = null;
            try
            {
                // The Player prefab's body material; else the vanilla item's armor material.
                GameObject player = PlayerPrefab();
                SkinnedMeshRenderer body = player ? player.GetComponent<VisEquipment>().m_bodyModel : null;
                Material source = body ? body.sharedMaterial : null;
                string sourceName = "the Player body";
                // The vanilla item's armor material is used only when the Player body material is
                // missing.
                if (!source)
                {
                    source = VanillaArmorMaterial(spec.BodyMaterialFrom);
                    sourceName = spec.BodyMaterialFrom;
                }
                if (!source)
                {
                    Jotunn.Logger.LogWarning($"armor model ({who}): no body material to build the base layer {spec.BaseLayerTexture} on");
                    return null;
                }
                // The copy is changed only through the chest or legs property names, chosen by
                // slot.
                string hookTex = slot == ArmorSlot.Chest ? "_ChestTex" : "_LegsTex";
                string hookBump = slot == ArmorSlot.Chest ? "_ChestBumpMap" : "_LegsBumpMap";
                string hookMetal = slot == ArmorSlot.Chest ? "_ChestMetal" : "_LegsMetal";
                // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from freeing the copy
                // while the item holds it.
                own = new Material(source) { name = who + "_BaseLayer", hideFlags = HideFlags.DontUnloadUnusedAsset };
                // A shader without all three properties cannot take the base layer, so the copy is
                // dropped.
                if (!own.HasProperty(hookTex) || !own.HasProperty(hookBump) || !own.HasProperty(hookMetal))
                {
                    Jotunn.Logger.LogWarning($"armor model ({who}): {sourceName}'s material ({(own.shader ? own.shader.name : "no shader")}) "
                        + $"has no {hookTex}/{hookBump}/{hookMetal}; base layer {spec.BaseLayerTexture} not used");
                    Object.Destroy(own);
                    return null;
                }
                Texture2D baseTex = WeaponVisuals.GetTextureCompressed(spec.BaseLayerTexture);
                if (!baseTex) { Object.Destroy(own); return null; }
                own.SetTexture(hookTex, baseTex);
                // The source's normal map is cleared, so it does not shade the new texture.
                own.SetTexture(hookBump, null);
                string metalName = spec.BaseLayerTexture + "_Metal";
                // The metal map is optional; when it is missing, null clears the property
                // inherited from the source.
                Texture2D metal = WeaponVisuals.HasTexture(metalName)
                    ? WeaponVisuals.GetLinearTexture(metalName, blackTransparent: true) : null;
                own.SetTexture(hookMetal, metal);
                if (metal)
                    Jotunn.Logger.LogInfo($"armor model ({who}): base layer metal map {metalName}");
                return own;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"armor model ({who}): base layer {spec.BaseLayerTexture} not used: {ex.Message}");
                if (own) Object.Destroy(own);
                return null;
            }
        }

        /// <summary>A helmet's anchor for worn pieces: its first child named attach or attach_skin.</summary>
        private static Transform FirstHelmetAttach(Transform root)
        {
            // Children are searched in order, and the first match wins.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == "attach" || child.name == SkinName)
                    return child;
            }
            return null;
        }

        /// <summary>The first skinned renderer with a material on or under a worn attachment, else the first
        /// other non-particle renderer with one; null when it has none.</summary>
        private static Renderer FirstRenderer(Transform t)
        {
            // A skinned renderer with a material is preferred over other renderer types. Particle
            // renderers are never chosen.
            if (!t) return null;
            foreach (var smr in t.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.sharedMaterial) return smr;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                if (r.sharedMaterial && !(r is ParticleSystemRenderer)) return r;
            return null;
        }

        private static bool TryParseSlot(string s, out ArmorSlot slot)
        {
            // On false the slot is left as Chest. A null string matches none of the names, so it
            // also returns false.
            slot = ArmorSlot.Chest;
            if (string.Equals(s, "Chest", StringComparison.OrdinalIgnoreCase)) slot = ArmorSlot.Chest;
            else if (string.Equals(s, "Legs", StringComparison.OrdinalIgnoreCase)) slot = ArmorSlot.Legs;
            else if (string.Equals(s, "Helmet", StringComparison.OrdinalIgnoreCase)) slot = ArmorSlot.Helmet;
            else if (string.Equals(s, "Cape", StringComparison.OrdinalIgnoreCase)) slot = ArmorSlot.Cape;
            else return false;
            return true;
        }

        /// <summary>The body bone an item slot's vertices live around; loose parts ride this bone.</summary>
        private static string SlotBone(ArmorSlot slot)
        {
            // Chest and Cape ride Spine2, Legs ride Hips, and Helmet, the only remaining value,
            // rides Head.
            switch (slot)
            {
                case ArmorSlot.Chest:
                case ArmorSlot.Cape:
                    return "Spine2";
                case ArmorSlot.Legs:
                    return "Hips";
                default:
                    return "Head";
            }
        }
    }
}
