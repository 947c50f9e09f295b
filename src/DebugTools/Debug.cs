#if DEBUG
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace OlympianArsenal.DebugTools
{
    /// <summary>
    /// The Power of Thor tester. oly_thor shows everything; oly_thor fill [n] (100), empty, start,
    /// stop, blast (the storm, without the meter), cloud [sphere] [soft] (tunes the cloud).
    /// </summary>
    internal class OlyThorCommand : ConsoleCommand
    {
        public override string Name => "oly_thor";
        public override string Help => "oly_thor | fill [n] | empty | start | stop | blast | cloud [sphere] [soft]  (Power of Thor test)";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (!player) { context?.AddString("oly_thor: no player"); return; }

            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (verb)
            {
                case "fill":
                    float bar = 100f;
                    if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedThor)) bar = parsedThor;
                    ThorMeter.SetBar(bar);
                    break;
                case "empty":
                    ThorMeter.SetBar(0f);
                    break;
                case "start":
                    if (!ThorMeter.TryStart(player, free: false))
                        context?.AddString("oly_thor: can't start (full set worn? enough points? 2 s guard?)");
                    break;
                case "stop":
                    if (ThorMeter.Active) ThorMeter.Stop(player, manual: false);
                    break;
                case "cloud":
                    float? radius = null;
                    float? soft = null;
                    if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) radius = r;
                    if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) soft = s;
                    context?.AddString("oly_thor cloud: " + ThorCloud.Tune(radius, soft));
                    return;
                case "blast":
                    ThorStorm.Blast(player, ThorMeter.SetLevel);
                    break;
            }

            int barNow, levelNow;
            bool burning;
            ThorMeter.Decode(ThorMeter.Read(player.GetComponent<ZNetView>()), out barNow, out burning, out levelNow);
            ThorStorm.Weather(player, out bool rain, out bool storming);
            context?.AddString($"oly_thor: bar {ThorMeter.Bar:0.#} / 100, wearing the set {ThorMeter.WearingSet} (on {ThorMeter.Wearing}), " +
                               $"set level {ThorMeter.SetLevel}, Power of Thor {(ThorMeter.Active ? $"ON (level {ThorMeter.ActiveLevel})" : "off")}; " +
                               $"ZDO: bar {barNow}, burning {burning}, level {levelNow}; carry {player.GetMaxCarryWeight():0}; " +
                               $"weather {(EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment()?.m_name : "?")}: out in rain {rain}, " +
                               $"thunderstorm {storming}; stamina regen x{StaminaRegen(player):0.00}");
        }

        private static float StaminaRegen(Player p)
        {
            float option = 1f;
            p.GetSEMan()?.ModifyStaminaRegen(ref option);
            return option;
        }
    }

    /// <summary>
    /// The Spartan Rage tester. oly_rage shows everything; oly_rage fill [n] (100), empty, start,
    /// stop, roar. Pointed at the local player.
    /// </summary>
    internal class OlyRageCommand : ConsoleCommand
    {
        public override string Name => "oly_rage";
        public override string Help => "oly_rage | fill [n] | empty | start | stop | roar  (Spartan Rage test)";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (!player) { context?.AddString("oly_rage: no player"); return; }

            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (verb)
            {
                case "fill":
                    float bar = 100f;
                    if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedRage)) bar = parsedRage;
                    RageMeter.SetBar(bar);
                    break;
                case "empty":
                    RageMeter.SetBar(0f);
                    break;
                case "start":
                    if (!RageMeter.TryStart(player, free: false))
                        context?.AddString("oly_rage: can't start (full set worn? enough points? 2 s guard?)");
                    break;
                case "stop":
                    if (RageMeter.Active) RageMeter.Stop(player, manual: false);
                    break;
                case "roar":
                    float radius = RageSettings.RoarRadius(RageMeter.SetLevel);
                    RageRoar.Roar(player, radius > 0 ? radius : 6f);
                    break;
            }

            int barNow, levelNow;
            bool burning;
            RageMeter.Decode(RageMeter.Read(player.GetComponent<ZNetView>()), out barNow, out burning, out levelNow);
            context?.AddString($"oly_rage: bar {RageMeter.Bar:0.#} / 100, wearing the set {RageMeter.Wearing}, set level " +
                               $"{RageMeter.SetLevel}, Rage {(RageMeter.Active ? $"ON (level {RageMeter.ActiveLevel})" : "off")}; " +
                               $"ZDO: bar {barNow}, burning {burning}, level {levelNow}");
        }
    }

    /// <summary>
    /// The wall-stand tuner: which prefab a target is, and how it sits on its stands.
    /// oly_stand &lt;olympus|chaos|leviathan|mjolnir|draupnir|talon|shield|huldra&gt;
    ///   show | v|h pos x y z | v|h rot x y z | v|h scale s | reset
    /// The pose is computed live, so "show" after a change reads it back.
    /// </summary>
    internal class OlyStandCommand : ConsoleCommand
    {
        public override string Name => "oly_stand";
        public override string Help => "oly_stand <olympus|chaos|leviathan|mjolnir|draupnir|talon|shield|huldra> show | v|h pos x y z | rot x y z | scale s | reset";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            try
            {
                if (args.Length > 0 && args[0] == "put") { Put(args, context); return; }
                if (args.Length > 0 && args[0] == "place") { Place(args, context); return; }
                if (args.Length > 0 && args[0] == "clear") { Clear(context); return; }

                if (args.Length < 2 || !WallStands.Targets.TryGetValue(args[0], out string prefab))
                { context?.AddString($"oly_stand: {Help}"); return; }

                if (args[1].Equals("show", StringComparison.OrdinalIgnoreCase))
                {
                    Say(context, $"oly_stand {args[0]} ({prefab}):");
                    foreach (string line in WallStands.Describe(prefab)) Say(context, line);
                    return;
                }
                if (args.Length < 3) { context?.AddString($"oly_stand: {Help}"); return; }

                ItemStand.Orientation orientation = args[1].StartsWith("h", StringComparison.OrdinalIgnoreCase)
                    ? ItemStand.Orientation.Horizontal : ItemStand.Orientation.Vertical;
                Vector3? pos = null, rot = null;
                float? scale = null;
                bool reset = false;
                switch (args[2].ToLowerInvariant())
                {
                    case "pos": pos = V(args, 3); break;
                    case "rot": rot = V(args, 3); break;
                    case "scale": scale = F(args[3]); break;
                    case "reset": reset = true; break;
                    default: context?.AddString($"oly_stand: {Help}"); return;
                }
                WallStands.Pose live = WallStands.Tune(prefab, orientation, pos, rot, scale, reset);
                Say(context, $"oly_stand {args[0]} {live}");
            }
            catch (Exception e)
            {
                context?.AddString($"oly_stand: {e.Message}");
            }
        }

        /// <summary>
        /// oly_stand put &lt;item&gt; [level]: hand that weapon straight to the nearest empty
        /// item stand within 6 m, bypassing the drag so a hall can be filled by console.
        /// </summary>
        private static void Put(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
            if (args.Length < 2 || !WallStands.Targets.TryGetValue(args[1], out string prefab))
                throw new ArgumentException("put <item> [level]");
            int level = args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 4;
            ItemStand stand = Nearest(player, s => !s.HaveAttachment())
                              ?? throw new InvalidOperationException("no empty item stand within 6 m");
            Inventory inventory = player.GetInventory();
            string itemName = WallStands.Shared(prefab)?.m_name;
            ItemDrop.ItemData source = null;
            foreach (ItemDrop.ItemData data in inventory.GetAllItems())       // one we already have at this level
                if (data.m_shared.m_name == itemName && data.m_quality == level && !data.m_equipped)
                { source = data; break; }
            if (source == null) source = inventory.AddItem(prefab, 1, level, 0, player.GetPlayerID(), player.GetPlayerName());
            if (source == null) throw new InvalidOperationException("the bag is full");
            bool ok = stand.UseItem(player, source);
            Say(context, $"oly_stand put {args[1]} level {level} on {stand.name} at {stand.transform.position}{(ok ? "" : " (refused)")}");
        }

        /// <summary>
        /// oly_stand place &lt;piece&gt; &lt;dist&gt; &lt;up&gt; [turn]: instantiate a prefab
        /// directly in front of the player, facing them, bypassing the hammer's placement.
        /// </summary>
        private static void Place(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
            if (args.Length < 4) throw new ArgumentException("place <piece> <dist> <up> [turn]");
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]) ?? throw new ArgumentException($"no prefab {args[1]}");
            float dist = F(args[2]), up = F(args[3]), turn = args.Length > 4 ? F(args[4]) : 0f;
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            Vector3 where = player.transform.position + forward * dist + Vector3.up * up;
            Quaternion rot = Quaternion.LookRotation(-forward) * Quaternion.Euler(0f, turn, 0f);
            UnityEngine.Object.Instantiate(prefab, where, rot);
            Say(context, $"oly_stand place {args[1]} at {where} yaw {rot.eulerAngles.y:0}");
        }

        /// <summary>
        /// oly_stand clear: remove whatever is on the nearest filled item stand within 6 m,
        /// so a test weapon can be swapped without reaching for it.
        /// </summary>
        private static void Clear(Terminal context)
        {
            ItemStand stand = Nearest(Player.m_localPlayer ?? throw new InvalidOperationException("no player"),
                                      s => s.HaveAttachment())
                              ?? throw new InvalidOperationException("no filled item stand within 6 m");
            stand.DestroyAttachment();
            Say(context, "oly_stand clear: " + stand.name);
        }

        private static ItemStand Nearest(Player p, Func<ItemStand, bool> ok)
        {
            ItemStand best = null;
            float bestDist = 6f;
            foreach (ItemStand s in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            {
                if (!s || !ok(s)) continue;
                float d = Vector3.Distance(s.transform.position, p.transform.position);
                if (d < bestDist) { bestDist = d; best = s; }
            }
            return best;
        }

        private static void Say(Terminal context, string line)
        {
            context?.AddString(line);
            Jotunn.Logger.LogInfo(line);
        }

        private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
    }

    /// <summary>
    /// The Hugin tester:
    ///   oly_hugin            current state: ticked keys, whether Hugin and tutorials are on
    ///   oly_hugin show &lt;id&gt;   fire one popup now (“oly_hugin show olympus_hammer”)
    ///   oly_hugin reset      forget the ticked keys, so they speak again
    ///   oly_hugin craft &lt;prefab&gt; [up]   craft one (“up” uses the lowest-level copy in the bag
    ///   as the item to upgrade)
    /// </summary>
    internal class OlyHuginCommand : ConsoleCommand
    {
        public override string Name => "oly_hugin";
        public override string Help => "oly_hugin | craft <prefab> [up] | show <id> | reset  (Hugin test)";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (!player) { context?.AddString("oly_hugin: no player"); return; }

            HashSet<string> shown = Traverse.Create(player).Field("m_shownTutorials").GetValue<HashSet<string>>();
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            if (verb == "reset" && shown != null)
            {
                int removed = shown.RemoveWhere(s => s.StartsWith("oly_hugin_"));
                context?.AddString($"oly_hugin: forgot {removed} keys");
                return;
            }
            else if (verb == "show" && args.Length > 1)
            {
                Hugin.Queue(args[1]);
                context?.AddString("oly_hugin: queued " + args[1]);
                return;
            }
            else if (verb == "craft" && args.Length > 1)
            {
                InventoryGui inventoryGui = InventoryGui.instance;
                ObjectDB objectDB = ObjectDB.instance;
                Recipe recipe = objectDB?.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.gameObject.name == args[1]);
                if (!inventoryGui || !recipe) { context?.AddString("oly_hugin: no inventory or no recipe for " + args[1]); return; }

                Traverse ig = Traverse.Create(inventoryGui);
                ig.Field("m_craftRecipe").SetValue(recipe);
                ItemDrop.ItemData ingredient = args.Length > 2 && args[2] == "up"
                    ? player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name).OrderBy(i => i.m_quality).FirstOrDefault()
                    : null;
                ig.Field("m_craftUpgradeItem").SetValue(ingredient);
                ig.Method("DoCrafting", new object[] { player }).GetValue();
                ig.Field("m_craftRecipe").SetValue(null);
                ig.Field("m_craftUpgradeItem").SetValue(null);
                context?.AddString($"oly_hugin: crafted {args[1]} (bag now has {player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name)})");
            }

            List<string> huginKeys = shown == null ? new List<string>()
                : shown.Where(s => s.StartsWith("oly_hugin_")).OrderBy(s => s).ToList();
            context?.AddString("oly_hugin: " + (huginKeys.Count > 0 ? string.Join(", ", huginKeys) : "no keys")
                + "; Hugin " + (Hugin.On != null && Hugin.On.Value ? "on" : "off")
                + ", tutorials " + (Raven.m_tutorialsEnabled ? "on" : "off"));
        }
    }

    /// <summary>
    /// oly_tip diagnoses the tooltip flicker on a moving mouse. Hides and hover starts are
    /// counted, and the tooltip's box is compared with the mouse and what lies under it.
    /// oly_tip on|off toggles the pass-through, oly_tip dump writes every OLY_ item's tooltip.
    /// </summary>
    internal class OlyTipCommand : ConsoleCommand
    {
        public override string Name => "oly_tip";
        public override string Help => "oly_tip | on | off  (tooltip flicker test: hides counted, what's under the mouse)";
        public override bool IsCheat => true;

        private static int s_hides, s_starts;
        private static bool s_added;

        [HarmonyPatch(typeof(UITooltip), "HideTooltip")]
        private static class HidePatch
        {
            private static void Prepare()
            {
                if (s_added) return;
                s_added = true;
                CommandManager.Instance.AddConsoleCommand(new OlyTipCommand());
            }
            private static void Prefix() => s_hides++;
        }

        [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
        private static class StartPatch
        {
            private static void Prefix() => s_starts++;
        }

        public override void Run(string[] args, Terminal context)
        {
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (verb == "dump") { context?.AddString("oly_tip: " + Dump()); return; }
            if (verb == "on") TooltipFit.PassPointer = true;
            else if (verb == "off") TooltipFit.PassPointer = false;

            Vector3 pointer = ZInput.pointerPosition;
            string under = "-";
            if (EventSystem.current != null)
            {
                var hits = new List<RaycastResult>();
                EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = pointer }, hits);
                var paths = new List<string>();
                for (int i = 0; i < hits.Count && i < 3; i++) paths.Add(Path(hits[i].gameObject.transform));
                if (paths.Count > 0) under = string.Join(" | ", paths);
            }

            GameObject live = Traverse.Create(typeof(UITooltip)).Field("m_tooltip").GetValue<GameObject>();
            string box = "none";
            if (live && live.transform.childCount > 0 && live.transform.GetChild(0) is RectTransform t)
            {
                var corners = new Vector3[4];
                t.GetWorldCorners(corners);
                box = $"{(live.activeSelf ? "shown" : "waiting")} x {corners[0].x:0}-{corners[2].x:0} y {corners[0].y:0}-{corners[2].y:0}"
                      + (pointer.x >= corners[0].x && pointer.x <= corners[2].x && pointer.y >= corners[0].y && pointer.y <= corners[2].y
                         ? " (OVER the mouse)" : "");
            }

            context?.AddString($"oly_tip: pass-through {(TooltipFit.PassPointer ? "ON" : "off")}; since last: {s_hides} hides, "
                + $"{s_starts} hover starts; mouse {pointer.x:0},{pointer.y:0} (screen {Screen.width}x{Screen.height}); "
                + "tooltip " + box + "; under the mouse: " + under);

            var patchInfo = Harmony.GetPatchInfo((System.Reflection.MethodBase)AccessTools.Method(typeof(UITooltip), "LateUpdate"));
            string owners = patchInfo == null ? "not patched" : string.Join(",", patchInfo.Owners);
            var shown = Traverse.Create(typeof(UITooltip)).Field("m_current").GetValue<UITooltip>();
            string shownPath = shown ? $"[{shown.m_topic}] on " + Path(shown.transform) : "none";
            context?.AddString($"oly_tip: fit ran {TooltipFit.Calls}x; LateUpdate patched by {owners}; shown: {shownPath}; "
                + "fit saw: " + TooltipFit.Note);
            TooltipFit.Calls = 0; s_hides = 0; s_starts = 0;
        }

        /// <summary>
        /// Writes the tooltip of every OLY_ item at every quality, with its line count, to
        /// olympus-dumps/tooltips.txt under the BepInEx folder.
        /// </summary>
        private static string Dump()
        {
            var sb = new StringBuilder();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                if (!drop || !go.name.StartsWith("OLY_")) continue;
                ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                for (int q = 1; q <= Mathf.Max(1, sh.m_maxQuality); q++)
                {
                    ItemDrop.ItemData clone = drop.m_itemData.Clone();
                    clone.m_quality = q;
                    clone.m_dropPrefab = go;
                    string tip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(clone, q, false, Game.m_worldLevel, -1, false));
                    sb.Append("=== ").Append(go.name).Append(" L").Append(q).Append(" (").Append(tip.Split('\n').Length)
                      .Append(" lines)\n").Append(tip).Append("\n\n");
                }
            }
            string dir = System.IO.Path.Combine(Paths.BepInExRootPath, "olympus-dumps");
            Directory.CreateDirectory(dir);
            string file = System.IO.Path.Combine(dir, "tooltips.txt");
            File.WriteAllText(file, sb.ToString());
            return "wrote " + file;
        }

        private static string Path(Transform t)
        {
            string p = t.name;
            for (int i = 0; i < 2 && t.parent; i++) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }
    }
}
#endif
