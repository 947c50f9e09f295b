using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// A hover panel the screen cannot hold.
    /// <para>
    /// Shrinks the panel until it fits <c>MaxShare</c> of the screen height, after
    /// <c>UITooltip.LateUpdate</c> has run. While the panel shows one of our items, it also lets
    /// the pointer pass through it.
    /// </para>
    /// </summary>
    [HarmonyPatch]
    internal static class TooltipFit
    {
        private const float MaxShare = 0.98f;

        /// <summary>
        /// The token prefix of our items' names.
        /// </summary>
        private const string OurTopic = "$item_oly_";

        private static MethodBase s_target;
        private static AccessTools.FieldRef<object, string> s_topic;
        private static FieldInfo s_current;
        private static AccessTools.FieldRef<GameObject> s_tooltip;

        private static RectTransform s_box;
        private static Vector3 s_base;
        private static readonly Vector3[] s_corners = new Vector3[4];
        private static int s_frame = -1;
        private static bool s_failed;

        /// <summary> Times UITooltip.LateUpdate ran this session: zero proves the patch never applied. </summary>
        internal static int Calls;

        /// <summary> Whether the pointer passes through our item's panel. </summary>
        internal static bool PassPointer = true;
        internal static string Note = "";

        [HarmonyPrepare]
        private static bool Prepare()
        {
            if (s_target != null)
            {
                return true;
            }
            try
            {
                Type ui = AccessTools.TypeByName("UITooltip");
                MethodInfo late = ui == null ? null : AccessTools.Method(ui, "LateUpdate");
                FieldInfo topic = ui == null ? null : AccessTools.Field(ui, "m_topic");
                FieldInfo current = ui == null ? null : AccessTools.Field(ui, "m_current");
                FieldInfo tip = ui == null ? null : AccessTools.Field(ui, "m_tooltip");

                if (late == null || topic == null || current == null || tip == null
                    || !current.IsStatic || !tip.IsStatic
                    || topic.FieldType != typeof(string) || tip.FieldType != typeof(GameObject))
                {
                    Jotunn.Logger.LogInfo(
                        "UITooltip not as expected (game update?): tall item tooltips are not shrunk to fit");
                    return false;
                }

                s_topic = AccessTools.FieldRefAccess<string>(ui, "m_topic");
                s_current = current;
                s_tooltip = AccessTools.StaticFieldRefAccess<GameObject>(tip);
                s_target = late;
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogInfo(
                    "UITooltip access failed (" + ex.Message + "): tall item tooltips are not shrunk to fit");
                // must not throw here
                return false;
            }
        }

        [HarmonyTargetMethod]
        private static MethodBase Target() => s_target;

        [HarmonyPostfix]
        private static void Postfix()
        {
            if (s_failed || s_frame == Time.frameCount)
            {
                return;
            }
            s_frame = Time.frameCount;
            Calls++;
            try
            {
                object current = s_current.GetValue(null);
                if (current == null)
                {
                    return;
                }
                string topic = s_topic(current);
                bool ours = IsOurs(topic);
                if (!ours && !s_box)
                {
                    return; // not ours, and nothing of ours is open
                }
                GameObject root = s_tooltip();
                Note = "current [" + topic + "]" + (root ? " root ok" : " NO ROOT");
                if (!root || root.transform.childCount == 0)
                {
                    return;
                }
                if (ours && PassPointer)
                {
                    LetPointerThrough(root);
                }

                RectTransform rt = root.transform.GetChild(0) as RectTransform;
                if (!rt)
                {
                    return;
                }
                if (rt != s_box)
                {
                    Restore(); // a different pane than the one we shrank
                    if (!ours)
                    {
                        return;
                    }
                    s_box = rt;
                    s_base = rt.localScale;
                }
                else if (!ours)
                {
                    Restore();
                    return;
                }
                if (s_base.y <= 0f || Screen.height <= 0)
                {
                    return;
                }

                rt.GetWorldCorners(s_corners);
                float cur = rt.localScale.y / s_base.y;
                float full = (s_corners[1].y - s_corners[0].y) / cur;
                if (full < 1f)
                {
                    return; // not laid out yet
                }
                float want = Mathf.Min(1f, MaxShare * Screen.height / full);
                Note += string.Format(" full {0:0} now {1:0.###} want {2:0.###} scale {3:0.###} base {4:0.###}",
                    full, cur, want, rt.localScale.y, s_base.y);
                if (Mathf.Abs(want - cur) < 0.002f)
                {
                    return; // already fits, or fitted last time
                }
                rt.localScale = new Vector3(s_base.x * want, s_base.y * want, s_base.z);
                Utils.ClampUIToScreen(rt);
            }
            catch (Exception ex)
            { 
                s_failed = true;
                Jotunn.Logger.LogWarning("tooltip fit failed, switched off: " + ex.Message);
            }
        }

        /// <summary> Lets the pointer pass through the panel, so the world's own raycast behind it is not blocked. </summary>
        private static void LetPointerThrough(GameObject root)
        {
            CanvasGroup g = root.GetComponent<CanvasGroup>();
            if (!g)
            {
                g = root.AddComponent<CanvasGroup>();
            }
            if (g.blocksRaycasts)
            {
                g.blocksRaycasts = false;
            }
            if (g.interactable)
            {
                g.interactable = false;
            }
        }

        /// <summary>
        /// True when the topic holds our item token prefix, or the name of one of our items
        /// in the selected language.
        /// </summary>
        private static bool IsOurs(string topic)
        {
            if (string.IsNullOrEmpty(topic))
            {
                return false;
            }
            if (topic.IndexOf(OurTopic, StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            // Our items' names in the selected language, cached per language.
            Localization loc = Localization.instance;
            ObjectDB db = ObjectDB.instance;
            if (loc == null || db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return false;
            }
            string language = loc.GetSelectedLanguage();
            if (s_names.Count == 0 || s_namesLanguage != language)
            {
                s_names.Clear();
                s_namesLanguage = language;
                foreach (GameObject prefab in db.m_items)
                {
                    ItemDrop.ItemData.SharedData shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared == null || shared.m_name == null
                        || !shared.m_name.StartsWith(OurTopic, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // skip names left as an untranslated token
                    string translated = loc.Localize(shared.m_name);
                    if (!string.IsNullOrEmpty(translated) && !translated.StartsWith("$", StringComparison.Ordinal))
                    {
                        s_names.Add(translated);
                    }
                }
            }
            foreach (string name in s_names)
            {
                if (topic.IndexOf(name, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static readonly List<string> s_names = new List<string>();
        private static string s_namesLanguage;

        private static void Restore()
        {
            if (s_box)
            {
                s_box.localScale = s_base;
            }
            s_box = null;
        }
    }
}
