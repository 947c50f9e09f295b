/*
 * Binds the two special-attack keys, checks them for clashes, and defines three weapon specials:
 * Spirit Hawk and Marking shot for the Talon Bow, and Splitting Throw for the Draupnir Spear.
 * SpecialKeys.BindConfig has to run before AddInput, because AddInput hands the config entries to
 * Controls. Clash tests a slot's key first against the mod's other keys, then against the game's
 * Attack, Secondary attack and Block buttons, comparing their input paths. Each special builds a
 * SpecialDef from a no-damage copy of the weapon's attack and hands it to SpecialController. Its
 * OnHit callback spawns the projectile from the point and aim that DraupnirSpecials.ThrowPoint
 * works out.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using VWeapons = OlympianArsenal.Weapons;

namespace OlympianArsenal.Runtime
{
    // ===================================================================
    // Special keys: two bindable buttons (F1 > Controls).
    // ===================================================================
    internal static class SpecialKeys
    {
        /// <summary>
        /// Config entries filled in by BindConfig and null before it runs; Key(slot) maps slots 1
        /// and 2 onto them.
        /// </summary>
        internal static ConfigEntry<KeyCode> Special1Key;
        internal static ConfigEntry<KeyCode> Special2Key;
        /// <summary>
        /// Buttons created by AddInput; the setter lambdas given to WatchForFirstKey can replace
        /// them later, so read them through Button(slot) instead of keeping a copy.
        /// </summary>
        internal static ButtonConfig Special1Button;
        internal static ButtonConfig Special2Button;

        /// <summary>
        /// Binds through Cfg.Local, not the Cfg.Synced used for the specials' own settings below.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Special1Key = Cfg.Local(cfg, "Controls", "Special 1 key", KeyCode.Mouse2,
                "The drawn weapon's first special attack (unlocked at level 2 by default), e.g. the "
                + "Blades of Chaos' Plume of Prometheus. On Valheim's default keys middle click is also "
                + "Secondary attack, so Special 1 does nothing until you set a free button here (or give "
                + "Secondary attack another button in Valheim's own settings); a message on screen says "
                + "so once. The same goes for any special key that is also your Attack, Secondary attack "
                + "or Block button, or another key of this mod. Any key or mouse button (Mouse2 = middle "
                + "click; the side buttons: Mouse3 = Forward, Mouse4 = Back); None turns it off. There is "
                + "no gamepad binding. A change works at once (the easy way: Esc > Olympian Arsenal).");
            Special2Key = Cfg.Local(cfg, "Controls", "Special 2 key", KeyCode.Mouse4,
                "The drawn weapon's second special attack (unlocked at level 4 by default). Mouse4 is the "
                + "Back side button (Mouse3 is the Forward one). The same clash rule as Special 1 applies. "
                + "Any key or mouse button (Mouse2 = middle click; the side buttons: Mouse3 = Forward, "
                + "Mouse4 = Back); None turns it off. There is no gamepad binding. A change works at once "
                + "(the easy way: Esc > Olympian Arsenal).");
        }

        /// <summary>
        /// Needs BindConfig to have run first, since both entries are passed on here; each watch
        /// call gets the same name and token as its Add call, plus a getter and setter for the
        /// stored button.
        /// </summary>
        public static void AddInput()
        {
            Special1Button = Controls.Add("OlySpecial1", Special1Key, "$oly_special1");
            Special2Button = Controls.Add("OlySpecial2", Special2Key, "$oly_special2");
            Controls.WatchForFirstKey(Special1Key, () => Special1Button, b => Special1Button = b,
                "OlySpecial1", "$oly_special1");
            Controls.WatchForFirstKey(Special2Key, () => Special2Button, b => Special2Button = b,
                "OlySpecial2", "$oly_special2");
        }

        /// <summary>
        /// Any slot other than 1 or 2 yields null, and Clash reads that as "no clash".
        /// </summary>
        public static ConfigEntry<KeyCode> Key(int slot)
        {
            return slot == 1 ? Special1Key : slot == 2 ? Special2Key : null;
        }

        public static ButtonConfig Button(int slot)
        {
            return slot == 1 ? Special1Button : slot == 2 ? Special2Button : null;
        }

        /// <summary>
        /// Pressed, Held and Released pass null for an unknown slot straight to Controls.
        /// </summary>
        public static bool Pressed(int slot)
        {
            return Controls.Pressed(Button(slot));
        }

        public static bool Held(int slot)
        {
            return Controls.Held(Button(slot));
        }

        public static bool Released(int slot)
        {
            return Controls.Released(Button(slot));
        }

        // Why this slot's key cannot be used, as the message for the player; null if it can.
        public static string Clash(int slot)
        {
            // Returns null (usable) when the slot is unknown, its button has not been added yet,
            // or the key is None.
            ConfigEntry<KeyCode> cfg = Key(slot);
            ButtonConfig bc = Button(slot);
            if (cfg == null || bc == null)
            {
                return null;
            }
            KeyCode k = cfg.Value;
            if (k == KeyCode.None)
            {
                return null;
            }

            // The mod's own keys are compared by KeyCode. With Special 1 and Special 2 both on
            // Mouse4, slot 1 gets a message naming "Special 2 key", which is the other entry's
            // Definition.Key.
            foreach (ConfigEntry<KeyCode> other in OurOtherKeys(slot))
            {
                if (other != null && other.Value == k)
                {
                    return Tell(slot, k, T("$oly_special_clash_ours").Replace("{0}", other.Definition.Key));
                }
            }

            // The game's buttons are compared by normalised input path rather than KeyCode, so a
            // rebinding made in the game's own settings is picked up. VanillaButtons and
            // VanillaLabels are read by the same index.
            for (int i = 0; i < VanillaButtons.Length; i++)
            {
                Binding b = CompareBinding(bc.Name, VanillaButtons[i]);
                if (b == Binding.Same)
                {
                    return Tell(slot, k, T(VanillaLabels[i]));
                }
                // A path could not be read: if that very button went down this frame, the press is skipped.
                if (b == Binding.Unknown && ZInput.GetButtonDown(VanillaButtons[i]))
                {
                    // s_guessLogged is shared by both slots, so this info line is written once per
                    // run in total.
                    if (!s_guessLogged)
                    {
                        s_guessLogged = true;
                        Jotunn.Logger.LogInfo($"Special {slot} key: a binding path could not be read; a press in the same frame as {VanillaButtons[i]} is skipped");
                    }
                    // Returns only the translated button label, not the full message Tell builds.
                    return T(VanillaLabels[i]);
                }
            }
            return null;
        }

        /// <summary>
        /// Indexed by slot number, with index 0 unused. Once a slot's flag is set, Tell stops
        /// showing and logging for that slot but still returns the message.
        /// </summary>
        private static readonly bool[] s_told = new bool[3];
        private static bool s_guessLogged;

        /// <summary>
        /// Yields the other special key and four more keys from Controls; Clash skips any of them
        /// that are null.
        /// </summary>
        private static IEnumerable<ConfigEntry<KeyCode>> OurOtherKeys(int slot)
        {
            yield return slot == 1 ? Special2Key : Special1Key;
            yield return Controls.RecallKey;
            yield return Controls.MjolnirThrowKey;
            yield return Controls.LeviathanThrowKey;
            yield return Controls.RageKey;
        }

        /// <summary>
        /// Fills {0} with the slot, {1} with the key's label and {2} with what it clashes with. The
        /// flag is set before the local-player check, so with no local player only the log line
        /// appears.
        /// </summary>
        private static string Tell(int slot, KeyCode k, string what)
        {
            string message = T("$oly_special_clash").Replace("{0}", slot.ToString())
                .Replace("{1}", KeyLabel(k)).Replace("{2}", what);
            if (slot > 0 && slot < s_told.Length && !s_told[slot])
            {
                s_told[slot] = true;
                ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, message);
                Jotunn.Logger.LogWarning($"Special {slot} key ignored: {message}");
            }
            return message;
        }

        /// <summary>
        /// Different and Same come from two readable paths; Unknown means at least one path could
        /// not be read.
        /// </summary>
        private enum Binding { Different, Same, Unknown }        // Unknown: could not read a path

        // Compares the action paths of both buttons; Unknown if either cannot be read.
        private static Binding CompareBinding(string ours, string vanilla)
        {
            // Without a ZInput instance no path can be read, so every vanilla button comes out
            // Unknown.
            ZInput zi = ZInput.instance;
            if (zi == null)
            {
                return Binding.Unknown;
            }

            // A missing button definition gives a null path through ?., which Normalise passes on
            // as null, making the result Unknown. Both paths are normalised so that case, brackets
            // and device numbers do not stop a match.
            string a = Normalise(zi.GetButtonDef(ours)?.GetActionPath(true));
            string b = Normalise(zi.GetButtonDef(vanilla)?.GetActionPath(true));
            if (a == null || b == null)
            {
                return Binding.Unknown;
            }
            return a == b ? Binding.Same : Binding.Different;
        }

        // Lower case "device/key" without angle brackets or device numbers; null for no binding.
        internal static string Normalise(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            // Example: "<Mouse>/middleButton" becomes "mouse/middlebutton" after lower-casing,
            // bracket removal and trimming of a leading slash.
            string p = path.Trim().ToLowerInvariant().Replace("<", "").Replace(">", "").TrimStart('/');
            int slash = p.IndexOf('/');
            // A slash at index 0 or -1 means there is no device part, and one at the end means
            // there is no key part; both give null.
            if (slash <= 0 || slash >= p.Length - 1)
            {
                return null;
            }
            // Trailing digits are cut, so "keyboard1" becomes "keyboard". Any device name
            // containing "mouse" or "keyboard" is folded to that word, so
            // "virtualmouse/leftbutton" matches "mouse/leftbutton".
            string device = p.Substring(0, slash).TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            if (device.Contains("mouse"))
            {
                device = "mouse";
            }
            else if (device.Contains("keyboard"))
            {
                device = "keyboard";
            }
            string key = p.Substring(slash + 1);
            // A "none" key counts as no binding. CompareBinding then treats it as Unknown, not
            // Different.
            return key == "none" ? null : device + "/" + key;
        }

        /// <summary>
        /// Only None and the five mouse buttons go through translation tokens; the other labels are
        /// fixed English text or the enum name.
        /// </summary>
        public static string KeyLabel(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.None: return T("$oly_key_none");
                case KeyCode.Mouse0: return T("$oly_key_mouse0");
                case KeyCode.Mouse1: return T("$oly_key_mouse1");
                case KeyCode.Mouse2: return T("$oly_key_mouse2");
                case KeyCode.Mouse3: return T("$oly_key_mouse3");
                case KeyCode.Mouse4: return T("$oly_key_mouse4");
            }
            // The Unity name already reads like the key, apart from a few keys where it does not.
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
            {
                // Relies on Alpha0 to Alpha9 being consecutive in KeyCode: Alpha7 - Alpha0 = 7,
                // giving '7'.
                return ((char)('0' + (k - KeyCode.Alpha0))).ToString();
            }
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9)
            {
                // Same trick for the keypad: Keypad3 gives "Numpad 3".
                return "Numpad " + ((char)('0' + (k - KeyCode.Keypad0)));
            }
            switch (k)
            {
                case KeyCode.KeypadPeriod: return "Numpad .";
                case KeyCode.KeypadDivide: return "Numpad /";
                case KeyCode.KeypadMultiply: return "Numpad *";
                case KeyCode.KeypadMinus: return "Numpad -";
                case KeyCode.KeypadPlus: return "Numpad +";
                case KeyCode.KeypadEnter: return "Numpad Enter";
                case KeyCode.KeypadEquals: return "Numpad =";
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftAlt: return "Left Alt";
                case KeyCode.RightAlt: return "Right Alt";
                case KeyCode.Return: return "Enter";
                case KeyCode.Backspace: return "Backspace";
                case KeyCode.CapsLock: return "Caps Lock";
                case KeyCode.Numlock: return "Num Lock";
                case KeyCode.ScrollLock: return "Scroll Lock";
                case KeyCode.PageUp: return "Page Up";
                case KeyCode.PageDown: return "Page Down";
                case KeyCode.UpArrow: return "Up arrow";
                case KeyCode.DownArrow: return "Down arrow";
                case KeyCode.LeftArrow: return "Left arrow";
                case KeyCode.RightArrow: return "Right arrow";
                case KeyCode.BackQuote: return "` (back quote)";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Backslash: return "\\";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Quote: return "'";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                case KeyCode.Print: return "Print Screen";
                // Anything else shows its KeyCode name, e.g. "F5" or "Tab".
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Every label and message here goes through this lookup, so a token missing from the
        /// localisation shows as whatever TryTranslate returns for it.
        /// </summary>
        private static string T(string token)
        {
            return LocalizationManager.Instance.TryTranslate(token);
        }

        /// <summary>
        /// Parallel to VanillaLabels: the button at each index is named by the label at that index,
        /// so both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] VanillaButtons = { "Attack", "SecondaryAttack", "Block" };
        private static readonly string[] VanillaLabels = { "$oly_special_clash_attack", "$oly_special_clash_secondary", "$oly_special_clash_block" };
    }

    // ===================================================================
    // Spirit Hawk: a blue hawk of light flies out and strikes creatures,
    // marked ones first.
    // ===================================================================
    internal static class SpiritHawk
    {
        /// <summary>
        /// Every Spirit Hawk config entry is bound under this section.
        /// </summary>
        public const string Section = "Talon Bow - Spirit Hawk";
        /// <summary>
        /// With this set to true, the def passes no OnStarted callback and the launch comes only
        /// through OnHit. Setting it to false would switch to OnStartedLate's delayed launch.
        /// </summary>
        private const bool UseHitFrame = true;

        /// <summary>
        /// Set by Register; TooltipLine and OnStartedLate read it. It stays null if Register bails
        /// out.
        /// </summary>
        private static SpecialDef s_def;
        internal static Unlock HawkUnlock;
        internal static ConfigEntry<int> Strikes;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> DamageFactor;
        internal static ConfigEntry<float> StaggerFactor;
        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> Lifetime;
        internal static ConfigEntry<float> Speed;

        /// <summary>
        /// Must run before Register, which reads Stamina.Value to build the attack template.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            HawkUnlock = Unlock.Bind(cfg, Section, "Spirit hawk", 4,
                "Special 2 (F1 > Controls > Special 2 key): a blue hawk of light flies out and strikes "
                + "creatures, marked ones first. No arrow needed. Off: the key does nothing with the Talon Bow.");
            // Strikes is shown in the tooltip; the other values are read by the def's lambdas and
            // by OnStartedLate.
            Strikes = Cfg.Synced(cfg, Section, "Strikes", 3,
                "How many times the hawk strikes before it fades (the same creature again counts).", new AcceptableValueRange<int>(1, 10));
            Range = Cfg.Synced(cfg, Section, "Range", 40f,
                "How far from you the hawk hunts, in metres.", new AcceptableValueRange<float>(5f, 80f));
            DamageFactor = Cfg.Synced(cfg, Section, "Damage factor", 2f,
                "Each strike's damage as a multiple of the bow's own pierce (times your skill roll).", new AcceptableValueRange<float>(0f, 10f));
            StaggerFactor = Cfg.Synced(cfg, Section, "Stagger factor", 3f,
                "How much a strike adds to a creature's stagger bar.", new AcceptableValueRange<float>(0f, 10f));
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 35f,
                "Stamina per use (less with the Bows skill, as for any attack).", new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 25f,
                "Seconds before the next Spirit Hawk. It starts when the hawk leaves the bow.", new AcceptableValueRange<float>(0f, 300f));
            Lifetime = Cfg.Synced(cfg, Section, "Lifetime seconds", 8f,
                "The hawk fades after this long at most.", new AcceptableValueRange<float>(2f, 30f), true);
            Speed = Cfg.Synced(cfg, Section, "Speed", 24f,
                "How fast the hawk flies, in metres per second (a dive is 25% faster).", new AcceptableValueRange<float>(5f, 60f), true);
        }

        /// <summary>
        /// Leaves the special unregistered, with a warning, when the prefab, its ItemDrop, its
        /// shared data or its attack is missing, or when TalonHawk cannot launch.
        /// </summary>
        public static void Register()
        {
            GameObject talonPrefab = VWeapons.TalonBow.ItemPrefab;
            ItemDrop.ItemData.SharedData shared = talonPrefab
                ? talonPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared?.m_attack == null || !TalonHawk.CanLaunch)
            {
                Jotunn.Logger.LogWarning("Spirit Hawk: the Talon Bow or its hawk is not available; special not registered");
                return;
            }
            // Falls back to "bow_fire" when the bow's attack names no animation.
            string anim = string.IsNullOrEmpty(shared.m_attack.m_attackAnimation) ? "bow_fire" : shared.m_attack.m_attackAnimation;
            // The template takes the stamina value at registration time, while the def's Stamina
            // lambda reads the current setting on each use.
            Attack template = SpecialAttacks.NoDamageTemplate(shared.m_attack, anim, Stamina.Value);
            // WeaponId 15 is also the id the tooltip line is registered under; Slot 2 ties the
            // special to the Special 2 key.
            s_def = new SpecialDef
            {
                Id = "Talon2",
                NameToken = "$oly_special_hawk",
                WeaponId = 15,
                Slot = 2,
                IsOurs = VWeapons.TalonBow.IsOurs,
                Unlock = HawkUnlock,
                Template = template,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                CanStart = (p, item) => (p.GetAttackDrawPercentage() > 0f || TalonHawk.LocalAlive || !TalonHawk.CanLaunch) ? "" : null,
                OnHit = OnHit,
                OnStarted = UseHitFrame ? null : OnStartedLate,
                Throws = false,
                Icon = SpecialAttacks.Icon("OLY_TalonBow")
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(15, TooltipLine);
        }

        // Faces the camera, then after a short delay sets the cooldown and launches the hawk,
        // if the same weapon is still held.
        private static void OnStartedLate(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (p)
            {
                SpecialController.FaceCamera(p);
            }
            // After 0.15 s the callback gives up if the player is gone, dead or holding another
            // item, so a swap during the wind-up neither sets the cooldown nor launches.
            ArsenalQueue.Add(() =>
            {
                if (!p || p.IsDead() || p.GetCurrentWeapon() != w)
                {
                    return;
                }
                SpecialController.SetCooldown(p, s_def, Cooldown.Value);
                OnHit(p, w, a);
            }, 0.15f);
        }

        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            // Returns without launching if the player, the item's shared data or the attack is
            // missing.
            if (!p || w?.m_shared == null || a == null)
            {
                return;
            }
            // The throw point is shared with the spear specials; Launch reports whether a hawk
            // actually left, and that result is only used for the trace log.
            DraupnirSpecials.ThrowPoint(p, a, out Vector3 pos, out Vector3 aim);
            bool launched = TalonHawk.Launch(p, w, pos, aim);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo($"Spirit Hawk: {(launched ? "launched" : "not launched")}");
            }
        }

        /// <summary>
        /// Values are formatted with the invariant culture: strikes as a whole number, range
        /// rounded to whole metres (40.6 gives "41"), and the damage factor to one decimal (2 gives
        /// "2", 2.5 gives "2.5").
        /// </summary>
        private static void TooltipLine(TipLines t)
        {
            SpecialController.Tip(t, s_def,
                LocalizationManager.Instance.TryTranslate("$oly_special_hawk_tip")
                    .Replace("{0}", TipLines.V(Strikes.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                    .Replace("{1}", TipLines.V(Range.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)))
                    .Replace("{2}", TipLines.V(DamageFactor.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))));
        }
    }

    // ===================================================================
    // Splitting Throw: the Draupnir Spear special. One throw becomes
    // three spears in a flat fan.
    // ===================================================================
    internal static class SplittingThrow
    {
        /// <summary>
        /// Every Splitting Throw config entry is bound under this section.
        /// </summary>
        public const string Section = "Draupnir Spear - Splitting Throw";

        private static SpecialDef s_def;
        internal static Unlock SplitUnlock;
        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> FanAngle;

        public static void BindConfig(ConfigFile cfg)
        {
            // The 2 is the default unlock level; the description explains how the side spears act
            // before and after "Several spears".
            SplitUnlock = Unlock.Bind(cfg, Section, "Splitting throw", 2,
                "Special 1 (F1 > Controls > Special 1 key): one throw splits into three spears in a flat fan. "
                + "The middle one stays planted like a normal throw; the two side ones hit what they meet and "
                + "break, until \"Several spears\" is unlocked: then all three stay planted (the side ones "
                + "never push a planted spear out). "
                + "Off: the key does nothing with the Draupnir Spear.");
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 25f,
                "Stamina per use (less with Spears skill, as for any attack).", new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 12f,
                "Seconds before the next Splitting Throw. It starts when the spears leave the hand, so an interrupted throw costs none.", new AcceptableValueRange<float>(0f, 120f));
            FanAngle = Cfg.Synced(cfg, Section, "Fan angle", 8f,
                "Degrees between the middle spear and each side spear.", new AcceptableValueRange<float>(1f, 30f));
        }

        /// <summary>
        /// Uses the spear's throw attack, not the weapon's primary attack, as its template, and
        /// registers nothing if that attack is missing or no spear can be spawned.
        /// </summary>
        public static void Register()
        {
            Attack template = DraupnirSpear.ThrowAttack;
            if (template == null || !DraupnirSpear.CanSpawn)
            {
                Jotunn.Logger.LogWarning("Splitting Throw: the Draupnir Spear's throw is not available; special not registered");
                return;
            }
            // Falls back to "spear_throw" when the throw attack names no animation.
            string anim = string.IsNullOrEmpty(template.m_attackAnimation) ? "spear_throw" : template.m_attackAnimation;
            Attack t = SpecialAttacks.NoDamageTemplate(template, anim, Stamina.Value);
            s_def = new SpecialDef
            {
                Id = "Draupnir1",
                NameToken = "$oly_special_split",
                WeaponId = 14,
                Slot = 1,
                IsOurs = OlympianArsenal.Weapons.Draupnir.IsOurs,
                Unlock = SplitUnlock,
                Template = t,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                CanStart = (p, item) => DraupnirSpear.CanSpawn ? null : "",
                OnHit = OnHit,
                Icon = SpecialAttacks.Icon("OLY_Draupnir")
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(14, TooltipLine);
        }

        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (!p || w?.m_shared == null || a == null)
            {
                return;
            }
            DraupnirSpecials.ThrowPoint(p, a, out Vector3 pos, out Vector3 aim);
            // dir0 is the middle spear's direction, worked out from the throw point and the
            // normalised aim.
            Vector3 dir0 = DraupnirSpear.AimDir(p, pos, aim);
            // The unlock is checked on the thrown item itself, so it decides per weapon whether
            // the side spears plant.
            bool planted = OlympianArsenal.Weapons.Draupnir.SeveralSpears != null
                && OlympianArsenal.Weapons.Draupnir.SeveralSpears.At(w);
            float angle = FanAngle.Value;
            // Every spear gets the same factor: the throw factor times the player's runic damage
            // multiplier.
            float factor = DraupnirSpear.ThrowFactor * SpartanBond.RunicDamage(p);
            // The middle spear is the ordinary throw; the sides break on contact unless several spears are unlocked.
            DraupnirSpear.Spawn(p, w, pos, dir0, DraupnirSpear.Kind.Throw, factor, true);
            // side takes only -1 and +1. The rotation is about world up, so with the default 8 the
            // side spears leave at -8 and +8 degrees, 16 apart, all at dir0's pitch.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 dir = Quaternion.AngleAxis(side * angle, Vector3.up) * dir0;
                DraupnirSpear.Spawn(p, w, pos, dir, planted ? DraupnirSpear.Kind.Planted : DraupnirSpear.Kind.Flying, factor, true);
            }
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                // Logged only when attack tracing is on; the count of 3 matches the one middle and
                // two side spawns above.
                Jotunn.Logger.LogInfo($"Splitting Throw: 3 spears, {angle:0.#} degrees apart, sides {(planted ? "plant" : "break")}");
            }
        }

        /// <summary>
        /// Picks the "_all" text when SeveralSpears.At holds for t.Q, the same unlock test OnHit
        /// makes on the thrown weapon.
        /// </summary>
        private static void TooltipLine(TipLines t)
        {
            SpecialController.Tip(t, s_def,
                LocalizationManager.Instance.TryTranslate(
                    OlympianArsenal.Weapons.Draupnir.SeveralSpears != null
                    && OlympianArsenal.Weapons.Draupnir.SeveralSpears.At(t.Q)
                        ? "$oly_special_split_tip_all" : "$oly_special_split_tip"));
        }
    }

    // The throw point and aim shared by the specials in this file.
    internal static class DraupnirSpecials
    {
        // The attack origin (the origin joint if there is one) offset by the attack's height, range and
        // offset, and the aim from there.
        internal static void ThrowPoint(Player p, Attack a, out Vector3 pos, out Vector3 aim)
        {
            // The origin falls back to the player's transform when the attack names no joint, the
            // player has no visual, or the joint is not found.
            Transform o = p.transform;
            if (!string.IsNullOrEmpty(a.m_attackOriginJoint))
            {
                GameObject vis = p.GetVisual();
                Transform j = vis ? Utils.FindChild(vis.transform, a.m_attackOriginJoint) : null;
                if (j)
                {
                    o = j;
                }
            }
            // Height, range and offset are applied along the player's own up, forward and right
            // axes, not the joint's. With height 1.5, range 0.5 and offset 0, the point is 1.5 m
            // up and 0.5 m ahead of the joint.
            Transform pt = p.transform;
            pos = o.position + pt.up * a.m_attackHeight + pt.forward * a.m_attackRange + pt.right * a.m_attackOffset;
            aim = p.GetAimDir(pos);
            // A near-zero aim is replaced by the look direction before normalising, so callers
            // always get a unit vector.
            if (aim.sqrMagnitude < 1e-6f)
            {
                aim = p.GetLookDir();
            }
            aim.Normalize();
        }
    }

    // ===================================================================
    // Marking shot: the Talon Bow's conjured arrow, unlocked by its mark
    // rune. It fires one arrow that marks what it hits.
    // ===================================================================
    internal static class TalonMarkShot
    {
        /// <summary>
        /// Works like SpiritHawk's switch: with true, the arrow is fired only from OnHit.
        /// </summary>
        private const bool UseHitFrame = true;

        private static SpecialDef s_def;

        /// <summary>
        /// Besides the bow's attack and a usable TalonArrow, the special also needs the mark rune.
        /// That rune serves as its Unlock instead of an entry bound here.
        /// </summary>
        public static void Register()
        {
            GameObject talonPrefab = VWeapons.TalonBow.ItemPrefab;
            ItemDrop.ItemData.SharedData shared = talonPrefab
                ? talonPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared?.m_attack == null || !TalonArrow.CanFire || VWeapons.TalonBow.RuneMark == null)
            {
                Jotunn.Logger.LogWarning("Marking shot: the Talon Bow or its conjured arrow is not available; not registered");
                return;
            }
            string anim = string.IsNullOrEmpty(shared.m_attack.m_attackAnimation) ? "bow_fire" : shared.m_attack.m_attackAnimation;
            // Stamina is evaluated once for the template and passed as a method group for the def,
            // so each use reads the current setting or the fallback of 10.
            Attack template = SpecialAttacks.NoDamageTemplate(shared.m_attack, anim, Stamina());
            s_def = new SpecialDef
            {
                Id = "TalonMark",
                NameToken = "$oly_special_markshot",
                WeaponId = 15,
                Slot = 3,
                IsOurs = VWeapons.TalonBow.IsOurs,
                Unlock = VWeapons.TalonBow.RuneMark,
                Template = template,
                Stamina = Stamina,
                StaminaAtHit = false,
                Cooldown = () => VWeapons.TalonBow.MarkShotCooldown != null ? VWeapons.TalonBow.MarkShotCooldown.Value : 4f,
                CanStart = (p, item) => (p.GetAttackDrawPercentage() > 0f || !TalonArrow.CanFire) ? "" : null,
                OnHit = OnHit,
                OnStarted = UseHitFrame ? null : OnStartedLate,
                Throws = false,
                HitAtEndIfMissed = true,
                Icon = null
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(15, TooltipLine);
        }

        // Stamina per use; 10 if the setting is missing.
        private static float Stamina()
        {
            return VWeapons.TalonBow.MarkShotStamina != null ? VWeapons.TalonBow.MarkShotStamina.Value : 10f;
        }

        // Faces the camera, then after a short delay sets the cooldown and fires, if the same weapon is
        // still held.
        private static void OnStartedLate(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (p)
            {
                SpecialController.FaceCamera(p);
            }
            // Same 0.15 s delayed start as Spirit Hawk's: it is skipped if the player is gone,
            // dead or has switched items, and this cooldown also falls back to 4 seconds.
            ArsenalQueue.Add(() =>
            {
                if (!p || p.IsDead() || p.GetCurrentWeapon() != w)
                {
                    return;
                }
                SpecialController.SetCooldown(p, s_def, VWeapons.TalonBow.MarkShotCooldown != null ? VWeapons.TalonBow.MarkShotCooldown.Value : 4f);
                OnHit(p, w, a);
            }, 0.15f);
        }

        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            // Returns without firing if the player, the item's shared data or the attack is
            // missing.
            if (!p || w?.m_shared == null || a == null)
            {
                return;
            }
            DraupnirSpecials.ThrowPoint(p, a, out Vector3 pos, out Vector3 aim);
            // Damage factor for the conjured arrow; 0.45 when the setting is missing.
            float factor = VWeapons.TalonBow.MarkShotDamage != null ? VWeapons.TalonBow.MarkShotDamage.Value : 0.45f;
            // At quality 4 and up the arrow leaves the ring mark; the plain one otherwise.
            int hash = w.m_quality >= 4 ? TalonMark.MarkHash4 : TalonMark.MarkHash;
            // The arrow takes the same throw point as the other specials, plus the chosen mark
            // hash; its result is only used for the trace log.
            bool fired = TalonArrow.Fire(p, w, pos, aim, factor, hash);
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo($"Marking shot: {(fired ? "fired" : "not fired")} (x{factor:0.##}, {(hash == TalonMark.MarkHash4 ? "ring" : "plain")} mark)");
            }
        }

        private static void TooltipLine(TipLines t)
        {
            // The factor is shown as a percentage: 0.45 times 100 gives "45". The mark length and
            // bonus fall back to 12 and 15 when their settings are missing.
            float pct = (VWeapons.TalonBow.MarkShotDamage != null ? VWeapons.TalonBow.MarkShotDamage.Value : 0.45f) * 100f;
            SpecialController.Tip(t, s_def,
                LocalizationManager.Instance.TryTranslate("$oly_special_markshot_tip")
                    .Replace("{0}", TipLines.V(pct.ToString("0", System.Globalization.CultureInfo.InvariantCulture)))
                    .Replace("{1}", TipLines.V((VWeapons.TalonBow.MarkSeconds != null ? VWeapons.TalonBow.MarkSeconds.Value : 12f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)))
                    .Replace("{2}", TipLines.V((VWeapons.TalonBow.MarkBonus != null ? VWeapons.TalonBow.MarkBonus.Value : 15f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))));
        }
    }
}
