/*
 * Harmony postfix on Player.UpdateModifiers that gives back the Guardian Shield's movement slow
 * for the local player while the shield is folded. Prepare resolves the method, the equipment
 * value array and the movement slot index by reflection; if any is missing, the patch is skipped.
 * After the original has filled the slot, Postfix subtracts the shield's negative modifier, scaled
 * down by whatever EpicLoot or ImpactfulSkills already give back. Those mods are looked for on
 * first use and their answers kept in the static fields at the end.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    [HarmonyPatch]
    internal static class FoldedStride
    {
        #region The patch
        /// <summary>
        /// s_index is the position of "m_movementModifier" in the game's source-name list. It is
        /// used as the index into the value array read through s_values.
        /// </summary>
        private static MethodBase s_target;
        private static AccessTools.FieldRef<Player, float[]> s_values;
        private static int s_index = -1;
        private static bool s_warned;
        private static bool s_warnedSkipped;

        /// <summary>
        /// Returning false makes Harmony skip the patch, so a missing member leaves the game
        /// unchanged.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            // already prepared: keep the same target
            if (s_target != null) return true;
            try
            {
                var method = AccessTools.Method(typeof(Player), "UpdateModifiers", Type.EmptyTypes);
                var field = AccessTools.Field(typeof(Player), "m_equipmentModifierValues");
                var sources = AccessTools.Field(typeof(Player), "s_equipmentModifierSources")
                    ?.GetValue(null) as string[];
                // Takes the slot index from its name's position in s_equipmentModifierSources.
                // Postfix bounds-checks it again against the value array.
                int index = sources != null ? Array.IndexOf(sources, "m_movementModifier") : -1;
                if (method == null || field == null || field.FieldType != typeof(float[]) || index < 0)
                {
                    Jotunn.Logger.LogWarning("Player.UpdateModifiers or its movement entry not found (game update?): " +
                                             "the Guardian Shield's Folded stride is off");
                    return false;
                }
                // A field ref delegate reads the array on every call without going through
                // reflection each time.
                s_values = AccessTools.FieldRefAccess<Player, float[]>(field);
                s_index = index;
                s_target = method;
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Guardian Shield: Folded stride is off ({e.Message})");
                return false;
            }
        }

        [HarmonyTargetMethod]
        private static MethodBase Target() => s_target;

        // runs after the original has filled the movement slot from the equipment
        [HarmonyPostfix]
        private static void Postfix(Player __instance, bool __runOriginal)
        {
            if (__instance != Player.m_localPlayer) return;
            var item = __instance.LeftItem;
            // The cheap ownership and Held checks run before the try block and the config lookups.
            if (!GuardianShield.IsOursFast(item) || GuardianShield.Held) return;
            try
            {
                var on = GuardianShield.Stride;
                var values = s_values(__instance);
                // Returns when the unlock is not reached, the player is blocking, or the array or
                // index does not fit.
                if (on == null || !on.At(item) || __instance.IsBlocking()
                    || values == null || s_index < 0 || s_index >= values.Length) return;
                // another mod skipped the original: the slot was not rebuilt, so leave it alone (warned once)
                if (!__runOriginal)
                {
                    if (!s_warnedSkipped)
                    {
                        s_warnedSkipped = true;
                        Jotunn.Logger.LogWarning("Guardian Shield: another mod skips Player.UpdateModifiers, " +
                                                 "so Folded stride leaves the movement value alone while it does");
                    }
                    return;
                }

                // A slowing shield has a negative modifier, such as -0.05. Zero or a speed bonus
                // leaves the slot alone.
                float slow = item.m_shared.m_movementModifier;
                if (slow >= 0f) return;

                // give back the shield's slow, less what other mods already give back
                if (!s_lookedForMods) LookForOtherMods();
                // Worked example: EpicLoot's penalty removal gives keep 0, so nothing is added.
                // ImpactfulSkills at 0.5 gives keep 0.5, so -0.05 adds back 0.025. Both together
                // give keep -0.5, so nothing is added.
                float keep = 1f - OtherModsRefund(item);
                if (keep <= 0f) return;

                // keep is capped at 1, so no more than the shield's own slow is ever given back.
                values[s_index] -= slow * (keep > 1f ? 1f : keep);
            }
            catch (Exception e)
            {
                // Only the first failure is logged.
                if (s_warned) return;
                s_warned = true;
                Jotunn.Logger.LogWarning($"Guardian Shield: Folded stride failed (the shield slows you as usual): {e}");
            }
        }

        // the share of the shield's slow that other mods already give back; EpicLoot's answer is cached for a second
        private static float OtherModsRefund(ItemDrop.ItemData item)
        {
            // Returns the summed refund share: 1 for EpicLoot's penalty removal, plus
            // ImpactfulSkills' reduction.
            float refund = 0f;
            if (s_epicLootHasEffect != null)
            {
                try
                {
                    float now = Time.unscaledTime;
                    // EpicLoot is asked again only for a different item or after a second of
                    // unscaled time.
                    if (!ReferenceEquals(item, s_epicLootItem) || now >= s_epicLootNext)
                    {
                        s_epicLootItem = item;
                        s_epicLootNext = now + 1f;
                        s_epicLootRefunds = s_epicLootHasEffect(item, EpicLootRemovePenalty, true);
                    }
                    if (s_epicLootRefunds) refund += 1f;
                }
                catch (Exception e)
                {
                    s_epicLootHasEffect = null;   // once, not on every rebuild
                    Jotunn.Logger.LogWarning("Guardian Shield: EpicLoot's speed-penalty check failed, Folded stride " +
                                             $"no longer looks for it ({e.Message})");
                }
            }
            // ImpactfulSkills counts only for an item carrying its Lightweight mark. A switch it
            // does not expose is treated as on.
            if (s_impactful && item.m_customData != null && item.m_customData.Count > 0
                && item.m_customData.ContainsKey(LightweightMark)
                && (s_isForging == null || s_isForging.Value)
                && (s_isLightweight == null || s_isLightweight.Value))
                refund += s_isReduction?.Value ?? 0.5f;   // 0.5 assumed when the setting is not found
            return refund;
        }

        /// <summary>
        /// The flag is set first, so a lookup that throws is not retried on later rebuilds.
        /// </summary>
        private static void LookForOtherMods()
        {
            s_lookedForMods = true;
            try
            {
                if (Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out var info) && info?.Instance != null)
                {
                    // The check is only used if the method is static, returns bool and takes
                    // exactly these parameter types.
                    var ext = info.Instance.GetType().Assembly.GetType("EpicLoot.ItemDataExtensions");
                    var check = ext == null ? null : AccessTools.Method(ext,
                        "HasMagicEffect", new[] { typeof(ItemDrop.ItemData), typeof(string), typeof(bool) });
                    if (check != null && check.IsStatic && check.ReturnType == typeof(bool))
                    {
                        s_epicLootHasEffect = (Func<ItemDrop.ItemData, string, bool, bool>)
                            Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string, bool, bool>), check);
                        Jotunn.Logger.LogInfo("Guardian Shield: EpicLoot found; Folded stride gives nothing extra " +
                                              "on a shield that already has \"Remove speed penalty\"");
                    }
                    else
                        Jotunn.Logger.LogWarning("Guardian Shield: EpicLoot found but its magic-effect check is not " +
                                                 "(EpicLoot update?); a shield with \"Remove speed penalty\" may " +
                                                 "run slightly fast while folded");
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Guardian Shield: EpicLoot check for Folded stride skipped ({e.Message})");
            }
            try
            {
                if (Chainloader.PluginInfos.TryGetValue(ImpactfulGuid, out var info) && info?.Instance != null)
                {
                    // s_impactful is set even if some entries are not found. Missing entries stay
                    // null and fall back in OtherModsRefund.
                    s_impactful = true;
                    var cfg = info.Instance.Config;
                    s_isForging = Entry<bool>(cfg, "Forging", "EnableForging");
                    s_isLightweight = Entry<bool>(cfg, "Forging", "EnableLightweight");
                    s_isReduction = Entry<float>(cfg, "Forging", "LightweightMovementPenaltyReduction");
                    Jotunn.Logger.LogInfo("Guardian Shield: ImpactfulSkills found; Folded stride only gives back what " +
                                          "its Lightweight forging does not (setting " +
                                          (s_isReduction != null ? "read" : "not found, 0.5 assumed") + ")");
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Guardian Shield: ImpactfulSkills check for Folded stride skipped " +
                                         $"({e.Message})");
            }
        }

        /// <summary>
        /// Returns null for a missing file, a missing key, or an entry of another value type.
        /// </summary>
        private static ConfigEntry<T> Entry<T>(ConfigFile cfg, string section, string key)
        {
            if (cfg == null) return null;
            var d = new ConfigDefinition(section, key);
            return cfg.ContainsKey(d) ? cfg[d] as ConfigEntry<T> : null;
        }

        private const string EpicLootGuid = "randyknapp.mods.epicloot";
        private const string EpicLootRemovePenalty = "RemoveSpeedPenalty";
        private const string ImpactfulGuid = "SkillsAuthor.ImpactfulSkills";
        private const string LightweightMark = "SkillsAuthor.ImpactfulSkills.Lightweight";
        /// <summary>
        /// Shared by Postfix, OtherModsRefund and LookForOtherMods for the whole session.
        /// </summary>
        private static bool s_lookedForMods;
        private static bool s_impactful;
        private static Func<ItemDrop.ItemData, string, bool, bool> s_epicLootHasEffect;
        private static ItemDrop.ItemData s_epicLootItem;
        private static bool s_epicLootRefunds;
        private static float s_epicLootNext;
        private static ConfigEntry<bool> s_isForging, s_isLightweight;
        private static ConfigEntry<float> s_isReduction;
        #endregion
    }
}
