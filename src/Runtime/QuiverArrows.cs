/*
 * Turns a worn quiver's loaded stacks into a short replicated text, then back into drawn arrows.
 * Summary walks the quiver's slots and writes, per stack, a prefab name and how many arrows to
 * draw. That count is the stack's share of Total across as many slots as the item's clamped
 * quality, scaled by how full the stack is. Build parses that text on any client, lays out spots
 * over the opening and hangs copies of each type's Model under the quiver mesh. ModelFor makes
 * each Model once, through FromProjectile or Fallback. Models, tinted materials, the wood material
 * and the card mesh stay in static caches for the session, shared by every arrow built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using OlympianArsenal.Weapons;
using UnityEngine;
using UnityEngine.Rendering;

namespace OlympianArsenal.Runtime
{
    // The arrows the quiver holds, drawn where you can see them. Each worn arrow
    // type is drawn as a copy of its own projectile model where the game has
    // one, and as our own arrow where it doesn't.
    internal static class QuiverArrows
    {
        // The worn quiver's ZDO key for its summary, one "prefab:count" entry
        // per stack, e.g. "fire:18,frost:16,wood:12".
        internal const string ZdoKey = "oly_quiver_arrows";

        // Our own arrow's model, drawn for types without a usable model.
        internal const string ArrowObj = "runic_quiver_arrow.obj";

        // The number of arrows drawn for a full load.
        internal static int Total = 34;

        // Whether the copies are tinted by their feather colour; plain wood
        // otherwise.
        internal static bool Tint = true;

        internal static int Version;

        // Where the arrows stand on the quiver's local mesh: the mouth's height
        // and the half-axes of its oval opening.
        private const float Mouth = 0.6f;

        private const float HalfWidth = 0.064f;

        private const float HalfDepth = 0.0427f;

        // The share of the opening the arrows are spread over.
        private const float Fill = 0.8f;
        private const float Above = 0.2f;

        // The longest arrow drawn: longer models are scaled down to it.
        private const float MaxLength = 0.77000004f;

        // The most arrows drawn for one stack.
        private const int MaxShown = 64;

        // One copy per drawn prefab, made the first time that prefab is worn and
        // kept: null where the prefab had no usable model.
        private static readonly Dictionary<string, Model> s_models = new Dictionary<string, Model>();
        /// <summary>
        /// Our own arrow's model once loaded, shared by every type that falls back to it.
        /// </summary>
        private static Model s_fallback;
        /// <summary>
        /// Set when loading our own arrow failed, so the load and its warning happen once a
        /// session.
        /// </summary>
        private static bool s_noFallback;

        // The feather colour of each arrow type, matched by a part of its prefab
        // name.
        private static readonly KeyValuePair<string, string>[] FeatherColours = {
            new KeyValuePair<string, string>("wood",     "AC875C"), new KeyValuePair<string, string>("flint",    "AA9C8E"),
            new KeyValuePair<string, string>("bronze",   "D0AE7C"), new KeyValuePair<string, string>("iron",     "666A70"),
            new KeyValuePair<string, string>("silver",   "E8E4E0"), new KeyValuePair<string, string>("obsidian", "0F1418"),
            new KeyValuePair<string, string>("fire",     "FC9F11"), new KeyValuePair<string, string>("frost",    "77A7AE"),
            new KeyValuePair<string, string>("poison",   "62AF28"), new KeyValuePair<string, string>("needle",   "42B38C"),
            new KeyValuePair<string, string>("carapace", "DB7068"), new KeyValuePair<string, string>("charred",  "514C4C"),
            new KeyValuePair<string, string>("bloodgold","B55A1D"),
        };

        // The white feather texture's average colour: a feather colour divided
        // by it gives the tint that makes the texture read as that colour.
        private static readonly Color WhiteFeatherAverage = new Color(0.5176471f, 0.5137255f, 0.49411765f);

        // The texture that marks a material as carrying the feathers.
        private const string WhiteFeatherTexture = "arrow_white";

        // Tinted copies of the feathered materials, and the plain wood arrow's
        // feathered material.
        private static readonly Dictionary<string, Material> s_tinted = new Dictionary<string, Material>();
        private static Material s_plain;

        // The plume cards an arrow type wears in place of its model's feathers,
        // matched the way FeatherColours is.
        private static readonly KeyValuePair<string, Plume>[] Plumes = {
            new KeyValuePair<string, Plume>("needle", new Plume {
                Texture = "OLY_RQ_NeedleFeather", HalfWidth = 0.045599997f, Length = 0.19f,
            }),
        };

        /// <summary>
        /// The crossed-card mesh, built on the first plume and shared by every plume after.
        /// </summary>
        private static Mesh s_cards;

        // Arrow types drawn with another prefab's projectile, by the same match.
        private static readonly KeyValuePair<string, string>[] DrawAs = {
            new KeyValuePair<string, string>("needle", "ArrowWood"),
        };

        // The shaft colour per arrow type, by the same match.
        private static readonly KeyValuePair<string, string>[] ShaftColours = {
            new KeyValuePair<string, string>("needle", "6DA973"),
        };

        // The shaft's average colour, which the shaft colours are divided by.
        private static readonly Color WhiteShaftAverage = new Color(0.34117648f, 0.2509804f, 0.15294118f);

        // Triangles of a feathered material whose UVs lie above this V are the
        // feathers.
        private const float FeatherAboveV = 0.15f;

        /// <summary>
        /// Unity's bool test on the player treats a destroyed player as missing, which gives the
        /// same empty summary as a quiver holding nothing.
        /// </summary>
        internal static string Summary(Player p) => Summary(p ? QuiverEquip.Worn(p) : null);

        internal static string Summary(ItemDrop.ItemData item)
        {
            QuiverStore.Box box = item != null ? QuiverStore.Get(item) : null;
            // A missing item, store or empty store gives the empty string, which Build reads as
            // nothing to draw.
            if (box == null || box.Items.Count == 0) return "";
            // each is the number of slots the Total drawn arrows are shared among, taken from the
            // item's quality through Quality.Clamp.
            int each = Quality.Clamp(item.m_quality);
            var sb = new StringBuilder();
            for (int c = 0; c < box.Width; c++)
            {
                ItemDrop.ItemData ch = box.At(c);
                if (ch?.m_shared == null || ch.m_stack <= 0) continue;
                string prefab = QuiverStore.Box.PrefabOf(ch);
                if (string.IsNullOrEmpty(prefab)) continue;

                // Held at 1 or more so an item with no stack size can't divide by zero below.
                int maxStack = Mathf.Max(1, ch.m_shared.m_maxStackSize);
                // A slot's share of a full load: Total split evenly over each slots, the remainder
                // going one apiece to the first slots. With Total 34 and each 3, slot 0 gets 12
                // and slots 1 and 2 get 11, adding back to 34. The share is kept between 1 and
                // MaxShown.
                int own = Mathf.Clamp(Total / each + (c < (Total % each) ? 1 : 0), 1, MaxShown);
                // Scales the share by how full the stack is, rounding up so any arrow at all shows
                // at least one: own 12 with 50 of 100 arrows gives 6, and 1 of 100 gives
                // ceil(0.12), which is 1.
                int shown = Mathf.Clamp(Mathf.CeilToInt(own * (float)ch.m_stack / maxStack),
                    1, own);
                if (sb.Length > 0) sb.Append(',');
                // Counts are written with the invariant culture so every client parses the same
                // digits back in Build.
                sb.Append(prefab).Append(':').Append(shown.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // The arrows under a quiver's mesh, rebuilt from its replicated summary.
        // Null where there is nothing to put.
        internal static GameObject Build(Transform quiverMesh, string summary)
        {
            var parts = new List<KeyValuePair<string, int>>();
            int total = 0;
            foreach (string part in summary.Split(','))
            {
                // The last colon splits name from count, so a prefab name may itself hold colons,
                // and cut > 0 rejects an entry with an empty name. Entries whose count doesn't
                // parse or isn't positive, such as "fire:0" or "fire:x", are dropped.
                int cut = part.LastIndexOf(':');
                if (cut > 0 && int.TryParse(part.Substring(cut + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int count) && count > 0)
                {
                    // Clamped again because the text comes from another client's Summary; total
                    // then sizes the spot list so every kept arrow has a spot.
                    count = Mathf.Min(count, MaxShown);
                    parts.Add(new KeyValuePair<string, int>(part.Substring(0, cut), count));
                    total += count;
                }
            }
            if (parts.Count == 0) return null;

            var folder = new GameObject("OLY_RunicQuiver_arrows");
            // The folder, every arrow and every piece take the quiver mesh's layer, so whatever
            // renders or culls the quiver by layer treats the arrows alike.
            int layer = quiverMesh.gameObject.layer;
            folder.layer = layer;
            // Parenting without keeping the world position puts the folder at the mesh's origin,
            // so every position below is in the quiver mesh's local space.
            folder.transform.SetParent(quiverMesh, false);

            // Spots over the opening in sunflower order, sorted side to side.
            var spots = new List<Vector2>(total);
            for (int i = 0; i < total; i++)
            {
                // The square root gives each spot an equal share of area, so spots spread evenly
                // instead of bunching at the centre. With total 4, spot 0 sits at r = 0.8 *
                // sqrt(0.125), about 0.28 of the half-axes, and spot 3 at 0.8 * sqrt(0.875), about
                // 0.75.
                float r = Fill * Mathf.Sqrt((i + 0.5f) / total);
                float a = i * 2.39996f; // golden angle
                // r is a fraction of each half-axis, so the spots fill an ellipse matched to the
                // opening rather than a circle.
                spots.Add(new Vector2(Mathf.Cos(a) * r * HalfWidth, Mathf.Sin(a) * r * HalfDepth));
            }
            // After sorting, consecutive spots run from one side to the other; since each stack
            // takes the next run of spots, each arrow type ends up in its own band across the
            // opening.
            spots.Sort((a, b) => a.x.CompareTo(b.x));

            int spot = 0;
            for (int p = 0; p < parts.Count; p++)
            {
                Model model = ModelFor(parts[p].Key);
                for (int i = 0; i < parts[p].Value; i++, spot++)
                {
                    // spot still advances for a type with no model, so that type's band stays
                    // empty and later stacks keep their places.
                    if (model == null) continue;
                    Vector2 st = spots[spot];
                    // h is fixed per arrow, so the variations below come out the same on every
                    // rebuild and every client. Each product taken % 1f gives a fraction in [0,
                    // 1), as h is never negative.
                    int h = spot * 7 + p * 13;
                    // The tip height lies between Fill and Fill + 0.025, so the tops are staggered
                    // a little.
                    float tip = Fill + 0.025f * ((h * 0.618f) % 1f);
                    // The lean grows with the spot's distance from the centre, up to 5 degrees at
                    // the rim (4 at Fill), plus a jitter of up to 1.5 degrees either way. Positive
                    // y tips the arrow toward +z and positive x toward +x, so the arrows fan
                    // outward. The y turn, applied first, spins each arrow about its own shaft so
                    // the feathers don't all face one way.
                    Quaternion tilt = Quaternion.Euler(
                        (st.y / HalfDepth) * 5f + (((h * 0.53f) % 1f) - 0.5f) * 3f,
                        0f,
                        -(st.x / HalfWidth) * 5f + (((h * 0.41f) % 1f) - 0.5f) * 3f)
                        * Quaternion.Euler(0f, ((h * 137.5f) % 360f), 0f);

                    // The arrow turns about the point where it crosses the mouth: its centre lies
                    // along the tilted axis, tip - Length/2 - Mouth from that point, so its top
                    // end reaches the tip height. Untilted, with tip 0.8 and Length 0.77, the
                    // centre sits at 0.415 and the arrow spans 0.03 to 0.8.
                    Vector3 pos = new Vector3(st.x, Mouth, st.y)
                        + tilt * new Vector3(0f, tip - model.Length / 2f - Mouth, 0f);

                    var arrow = new GameObject("arrow");
                    arrow.layer = layer;
                    arrow.transform.SetParent(folder.transform, false);
                    arrow.transform.localPosition = pos;
                    arrow.transform.localRotation = tilt;

                    // Each piece becomes its own object, with its local transform read back out of
                    // the piece's Normal matrix: position from the last column, then rotation and
                    // scale.
                    foreach (Piece piece in model.Pieces)
                    {
                        Matrix4x4 n = piece.Normal;
                        var go = new GameObject("piece") { layer = layer };
                        go.transform.SetParent(arrow.transform, false);
                        go.transform.localPosition = n.GetColumn(3);
                        go.transform.localRotation = n.rotation;
                        go.transform.localScale = n.lossyScale;

                        var mf = go.AddComponent<MeshFilter>();
                        // Meshes and materials are shared, not copied: every arrow of a type draws
                        // the cached Model's objects, so editing them through one renderer would
                        // change them all.
                        mf.sharedMesh = piece.Mesh;
                        var mr = go.AddComponent<MeshRenderer>();
                        mr.sharedMaterials = piece.Mats;
                    }
                }
            }
            return folder;
        }

        // One prefab's copy, made once: our own arrow stands in where the
        // prefab had nothing to take.
        private static Model ModelFor(string prefab)
        {
            // Tinted and plain copies are kept apart.
            string key = Tint ? prefab : prefab + "#plain";
            Model model;
            // A cached null still means no model for this prefab, so such a prefab is looked up
            // once and then always takes the fallback. Fallback can itself return null, and Build
            // then skips those arrows.
            if (s_models.TryGetValue(key, out model)) return model ?? Fallback();
            model = FromProjectile(prefab);
            s_models[key] = model;
            // The result is cached before falling back, so a missing model is never looked for
            // again under this key.
            return model ?? Fallback();
        }

        // Null when the prefab has no projectile, or its projectile no mesh.
        private static Model FromProjectile(string prefab)
        {
            // A DrawAs entry only swaps the prefab whose projectile is read; tint, shaft colour
            // and plume below are still chosen by the worn prefab's name.
            string source = DrawAsFor(prefab) ?? prefab;
            var source_go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(source) : null;
            var meshDrop = source_go ? source_go.GetComponent<ItemDrop>() : null;
            // The projectile is taken from the item's attack; a missing link anywhere gives a null
            // projectile and so the fallback.
            var projectile = meshDrop?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            if (!projectile)
            {
                Jotunn.Logger.LogInfo("Runic Quiver: " + prefab + " has no projectile; its arrows use our own arrow");
                return null;
            }

            Transform root = projectile.transform;
            var pieces = new List<KeyValuePair<MeshFilter, Matrix4x4>>();
            Bounds bounds = default;
            bool any = false;
            var dims = new StringBuilder();

            // Inactive children are searched too, so ActiveUnder, which checks each object's own
            // active flag, decides which pieces count. Pieces without a mesh, without a renderer
            // or with a disabled renderer are left out.
            foreach (MeshFilter mf in projectile.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (!mf.sharedMesh || !mr || !mr.enabled || !ActiveUnder(mf.transform, root))
                    continue;
                // Carries the piece from its own space into the projectile root's space, so the
                // result doesn't depend on where the prefab itself stands in the world.
                Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                pieces.Add(new KeyValuePair<MeshFilter, Matrix4x4>(mf, m));

                // Each piece's bounds are boxed in root space and merged; the first one starts the
                // box, since a default Bounds would pull the origin into it.
                Bounds b = Transformed(mf.sharedMesh.bounds, m);
                if (any) bounds.Encapsulate(b); else { bounds = b; any = true; }
                // dims only gathers piece, mesh, material and shader names for the log line at the
                // end.
                dims.Append(" " + mf.name + ":" + mf.sharedMesh.name + "["
                    + string.Join("/", Array.ConvertAll(mr.sharedMaterials,
                        (Material x) => !x ? "-" : (x.name + "<" + (x.shader ? x.shader.name : "?") + ">"))) + "]");
            }
            if (!any)
            {
                Jotunn.Logger.LogInfo("Runic Quiver: " + prefab + "'s projectile " + projectile.name + " has no mesh; its arrows use our own arrow");
                return null;
            }

            // The longest side of the bounds is the arrow's axis.
            Vector3 size = bounds.size;
            // Ties prefer z, then y: a size of (0.02, 0.02, 0.9) picks forward and gives a length
            // of 0.9.
            Vector3 axis = (size.z >= size.x && size.z >= size.y) ? Vector3.forward
                         : (size.y >= size.x) ? Vector3.up : Vector3.right;
            float length = Vector3.Dot(size, axis);

            // With Tint off, no tint, shaft colour or plume is chosen, so Feathers leaves meshes
            // whole and Plain then swaps in the wood arrow's feathered material.
            Color? tint = Tint ? TintFor(prefab) : null;
            Color? shaft = Tint ? ShaftTintFor(prefab) : null;
            Plume plume = Tint ? PlumeFor(prefab) : null;
            Material featherMat = null;
            var subMeshes = new List<KeyValuePair<Mesh, Material[]>>();
            Vector3 fanSum = Vector3.zero;
            int fanCount = 0;
            foreach (KeyValuePair<MeshFilter, Matrix4x4> p in pieces)
            {
                Material[] sm = p.Key.GetComponent<MeshRenderer>().sharedMaterials;
                List<Vector3> fan;
                Material headMat;
                KeyValuePair<Mesh, Material[]> p2 = Feathers(p.Key.sharedMesh, sm, tint, shaft, plume != null,
                    prefab, out fan, out headMat);
                if (!Tint) p2 = new KeyValuePair<Mesh, Material[]>(p2.Key, Plain(p2.Value));
                if (headMat) featherMat = headMat;
                subMeshes.Add(p2);
                // Feather points come back even without a tint, since Feathers gathers them before
                // checking for one, so the flip below works for plain arrows too. They are carried
                // into root space to match the bounds.
                foreach (Vector3 v in fan) { fanSum += p.Value.MultiplyPoint3x4(v); fanCount++; }
            }

            // If the feathers lie along the axis from the bounds centre, the
            // axis is turned round so the feathers end up on top.
            if (fanCount > 0 && Vector3.Dot(fanSum / fanCount - bounds.center, axis) > 0f)
                axis = -axis;

            // Models longer than MaxLength are scaled down to it.
            float scale = length > MaxLength ? MaxLength / length : 1f;
            // Read right to left: the bounds centre moves to the pivot, the axis turns to point
            // down so the feathers point up, then the whole is scaled. A length of 0.9 gives a
            // scale of about 0.86 and a model length of 0.77.
            Matrix4x4 normal = Matrix4x4.Scale(Vector3.one * scale)
                // The axis turned down, the bounds centre at the pivot.
                * Matrix4x4.Rotate(Quaternion.FromToRotation(axis, Vector3.down))
                * Matrix4x4.Translate(-bounds.center);

            // Length is the scaled length, which Build uses to put the top end at the tip height.
            var model = new Model { Length = length * scale };
            for (int i = 0; i < pieces.Count; i++)
            {
                // Each piece's Normal takes it from its mesh space into root space and then into
                // the arrow's frame.
                var piece = new Piece { Mesh = subMeshes[i].Key, Mats = subMeshes[i].Value, Normal = normal * pieces[i].Value };
                // The head is squeezed only after Normal is set, because SqueezeHead measures
                // heights in the arrow's frame.
                SqueezeHead(piece, dims);
                model.Pieces.Add(piece);
            }

            // Arrows with a plume get its cards on top, tinted with the
            // feather colour.
            if (plume != null && featherMat && tint.HasValue)
            {
                // The cards stand half the length above the centre, at the arrow's top end.
                // featherMat exists only where Feathers found feathers and had a tint, so plain
                // arrows never get cards.
                Piece card = PlumeCards(plume, featherMat, tint.Value, prefab, model.Length / 2f);
                if (card != null)
                {
                    model.Pieces.Add(card);
                    dims.Append(string.Format(" plume[{0} {1:0.0} x {2:0} cm]",
                        plume.Texture, plume.HalfWidth * 100f, plume.Length * 100f));
                }
            }

            Jotunn.Logger.LogInfo(string.Format("Runic Quiver: {0} arrows from {1}{2}, length {3:0.00} m (x{4:0.00}), ",
                    prefab, projectile.name, source != prefab ? " (drawn as " + source + ")" : "", length, scale)
                + string.Format("feather points {0}, tint {1}:{2}",
                    fanCount, tint.HasValue ? "#" + ColorUtility.ToHtmlStringRGB(tint.Value) : "none", dims));
            return model;
        }

        // Our own arrow, loaded once; null for the session if it isn't there.
        private static Model Fallback()
        {
            // A loaded fallback and a failed load both return here, so the file is read once and
            // the warning is given once.
            if (s_fallback != null || s_noFallback) return s_fallback;

            Mesh mesh;
            Material[] mats;
            if (!RunicQuiver.LoadPlain(ArrowObj, out mesh, out mats))
            {
                s_noFallback = true;
                Jotunn.Logger.LogWarning("Runic Quiver: " + ArrowObj + " not found; arrow types without a model show nothing");
                return null;
            }
            Bounds bounds = mesh.bounds;
            // The length is read off the mesh's y extent, and the mesh is only centred, not turned
            // or scaled, so this model's own y axis must run along its shaft.
            s_fallback = new Model { Length = bounds.size.y };
            s_fallback.Pieces.Add(new Piece { Mesh = mesh, Mats = mats, Normal = Matrix4x4.Translate(-bounds.center) });
            return s_fallback;
        }

        // Every material that carries the white feather texture takes the
        // game's own wood arrow's feathered material instead.
        private static Material[] Plain(Material[] mats)
        {
            Material wood = PlainMaterial();
            // Without the wood arrow's material the materials stay as they are.
            if (!wood) return mats;
            Material[] plained = null;
            for (int i = 0; i < mats.Length; i++)
            {
                Texture tex = mats[i] ? mats[i].mainTexture : null;
                if (!tex || tex.name != WhiteFeatherTexture || mats[i] == wood) continue;
                // The array is cloned on the first swap only, so the array handed in is never
                // changed, and it is returned as it is when nothing matched.
                if (plained == null) plained = (Material[])mats.Clone();
                plained[i] = wood;
            }
            return plained ?? mats;
        }

        // The game's wood arrow's feathered material, found once.
        private static Material PlainMaterial()
        {
            // Unity's bool test also catches a destroyed material. A search that finds nothing
            // isn't cached, so it runs again on the next call.
            if (s_plain) return s_plain;
            GameObject woodArrow = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("ArrowWood") : null;
            GameObject projectile = woodArrow ? woodArrow.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
            if (!projectile) return null;
            foreach (MeshRenderer renderer in projectile.GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (Material mat in renderer.sharedMaterials)
                {
                    if (mat && mat.mainTexture && mat.mainTexture.name == WhiteFeatherTexture)
                        return s_plain = mat;
                }
            }
            return null;
        }

        // The plume a prefab's arrows wear, if any.
        private static Plume PlumeFor(string prefab)
        {
            // Matching is by lower-case substring and the first entry wins, as for every name
            // table here.
            string lower = prefab.ToLowerInvariant();
            foreach (KeyValuePair<string, Plume> pair in Plumes)
                if (lower.Contains(pair.Key))
                    return pair.Value;
            return null;
        }

        // Two crossed cards standing on top of the shaft, tinted with the
        // feather colour.
        private static Piece PlumeCards(Plume plume, Material featherMat, Color tint, string prefab, float top)
        {
            Texture2D tex = WeaponVisuals.GetTexture(plume.Texture);
            if (!tex) return null;

            // The card mesh is built once. Each card is a quad from -1 to 1 across and -1 to 0 in
            // height, so once scaled by the plume it hangs down from the top end over
            // plume.Length. The first card lies in the x-y plane and the second in the z-y plane,
            // crossing at the shaft.
            if (!s_cards)
            {
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                var squad = new List<int>();
                for (int c = 0; c < 2; c++)
                {
                    int vs = verts.Count;
                    for (int side = 0; side < 4; side++)
                    {
                        float t = side == 0 || side == 3 ? -1f : 1f;
                        float back = side < 2 ? -1f : 0f;
                        verts.Add(c == 0 ? new Vector3(t, back, 0f) : new Vector3(0f, back, t));
                        // U runs 0 to 1 across and V from 0 at the bottom to 1 at the top, so the
                        // whole texture maps onto each card.
                        uvs.Add(new Vector2((t + 1f) / 2f, back + 1f));
                    }
                    // Two triangles per card, over corners 0-2-1 and 0-3-2.
                    squad.AddRange(new[] { vs, vs + 2, vs + 1, vs, vs + 3, vs + 2 });
                }
                s_cards = new Mesh { name = "OLY_RQ_plume_cards" };
                s_cards.SetVertices(verts);
                s_cards.SetUVs(0, uvs);
                s_cards.SetTriangles(squad, 0);
                s_cards.RecalculateNormals();
                s_cards.RecalculateBounds();
            }

            // The key holds "#plume#" and the source material's instance, so it can't meet the
            // keys Tinted makes for the same prefab and material.
            string key = featherMat.GetInstanceID() + "#plume#" + prefab;
            Material mat;
            if (!s_tinted.TryGetValue(key, out mat) || !mat)
            {
                // A copy of the feathered material with the plume texture swapped in, so it keeps
                // that material's shader and settings. A cached copy that was destroyed tests
                // false and is made again.
                mat = new Material(featherMat) { name = featherMat.name + "_oly_plume_" + prefab, mainTexture = tex };
                mat.color = tint;
                s_tinted[key] = mat;
            }
            return new Piece
            {
                Mesh = s_cards,
                Mats = new[] { mat },
                Normal = Matrix4x4.TRS(new Vector3(0f, top, 0f), Quaternion.identity,
                    new Vector3(plume.HalfWidth, plume.Length, plume.HalfWidth)),
            };
        }

        /// <summary>
        /// A plume's card size in the arrow's scaled frame: HalfWidth across each card and Length
        /// down from the top end. Texture is looked up by name through WeaponVisuals.GetTexture.
        /// </summary>
        private class Plume
        {
            public string Texture;
            public float HalfWidth;
            public float Length;
        }

        /// <summary>
        /// One drawn part of a Model. Normal takes the mesh from its own space into the arrow's
        /// frame, where the shaft runs along y with the centre at the origin.
        /// </summary>
        private class Piece
        {
            public Mesh Mesh;
            public Material[] Mats;
            public Matrix4x4 Normal;
        }

        /// <summary>
        /// A prefab's drawn arrow: its pieces and its length along y after scaling, which for
        /// projectile models never exceeds MaxLength.
        /// </summary>
        private class Model
        {
            public float Length;
            public readonly List<Piece> Pieces = new List<Piece>();
        }

        // The prefab a prefab's arrows are drawn as instead, if it exists.
        private static string DrawAsFor(string prefab)
        {
            // A match whose target prefab can't be found is passed over, so the worn prefab's own
            // projectile is read instead.
            string lower = prefab.ToLowerInvariant();
            foreach (KeyValuePair<string, string> pair in DrawAs)
                if (lower.Contains(pair.Key) && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(pair.Value))
                    return pair.Value;
            return null;
        }

        // A shaft's tint: its colour divided by the shaft's average colour.
        private static Color? ShaftTintFor(string prefab)
        {
            string lower = prefab.ToLowerInvariant();
            foreach (KeyValuePair<string, string> pair in ShaftColours)
            {
                Color colour;
                // Each channel is divided by the shaft average, so channels can exceed 1: a green
                // of 0.5 over the average's 0.251 gives about 1.99.
                if (lower.Contains(pair.Key) && ColorUtility.TryParseHtmlString("#" + pair.Value, out colour))
                    return new Color(colour.r / WhiteShaftAverage.r, colour.g / WhiteShaftAverage.g,
                        colour.b / WhiteShaftAverage.b, 1f);
            }
            return null;
        }

        // An arrow's feather colour off its prefab name.
        internal static Color? Feather(string prefab)
        {
            // Unlike TintFor, the colour is returned as it is, not divided by the texture's
            // average.
            if (string.IsNullOrEmpty(prefab)) return null;
            string lower = prefab.ToLowerInvariant();
            foreach (KeyValuePair<string, string> pair in FeatherColours)
            {
                Color colour;
                if (lower.Contains(pair.Key) && ColorUtility.TryParseHtmlString("#" + pair.Value, out colour))
                    return colour;
            }
            return null;
        }

        // An arrow's feather tint: the feather colour divided by the white
        // feather texture's average, so the tinted texture reads as that colour.
        private static Color? TintFor(string prefab)
        {
            string lower = prefab.ToLowerInvariant();
            foreach (KeyValuePair<string, string> pair in FeatherColours)
            {
                Color colour;
                // A feather red of 0.5 over the average's 0.518 gives about 0.97. Channels come
                // out above 1 where the colour is brighter than the texture's average.
                if (lower.Contains(pair.Key) && ColorUtility.TryParseHtmlString("#" + pair.Value, out colour))
                    return new Color(colour.r / WhiteFeatherAverage.r, colour.g / WhiteFeatherAverage.g,
                        colour.b / WhiteFeatherAverage.b, 1f);
            }
            return null;
        }

        // Splits the feathers off every material that carries the white
        // feather texture - the triangles whose UVs lie above FeatherAboveV -
        // into sub-meshes of their own with a tinted copy of that material.
        // The feather points are handed back so the caller can tell the tail
        // end. Without a tint, or without feathers, the mesh is left as it is.
        private static KeyValuePair<Mesh, Material[]> Feathers(Mesh mesh, Material[] mats, Color? tint, Color? shaft, bool drop, string prefab, out List<Vector3> fan, out Material featherMat)
        {
            fan = new List<Vector3>();
            featherMat = null;
            var intact = new KeyValuePair<Mesh, Material[]>(mesh, mats);
            // Reading UVs and vertices needs CPU access, so an unreadable mesh is left whole and
            // gives no feather points, and so no axis flip.
            if (!mesh.isReadable) return intact;
            Vector2[] uvs = mesh.uv;
            Vector3[] verts = mesh.vertices;
            // A mesh without UVs gives an empty uv array and is left whole.
            if (uvs == null || uvs.Length != verts.Length) return intact;

            // Only sub-meshes that have a material are looked at, and the copy below keeps just
            // these n.
            int n = Mathf.Min(mesh.subMeshCount, mats.Length);
            var keep = new List<int[]>();
            var feathers = new List<KeyValuePair<int, int[]>>();
            for (int sm = 0; sm < n; sm++)
            {
                int[] tris = mesh.GetTriangles(sm);
                Texture tex = mats[sm] ? mats[sm].mainTexture : null;
                // Sub-meshes without the white feather texture are kept whole.
                if (!tex || tex.name != WhiteFeatherTexture)
                {
                    keep.Add(tris);
                    continue;
                }
                var stay = new List<int>(tris.Length);
                var feather = new List<int>();
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    // A triangle is sorted by the mean V of its three corners: V of 0.1, 0.2 and
                    // 0.3 averages 0.2, which is above 0.15, so it counts as feather.
                    float v = (uvs[tris[t]].y + uvs[tris[t + 1]].y + uvs[tris[t + 2]].y) / 3f;
                    List<int> dest = v > FeatherAboveV ? feather : stay;
                    dest.Add(tris[t]); dest.Add(tris[t + 1]); dest.Add(tris[t + 2]);
                }
                keep.Add(stay.ToArray());
                if (feather.Count > 0) feathers.Add(new KeyValuePair<int, int[]>(sm, feather.ToArray()));
                // Points are taken per triangle corner, so a vertex shared by several feather
                // triangles weighs more in the average the caller makes.
                foreach (int v in feather) fan.Add(verts[v]);
            }
            // The split is applied only with a tint. Otherwise the original mesh and materials go
            // back, but fan still holds the points.
            if (feathers.Count == 0 || !tint.HasValue) return intact;

            // The first feathered sub-mesh's material is handed back as the base for plume cards.
            featherMat = mats[feathers[0].Key];
            // The split works on a copy, so the source mesh is left as it is.
            var copy = UnityEngine.Object.Instantiate(mesh);
            copy.name = mesh.name + "_oly_feathers";
            int extra = drop ? 0 : feathers.Count; // plumed arrows drop the model's feathers for their cards
            // With drop set, the feather triangles go into no sub-mesh at all, so the model keeps
            // only what stayed below the feather line.
            copy.subMeshCount = n + extra;
            var out_mats = new Material[n + extra];
            for (int sm = 0; sm < n; sm++)
            {
                copy.SetTriangles(keep[sm], sm);
                out_mats[sm] = mats[sm];
                // Only the feathered sub-meshes take the shaft tint, so just the triangles left in
                // them after the split are recoloured.
                if (shaft.HasValue && feathers.Exists(f => f.Key == sm))
                    out_mats[sm] = Tinted(mats[sm], shaft.Value, prefab + "#shaft");
            }
            for (int i = 0; i < extra; i++)
            {
                // Feather triangles go into new sub-meshes after the n originals, each with a
                // tinted copy of the material they came from.
                copy.SetTriangles(feathers[i].Value, n + i);
                out_mats[n + i] = Tinted(mats[feathers[i].Key], tint.Value, prefab);
            }
            return new KeyValuePair<Mesh, Material[]>(copy, out_mats);
        }

        // A material tinted for one key, cached per source material.
        private static Material Tinted(Material src, Color tint, string key)
        {
            // The key joins the source material's instance ID to the caller's key, so one prefab
            // tinted from two source materials gets two copies. The name takes the part after the
            // first '#', such as the prefab followed by "#shaft".
            key = src.GetInstanceID() + "#" + key;
            Material mat;
            // A cached copy that has been destroyed tests false and is made again.
            if (!s_tinted.TryGetValue(key, out mat) || !mat)
            {
                mat = new Material(src) { name = src.name + "_oly_" + key.Substring(key.IndexOf('#') + 1) };
                mat.color = tint;
                s_tinted[key] = mat;
            }
            return mat;
        }

        // Heads drawn narrower, per material name: below x metres in the
        // arrow's frame the model's width is scaled by y.
        private static readonly Dictionary<string, Vector2> HeadParts = new Dictionary<string, Vector2> {
            { "Bolts_mat", new Vector2(0.1f, 0.42f) },
        };

        // Squeezes a piece's head where one of its materials is in HeadParts,
        // on a copy of its mesh.
        private static void SqueezeHead(Piece piece, StringBuilder log)
        {
            // An entry's x is the height in the arrow's frame and its y the width factor.
            Vector2 part = Vector2.zero;
            bool found = false;
            foreach (Material mat in piece.Mats)
            {
                // " (Instance)" is stripped so a material renamed on instancing still matches; the
                // first matching material decides.
                if (mat && HeadParts.TryGetValue(mat.name.Replace(" (Instance)", ""), out part))
                {
                    found = true;
                    break;
                }
            }
            if (!found) return;

            // The mesh is copied so the shared one isn't changed; where no readable copy can be
            // made, the head stays as it is.
            Mesh mesh = ReadableCopy(piece.Mesh, log);
            if (!mesh) return;

            Matrix4x4 normal = piece.Normal;
            Matrix4x4 back = normal.inverse;
            Vector3[] verts = mesh.vertices;
            int squeezed = 0;
            for (int i = 0; i < verts.Length; i++)
            {
                // Each vertex moves into the arrow's frame, is squeezed there and goes back
                // through the inverse, so Normal still fits. With entry (0.1, 0.42), a point at
                // (0.01, -0.3, 0.005) becomes (0.0042, -0.3, 0.0021). Everything below 0.1 is
                // narrowed, not just the tip.
                Vector3 v = normal.MultiplyPoint3x4(verts[i]);
                if (v.y >= part.x) continue;
                v.x *= part.y;
                v.z *= part.y;
                verts[i] = back.MultiplyPoint3x4(v);
                squeezed++;
            }
            // Bounds are recalculated because the vertices moved.
            mesh.vertices = verts;
            mesh.RecalculateBounds();
            piece.Mesh = mesh;
            log.Append(string.Format(" head[{0}: {1}/{2} points below {3:0.00} m squeezed to {4:0%}]",
                mesh.name, squeezed, verts.Length, part.x, part.y));
        }

        // A readable copy of a mesh, read back from its GPU buffers where the
        // mesh itself isn't readable; null where that fails too.
        private static Mesh ReadableCopy(Mesh src, StringBuilder log)
        {
            if (src.isReadable)
            {
                Mesh copy = UnityEngine.Object.Instantiate(src);
                copy.name = src.name + "_oly_head";
                return copy;
            }
            Mesh mesh = null;
            try
            {
                // Validation, notifying users and recalculating bounds are skipped while the raw
                // bytes go in; the bounds are copied from the source at the end.
                MeshUpdateFlags flags = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers
                    | MeshUpdateFlags.DontRecalculateBounds;
                mesh = new Mesh { name = src.name + "_oly_head", indexFormat = src.indexFormat };
                // The new mesh takes the source's vertex count and layout, so each stream's bytes
                // can be copied as they are.
                mesh.SetVertexBufferParams(src.vertexCount, src.GetVertexAttributes());
                for (int stream = 0; stream < src.vertexBufferCount; stream++)
                {
                    // Each buffer handle is disposed once its bytes are read; count times stride
                    // is its size in bytes.
                    using (GraphicsBuffer buffer = src.GetVertexBuffer(stream))
                    {
                        byte[] data = new byte[buffer.count * buffer.stride];
                        buffer.GetData(data);
                        mesh.SetVertexBufferData(data, 0, 0, data.Length, stream, flags);
                    }
                }
                using (GraphicsBuffer buffer = src.GetIndexBuffer())
                {
                    byte[] data = new byte[buffer.count * buffer.stride];
                    buffer.GetData(data);
                    // The index buffer takes the source's index format, so its indices copy byte
                    // for byte.
                    mesh.SetIndexBufferParams(buffer.count, src.indexFormat);
                    mesh.SetIndexBufferData(data, 0, 0, data.Length, flags);
                }
                mesh.subMeshCount = src.subMeshCount;
                for (int sm = 0; sm < src.subMeshCount; sm++)
                    mesh.SetSubMesh(sm, src.GetSubMesh(sm), flags);
                mesh.bounds = src.bounds;
                return mesh;
            }
            catch (Exception e)
            {
                // Any failure during the read-back is logged on the model's line and gives null,
                // leaving the head unsqueezed.
                log.Append(" head[" + src.name + ": the game won't let the model be read (" + e.GetType().Name + ": " + e.Message + "); left as it is]");
                if (mesh) UnityEngine.Object.Destroy(mesh);
                return null;
            }
        }

        // Whether every object from t up to root is active.
        private static bool ActiveUnder(Transform t, Transform root)
        {
            // Walks parent by parent. The root's own flag isn't checked, and a t not under root is
            // walked to the top of its hierarchy.
            for (; t && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // A bounds box carried through a matrix, as the box around the result.
        private static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            Vector3 centre = m.MultiplyPoint3x4(b.center);
            Vector3 ext = b.extents;
            // Each half-axis is carried through the matrix and the absolute parts are summed per
            // axis, giving the box around the turned box. Extents of (0.5, 0.01, 0.01) turned 90
            // degrees about y give half-sizes of (0.01, 0.01, 0.5).
            Vector3 x = m.MultiplyVector(new Vector3(ext.x, 0f, 0f));
            Vector3 y = m.MultiplyVector(new Vector3(0f, ext.y, 0f));
            Vector3 z = m.MultiplyVector(new Vector3(0f, 0f, ext.z));
            Vector3 half = new Vector3(
                Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            // Bounds takes a full size, so the half-sizes are doubled.
            return new Bounds(centre, half * 2f);
        }
    }
}
