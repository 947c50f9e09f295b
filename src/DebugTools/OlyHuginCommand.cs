/*
 * Inspects and drives the mod's Hugin tutorial hints through the local player's private
 * shown-tutorials set, which is read with Harmony's Traverse. It works only on keys that begin
 * with "oly_hugin_": reset removes them, show hands an id to Hugin.Queue, and craft forces a
 * recipe through InventoryGui by filling its private craft fields, calling DoCrafting and clearing
 * the fields again. Every path except reset and show ends with one status line listing the
 * remaining keys in sorted order, the Hugin setting and the game's tutorial switch.
 */
using HarmonyLib;
using Jotunn.Entities;
using OlympianArsenal.Runtime;
using System.Linq;

namespace OlympianArsenal.DebugTools;

internal class OlyHuginCommand : ConsoleCommand
{
    public override string Name => "oly_hugin";

    public override string Help => "oly_hugin | craft <prefab> [up] | show <id> | reset  (Hugin test)";

    public override bool IsCheat => true;

    public override void Run(string[] args, Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            context?.AddString("oly_hugin: no player");
            return;
        }
        // If the field is missing or holds null, shown stays null: reset then does nothing and
        // falls through, and the status line reports "no keys".
        var shown = Traverse.Create(player).Field("m_shownTutorials").GetValue<System.Collections.Generic.HashSet<string>>();
        string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (sub == "reset" && shown != null)
        {
            // RemoveWhere returns how many keys it dropped, so a second reset reports 0.
            int n = shown.RemoveWhere(s => s.StartsWith("oly_hugin_"));
            context?.AddString("oly_hugin: forgot " + n + " keys");
            return;
        }
        if (sub == "show" && args.Length > 1)
        {
            Hugin.Queue(args[1]);
            context?.AddString("oly_hugin: queued " + args[1]);
            return;
        }
        // This branch does not return, so a craft also prints the status line after its own line.
        if (sub == "craft" && args.Length > 1)
        {
            // force-craft the named recipe through the game's own crafting path
            Recipe recipe = ObjectDB.instance?.m_recipes.FirstOrDefault(r =>
                r && r.m_item && r.m_item.gameObject.name == args[1]);
            InventoryGui inv = InventoryGui.instance;
            if (!inv || !recipe)
            {
                context?.AddString("oly_hugin: no inventory or no recipe for " + args[1]);
                return;
            }
            var gui = Traverse.Create(inv);
            gui.Field("m_craftRecipe").SetValue(recipe);
            // With "up" as the third argument, the bag item with the recipe's output name and the
            // lowest quality becomes the upgrade target; with items at quality 1 and 3, the
            // quality 1 one is chosen. Without "up", or with no match, the value is null and
            // DoCrafting runs with no upgrade item.
            ItemDrop.ItemData up = (args.Length > 2 && args[2] == "up")
                ? player.GetInventory().GetAllItems()
                    .Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name)
                    .OrderBy(i => i.m_quality).FirstOrDefault()
                : null;
            gui.Field("m_craftUpgradeItem").SetValue(up);
            gui.Method("DoCrafting", player).GetValue();
            // Both fields are set back to null after the call, so the GUI does not keep the forced
            // recipe or upgrade item.
            gui.Field("m_craftRecipe").SetValue(null);
            gui.Field("m_craftUpgradeItem").SetValue(null);
            context?.AddString("oly_hugin: crafted " + args[1]
                + " (bag now has "
                + player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name) + ")");
        }
        var keys = shown == null ? new System.Collections.Generic.List<string>()
            : shown.Where(s => s.StartsWith("oly_hugin_")).OrderBy(s => s).ToList();
        context?.AddString("oly_hugin: " + (keys.Count > 0 ? string.Join(", ", keys) : "no keys")
            + "; Hugin " + (Hugin.On != null && Hugin.On.Value ? "on" : "off")
            + ", tutorials " + (Raven.m_tutorialsEnabled ? "on" : "off"));
    }
}
