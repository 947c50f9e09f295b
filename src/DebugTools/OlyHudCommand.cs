using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Entities;
using OlympianArsenal.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.DebugTools
{
    // Console tools for the Olympian HUD. "oly_hud ui <x> <y>" prints every Graphic under that screen
    // point: its path, type, size and which assemblies' scripts own it, so when a part still looks like
    // the game's HUD and not this one there is a number behind it, not a guess. The others put a
    // controlled input in your hand:
    //   hurt <0-100>            health, as a percentage of your maximum
    //   tired <0-100>           stamina and eitr brought down to that percentage of the maximum
    //   lack stamina|eitr       the bar goes into its own empty flash
    //   screen <w> <h>|reset    changes the resolution to a window of that size (and puts it back)
    //   guiscale <n>|reset      changes the GUI scale
    //   padlabels 0|1           forces the right column to its gamepad icons and labels
    //   fakeplayers <n>         made-up players in the compass players menu
    //   pinfont <n>, labels <n> compass pin font and label mode
    //   gpleft <seconds>        shortens a running guardian power, so its bar can be watched
    //                           emptying without waiting the whole of it out
    //   pin ..., pins clear     test pins, one of each marker kind, not saved
    //   set <name> <value>      sets one switch of the HUD's config section in place
    internal class OlyHudCommand : ConsoleCommand
    {
        private static readonly List<Minimap.PinData> s_testPins = new List<Minimap.PinData>();
        private static int s_startMode = -1;
        private static int s_startWidth, s_startHeight;

        public override string Name => "oly_hud";
        public override bool IsCheat => true;
        public override string Help => "oly_hud ui <x> <y> [radius] | set <switch> <value> | pin <name> <bearing> <metres> [tomb|home|player] | pins clear | gpleft <secs> | fakeplayers <n>";

        public override void Run(string[] args, Terminal context)
        {
            // set the value on the config entry directly, found through the config file it belongs to.
            if (args.Length >= 3 && args[0] == "set")
            {
                string needle = string.Join(" ", args, 1, args.Length - 2).Trim('"').ToLowerInvariant();
                string value = args[args.Length - 1];
                foreach (KeyValuePair<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase> kv in HudSettings.Enabled.ConfigFile)
                {
                    if (kv.Key.Section != "03 Olympian HUD") continue;
                    if (!kv.Key.Key.ToLowerInvariant().Contains(needle)) continue;
                    kv.Value.SetSerializedValue(value);
                    context?.AddString("oly_hud: " + kv.Key.Key + " = " + kv.Value.GetSerializedValue());
                    return;
                }
                context?.AddString("oly_hud: no such switch: " + needle);
                return;
            }

            Player p = Player.m_localPlayer;

            // Built on the map's own object: a bearing from north, a distance, and whichever icon the
            // pin's type has.
            if (args.Length >= 4 && args[0] == "pin" && p && Minimap.instance
                && float.TryParse(args[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float pinBearing)
                && float.TryParse(args[3].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float pinRange))
            {
                // Compass bearing, not trig angle: clockwise from north, so 0 is north, 90 is east,
                // 180 is south. Vector3 itself is x+ east, z+ north, hence the swap.
                float rad = pinBearing * Mathf.Deg2Rad;
                Vector3 spot = p.transform.position + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * pinRange;
                string label = args[1] == "-" ? "" : args[1].Replace('_', ' ');
                Minimap.PinType type = args.Length >= 5 && args[4] == "tomb" ? Minimap.PinType.Death
                    : args.Length >= 5 && args[4] == "home" ? Minimap.PinType.Bed
                    : args.Length >= 5 && args[4] == "player" ? Minimap.PinType.Player
                    : Minimap.PinType.Icon3;
                s_testPins.Add(Minimap.instance.AddPin(spot, type, label, save: false, isChecked: false, ownerID: 0L, new Splatform.PlatformUserID()));
                context?.AddString($"oly_hud: pin '{label}' at {pinBearing:0} deg, {pinRange:0} m");
                return;
            }
            if (args.Length >= 2 && args[0] == "pins" && args[1] == "clear" && Minimap.instance)
            {
                foreach (Minimap.PinData pin in s_testPins) Minimap.instance.RemovePin(pin);
                context?.AddString($"oly_hud: removed {s_testPins.Count} test pins");
                s_testPins.Clear();
                return;
            }
            if (args.Length >= 2 && args[0] == "hurt" && p && float.TryParse(args[1], out float hp))
            {
                p.SetHealth(p.GetMaxHealth() * Mathf.Clamp01(hp / 100f));
                context?.AddString($"oly_hud: health {p.GetHealth():0} / {p.GetMaxHealth():0}");
                return;
            }
            if (args.Length >= 2 && args[0] == "tired" && p && float.TryParse(args[1], out float tired))
            {
                // uses up what is above the asked level, never below zero
                p.UseStamina(Mathf.Max(0f, p.GetStamina() - p.GetMaxStamina() * Mathf.Clamp01(tired / 100f)));
                if (p.GetMaxEitr() > 0f) p.UseEitr(Mathf.Max(0f, p.GetEitr() - p.GetMaxEitr() * Mathf.Clamp01(tired / 100f)));
                context?.AddString($"oly_hud: stamina {p.GetStamina():0}, eitr {p.GetEitr():0}");
                return;
            }
            if (args.Length >= 2 && args[0] == "lack" && Hud.instance)
            {
                if (args[1] == "eitr") Hud.instance.EitrBarEmptyFlash();
                else Hud.instance.StaminaBarEmptyFlash();
                context?.AddString("oly_hud: lacking " + args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "screen")
            {
                if (s_startMode < 0) { s_startMode = (int)Screen.fullScreenMode; s_startWidth = Screen.width; s_startHeight = Screen.height; }   // where to put it back
                if (args[1] == "reset") Screen.SetResolution(s_startWidth, s_startHeight, (FullScreenMode)s_startMode);
                else if (args.Length >= 3 && int.TryParse(args[1], out int w) && int.TryParse(args[2], out int h)) Screen.SetResolution(w, h, FullScreenMode.Windowed);
                context?.AddString($"oly_hud: screen {Screen.width} x {Screen.height} (asked {string.Join(" ", args, 1, args.Length - 1)})");
                return;
            }
            if (args.Length >= 2 && args[0] == "guiscale")
            {
                if (args[1] == "reset") GuiScaler.LoadGuiScale();
                else if (float.TryParse(args[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) GuiScaler.SetScale(v);
                context?.AddString("oly_hud: gui scale " + args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "padlabels")
            {
                HudRight.PadLabelsTest = args[1] == "1";
                context?.AddString("oly_hud: gamepad labels " + (HudRight.PadLabelsTest ? "on" : "off"));
                return;
            }
            if (args.Length >= 2 && args[0] == "fakeplayers" && int.TryParse(args[1], out int fake))
            {
                HudPlayers.FakePlayers = Mathf.Clamp(fake, 0, 20);
                context?.AddString($"oly_hud: {HudPlayers.FakePlayers} made-up players in the compass players menu");
                return;
            }
            if (args.Length >= 2 && args[0] == "pinfont" && int.TryParse(args[1], out int pf))
            {
                HudCompass.PinFont = pf;
                context?.AddString($"oly_hud: pin font {pf}");
                return;
            }
            if (args.Length >= 2 && args[0] == "labels" && int.TryParse(args[1], out int lb))
            {
                HudCompass.LabelMode = lb;
                context?.AddString($"oly_hud: labels mode {lb}");
                return;
            }
            if (args.Length >= 2 && args[0] == "gpleft" && p && float.TryParse(args[1], out float left))
            {
                // The running copy of the guardian power shown on the HUD: its time is cut by the given
                // number of seconds, so the bar can be watched emptying.
                p.GetGuardianPowerHUD(out StatusEffect se, out float _);
                StatusEffect run = se ? p.GetSEMan().GetStatusEffect(se.NameHash()) : null;
                if (!run || run.m_ttl <= 0f) { context?.AddString("oly_hud: the guardian power is not running"); return; }
                run.SetDuration(Mathf.Max(0f, run.m_ttl - left));
                context?.AddString($"oly_hud: {se.name} has {run.GetRemaningTime():0} s left");
                return;
            }

            if (args.Length < 3 || args[0] != "ui" || !float.TryParse(args[1], out float x) || !float.TryParse(args[2], out float y))
            {
                context?.AddString(Help);
                return;
            }
            float margin = args.Length > 3 && float.TryParse(args[3], out float m) ? m : 4f;
            Vector2 at = new Vector2(x, Screen.height - y);   // the mouse counts y from the bottom

            // Every Graphic whose rect holds the point, or comes within `margin` of it. FindObjectsOfType,
            // not a singleton: answers for the pause menu too.
            var sb = new StringBuilder();
            int n = 0;
            var seen = new HashSet<Transform>();
            foreach (Graphic g in UnityEngine.Object.FindObjectsOfType<Graphic>())
            {
                if (!g || !g.isActiveAndEnabled || g.color.a < 0.05f || g.canvasRenderer.GetAlpha() < 0.05f) continue;
                RectTransform rt = g.rectTransform;
                Canvas canvas = g.canvas;
                Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                bool hits = false;
                foreach (Vector2 o in new[] { Vector2.zero, new Vector2(margin, 0f), new Vector2(-margin, 0f), new Vector2(0f, margin), new Vector2(0f, -margin) })
                    hits |= RectTransformUtility.RectangleContainsScreenPoint(rt, at + o, cam);
                if (!hits || !seen.Add(rt)) continue;
                var scripts = new HashSet<string>();
                for (Transform t = rt.transform; t; t = t.parent)
                    foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>())
                        if (mb) scripts.Add(mb.GetType().Assembly.GetName().Name);
                sb.AppendLine($"{Path(rt)}  [{g.GetType().Name} {rt.rect.width:0}x{rt.rect.height:0}]  scripts from: {string.Join(", ", scripts)}");
                if (++n >= 40) break;
            }
            string text = n == 0 ? "oly_hud ui: nothing at that point" : sb.ToString();
            foreach (string line in text.Split('\n'))
            {
                if (line.Trim().Length > 0) context?.AddString(line.TrimEnd());
            }
            Jotunn.Logger.LogInfo($"oly_hud ui {x} {y}:\n{text}");
        }

        private static string Path(Transform t)
        {
            var parts = new List<string>();
            for (; t; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts);
        }
    }
}
