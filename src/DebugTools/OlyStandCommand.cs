/*
 * Hangs, places and clears items on item stands near the player, and shows or changes the stand
 * pose stored for each target. put, place and clear are handled before any target lookup. Every
 * other form looks up its first word in WallStands.Targets to get a piece name. show prints
 * WallStands.Describe. v|h with pos, rot, scale or reset sends one changed value to
 * WallStands.Tune and leaves the rest null. Exceptions from the helpers or from number parsing are
 * all caught in Run and printed as their message.
 */
using Jotunn.Entities;
using OlympianArsenal.Runtime;
using System;
using UnityEngine;

namespace OlympianArsenal.DebugTools;

/// <summary>
/// The wall stands' tuning tool: hang an item on the nearest item stand, then
/// show its pose or tune it with a transform.
/// </summary>
internal class OlyStandCommand : ConsoleCommand
{
    public override string Name => "oly_stand";

    public override string Help =>
        "oly_stand <olympus|chaos|leviathan|mjolnir|draupnir|talon|shield|huldra> show"
        + " | v|h pos x y z | rot x y z | scale s | reset";

    public override bool IsCheat => true;

    public override void Run(string[] args, Terminal context)
    {
        // Bad numbers throw FormatException and missing arguments throw IndexOutOfRangeException
        // (as with "scale" given no value). The catch below turns both into a console line instead
        // of an error.
        try
        {
            if (args.Length > 0 && args[0] == "put")
            {
                Put(args, context);
                return;
            }
            if (args.Length > 0 && args[0] == "place")
            {
                Place(args, context);
                return;
            }
            if (args.Length > 0 && args[0] == "clear")
            {
                Clear(context);
                return;
            }
            // Fewer than two words, or an unknown target key, prints the help text.
            if (args.Length < 2
                || !WallStands.Targets.TryGetValue(args[0], out string piece))
            {
                context?.AddString("oly_stand: " + Help);
                return;
            }
            if (args[1].Equals("show", StringComparison.OrdinalIgnoreCase))
            {
                Say(context, $"oly_stand {args[0]} ({piece}):");
                foreach (string line in WallStands.Describe(piece))
                    Say(context, line);
                return;
            }
            // v|h (pos|rot x y z | scale s | reset)
            if (args.Length < 3)
            {
                context?.AddString("oly_stand: " + Help);
                return;
            }
            // Any second word starting with "h" in either case means horizontal; every other word,
            // including typos, means vertical.
            ItemStand.Orientation mode = args[1].StartsWith("h", StringComparison.OrdinalIgnoreCase)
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
                default:
                    context?.AddString("oly_stand: " + Help);
                    return;
            }
            // Only one of pos, rot and scale is non-null per call. Tune returns the resulting
            // pose, which is printed.
            WallStands.Pose now = WallStands.Tune(piece, mode, pos, rot, scale, reset);
            Say(context, $"oly_stand {args[0]} {now}");
        }
        catch (Exception ex)
        {
            context?.AddString("oly_stand: " + ex.Message);
        }
    }

    // `put <item> [level]`: hangs the item at that level (default 4), taken
    // from the bag or added to it, on the nearest empty item stand.
    private static void Put(string[] args, Terminal context)
    {
        Player p = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
        if (args.Length < 2 || !WallStands.Targets.TryGetValue(args[1], out string piece))
        {
            throw new ArgumentException("put <item> [level]");
        }
        // The level defaults to 4. Non-numeric text throws FormatException, which Run reports.
        int level = args.Length > 2
            ? int.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 4;
        ItemStand stand = Nearest(p, s => !s.HaveAttachment())
            ?? throw new InvalidOperationException("no empty item stand within 6 m");
        Inventory bag = p.GetInventory();
        string shared = WallStands.Shared(piece)?.m_name;
        ItemDrop.ItemData one = null;
        // An unequipped bag item with the same shared name and exactly the requested quality is
        // reused. Asking for level 2 while the bag holds only level 3 adds a new item.
        foreach (ItemDrop.ItemData i in bag.GetAllItems())
        {
            if (i.m_shared.m_name == shared && i.m_quality == level && !i.m_equipped)
            {
                one = i;
                break;
            }
        }
        one ??= bag.AddItem(piece, 1, level, 0, p.GetPlayerID(), p.GetPlayerName());
        if (one == null) throw new InvalidOperationException("the bag is full");
        // UseItem's result is only reported: a false result appends "(refused)".
        bool placed = stand.UseItem(p, one);
        Say(context, $"oly_stand put {args[1]} level {level} on {stand.name} at "
            + $"{stand.transform.position}{(placed ? "" : " (refused)")}");
    }

    private static void Place(string[] args, Terminal context)
    {
        Player p = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
        if (args.Length < 4)
        {
            throw new ArgumentException("place <piece> <dist> <up> [turn]");
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(args[1])
            ?? throw new ArgumentException("no prefab " + args[1]);
        float dist = F(args[2]), up = F(args[3]), turn = args.Length > 4 ? F(args[4]) : 0f;
        // The vertical part of the player's forward direction is dropped and the rest
        // renormalized, so looking up or down does not tilt the placement. dist 2 and up 1.5 put
        // the piece 2 m ahead at a height of 1.5 m.
        Vector3 facing = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
        Vector3 at = p.transform.position + facing * dist + Vector3.up * up;
        // LookRotation(-facing) turns the piece to face back toward the player, and turn then adds
        // that many degrees of yaw.
        Quaternion rot = Quaternion.LookRotation(-facing) * Quaternion.Euler(0f, turn, 0f);
        UnityEngine.Object.Instantiate(prefab, at, rot);
        Say(context, $"oly_stand place {args[1]} at {at} yaw {rot.eulerAngles.y:0}");
    }

    private static void Clear(Terminal context)
    {
        Player p = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
        ItemStand stand = Nearest(p, s => s.HaveAttachment())
            ?? throw new InvalidOperationException("no filled item stand within 6 m");
        stand.DestroyAttachment();
        Say(context, "oly_stand clear: " + stand.name);
    }

    /// <summary>
    /// bestDist starts at 6, so only stands strictly closer than 6 m count, and null means none
    /// qualified. With equal distances the first one found wins, and FindObjectsByType does not
    /// sort its results.
    /// </summary>
    private static ItemStand Nearest(Player p, Func<ItemStand, bool> ok)
    {
        ItemStand best = null;
        float bestDist = 6f;
        foreach (ItemStand s in UnityEngine.Object.FindObjectsByType<ItemStand>(
            FindObjectsSortMode.None))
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

    /// <summary>
    /// The invariant culture means "1.5" parses on any locale, while "1,5" throws.
    /// </summary>
    private static float F(string s) =>
        float.Parse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads three consecutive arguments starting at index i. Fewer than three throws
    /// IndexOutOfRangeException, which Run catches.
    /// </summary>
    private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
}
