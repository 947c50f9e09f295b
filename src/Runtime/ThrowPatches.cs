/*
 * Harmony patches on the game's projectile, attack, equipment, death and teleport code for the
 * throwable weapons. Projectile setup removes the item spawn and hands control to the weapon's
 * component. The attack patches keep the weapon from being consumed and remove spin children and
 * area damage. A prefix and postfix pair on StartAttack blocks attacks while the weapon is away or
 * on cooldown and sends some secondary attacks through a reverse-patched copy of the original. The
 * prefix carries the secondary flag to the postfix in __state so the cooldown can start. Unequip,
 * death and teleport force the weapon back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Bootstrap;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime;

[HarmonyPatch]
internal static class ThrowPatches
{
    private const string EpicLootGuid = "randyknapp.mods.epicloot";
    /// <summary>
    /// Null until first asked; after that it caches whether the loot add-on is loaded.
    /// </summary>
    private static bool? s_epicLoot;
    private static Func<ItemDrop.ItemData, bool> s_isMagic;
    /// <summary>
    /// Set before the lookup, so the reflection search runs only once even if it fails.
    /// </summary>
    private static bool s_isMagicBound;

    /// <summary>
    /// Covers every registered def plus the named weapon types' own IsOurs checks.
    /// </summary>
    private static bool IsOurWeapon(ItemDrop.ItemData w) =>
        w?.m_shared != null && (ThrowRegistry.TryGet(w, out _) || LeviathanAxe.IsOurs(w) || Mjolnir.IsOurs(w)
            || BladesOfChaos.IsOurs(w) || BladeOfOlympus.IsOurs(w) || HuldraPick.IsOurs(w) || Draupnir.IsOurs(w));

    // Our projectiles never spawn or respawn a vanilla item. Draupnir's spear launches itself; a
    // registered thrown weapon gets its setup and OnThrown on the thrower's client.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static void Projectile_Setup(Projectile __instance, Character owner, Vector3 velocity, HitData hitData, ItemDrop.ItemData item)
    {
        if (!IsOurWeapon(item)) return;
        __instance.m_spawnItem = null;
        __instance.m_respawnItemOnHit = false;
        if (__instance.TryGetComponent(out DraupnirSpear spear))
        {
            // The spear's Projectile is disabled on every client, but it is launched only on the
            // local thrower's client and only for a Draupnir item.
            __instance.enabled = false;
            if (owner is Player sp && sp == Player.m_localPlayer && Draupnir.IsOurs(item))
                spear.Launch(sp, item, velocity, hitData?.Clone(), DraupnirSpear.Kind.Throw, DraupnirSpear.ThrowFactor, true, true);
            return;
        }
        if (ThrowRegistry.TryGet(item, out ThrowDef def) && __instance.TryGetComponent(out ThrownWeapon tw))
        {
            // Disabled on every client when the weapon flies itself. The setup hook and OnThrown
            // run only on the local thrower's client.
            if (tw.OwnFlight) __instance.enabled = false;   // the weapon moves itself
            if (!(owner is Player p) || p != Player.m_localPlayer) return;
            if (def.OnProjectileSetup != null)
                try { def.OnProjectileSetup(__instance, item); }
                catch (Exception e) { def.Failed("OnProjectileSetup", e); }
            tw.OnThrown(p, item, def, velocity, hitData?.Clone());
        }
    }

    // Strips the vanilla spin children and the area blast from our thrown projectile.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))]
    private static void Attack_ProjectileAttackTriggered(Attack __instance)
    {
        ItemDrop.ItemData weapon = __instance.GetWeapon();
        if (weapon == null || !weapon.m_lastProjectile) return;
        if ((ThrowRegistry.TryGet(weapon, out _) && weapon.m_lastProjectile.TryGetComponent<ThrownWeapon>(out _))
            || (Draupnir.IsOurs(weapon) && weapon.m_lastProjectile.TryGetComponent<DraupnirSpear>(out _)))
        {
            // Children whose type name is Spinny are collected into a list before any of them is
            // destroyed.
            var splitters = new List<GameObject>();
            foreach (Transform t in weapon.m_lastProjectile.transform)
                if (t.GetComponent("Spinny")) splitters.Add(t.gameObject);
            foreach (GameObject s in splitters) UnityEngine.Object.Destroy(s);
            var proj = weapon.m_lastProjectile.GetComponent<Projectile>();
            if (proj) proj.m_aoe = 0f;   // no vanilla area blast
        }
    }

    // Our thrown weapons are never consumed by the attack.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static void Attack_OnAttackTrigger(Attack __instance)
    {
        // Set in a prefix so the trigger runs with consumption already turned off.
        if (IsOurWeapon(__instance.GetWeapon())) __instance.m_consumeItem = false;
    }

    // Harmony replaces this body with the original StartAttack.
    [HarmonyReversePatch]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static bool StartAttack_Original(Humanoid instance, Character target, bool secondaryAttack) => false;

    /// <summary>True when a secondary attack of ours goes through the original StartAttack:
    /// EpicLoot is loaded and the weapon may be magic.</summary>
    private static bool GuardSecondary(ItemDrop.ItemData w)
    {
        // Checked lazily on the first secondary attack and then cached.
        if (!s_epicLoot.HasValue)
            s_epicLoot = Chainloader.PluginInfos.ContainsKey(EpicLootGuid);
        return s_epicLoot.Value && IsOurWeapon(w) && MaybeMagic(w);
    }

    /// <summary>EpicLoot's IsMagic, bound once by reflection; true whenever it cannot be asked.</summary>
    private static bool MaybeMagic(ItemDrop.ItemData w)
    {
        if (!s_isMagicBound)
        {
            s_isMagicBound = true;
            try
            {
                Assembly asm = Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out BepInEx.PluginInfo info) && info.Instance
                    ? info.Instance.GetType().Assembly
                    : null;
                Type ext = asm?.GetType("EpicLoot.ItemDataExtensions");
                MethodInfo isMagic = ext != null ? AccessTools.Method(ext, "IsMagic", new[] { typeof(ItemDrop.ItemData) }) : null;
                // Binds only a static IsMagic(ItemData) that returns bool from the add-on's
                // ItemDataExtensions type.
                if (isMagic != null && isMagic.IsStatic && isMagic.ReturnType == typeof(bool))
                    s_isMagic = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(isMagic);
                else
                    Jotunn.Logger.LogInfo("EpicLoot's IsMagic not found: every secondary attack of ours keeps the Throwable guard");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogInfo("EpicLoot's IsMagic not available (" + e.Message + "): every secondary attack of ours keeps the Throwable guard");
            }
        }
        // When the method could not be bound or throws, the weapon counts as magic, so the guard
        // stays on.
        if (s_isMagic == null) return true;
        try { return s_isMagic(w); }
        catch (Exception) { return true; }
    }

    // Local player only: no attack while the weapon is away or a secondary throw waits on a locked
    // catch, no secondary attack on cooldown, and guarded secondaries run the original method.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static bool Humanoid_StartAttack(Humanoid __instance, Character target, ref bool secondaryAttack, ref bool __result, out bool __state)
    {
        // false tells the postfix to leave the flag alone. That holds whenever the original runs
        // normally.
        __state = false;
        // Only the local player is handled. Every other humanoid runs the original untouched.
        if (__instance != Player.m_localPlayer) return true;
        ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
        // Blocks the attack when the weapon is away, or when a secondary throw is requested while
        // the catch is locked.
        if (ThrowRegistry.TryGet(weapon, out ThrowDef def) &&
            (ThrowController.IsAway(__instance, weapon) || (def.ThrowIsSecondary && secondaryAttack && ThrowController.CatchLocked)))
            __result = false;
        else if (secondaryAttack && SecondaryCooldowns.Blocked(__instance, weapon))
            __result = false;
        else if (secondaryAttack && GuardSecondary(weapon))
            __result = StartAttack_Original(__instance, target, true);
        else
            return true;
        // Reached by all three handled branches. __state hands the requested flag to the postfix,
        // which restores it, and secondaryAttack is cleared while the original is skipped.
        __state = secondaryAttack;
        secondaryAttack = false;
        return false;
    }

    // Restores the secondary flag the prefix cleared and starts the secondary cooldown.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static void Humanoid_StartAttack_Restore(Humanoid __instance, ref bool secondaryAttack, bool __result, bool __state)
    {
        if (__state) secondaryAttack = true;
        // The cooldown starts only for a successful secondary attack by the local player. Blocked
        // attacks set __result to false, so they never start one.
        if (secondaryAttack && __result && __instance == Player.m_localPlayer)
        {
            try { SecondaryCooldowns.Started(__instance, __instance.GetCurrentWeapon()); }
            catch (Exception e) { Jotunn.Logger.LogWarning("secondary cooldown failed to start: " + e.Message); }
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    private static void Humanoid_UnequipItem(Humanoid __instance, ItemDrop.ItemData item)
    {
        // Unequipping a weapon while it is away forces its return with false.
        if (item != null && ThrowController.IsAway(__instance, item)) ThrowController.ForceReturn(false);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    private static void Humanoid_SetupVisEquipment(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
    {
        // Ragdolls are skipped.
        if (!isRagdoll && visEq) ThrowController.Reapply(__instance, visEq);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static void Player_OnDeath(Player __instance)
    {
        // As a prefix, the return is forced before death handling runs. The local player's spears
        // are also cleared.
        if (ThrowController.IsAwayFor(__instance)) ThrowController.ForceReturn(true);
        if (__instance == Player.m_localPlayer) DraupnirSpears.ClearAll(true);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    private static void Player_TeleportTo(Player __instance, bool __result)
    {
        // Only a successful teleport forces the return and clears the spears.
        if (__result && ThrowController.IsAwayFor(__instance)) ThrowController.ForceReturn(true);
        if (__result && __instance == Player.m_localPlayer) DraupnirSpears.ClearAll(true);
    }
}
