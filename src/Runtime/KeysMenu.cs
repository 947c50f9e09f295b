using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    // The Esc-menu button that opens the keys window (shown by default, toggled in F1).
    // Harmony on Menu.Start/UpdateNavigation/Update/Hide; each patch skips itself with one
    // warning when its Menu method is not found.
    internal static class KeysMenu
    {
        internal const string ButtonName = "OlympianKeys";
        internal static ConfigEntry<bool> ShowButton;

        // Harmony id of the Configuration Manager; its menu postfixes run before ours.
        private const string ConfigManagerHarmonyId = "_shudnal.ConfigurationManager";

        private static bool s_warned;

        // Bind the button's config entry.
        internal static void BindConfig(ConfigFile cfg)
        {
            ShowButton = Cfg.Local(cfg, "Looks", "Esc menu button", true,
                "Show the Olympian Arsenal button in the Esc (pause) menu, which opens the Olympian Arsenal window. Off: the button is gone from the Esc menu. To get it back, turn this on again in F1 (with a Configuration Manager mod) under Olympian Arsenal > 00 General > Esc menu button, or set \"Esc menu button = true\" in BepInEx/config/com.olympianarsenal.valheim.cfg.");
            ShowButton.SettingChanged += (_, __) => ApplyVisibility();
        }

        // The button lives as a clone of the Settings button in the same container, so its
        // show/hide state is applied to that live instance directly. If the menu has no button
        // yet nothing happens; the Start patch puts the button in the right state when it is built.
        private static void ApplyVisibility()
        {
            try
            {
                var menu = Menu.instance;
                var holder = menu && menu.m_settingsButton ? menu.m_settingsButton.transform.parent : null;
                var button = holder ? holder.Find(ButtonName) : null;
                if (!button) return;
                var want = ShowButton == null || ShowButton.Value;
                if (button.gameObject.activeSelf != want) button.gameObject.SetActive(want);
                Link(menu);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogDebug("Olympian Arsenal button show/hide: " + e.Message);
            }
        }

        // Our button in this menu, if it is there and shown.
        internal static GameObject Button(Menu menu)
        {
            var holder = menu && menu.m_settingsButton ? menu.m_settingsButton.transform.parent : null;
            var button = holder ? holder.Find(ButtonName) : null;
            return button && button.gameObject.activeSelf ? button.gameObject : null;
        }

        private static void Warn(string why)
        {
            if (s_warned) return;
            s_warned = true;
            Jotunn.Logger.LogWarning("Olympian Arsenal: no button in the Esc menu (" + why +
                "). The keys can still be changed in F1 > Controls.");
        }

        // Resolve a Menu method for Harmony, or log once and skip the patch.
        private static MethodBase MenuMethod(string name, ref bool logged)
        {
            // Headless servers never build the main menu.
            if (GUIManager.IsHeadless()) return null;
            MethodInfo method = AccessTools.Method(typeof(Menu), name);
            if (method == null && !logged)
            {
                logged = true;
                Jotunn.Logger.LogWarning("Menu." + name +
                    " not found (game update?): the Olympian Arsenal button may be missing. F1 > Controls still works.");
            }
            return method;
        }

        // Idempotent: only the first call creates the button.
        private static void AddButton(Menu menu)
        {
            try
            {
                if (!menu) return;
                var settings = menu.m_settingsButton;
                var holder = settings ? settings.transform.parent : null;
                if (!holder)
                {
                    Warn("the menu's Settings button was not found");
                    return;
                }
                if (holder.Find(ButtonName)) return;

                // A clone of Settings: identical hierarchy, label and decorations.
                var go = UnityEngine.Object.Instantiate(settings.gameObject, holder);
                go.name = ButtonName;

                // Above Logout, else just below Settings.
                var logout = menu.m_logoutButton;
                if (logout && logout.transform.parent == holder)
                    go.transform.SetSiblingIndex(logout.transform.GetSiblingIndex());
                else
                    go.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);

                var button = go.GetComponent<Button>();
                if (!button)
                {
                    UnityEngine.Object.Destroy(go);
                    Warn("the Settings entry is not a button");
                    return;
                }
                // A fresh event drops the click listeners cloned from Settings.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => KeysWindow.Open(go));

                // The gamepad hints cloned from Settings: hide them and remove their components.
                foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
                {
                    if (pad.m_hint) pad.m_hint.SetActive(false);
                    UnityEngine.Object.Destroy(pad);
                }

                // The label comes from the localized term.
                var label = LocalizationManager.Instance.TryTranslate("$oly_keys_menu_button");
                var text = go.GetComponentInChildren<TMP_Text>(true);
                if (text)
                {
                    text.text = label;
                }
                else
                {
                    var legacy = go.GetComponentInChildren<Text>(true);
                    if (legacy) legacy.text = label;
                    else Jotunn.Logger.LogWarning("Olympian Arsenal: the menu button has no text to label");
                }

                go.SetActive(ShowButton == null || ShowButton.Value);
                Link(menu);
            }
            catch (Exception e)
            {
                Warn(e.Message);
            }
        }

        // Gamepad navigation: the button is chained between the nearest usable buttons above
        // and below it. While it is hidden, those neighbours are linked to each other instead,
        // where their navigation is explicit.
        private static void Link(Menu menu)
        {
            var settings = menu ? menu.m_settingsButton : null;
            var holder = settings ? settings.transform.parent : null;
            var button = holder ? holder.Find(ButtonName) : null;
            var selectable = button ? button.GetComponent<Button>() : null;
            if (!selectable) return;

            Button up = null, down = null;
            int at = button.GetSiblingIndex();
            for (int i = at - 1; i >= 0 && !up; i--) up = Usable(holder.GetChild(i), selectable);
            for (int i = at + 1; i < holder.childCount && !down; i++) down = Usable(holder.GetChild(i), selectable);

            if (!button.gameObject.activeSelf)
            {
                if (up)
                {
                    var nav = up.navigation;
                    if (nav.mode == Navigation.Mode.Explicit)
                    {
                        nav.selectOnDown = down;
                        up.navigation = nav;
                    }
                }
                if (down)
                {
                    var nav = down.navigation;
                    if (nav.mode == Navigation.Mode.Explicit)
                    {
                        nav.selectOnUp = up;
                        down.navigation = nav;
                    }
                }
                return;
            }

            var own = selectable.navigation;
            own.mode = Navigation.Mode.Explicit;
            own.selectOnUp = up;
            own.selectOnDown = down;
            selectable.navigation = own;
            if (up)
            {
                var nav = up.navigation;
                nav.selectOnDown = selectable;
                up.navigation = nav;
            }
            if (down)
            {
                var nav = down.navigation;
                nav.selectOnUp = selectable;
                down.navigation = nav;
            }
        }

        // A neighbour for navigation: shown, not us, and interactable.
        private static Button Usable(Transform child, Button ours)
        {
            if (!child || !child.gameObject.activeSelf) return null;
            var b = child.GetComponent<Button>();
            return b && b != ours && b.interactable ? b : null;
        }

        // Adds the button once the menu is built, after the Configuration Manager's postfix.
        [HarmonyPatch]
        private static class MenuStart
        {
            private static MethodBase s_target;
            private static bool s_logged;
            [HarmonyPrepare] private static bool Prepare() { MethodBase m = s_target ?? MenuMethod("Start", ref s_logged); s_target = m; return m != null; }
            [HarmonyTargetMethod] private static MethodBase Target() { return s_target; }
            [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter(ConfigManagerHarmonyId)]
            private static void Postfix(Menu __instance) { AddButton(__instance); }
        }

        // The menu rebuilds its navigation here, so the button is chained in again afterwards.
        [HarmonyPatch]
        private static class MenuNavigation
        {
            private static MethodBase s_target;
            private static bool s_logged;
            [HarmonyPrepare] private static bool Prepare() { MethodBase m = s_target ?? MenuMethod("UpdateNavigation", ref s_logged); s_target = m; return m != null; }
            [HarmonyTargetMethod] private static MethodBase Target() { return s_target; }
            [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter(ConfigManagerHarmonyId)]
            private static void Postfix(Menu __instance)
            {
                try { Link(__instance); }
                catch (Exception e) { Jotunn.Logger.LogDebug("Olympian Arsenal button navigation: " + e.Message); }
            }
        }

        // Runs first: while the window is open it decides whether the menu's own update runs.
        [HarmonyPatch]
        private static class MenuUpdate
        {
            private static MethodBase s_target;
            private static bool s_logged, s_failLogged;
            [HarmonyPrepare] private static bool Prepare() { MethodBase m = s_target ?? MenuMethod("Update", ref s_logged); s_target = m; return m != null; }
            [HarmonyTargetMethod] private static MethodBase Target() { return s_target; }
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Prefix()
            {
                try { return KeysWindow.MenuFrame(); }
                catch (Exception e)
                {
                    // Log once, close the window and let the menu run as usual.
                    if (!s_failLogged) { s_failLogged = true; Jotunn.Logger.LogWarning($"Olympian Arsenal window: {e}"); }
                    try { KeysWindow.CloseIfOpen(); } catch (Exception) { }
                    return true;
                }
            }
        }

        [HarmonyPatch]
        private static class MenuHide
        {
            private static MethodBase s_target;
            private static bool s_logged;
            [HarmonyPrepare] private static bool Prepare() { MethodBase m = s_target ?? MenuMethod("Hide", ref s_logged); s_target = m; return m != null; }
            [HarmonyTargetMethod] private static MethodBase Target() { return s_target; }
            // Hiding the Esc menu closes the window too.
            [HarmonyPostfix]
            private static void Postfix()
            {
                try { KeysWindow.CloseIfOpen(); } catch (Exception e) { Jotunn.Logger.LogDebug("Olympian Arsenal window close: " + e.Message); }
            }
        }
    }
}
