/*
 * Draws a HUD row of up to eight arrow slots for the active quiver box and keeps it placed beside
 * the other HUD pieces. Build creates every slot, plate, chain and spear graphic once, all hidden.
 * Tick runs each frame: it first calls Arrange to choose an anchor and per-slot positions for the
 * selected place, then fills in icons, rim colours, scales and counts. Arrange passes its
 * positions to Chains and Spear, and Size keeps each count plate at its slot's foot when the held
 * slot grows. Most writes are skipped when the stored value already matches, so an unchanged row
 * costs little per frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Keeps one fixed set of graphics for eight slots and only shows, moves and recolours them
    /// after Build; the chain texture is the one thing made later, once, on first need.
    /// </summary>
    internal sealed class HudQuiver : HudPart
    {
        // --- reads ---------------------------------------------------------

        private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> StatusIcons =
            AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");

        // --- state ---------------------------------------------------------

        private readonly HudQuiver.Slot[] m_slots = new HudQuiver.Slot[8];

        // Slot geometry; the Sprite table's "quiver" numbers override the radius
        // and the plate radius.
        private float m_r = 31.2f;

        /// <summary>
        /// Radius of a count plate; PlateBelow and the edge layout add it to find how far below a
        /// slot's centre the plate's lower edge reaches.
        /// </summary>
        private float m_plateR = 12.5f;

        /// <summary>
        /// Half the frame sprite's width, taken from q_frame when that sprite reports a width;
        /// Build doubles it for the frame and rim size, and the minimap layout uses it for the
        /// row's outer half-width.
        /// </summary>
        private float m_frameHalf = 37.2f;

        /// <summary>
        /// Half the plate sprite's width, doubled in Build for the plate image's size.
        /// </summary>
        private float m_plateHalf = 16.5f;

        /// <summary>
        /// Reused four-corner buffer for GetWorldCorners, where index 0 is the bottom-left corner
        /// and index 2 the top-right.
        /// </summary>
        private readonly Vector3[] m_corners = new Vector3[4];

        /// <summary>
        /// Reused list that IconsBottom fills with each status icon's graphics, so the per-frame
        /// scan allocates no new list.
        /// </summary>
        private readonly List<Graphic> m_graphics = new List<Graphic>();

        /// <summary>
        /// One chain image per slot, each under a pivot turned -90 degrees so a chain's length runs
        /// downward from its top point.
        /// </summary>
        private readonly RawImage[] m_chains = new RawImage[8];

        /// <summary>
        /// Per slot, the height a chain hangs from, in row units; NaN means that slot has no chain.
        /// Arrange resets all eight to NaN on every call before a layout fills any.
        /// </summary>
        private readonly float[] m_chainTops = new float[8];

        // A chain's width.
        private float m_chainW = 7.6f;

        /// <summary>
        /// Scale each visible slot will be drawn at this tick, filled by Arrange before placement
        /// so Chains can end a chain at the grown slot's top edge.
        /// </summary>
        private readonly float[] m_scaleNow = new float[8];

        /// <summary>
        /// Seven wraps, one for each gap between eight neighbouring slots.
        /// </summary>
        private readonly Image[] m_wraps = new Image[8 - 1];

        /// <summary>
        /// Count text colour for normal stock.
        /// </summary>
        private static readonly Color Cream = HudUi.Rgb(246, 240, 228, 1f);

        /// <summary>
        /// Count colour once a stack is at or below the configured low mark.
        /// </summary>
        private static readonly Color Low = HudUi.Rgb(255, 84, 64, 1f);

        /// <summary>
        /// Rim base colour when the arrow type has no feather colour or the slot has no prefab
        /// name.
        /// </summary>
        private static readonly Color NoFeather = HudUi.Rgb(200, 192, 180, 1f);

        // What a dark feather is lifted towards, so it still reads on the slots.
        private static readonly Color Slate = HudUi.Rgb(110, 140, 185, 1f);

        // Where the crest's middle and left marks sit; the Sprite table's spots
        // override them.

        private Vector2 m_crestMid = new Vector2(-208.0f, 220.08f);

        private Vector2 m_crestLeft = new Vector2(-274.45f, 205.23f);

        // The god-wheel's pivot, in those same terms.

        private Vector2 m_wheel = new Vector2(-208.0f, 164.0f);

        // How far the crest and wheel marks are lifted, from the Sprite table's
        // "guardian" and "armor.circle" lines.

        private float m_liftCrest = 1.3f;

        private float m_liftArmor = 16.8f;

        // The icons of items with no sprite, so the faded hold stays drawn when
        // the stack is empty; cached by prefab name.
        private static readonly Dictionary<string, Sprite> s_lockedIcons = new Dictionary<string, Sprite>();

        // The crest ring's centre height for one to four arrows.

        private static readonly float[] CrownY = new float[] { 166.3f, 145.7f, 172.5f, 172.5f };

        public override string Name
        {
            get { return "quiver"; }
        }

        /// <summary>
        /// True when the arrow-row setting entry is null or enabled.
        /// </summary>
        public override bool Wanted
        {
            get { return HudSettings.ArrowRow == null || HudSettings.ArrowRow.Value; }
        }

        /// <summary>
        /// Builds the hierarchy once, in a sibling order that sets draw order: bare crest art,
        /// chains, spear, slot frames with icons, and last the plates container, so every count
        /// plate draws above every frame. Spots must run first, because it supplies the crest lift
        /// used to place the bare art.
        /// </summary>
        public override void Build(RectTransform parent, Hud hud)
        {
            Root = HudUi.Node("OLY_HudQuiver", parent);
            // The group lets Tick fade the whole row with one alpha. Switching off interactable
            // and raycast blocking keeps the row from catching clicks.
            m_group = Root.gameObject.AddComponent<CanvasGroup>();
            m_group.interactable = false;
            m_group.blocksRaycasts = false;

            Spots();

            // The bare crest art, shown when nothing is equipped.
            m_bareNode = HudUi.Node("Bare", Root);
            m_bareNode.anchoredPosition = new Vector2(0f, m_liftCrest);
            HudUi.Sprite(m_bareNode, "r_frame_crest_bare");
            HudUi.Show(m_bareNode, false);

            // The chains behind the row.
            m_chainNode = HudUi.Node("Chains", Root);
            for (int i = 0; i < 8; i++)
            {
                RectTransform anchor = HudUi.Node("Chain" + i, m_chainNode);
                // A left-middle pivot plus the -90 degree turn makes the image's width axis point
                // down, so Chains sets a chain's length as its width and its anchored position as
                // the top end.
                anchor.pivot = new Vector2(0f, 0.5f);
                anchor.localRotation = Quaternion.Euler(0f, 0f, -90f);
                m_chains[i] = anchor.gameObject.AddComponent<RawImage>();
                m_chains[i].raycastTarget = false;
                HudUi.Show(m_chains[i], false);
            }

            // The spear drawn along the row.
            m_spearNode = HudUi.Node("Spear", Root);
            RectTransform shaft = HudUi.Node("Shaft", m_spearNode);
            m_shaft = shaft.gameObject.AddComponent<RawImage>();
            m_shaft.raycastTarget = false;
            Sprite shaft_sprite = HudArt.Sprite("q_spear_shaft");
            // The sprite's texture goes on a RawImage so Spear can crop it with uvRect; with no
            // sprite the texture stays unset.
            if ((bool)shaft_sprite)
            {
                m_shaft.texture = shaft_sprite.texture;
            }

            for (int i = 0; i < m_wraps.Length; i++)
            {
                m_wraps[i] = HudUi.Centred(m_spearNode, "Wrap" + i, HudArt.Sprite("q_spear_wrap"), 0f, 0f,
                    6.5f, 13.5f);
            }

            m_spearEnd = HudUi.Centred(m_spearNode, "End", HudArt.Sprite("q_spear_end"), 0f, 0f,
                54f, 59f);
            HudUi.Show(m_spearNode, false);

            // Read after Spots. Index 0 is the slot radius, 1 the icon base size and 2 the plate
            // radius. With fewer than three entries the radius defaults stay, while the icon size
            // needs only two entries.
            float[] nums = HudArt.Numbers("quiver");
            if (nums != null && nums.Length >= 3)
            {
                m_r = nums[0];
                m_plateR = nums[2];
            }
            Rect frame_rect = HudArt.SpriteRect("q_frame");
            // A zero width means the sprite rect was not found, so the authored half-width stays.
            if (frame_rect.width > 0f)
            {
                m_frameHalf = frame_rect.width * 0.5f;
            }
            Rect plate_rect = HudArt.SpriteRect("q_plate");
            if (plate_rect.width > 0f)
            {
                m_plateHalf = plate_rect.width * 0.5f;
            }
            // Icon edge length is the listed base size, or 22.8 when missing, times 1.45; the
            // default gives 33.06.
            float icon = (nums != null && nums.Length >= 2 ? nums[1] : 22.8f) * 1.45f;
            float frame = m_frameHalf * 2f;
            float plate = m_plateHalf * 2f;

            // Frame, rim, rim core and icon are stacked in that order inside each slot node, so
            // the icon draws over the rims.
            for (int i = 0; i < 8; i++)
            {
                HudQuiver.Slot s = new HudQuiver.Slot();
                s.Node = HudUi.Node("Slot" + i, Root);
                s.Frame = HudUi.Centred(s.Node, "Frame", HudArt.Sprite("q_frame"), 0f, 0f, frame, frame);
                s.Rim = HudUi.Centred(s.Node, "Rim", HudArt.Sprite("q_rim"), 0f, 0f, frame, frame);
                s.RimCore = HudUi.Centred(s.Node, "RimCore", HudArt.Sprite("q_rim_core"), 0f, 0f, frame, frame);
                // The icon sits slightly above the slot's middle.
                s.Icon = HudUi.Centred(s.Node, "Icon", null, 0f, m_r * 0.06f, icon, icon);
                m_slots[i] = s;
            }

            // Count plates go on top of every frame, so a neighbour's frame never
            // hides a number.
            m_plates = HudUi.Node("Plates", Root);
            for (int i = 0; i < 8; i++)
            {
                HudQuiver.Slot s = m_slots[i];
                // Plate nodes sit under the separate Plates container rather than the slot node,
                // so Arrange and Size must move and scale them alongside their slot.
                s.PlateNode = HudUi.Node("Plate" + i, m_plates);
                s.Plate = HudUi.Centred(s.PlateNode, "Plate", HudArt.Sprite("q_plate"), 0f, 0f, plate, plate);
                s.Count = HudUi.Text(s.PlateNode, "Count", HudArt.Averia, 14f, Cream, 0f, 0.5f, 40f, 20f, TextAlignmentOptions.Center, DimRim);
            }
        }

        // Hidden on the big map, while the inventory is open, and once the row
        // has faded out with no bow equipped.
        public override bool Covered(Player p)
        {
            // With a bow equipped, the fade deadline is ignored.
            return OlyHud.BigMap || InventoryGui.IsVisible()
                || (!HudRight.ArrowBowEquipped(p) && Time.time >= HudFade.ArrowRowUntil);
        }

        /// <summary>
        /// A null setting falls back to Default, the layout around the right cluster.
        /// </summary>
        private static HudSettings.ArrowPlace Place()
        {
            return HudSettings.ArrowRowPlace == null
                ? HudSettings.ArrowPlace.Default
                : HudSettings.ArrowRowPlace.Value;
        }

        /// <summary>
        /// Upper bound on shown slots, matching the eight-long slot, chain and scale arrays.
        /// </summary>
        private const int Max = 8;

        // The slot's radius less the tuck, plus the plate's radius.
        private float PlateBelow
        {
            // With the defaults this is 31.2 - 3 + 12.5 = 40.7, the drop from a slot's centre to
            // its plate's lower edge.
            get { return m_r - 3.0f + m_plateR; }
        }

        // How far a slot has grown on this tick; the held slot grows, and only it.
        private static float DrawnScale(QuiverStore.Box box, int i)
        {
            // Uses the same test as Tick's lit slot (a non-empty stack in the shoot slot), so
            // Arrange can know the grown size before Tick calls Size.
            ItemDrop.ItemData it = box.At(i);
            if (it == null || it.m_stack <= 0 || i != box.ShootSlot())
            {
                return 1f;
            }
            return LitScale;
        }

        public override bool Tick(Player p, Hud hud, float dt)
        {
            // No active box, or a box with no items, hides the row by returning false.
            QuiverStore.Box box = QuiverAmmo.Active;
            if (box == null || box.Items.Count == 0)
            {
                return false;
            }
            // The width is clamped to 1 through 8, so a width of 0 still shows one slot and a
            // width of 12 shows eight.
            int n = Mathf.Clamp(box.Width, 1, Max);
            HudSettings.ArrowPlace place = Place();
            // Arrange must run before the slot loop, since it places the nodes and sets the root
            // scale. It returns false only in the minimap layout when the small map cannot be
            // used, and that also hides the row.
            if (!Arrange(place, n, box))
            {
                return false;
            }
            // Enum value 0 or the Default place takes HudFade.Right; every other place takes
            // HudFade.Left. The alpha is written only when it differs by more than 0.001.
            float want = (int)place == 0 || place == HudSettings.ArrowPlace.Default
                ? HudFade.Right
                : HudFade.Left;
            if (m_group && Mathf.Abs(m_group.alpha - want) > 0.001f)
            {
                m_group.alpha = want;
            }

            int held = box.ShootSlot();
            // A null low-stock setting gives 0, and 0 turns the red warning off.
            int low = QuiverCfg.LowAt == null ? 0 : QuiverCfg.LowAt.Value;
            for (int i = 0; i < Max; i++)
            {
                HudQuiver.Slot s = m_slots[i];
                // Slots past the box width are hidden along with their plates and skipped.
                bool on = i < n;
                HudUi.Show(s.Node, on);
                HudUi.Show(s.PlateNode, on);
                if (!on)
                {
                    continue;
                }
                ItemDrop.ItemData it = box.At(i);
                bool hasStack = it != null && it.m_stack > 0;
                // Locks may be null or shorter than the width; either way the slot counts as
                // unlocked.
                string prefab = box.Locks == null || i >= box.Locks.Length ? null : box.Locks[i];
                // A stocked slot shows its item's icon, an empty locked slot shows the locked
                // type's icon, and an empty unlocked slot shows none. The sprite is assigned only
                // when it changes.
                Sprite shown = hasStack ? it.GetIcon()
                    : prefab != null ? LockedIcon(prefab) : null;
                if (shown != s.ShownIcon)
                {
                    s.ShownIcon = shown;
                    s.Icon.sprite = shown;
                }
                HudUi.Show(s.Icon, shown);
                // The held slot is lit, a locked empty slot shows faded, the rest
                // are dimmed.
                bool gone = !hasStack && prefab != null;
                // spent is true only for the shoot slot while it still has arrows. It drives the
                // white icon, the growth, the rim core and the full rim alpha.
                bool spent = hasStack && i == held;
                s.Icon.color = gone ? new Color(1f, 1f, 1f, FadedIcon)
                    : spent ? Color.white
                    : new Color(DimIcon, DimIcon, DimIcon, 1f);
                // Arrange has already used this same scale, through DrawnScale, for the chain
                // lengths.
                Size(s, spent ? LitScale : 1f);

                string prefabName = hasStack ? QuiverStore.Box.PrefabOf(it) : prefab;
                // The rim tint is the arrow type's feather colour, or NoFeather when there is none
                // or no prefab name; Visible then lifts it if it is too dark.
                Color seen = prefabName != null ? QuiverArrows.Feather(prefabName) ?? NoFeather : NoFeather;
                Color head = Visible(seen);
                // A slot only takes the coloured rim while it has arrows or is
                // locked to an arrow type.
                HudUi.Show(s.Rim, hasStack || gone);
                HudUi.Show(s.RimCore, spent);
                // Rim alpha is 1 for the lit slot, 0.15 for a locked empty slot and DimRim for the
                // rest.
                Colour(s.Rim, HudUi.Metal(head), spent ? 1f : gone ? 0.15f : DimRim);
                if (spent)
                {
                    // The lit slot's inner rim is the rim colour halfway to white.
                    Colour(s.RimCore, Color.Lerp(HudUi.Metal(head), Color.white, 0.5f), 1f);
                }
                // A locked empty slot still shows its plate, reading 0.
                int count = hasStack ? it.m_stack : 0;
                bool counted = hasStack || gone;
                HudUi.Show(s.Plate, counted);
                HudUi.Show(s.Count, counted);
                if (counted)
                {
                    string count_text = count.ToString();
                    if (count_text != s.ShownText)
                    {
                        s.ShownText = count_text;
                        s.Count.text = count_text;
                        // Three or more digits drop the font from 14 to 11.5, so "100" gets the
                        // smaller size. Keeping the last text skips rewriting an unchanged count.
                        s.Count.fontSize = count_text.Length >= 3 ? 11.5f : 14f;
                    }
                    // Low stock reads red; a locked empty slot's number is dimmed.
                    Color lit = low > 0 && count <= low ? Low : Cream;
                    // With a low mark of 10, a stack of 10 turns red; a locked empty slot counts
                    // 0, so it also reads red, but at 0.6 alpha.
                    if (gone)
                    {
                        lit.a = 0.6f;
                    }
                    s.Count.color = lit;
                    Colour(s.Plate, Color.white, gone ? 0.6f : 1f);
                }
            }
            return true;
        }

        // Dark feathers are lifted towards slate so they still read.
        private static Color Visible(Color c)
        {
            // Luma uses the Rec. 709 weights. Below 0.15 the colour moves 65% of the way to Slate,
            // so pure black becomes about (0.28, 0.36, 0.47).
            float luma = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            return luma < 0.15f ? Color.Lerp(c, Slate, 0.65f) : c;
        }

        // --- drawing -------------------------------------------------------

        // A locked arrow type's own icon, for a slot whose stack is empty.
        private static Sprite LockedIcon(string prefab)
        {
            Sprite s;
            // A cached entry is reused only while its sprite object is still alive; a destroyed
            // one is looked up again.
            if (s_lockedIcons.TryGetValue(prefab, out s) && (bool)s)
            {
                return s;
            }
            // With no ObjectDB, an unknown prefab or no ItemDrop, the result is null and nothing
            // is cached, so the lookup repeats on the next call.
            GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = go ? go.GetComponent<ItemDrop>() : null;
            s = d?.m_itemData?.GetIcon();
            if ((bool)s)
            {
                s_lockedIcons[prefab] = s;
            }
            return s;
        }

        // The right cluster's frame edges for each shape.
        private static void Frame(HudRight.Shape s, out float left, out float right, out float top)
        {
            // Arrange's edge layout halves the right edge: Armor's -74 puts the rail at -37, and
            // the default shape's -106.5 puts it at -53.25.
            switch (s)
            {
                case HudRight.Shape.Armor:
                    left = -405.0f;
                    right = -74.0f;
                    top = 290.8f;
                    break;
                case HudRight.Shape.Alone:
                    left = -275.0f;
                    right = -74.0f;
                    top = 290.8f;
                    break;
                default:
                    left = -308.5f;
                    right = -106.5f;
                    top = 272.3f;
                    break;
            }
        }

        // Places the row for the chosen spot; false when it cannot be placed.
        private bool Arrange(HudSettings.ArrowPlace place, int n, QuiverStore.Box box)
        {
            // Positions are worked out in the parent panel's space. half holds the parent rect's
            // full size; the minimap branch halves it into half_m.
            RectTransform root = (RectTransform)Root.parent;
            Vector2 half = root.rect.size;
            // Every slot offset below is in unscaled row units; the root's local scale turns them
            // into panel units.
            float scale = OlyHud.BlockSize;
            float drop = OlyHud.Drop;
            Vector2 anchor;
            float plateBelow = m_r - 3.0f;
            Vector2[] at = new Vector2[n];
            bool bareOn = false;
            bool spearOn = false;

            // Resetting the chain tops, width and end-link flag each call means a layout that sets
            // no chains leaves none over from a previous place.
            for (int i = 0; i < 8; i++)
            {
                m_chainTops[i] = float.NaN;
            }
            m_chainW = 7.6f;
            m_chainEndLink = false;
            for (int i = 0; i < Max; i++)
            {
                m_scaleNow[i] = i < n ? DrawnScale(box, i) : 1f;
            }
            switch (place)
            {
                case HudSettings.ArrowPlace.Default:
                {
                    // Anchored at the panel's full width, lowered by drop. RunePlaces gets the
                    // lowest allowed slot height as (4 + drop) / scale in row units; drop 8 at
                    // scale 2 gives 6.
                    anchor = new Vector2(half.x, -drop);
                    // On the crest art when nothing is equipped, otherwise around
                    // the right cluster's shape.
                    HudRight.Shape shape = HudRight.Showing(Player.m_localPlayer);
                    // The bare crest art shows only when the right cluster shows nothing.
                    bareOn = shape == HudRight.Shape.None;
                    RunePlaces(shape, n, at, (0f + 4f + drop) / scale);
                    break;
                }
                case HudSettings.ArrowPlace.AboveHealth:
                {
                    anchor = new Vector2(0f, -drop);
                    for (int i = 0; i < n; i++)
                    {
                        // With the default radii, slot 2 sits at x = 37.92 + 2 * 74.96 = 187.84
                        // and y = 283 + 40.7 = 323.7.
                        at[i] = new Vector2(37.92f + i * 74.96f, 283.0f + PlateBelow);
                    }
                    spearOn = true;
                    break;
                }
                case HudSettings.ArrowPlace.UnderMinimap:
                {
                    Minimap map = Minimap.instance;
                    // Any missing or inactive small-map piece makes Arrange return false, which
                    // hides the whole row for this tick.
                    if (!map || !map.m_mapImageSmall || !map.m_smallRoot || !map.m_smallRoot.activeInHierarchy)
                    {
                        return false;
                    }
                    // Map corners are taken into the panel frame and shifted by half its size, the
                    // same frame IconsBottom reports in.
                    map.m_mapImageSmall.rectTransform.GetWorldCorners(m_corners);
                    Vector2 half_m = half * 0.5f;
                    Vector2 mini1 = (Vector2)root.InverseTransformPoint(m_corners[0]) + half_m;
                    Vector2 mini2 = (Vector2)root.InverseTransformPoint(m_corners[2]) + half_m;
                    // A map narrower than 8 units is treated as not placed.
                    if (mini2.x - mini1.x < 8f)
                    {
                        return false;
                    }
                    // Scale of the map relative to 188 units. A 376-wide map gives 2, so the
                    // border allowance below is 14 * 2 = 28, and the line sits 34 under the map.
                    float blockScale = (mini2.x - mini1.x) / 188f;
                    // One gap below the map frame's lower edge.
                    float stack = mini1.y - BorderEdgeBelow * blockScale - 6f;
                    float mid = (mini1.x + mini2.x) * 0.5f;
                    // Row half-width in panel units, the band IconsBottom searches; three slots at
                    // scale 1 give 1 * 46 + 37.2 = 83.2.
                    float half_w = ((n - 1) * 0.5f * CharmStep + m_frameHalf) * scale;
                    // Status icons below the minimap push the row further down.
                    float icons_bottom = IconsBottom(root, half_m, mid - half_w, mid + half_w);
                    // With no icons in the band, IconsBottom returns positive infinity and the
                    // line stays. Otherwise the line drops to 6 below the lowest icon if that icon
                    // reaches lower.
                    if (icons_bottom < stack + 6f)
                    {
                        stack = icons_bottom - 6f;
                    }
                    // The row's mark sits so the slots' top edges rest at that line.
                    anchor = new Vector2(mid, stack - (m_r + 3.4f) * scale);
                    float artTiltN = (mini1.y - 7f * blockScale - anchor.y) / scale;
                    for (int i = 0; i < n; i++)
                    {
                        // Slots are spread CharmStep (46) apart around the middle, and every odd
                        // slot hangs CharmLow (44) lower. Three slots sit at x = -46, 0 and 46,
                        // with the middle one lowered.
                        at[i] = new Vector2((i - (n - 1) * 0.5f) * CharmStep, i % 2 == 1 ? -CharmLow : 0f);
                        m_chainTops[i] = artTiltN;
                    }
                    if (n == 1)
                    {
                        // A single slot sits slightly below the row mark.
                        at[0].y = -2.6f;
                    }
                    break;
                }
                default:
                {
                    Vector2 frameSize = root.rect.size;
                    anchor = new Vector2(frameSize.x, -drop);
                    // Stacked up the right edge, each slot chained to the one above.
                    HudRight.Shape rowShape = HudRight.Showing(Player.m_localPlayer);
                    // The rail is EdgeX when the right cluster shows nothing, otherwise half the
                    // shape's right frame edge.
                    float railX = EdgeX;
                    if (rowShape != HudRight.Shape.None)
                    {
                        float frameLeft, frameRight, frameTop;
                        Frame(rowShape, out frameLeft, out frameRight, out frameTop);
                        railX = frameRight * 0.5f;
                    }
                    // With the defaults the bottom centre is 57 + 12.5 - 3 + 31.2 = 97.7, and each
                    // slot above adds 31.2 + 18 + 40.7 = 89.9. Three slots get centres 277.5,
                    // 187.6 and 97.7, with slot 0 highest.
                    float railBelow = EdgeBottom + m_plateR - 3f + m_r;
                    float raiseGap = m_r + EdgeChainGap + (m_r - 3f + m_plateR);
                    for (int i = 0; i < n; i++)
                    {
                        at[i] = new Vector2(railX, railBelow + (n - 1 - i) * raiseGap);
                    }
                    for (int i = 1; i < n; i++)
                    {
                        // Each chain hangs from the centre of the slot above, so slot 0 keeps NaN
                        // and has no chain.
                        m_chainTops[i] = at[i - 1].y;
                    }
                    // Wider chains, tiled to end on a whole link.
                    m_chainW = EdgeChainWidth;
                    m_chainEndLink = true;
                    break;
                }
            }

            HudUi.Show(m_bareNode, bareOn);
            if (Root.anchoredPosition != anchor)
            {
                Root.anchoredPosition = anchor;
            }
            Vector3 scale3 = new Vector3(scale, scale, 1f);
            // Only x is compared, since the root is always set to the same scale on x and y.
            if (Root.localScale.x != scale)
            {
                Root.localScale = scale3;
            }
            for (int i = 0; i < n; i++)
            {
                HudQuiver.Slot s = m_slots[i];
                // A slot's node and plate move only when its position changes, and Slot.At starts
                // as NaN so the first layout always writes. The plate offset here, m_r - 3 times
                // the slot scale, matches the one in Size.
                if (s.At != at[i])
                {
                    s.At = at[i];
                    s.Node.anchoredPosition = at[i];
                    s.PlateNode.anchoredPosition = at[i] - new Vector2(0f, plateBelow * s.Scale);
                }
            }
            // Chains and Spear run after the slot positions are stored, since both read them.
            Chains(n);
            Spear(spearOn, n, at);
            return true;
        }

        // The spear along the row: the shaft under the slots, a wrap between
        // each pair, the end past the last slot.
        private void Spear(bool on, int n, Vector2[] at)
        {
            HudUi.Show(m_spearNode, on);
            if (!on || n < 1)
            {
                return;
            }
            // The spear follows slot 0's height and runs from x = 0 to just past the last slot,
            // capped at the 700-unit texture length.
            float tilt = at[0].y;
            float last = at[n - 1].x;
            // A last slot at 187.84 gives 187.84 + 36.23 + 6 = 230.07 units of shaft.
            float len = Mathf.Min(last + 36.23f + 6f, 700f);
            RectTransform shaft = ((Graphic)m_shaft).rectTransform;
            Vector2 shaft_pos = new Vector2(0f, tilt - 5.75f);
            Vector2 shaft_size = new Vector2(len, 11.5f);
            if (shaft.anchoredPosition != shaft_pos)
            {
                shaft.anchoredPosition = shaft_pos;
            }
            if (shaft.sizeDelta != shaft_size)
            {
                shaft.sizeDelta = shaft_size;
                // The uv width is the shaft's share of 700, so a shorter shaft crops the texture
                // instead of squeezing it; 230.07 gives about 0.33.
                m_shaft.uvRect = new Rect(0f, 0f, len / 700f, 1f);
            }
            for (int i = 0; i < m_wraps.Length; i++)
            {
                // Wrap i sits between slots i and i + 1, so n slots use n - 1 wraps and the rest
                // are hidden.
                bool on_i = i < n - 1;
                HudUi.Show(m_wraps[i], on_i);
                if (on_i)
                {
                    // Centred on the midpoint of the two slots by taking off half the wrap's 6.5
                    // width.
                    Vector2 wrap_at = new Vector2((at[i].x + at[i + 1].x) * 0.5f - 3.25f, tilt - 0.62f - 6.75f);
                    if (((Graphic)m_wraps[i]).rectTransform.anchoredPosition != wrap_at)
                    {
                        ((Graphic)m_wraps[i]).rectTransform.anchoredPosition = wrap_at;
                    }
                }
            }
            // The end piece sits past the last slot and below the spear's height.
            Vector2 end_at = new Vector2(last + 63.26f - 27f, tilt - 16.78f - 29.5f);
            if (((Graphic)m_spearEnd).rectTransform.anchoredPosition != end_at)
            {
                ((Graphic)m_spearEnd).rectTransform.anchoredPosition = end_at;
            }
        }

        private void Chains(int n)
        {
            // Chains need the map border setting and at least one slot with a tie.
            bool carried = HudSettings.MapBorder == null || HudSettings.MapBorder.Value;
            // A null MapBorder setting counts as on.
            if (carried)
            {
                carried = false;
                for (int i = 0; i < n && i < 8; i++)
                {
                    carried |= !float.IsNaN(m_chainTops[i]);
                }
            }
            // The chain texture is fetched, and built on first use, only when some chain can show.
            Texture2D tex = carried ? ChainTexture() : null;

            for (int i = 0; i < 8; i++)
            {
                RawImage img = m_chains[i];
                if (!img)
                {
                    continue;
                }
                float len = 0f;
                float topY = m_chainTops[i];
                // Length runs from the top point down to the slot's top edge less a 3-unit tuck,
                // using the scale Arrange stored for this tick.
                if (tex && i < n && !float.IsNaN(topY))
                {
                    HudQuiver.Slot s = m_slots[i];
                    // In the edge layout, slot 1 of three at scale 1 gets 277.5 - (187.6 + 31.2 -
                    // 3) = 61.7.
                    len = topY - (s.At.y + m_r * m_scaleNow[i] - 3.0f);
                }
                // Chains of half a unit or less, or with no top, are hidden.
                bool show = len > 0.5f;
                HudUi.Show(img, show);
                if (!show)
                {
                    continue;
                }
                if (img.texture != tex)
                {
                    img.texture = tex;
                }
                RectTransform rt = ((Graphic)img).rectTransform;
                Vector2 pos = new Vector2(m_slots[i].At.x, topY);
                if (rt.anchoredPosition != pos)
                {
                    rt.anchoredPosition = pos;
                }
                Vector2 size = new Vector2(len, m_chainW);
                // A fixed link pitch for the chain's width; end-linked chains shift
                // so the foot ends on a whole link.
                float url = ChainTile * m_chainW / ChainWidth;
                // One tile spans 16.2 units at the 7.6 base width, and 16.2 * 11 / 7.6 ≈ 23.45 for
                // edge chains. An end-linked 61.7 chain gets a shift of 0.9375 - 58.7 / 23.45 ≈
                // -1.566, and only its fraction, 0.434, becomes the u start.
                float linkShift = m_chainEndLink ? LinkEnd - (len - 3.0f) / url : 0f;
                // The v range draws the band from ChainV0 up by ChainVH of the texture, and the u
                // width repeats the tile once per url of length.
                Rect uv = new Rect(linkShift - Mathf.Floor(linkShift), ChainV0, len / url, ChainVH);
                if (rt.sizeDelta != size)
                {
                    rt.sizeDelta = size;
                }
                if (img.uvRect != uv)
                {
                    img.uvRect = uv;
                }
            }
        }

        // Scale one slot and its plate, keeping the plate at the slot's foot.
        private void Size(HudQuiver.Slot s, float k)
        {
            // A matching scale returns early, so nothing is rewritten each frame.
            if (Mathf.Approximately(s.Scale, k))
            {
                return;
            }
            s.Scale = k;
            Vector3 sc = new Vector3(k, k, 1f);
            s.Node.localScale = sc;
            s.PlateNode.localScale = sc;
            // A slot that was never placed keeps At.x as NaN, and its plate waits for Arrange to
            // place it.
            if (!float.IsNaN(s.At.x))
            {
                s.PlateNode.anchoredPosition = s.At - new Vector2(0f, (m_r - 3.0f) * k);
            }
        }

        // The lowest edge of the status icons that overlap the band between
        // left and right, in panel terms.
        private float IconsBottom(RectTransform root, Vector2 half, float left, float right)
        {
            // Positive infinity means no icon overlaps the band, and Arrange's comparison then
            // leaves its line alone.
            float low = float.PositiveInfinity;
            Hud hud = Hud.instance;
            List<RectTransform> icons = hud ? StatusIcons.Invoke(hud) : null;
            if (icons == null)
            {
                return low;
            }
            foreach (RectTransform icon in icons)
            {
                // Inactive icons, and below them disabled or nearly transparent graphics, never
                // push the row.
                if (!icon || !icon.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Refills m_graphics with the icon's active graphics, its own included.
                icon.GetComponentsInChildren(false, m_graphics);
                foreach (Graphic g in m_graphics)
                {
                    if (!g.enabled || g.color.a <= 0.01f)
                    {
                        continue;
                    }
                    Vector2 bl, tr;
                    TMP_Text tmp = g as TMP_Text;
                    if (tmp != null)
                    {
                        // Text counts by its drawn glyphs, falling back to its
                        // preferred width when the bounds are not usable.
                        if (string.IsNullOrEmpty(tmp.text))
                        {
                            continue;
                        }
                        Bounds gb = tmp.textBounds;
                        float preferred = tmp.preferredWidth;
                        // Bounds with zero width, or wider than the preferred width, are replaced
                        // by a box of preferred width and rect height around the rect's centre.
                        if (!(gb.size.x > 0f && gb.size.x <= preferred))
                        {
                            Rect r = tmp.rectTransform.rect;
                            gb = new Bounds(new Vector3(r.center.x, r.center.y, 0f), new Vector3(preferred, r.height, 0f));
                        }
                        // Text bounds are local to the text, so they pass through world space into
                        // the panel frame.
                        bl = (Vector2)root.InverseTransformPoint(tmp.transform.TransformPoint(gb.min)) + half;
                        tr = (Vector2)root.InverseTransformPoint(tmp.transform.TransformPoint(gb.max)) + half;
                    }
                    else
                    {
                        g.rectTransform.GetWorldCorners(m_corners);
                        bl = (Vector2)root.InverseTransformPoint(m_corners[0]) + half;
                        tr = (Vector2)root.InverseTransformPoint(m_corners[2]) + half;
                    }
                    // Graphics lying wholly left or right of the band are skipped; only horizontal
                    // overlap counts.
                    if (tr.x < left || bl.x > right)
                    {
                        continue;
                    }
                    if (bl.y < low)
                    {
                        low = bl.y;
                    }
                }
            }
            return low;
        }

        // Reads the crest marks, the wheel pivot and their lifts from the Sprite
        // table.
        private void Spots()
        {
            float[] guardian = HudArt.Numbers("guardian");
            // The defaults give the field defaults: a crest lift of 180.8 - 179.5 = 1.3 and a
            // wheel lift of 180.8 - 164 = 16.8.
            float baseline = (guardian != null && guardian.Length > 1) ? guardian[1] : 180.8f;
            Rect frame = HudArt.SpriteRect("r_frame_crest");
            m_liftCrest = baseline - (frame.height > 0f ? frame.center.y : 179.5f);
            float[] armor = HudArt.Numbers("armor.circle");
            if (armor != null && armor.Length > 1)
            {
                // The pivot is read before the armor lift is worked out, because the lift depends
                // on it.
                m_wheel = new Vector2(armor[0], armor[1]);
            }
            m_liftArmor = baseline - m_wheel.y;
            float[] mid = HudArt.Numbers("spot.crest.0");
            float[] left = HudArt.Numbers("spot.crest.1");
            if (mid != null && mid.Length > 1)
            {
                m_crestMid = new Vector2(mid[0], mid[1]);
            }
            if (left != null && left.Length > 1)
            {
                m_crestLeft = new Vector2(left[0], left[1]);
            }
        }

        // Where the slots sit around the right cluster for its current shape.
        private void RunePlaces(HudRight.Shape shape, int n, Vector2[] at, float lowest)
        {
            Vector2 crestLift = new Vector2(0f, m_liftCrest);
            Vector2 wheelLift = new Vector2(0f, m_liftArmor);
            switch (shape)
            {
                case HudRight.Shape.None:
                {
                    // Step is the horizontal gap from the crest's left mark to its middle mark,
                    // 66.45 with the defaults. Two slots sit half a step either side of the middle
                    // at the upper height, and three or four alternate the lower and upper
                    // heights.
                    float step = m_crestMid.x - m_crestLeft.x;
                    float upper = m_crestMid.y;
                    float lower = m_crestLeft.y;
                    float mid = m_crestMid.x;
                    if (n == 1)
                    {
                        at[0] = m_crestMid;
                    }
                    else if (n == 2)
                    {
                        at[0] = new Vector2(mid - 0.5f * step, upper);
                        at[1] = new Vector2(mid + 0.5f * step, upper);
                    }
                    else if (n == 3)
                    {
                        at[0] = new Vector2(mid - step, lower);
                        at[1] = m_crestMid;
                        at[2] = new Vector2(mid + step, lower);
                    }
                    else
                    {
                        // With the default marks, four slots land at x = -307.675, -241.225,
                        // -174.775 and -108.325.
                        for (int i = 0; i < n; i++)
                        {
                            float off = i - (n - 1) * 0.5f;
                            at[i] = new Vector2(mid + off * step, Mathf.Abs(off) < 1f ? upper : lower);
                        }
                    }
                    for (int i = 0; i < n; i++)
                    {
                        at[i] += crestLift;
                    }
                    break;
                }
                case HudRight.Shape.Crest:
                {
                    // An arc over the crest, centred at the height for this count.
                    Vector2 cc = new Vector2(m_crestMid.x, CrownY[Mathf.Clamp(n, 1, CrownY.Length) - 1]) + crestLift;
                    // Slots step 36 degrees apart, centred on 90 degrees (straight up), with slot
                    // 0 on the left. Three slots sit at 126, 90 and 54 degrees on a 140-unit
                    // circle.
                    for (int i = 0; i < n; i++)
                    {
                        at[i] = OnArc(cc, 140.0f, 90.0f + ((n - 1) * 0.5f - i) * 36.0f);
                    }
                    break;
                }
                default:
                {
                    // Around the god-wheel's pivot; the armor shape runs the
                    // other way round.
                    bool armored = shape == HudRight.Shape.Armor;
                    float rot = RingTilt(n, lowest);
                    for (int i = 0; i < n; i++)
                    {
                        float deg = (i - (n - 1) * 0.5f) * 36.0f + rot;
                        // Armor uses the angle as it is; other shapes mirror it to 180 - deg. That
                        // swaps left and right but keeps each slot's height, so one RingTilt
                        // serves both.
                        at[i] = OnArc(m_wheel + wheelLift, 125.0f, armored ? deg : 180.0f - deg);
                    }
                    break;
                }
            }
        }

        // How far the wheel's arc turns so its lowest slot, grown and with its
        // plate, stays above the given height.
        private float RingTilt(int n, float lowest)
        {
            // The lowest slot sits at angle outer + rot. The turn is the smallest that lifts that
            // slot's sine to the needed height, and it is never negative.
            float pivot = m_wheel.y + m_liftArmor;
            // With lowest 4: need = 4 + 28.2 * 1.15 + 14 = 50.43, the sine clamps at -1 (-90
            // degrees), and three slots give outer = -36, so rot = max(0, -90 + 36) = 0.
            float need = lowest + (m_r - 3.0f) * LitScale + (m_plateR + 1.5f);
            float outer = -(n - 1) * 0.5f * 36.0f;
            // Capping the sine at 0.99 keeps the needed angle just short of straight up.
            float sine = Mathf.Clamp((need - pivot) / 125.0f, -1f, 0.99f);
            return Mathf.Max(0.0f, Mathf.Asin(sine) * Mathf.Rad2Deg - outer);
        }

        // Authored pixel knobs of the row.
        private const float DimRim = 0.3f;
        /// <summary>
        /// A faded locked icon keeps white channels at 0.35 alpha, while a dimmed icon keeps full
        /// alpha with each channel at 0.55.
        /// </summary>
        private const float FadedIcon = 0.35f;
        private const float DimIcon = 0.55f;
        /// <summary>
        /// Grown size of the lit slot, shared by DrawnScale, Tick and RingTilt.
        /// </summary>
        private const float LitScale = 1.15f;
        private const float CoreAlpha = 1f;
        private const float CoreWhite = 0.5f;
        private const float WheelArcR = 125f;
        private const float CrownR = 140f;
        private const float ArcStep = 36f;
        private const float EdgeX = -37f;
        private const float EdgeBottom = 57f;
        private const float ClearGap = 8f;
        /// <summary>
        /// Gap from an edge slot's top to the plate above it, and the wider chain used in that
        /// layout.
        /// </summary>
        private const float EdgeChainGap = 18f;
        private const float EdgeChainWidth = 11f;
        /// <summary>
        /// Fraction of a tile at which an end-linked chain's foot finishes.
        /// </summary>
        private const float LinkEnd = 0.9375f;
        private const float BannerTop = 275f;
        private const float UnderMapGap = 6f;
        private const float ScreenGap = 4f;
        private const float HealthFirst = 37.92f;
        private const float HealthStep = 74.96f;
        private const float ShaftThick = 11.5f;
        private const float ShaftLong = 700f;
        private const float ShaftPastRibbon = 6f;
        private const float WrapW = 6.5f;
        private const float WrapH = 13.5f;
        private const float WrapDown = 0.62f;
        private const float EndW = 54f;
        private const float EndH = 59f;
        private const float EndX = 63.26f;
        private const float EndDown = 16.78f;
        private const float EndLeft = 36.23f;
        /// <summary>
        /// Border allowance under the small map, in units of a 188-wide map.
        /// </summary>
        private const float BorderEdgeBelow = 14f;
        private const float BorderMetalBelow = 10f;
        /// <summary>
        /// Spacing of the under-minimap row: 46 apart, with odd slots 44 lower.
        /// </summary>
        private const float CharmStep = 46f;
        private const float CharmLow = 44f;
        private const float KnobDrop = 2.6f;

        // Chain tucks into the caps, and the width the chain texture is tiled for.
        private const float ChainTuck = 3f;
        private const float ChainTipTuck = 3f;
        private const float ChainWidth = 7.6f;

        private CanvasGroup m_group;

        private RectTransform m_bareNode;

        private RectTransform m_chainNode;

        // Whether chains are tiled to end on a whole link at their foot.
        private bool m_chainEndLink;

        private RectTransform m_plates;

        private RectTransform m_spearNode;

        private RawImage m_shaft;

        private Image m_spearEnd;

        /// <summary>
        /// Length of one chain tile in row units at the base chain width; Chains scales it by the
        /// chain width.
        /// </summary>
        private const float ChainTile = 16.2f;

        /// <summary>
        /// Start of the drawn band along the chain texture's height; ChainVH is its height as a
        /// share.
        /// </summary>
        private const float ChainV0 = 0.296875f;

        private const float ChainVH = 300.0f / 640.0f;

        // A brightened copy of the game's chain texture, cached for the session.
        private static Texture2D s_chainTex;

        /// <summary>
        /// Set on the first attempt, so a missing source is looked for and logged once per session.
        /// </summary>
        private static bool s_chainTried;

        private static Texture2D ChainTexture()
        {
            if ((bool)s_chainTex || s_chainTried)
            {
                return s_chainTex;
            }
            s_chainTried = true;
            // The game's grappling chain texture, or the hook wire material's.
            Texture src = PrefabManager.Cache.GetPrefab<Texture2D>("GrapplingChain_d");
            if (!src)
            {
                Material wire = PrefabManager.Cache.GetPrefab<Material>("GrapplingHookWire");
                if ((bool)wire)
                {
                    src = wire.mainTexture;
                }
            }
            if (!src)
            {
                Jotunn.Logger.LogWarning("Quiver HUD: the game's chain texture (GrapplingChain_d) was not found; no chains");
                return null;
            }
            int w = src.width;
            int h = src.height;
            // The source is copied through a temporary render target so its pixels can be read
            // back. The previous active target is restored and the temporary one released.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                Color32 p = px[i];
                // Channels are scaled by 70/52, 66/52 and 62/52 and capped at 255. A red of 104
                // becomes 140, and a red of 200 gives 269, capped to 255.
                px[i] = new Color32(
                    (byte)Mathf.Min(255, p.r * 70 / 52),
                    (byte)Mathf.Min(255, p.g * 66 / 52),
                    (byte)Mathf.Min(255, p.b * 62 / 52),
                    p.a);
            }
            tex.SetPixels32(px);
            // Repeat along u lets uv widths above 1 tile the links, and clamp along v keeps the
            // chosen band from wrapping.
            tex.wrapModeU = TextureWrapMode.Repeat;
            tex.wrapModeV = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.name = "OLY_QuiverChain";
            // Uploads the pixels and recalculates the mipmaps, leaving the texture readable.
            tex.Apply(true, false);
            s_chainTex = tex;
            return tex;
        }

        // The point at deg degrees on a circle of radius r around c.
        private static Vector2 OnArc(Vector2 c, float r, float deg)
        {
            // Zero degrees points right and 90 points up; 90 degrees at radius 140 is straight
            // above c.
            return c + new Vector2(r * Mathf.Cos(deg * Mathf.Deg2Rad), r * Mathf.Sin(deg * Mathf.Deg2Rad));
        }

        /// <summary>
        /// Sets colour and alpha together; a missing image is ignored.
        /// </summary>
        private static void Colour(Image i, Color c, float a)
        {
            if (!i)
            {
                return;
            }
            c.a = a;
            i.color = c;
        }

        // One slot's parts.
        private sealed class Slot
        {
            /// <summary>
            /// Holds the frame, rim, core and icon, which Size scales together.
            /// </summary>
            public RectTransform Node;

            /// <summary>
            /// Lives under the shared Plates container, not under Node.
            /// </summary>
            public RectTransform PlateNode;

            public Image Rim;

            public Image RimCore;

            public Image Frame;

            public Image Icon;

            public Image Plate;

            public TextMeshProUGUI Count;

            /// <summary>
            /// The last sprite and text written, so Tick skips unchanged assignments.
            /// </summary>
            public Sprite ShownIcon;

            public string ShownText;

            // Where the slot already sits, so an unchanged position is not rewritten.
            public Vector2 At = new Vector2(float.NaN, 0f);

            /// <summary>
            /// Current uniform scale of Node and PlateNode, either 1 or LitScale.
            /// </summary>
            public float Scale = 1f;
        }
    }
}
