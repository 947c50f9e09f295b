/*
 * Each frame, Tick finds the first worn armour set with a meter and the first of our items held or
 * sheathed. It then shows either the armour layout or the crest layout. The three rune slots are
 * driven from that item's special-ability definitions, or from its secondary-attack cooldown. With
 * armour, a radial charge ring and the set's icon are drawn as well. Build must run first: it
 * creates both layouts and the ring images, which Tick and ArmorCircle afterwards only update,
 * mostly through cached "shown" values so that text, sprites and fills are written only when they
 * change. Tick hides this block's own status effects from the built-in list and switches off two
 * other controllers' icons once. Off gives both back. The static helpers answer the same questions
 * for other parts without needing an instance.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    // The right-hand block: the held weapon's three ability runes under a crest, or,
    // while an armour set is worn, the armour frame with the set's charge ring.
    internal sealed class HudRight : HudPart
    {
        public override string Name => "right";

        /// <summary>
        /// When the setting object does not exist the block counts as wanted; only an explicit
        /// false turns it off.
        /// </summary>
        public override bool Wanted => HudSettings.RightBlock == null || HudSettings.RightBlock.Value;

        /// <summary>
        /// Looks only at the drawn weapon and the two hand slots. Sheathed items are not counted
        /// here, unlike in Equipped.
        /// </summary>
        public static bool InHand(Player p)
        {
            return p != null && (Olympian(p.GetCurrentWeapon())
                || Olympian(RightItem.Invoke(p)) || Olympian(LeftItem.Invoke(p)));
        }

        /// <summary>
        /// Key builds art and colour names such as "i_a_" + Key and "armor." + Key. Label is a
        /// localisation token passed through T. The three delegates are read live on every call, so
        /// the meters remain the only source of the values.
        /// </summary>
        private sealed class ArmorSource
        {
            public string Key;
            public string Label;
            public Func<bool> Worn;
            public Func<bool> Active;
            public Func<float> Bar;
        }

        // Every armour set with a meter, one line each.
        private static readonly ArmorSource[] Armors = new ArmorSource[]
        {
            new ArmorSource { Key = "Thor", Label = "$oly_hud_thor", Worn = () => ThorMeter.Wearing,
                Bar = () => ThorMeter.Bar, Active = () => ThorMeter.Active },
            new ArmorSource { Key = "Rage", Label = "$oly_hud_rage", Worn = () => RageMeter.Wearing,
                Bar = () => RageMeter.Bar, Active = () => RageMeter.Active },
        };

        /// <summary>
        /// Order matters: KeyOf returns the first check that accepts an item, so an item two checks
        /// accept takes the earlier key. The key feeds icon names "i_w_&lt;Key&gt;_&lt;slot&gt;"
        /// and the colour name "weapon.&lt;Key&gt;".
        /// </summary>
        private static readonly KeyValuePair<string, Func<ItemDrop.ItemData, bool>>[] Weapons =
        {
            new KeyValuePair<string, Func<ItemDrop.ItemData, bool>>("Olympus", BladeOfOlympus.IsOurs),
            new KeyValuePair<string, Func<ItemDrop.ItemData, bool>>("Chaos", BladesOfChaos.IsOurs),
            new KeyValuePair<string, Func<ItemDrop.ItemData, bool>>("Leviathan", LeviathanAxe.IsOurs),
            new KeyValuePair<string, Func<ItemDrop.ItemData, bool>>("Mjolnir", Mjolnir.IsOurs),
            new KeyValuePair<string, Func<ItemDrop.ItemData, bool>>("Draupnir", Draupnir.IsOurs),
            new KeyValuePair<string, Func<ItemDrop.ItemData, bool>>("Talon", TalonBow.IsOurs),
            new KeyValuePair<string, Func<ItemDrop.ItemData, bool>>("Nemean", NemeanCestus.IsOurs),
        };

        /// <summary>
        /// These four references read Humanoid fields by name through Harmony, so they depend on
        /// those field names existing on the type.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        // The status effects this block shows itself, hidden from the vanilla list.
        private static readonly string[] ShownByUs = { "SE_OLY_RageSet", "SE_OLY_Rage", "SE_OLY_ThorSet", "SE_OLY_Thor" };

        /// <summary>
        /// Only touches effects whose m_hidden differs from the wanted value, matching their prefab
        /// name against ShownByUs. Tick calls this with true every frame, so effects added
        /// mid-session are hidden too; Off calls it with false.
        /// </summary>
        private static void HideOurEffects(Player p, bool hide)
        {
            if (!p) return;
            foreach (var e in p.GetSEMan().GetStatusEffects())
                // GetPrefabName, not Replace("(Clone)", ""): a name that merely
                // contains that phrase mid-string must not be cut open and matched.
                if (e && e.m_hidden != hide
                    && Array.IndexOf(ShownByUs, Utils.GetPrefabName(e.name)) >= 0)
                    e.m_hidden = hide;
        }

        /// <summary>
        /// Returns null for a missing item or missing shared data, and for an item no check
        /// accepts. Such an item can still count as ours through a special definition; Runes then
        /// uses the item's own icon.
        /// </summary>
        private static string KeyOf(ItemDrop.ItemData w)
        {
            if (w?.m_shared == null) return null;
            foreach (var kv in Weapons)
                if (kv.Value(w)) return kv.Key;
            return null;
        }

        /// <summary>
        /// An item counts as ours when it has a known key or a special definition in slot 1 or 2.
        /// Slot 3 is not consulted here.
        /// </summary>
        private static bool Olympian(ItemDrop.ItemData w)
        {
            return w?.m_shared != null
                && (KeyOf(w) != null || SpecialController.Find(w, 1) != null || SpecialController.Find(w, 2) != null);
        }

        /// <summary>
        /// The item whose abilities the runes show; the same lookup Showing and Covered use.
        /// </summary>
        private ItemDrop.ItemData Weapon(Player p)
        {
            return Equipped(p);
        }

        // Ours, anywhere you hold them — in hand, on hand, or sheathed.
        public static ItemDrop.ItemData Equipped(Player p)
        {
            if (!p) return null;
            foreach (var it in new[] { p.GetCurrentWeapon(), RightItem.Invoke(p), LeftItem.Invoke(p) })
                if (Olympian(it)) return it;
            // Sheathed items count only while they are still in the inventory.
            foreach (var it in new[] { HiddenRight.Invoke(p), HiddenLeft.Invoke(p) })
                if (Olympian(it) && p.GetInventory().ContainsItem(it)) return it;
            return null;
        }

        // Any held or sheathed item that shoots arrows.
        internal static bool ArrowBowEquipped(Player p)
        {
            if (!p) return false;
            foreach (var it in new[] { p.GetCurrentWeapon(), RightItem.Invoke(p), LeftItem.Invoke(p) })
                if (ArrowBow(it)) return true;
            foreach (var it in new[] { HiddenRight.Invoke(p), HiddenLeft.Invoke(p) })
                if (ArrowBow(it) && p.GetInventory().ContainsItem(it)) return true;
            return false;
        }

        private static bool ArrowBow(ItemDrop.ItemData it)
        {
            // Ammo-type items are excluded, so only an item that takes arrows matches, not a stack
            // that is itself ammunition.
            return it?.m_shared != null && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                && it.m_shared.m_ammoType == "$ammo_arrows";
        }

        /// <summary>
        /// Crest is a weapon without armour, Armor is armour with a weapon, Alone is armour without
        /// a weapon, and None covers everything else.
        /// </summary>
        internal enum Shape { None, Crest, Armor, Alone }

        /// <summary>
        /// Mirrors Tick's layout choice without touching any UI. A disabled setting gives None even
        /// when items are held.
        /// </summary>
        internal static Shape Showing(Player p)
        {
            if (!p || (HudSettings.RightBlock != null && !HudSettings.RightBlock.Value)) return Shape.None;
            bool armor = ArmorWorn();
            bool weapon = Equipped(p) != null;
            if (armor) return weapon ? Shape.Armor : Shape.Alone;
            return weapon ? Shape.Crest : Shape.None;
        }

        /// <summary>
        /// One per frame style. A Runes entry stays null when its spot has no numbers, and Alone
        /// exists only on the armour layout.
        /// </summary>
        private sealed class Layout
        {
            public RectTransform Root;
            public Image Frame;
            public readonly Rune[] Runes = new Rune[3];
            public Image Alone;
        }

        /// <summary>
        /// The Shown fields hold the last values written so that unchanged frames skip the writes.
        /// WasCool and WasWeapon let Runes detect the step from cooling to ready. ReadyAt starts at
        /// -99 so the burst age begins far past the 0.7 s window and no flash plays at start.
        /// </summary>
        private sealed class Rune
        {
            public Image Face, Glow, Core, EdgeGlow, EdgeCore, Veil, Lock, Burst;
            public bool WasCool;
            public ItemDrop.ItemData WasWeapon;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Label;
            public string ShownIcon, ShownText, ShownLabel;
            public float ReadyAt = -99f;
        }

        /// <summary>
        /// Both layouts are built once; Tick shows exactly one of them at a time.
        /// </summary>
        private Layout m_armor, m_crest;

        private static readonly Color Cream = HudUi.Rgb(246, 240, 228);
        private static readonly Color GreyTop = HudUi.Rgb(214, 214, 216);
        private static readonly Color Dim = HudUi.Rgb(150, 150, 152);
        private static readonly Color KeyCol = HudUi.Rgb(255, 250, 240);
        private static readonly Color FallbackWeapon = HudUi.Rgb(255, 220, 150);

        /// <summary>
        /// Creates the root with a CanvasGroup that neither takes input nor blocks raycasts. It
        /// then builds both layouts, adds the ring, icon and text images to the armour frame, and
        /// finally levels both layouts and applies scale.
        /// </summary>
        public override void Build(RectTransform parent, Hud hud)
        {
            Root = HudUi.Block("OLY_HudRight", parent, new Vector2(1f, 0f));
            m_group = Root.gameObject.AddComponent<CanvasGroup>();
            m_group.interactable = false;
            m_group.blocksRaycasts = false;

            m_crest = MakeLayout("Crest", "r_frame_crest", "crest", "big");
            m_armor = MakeLayout("Armor", "r_frame_armor", "armor", "big");

            var f = m_armor.Root;
            float[] fill = HudArt.Numbers("runes.pieces");
            // The art's piece count overrides the default only when it is positive; the cast
            // truncates, so 40.9 becomes 40.
            if (fill != null && fill.Length > 0 && fill[0] > 0f) m_runePieces = (int)fill[0];
            // Each ring is made twice, the second time with a final false. ArmorCircle fills the
            // main image to half a piece short of the level and the "First" image to half a piece,
            // so the two together span the whole lit arc.
            m_runes = HudUi.Filled(f, "r_runes", Image.FillMethod.Radial360, 2);
            m_runesFirst = HudUi.Filled(f, "r_runes", Image.FillMethod.Radial360, 2, false);
            m_runesGlow = HudUi.Filled(f, "r_runes_glow", Image.FillMethod.Radial360, 2);
            m_runesGlowFirst = HudUi.Filled(f, "r_runes_glow", Image.FillMethod.Radial360, 2, false);
            m_runesCore = HudUi.Filled(f, "r_runes_core", Image.FillMethod.Radial360, 2);
            m_runesCoreFirst = HudUi.Filled(f, "r_runes_core", Image.FillMethod.Radial360, 2, false);

            // The icon, its glow and core layers and the charge text all share this circle centre,
            // with fixed fallbacks when the art gives no numbers.
            float[] circle = HudArt.Numbers("armor.circle") ?? new[] { -208f, 164f, 54.2f };
            // The icon size comes from the Rage icon sprite, with a fixed size when that sprite
            // has no positive width.
            float iconSize = HudArt.SpriteRect("i_a_Rage").width;
            if (iconSize <= 0f) iconSize = 102f;
            m_icon = HudUi.Centred(f, "Icon", null, circle[0], circle[1], iconSize, iconSize);
            m_iconGlow = HudUi.Centred(f, "IconGlow", null, circle[0], circle[1], iconSize, iconSize);
            m_iconCore = HudUi.Centred(f, "IconCore", null, circle[0], circle[1], iconSize, iconSize);
            m_charge = HudUi.Text(f, "Charge", HudArt.Averia, 24f, Cream,
                circle[0], circle[1], 110f, 34f, TextAlignmentOptions.Center, 0.28f);

            float[] label = HudArt.Numbers("armor.label") ?? new[] { -208f, 83f };
            m_label = HudUi.Text(f, "Label", HudArt.Averia, 16f, Color.white,
                label[0], label[1], 120f, 20f, TextAlignmentOptions.Center, 0.25f);
            // A null value forces ArmorCircle to load the sprites and label on its first call.
            m_shownArmor = null;

            // The armour layout is centred on the circle's y. The crest layout is centred on the
            // crest sprite's centre, or a fixed value when that sprite has no height.
            Level(m_armor, circle[1]);
            var cr = HudArt.SpriteRect("r_frame_crest");
            Level(m_crest, cr.height > 0f ? cr.center.y : 179.5f);
            Scale();
        }

        /// <summary>
        /// The spots argument names the "spot." and "label." number sets that position the runes;
        /// size picks the well and rim sprites. Each rune layers, in creation order, a lock well,
        /// the face with its glow and core, a cooldown veil, two rim edges, a burst ring and two
        /// texts.
        /// </summary>
        private Layout MakeLayout(string name, string frame, string spots, string size)
        {
            var lay = new Layout { Root = HudUi.Node(name, Root) };
            lay.Frame = HudUi.Sprite(lay.Root, frame);

            if (spots == "armor")
            {
                // The armour frame without the crest, shown when no weapon is held.
                lay.Alone = HudUi.Sprite(lay.Root, "r_frame_alone");
                HudUi.Show(lay.Alone, false);
            }

            var well = HudArt.Sprite("r_" + size + "_well");
            var wr = HudArt.SpriteRect("r_" + size + "_well");
            // The face size comes from a weapon icon sprite, with a fallback width. For "small" it
            // is divided by BigK, floored at 0.01 so a zero ratio cannot divide by zero.
            float icon = HudArt.SpriteRect("i_w_Chaos_0").width;
            if (icon <= 0f) icon = 55.5f;
            if (size == "small") icon /= Mathf.Max(0.01f, BigK());

            for (int i = 0; i < 3; i++)
            {
                float[] sp = HudArt.Numbers("spot." + spots + "." + i);
                float[] l = HudArt.Numbers("label." + spots + "." + i);
                // A slot without spot numbers is left null, and Runes skips it.
                if (sp == null) continue;

                // When a spot has only x and y, d falls back to 33.75. It sets the text size (d ×
                // 0.62) and the default label offset.
                float x = sp[0], y = sp[1], d = sp.Length > 2 ? sp[2] : 33.75f;

                var r = new Rune();
                r.Lock = HudUi.Centred(lay.Root, "Lock" + i, well, x, y, wr.width, wr.height);
                r.Lock.preserveAspect = false;
                r.Lock.color = new Color(0, 0, 0, 0.35f);
                r.Face = HudUi.Centred(lay.Root, "Icon" + i, null, x, y, icon, icon);
                r.Glow = HudUi.Centred(lay.Root, "IconGlow" + i, null, x, y, icon, icon);
                r.Core = HudUi.Centred(lay.Root, "IconCore" + i, null, x, y, icon, icon);
                r.Veil = HudUi.Centred(lay.Root, "Veil" + i, well, x, y, wr.width, wr.height);
                r.Veil.preserveAspect = false;
                // A vertical fill from origin 0 grows up from the bottom, so the veil covers the
                // share of cooldown left, for example the bottom 30% with 3 s of 10 s remaining.
                r.Veil.type = Image.Type.Filled;
                r.Veil.fillMethod = Image.FillMethod.Vertical;
                r.Veil.fillOrigin = 0;
                r.Veil.color = new Color(0, 0, 0, 0.6666667f);
                r.EdgeGlow = HudUi.Centred(lay.Root, "EdgeGlow" + i, HudArt.Sprite("r_" + size + "_rim"), x, y, wr.width, wr.height);
                r.EdgeCore = HudUi.Centred(lay.Root, "EdgeCore" + i, HudArt.Sprite("r_" + size + "_rim_core"), x, y, wr.width, wr.height);
                r.Burst = HudUi.Centred(lay.Root, "Burst" + i, HudArt.Sprite("r_" + size + "_rim"), x, y, wr.width, wr.height);
                r.Burst.preserveAspect = false;
                // The pivot is moved to the centre so the later localScale changes grow the burst
                // around its middle; the anchored position is shifted by half its size along with
                // it.
                var bt = r.Burst.rectTransform;
                bt.pivot = new Vector2(0.5f, 0.5f);
                bt.anchoredPosition += bt.sizeDelta * 0.5f;
                HudUi.Show(r.Burst, false);

                r.Text = HudUi.Text(lay.Root, "Text" + i, HudArt.Averia, d * 0.62f, Cream,
                    x, y, 70f, 30f, TextAlignmentOptions.Center, 0.28f);

                // Without label numbers the label sits d + 12 below the spot and is drawn 2 lower
                // still. For example, y 100 with d 33.75 puts it at 52.25; the default size 12 is
                // scaled by 1.45.
                float ly = l != null ? l[1] : y - d - 12f;
                float lsize = l != null && l.Length > 2 ? l[2] : 12f;
                r.Label = HudUi.Text(lay.Root, "Key" + i, HudArt.Averia, lsize * 1.45f, KeyCol,
                    x, ly - 2f, 80f, 22f, TextAlignmentOptions.Center, 0.32f);

                lay.Runes[i] = r;
            }

            return lay;
        }

        /// <summary>
        /// The ratio of the big to the small diamond's first number, or 1.25 when either is missing
        /// or the small value is not positive.
        /// </summary>
        private static float BigK()
        {
            float[] big = HudArt.Numbers("diamond.big"), small = HudArt.Numbers("diamond.small");
            return big != null && small != null && small[0] > 0f ? big[0] / small[0] : 1.25f;
        }

        /// <summary>
        /// Moves the layout root so its middle lines up with the guardian height. For example, a
        /// guardian y of 180.8 and a middle of 164 place the root at y 16.8.
        /// </summary>
        private static void Level(Layout lay, float middle)
        {
            const float guardian = 180.8f;
            float[] gd = HudArt.Numbers("guardian");
            float gy = gd != null && gd.Length > 1 ? gd[1] : guardian;
            if (lay?.Root) lay.Root.anchoredPosition = new Vector2(0f, gy - middle);
        }

        /// <summary>
        /// Runs from Build and from every Tick, so size and drop settings apply live; each property
        /// is written only when it differs.
        /// </summary>
        private void Scale()
        {
            float s = OlyHud.BlockSize;
            if (Root && Root.localScale.x != s) Root.localScale = new Vector3(s, s, 1f);
            var drop = new Vector2(0f, -OlyHud.Drop);
            if (Root && Root.anchoredPosition != drop) Root.anchoredPosition = drop;
        }

        /// <summary>
        /// The order matters: scale, then effect hiding, then armour and weapon selection, then
        /// layout visibility, runes and the ring, and finally fade. Always returns true.
        /// </summary>
        public override bool Tick(Player p, Hud hud, float dt)
        {
            Scale();
            // The other controllers' icons are switched off once per shown period; m_iconsOut lets
            // Off restore only what was switched off here.
            if (!m_iconsOut)
            {
                m_iconsOut = true;
                SpecialController.StatusIcons(p, false);
                SecondaryCooldowns.StatusIcons(p, false);
            }
            HideOurEffects(p, true);
            ArmorSource armor = null;
            // When two sets are worn, the first in the Armors order wins.
            foreach (var a in Armors) if (a.Worn()) { armor = a; break; }
            var w = Weapon(p);
            var lay = armor != null ? m_armor : m_crest;
            HudUi.Show(m_armor.Root, armor != null);
            HudUi.Show(m_crest.Root, armor == null);
            // Armour and no weapon: the frame without the crest.
            bool alone = armor != null && w == null && m_armor.Alone;
            HudUi.Show(m_armor.Frame, !alone);
            HudUi.Show(m_armor.Alone, alone);
            // Runes sets m_cooling whenever any visible rune is cooling, so it must be cleared
            // first and published only after Runes has run.
            m_cooling = false;
            Runes(lay, w);
            HudFade.Cooling = m_cooling;
            // The ring is updated only with armour worn; otherwise its layout is hidden and left
            // untouched.
            if (armor != null) ArmorCircle(armor);
            // CanvasGroup.alpha is written only on change.
            if (m_group && Mathf.Abs(m_group.alpha - HudFade.Right) > 0.001f)
                m_group.alpha = HudFade.Right;
            return true;
        }

        /// <summary>
        /// Effects are always unhidden here, but the icons are restored only if Tick had taken them
        /// out.
        /// </summary>
        public override void Off(Hud hud)
        {
            HideOurEffects(Player.m_localPlayer, false);
            if (!m_iconsOut) return;
            m_iconsOut = false;
            var p = Player.m_localPlayer;
            SpecialController.StatusIcons(p, true);
            SecondaryCooldowns.StatusIcons(p, true);
        }

        /// <summary>
        /// Reports on the first worn set. Ready means active or a bar of at least 99.5. Level is
        /// the clamped bar ÷ 100 while active and 1 otherwise: active at 40 gives 0.4, while
        /// inactive at 50 gives ready false with level 1. With no set worn it returns false, a
        /// clear colour and zeros.
        /// </summary>
        public static bool ArmorState(out Color col, out bool ready, out float level)
        {
            foreach (var a in Armors)
            {
                if (!a.Worn()) continue;
                col = HudArt.Colour("armor." + a.Key, Color.white);
                ready = a.Active() || a.Bar() >= 99.5f;
                level = a.Active() ? Mathf.Clamp01(a.Bar() / 100f) : 1f;
                return true;
            }
            col = Color.clear;
            ready = false;
            level = 0f;
            return false;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the block is covered by the big map, by the
        /// inventory, or when it has neither one of our items nor armour.
        /// </summary>
        public override bool Covered(Player p)
        {
            return OlyHud.BigMap || InventoryGui.IsVisible() || Equipped(p) == null && !ArmorWorn();
        }

        private static bool ArmorWorn()
        {
            foreach (var a in Armors) if (a.Worn()) return true;
            return false;
        }

        /// <summary>
        /// This block names no built-in transforms to replace.
        /// </summary>
        public override void Replaces(Hud hud, List<Transform> list)
        {
        }

        /// <summary>
        /// Runes 0 and 1 show special slots 1 and 2, and rune 2 shows slot 3. When slot 3 has no
        /// definition, the item's secondary-attack cooldown fills in for it.
        /// </summary>
        private void Runes(Layout lay, ItemDrop.ItemData w)
        {
            string key = KeyOf(w);
            Color tint = key != null ? HudArt.Colour("weapon." + key, FallbackWeapon) : FallbackWeapon;
            float lit = HudLeft.GlowAlpha();

            for (int i = 0; i < 3; i++)
            {
                var r = lay.Runes[i];
                if (r == null) continue;

                SpecialDef d = w != null ? SpecialController.Find(w, i == 2 ? 3 : i + 1) : null;
                // No def on the third rune: the secondary attack's cooldown stands in.
                bool toll = i == 2 && d == null && w != null;
                bool seen = d != null || toll;
                SetLabel(r, i, w != null && seen);

                // A known key uses "i_w_<key>_<rune>". Otherwise "item" selects the item's own
                // icon, and null means the slot is empty. Sprites are swapped only when this name
                // changes.
                string ic = seen ? (key != null ? "i_w_" + key + "_" + i : "item") : null;
                if (ic != r.ShownIcon)
                {
                    r.ShownIcon = ic;
                    // Without our art the face falls back to the item's icon with no glow or core,
                    // which keeps wake false for that rune.
                    bool ours = ic != null && ic != "item" && HudArt.HasSprite(ic);
                    r.Face.sprite = ours ? HudArt.Sprite(ic) : (ic != null ? w.GetIcon() : null);
                    r.Glow.sprite = ours ? HudArt.Sprite(ic + "_glow") : null;
                    r.Core.sprite = ours ? HudArt.Sprite(ic + "_core") : null;
                }

                HudUi.Show(r.Face, seen && r.Face.sprite);
                // An empty slot hides every layer and its text; its label was already hidden by
                // SetLabel.
                if (!seen)
                {
                    Hide(r.Glow, r.Core, r.EdgeGlow, r.EdgeCore, r.Veil, r.Lock);
                    HudUi.Show(r.Text, false);
                    continue;
                }

                bool locked = false, hide = false;
                float left = 0f, total = 0f;
                if (d != null)
                {
                    // Hidden when an unlock setting exists and is off. Locked when not hidden and
                    // the unlock test fails for this item.
                    hide = d.Unlock?.On != null && !d.Unlock.On.Value;
                    locked = !hide && !d.Unlock.At(w);
                    left = SpecialController.CooldownLeft(d);
                    total = SpecialController.CooldownTotal(d);
                    // When the controller reports no total, the definition's own Cooldown delegate
                    // supplies one.
                    if (total <= 0f && d.Cooldown != null) total = d.Cooldown();
                }
                else
                {
                    left = SecondaryCooldowns.Left(w, out total);
                }
                // A locked or hidden rune never counts as cooling, even with time left.
                bool cooling = !locked && !hide && left > 0f;
                if (cooling) m_cooling = true;

                // One condition for everything lit — glow, edges, burst.
                bool ready = !locked && !hide && !cooling;

                HudUi.Show(r.Lock, locked || hide);
                r.Face.color = (locked || hide) ? Dim : Color.white;
                bool wake = ready && r.Glow.sprite;
                HudUi.Show(r.Glow, wake);
                HudUi.Show(r.Core, wake);
                HudUi.Show(r.EdgeGlow, ready);
                HudUi.Show(r.EdgeCore, ready);
                // Flashes only on the step from cooling to ready for the same item, so swapping
                // items while a rune was cooling plays no flash.
                if (ready && r.WasCool && ReferenceEquals(r.WasWeapon, w))
                {
                    r.ReadyAt = Time.time;           // the cooldown just ended
                    HudFade.RuneReady();
                }
                r.WasCool = cooling;
                r.WasWeapon = w;

                // Pop falls linearly from 1 to 0 over 0.7 s; at an age of 0.35 it is 0.5.
                float age = Time.time - r.ReadyAt;
                float pop = ready && age >= 0f && age < 0.7f ? 1f - age / 0.7f : 0f;
                // While a gamepad combo for slot 1 or 2 is armed, the burst stays at a steady 1.18
                // scale and 0.75 alpha whenever no flash is running.
                bool armed = ready && d != null && i < 2 && PadCombos.Armed(i + 1);
                HudUi.Show(r.Burst, pop > 0f || armed);
                if (armed && pop <= 0f)
                {
                    r.Burst.rectTransform.localScale = Vector3.one * 1.18f;
                    Colour(r.Burst, HudUi.Metal(tint), 0.75f);
                }
                if (ready)
                {
                    Colour(r.Glow, tint, lit);
                    Colour(r.Core, Color.Lerp(HudUi.Hot(tint), Color.white, pop), lit);
                    Colour(r.EdgeGlow, HudUi.Metal(tint), lit);
                    // The edge core moves toward white by 0.75 at the moment of waking and settles
                    // at 0.25, at 0.4 of the glow alpha.
                    Colour(r.EdgeCore, Color.Lerp(HudUi.Metal(tint), Color.white, 0.25f + 0.5f * pop), 0.4f * lit);
                    if (pop > 0f)
                    {
                        // At pop 0.5, u is 0.5, which gives a scale of about 1.71 and an alpha of
                        // about 0.71.
                        float u = 1f - pop;              // 0 at the wake, 1 when done
                        r.Burst.rectTransform.localScale = Vector3.one * (1f + 1f * Mathf.Sqrt(u));
                        Colour(r.Burst, HudUi.Metal(tint), Mathf.Sqrt(pop));
                    }
                }

                HudUi.Show(r.Veil, cooling);
                // The share of cooldown left, for example 3 of 10 giving 0.3. A total of 0.01 or
                // less shows a full veil.
                if (cooling) r.Veil.fillAmount = total > 0.01f ? Mathf.Clamp01(left / total) : 1f;

                // A locked rune shows its unlock level, and a cooling one shows the seconds
                // rounded up (2.1 becomes 3). Otherwise the text is empty and hidden.
                string txt = locked ? string.Format(T("$oly_hud_level"), d.Unlock.Level.Value)
                    : cooling ? Mathf.CeilToInt(left).ToString() : "";
                HudUi.Show(r.Text, txt.Length > 0);
                if (txt != r.ShownText)
                {
                    r.ShownText = txt;
                    r.Text.text = txt;
                }
            }
        }

        /// <summary>
        /// Gamepad labels are used when the test flag is set or a gamepad is active. Runes 0 and 1
        /// prefer the combo label and otherwise take the short key name; rune 2 takes the secondary
        /// binding.
        /// </summary>
        private static void SetLabel(Rune r, int i, bool show)
        {
            HudUi.Show(r.Label, show);
            if (!show) return;

            bool pad = PadLabelsTest || ZInput.IsGamepadActive();
            string padLab = i < 2 && pad ? PadCombos.RuneLabel(i + 1) : "";
            string lab = i == 2 ? SecondaryLabel(pad)
                : padLab.Length > 0 ? padLab : Short(SpecialKeys.Key(i + 1)?.Value ?? KeyCode.None);
            if (lab != r.ShownLabel) { r.ShownLabel = lab; r.Label.text = lab; }
        }

        // The engine's own binding for the secondary attack. A mouse button gets a
        // short name; anything else is the engine's key string, localised.
        private static string SecondaryLabel(bool pad)
        {
            // Any missing instance, empty string or exception gives "Sec". With a gamepad it uses
            // the joystick binding string. Otherwise a first binding of the form
            // "<Mouse>/rightButton" loses its 8-character prefix and maps to "RMB".
            ZInput z = ZInput.instance;
            if (z == null) return "Sec";
            try
            {
                if (pad) { string g = z.GetBoundKeyString("JoySecondaryAttack", true); return string.IsNullOrEmpty(g) ? "Sec" : g; }
                var btn = z.GetButtonDef("SecondaryAttack");
                var b = (btn == null || btn.ButtonAction == null || btn.ButtonAction.bindings.Count == 0)
                    ? null : btn.ButtonAction.bindings[0].effectivePath;
                if (!string.IsNullOrEmpty(b) && b.StartsWith("<Mouse>/")) switch (b.Substring(8))
                {
                    case "leftButton": return "LMB";
                    case "rightButton": return "RMB";
                    case "middleButton": return "MMB";
                    case "forwardButton": return "M4";
                    case "backButton": return "M5";
                }
                // Any binding that is not a listed mouse button falls through to the engine's key
                // string, localised when localisation exists.
                string key = z.GetBoundKeyString("SecondaryAttack", true);
                if (string.IsNullOrEmpty(key)) return "Sec";
                return Localization.instance != null ? Localization.instance.Localize(key) : key;
            }
            catch { return "Sec"; }
        }

        /// <summary>
        /// The mouse names match SecondaryLabel's. None gives an empty label, and every other key
        /// is named by SpecialKeys.
        /// </summary>
        private static string Short(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse0: return "LMB";
                case KeyCode.Mouse1: return "RMB";
                case KeyCode.Mouse2: return "MMB";
                case KeyCode.Mouse3: return "M4";
                case KeyCode.Mouse4: return "M5";
                case KeyCode.None: return "";
            }
            return SpecialKeys.KeyLabel(k);
        }

        /// <summary>
        /// The number of pieces the armour ring is divided into; Build may override it from the
        /// art.
        /// </summary>
        private int m_runePieces = 46;
        private Image m_runes, m_runesFirst, m_runesGlow, m_runesCore, m_runesGlowFirst, m_runesCoreFirst;
        private Image m_icon, m_iconGlow, m_iconCore;
        private TextMeshProUGUI m_charge, m_label;
        private string m_shownArmor;
        private CanvasGroup m_group;
        private bool m_cooling;
        private bool m_iconsOut;

        private const float Ping = 0.7f;

        /// <summary>
        /// When true, gamepad labels show even without an active gamepad.
        /// </summary>
        public static bool PadLabelsTest;

        /// <summary>
        /// The sprites and label change only when the set changes. Below full, plain ring pieces
        /// fill with the charge. Once full or active, the glow and core rings show instead,
        /// draining with the bar while the set is active.
        /// </summary>
        private void ArmorCircle(ArmorSource a)
        {
            Color set = HudArt.Colour("armor." + a.Key, Color.white);

            if (a.Key != m_shownArmor)
            {
                m_shownArmor = a.Key;
                m_icon.sprite = HudArt.Sprite("i_a_" + a.Key);
                m_iconGlow.sprite = HudArt.Sprite("i_a_" + a.Key + "_glow");
                m_iconCore.sprite = HudArt.Sprite("i_a_" + a.Key + "_core");
                m_label.text = T(a.Label);
                m_label.color = HudArt.Colour("armor." + a.Key + ".label", Color.white);
            }

            float pct = Mathf.Clamp(a.Bar(), 0f, 100f);
            bool active = a.Active();
            bool full = active || pct >= 99.5f;
            float shown = pct / 100f;
            float glyph = active ? shown : 1f;

            HudUi.Show(m_runes, !full);
            HudUi.Show(m_runesFirst, !full);
            HudUi.Show(m_runesGlow, full);
            HudUi.Show(m_runesCore, full);
            HudUi.Show(m_runesGlowFirst, full);
            HudUi.Show(m_runesCoreFirst, full);
            HudUi.Show(m_iconGlow, full);
            HudUi.Show(m_iconCore, full);

            // Active shows the floored percent; full but inactive shows nothing; charging shows
            // the floored percent, so 42.9 reads "42%".
            string charge = active ? Mathf.FloorToInt(pct) + "%"
                : full ? "" : Mathf.FloorToInt(pct) + "%";
            HudUi.Show(m_charge, charge.Length > 0);
            if (m_charge.text != charge) m_charge.text = charge;

            if (full)
            {
                float lit = HudLeft.GlowAlpha();
                // For example, with 46 pieces and an active bar of 50: glyph 0.5 gives ceil(23 -
                // 0.0001) = 23. The main ring fills 22.5/46 ≈ 0.489 and the first 0.5/46 ≈ 0.011,
                // together 23 pieces. With all pieces lit, the main ring is 1 and the first 0.
                int n = glyph >= 0.999f ? m_runePieces : Mathf.CeilToInt(glyph * m_runePieces - 0.0001f);
                float oddRing = n >= m_runePieces ? 1f : n > 0 ? (n - 0.5f) / m_runePieces : 0f;
                float firstRing = n > 0 && n < m_runePieces ? 0.5f / m_runePieces : 0f;
                Fill(m_runesGlow, oddRing);
                Fill(m_runesCore, oddRing);
                Fill(m_runesGlowFirst, firstRing);
                Fill(m_runesCoreFirst, firstRing);
                var hollow = GreyTop;
                hollow.a = 0.3f;
                // The icon is white at a glyph of 1 and fades toward faint grey as an active set
                // drains.
                m_icon.color = Color.Lerp(hollow, Color.white, glyph);
                Colour(m_runesGlow, set, lit);
                Colour(m_runesCore, HudUi.Hot(set), lit);
                Colour(m_runesGlowFirst, set, lit);
                Colour(m_runesCoreFirst, HudUi.Hot(set), lit);
                Colour(m_iconGlow, set, lit * glyph);
                Colour(m_iconCore, HudUi.Hot(set), lit * glyph);
                return;
            }

            // For example, 50% of 46 pieces gives 23, while 1% gives floor(0.46) = 0, so nothing
            // is lit. The 0.0001 keeps an exact boundary from dropping a piece through float
            // error.
            int lvl = Mathf.FloorToInt(pct / 100f * m_runePieces + 0.0001f);
            float odd = m_runePieces;
            float ring = lvl > 0 ? (lvl - 0.5f) / odd : 0f;
            float first = lvl > 0 ? 0.5f / odd : 0f;
            if (m_runes && Mathf.Abs(m_runes.fillAmount - ring) > 0.0001f) m_runes.fillAmount = ring;
            if (m_runesFirst && Mathf.Abs(m_runesFirst.fillAmount - first) > 0.0001f) m_runesFirst.fillAmount = first;
            Color lit3 = HudUi.Tint(set);
            if (m_runes) m_runes.color = lit3;
            if (m_runesFirst) m_runesFirst.color = lit3;

            // The icon goes from grey toward the lightened set colour as it charges, with alpha
            // rising from 0.3 to 1, so at 50% the alpha is 0.65.
            Color accent = Color.Lerp(set, Color.white, 0.45f);
            Color col = Color.Lerp(GreyTop, accent, shown);
            col.a = 0.3f + 0.7f * shown;
            m_icon.color = col;
        }

        /// <summary>
        /// Skips a missing image and any change of 0.0001 or less.
        /// </summary>
        private static void Fill(Image i, float f)
        {
            if (i && Mathf.Abs(i.fillAmount - f) > 0.0001f) i.fillAmount = f;
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha with a.
        /// </summary>
        private static void Colour(Image i, Color c, float a)
        {
            if (!i) return;
            c.a = a;
            i.color = c;
        }

        private static void Hide(params Component[] cs)
        {
            foreach (var c in cs) HudUi.Show(c, false);
        }
        /// <summary>
        /// Looks the token up through Jotunn's localisation manager.
        /// </summary>
        private static string T(string token)
        {
            return LocalizationManager.Instance.TryTranslate(token);
        }
    }
}
