using TMPro;
using UnityEngine;
namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Shows the recall key while a Draupnir spear is placed on the ground and can be detonated.
    /// The line is drawn below the hover name plate and goes away the moment there isn't
    /// a spear to detonate.
    /// </summary>
    internal static class DraupnirPrompt
    {
        private const float Below = 30f;

        private static Hud s_hud;
        private static TextMeshProUGUI s_text;
        private static string s_shown;
        private static bool s_active;
        private static bool s_failed;
        private static int s_shownArmed = -1;
        private static KeyCode s_shownKey = KeyCode.None;

        public static void Tick()
        {
            if (s_failed) { return; }

            try
            {
                Player me = Player.m_localPlayer;
                int armed = me && DraupnirSpears.Spears.Count > 0 && DraupnirSpears.HeldDraupnir(me) != null
                    ? DraupnirSpears.ArmedCount() : 0;
                if (armed == 0) { SetActive(false); return; }

                Hud hud = Hud.instance;
                if (!hud || !hud.m_hoverName) { return; }
                if (hud != s_hud || !s_text) { Build(hud); }
                if (!s_text) { return; }

                KeyCode key = Controls.RecallKey != null ? Controls.RecallKey.Value : KeyCode.H;
                if (s_shown == null || armed != s_shownArmed || key != s_shownKey)
                {
                    s_shownArmed = armed;
                    s_shownKey = key;
                    string label = SpecialKeys.KeyLabel(key);
                    string what = Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_drau_detonate");
                    s_shown = "[<color=yellow><b>" + label + "</b></color>] " + what
                        + (armed > 1 ? $" x{armed}" : "");
                    s_text.text = s_shown;
                }
                SetActive(true);
            }
            catch (System.Exception ex)
            {
                // A quiet cosmetic prompt is allowed to fail; it is never allowed to do it repeatedly.
                s_failed = true;
                Jotunn.Logger.LogWarning($"Draupnir: the detonate prompt is off for this session ({ex.Message})");
                if (s_text) { Object.Destroy(s_text.gameObject); }
            }
        }

        // ---------------------------------------------------------------- build (once per HUD)

        private static void Build(Hud hud)
        {
            s_hud = hud;
            s_shown = null;
            s_active = false;

            TextMeshProUGUI name = hud.m_hoverName;
            GameObject g = Object.Instantiate(name.gameObject, name.transform.parent, false);
            g.name = "OLY_DraupnirPrompt";
            // child objects of the name plate would leak onto the clone; rebuilding from a plain line is deterministic
            for (int i = g.transform.childCount - 1; i >= 0; i--) { Object.Destroy(g.transform.GetChild(i).gameObject); }

            s_text = g.GetComponent<TextMeshProUGUI>();
            if (!s_text) { Object.Destroy(g); return; }
            s_text.raycastTarget = false;
            s_text.text = "";

            // below the name plate, so the prompt never covers it
            if (g.transform is RectTransform mine && name.transform is RectTransform theirs)
            {
                mine.anchoredPosition = theirs.anchoredPosition - new Vector2(0f, Below);
            }
            g.SetActive(false);
        }

        private static void SetActive(bool on)
        {
            if (on == s_active || !s_text) { return; }
            s_active = on;
            s_text.gameObject.SetActive(on);
        }
    }
}
