/*
 * Keeps an ordered list of throw defs. Register adds a def and drops any earlier def with the same
 * name. TryGet scans the list in registration order, so the first def whose IsOurs accepts an item
 * answers for it, and Get finds a def by name.
 */
using Jotunn.Configs;
using System;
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

/// <summary>
/// Everything one throwable weapon is. The default everywhere is the game's own behaviour.
/// </summary>
internal sealed class ThrowDef
{
    /// <summary>For the logs and for whoever finds a problem.</summary>
    public string Name;

    /// <summary>The ONE identity check.</summary>
    public Func<ItemDrop.ItemData, bool> IsOurs;

    /// <summary>Throw on the secondary grip, as Mjolnir does, or the primary.</summary>
    public bool ThrowIsSecondary;

    /// <summary>An explicit attack to throw with; used instead of the grip.</summary>
    public Attack ThrowAttack;

    /// <summary>The throw key. Read every call, because it can change live.</summary>
    public Func<ButtonConfig> ThrowButtonOf;
    /// <summary>The throw key as it stands now.</summary>
    public ButtonConfig ThrowButton => ThrowButtonOf?.Invoke();
    /// <summary>Whether the throw's key outranks the radial while the weapon is in hand.</summary>
    public Func<bool> ThrowKeyOverridesRadial;

    /// <summary>Seconds of flight before the weapon comes home; default 60.</summary>
    public Func<float> AutoRecallSeconds;

    /// <summary>Metres from the thrower that recalls the weapon; default 80.</summary>
    public Func<float> AutoRecallDistance;

    /// <summary>Seconds flying or falling before the weapon is recalled.</summary>
    public float FlightCap = 6f;

    /// <summary>Seconds the weapon must wait in hand between a return and the next throw; null means no cooldown.</summary>
    public Func<float> ThrowCooldown;

    /// <summary>Whether a catch counts as reaching for the weapon.</summary>
    public Func<bool> ReachForWeapon;

    /// <summary>Whether the throw may be started while swimming.</summary>
    public bool FromWater = false;

    // === hooks — each defaults to the game's own behaviour ===

    /// <summary>The projectile, before it flies.</summary>
    public Action<Projectile, ItemDrop.ItemData> OnProjectileSetup;
    /// <summary>The throw's hit, while it carries the flying weapon.</summary>
    public Action<HitData, ItemDrop.ItemData> ModifyThrownHit;
    /// <summary>The weapon's own return hit.</summary>
    public Action<HitData, ItemDrop.ItemData> ModifyReturnHit;
    /// <summary>Whenever the weapon lands a hit, wherever it is.</summary>
    public Action<ThrownWeapon, Character> OnThrownHitCharacter;
    /// <summary>The weapon is back in a hand.</summary>
    public Action<Player, ItemDrop.ItemData> OnCatch;
    /// <summary>The throw key pressed while the weapon is out. Return true if your
    /// chain now owns the press; return false to fall back to the game's recall.</summary>
    public Func<Player, ItemDrop.ItemData, ThrownWeapon, bool> OnThrowKeyWhileAway;
    /// <summary>The weapon left the world without a player catch.</summary>
    public Action<Player> OnForceReturn;
    /// <summary>The pull was interrupted and the projectile destroyed.</summary>
    public Action<Player, ThrownWeapon> OnPullInterrupted;

    // a hook that throws must never take the whole throw down with it
    internal void Failed(string hook, Exception e)
        => Jotunn.Logger.LogWarning($"{Name} throw: {hook} failed: {e}");
}
