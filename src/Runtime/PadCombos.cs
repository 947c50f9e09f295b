/*
 * Turns Block-plus-button chords on a game controller into one-frame events and held states that
 * the mod's input code reads, and builds the text that names those chords for the player's layout.
 * Poll compares each trigger button with its state from the last poll. It claims a fresh press
 * only while Block is held and Wants agrees, then writes the current frame number into a per-act
 * field. The readers compare those frame numbers with Time.frameCount through Act, so each act is
 * reported on one frame only. NoteBlocked opens the counter window, which keeps swings as normal
 * counters. Name turns the bound gamepad paths into Xbox or PlayStation button names.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Utils;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Controller bindings for the specials, the throws and the armor ability. While the
    // player holds Block, a second pad button picks the act:
    //   JoyAttack          = Special 1
    //   JoySecondaryAttack = Special 2
    //   ThrowButton        = tap: throw Mjolnir (or the next arrow with a bow drawn),
    //                        hold: call a thrown weapon back; with Draupnir drawn the press
    //                        sets off the planted spears
    //   JoyHide            = armor ability
    internal static class PadCombos
    {
        /// <summary>
        /// Until BindConfig runs this is null, and every method then treats the combos as switched
        /// off.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> On;
        /// <summary>
        /// Length of the counter window in seconds, kept within 0 to 3 by its range; 0 turns the
        /// window off in InCounterWindow.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> CounterWindow;
        // The pad buttons we poll against while a block is on: the two special buttons, the
        // throw button and the armor-ability button.
        private const int Special1 = 0, Special2 = 1, Throw = 2, Armor = 3;
        // How long the throw button must stay down before its release stops being a tap.
        private const float HoldSeconds = 0.35f;
        /// <summary>
        /// PlayerPrefs key that holds 1 once the hint has been shown. Because it lives in
        /// PlayerPrefs rather than the config, the hint stays shown-once across sessions.
        /// </summary>
        private const string HintPref = "OLY_PadComboHint";
        /// <summary>
        /// The order matches the Special1..Armor indexes. The null entry is never read directly,
        /// because TriggerName puts ThrowButton in its place.
        /// </summary>
        private static readonly string[] Trigger =
            { "JoyAttack", "JoySecondaryAttack", null /* the configured throw button, below */, "JoyHide" };
        /// <summary>
        /// Each button's raw state from the last poll, so a press is seen only on its up-to-down
        /// edge.
        /// </summary>
        private static readonly bool[] s_down = new bool[4];
        /// <summary>
        /// True from a press the combo claimed until that button is released. Only claimed presses
        /// produce acts or hide input from the game.
        /// </summary>
        private static readonly bool[] s_owned = new bool[4];
        /// <summary>
        /// Frame on which the special or armor press was claimed; -1 matches no frame.
        /// </summary>
        private static readonly int[] s_firedFrame = { -1, -1, -1, -1 };
        // The throw button's outcomes, decided on the press and the release of the hold.
        private static float s_xSince;
        /// <summary>
        /// Set once the throw press no longer counts as a tap, either because HoldSeconds passed or
        /// because a Draupnir press already acted. The release then stamps no tap.
        /// </summary>
        private static bool s_xHoldDone;
        private static bool s_xBifrost;
        /// <summary>
        /// Decided at the press, so a bow drawn at press time makes the tap ask for the next arrow
        /// even if the weapon changes before the release.
        /// </summary>
        private static bool s_xQuiver;
        /// <summary>
        /// The tap, recall and detonate frame stamps that Act compares with Time.frameCount.
        /// </summary>
        private static int s_quiverTapFrame = -1;
        private static int s_tapFrame = -1;
        private static int s_recallFrame = -1;
        private static int s_detonateFrame = -1;
        private static int s_bifTapFrame = -1;
        private static int s_bifPressFrame = -1;
        private static int s_bifReleaseFrame = -1;
        /// <summary>
        /// True once a combo press has been claimed during the current Block hold. It stays true
        /// after the trigger is released and clears only when Block is let go.
        /// </summary>
        private static bool s_blockFromCombo;
        /// <summary>
        /// Starts at -100 so the window is closed at startup: Time.time + 100 is never below the 3
        /// s maximum.
        /// </summary>
        private static float s_lastBlockedHit = -100f;
        /// <summary>
        /// Frame of the latest poll, which lets EnsurePolled skip a second poll in the same frame.
        /// </summary>
        private static int s_polledFrame = -1;
        /// <summary>
        /// Per-session flag, so Hint stops its checks after the first qualifying Block hold.
        /// </summary>
        private static bool s_hintChecked;

        /// <summary>
        /// Layouts that ZInput reports as non-classic use the Crouch action for the throw, and the
        /// others use Sit. Wants and OwnsCrouch test for the Crouch case by this string.
        /// </summary>
        internal static string ThrowButton =>
            ZInput.IsNonClassicFunctionality() ? "JoyCrouch" : "JoySit";

        private static string TriggerName(int i) => i == Throw ? ThrowButton : Trigger[i];

        /// <summary>
        /// Must run before Tick or the patch do anything, since On and CounterWindow stay null
        /// until then.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            On = Cfg.Local(cfg, "Controls", "Controller combos", true,
                "On a controller, hold Block (LT on Valheim's default controller layout) and " +
                "press: Attack (RT) for Special 1, Secondary attack (RB) for Special 2, X to " +
                "throw Mjolnir (hold X to call a thrown weapon back; with the Draupnir Spear " +
                "drawn X sets off the planted spears), the right stick click for the armor " +
                "ability. On the Alternative 1 / 2 layouts the throw is the right stick click " +
                "and the armor ability the Hide button (LT / LB). The Controller tab of the " +
                "Olympian Arsenal window shows your layout's buttons. A swing out of a held " +
                "block is the special only while that special is ready; right after you block a " +
                "hit it stays your normal counter attack (see the counter window). The special " +
                "runes on the Olympian HUD show the buttons and light up while holding Block " +
                "would fire them. Off: the controller has no special buttons (keyboard and " +
                "mouse keys still work).");

            // The value sets how long InCounterWindow keeps Block + Attack as the game's counter
            // after NoteBlocked.
            CounterWindow = Cfg.Local(cfg, "Controls", "Controller counter window", 1f,
                "Seconds after you block or parry a hit in which Block + Attack / Secondary " +
                "attack on a controller stays your normal counter attack (and the Leviathan " +
                "throw, the Charging punch) instead of a special. 0 = off.",
                new AcceptableValueRange<float>(0f, 3f));
        }

        // ---- one poll shared by the SetControls prefix and Tick ----

        public static void Tick() { try { Poll(); Hint(); } catch (Exception e) { Jotunn.Logger.LogDebug("controller combos: " + e.Message); } }

        /// <summary>
        /// The readers call this so they see this frame's presses even when they run before Tick.
        /// </summary>
        private static void EnsurePolled() { if (s_polledFrame != Time.frameCount) Poll(); }

        /// <summary>
        /// Runs once per frame from Tick and the SetControls prefix. Each button takes one of three
        /// branches: released (settle the throw, drop ownership), still held (check the throw-hold
        /// threshold) or newly pressed (claim it if the combo wants it).
        /// </summary>
        internal static void Poll()
        {
            // Stamped first, so EnsurePolled calls later in this frame do not run the edge
            // detection again.
            s_polledFrame = Time.frameCount;
            bool active = On != null && On.Value;
            bool blockWanted = active && ZInput.GetButton("JoyBlock");
            // Ownership of the Block hold ends with the Block button, not with the trigger.
            if (!blockWanted) s_blockFromCombo = false;
            for (int i = 0; i < Trigger.Length; i++)
            {
                // While the combos are off every button reads as up, so the release branch clears
                // any ownership left over.
                bool btn = active && ZInput.GetButton(TriggerName(i));
                bool was = s_down[i];
                s_down[i] = btn;
                if (!btn)
                {
                    // Only the throw button has an outcome on release; the other buttons already
                    // acted on the press.
                    if (s_owned[i] && i == Throw)
                    {
                        // A release before the threshold is a tap. For example, press at 10.00 s
                        // and release at 10.20 s: 0.20 < 0.35, so the tap frame is stamped, or the
                        // quiver-tap frame if the press chose the bow.
                        if (!s_xHoldDone)
                        {
                            if (s_xBifrost) s_bifTapFrame = Time.frameCount;
                            else if (s_xQuiver) s_quiverTapFrame = Time.frameCount;
                            else s_tapFrame = Time.frameCount;
                        }
                        else if (s_xBifrost) s_bifReleaseFrame = Time.frameCount;
                    }
                    // Ownership ends on every release, claimed or not, so the next press must pass
                    // Wants again.
                    s_owned[i] = false;
                }
                else if (was) // held: the throw button turns into a hold once HoldSeconds pass
                {
                    // Press at 10.00 s, still down at 10.35 s: the recall frame is stamped on that
                    // frame only, because s_xHoldDone blocks a repeat and stops the later release
                    // from counting as a tap.
                    if (s_owned[i] && i == Throw && !s_xHoldDone && Time.time - s_xSince >= HoldSeconds)
                    {
                        s_xHoldDone = true;
                        if (s_xBifrost) s_bifPressFrame = Time.frameCount;
                        else s_recallFrame = Time.frameCount;
                    }
                }
                else if (blockWanted && Wants(i))
                {
                    // Reached only on the down edge. A button already down when Block is pressed
                    // is never claimed until it is pressed again, and a press the combo declines
                    // stays with the game.
                    s_owned[i] = true;
                    s_blockFromCombo = true;
                    // The specials and the armor ability fire on the press frame. The throw waits
                    // for its release or its hold threshold.
                    if (i != Throw) s_firedFrame[i] = Time.frameCount;
                    else
                    {
                        // Clears the mode flags from the previous throw hold before this press
                        // picks its own.
                        s_xBifrost = false;
                        s_xQuiver = false;
                        if (DraupnirDrawn())
                        {
                            // Drawn Draupnir: the press sets off the planted spears.
                            s_xHoldDone = true;
                            // With Draupnir drawn the press acts at once. Marking the hold done
                            // keeps the release and the threshold from adding a tap or a recall.
                            s_detonateFrame = Time.frameCount;
                        }
                        else
                        {
                            // The release decides this hold: tap or hold.
                            s_xBifrost = BifrostWanted();
                            s_xQuiver = !s_xBifrost && QuiverWanted();
                            // Start time of the hold; the held branch measures HoldSeconds from
                            // it.
                            s_xSince = Time.time;
                            s_xHoldDone = false;
                        }
                    }
                }
            }
        }

        private static bool BifrostWanted()
        {
            return false;
        }

        // Runic Quiver: the throw button with a bow drawn asks for the next arrow on a tap.
        private static bool QuiverWanted()
        {
            Player p = Player.m_localPlayer;
            // True only while QuiverAmmo.Active is set and the drawn weapon, not itself ammo,
            // takes arrows.
            if (!p || QuiverAmmo.Active == null) return false;
            ItemDrop.ItemData wep = p.GetCurrentWeapon();
            return wep?.m_shared != null && wep.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
                   wep.m_shared.m_ammoType == "$ammo_arrows";
        }

        private static bool DraupnirDrawn()
        {
            Player p = Player.m_localPlayer;
            // Draupnir.IsOurs decides whether the current weapon counts; a missing player gives
            // false.
            return p && Draupnir.IsOurs(p.GetCurrentWeapon());
        }

        // Whether a direct press of this button would fire. Special buttons need the START rule
        // (a swing out of a held block stays the counter unless that special is ready). On the
        // Crouch layout the throw button is only taken while there is something for it to do.
        private static bool Wants(int i)
        {
            Player p = Player.m_localPlayer;
            // No player, a dead one or one that can't take input claims nothing, so the press goes
            // to the game.
            if (!p || p.IsDead() || !Controls.CanTakeInput(p)) return false;
            // Index 0 or 1 maps to special slot 1 or 2. Inside the counter window, or when the
            // special can't start, the swing stays the game's.
            if (i <= Special2) return !InCounterWindow() && SpecialController.WouldStart(p, i + 1);
            // On the Crouch layout the throw button is claimed only while a throw is away, a
            // pad-throw weapon or Draupnir is drawn, the anchor wants it, or a bow allows the
            // quiver tap. Otherwise the crouch stays the game's. On the Sit layout it is always
            // claimed.
            if (i == Throw) return !(ThrowButton == "JoyCrouch" && !ThrowController.IsAwayFor(p) &&
                !ThrowController.PadThrowDrawn(p) && !DraupnirDrawn() && !NemeanAnchor.Wants(p) && !BifrostWanted()) || QuiverWanted();
            // The armor button is always claimed once the player checks pass.
            return true;
        }

        private static bool InCounterWindow()
        {
            // A missing config counts as 0, which turns the window off.
            float win = CounterWindow != null ? CounterWindow.Value : 0f;
            // With a 1 s window and a block at 50.0 s, this is true at 50.6 s (0.6 < 1) and false
            // from 51.0 s on.
            return win > 0f && Time.time - s_lastBlockedHit < win;
        }

        /// <summary>
        /// Called by the BlockAttack postfix for the local player's landed blocks only.
        /// </summary>
        internal static void NoteBlocked() => s_lastBlockedHit = Time.time;

        /// <summary>
        /// Shared by the one-frame readers. It polls if needed and is true only on the frame that
        /// was stamped. It also checks input again, so an act stamped on the frame a menu opens is
        /// dropped.
        /// </summary>
        private static bool Act(int frame)
        {
            EnsurePolled();
            return frame == Time.frameCount && Controls.CanTakeInput(Player.m_localPlayer);
        }

        // ---- read by the input code each frame ----

        // Slots 1 (Primary) and 2 (Secondary).
        public static bool SpecialPressed(int slot) => slot >= 1 && slot <= 2 && Act(s_firedFrame[slot - 1]);
        /// <summary>
        /// True while the claimed press is still down. The SetControls prefix uses it to keep the
        /// game's attack from firing with the special.
        /// </summary>
        public static bool SpecialHeld(int slot)
        {
            // Only slots 1 and 2 map onto s_down and s_owned; anything else is false.
            if (slot < 1 || slot > 2) return false;
            EnsurePolled();
            return s_owned[slot - 1] && s_down[slot - 1];
        }
        /// <summary>
        /// Each reader is true for a single frame, so callers must read it every frame or miss the
        /// act.
        /// </summary>
        public static bool ThrowTapped() => Act(s_tapFrame);
        public static bool QuiverSwitchTapped() => Act(s_quiverTapFrame);
        public static bool RecallHeld() => Act(s_recallFrame);
        public static bool ArmorPressed() => Act(s_firedFrame[Armor]);
        public static bool DetonatePressed() => Act(s_detonateFrame);
        // Whether our combo owns the game's Crouch button right now.
        public static bool OwnsCrouch()
        {
            // Only the Crouch layout reuses a game control for the throw; on the Sit layout this
            // is always false.
            EnsurePolled();
            return s_owned[Throw] && ThrowButton == "JoyCrouch";
        }
        public static bool BlockFromCombo { get { EnsurePolled(); return s_blockFromCombo; } }

        // ---- the special hint runes ----

        // What would the special bound to this button do right now.
        public static bool Armed(int slot)
        {
            // Reads the live pad state rather than the poll, so the rune lights as soon as Block
            // is held, even before any second button.
            if (On == null || !On.Value || !ZInput.IsGamepadActive() || !ZInput.GetButton("JoyBlock"))
                return false;
            // Inside the counter window a swing would be the counter, so the rune stays dark.
            if (InCounterWindow()) return false;
            Player p = Player.m_localPlayer;
            return p && Controls.CanTakeInput(p) && SpecialController.WouldStart(p, slot);
        }

        // The rune's label: the chord (Block + one button) for this slot.
        public static string RuneLabel(int slot)
        {
            // An empty label hides the rune text while the combos are off.
            if (On == null || !On.Value) return "";
            string desc = Icon("JoyBlock"), act = Icon(slot == 1 ? "JoyAttack" : "JoySecondaryAttack");
            // If either icon string is empty the whole label is empty, so a half chord such as
            // "+RT" never shows.
            return desc.Length > 0 && act.Length > 0 ? desc + "+" + act : "";
        }
        /// <summary>
        /// Any exception, or a missing ZInput instance, gives an empty string, which RuneLabel and
        /// Hint treat as nothing to show.
        /// </summary>
        internal static string Icon(string name)
        { try { return ZInput.instance?.GetBoundKeyString(name, true) ?? ""; } catch { return ""; } }

        // ---- the Controller tab's combos in the player's own layout ----

        // The Controller window's line for one act, in the pad layout the player picked.
        // Null when the row's action has no pad route, so the caller keeps the keyboard line.
        internal static string WindowLine(KeyRow row)
        {
            // Null tells the caller to keep the keyboard line; it is returned whenever the combos
            // are off or the row has no pad route.
            if (row == null || On == null || !On.Value) return null;
            string desc = Name("JoyBlock");
            if (row.SpecialSlot == 1) return Fmt("$oly_pad_line", desc, Name("JoyAttack"));
            if (row.SpecialSlot == 2) return Fmt("$oly_pad_line", desc, Name("JoySecondaryAttack"));
            // The row's key is matched by reference against the mod's config entries, so only
            // those exact entries get a pad line.
            ConfigEntry<KeyCode> e = row.Entry?.Invoke();
            if (e == null) return null;
            string thr = Name(ThrowButton);
            if (e == Controls.MjolnirThrowKey) return Fmt("$oly_pad_line_tap", desc, thr);
            if (e == Controls.RecallKey) return Fmt("$oly_pad_line_hold", desc, thr);
            if (e == Controls.RageKey) return Fmt("$oly_pad_line", desc, Name("JoyHide"));
            // The Leviathan throw is the weapon's secondary attack on its own, with no Block in
            // the chord.
            if (e == Controls.LeviathanThrowKey) return Fmt("$oly_pad_line_secondary", Name("JoySecondaryAttack"));
            if (e == QuiverCfg.SwitchKey) return Fmt("$oly_pad_line_bow_tap", desc, thr);
            if (e == QuiverCfg.WindowKey) return KeyRows.T("$oly_pad_line_quiver_open");
            return null; // a row without a pad route keeps the keyboard line
        }

        // One row of the table: the action, then the cell filled per pad layout.
        internal struct LayoutRow { public string What, Xbox, PlayStation; }
        /// <summary>
        /// Each cell is built twice, with Name forced to Xbox and then to PlayStation, so both
        /// columns show whatever pad is connected.
        /// </summary>
        internal static List<LayoutRow> LayoutRows()
        {
            var rows = new List<LayoutRow>();
            string thr = ThrowButton;
            // For a one-button row b is null, and Fmt then leaves {1} untouched; the single-button
            // format only has {0}.
            void Row(string what, string format, string a, string b = null) => rows.Add(new LayoutRow
            {
                What = KeyRows.T(what),
                Xbox = Fmt(format, Name(a, false), b != null ? Name(b, false) : null),
                PlayStation = Fmt(format, Name(a, true), b != null ? Name(b, true) : null),
            });
            Row("$oly_pad_do_special1", "$oly_pad_combo", "JoyBlock", "JoyAttack");
            Row("$oly_pad_do_special2", "$oly_pad_combo", "JoyBlock", "JoySecondaryAttack");
            // Throw, recall and detonate use the same chord and differ only in tap, hold or the
            // drawn weapon.
            Row("$oly_pad_do_throw",    "$oly_pad_combo_tap",  "JoyBlock", thr);
            Row("$oly_pad_do_recall",   "$oly_pad_combo_hold", "JoyBlock", thr);
            Row("$oly_pad_do_detonate", "$oly_pad_combo", "JoyBlock", thr);
            Row("$oly_pad_do_secondary","$oly_pad_alone", "JoySecondaryAttack");
            Row("$oly_pad_do_armor",    "$oly_pad_combo", "JoyBlock", "JoyHide");
            // Runic Quiver: the bow's own pad combos.
            Row("$oly_pad_do_quiver_switch", "$oly_pad_combo_bow_tap", "JoyBlock", thr);
            // Fixed game actions, not the Block chord; this row describes the quiver's slot lock.
            Row("$oly_pad_do_quiver_lock",   "$oly_pad_combo_slot", "JoyRTrigger", "JoyButtonX");
            return rows;
        }

        /// <summary>
        /// Fills {0}, then {1} when given. For example, "hold {0} + {1}" with "LT" and "RT" gives
        /// "hold LT + RT".
        /// </summary>
        private static string Fmt(string token, string a, string b = null)
        {
            string s = KeyRows.T(token).Replace("{0}", a);
            return b == null ? s : s.Replace("{1}", b);
        }

        // English defaults for the pad strings.
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            {"oly_pad_hint", "Olympian Arsenal on a controller: hold {0} and press\n{1} Special 1    {2} Special 2    {3} throw (hold: call back)    {4} armor ability"},
            {"oly_pad_hint_bow", "Olympian Arsenal on a controller: hold {0} and press\n{1} Special 1    {2} Special 2    {3} next arrow (Runic Quiver; hold: call back)    {4} armor ability"},
            {"oly_pad_line", "Controller: hold {0} + {1}"},
            {"oly_pad_line_tap", "Controller: hold {0}, tap {1}"},
            {"oly_pad_line_hold", "Controller: hold {0}, hold {1}"},
            {"oly_pad_line_secondary", "Controller: its secondary attack ({0})"},
            {"oly_pad_line_away_tap", "Controller: weapons put away, hold {0}, tap {1}"},
            {"oly_pad_line_away_hold", "Controller: weapons put away, hold {0}, hold {1}"},
            // -- Olympian Arsenal window, Controller tab --
            {"oly_arsenal_tab_pad", "Controller"},
            {"oly_pad_tab_intro", "Hold block and press a second button. The buttons below are for the controller layout you picked in Valheim's settings (Default, Alternative 1 or Alternative 2)."},
            {"oly_pad_head_what", "What it does"},
            {"oly_pad_head_xbox", "Xbox"},
            {"oly_pad_head_ps", "PlayStation"},
            {"oly_pad_combo", "hold {0} + {1}"},
            {"oly_pad_combo_tap", "hold {0}, tap {1}"},
            {"oly_pad_combo_hold", "hold {0}, hold {1}"},
            {"oly_pad_alone", "{0} on its own"},
            {"oly_pad_combo_away_tap", "weapons away: hold {0}, tap {1}"},
            {"oly_pad_combo_away_hold", "weapons away: hold {0}, hold {1}"},
            {"oly_pad_do_special1", "Special 1 (the drawn weapon's level 2 special)"},
            {"oly_pad_do_special2", "Special 2 (the drawn weapon's level 4 special)"},
            {"oly_pad_do_throw", "Throw Mjolnir; while it is away, pull yourself to it"},
            {"oly_pad_do_recall", "Call Mjolnir or the Leviathan Axe back"},
            {"oly_pad_do_detonate", "Set off the Draupnir Spear's planted spears (spear drawn)"},
            {"oly_pad_do_secondary", "Throw the Draupnir Spear or the Leviathan Axe (their secondary attack)"},
            {"oly_pad_do_armor", "Armor ability (Spartan Rage, Power of Thor)"},
            {"oly_pad_do_quiver_switch", "Runic Quiver: the next arrow"},
            {"oly_pad_do_quiver_lock", "Runic Quiver: lock or unlock a slot (in the quiver next to the bag)"},
            {"oly_pad_combo_bow_tap", "bow drawn: hold {0}, tap {1}"},
            {"oly_pad_combo_slot", "hold {0} + {1} on the slot"},
            {"oly_pad_line_bow_tap", "Controller: bow drawn, hold {0}, tap {1}"},
            {"oly_pad_line_quiver_open", "Controller: the worn quiver shows next to the bag when you open the inventory"},
            {"oly_pad_do_bifrost_light", "Bifrost Key light on / off"},
            {"oly_pad_do_bifrost_trip", "Bifrost Key trip home (keep holding: the anchor list, level 4)"},
            {"oly_pad_tab_ring", "A swing out of a held block is the special only while that special is ready: its rune on the Olympian HUD wears a bright ring while you hold block. For {0} s after you block a hit, block + attack stays your normal counter."},
            {"oly_pad_tab_icons", "Button icons: Valheim picks them. With Steam Input on, a PlayStation controller reaches the game as an Xbox one, so Valheim shows Xbox buttons. Set the button icon choice in Valheim's own Gamepad settings to Playstation; the Olympian HUD follows it."},
            {"oly_pad_tab_off", "Controller combos are switched off (All settings > Controls > Controller combos)."},
        };

        /// <summary>
        /// Takes the first binding whose effective path starts with "&lt;Gamepad&gt;/" and cuts off
        /// those 10 characters. For example, "&lt;Gamepad&gt;/leftTrigger" becomes "leftTrigger",
        /// which is shown as "LT", or as "L2" for PlayStation.
        /// </summary>
        internal static string Name(string button, bool? playStation = null)
        {
            string path = null;
            try
            {
                ZInput.ButtonDef d = ZInput.instance?.GetButtonDef(button);
                var action = d?.ButtonAction;
                if (action != null)
                {
                    foreach (var b in action.bindings)
                        if (!string.IsNullOrEmpty(b.effectivePath) && b.effectivePath.StartsWith("<Gamepad>/"))
                        { path = b.effectivePath.Substring(10); break; }
                }
            }
            catch { /* no gamepad yet: fall through to the generic name */ }
            // An explicit argument wins. Otherwise PlayStation names are used when the glyph
            // setting is PlayStation, or when it is Default and a PS4 or PS5 pad is connected.
            bool ps = playStation ?? (ZInput.CurrentGlyph == Valheim.SettingsGui.GamepadGlyphs.Playstation ||
                (ZInput.CurrentGlyph == Valheim.SettingsGui.GamepadGlyphs.Default &&
                 (ZInput.ConnectedGamepadType == GamepadType.PS4 || ZInput.ConnectedGamepadType == GamepadType.PS5)));
            switch (path)
            {
                case "leftTrigger":   return ps ? "L2" : "LT";
                case "rightTrigger":  return ps ? "R2" : "RT";
                case "leftShoulder":  return ps ? "L1" : "LB";
                case "rightShoulder": return ps ? "R1" : "RB";
                case "buttonSouth": return ps ? "Cross" : "A";
                case "buttonEast":  return ps ? "Circle" : "B";
                case "buttonWest":  return ps ? "Square" : "X";
                case "buttonNorth": return ps ? "Triangle" : "Y";
                case "leftStickPress":  return ps ? "L3" : "left stick click";
                case "rightStickPress": return ps ? "R3" : "right stick click";
                case "dpad/up": return "d-pad up";
                case "dpad/down": return "d-pad down";
                case "dpad/left": return "d-pad left";
                case "dpad/right": return "d-pad right";
                // An unknown path is shown raw. With no gamepad binding at all, the action name
                // itself is returned.
                default: return path ?? button;
            }
        }

        // Once, the first time a pad player holds block with a special weapon drawn,
        // explain the combos.
        private static void Hint()
        {
            // The hint needs the combos on, an active gamepad and Block held, so it can only
            // appear at the moment the player tries a chord.
            if (s_hintChecked || On == null || !On.Value || !ZInput.IsGamepadActive() || !ZInput.GetButton("JoyBlock")) return;
            Player p = Player.m_localPlayer;
            if (!p || !MessageHud.instance || !Controls.CanTakeInput(p)) return;
            ItemDrop.ItemData wep = p.GetCurrentWeapon();
            // Only weapons with a special in slot 1 or 2 trigger the hint.
            if (SpecialController.Find(wep, 1) == null && SpecialController.Find(wep, 2) == null) return;
            // Set before the PlayerPrefs check, so the stored flag is read at most once per
            // session.
            s_hintChecked = true;
            if (PlayerPrefs.GetInt(HintPref, 0) != 0) return;
            // Saved before the message shows, so a crash afterwards still counts the hint as
            // shown.
            PlayerPrefs.SetInt(HintPref, 1);
            PlayerPrefs.Save();
            bool bow = QuiverWanted();
            // Each placeholder gets the bound icon of its button; an unbound button leaves an
            // empty gap.
            string msg = KeyRows.T(bow ? "$oly_pad_hint_bow" : "$oly_pad_hint")
                .Replace("{0}", Icon("JoyBlock")).Replace("{1}", Icon("JoyAttack"))
                .Replace("{2}", Icon("JoySecondaryAttack")).Replace("{3}", Icon(ThrowButton)).Replace("{4}", Icon("JoyHide"));
            p.Message(MessageHud.MessageType.Center, msg);
        }
    }
}
