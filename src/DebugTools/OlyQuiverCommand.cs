/*
 * Tests the worn rune quiver's storage box and its arrow display. fill rewrites the box's loose
 * arrows on row 0, one column per argument, and lock stores or clears a slot's arrow name and then
 * calls SaveMeta. arrows sets QuiverArrows.Total and Tint and increments Version, and open toggles
 * QuiverWindow. With no known subcommand it builds one status line covering each slot and its
 * lock, three weights, the ammo item, the Bows skill, the status effect and the length of the
 * saved custom data, and writes it to both console and log.
 */
using Jotunn.Entities;
using OlympianArsenal.Runtime;
using System.Text;
using UnityEngine;

namespace OlympianArsenal.DebugTools;

internal class OlyQuiverCommand : ConsoleCommand
{
    public override string Name => "oly_quiver";

    public override string Help =>
        "oly_quiver | open | arrows <total> [plain]"
        + " | fill <arrow[:count] | -> ... | lock <slot> <arrow | ->  (Runic Quiver test)";

    public override bool IsCheat => true;

    public override void Run(string[] args, Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            context?.AddString("oly_quiver: no player");
            return;
        }
        // Subcommand names here are matched case-sensitively, so "Open" falls through to the
        // status line.
        if (args.Length > 0 && args[0] == "open")
        {
            QuiverWindow.Toggle();
            context?.AddString("oly_quiver: window "
                + (QuiverWindow.IsOpen ? "open" : "closed"));
            return;
        }
        // `fill <arrow[:count] | -> ...`: loose arrows of the worn quiver
        if (args.Length > 1 && args[0] == "fill")
        {
            ItemDrop.ItemData q = QuiverEquip.Worn(player);
            QuiverStore.Box box = q == null ? null : QuiverStore.Get(q);
            if (box == null || box.ReadOnly)
            {
                context?.AddString("oly_quiver: no quiver worn (or read-only)");
                return;
            }
            // The box is emptied first, so the arguments describe the whole result and any column
            // not given ends up empty.
            box.Inv.RemoveAll();
            // Argument i lands in column i-1, and arguments past the box width are ignored. With
            // width 3, "fill A - B C" puts A in column 0, leaves column 1 empty, puts B in column
            // 2 and drops C.
            for (int i = 1; i < args.Length && i <= box.Width; i++)
                if (args[i] != "-")
                {
                    string[] parts = args[i].Split(':');
                    GameObject prefab = ObjectDB.instance
                        ? ObjectDB.instance.GetItemPrefab(parts[0]) : null;
                    ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (!item || !QuiverStore.IsArrow(item.m_itemData))
                    {
                        context?.AddString("oly_quiver: " + parts[0] + " is not an arrow");
                        continue;
                    }
                    int cap = item.m_itemData.m_shared.m_maxStackSize;
                    // The count is clamped to the prefab's stack size. With a maximum of 100,
                    // ":500" gives 100 and ":0" gives 1, and a missing or unreadable count gives a
                    // full stack of 100.
                    int count = parts.Length > 1 && int.TryParse(parts[1], out int c)
                        ? Mathf.Clamp(c, 1, cap) : cap;
                    // Each stack gets its own ItemData with its count and drop prefab. The status
                    // listing reads m_dropPrefab.name from every filled slot.
                    ItemDrop.ItemData o = item.m_itemData.Clone();
                    o.m_stack = count;
                    o.m_dropPrefab = prefab;
                    box.Inv.AddItem(o, new Vector2i(i - 1, 0));
                }
            context?.AddString("oly_quiver: filled | " + QuiverArrows.Summary(player));
            return;
        }
        // `lock <slot> <arrow | ->`: pin a slot of the worn quiver to an arrow
        if (args.Length > 2 && args[0] == "lock")
        {
            ItemDrop.ItemData q = QuiverEquip.Worn(player);
            QuiverStore.Box box = q == null ? null : QuiverStore.Get(q);
            // The slot must be a number from 0 to Width-1, so a width-4 quiver accepts 0 through
            // 3.
            if (box == null || box.ReadOnly || !int.TryParse(args[1], out int s)
                || s < 0 || s >= box.Width)
            {
                context?.AddString("oly_quiver: no quiver worn, or no such slot");
                return;
            }
            // "-" clears the lock. Any other text is stored as given and is not checked against
            // the arrow prefabs.
            box.Locks[s] = args[2] == "-" ? null : args[2];
            box.SaveMeta();
            context?.AddString("oly_quiver: slot " + s + (box.Locks[s] != null
                ? " locked to " + box.Locks[s] : " unlocked"));
            return;
        }
        // `arrows <total> [plain]`: how many arrows a full quiver shows
        // (1..64), and whether the feathers are tinted per arrow type.
        if (args.Length > 0 && args[0] == "arrows")
        {
            if (args.Length > 1 && int.TryParse(args[1], out int total))
            {
                // The total is clamped to 1..64: 100 becomes 64 and 0 becomes 1. A missing or
                // unreadable total leaves the previous value in place.
                QuiverArrows.Total = Mathf.Clamp(total, 1, 64);
            }
            // Tint is turned off only when the third argument is exactly "plain", so a plain
            // "arrows 20" turns tinting back on.
            QuiverArrows.Tint = args.Length <= 2 || args[2] != "plain";
            QuiverArrows.Version++;
            context?.AddString($"oly_quiver: a full quiver shows {QuiverArrows.Total}"
                + $" arrows, {(QuiverArrows.Tint ? "feathers tinted per type" : "the game's own feathers")}"
                + " | " + QuiverArrows.Summary(player));
            return;
        }
        ItemDrop.ItemData worn = QuiverEquip.Worn(player);
        var sb = new StringBuilder("oly_quiver: ");
        if (worn == null)
        {
            sb.Append("none worn");
        }
        else
        {
            QuiverStore.Box box = QuiverStore.Get(worn);
            sb.Append($"worn level {worn.m_quality}, {box.Width} slots,"
                + $" sel {box.Sel}, readonly {box.ReadOnly},"
                + $" active {QuiverAmmo.Active == box}");
            for (int i = 0; i < box.Width; i++)
            {
                ItemDrop.ItemData s = box.At(i);
                // An empty slot prints "-". A lock prints whether or not the slot holds arrows.
                sb.Append($" | [{i}] {(s != null
                    ? s.m_dropPrefab.name + " x" + s.m_stack : "-")}"
                    + (box.Locks[i] != null ? $" lock {box.Locks[i]}" : ""));
            }
            sb.Append($" | contents {box.ContentWeight():0.0} kg,"
                + $" quiver counts {worn.GetWeight():0.0} kg,"
                + $" bag {player.GetInventory().GetTotalWeight():0.0} kg");
            sb.Append(" | ammo item " + (player.GetAmmoItem() != null
                ? player.GetAmmoItem().m_dropPrefab.name + " x"
                    + player.GetAmmoItem().m_stack
                : "none"));
            sb.Append($" | Bows skill {player.GetSkills().GetSkillLevel(Skills.SkillType.Bows):0.0}"
                + $" (SE {player.GetSEMan().HaveStatusEffect("OLY_SE_RunicQuiver".GetStableHashCode())})");
            // Only the length of the string stored under "oly_quiver" is shown, not its contents.
            sb.Append(" | saved " + (worn.m_customData.TryGetValue(
                "oly_quiver", out string stash)
                ? stash.Length + " chars" : "nothing"));
        }
        string line = sb.ToString();
        context?.AddString(line);
        Jotunn.Logger.LogInfo(line);
    }
}
