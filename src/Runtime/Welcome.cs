using System;
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// The one-time welcome note: the first time the local character spawns in a world, once it
// is free to act, a yes/no mentions the Olympian Arsenal window and asks whether to open it.
// Asked once, never again.
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class Welcome
{
    // Waits this long first, so it does not pop up during the arrival.
    private const float AfterArrival = 6f;
    private static ConfigEntry<bool> s_shown;

    private static void Bind()
    {
        var file = SettingsEntries.File;
        if (s_shown != null || file == null) return;
        s_shown = file.Bind("Internal", "Welcome shown", false, new ConfigDescription(
            "The one-time welcome note about the Olympian Arsenal window has been shown. Leave it alone.", null,
            new ConfigurationManagerAttributes { Browsable = false }));
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        try
        {
            if (GUIManager.IsHeadless()) return;
            Bind();
            if (s_shown == null || s_shown.Value) return;
            if (!__instance || __instance != Player.m_localPlayer) return;
            __instance.StartCoroutine(ShowLater(__instance));
        }
        catch (Exception e) { Jotunn.Logger.LogDebug("welcome note: " + e.Message); }
    }

    private static IEnumerator ShowLater(Player p)
    {
        float due = Time.time + AfterArrival;
        while (p && (Time.time < due || p.InIntro() || p.IsTeleporting() || p.IsDead() || Busy()))
            yield return null;
        if (!p || p != Player.m_localPlayer || s_shown.Value) yield break;
        if (!UnifiedPopup.IsAvailable()) yield break;

        // Written before it shows, so losing the answer to a quit cannot bring it back.
        s_shown.Value = true;
        Cfg.SaveNow();

        UnifiedPopup.Push(new YesNoPopup(
            KeyRows.T("$oly_arsenal_welcome_title"), KeyRows.T("$oly_arsenal_welcome_text"),
            () => { UnifiedPopup.Pop(); OpenWindow(); },
            () => UnifiedPopup.Pop(), false, false));
    }

    private static bool Busy()
    {
        try
        {
            return UnifiedPopup.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || TextInput.IsVisible() || Console.IsVisible()
                || KeysWindow.IsOpen || StoreGui.IsVisible();
        }
        catch (Exception) { return false; }
    }

    private static void OpenWindow()
    {
        try
        {
            var m = Menu.instance;
            if (!m) return;
            m.Show();
            var anchor = KeysMenu.Button(m);
            KeysWindow.Open(anchor ? anchor : (m.m_settingsButton ? m.m_settingsButton.gameObject : null));
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("welcome note: the window didn't open (" + e.Message + ")"); }
    }
}
