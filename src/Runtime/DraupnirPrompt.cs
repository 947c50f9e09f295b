/*
 * Shows a one-line detonate hint under the HUD's item-name label while the local player holds
 * Draupnir with armed spears. Tick is the driver and is expected to run repeatedly. It checks the
 * spear state, clones the HUD label through Build whenever the HUD instance changes, and rewrites
 * the text only when the spear count, key or gamepad glyphs change. All state lives in static
 * fields. Any exception turns the prompt off for the rest of the session.
 */
using System;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using TMPro;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// The detonate prompt for Draupnir: the prompt line goes with the thing you're doing, so it shows
/// while you hold the weapon. A control you never see is one you never learn. Sits just under the
/// item-name line on the HUD's own label, nothing of our own floating in the corner.
/// </summary>
internal static class DraupnirPrompt
{
    /// <summary>
    /// How far below the item-name line the detonate prompt sits, in HUD units. It lives on the HUD's own
    /// name label, so on screen it takes the name's size and font, which is what stops it reading as a
    /// debug overlay rather than part of HUD.
    /// </summary>
    private const float Below = 30f;

    private static Hud s_hud;
    private static TextMeshProUGUI s_text;
    /// <summary>
    /// s_shown through s_shownKey hold what was last written, so Tick can skip rebuilding an
    /// identical string; s_shownArmed starts at -1 so it never matches a real count.
    /// </summary>
    private static string s_shown;
    private static string s_shownPad;
    private static int s_shownArmed = -1;
    private static KeyCode s_shownKey;
    private static bool s_active;
    /// <summary>
    /// Once set, Tick returns at once on every later call, so a failure is never retried in the
    /// same session.
    /// </summary>
    private static bool s_failed;

    /// <summary>
    /// Refreshes the prompt; the text is only rebuilt when something it shows has changed.
    /// </summary>
    public static void Tick()
    {
        if (s_failed)
        {
            return;
        }

        try
        {
            Player player = Player.m_localPlayer;
            // Only while Draupnir is in hand and there are spears out.
            int armed = player && DraupnirSpears.Spears.Count > 0 && DraupnirSpears.HeldDraupnir(player) != null ? DraupnirSpears.ArmedCount() : 0;
            // A zero count covers three cases: no player, no spears out, or Draupnir not in hand;
            // each one hides the label.
            if (armed == 0)
            {
                SetActive(false);
                return;
            }

            Hud hud = Hud.instance;
            if (!hud || !hud.m_hoverName)
            {
                // No HUD right now (loading, menu); say nothing without deciding we're dead.
                return;
            }

            // A new Hud instance, or a clone destroyed with the old one, needs a fresh label.
            if (hud != s_hud || !s_text)
            {
                Build(hud);
            }

            if (!s_text)
            {
                return;
            }

            KeyCode key = Controls.RecallKey != null ? Controls.RecallKey.Value : KeyCode.H;
            // The glyph string stays empty unless the gamepad is active, the combos option is on
            // and the current weapon is Draupnir.
            string pad = ZInput.IsGamepadActive() && PadCombos.On != null && PadCombos.On.Value && Draupnir.IsOurs(player.GetCurrentWeapon())
                ? PadCombos.Icon("JoyBlock") + "+" + PadCombos.Icon(PadCombos.ThrowButton)
                : "";
            // Build clears s_shown to null, so a freshly cloned label is always written on its
            // first pass.
            if (s_shown == null || armed != s_shownArmed || key != s_shownKey || pad != s_shownPad)
            {
                s_shownArmed = armed;
                s_shownKey = key;
                s_shownPad = pad;
                // A built glyph string always contains "+", so any non-empty value passes this
                // check; otherwise the keyboard key's label is used.
                string bind = pad.Length > 1 ? pad : SpecialKeys.KeyLabel(key);
                string action = LocalizationManager.Instance.TryTranslate("$oly_drau_detonate");
                s_shown = "[<color=yellow><b>" + bind + "</b></color>] " + action
                    + (armed > 1 ? " x" + armed : "");
                s_text.text = s_shown;
            }

            SetActive(true);
        }
        catch (Exception ex)
        {
            s_failed = true;
            Jotunn.Logger.LogWarning("Draupnir: the detonate prompt is off for this session (" + ex.Message + ")");
            if (s_text)
            {
                UnityEngine.Object.Destroy(s_text.gameObject);
            }
        }
    }

    private static void Build(Hud hud)
    {
        s_hud = hud;
        // Clearing these makes the next Tick write the text and show the label on the new copy.
        s_shown = null;
        s_active = false;

        // Clone the HUD's item-name label rather than writing our own: same font, size, colours, shadows,
        // and atlas handling as every other line the game puts there.
        TextMeshProUGUI source = hud.m_hoverName;
        GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
        copy.name = "OLY_DraupnirPrompt";
        for (int i = copy.transform.childCount - 1; i >= 0; i--)
        {
            // Drop any children the clone brought along from the name label.
            UnityEngine.Object.Destroy(copy.transform.GetChild(i).gameObject);
        }

        s_text = copy.GetComponent<TextMeshProUGUI>();
        if (!s_text)
        {
            UnityEngine.Object.Destroy(copy);
            return;
        }

        s_text.raycastTarget = false;
        s_text.text = "";
        if (copy.transform is RectTransform copyRect && source.transform is RectTransform srcRect)
        {
            // For example, a source label at (0, -50) puts the prompt at (0, -80).
            copyRect.anchoredPosition = srcRect.anchoredPosition - new Vector2(0f, Below);
        }

        // The label stays hidden until Tick turns it on through SetActive.
        copy.SetActive(false);
    }

    private static void SetActive(bool on)
    {
        // Skips the Unity call when nothing changes, and does nothing when no label exists.
        if (on == s_active || !s_text)
        {
            return;
        }

        s_active = on;
        s_text.gameObject.SetActive(on);
    }
}
