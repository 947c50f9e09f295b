using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    // A band across the bottom of the compass for the nearest living boss that Valheim's enemy readout
    // (EnemyHud.m_huds) is tracking.  It scales with the compass and lists Valheim's own readouts for
    // those bosses as the ones it replaces.
    internal sealed class HudBoss : HudPart
    {
        public override string Name => "boss bar";
        public override bool Wanted => HudSettings.Compass == null || HudSettings.Compass.Value;

        private const float W = 624f;
        private const float H = 35.2f;
        private const float Pad = 24f;                    // margin the frame art leaves inside its frame

        private UnityEngine.UI.Image m_recent, m_fill;
        private TMPro.TextMeshProUGUI m_name, m_hp;

        public override void Build(RectTransform parent, Hud hud)
        {
            m_shown = null;
            Root = HudUi.Block("OLY_HudBoss", parent, new Vector2(0.5f, 1f));

            // The same strap the compass rides; just longer.
            HudUi.Centred(Root, "Frame", HudArt.Sprite("c_strap"), 0f, BarY, W, H).preserveAspect = false;
            // The recent stretch first, so the bright bar we keep draws over its own ghost.
            float track = W - Pad * 2f;
            m_recent = Fill("Recent", "b_recent", track);
            m_fill = Fill("Fill", "b_fill", track);

            // The name sits above the bar.
            m_name = HudUi.Text(Root, "Name", HudArt.Norse, NameSize, Red,
                0f, NameY, 700f, 48f, TextAlignmentOptions.Center, 0.22f);
            // Numbers on the bar itself.
            m_hp = HudUi.Text(Root, "Health", HudArt.Averia, 19f, Txt,
                0f, BarY, 200f, Pad, TextAlignmentOptions.Center, 0.28f);
        }

        private UnityEngine.UI.Image Fill(string name, string sprite, float w)
        {
            var im = HudUi.Centred(Root, name, HudArt.Sprite(sprite), 0f, BarY, w, FillH);
            im.preserveAspect = false;
            im.type = UnityEngine.UI.Image.Type.Filled;
            im.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            im.fillOrigin = 0;
            return im;
        }

        public override bool Covered(Player p)
        {
            // Hidden behind the big map and the inventory.
            return OlyHud.BigMap || InventoryGui.IsVisible();
        }

        public override bool Tick(Player p, Hud hud, float dt)
        {
            var target = Find(p);
            if (!target) return false;

            // The boss bar keeps pace with the compass's drawn scale.
            float s = HudCompass.Drawn / 1.15f;
            if (UnityEngine.Mathf.Abs(Root.localScale.x - s) > 0.0005f) Root.localScale = new Vector3(s, s, 1f);

            if (target != m_shown)
            {
                m_shown = target;
                m_slow = -1f;     // a body we have not seen: the ghost begins where the bar does
                string who = Localization.instance != null ? Localization.instance.Localize(target.GetHoverName()) : target.GetHoverName();
                m_name.text = who;
            }
            float max = target.GetMaxHealth(), health = target.GetHealth();
            float now = max > 0.01f ? UnityEngine.Mathf.Clamp01(health / max) : 0f;
            // The ghost rises with the bar at once, and drains after it only after a short hold, so you
            // see what you took and not just what this frame did.
            if (m_slow <= now) { m_slow = now; m_hold = 0f; }
            else if (m_slow > now)
            {
                m_hold += dt;
                if (m_hold > 0.5f) m_slow = UnityEngine.Mathf.MoveTowards(m_slow,
                    now, dt * UnityEngine.Mathf.Max(0.12f, (m_slow - now) * 2.5f));
            }
            m_fill.fillAmount = now;
            m_recent.fillAmount = m_slow;
            string hp = UnityEngine.Mathf.CeilToInt(health) + " / " + UnityEngine.Mathf.CeilToInt(max);
            if (m_hp.text != hp) m_hp.text = hp;
            return true;
        }

        // EnemyHud's own readouts for the bosses found in the last search.
        public override void Replaces(Hud hud, List<Transform> list)
        {
            foreach (var t in m_theirs) list.Add(t);
        }

        // The nearest living boss in EnemyHud's list; collects Valheim's readouts for bosses on the way.
        private Character Find(Player p)
        {
            m_theirs.Clear();
            var enemyHud = EnemyHud.instance;
            if (!enemyHud || HudsField == null) return null;
            var huds = HudsField.GetValue(enemyHud) as IDictionary;
            if (huds == null) return null;

            Character best = null;
            float bestDist = float.MaxValue;
            foreach (DictionaryEntry entry in huds)
            {
                var c = entry.Key as Character;
                if (!c || !c.IsBoss() || c.IsDead() || entry.Value == null) continue;

                if (s_guiField == null) s_guiField = AccessTools.Field(entry.Value.GetType(), "m_gui");
                var gui = s_guiField?.GetValue(entry.Value) as GameObject;
                if (gui) m_theirs.Add(gui.transform);

                float dist = (c.transform.position - p.transform.position).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = c;
                }
            }
            return best;
        }

        private float m_slow = -1f;
        private Character m_shown;
        private float m_hold;

        private static readonly FieldInfo HudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static FieldInfo s_guiField;             // EnemyHud.HudData.m_gui, when asked after
        private readonly List<Transform> m_theirs = new List<Transform>();

        private const float BarY = -198.5f;
        private const float FillH = 16f;
        private const float NameSize = 41f;
        private const float NameY = -162.0f;

        private static readonly Color Red = HudUi.Rgb(232, 072, 052, 1f);
        private static readonly Color Txt = HudUi.Rgb(236, 232, 222, 1f);
    }
}
