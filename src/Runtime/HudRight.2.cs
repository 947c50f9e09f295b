/*
 * Draws the right-hand HUD block: three ability slots for the Olympian weapon in hand and, while
 * an armor set is worn, an armor diamond ringed by a beaded charge meter. Build creates two
 * layouts, crest and armor, each with up to three Rune slots, plus the ring and diamond images on
 * the armor layout. Every Tick picks the first worn armor and the equipped weapon, shows one
 * layout, and drives the slots through Runes and the diamond through ArmorCircle. Tick takes the
 * mod's status icons off screen on its first run and hides this block's status effects; Off gives
 * both back. Each Rune caches the icon, text and label it last showed, so sprites and strings are
 * reassigned only when they change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OlympianArsenal.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace OlympianArsenal.Runtime
{
    // ---- the right block: weapon ability slots and armor diamonds ------------------------
    internal sealed class HudRight : HudPart
    {
        /// <summary>
        /// One armor set as the block reads it: Key builds the art and colour lookups
        /// ("armor.&lt;Key&gt;", "i_a_&lt;Key&gt;"), Label is a localization token passed through
        /// T, Bar is a charge read on a 0 to 100 scale, and Active reports whether the set is
        /// running.
        /// </summary>
        private sealed class ArmorSource
        {
            public string Key;
            public string Label;
            public Func<bool> Worn, Active;
            public Func<float> Bar;
        }

        // One slot for each armor, checked in turn; the first one worn is shown.
        private static readonly ArmorSource[] Armors = new[]
        {
            new ArmorSource { Key = "Thor",  Label = "$oly_hud_thor",
                              Worn   = () => ThorMeter.Wearing, Bar = () => ThorMeter.Bar, Active = () => ThorMeter.Active },
            new ArmorSource { Key = "Rage",  Label = "$oly_hud_rage",
                              Worn   = () => RageMeter.Wearing, Bar = () => RageMeter.Bar, Active = () => RageMeter.Active },
        };

        // Key -> the weapon it stands for. Only items this mod made answer.
        private static readonly KeyValuePair<string, System.Func<ItemDrop.ItemData, bool>>[] Weapons =
        {
            new KeyValuePair<string, System.Func<ItemDrop.ItemData, bool>>("Olympus",  BladeOfOlympus.IsOurs),
            new KeyValuePair<string, System.Func<ItemDrop.ItemData, bool>>("Chaos",    BladesOfChaos.IsOurs),
            new KeyValuePair<string, System.Func<ItemDrop.ItemData, bool>>("Leviathan",LeviathanAxe.IsOurs),
            new KeyValuePair<string, System.Func<ItemDrop.ItemData, bool>>("Mjolnir",  Mjolnir.IsOurs),
            new KeyValuePair<string, System.Func<ItemDrop.ItemData, bool>>("Draupnir", Draupnir.IsOurs),
            new KeyValuePair<string, System.Func<ItemDrop.ItemData, bool>>("Talon",    TalonBow.IsOurs),
            new KeyValuePair<string, System.Func<ItemDrop.ItemData, bool>>("Nemean",   NemeanCestus.IsOurs),
        };

        /// <summary>
        /// Harmony field accessors, resolved once, that read Humanoid's private hand and
        /// hidden-hand item fields directly for InHand and Equipped.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft  = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem   = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem    = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        // Our status effects, hidden from the vanilla list while this block shows them.
        private static readonly string[] ShownByUs = { "SE_OLY_RageSet", "SE_OLY_Rage", "SE_OLY_ThorSet", "SE_OLY_Thor" };

        /// <summary>
        /// One ability slot's stacked images and per-slot memory. WasCool and WasWeapon hold the
        /// previous tick's state so Runes can spot a slot coming off cooldown. ReadyAt starts at
        /// -99 so that at start-up Time.time - ReadyAt is far past Ping and no burst plays.
        /// </summary>
        private sealed class Rune
        {
            public Image Face, Glow, Core, EdgeGlow, EdgeCore, Veil, Lock, Burst;
            public bool  WasCool;
            public ItemDrop.ItemData WasWeapon;
            public float ReadyAt = -99f;
            public TextMeshProUGUI Text, Label;
            public string ShownIcon, ShownText, ShownLabel;
        }
        /// <summary>
        /// One slot arrangement. Runes entries stay null when the art defines no spot for that
        /// index, and Alone exists only on the armor layout.
        /// </summary>
        private sealed class Layout
        {
            public RectTransform Root;
            public Image Frame, Alone;
            public readonly Rune[] Runes = new Rune[3];
        }
        private Layout m_armor, m_crest;
        /// <summary>
        /// The charge ring. The plain pair shows while charging, and the glow and core pairs take
        /// over when the set is full or running.
        /// </summary>
        private Image m_runes, m_runesFirst, m_runesGlow, m_runesCore, m_runesGlowFirst, m_runesCoreFirst;
        private Image m_icon, m_iconGlow, m_iconCore;
        private TextMeshProUGUI m_charge, m_label;

        private static readonly Color Cream    = HudUi.Rgb(246, 240, 228);
        private static readonly Color GreyTop  = HudUi.Rgb(214, 214, 216);
        private static readonly Color Dim      = HudUi.Rgb(150, 150, 152);
        private static readonly Color KeyCol   = HudUi.Rgb(255, 250, 240);
        private static readonly Color FallbackWeapon = HudUi.Rgb(255, 220, 150);

        /// <summary>
        /// Key of the armor whose sprites and label are loaded. Build resets it to null so the next
        /// ArmorCircle reloads them.
        /// </summary>
        private string m_shownArmor;
        private CanvasGroup m_group;
        /// <summary>
        /// Set by Runes when any slot is cooling down during this tick, then copied to
        /// HudFade.Cooling.
        /// </summary>
        private bool m_cooling;
        /// <summary>
        /// True while Tick has turned off the status icons of SpecialController and
        /// SecondaryCooldowns. It makes sure they are taken once and given back once.
        /// </summary>
        private bool m_iconsOut;
        /// <summary>
        /// Number of beads around the ring. It defaults to 46 and Build replaces it with a positive
        /// "runes.pieces" value from the art.
        /// </summary>
        private int m_runePieces = 46;
        /// <summary>
        /// Length of the ready ping in seconds. ArmorCircle also uses it as an alpha span, so the
        /// diamond's alpha runs from 0.30 at no charge to 1.00 at full charge.
        /// </summary>
        private const float Ping = 0.7f;

        // Shows pad labels even when no pad is active.
        public static bool PadLabelsTest;

        public override string Name { get { return "right"; } }
        /// <summary>
        /// The block stays on when the setting has not been created.
        /// </summary>
        public override bool Wanted { get { return HudSettings.RightBlock == null || HudSettings.RightBlock.Value; } }

        /// <summary>
        /// Unlike Equipped, this ignores hidden (sheathed) items and only checks the current weapon
        /// and both hand slots.
        /// </summary>
        public static bool InHand(Player p)
        {
            if (!p) return false;
            return Olympian(p.GetCurrentWeapon()) || Olympian(RightItem(p)) || Olympian(LeftItem(p));
        }

        public override void Build(RectTransform parent, Hud hud)
        {
            Root = HudUi.Block("OLY_HudRight", parent, new Vector2(1f, 0f));
            // The block never takes input or blocks clicks. Its alpha is driven every tick from
            // HudFade.Right.
            m_group = Root.gameObject.AddComponent<CanvasGroup>();
            m_group.interactable = false; m_group.blocksRaycasts = false;

            // Weapon slots and armor diamonds: one of the two layouts is shown at a time.
            m_crest = MakeLayout("Crest", "r_frame_crest", "crest", "small");
            // The ring, diamond, charge text and armor label below are all parented to the armor
            // layout, so they are shown and hidden along with it.
            m_armor = MakeLayout("Armor", "r_frame_armor", "armor", "big");
            RectTransform ar = m_armor.Root;

            // The charge ring: each copy is a radial fill; the "first" copy draws the leading bead.
            float[] nums = HudArt.Numbers("runes.pieces");
            // Only a positive first number is used, truncated to an int; a missing or empty list
            // keeps the current count.
            if (nums != null && nums.Length > 0 && nums[0] > 0f) m_runePieces = (int)nums[0];
            // Each pair pairs a full copy with a "first" copy flagged false; ArmorCircle sets
            // their fill amounts separately.
            m_runes        = HudUi.Filled(ar, "r_runes",         Image.FillMethod.Radial360, 2, true);
            m_runesFirst   = HudUi.Filled(ar, "r_runes",         Image.FillMethod.Radial360, 2, false);
            m_runesGlow    = HudUi.Filled(ar, "r_runes_glow",    Image.FillMethod.Radial360, 2, true);
            m_runesGlowFirst = HudUi.Filled(ar, "r_runes_glow",  Image.FillMethod.Radial360, 2, false);
            m_runesCore    = HudUi.Filled(ar, "r_runes_core",    Image.FillMethod.Radial360, 2, true);
            m_runesCoreFirst = HudUi.Filled(ar, "r_runes_core",  Image.FillMethod.Radial360, 2, false);

            // Diamond centre x, y from the art, with built-in fallbacks.
            float[] az = HudArt.Numbers("armor.circle") ?? new[] { -208f, 164f, 54.2f };
            // The diamond icons are square and sized from the Rage icon's width, or 102 when that
            // sprite has no size.
            float d = HudArt.SpriteRect("i_a_Rage").width; if (d <= 0) d = 102f;
            m_icon     = HudUi.Centred(ar, "Icon",     null, az[0], az[1], d, d);
            m_iconGlow = HudUi.Centred(ar, "IconGlow", null, az[0], az[1], d, d);
            m_iconCore = HudUi.Centred(ar, "IconCore", null, az[0], az[1], d, d);
            m_charge = HudUi.Text(ar, "Charge", HudArt.Averia, 24, Cream, az[0], az[1], 110, 34, TextAlignmentOptions.Center, 0.28f);
            float[] al = HudArt.Numbers("armor.label") ?? new[] { -208f, 83f };
            m_label  = HudUi.Text(ar, "Label", HudArt.Averia, 16, Color.white, al[0], al[1], 120, 20, TextAlignmentOptions.Center, 0.25f);
            m_shownArmor = null;
            // Lines the diamond centre (y 164 by default) up with the guardian top, which by
            // default gives a layout offset of 180.8 - 164 = 16.8.
            Level(m_armor, az[1]);

            // Measured off the art, not remembered.
            Rect cr = HudArt.SpriteRect("r_frame_crest");
            // The crest layout is levelled on its frame's centre instead, with 179.5 as the
            // fallback, for an offset of 1.3 by default.
            Level(m_crest, cr.height > 0 ? cr.center.y : 179.5f);
            Scale();
        }

        /// <summary>
        /// Builds a layout from its frame sprite plus up to three slots placed by the
        /// "spot.&lt;spots&gt;.&lt;i&gt;" numbers. The size string picks the well and edge sprites,
        /// and only the armor layout gets the lone frame, hidden at first.
        /// </summary>
        private Layout MakeLayout(string name, string frame, string spots, string size)
        {
            Layout lay = new Layout { Root = HudUi.Node(name, Root) };
            lay.Frame = HudUi.Sprite(lay.Root, frame);
            if (spots == "armor")
            {
                lay.Alone = HudUi.Sprite(lay.Root, "r_frame_alone");
                HudUi.Show(lay.Alone, false);
            }

            Sprite wellS = HudArt.Sprite("r_" + size + "_well");
            Rect well = HudArt.SpriteRect("r_" + size + "_well");
            // Glyph size measured off the art, not remembered.
            float glyph = HudArt.SpriteRect("i_w_Chaos_0").width;
            if (glyph <= 0) glyph = 55.5f;
            // Small slots shrink the glyph by the big/small diamond ratio; with the fallback ratio
            // 1.25, a 55.5 glyph becomes 44.4.
            if (size == "small") glyph /= Mathf.Max(0.01f, BigK());

            for (int i = 0; i < 3; i++)
            {
                float[] sp = HudArt.Numbers("spot." + spots + "." + i);
                float[] lb = HudArt.Numbers("label." + spots + "." + i);
                // A missing spot leaves Runes[i] null, and Runes skips that slot.
                if (sp == null) continue;
                // size0 only sets the text size (0.62 × 33.75 ≈ 20.9 by default) and the fallback
                // label drop.
                float x = sp[0], y = sp[1], size0 = sp.Length > 2 ? sp[2] : 33.75f;
                Rune r = new Rune();
                // The dark well under every face.
                r.Lock = HudUi.Centred(lay.Root, "Lock" + i, wellS, x, y, well.width, well.height);
                r.Lock.preserveAspect = false;
                r.Lock.color = new Color(0f, 0f, 0f, 0.35f);

                r.Face = HudUi.Centred(lay.Root, "Icon" + i, null, x, y, glyph, glyph);
                r.Glow = HudUi.Centred(lay.Root, "IconGlow" + i, null, x, y, glyph, glyph);
                r.Core = HudUi.Centred(lay.Root, "IconCore" + i, null, x, y, glyph, glyph);
                r.Veil = HudUi.Centred(lay.Root, "Veil" + i, wellS, x, y, well.width, well.height);
                r.Veil.preserveAspect = false;
                // The veil fills from the bottom and its fill is set to the share of cooldown
                // left, so it sinks as the cooldown runs out.
                r.Veil.type = Image.Type.Filled; r.Veil.fillMethod = Image.FillMethod.Vertical;
                r.Veil.fillOrigin = (int)Image.OriginVertical.Bottom;
                r.Veil.color = new Color(0f, 0f, 0f, 0.6666667f);

                r.EdgeGlow = HudUi.Centred(lay.Root, "EdgeGlow" + i, HudArt.Sprite("r_" + size + "_edge_glow"),
                                           x, y, well.width, well.height);
                r.EdgeCore = HudUi.Centred(lay.Root, "EdgeCore" + i, HudArt.Sprite("r_" + size + "_edge_core"),
                                           x, y, well.width, well.height);

                // 'Ready' burst. The rune pulses OUTWARD (scale 1 -> 2 over ~0.7s).
                r.Burst = HudUi.Centred(lay.Root, "Burst" + i, HudArt.Sprite("r_" + size + "_edge_glow"),
                                        x, y, well.width, well.height);
                r.Burst.preserveAspect = false;
                {
                    RectTransform br = r.Burst.rectTransform;
                    br.pivot = new Vector2(0.5f, 0.5f);
                    // Move the pivot onto the centre so the burst grows evenly.
                    br.anchoredPosition += br.sizeDelta * 0.5f;
                    // The burst stays hidden until Runes starts a ping.
                    HudUi.Show(r.Burst, false);
                }

                r.Text  = HudUi.Text(lay.Root, "Text" + i, HudArt.Averia, size0 * 0.62f, Cream, x, y, 70, 30, TextAlignmentOptions.Center, 0.28f);
                // Without label numbers the key label sits size0 + 12 below the spot, with a
                // nominal height of 12, which gives a font size of 12 × 1.45 = 17.4.
                float ly = lb != null ? lb[1] : y - size0 - 12f, lh = lb != null && lb.Length > 2 ? lb[2] : 12f;
                r.Label = HudUi.Text(lay.Root, "Key" + i, HudArt.Averia, lh * 1.45f, KeyCol, x, ly - 2f, 80, 22, TextAlignmentOptions.Center, 0.32f);
                lay.Runes[i] = r;
            }
            return lay;
        }

        /// <summary>
        /// Ratio of the first "diamond.big" number to the first "diamond.small" number. It falls
        /// back to 1.25 when either list is missing or the small value is not positive; the negated
        /// test also catches NaN.
        /// </summary>
        private static float BigK()
        {
            float[] bigs = HudArt.Numbers("diamond.big"), smalls = HudArt.Numbers("diamond.small");
            if (bigs == null || smalls == null || !(smalls[0] > 0)) return 1.250f;
            return bigs[0] / smalls[0];
        }

        /// <summary>
        /// Moves the layout so that its given middle y lands at the guardian top height (second
        /// "guardian" number, default 180.8).
        /// </summary>
        private static void Level(Layout lay, float middle)
        {
            float[] g = HudArt.Numbers("guardian");
            float top = g != null && g.Length > 1 ? g[1] : 180.8f;
            if (lay != null && lay.Root) lay.Root.anchoredPosition = new Vector2(0, top - middle);
        }

        /// <summary>
        /// Applies the global block size and vertical drop on every tick, writing the transform
        /// only when a value has changed.
        /// </summary>
        private void Scale()
        {
            float k = OlyHud.BlockSize;
            if (Root && Root.localScale.x != k) Root.localScale = new Vector3(k, k, 1f);
            Vector2 pos = new Vector2(0f, -OlyHud.Drop);
            if (Root && Root.anchoredPosition != pos) Root.anchoredPosition = pos;
        }

        /// <summary>
        /// Order matters: m_cooling is reset before Runes so any cooling slot can set it, and it is
        /// published to HudFade before the alpha is read. Armor is the first worn entry in Armors,
        /// so Thor wins over Rage when both report worn. Always returns true.
        /// </summary>
        public override bool Tick(Player p, Hud hud, float dt)
        {
            Scale();
            // Taken once while our art is on screen, and given back once in Off.
            if (!m_iconsOut)
            {
                m_iconsOut = true;
                SpecialController.StatusIcons(p, false);
                SecondaryCooldowns.StatusIcons(p, false);
            }
            // Runs every tick so effects added after the first tick are hidden as well.
            HideOurEffects(p, true);

            ArmorSource armor = null;
            foreach (ArmorSource a in Armors) if (a.Worn()) { armor = a; break; }
            ItemDrop.ItemData w = Weapon(p);

            // With armor worn the armor layout is shown, otherwise the crest layout.
            Layout ay = armor != null ? m_armor : m_crest;
            HudUi.Show(m_armor.Root, armor != null);
            HudUi.Show(m_crest.Root, armor == null);

            // Armor without a weapon uses the lone frame instead of the full one.
            bool corner = armor != null && w == null && m_armor.Alone;
            HudUi.Show(m_armor.Frame, !corner);
            HudUi.Show(m_armor.Alone, corner);

            m_cooling = false;
            Runes(ay, w);
            HudFade.Cooling = m_cooling;
            if (armor != null) ArmorCircle(armor);
            // Alpha is written only when it differs by more than 0.001.
            if (m_group && Mathf.Abs(m_group.alpha - HudFade.Right) > 0.001f) m_group.alpha = HudFade.Right;
            return true;
        }

        /// <summary>
        /// Effects are unhidden on every call, but the status icons are given back only if Tick
        /// took them.
        /// </summary>
        public override void Off(Hud hud)
        {
            HideOurEffects(Player.m_localPlayer, false);
            if (!m_iconsOut) return;
            m_iconsOut = false;
            Player p = Player.m_localPlayer;
            SpecialController.StatusIcons(p, true);
            SecondaryCooldowns.StatusIcons(p, true);
        }

        // The colour, readiness and fill level of the first armor set worn, if any.
        public static bool ArmorState(out Color col, out bool ready, out float level)
        {
            // Reads the first worn set, in Armors order. Ready means running or charged to 99.5 or
            // more. Level is the bar fraction only while the set runs and otherwise 1: Bar 42
            // while idle gives ready false and level 1, and Bar 42 while running gives ready true
            // and level 0.42.
            foreach (ArmorSource a in Armors) if (a.Worn())
            {
                col   = HudArt.Colour("armor." + a.Key, Color.white);
                ready = a.Active() || a.Bar() >= 99.5f;
                level = a.Active() ? Mathf.Clamp01(a.Bar() / 100f) : 1f;
                return true;
            }
            col = Color.clear; ready = false; level = 0f;
            return false;
        }

        /// <summary>
        /// The block hides behind the big map and the inventory, and when the player has neither an
        /// Olympian item nor a worn armor set.
        /// </summary>
        public override bool Covered(Player p)
            { return OlyHud.BigMap || InventoryGui.IsVisible() || (Equipped(p) == null && !ArmorWorn()); }
        public override void Replaces(Hud hud, List<Transform> list) { }

        // Sets the hidden flag on the status effects this block shows itself.
        private static void HideOurEffects(Player p, bool hide)
        {
            // Matches effects by prefab name against ShownByUs and skips any already in the wanted
            // state, so the flag is written only when it changes.
            if (!p) return;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            {
                if (!se) continue;
                if (se.m_hidden == hide) continue;
                string prefab = Utils.GetPrefabName(se.name);
                if (Array.IndexOf(ShownByUs, prefab) < 0) continue;
                se.m_hidden = hide;
            }
        }
        private static string KeyOf(ItemDrop.ItemData w)
        {
            // Returns the first key whose test accepts the item, in Weapons order, or null for a
            // null item, an item without shared data, or no match.
            if (w == null || w.m_shared == null) return null;
            foreach (var kv in Weapons) if (kv.Value(w)) return kv.Key;
            return null;
        }
        // A weapon of ours, or any item carrying one of our specials.
        private static bool Olympian(ItemDrop.ItemData w)
        {
            // Special indices 1 and 2 are checked here; Runes also asks for index 3.
            return w != null && w.m_shared != null
                && (KeyOf(w) != null || SpecialController.Find(w, 1) != null || SpecialController.Find(w, 2) != null);
        }

        /// <summary>
        /// Delegates to Equipped, so the slots follow the same item that Covered tests.
        /// </summary>
        private ItemDrop.ItemData Weapon(Player p)
            { return Equipped(p); }

        // The Olympian weapon the player holds, whatever hand it came out of.
        public static ItemDrop.ItemData Equipped(Player p)
        {
            // Order sets precedence: the current weapon, then the right hand, then the left;
            // hidden items are looked at only when none of those qualifies.
            if (!p) return null;
            foreach (ItemDrop.ItemData c in new[] { p.GetCurrentWeapon(), RightItem(p), LeftItem(p) })
                if (Olympian(c)) return c;
            // A hidden (sheathed) item still counts while it is in the inventory.
            foreach (ItemDrop.ItemData c in new[] { HiddenRight(p), HiddenLeft(p) })
                if (Olympian(c) && p.GetInventory().ContainsItem(c)) return c;
            return null;
        }
        private static bool ArmorWorn()
        { foreach (ArmorSource a in Armors) if (a.Worn()) return true; return false; }

        /// <summary>
        /// For each slot this works out whether it applies, which icon it shows, and whether it is
        /// locked, switched off, cooling or ready. From that it sets the well, veil, glow layers,
        /// ready ping and number text. The glow colour comes from the weapon key's art colour, or
        /// the fallback for unknown items.
        /// </summary>
        private void Runes(Layout lay, ItemDrop.ItemData w)
        {
            string key = KeyOf(w);
            Color shown = key != null ? HudArt.Colour("weapon." + key, FallbackWeapon) : FallbackWeapon;
            float alpha = HudLeft.GlowAlpha();

            for (int i = 0; i < 3; i++)
            {
                Rune r = lay.Runes[i]; if (r == null) continue;
                // Slots 0, 1 and 2 ask for specials 1, 2 and 3.
                SpecialDef sd = w != null ? SpecialController.Find(w, i == 2 ? 3 : i + 1) : null;
                // Slot three without a special is the secondary attack and is still shown.
                bool throwSlot = i == 2 && sd == null && w != null;
                bool have = sd != null || throwSlot;
                SetLabel(r, i, w != null && have);
                // Own weapons use per-slot art such as "i_w_Chaos_1". Other items carrying a
                // special get the marker "item", which shows the item's own icon.
                string iconName = have ? (key != null ? "i_w_" + key + "_" + i : "item") : null;
                // A null icon name is cached too, so an empty slot clears its sprites once and
                // then skips this block.
                if (iconName != r.ShownIcon)
                {
                    r.ShownIcon = iconName;
                    bool art = iconName != null && iconName != "item" && HudArt.HasSprite(iconName);
                    // When iconName is not null, w is not null either, because "have" requires a
                    // special found on w or the throw slot, which needs w.
                    r.Face.sprite = art ? HudArt.Sprite(iconName) : (iconName != null ? w.GetIcon() : null);
                    r.Glow.sprite = art ? HudArt.Sprite(iconName + "_glow") : null;
                    r.Core.sprite = art ? HudArt.Sprite(iconName + "_core") : null;
                }
                HudUi.Show(r.Face, have && r.Face.sprite != null);
                if (!have)
                {
                    Hide(r.Glow, r.Core, r.EdgeGlow, r.EdgeCore, r.Veil, r.Lock);
                    HudUi.Show(r.Text, false);
                    continue;
                }

                bool locked = false, off = false, onCooldown = false; float left = 0f, total = 0f;
                if (sd != null)
                {
                    // Off when the special has an unlock switch that is set false. Locked when it
                    // is not off and its unlock test fails for this item.
                    off    = sd.Unlock?.On != null && !sd.Unlock.On.Value;
                    locked = !off && !sd.Unlock.At(w);
                    left   = SpecialController.CooldownLeft(sd);
                    total  = SpecialController.CooldownTotal(sd);
                    // Falls back to the special's own cooldown length when the controller reports
                    // no total.
                    if (total <= 0 && sd.Cooldown != null) total = sd.Cooldown();
                }
                else
                    left = SecondaryCooldowns.Left(w, out total);
                // A locked or switched-off slot never counts as cooling, even with time left.
                onCooldown = !locked && !off && left > 0;
                if (onCooldown) m_cooling = true;
                bool ready = !locked && !off && !onCooldown;

                HudUi.Show(r.Lock, locked || off);
                r.Face.color = (locked || off) ? Dim : Color.white;

                // The halo needs glow art, so items shown with their own icon get only the edge
                // glow.
                bool halo = ready && r.Glow.sprite != null;
                HudUi.Show(r.Glow, halo);
                HudUi.Show(r.Core, halo);
                {
                    HudUi.Show(r.EdgeGlow, ready);
                    HudUi.Show(r.EdgeCore, ready);
                    // Coming off cooldown on the same weapon starts the ping.
                    if (ready && r.WasCool && r.WasWeapon == w) { r.ReadyAt = Time.time; HudFade.RuneReady(); }
                    r.WasCool = onCooldown; r.WasWeapon = w;
                    float since = Time.time - r.ReadyAt;
                    // The pulse runs linearly from 1 down to 0 over Ping seconds; 0.35 s after
                    // ready it is 0.5.
                    float pulse = (ready && since >= 0f && since < Ping) ? 1f - since / Ping : 0f;
                    HudUi.Show(r.Burst, pulse > 0f);
                    if (ready)
                    {
                        // The tint goes on the sprite and the layer carries the alpha.
                        Colour(r.Glow, shown, alpha);
                        Colour(r.Core, Color.Lerp(HudUi.Hot(shown), Color.white, pulse), alpha);
                        Colour(r.EdgeGlow, shown, alpha);
                        Colour(r.EdgeCore, Color.Lerp(HudUi.Hot(shown), Color.white, pulse), alpha);
                        if (pulse > 0f)
                        {
                            // The burst grows and fades out as the ping runs down.
                            float p = 1f - pulse;
                            // With pulse 0.5, p is 0.5, so the burst scales to 1 + √0.5 ≈ 1.71 and
                            // its alpha is √0.5 ≈ 0.71.
                            r.Burst.rectTransform.localScale = Vector3.one * (1f + 1f * Mathf.Sqrt(p));
                            Colour(r.Burst, Color.Lerp(Color.white, HudUi.Hot(shown), p), Mathf.Sqrt(pulse));
                        }
                    }
                }

                HudUi.Show(r.Veil, onCooldown);
                // For example, 3 s left of 12 gives a fill of 0.25. A total of 0.01 or less shows
                // a full veil.
                if (onCooldown) r.Veil.fillAmount = total > 0.01f ? Mathf.Clamp01(left / total) : 1f;

                // Locked slots show the unlock level, cooling slots show whole seconds rounded up
                // (2.1 s shows "3"), and anything else shows nothing.
                string text = locked ? string.Format(T("$oly_hud_level"), sd.Unlock.Level.Value)
                            : onCooldown ? Mathf.CeilToInt(left).ToString() : "";
                HudUi.Show(r.Text, text.Length > 0);
                // Text is reassigned only when it changes, which avoids TextMeshPro re-layout
                // every frame.
                if (text != r.ShownText) { r.ShownText = text; r.Text.text = text; }
            }
        }
        /// <summary>
        /// Slot 2 shows the secondary attack binding; slots 0 and 1 show the keys bound to specials
        /// 1 and 2, shortened. A missing binding shows an empty label.
        /// </summary>
        private static void SetLabel(Rune r, int i, bool show)
        {
            HudUi.Show(r.Label, show);
            if (!show) return;
            // PadLabelsTest forces the pad wording without a pad.
            bool pad = PadLabelsTest || ZInput.IsGamepadActive();
            string text = i == 2 ? SecondaryLabel(pad) : Short(SpecialKeys.Key(i + 1)?.Value ?? KeyCode.None);
            if (text != r.ShownLabel) { r.ShownLabel = text; r.Label.text = text; }
        }

        // The game's own wording for the secondary attack binding, with short names for
        // mouse buttons. With a pad active the bound pad button is shown instead.
        private static string SecondaryLabel(bool pad)
        {
            // Every failure falls back to "Sec": no input instance, an empty binding, or an
            // exception.
            ZInput instance = ZInput.instance;
            if (instance == null) return "Sec";
            try
            {
                if (pad)
                {
                    string glyph = instance.GetBoundKeyString("JoySecondaryAttack", true);
                    return string.IsNullOrEmpty(glyph) ? "Sec" : glyph;
                }
                ZInput.ButtonDef bd = instance.GetButtonDef("SecondaryAttack");
                if (bd != null && bd.ButtonAction != null && bd.ButtonAction.bindings.Count > 0)
                {
                    // Only the first binding is read; mouse paths get short names and any other
                    // path falls through to the game's wording.
                    string path = bd.ButtonAction.bindings[0].effectivePath;
                    if (!string.IsNullOrEmpty(path) && path.StartsWith("<Mouse>/"))
                        switch (path.Substring("<Mouse>/".Length))
                        {
                            case "leftButton":    return "LMB";
                            case "rightButton":   return "RMB";
                            case "middleButton":  return "MMB";
                            case "forwardButton": return "M4";
                            case "backButton":    return "M5";
                        }
                }
                // Otherwise the game's own wording, run through its localizer.
                string pretty = instance.GetBoundKeyString("SecondaryAttack", true);
                if (string.IsNullOrEmpty(pretty)) return "Sec";
                return Localization.instance != null ? Localization.instance.Localize(pretty) : pretty;
            }
            catch { return "Sec"; }
        }
        /// <summary>
        /// Mouse buttons use the same short names as SecondaryLabel. None gives an empty label, and
        /// other keys go to SpecialKeys.KeyLabel.
        /// </summary>
        private static string Short(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse0: return "LMB"; case KeyCode.Mouse1: return "RMB";
                case KeyCode.Mouse2: return "MMB"; case KeyCode.Mouse3: return "M4";
                case KeyCode.Mouse4: return "M5";  case KeyCode.None:   return "";
                default: return SpecialKeys.KeyLabel(k);
            }
        }

        // ---- the armor diamond -----------------------------------------------------------

        private void ArmorCircle(ArmorSource a)
        {
            // Sets up the diamond for one set: its sprites and label, which ring copies show, the
            // percentage text, bead fills and tints.
            Color shown = HudArt.Colour("armor." + a.Key, Color.white);

            // Sprites, label text and label colour load only when the shown armor changes.
            if (a.Key != m_shownArmor)
            {
                m_shownArmor = a.Key;
                m_icon.sprite     = HudArt.Sprite("i_a_" + a.Key);
                m_iconGlow.sprite = HudArt.Sprite("i_a_" + a.Key + "_glow");
                m_iconCore.sprite = HudArt.Sprite("i_a_" + a.Key + "_core");
                m_label.text      = T(a.Label);
                m_label.color     = HudArt.Colour("armor." + a.Key + ".label", Color.white);
            }

            // While the set is running the ring shows its timer in glow; otherwise it shows
            // the charge towards the next activation as tinted beads.
            float bar = Mathf.Clamp(a.Bar(), 0f, 100f);
            // While the set runs, lit follows the draining bar. When idle and full, lit is 1, so
            // the whole ring and diamond light up.
            bool still = a.Active();
            bool full = still || bar >= 99.5f;
            float raw = bar / 100f;
            float lit = still ? raw : 1f;

            // The plain charging pair and the glow pairs are never shown together.
            HudUi.Show(m_runes,      !full);
            HudUi.Show(m_runesFirst, !full);
            HudUi.Show(m_runesGlow,  full);
            HudUi.Show(m_runesCore,  full);
            HudUi.Show(m_runesGlowFirst, full);
            HudUi.Show(m_runesCoreFirst, full);
            HudUi.Show(m_iconGlow, full);
            HudUi.Show(m_iconCore, full);

            // Shows the floored percentage while running or charging (73.9 shows "73%"); a full
            // idle set shows no text.
            string t = still ? Mathf.FloorToInt(bar) + "%" : full ? "" : Mathf.FloorToInt(bar) + "%";
            HudUi.Show(m_charge, t.Length > 0);
            if (m_charge.text != t) m_charge.text = t;

            if (full)
            {
                float alpha = HudLeft.GlowAlpha();
                // Fill up to the last lit bead; the "first" copies draw the leading half bead.
                int k = lit >= 0.999f ? m_runePieces : Mathf.CeilToInt(lit * m_runePieces - 0.0001f);
                float lag = k >= m_runePieces ? 1f : (k > 0 ? (k - 0.5f) / m_runePieces : 0f);
                float lagFirst = (k > 0 && k < m_runePieces) ? 0.5f / m_runePieces : 0f;
                Fill(m_runesGlow, lag);
                Fill(m_runesCore, lag);
                Fill(m_runesGlowFirst, lagFirst);
                Fill(m_runesCoreFirst, lagFirst);
                Color top = GreyTop; top.a = 0.30f;
                // While running, the diamond fades from grey at 30% alpha toward white as lit
                // drops.
                m_icon.color = Color.Lerp(top, Color.white, lit);
                Colour(m_runesGlow,  shown, alpha);
                Colour(m_runesCore,  HudUi.Hot(shown), alpha);
                Colour(m_runesGlowFirst, shown, alpha);
                Colour(m_runesCoreFirst, HudUi.Hot(shown), alpha);
                // The diamond's own glow dims with lit, while the ring keeps full glow alpha.
                Colour(m_iconGlow,   shown, alpha * lit);
                Colour(m_iconCore,   HudUi.Hot(shown), alpha * lit);
                return;
            }

            // The number of whole beads the charge has passed.
            int step = Mathf.FloorToInt(raw * m_runePieces + 0.0001f);
            float x = m_runePieces;
            float slot = step > 0 ? (step - 0.5f) / x : 0f;
            float bead = step > 0 ?  0.5f / x : 0f;
            // Fill amounts are written only when they move by more than 0.0001.
            if (m_runes      && Mathf.Abs(m_runes.fillAmount - slot) > 0.0001f) m_runes.fillAmount = slot;
            if (m_runesFirst && Mathf.Abs(m_runesFirst.fillAmount - bead) > 0.0001f) m_runesFirst.fillAmount = bead;
            Color tint = HudUi.Tint(shown);
            if (m_runes)      m_runes.color = tint;
            if (m_runesFirst) m_runesFirst.color = tint;

            // The diamond brightens with the charge.
            Color hot = Color.Lerp(shown, Color.white, 0.45f);
            // The diamond moves from grey toward the set colour, lifted 45% toward white. Its
            // alpha is 0.30 + 0.7 × raw, so a half charge gives 0.65.
            Color c = Color.Lerp(GreyTop, hot, raw);
            c.a = 0.30f + Ping * raw;
            m_icon.color = c;
        }

        /// <summary>
        /// Skips missing images and differences too small to see.
        /// </summary>
        private static void Fill(Image i, float f) { if (i && Mathf.Abs(i.fillAmount - f) > 0.0001f) i.fillAmount = f; }

        // Tint the image with the given alpha.
        private static void Colour(Image i, Color c, float a) { if (i) { c.a = a; i.color = c; } }

        /// <summary>
        /// Hides each given component through HudUi.Show.
        /// </summary>
        private static void Hide(params Component[] cs) { foreach (Component c in cs) HudUi.Show(c, false); }
        /// <summary>
        /// Looks the token up through Jotunn's localization manager.
        /// </summary>
        private static string T(string token) { return Jotunn.Managers.LocalizationManager.Instance.TryTranslate(token); }
    }
}
