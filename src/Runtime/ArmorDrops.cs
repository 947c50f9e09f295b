using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Ground-dropped armor: the clone's own model is the crafted armor's template - too
    /// small and wrong aspect for a dropped pickup, which also never re-fitted
    /// after the first PowerUp (it showed the UPGRADED pieces - "the Helmet clones of
    /// episode two show an upgraded Helmet" before 2.3.1). This gives each clone a MATCHING dropped model: the fit's
    /// own bundle mesh (materials read while the clone's are still the factory plain ones,
    /// so the hooks win - Quality.md 11.3) under a child that cancels the dropped parent's
    /// own scale (warrior 2.663 / deflector 1.12 / cap 1.16, all uniform) and the tuner's
    /// shared trim-out. The clone's original model is DISABLED, not destroyed: equip copies
    /// and crafted pieces keep rendering exactly as they do today. That disable is the whole
    /// trade - a dropped CURIOSA wears the dropped look while enchanted (the rare colour is
    /// kept; only the fit swaps), and coming off restores it. Everything about pickup,
    /// equip, inventory, the tooltip and container previews reads the clone's data, which
    /// this never touches.
    /// </summary>
    internal static class ArmorDrops
    {
        internal const string DropName = "OLY_drop";

        /// <summary>
        /// Called by Quality's OnPrefabsReady for each registered armor piece, after the
        /// quality machinery started watching it. The Preset episode's three refusals of
        /// the sound-over-tidy trade (raw vertex paint: the material is map-driven) bar the
        /// fit and keep the clone's look - no silent fallback, a line says which.
        /// </summary>
        internal static bool Apply(
            GameObject itemPrefab, bool helmet, string lookKey, string obj,
            Func<int, Dictionary<string, SurfaceSpec>> surfacesFor, string who)
        {
            try
            {
                Transform root = itemPrefab.transform;
                if (WeaponVisuals.FindAsset("Models", obj) == null) // 15.5.2: code before art
                {
                    Logger.LogInfo($"{who}: {obj} not found: the dropped look stays the clone's");
                    return false;
                }
                Transform fitted = DroppedModel(root, helmet);
                if (!fitted)
                {
                    Logger.LogWarning($"{who}: no dropped model found: it keeps the clone's");
                    return false;
                }
                if (fitted.Find(DropName)) return true; // already built (Quality guards anyway)

                Transform attach = root.Find("attach_skin");
                var clone = attach ? attach.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                // v2.3.1: read the SKIN's material - the per-item pelvis's only, since the
                // clone's skin renderer is rebound there (the dropped model borrows the skin,
                // not the fitted prefab).
                if (!clone || !clone.sharedMaterial || !WeaponVisuals.LoadModel(obj, out Mesh mesh, out List<string> materialNames) || !mesh)
                {
                    Logger.LogWarning($"{who}: the dropped bundle {obj} could not be built: it keeps the clone's look");
                    return false;
                }

                string groupKey = lookKey + "_drop";
                // OFF is allowed here (1.2.1): the crafted clone's own model stays hidden
                // (below), so it keeps the system's own clone behaviour (a re-Add clone in
                // a new stack shows the original, as before 2.2.0) and the dropped model
                // just shows its own look.
                Material[] mats = QualityLooks.Build(groupKey, clone.sharedMaterial, materialNames, surfacesFor)[0];

                // One wrapper carries the bundle mesh and the pickup collider; the
                // parent's own scale goes, so the negotiated dimensions hold.
                // rotation: pose the bundle to match the clone's own model, BAKED in the
                // container's space (inclined = the container's rotation back out of it):
                // v1.0.1 failures (both helmet shapes) were the container's node rotation
                // sitting on top of the mesh's own measured-space rotation, most visibly on
                // the 31-degree-inclined Mending Circlet (voxel: the ring rendered edge-on).
                var holder = new GameObject(DropName) { layer = fitted.gameObject.layer };
                holder.transform.SetParent(fitted, false);
                holder.transform.localRotation = Quaternion.Inverse(fitted.localRotation);
                Vector3 s = fitted.localScale;
                holder.transform.localScale = new Vector3(
                    Mathf.Abs(s.x) > 1e-6f ? 1f / s.x : 1f,
                    Mathf.Abs(s.y) > 1e-6f ? 1f / s.y : 1f,
                    Mathf.Abs(s.z) > 1e-6f ? 1f / s.z : 1f);

                var meshChild = new GameObject("bundle") { layer = holder.layer };
                meshChild.transform.SetParent(holder.transform, false);
                meshChild.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer rend = meshChild.AddComponent<MeshRenderer>();
                rend.sharedMaterials = mats;
                rend.shadowCastingMode = ShadowCastingMode.On;

                // v1.0.1: the dropped MODEL was a pure visual - a player could not pick it
                // up while a monster on it had the standard pickup behind it (the voxel
                // template showed exactly such a third child instance on every dropped
                // piece). The sizing follows the sizing pickup precedent (BlockDrops): a
                // box from the mesh's own bounds, on its own layer-free wrapper; and the
                // spare renderers under the parent go OFF (all of them - a pristine pelvis
                // and the parent's skin reload stay invisible forever after the first
                // PowerUp re-enables them).
                Bounds b = mesh.bounds;
                // v2.3.1: the pickup box is the bundle's own bounds (the boots are tall and
                // narrow, every piece wears its own dimensions).
                var box = holder.AddComponent<BoxCollider>();
                box.center = b.center;
                box.size = new Vector3(Mathf.Max(0.05f, b.size.x), Mathf.Max(0.03f, b.size.y), Mathf.Max(0.05f, b.size.z));

                // v2.3.1 (KEPT - voxel's call): the crafted/equipped model hides WHILE a dropped
                // item, including an enchanted one carrying the rare dropped look, is in the world.
                int hidden = 0;
                foreach (MeshRenderer r in fitted.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!r.transform.IsChildOf(holder.transform))
                    {
                        r.enabled = false;
                        hidden++;
                    }
                }
                // v1.5.0 (the helmet's ground-pin): the clone's OWN spare pickup colliders go too
                // ("Pelvis (1)"'s box with its Clothing layer and prefab LocationText; "OlympianWarrior
                // Helmet"'s with its staying-visible Item-layer piece). The BLOCK's own rule - a pickup
                // collider travels with its dropped model (BlockDrops) or pins it to the ground until
                // the next world build; a piece item has broken the same way in three episodes.
                foreach (Collider c in fitted.GetComponentsInChildren<Collider>(true))
                {
                    if (!c.transform.IsChildOf(holder.transform)) c.enabled = false;
                }

                // v2.2.0 (Quality.md 11.6, the fire drop's lesson carried forward): the owner
                // the UPGRADE reader checks - the continuing combine reads this to give the rare
                // dropped look back when the combine traded the model names (the word change
                // removed the colour asset the version suffix had carried).
                QualityLooks.Attach(fitted, groupKey, new Renderer[] { rend }, null, null, null, 0);

                Logger.LogInfo(
                    $"{who}: dropped look = {obj} ({mesh.vertexCount} verts, {b.size.x:0.00} x {b.size.z:0.00} x " +
                    $"{b.size.y:0.00} m; {hidden} clone renderer(s) hidden under '{fitted.name}')");
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError($"{who}: dropped look not available: {e}");
                return false;
            }
        }

        /// <summary>
        /// The clone's pelvis for the cap (attach: lowercase). v1.3.0: the warrior and deflector
        /// reflected "Pelvis" (capital P) - and so did the cap's FIRST
        /// version - but the erratic Valheim item-model resolution could leave the FpLid
        /// reference pointing at the wrong renderer for one player while another's pick resolved.
        /// The cap's now names the pelvis's exact child bone ("Pelvis_LeftUpLeg") and
        /// resolves by NAME, no DisabledInstancesKeeper involved. Here any attach*/"log" body
        /// root stands in (the voxel famous with a differently-seated pivot, like the helmet).
        /// </summary>
        private static Transform DroppedModel(Transform root, bool helmet)
        {
            Transform tr = helmet ? root.Find("attach") : root.Find("log");
            for (int i = 0; i < root.childCount && !tr; i++)
            {
                Transform c = root.GetChild(i);
                if (!c.name.StartsWith("attach", StringComparison.Ordinal) && c.GetComponentInChildren<MeshRenderer>(true))
                {
                    tr = c;
                }
            }
            return tr;
        }
    }
}
