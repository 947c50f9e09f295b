using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Lines an item's tooltip is built from: the lines shown at the current quality, and the
    /// names unlocked later, binned by the quality that unlocks them. Colours and visible length
    /// are here once.
    /// </summary>
    internal sealed class TipLines
    {
        /// <summary> One colour for every number, command and weapon name in a tooltip (#8fd0ff). </summary>
        internal const string ValueColor = "#8fd0ff";
        private const string Grey = "#9a9a9a";

        public readonly int Q;

        /// <summary> The number of characters one row of the pane holds. </summary>
        public const int Width = 34;

        private readonly List<string> m_now = new List<string>();
        private readonly SortedDictionary<int, List<string>> m_later = new SortedDictionary<int, List<string>>();
        private readonly Dictionary<int, string> m_where = new Dictionary<int, string>();

        public TipLines(int quality)
        {
            Q = Quality.Clamp(quality);
        }

        public void Add(string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                m_now.Add(line);
            }
        }

        public void Later(int level, string name)
        {
            if (level <= Q || string.IsNullOrEmpty(name))
            {
                return;
            }
            if (!m_later.TryGetValue(level, out List<string> list))
            {
                m_later[level] = list = new List<string>();
            }
            if (!list.Contains(name))
            {
                list.Add(name);
            }
        }

        /// <summary> Where this unlock is found, kept for the level it unlocks at. </summary>
        public void Where(int level, string where)
        {
            if (level > Q && !string.IsNullOrEmpty(where))
            {
                m_where[level] = where;
            }
        }

        /// <summary>
        /// One unlock, if switched on: a line when already reached at this quality,
        /// otherwise an entry under the level it unlocks at.
        /// </summary>
        public void Unlock(Unlock u, string nowLine, string laterToken)
        {
            if (u?.On == null || u.Level == null || !u.On.Value)
            {
                return;
            }
            if (u.At(Q))
            {
                Add(nowLine);
            }
            else
            {
                Later(u.Level.Value, T(laterToken));
            }
        }

        /// <summary> Names unlocked at one level, in the order they were registered. </summary>
        internal List<string> LaterAt(int level) =>
            m_later.TryGetValue(level, out List<string> list) ? new List<string>(list) : new List<string>();

        /// <summary> The lines reached at this quality, in order, one per row. </summary>
        internal string Build()
        {
            StringBuilder b = new StringBuilder();
            foreach (string line in m_now)
            {
                b.Append(line).Append('\n');
            }
            return b.ToString().TrimEnd('\n');
        }

        /// <summary> A value, a count, a command or a weapon's name: one colour for all of it. </summary>
        public static string V(string value) => "<color=" + ValueColor + ">" + value + "</color>";
        public static string V(float value, string format = "0.#") =>
            V(value.ToString(format, CultureInfo.InvariantCulture));

        /// <summary> A language line with its placeholders counted from zero, each filled value in the one colour. </summary>
        public static string F(string token, params string[] values)
        {
            string s = T(token);
            for (int i = 0; i < values.Length; i++)
            {
                s = s.Replace("{" + i + "}", V(values[i]));
            }
            return s;
        }

        /// <summary> A key's name for a line, with the mouse buttons named for a mouse button. </summary>
        public static string Key(KeyCode k)
        {
            if (k == KeyCode.None)
            {
                return "";
            }
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
            {
                return "Mouse-" + ((int)k - ((int)KeyCode.Mouse0 - 1));
            }
            return SpecialKeys.KeyLabel(k);
        }

        /// <summary> How wide a line is on the pane: <c>&lt;color&gt;</c> tags do not count, since nothing draws them. </summary>
        public static int Visible(string s)
        {
            int n = 0;
            bool tag = false;
            foreach (char c in s ?? "")
            {
                if (c == '<')
                {
                    tag = true;
                }
                else if (c == '>')
                {
                    tag = false;
                }
                else if (!tag)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary> A language token, translated by its key. </summary>
        public static string T(string token) => LocalizationManager.Instance.TryTranslate(token);

        /// <summary>
        /// English for the pieces the specialisation lines are put together from.
        /// </summary> 
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>()
        {
            ["oly_tip_level"] =  "Level {0}",
            ["oly_tip_powers"] = "Powers",
            ["oly_tip_pick_mines"] = "Mines {0}",
            ["oly_tip_pick_mines_later"] = "mines {0}",
            ["oly_tip_pick_sense"] = "Silver sense {0} m",
            ["oly_tip_pick_sense_later"] = "silver sense",
            ["oly_tip_pick_tier0"] = "copper and tin",
            ["oly_tip_pick_tier2"] = "up to silver, obsidian",
            ["oly_tip_pick_tier3"] = "all ore, flametal",
        };
    }
}
