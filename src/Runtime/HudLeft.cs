/*
 * Draws the left HUD block from art-driven numbers: health, stamina and eitr gauges, up to three
 * food slots and the guardian power badge. Build creates every layer once under Root, reading
 * positions and fill spans from HudArt, and caches the images in fields. Tick then runs each
 * frame: it rescales the block, eases each bar through ShowBar and Amount, and updates foods and
 * the badge, then applies warning colours last. Caches such as Shown, ShownNumber and m_gpShown
 * mean an image or text is written only when its value changes. Lacking is static, so any caller
 * can trigger a stamina or eitr flash that Warnings later reads through Time.time.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    // The left block: health, stamina and eitr bars, each number in its resource's own
    // colour (NumHealth red, NumStamina gold), the food stack and the guardian badge.
    internal sealed class HudLeft : HudPart
    {
        private static readonly Color NumHealth  = HudUi.Rgb(0xFF, 0x74, 0x62);
        private static readonly Color NumStamina = HudUi.Rgb(0xFF, 0xCE, 0x56);
        private static readonly Color NumEitr    = HudUi.Rgb(0xC6, 0x9A, 0xFF);
        /// <summary>
        /// Text colour for the guardian countdown.
        /// </summary>
        private static readonly Color Cream      = HudUi.Rgb(0xF6, 0xF0, 0xE4);
        /// <summary>
        /// Grey that unlit guardian icons start from, both while cooling down and as a running
        /// power burns away.
        /// </summary>
        private static readonly Color GreyTop    = HudUi.Rgb(0xD6, 0xD6, 0xD8);
        /// <summary>
        /// Colour used when HudArt has no colour for the guardian power's prefab name.
        /// </summary>
        private static readonly Color Fallback   = HudUi.Rgb(0xFF, 0xDC, 0x96);

        /// <summary>
        /// One gauge's layers plus cached state; the -1 and int.MinValue starting values never
        /// match a real reading, so the first ShowBar call always writes.
        /// </summary>
        private sealed class Bar
        {
            /// <summary>
            /// Recent is only made for health; Hi and Lack reuse the full sprite and start clear,
            /// and they are coloured later by Warnings and Flash.
            /// </summary>
            public Image Empty, Recent, Full, Hi, Lack;
            public float[] Fill;                 // vertical, inner, start, end, outer
            public Rect Rect;                    // bar rect in its rows space
            public TextMeshProUGUI Number;
            /// <summary>
            /// Slow is the eased level the Recent layer follows; SlowHold counts seconds since it
            /// last caught up with the live level.
            /// </summary>
            public float Shown = -1f, ShownRecent = -1f, Slow = -1f, SlowHold;
            /// <summary>
            /// Last whole number printed, so the text is only rebuilt when the ceiling of the value
            /// changes.
            /// </summary>
            public int ShownNumber = int.MinValue;
        }
        private Bar m_health, m_stamina, m_eitr;
        private Image m_eitrUnder, m_eitrOver, m_hot;
        private CanvasGroup m_group;

        // The guardian badge: the one keyhole art (l_key) stands for every power — a class
        // colored keyhole lozenge with a round icon that lights up when the power runs.
        private Image m_key, m_keyGlow, m_keyCore, m_iconFace, m_iconGlow, m_iconCore, m_iconGame;
        private TextMeshProUGUI m_gpTime;
        /// <summary>
        /// Prefab name whose sprites are loaded on the badge; null forces a reload the next time a
        /// power appears.
        /// </summary>
        private string m_gpShown;
        /// <summary>
        /// Badge centre in the block's space, read from the "guardian" art numbers.
        /// </summary>
        private Vector2 m_guardian;
        /// <summary>
        /// Step count for the keyhole gauge; 27 unless the art gives a positive "key.pieces".
        /// </summary>
        private int m_keyPieces = 27;

        public override string Name => "left";
        /// <summary>
        /// A missing setting counts as enabled.
        /// </summary>
        public override bool Wanted => HudSettings.LeftBlock == null || HudSettings.LeftBlock.Value;

        public override void Build(RectTransform parent, Hud hud)
        {
            // Forget any effect hidden by an earlier build, so Off does not touch it.
            m_hiddenRun = null;
            Root = HudUi.Block("OLY_HudLeft", parent, Vector2.zero);
            m_group = Root.gameObject.AddComponent<CanvasGroup>();
            // interactable and blocksRaycasts are both off, so the block never takes input.
            m_group.interactable = false;  // never eats a click on the world behind
            m_group.blocksRaycasts = false;

            RectTransform r = Root;
            // The order of these calls is the stacking order of the layers: underlay, hot lozenge,
            // bars, rivets, overlays, then the numbers on top.
            HudUi.Sprite(r, "l_under", null);
            m_hot = HudUi.Sprite(r, "l_hot", null);
            // The hot lozenge starts invisible and only Warnings gives it colour.
            if (m_hot) m_hot.color = Color.clear;

            // Only health gets a Recent layer, so only its losses leave a lagging ghost.
            m_health  = MakeBar(r, "health",  true,  NumHealth);
            m_stamina = MakeBar(r, "stamina", false, NumStamina);
            m_eitrUnder = HudUi.Sprite(r, "l_eitr_under", null);
            m_eitr      = MakeBar(r, "eitr", false, NumEitr);
            HudUi.Sprite(r, "l_rivets", null);                       // the rivets, over gauge and glass
            m_eitrOver = HudUi.Sprite(r, "l_eitr_over", null);
            HudUi.Sprite(r, "l_over", null);
            Number(r, m_health, "health", NumHealth);
            Number(r, m_stamina, "stamina", NumStamina);
            Number(r, m_eitr, "eitr", NumEitr);

            // Where the guardian badge stands, from the art.
            float[] gn = HudArt.Numbers("guardian");
            // Falls back to (180, 181) when the art defines no guardian position.
            m_guardian = gn != null ? new Vector2(gn[0], gn[1]) : new Vector2(180f, 181f);
            // How many pieces the keyhole gauge steps in.
            float[] kp = HudArt.Numbers("key.pieces");
            // The value is truncated, so 12.7 gives 12 pieces; zero, negative or missing values
            // keep the default.
            if (kp != null && kp.Length > 0 && kp[0] > 0f) m_keyPieces = (int)kp[0];
            // Radial 360 fills with origin 2 for the plain key and its lit glow and core;
            // fillAmount becomes the stepped gauge.
            m_key     = HudUi.Filled(r, "l_key",      Image.FillMethod.Radial360, 2, true);
            m_keyGlow = HudUi.Filled(r, "l_key_glow", Image.FillMethod.Radial360, 2, true);
            m_keyCore = HudUi.Filled(r, "l_key_core", Image.FillMethod.Radial360, 2, true);
            // The Eikthyr icon's width sets the size of every art-based boss icon, so it must be
            // read before the icons below are made.
            Rect faceRect = HudArt.SpriteRect("i_boss_GP_Eikthyr");
            if (faceRect.width > 0f) m_iconSize = faceRect.width;
            // The game's own icon uses a fixed 64 by 64 box instead.
            m_iconGame = HudUi.Centred(r, "GameIcon", null, m_guardian.x, m_guardian.y, 64f, 64f);
            m_iconFace = HudUi.Centred(r, "Icon",     null, m_guardian.x, m_guardian.y, m_iconSize, m_iconSize);
            m_iconGlow = HudUi.Centred(r, "IconGlow", null, m_guardian.x, m_guardian.y, m_iconSize, m_iconSize);
            m_iconCore = HudUi.Centred(r, "IconCore", null, m_guardian.x, m_guardian.y, m_iconSize, m_iconSize);
            // The countdown text sits on the badge centre, over the icon.
            m_gpTime = HudUi.Text(r, "Time", HudArt.Averia, 24f, Cream, m_guardian.x, m_guardian.y, 110f, 34f, TextAlignmentOptions.Center, 0.28f);
            // Food: three consumed-food icons with a countdown under each. Positions come
            // from the art; food.N = x y, icon size. Hidden when there is no food.
            for (int f = 0; f < 3; f++)
            {
                float[] fs = HudArt.Numbers("food." + f);
                // A slot with no art numbers stays null and Foods skips it.
                if (fs == null) continue;
                float fx = fs[0], fy = fs[1];
                // The third number is the icon size, 22.8 by default.
                float isz = fs.Length > 2 ? fs[2] : 22.8f;
                // With isz 22.8 the icon is about 32.4 square and sits about 1.4 above fy.
                m_foodIcons[f] = HudUi.Centred(r, "Food" + f, null, fx, fy + isz * 0.06f, isz * 1.42f, isz * 1.42f);
                // The countdown sits 0.62 icon sizes below the slot, about 14.1 units for the
                // default size.
                m_foodTimes[f] = HudUi.Text(r, "FoodTime" + f, HudArt.Averia, 13.5f, Color.white, fx, fy - isz * 0.62f, 44f, 18f, TextAlignmentOptions.Center, 0.30f);
            }
            // Forces the badge to reload its sprites on the first Guardian call.
            m_gpShown = null;

            // Applies the current size and drop straight away, before the first Tick.
            Scale();
        }

        /// <summary>
        /// Builds the Empty, Recent, Full, Hi and Lack layers for one bar, and sets Fill[0] to the
        /// direction so Amount does not have to read the words again.
        /// </summary>
        private static Bar MakeBar(RectTransform r, string name, bool recent, Color numCol)
        {
            var b = new Bar { Empty = HudUi.Sprite(r, "l_bar_" + name + "_empty", null), Fill = HudArt.Numbers("fill." + name) };
            string[] words = HudArt.Words("fill." + name);
            // A first word of "y" in the bar's art entry makes it vertical; anything else, or no
            // words, is horizontal.
            bool vertical = words != null && words.Length > 0 && words[0] == "y";
            var m = vertical ? Image.FillMethod.Vertical : Image.FillMethod.Horizontal;
            int origin = vertical ? 0 : 0;
            if (recent) b.Recent = HudUi.Filled(r, "l_bar_" + name + "_recent", m, origin, true);
            b.Full = HudUi.Filled(r, "l_bar_" + name + "_full", m, origin, true);
            b.Hi   = HudUi.Filled(r, "l_bar_" + name + "_full", m, origin, true);
            int lackOrigin = vertical ? 1 : 1;
            // Lack fills from the opposite end, and ShowBar gives it 1 - fill, so it covers only
            // the part of the bar that is missing.
            b.Lack = HudUi.Filled(r, "l_bar_" + name + "_full", m, lackOrigin, true);
            if (b.Hi) b.Hi.color = Color.clear;
            if (b.Lack) b.Lack.color = Color.clear;
            // The full sprite's rect is the frame that Amount turns art positions into a 0–1 fill
            // against.
            b.Rect = HudArt.SpriteRect("l_bar_" + name + "_full");
            // Only a five-number fill entry is used by Amount, so only then is the direction flag
            // stored.
            if (b.Fill != null && b.Fill.Length >= 5) b.Fill[0] = vertical ? 1f : 0f;
            return b;
        }

        private static void Number(RectTransform r, Bar b, string name, Color col)
        {
            float[] n = HudArt.Numbers("num." + name);
            // A bar without "num." art numbers gets no text, and ShowBar skips its number.
            if (b == null || n == null) return;
            b.Number = HudUi.Text(r, "Num_" + name, HudArt.Averia, 17f, col, n[0], n[1], 40f, 22f, TextAlignmentOptions.Center, 0.22f);
        }

        private void Scale()
        {
            // Both the block size and the drop are written only when they differ from the current
            // transform, so a steady frame costs no layout.
            float target = OlyHud.BlockSize;
            if (Root && Root.localScale.x != target) Root.localScale = new Vector3(target, target, 1f);
            Vector2 at = new Vector2(0f, -OlyHud.Drop);
            if (Root && Root.anchoredPosition != at) Root.anchoredPosition = at;
        }

        public override bool Tick(Player p, Hud hud, float dt)
        {
            // Scaling runs every tick, so a change to the size or drop setting applies live.
            Scale();
            ShowBar(m_health,  p.GetHealth(),  p.GetMaxHealth(),  dt);
            ShowBar(m_stamina, p.GetStamina(), p.GetMaxStamina(), dt);
            float eitrMax = p.GetMaxEitr();
            // A maximum of 0.01 or less counts as having no eitr, and the whole eitr gauge is
            // hidden.
            bool hasEitr = eitrMax > 0.01f;
            HudUi.Show(m_eitrUnder, hasEitr); HudUi.Show(m_eitrOver, hasEitr);
            HudUi.Show(m_eitr.Empty, hasEitr); HudUi.Show(m_eitr.Full, hasEitr); HudUi.Show(m_eitr.Number, hasEitr);
            // With no eitr the bar's cached state is left alone, so it resumes from its last
            // values when eitr returns.
            if (hasEitr) ShowBar(m_eitr, p.GetEitr(), eitrMax, dt);
            HudUi.Show(m_eitr.Hi, hasEitr); HudUi.Show(m_eitr.Lack, hasEitr);

            // Warnings runs last because it recolours the Hi and Lack layers that ShowBar filled.
            Foods(p);
            Guardian(p);
            Warnings(p);

            // The fade value is copied to the group only when it moved by more than 0.001.
            if (m_group && Mathf.Abs(m_group.alpha - HudFade.Left) > 0.001f) m_group.alpha = HudFade.Left;
            return true;
        }

        // Covered while the big map is up.
        public override bool Covered(Player p) => OlyHud.BigMap;

        // The vanilla bars this block stands for, hidden while it shows.
        public override void Replaces(Hud hud, List<Transform> list)
        {
            // Only panels that exist on the vanilla HUD are added.
            if (hud.m_healthPanel) list.Add(hud.m_healthPanel);
            if (hud.m_foodBarRoot) list.Add(hud.m_foodBarRoot);
            if (hud.m_gpRoot) list.Add(hud.m_gpRoot);
            if (hud.m_staminaBar2Root) list.Add(hud.m_staminaBar2Root);
            if (hud.m_eitrBarRoot) list.Add(hud.m_eitrBarRoot);
        }

        // Eased gauge: on a loss the recent ghost holds for half a second, then follows; growth
        // snaps. Numbers only reprint whole-number changes.
        private static void ShowBar(Bar b, float value, float max, float dt)
        {
            if (b == null || !b.Full) return;
            // A maximum of 0.01 or less reads as empty. Example: health 60 of 100 gives target
            // 0.6.
            float target = max > 0.01f ? Mathf.Clamp01(value / max) : 0f;
            // Growth, or the first call (Slow below zero), snaps the ghost to the live level and
            // resets the hold.
            if (b.Slow <= target || b.Slow < 0f) { b.Slow = target; b.SlowHold = 0f; }
            else if (b.Slow > target)
            {
                b.SlowHold += dt;
                // After the half-second hold the ghost closes at 2.5 times the gap per second,
                // never slower than 0.12: a 0.4 gap starts at 1.0 per second. SlowHold is not
                // reset until the ghost catches up, so a fresh loss during the slide moves at
                // once.
                if (b.SlowHold > 0.5f) b.Slow = Mathf.MoveTowards(b.Slow, target, dt * Mathf.Max(0.12f, (b.Slow - target) * 2.5f));
            }

            // Fill amounts are written only when they change by more than 0.0005.
            float fill = Amount(b, target);
            if (Mathf.Abs(fill - b.Shown) > 0.0005f)
            {
                b.Shown = fill;
                b.Full.fillAmount = fill;
                if (b.Hi) b.Hi.fillAmount = fill;
                // Hi tracks Full, and Lack takes the remainder from the other end.
                if (b.Lack) b.Lack.fillAmount = 1f - fill;
            }
            if (b.Recent)
            {
                // The ghost uses the same span mapping as the live fill, so the two layers line
                // up.
                float rf = Amount(b, b.Slow);
                if (Mathf.Abs(rf - b.ShownRecent) > 0.0005f) { b.ShownRecent = rf; b.Recent.fillAmount = rf; }
            }
            if (b.Number)
            {
                // Uses the ceiling, so 0.3 health still reads 1 until it reaches zero.
                int ceil = Mathf.CeilToInt(value);
                if (ceil != b.ShownNumber) { b.ShownNumber = ceil; b.Number.text = ceil.ToString(); }
            }
        }

        // Piecewise fill law onto the bar's displayed lozenge span (HudArt.Numbers).
        private static float Amount(Bar b, float f)
        {
            // Fill holds the direction flag, then inner, start, end and outer in art coordinates.
            float[] n = b.Fill;
            // Without a full five-number entry the fraction is used as it is.
            if (n == null || n.Length < 5) return f;
            float inner = n[1], s = n[2], e = n[3], outer = n[4];
            // Up to the outer fraction the level runs from inner to start; above it, it runs from
            // start to end. Example: inner 110, start 130, end 290, outer 0.1: f 0.05 gives 120,
            // and f 0.55 gives 130 + 160 × 0.45 / 0.9 = 210.
            float fill = f <= outer ? inner + (s - inner) * (outer > 0f ? f / outer : 1f)
                                    : s + (e - s) * (f - outer) / Mathf.Max(0.0001f, 1f - outer);
            bool vertical = n[0] > 0.5f;
            float start = vertical ? b.Rect.y : b.Rect.x;
            float span  = vertical ? b.Rect.height : b.Rect.width;
            // Near full and near empty snap to the ends.
            if (f >= 0.999f) return 1f;
            if (f <= 0.001f) return 0f;
            // Turns the art position into a fraction of the sprite rect; with rect x 100 and width
            // 200, the 210 above becomes 0.55. The span is floored at 1 to avoid dividing by zero.
            return Mathf.Clamp01((fill - start) / Mathf.Max(1f, span));
        }

        // Marks the moment stamina or eitr ran short, so its bar flashes.
        public static void Lacking(bool eitr)
        {
            // Stamps the current time; Flash measures the elapsed time from it, and both stamps
            // are static and shared by every instance.
            if (eitr) { s_lackEitr = Time.time; return; }
            s_lackStamina = Time.time;
        }

        // Low health beats the hot lozenge and the health bar; a lacking stamina or eitr
        // flashes its bar.
        private const float LackTime = 0.75f;
        /// <summary>
        /// -99 puts the last lack far in the past, so nothing flashes at start.
        /// </summary>
        private static float s_lackStamina = -99f;
        private static float s_lackEitr = -99f;
        private static readonly Color HotRed = HudUi.Rgb(0xFF, 0x46, 0x2E);
        private static readonly Color HealthHi = HudUi.Rgb(0xFF, 0xC4, 0xB0);
        private static readonly Color LackRed = HudUi.Rgb(0xEB, 0x34, 0x28);

        private void Warnings(Player p)
        {
            // The low-health setting is a percentage, so 25 becomes 0.25; without the setting 0.25
            // is used.
            float low = HudSettings.LowHealth != null ? HudSettings.LowHealth.Value / 100f : 0.25f;
            float maxHp = p.GetMaxHealth();
            // A maximum of 0.01 or less reads as full health, so no warning shows.
            float frac = maxHp > 0.01f ? p.GetHealth() / maxHp : 1f;
            // k is health as a share of the threshold. Example: threshold 0.25 and 20 of 100
            // health gives k 0.8; a dead player gets no beat.
            float beat = low > 0f && frac < low && !p.IsDead() ? Heartbeat(Time.time, frac / low) : 0f;
            // Multiplying the whole colour by zero clears the lozenge above the threshold. Below
            // it, a dead player keeps a steady 0.2 alpha.
            if (m_hot) m_hot.color = new Color(HotRed.r, HotRed.g, HotRed.b, 0.2f + 0.8f * beat) * (beat > 0f || frac < low ? 1f : 0f);
            // Health's Hi layer is driven here by the heartbeat, while the stamina and eitr Hi
            // layers are driven by Flash.
            if (m_health.Hi) m_health.Hi.color = new Color(HealthHi.r, HealthHi.g, HealthHi.b, 0.6f * beat);
            if (m_health.Number) m_health.Number.color = Color.Lerp(NumHealth, Color.white, beat);
            Flash(m_stamina, Time.time - s_lackStamina);
            Flash(m_eitr, Time.time - s_lackEitr);
        }

        private static void Flash(Bar b, float t)
        {
            if (b == null) return;
            // t is seconds since the lack; the flash lives only within its first 0.75 seconds.
            bool live = t >= 0f && t < LackTime;
            float strength = live ? 1f - t / LackTime : 0f;
            // Cosine of t / 0.75 × 6π gives three full cycles, starting bright. Example t 0.25:
            // blink 1, strength 0.667, so Hi alpha is 0.85 × √0.667 ≈ 0.69.
            float blink = live ? 0.5f + 0.5f * Mathf.Cos(t / LackTime * 3f * 2f * Mathf.PI) : 0f;  // three dips
            if (b.Hi) b.Hi.color = new Color(1f, 1f, 1f, 0.85f * blink * Mathf.Sqrt(strength));
            // The red alpha is 0.75 × strength, 0.5 at t 0.25, fading linearly to zero.
            if (b.Lack) b.Lack.color = new Color(LackRed.r, LackRed.g, LackRed.b, LackTime * strength);
        }

        // A double beat whose pace quickens as health falls.
        private static float Heartbeat(float t, float k)
        {
            // The cycle runs 0.55 s near zero health to 1.3 s at the threshold: k 0.8 gives 1.15
            // s, and k 0.2 gives 0.7 s.
            float interval = Mathf.Lerp(0.55f, 1.3f, Mathf.Clamp01(k));
            float phase = (t % interval) / interval;
            // Dividing by the interval keeps each pulse about 0.09 s wide in real time, whatever
            // the pace.
            float width = 0.09f / interval;
            float lub = Mathf.Exp(-Mathf.Pow((phase - 0.10f) / width, 2f));
            // The second beat comes 0.26 s after the first in real time, and is scaled by LackTime
            // so it peaks at 0.75. With a 1.15 s cycle the beats fall at 0.115 s and 0.375 s.
            float dub = LackTime * Mathf.Exp(-Mathf.Pow((phase - 0.10f - 0.26f / interval) / width, 2f));
            return Mathf.Clamp01(Mathf.Max(lub, dub));
        }

        // Consumed food. One icon per food, countdown under it; the icon pulses once
        // the food can be eaten again.
        private readonly Image[] m_foodIcons = new Image[3];
        /// <summary>
        /// Slot i shows the player's i-th food; null entries come from slots without art.
        /// </summary>
        private readonly TextMeshProUGUI[] m_foodTimes = new TextMeshProUGUI[3];
        private void Foods(Player p)
        {
            List<Player.Food> foods = p.GetFoods();
            for (int i = 0; i < 3; i++)
            {
                Image  ic = m_foodIcons[i];
                TextMeshProUGUI t = m_foodTimes[i];
                if (!ic) continue;
                // A slot is hidden when the list is shorter than it or its food has no item.
                bool has = foods != null && i < foods.Count && foods[i]?.m_item != null;
                HudUi.Show(ic, has); HudUi.Show(t, has);
                if (!has) continue;
                Player.Food f = foods[i];
                // The sprite is reassigned only when the food in the slot changes.
                Sprite sp = f.m_item.GetIcon();
                if (ic.sprite != sp) ic.sprite = sp;
                // A food that can be eaten again pulses its alpha between 0.4 and 1.0.
                ic.color = f.CanEatAgain() ? new Color(1f, 1f, 1f, 0.7f + Mathf.Sin(Time.time * 5f) * 0.3f) : Color.white;
                // The food's m_time divided by Game.m_foodRate gives the time left.
                float left = f.m_time / Game.m_foodRate;
                // From 60 up it shows whole minutes rounded up, so 125 reads "3m"; below that it
                // shows seconds rounded down and the text blinks fast.
                if (left >= 60f) { SetText(t, Mathf.CeilToInt(left / 60f) + "m"); t.color = Color.white; }
                else { SetText(t, Mathf.FloorToInt(left) + "s"); t.color = new Color(1f, 1f, 1f, 0.4f + Mathf.Sin(Time.time * 10f) * 0.6f); }
            }
        }
        /// <summary>
        /// Writes only when the text differs, and skips a missing text.
        /// </summary>
        private static void SetText(TMP_Text t, string s) { if (t && t.text != s) t.text = s; }

        // The guardian badge: the power's icon (i_boss_<Prefab>, or the game's own icon) and
        // its countdown, class colored. Running, the key burns down with the power's time
        // left; cooling down, the key fills in steps and the icon brightens toward ready.
        private float m_iconSize = 97f;
        /// <summary>
        /// The running effect whose status icon this block hid, so Off can show it again; only the
        /// latest one is kept.
        /// </summary>
        private StatusEffect m_hiddenRun;

        private void Guardian(Player p)
        {
            p.GetGuardianPowerHUD(out StatusEffect se, out float cd);
            // Holding no power hides every badge layer and clears m_gpShown so the next power
            // reloads its sprites.
            if (!se)
            {
                HudUi.Show(m_key, false); HudUi.Show(m_keyGlow, false); HudUi.Show(m_keyCore, false);
                HudUi.Show(m_iconFace, false); HudUi.Show(m_iconGlow, false); HudUi.Show(m_iconCore, false); HudUi.Show(m_iconGame, false);
                HudUi.Show(m_gpTime, false);
                m_gpShown = null;
                return;
            }

            string key = Utils.GetPrefabName(se.name);
            // Powers with "i_boss_<name>" art use the face, glow and core icons; others fall back
            // to the game's icon.
            bool art = HudArt.HasSprite("i_boss_" + key);
            // Sprites are swapped only when the power changes.
            if (key != m_gpShown)
            {
                m_gpShown = key;
                if (art) { m_iconFace.sprite = HudArt.Sprite("i_boss_" + key); m_iconGlow.sprite = HudArt.Sprite("i_boss_" + key + "_glow"); m_iconCore.sprite = HudArt.Sprite("i_boss_" + key + "_core"); }
                else { m_iconGame.sprite = se.m_icon; }
            }
            Color col = HudArt.Colour(key, Fallback);
            bool ready = cd <= 0f;
            // recover is the share of the cooldown that has passed: a 1200 s cooldown with 300 s
            // left gives 0.75. A cooldown of 0.01 or less counts as 0.
            float recover = ready ? 1f : (se.m_cooldown > 0.01f ? Mathf.Clamp01(1f - cd / se.m_cooldown) : 0f);
            // Also hides the running effect's own status icon.
            float left = Running(p, se, out float timeLeft);
            // The badge is lit when the power is ready or running; running implies a cooldown, so
            // the lit branch takes precedence over cooling.
            bool lit = ready || left > 0f;
            float burnLevel = ready ? 1f : left;

            Image spr = art ? m_iconFace : m_iconGame;
            HudUi.Show(m_iconFace, art); HudUi.Show(m_iconGame, !art); HudUi.Show(m_iconGlow, art && lit); HudUi.Show(m_iconCore, art && lit);
            HudUi.Show(m_key, !lit); HudUi.Show(m_keyGlow, lit); HudUi.Show(m_keyCore, lit);
            // The countdown shows for both the run time and the cooldown, and hides only when
            // ready.
            HudUi.Show(m_gpTime, !ready);

            if (lit)
            {
                // The lit gauge rounds up to whole pieces: with 27 pieces and half the run left,
                // ceil(13.5) = 14, so it shows 14/27 ≈ 0.52. The 0.0001 keeps an exact step, such
                // as full, from moving up a piece.
                float alpha = GlowAlpha();
                // The gauge steps down piece by piece as the power runs; ready, it stands full.
                float keyLeft = ready ? 1f : Mathf.Ceil(burnLevel * m_keyPieces - 0.0001f) / m_keyPieces;
                if (m_keyGlow && Mathf.Abs(m_keyGlow.fillAmount - keyLeft) > 0.0001f) m_keyGlow.fillAmount = keyLeft;
                if (m_keyCore && Mathf.Abs(m_keyCore.fillAmount - keyLeft) > 0.0001f) m_keyCore.fillAmount = keyLeft;
                Color bright = GreyTop; bright.a = 0.3f;
                // As the run drains, the icon fades from white toward the grey at 0.3 alpha.
                spr.color = Color.Lerp(bright, Color.white, burnLevel);
                SetColour(m_keyGlow, col, alpha); SetColour(m_keyCore, HudUi.Hot(col), alpha);
                // The icon's glow and core dim with the time left, while the key's glow stays at
                // full alpha.
                SetColour(m_iconGlow, col, alpha * burnLevel); SetColour(m_iconCore, HudUi.Hot(col), alpha * burnLevel);
                // Ready leaves the text hidden, so only a running power writes its time here.
                if (left > 0f) SetText(m_gpTime, StatusEffect.GetTimeString(timeLeft, false, false));
                return;
            }

            // Cooling down: the key fills in whole pieces and the icon brightens toward ready.
            float keyFill = Mathf.Floor(recover * m_keyPieces + 0.0001f) / m_keyPieces;
            // The cooling gauge rounds down to whole pieces: recover 0.75 with 27 pieces gives
            // floor(20.25) = 20, about 0.74. The 0.0001 lets an exact step count.
            if (m_key)
            {
                if (Mathf.Abs(m_key.fillAmount - keyFill) > 0.0001f) m_key.fillAmount = keyFill;
                m_key.color = HudUi.Tint(col);
            }
            // The target colour is the class colour mixed 45% toward white. The icon moves from
            // grey at 0.3 alpha to it at full alpha as the cooldown passes.
            Color spriteBase = Color.Lerp(col, Color.white, 0.45f);
            Color spriteCol = Color.Lerp(GreyTop, spriteBase, recover);
            spriteCol.a = 0.3f + 0.7f * recover;
            spr.color = spriteCol;
            // The countdown shows the cooldown left.
            SetText(m_gpTime, StatusEffect.GetTimeString(cd, false, false));
        }

        // While the guardian power runs: the power's own time left against its own duration;
        // 0 when not running. The running effect's own status icon is hidden meanwhile.
        private float Running(Player p, StatusEffect gp, out float left)
        {
            left = 0f;
            // Looks up the active effect with the same name hash as the power.
            StatusEffect running = p.GetSEMan().GetStatusEffect(gp.NameHash());
            // A missing effect, or one with no positive ttl, counts as not running.
            if (!running || running.m_ttl <= 0f) return 0f;
            // Marks the effect hidden once and remembers it for Off.
            if (!running.m_hidden) { running.m_hidden = true; m_hiddenRun = running; }
            left = Mathf.Max(0f, running.GetRemaningTime());
            // The fraction of the run left: a 300 s ttl with 120 s left gives 0.4.
            return left > 0f ? Mathf.Clamp01(left / running.m_ttl) : 0f;
        }

        public override void Off(Hud hud)
        {
            // Restores the status icon of the last effect Running hid.
            if (m_hiddenRun) m_hiddenRun.m_hidden = false;
            m_hiddenRun = null;
        }

        // The guardian power's colour and level for other parts; false when none is held.
        // Ready counts as full, a running power as its time left.
        public static bool GuardianState(Player p, out Color col, out bool lit, out float level)
        {
            // All outputs are reset first, so a false return leaves clear, unlit and 0.
            col = Color.clear; lit = false; level = 0f;
            if (!p) return false;
            p.GetGuardianPowerHUD(out StatusEffect se, out float cd);
            if (!se) return false;
            col = HudArt.Colour(Utils.GetPrefabName(se.name), Fallback);
            StatusEffect running = p.GetSEMan().GetStatusEffect(se.NameHash());
            // Applies the same running test as Running but hides nothing.
            float left = running && running.m_ttl > 0f ? running.GetRemaningTime() : 0f;
            // Ready gives level 1; otherwise a running power gives its share of time left;
            // otherwise level stays 0 and lit is false.
            if (cd <= 0f) level = 1f;
            else if (left > 0f) level = Mathf.Clamp01(left / running.m_ttl);
            lit = level > 0f;
            return true;
        }

        // A colour with the given alpha.
        private static void SetColour(Image i, Color c, float a) { if (!i) return; c.a = a; i.color = c; }

        /// <summary>
        /// A constant 1, so the glow alphas in Guardian depend only on burnLevel.
        /// </summary>
        public static float GlowAlpha() => 1f;

        public HudLeft() {}
    }
}
