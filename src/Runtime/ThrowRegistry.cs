/*
 * Keeps an ordered list of throw defs. Register adds a def and drops any earlier def with the same
 * name. TryGet scans the list in registration order, so the first def whose IsOurs accepts an item
 * answers for it, and Get finds a def by name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>The registry of throwable melee weapons. TryGet returns the first def whose IsOurs
/// predicate matches the item.</summary>
internal static class ThrowRegistry
{
    private static readonly List<ThrowDef> s_defs = new();

    public static void Register(ThrowDef d)
    {
        // A def without a name or an IsOurs predicate is dropped silently, because Get needs the
        // name and TryGet needs the predicate.
        if (d == null || d.IsOurs == null || string.IsNullOrEmpty(d.Name)) return;
        // Last registration of a name wins, so two defs never share a name.
        s_defs.RemoveAll(x => x.Name == d.Name);
        s_defs.Add(d);
    }

    public static bool TryGet(ItemDrop.ItemData item, out ThrowDef d)
    {
        d = null;
        // A null item, or one without shared data, matches no def, so IsOurs is never called with
        // it.
        if (item?.m_shared == null) return false;
        foreach (ThrowDef def in s_defs)
            if (def.IsOurs(item))
            {
                d = def;
                return true;
            }
        return false;
    }

    public static ThrowDef Get(string name)
    {
        foreach (ThrowDef def in s_defs)
            if (def.Name == name) return def;
        return null;
    }

    public static IEnumerable<ThrowDef> All => s_defs;

    internal static int Count => s_defs.Count;
    internal static ThrowDef At(int i) => s_defs[i];
}
