/*
 * Replaces what EpicLoot shows and rolls for items whose internal name token starts with the
 * prefix below, by adding Harmony postfixes to EpicLoot methods that are found by reflection at
 * runtime. BindConfig must run before the postfixes can do anything, because each postfix treats a
 * null config entry as switched off. Install runs once and looks up EpicLoot's assembly, and each
 * Install* method resolves its own targets and stores delegates, fields and objects in static
 * fields that the matching postfix reads on every call. Each part has its own off flag, which is
 * set when it fails at install or during play and stays set for the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // Compatibility with EpicLoot, for items whose internal name starts with "$item_oly_". Nothing is patched unless EpicLoot is loaded.
    // • Own names and descriptions: an enchanted item shows EpicLoot's rarity word in front of its own name, and its own description.
    // • Hide the legendary aura: EpicLoot's equip effect name is dropped for unique legendaries (items with a LegendaryID).
    // • No unique legendaries: the lists of available legendaries and mythics are cut down to EpicLoot's generic entry.
    // Every part is installed on its own and switches itself off for the session if it throws.

    internal static class EpicLootNames
    {
        /// <summary>
        /// Config section that holds all three switches.
        /// </summary>
        public const string Section = "Compatibility";

        /// <summary>
        /// Key looked up in BepInEx's Chainloader.PluginInfos to find EpicLoot.
        /// </summary>
        private const string EpicLootGuid = "randyknapp.mods.epicloot";
        /// <summary>
        /// Compared with StringComparison.Ordinal against the item's m_shared.m_name in Ours.
        /// </summary>
        private const string OurTokenPrefix = "$item_oly_";

        /// <summary>
        /// Null until BindConfig has run; every postfix checks for null and then does nothing.
        /// </summary>
        internal static ConfigEntry<bool> OwnNames;
        internal static ConfigEntry<bool> HideAura;
        internal static ConfigEntry<bool> NoUniques;

        public static void BindConfig(ConfigFile cfg)
        {
            OwnNames = Cfg.Local(cfg, Section, "Own names on EpicLoot items",
                true, "With EpicLoot: an enchanted Olympian Arsenal item (weapon, tool, shield, armor or cloak) shows EpicLoot's rarity in front of its own name, in the rarity's colour (\"Legendary Mjolnir\", \"Epic Guardian Shield\"), and its own description, with EpicLoot's enchantments listed below as usual. This covers items enchanted before too, EpicLoot's unique legendaries included (Sleipnir's Hoof becomes \"Legendary Mjolnir\"; its powers stay). Off = EpicLoot's own names and descriptions. Only changes what you see: nothing in your items or saves changes. Works at once. Does nothing without EpicLoot.");
            // OwnNames and HideAura go through Cfg.Local, but NoUniques goes through Cfg.Synced,
            // because its description calls it a server setting.
            HideAura = Cfg.Local(cfg, Section, "Hide EpicLoot legendary aura", true,
                "With EpicLoot: hides the glowing aura some of EpicLoot's unique legendaries put on the item in your hand or on your head (for example Sleipnir's Hoof's white aura on Mjolnir), on Olympian Arsenal items only: on yours and on other players' as you see them. The legendary's powers stay, and so does a light or glow that is an enchantment's own effect. Off = EpicLoot's aura shows. Only changes what you see. Takes effect the next time the item is taken in hand (put it away and draw it again). Does nothing without EpicLoot.");
            NoUniques = Cfg.Synced(cfg, Section, "No EpicLoot unique legendaries", true,
                "With EpicLoot: an Olympian Arsenal item that is enchanted or drops as Legendary or Mythic from now on gets EpicLoot's plain Legendary or Mythic (random enchantments, \"Legendary Mjolnir\"), never one of EpicLoot's unique legendaries or mythics with their fixed powers (such as Sleipnir's Hoof, Gungnir or Lindisfarne) or a legendary set piece. Items that already have one keep it. Off = EpicLoot's usual rolls. Server setting: in multiplayer the server's value counts for everyone, so every player's rolls follow the same rule (players still on 1.1.0 roll as before; with a 1.1.0 server, 1.1.1 players use the default: on). Does nothing without EpicLoot.");
        }

        public static void Install(Harmony harmony)
        {
            // s_installed is set before any lookup, so a second call returns at once even when the
            // first call found no EpicLoot.
            if (s_installed || harmony == null) return;
            s_installed = true;

            Assembly asm;
            string version;
            List<string> done;
            try
            {
                BepInEx.PluginInfo info;
                // !info.Instance uses Unity's object-to-bool conversion, so a destroyed plugin
                // instance also counts as absent.
                if (!Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out info) ||
                    info == null || !info.Instance) return;

                // Every later type lookup is by name against this assembly.
                asm = info.Instance.GetType().Assembly;
                // The version is used only in the log line.
                version = info.Metadata?.Version?.ToString() ?? "?";
            }
            catch (Exception e)
            {
                Logger.LogWarning("EpicLoot compatibility not installed (" + e.Message +
                    "): EpicLoot shows its own names, aura and legendaries on our items");
                return;
            }

            // The three parts are independent: one that can't be found gets skipped on its own, the rest follow.
            done = new List<string>(3);
            // Each Install* method returns false after logging its own warning, so only the parts
            // that succeeded are listed.
            if (InstallNames(harmony, asm)) done.Add("own names and descriptions");
            if (InstallAura(harmony, asm)) done.Add("legendary aura hidden");
            if (InstallUniques(harmony, asm)) done.Add("no unique legendaries");

            // Nothing is logged here when no part installed, because Skip has already warned for
            // each one.
            if (done.Count > 0)
                Logger.LogInfo("EpicLoot " + version + " found: enchanted Olympian Arsenal items get " +
                    string.Join(", ", done) + " (F1 \"Compatibility\")");
        }

        private static bool InstallNames(Harmony harmony, Assembly asm)
        {
            try
            {
                Type sExtensions = asm.GetType("EpicLoot.ItemDataExtensions", false);
                Type sApi = asm.GetType("EpicLoot.API", false);
                // Bind returns null when the method is missing, is not static, or does not match
                // the delegate's signature.
                s_isMagic = Bind<Func<ItemDrop.ItemData, bool>>(sApi, "IsMagicItem", typeof(ItemDrop.ItemData));
                s_tryRarity = Bind<TryRarityFn>(sApi, "TryGetRarity",
                    typeof(ItemDrop.ItemData), typeof(int).MakeByRefType());
                s_rarityWord = Bind<Func<int, string>>(sApi, "GetRarityDisplayNameByIndex", typeof(int));
                MethodInfo sMName = StringMethod(sExtensions, "GetDisplayName", typeof(ItemDrop.ItemData));
                MethodInfo sMDesc = StringMethod(sExtensions, "GetDescription", typeof(ItemDrop.ItemData));
                // All five must resolve or nothing is patched; the delegates already set stay
                // unused because no postfix is installed.
                if (sMName == null || sMDesc == null || s_isMagic == null || s_tryRarity == null || s_rarityWord == null)
                    return Skip("own names on EpicLoot items", "GetDisplayName, GetDescription or EpicLoot's API not found");

                harmony.Patch(sMName, postfix: new HarmonyMethod(typeof(EpicLootNames), nameof(NamePostfix)));
                harmony.Patch(sMDesc, postfix: new HarmonyMethod(typeof(EpicLootNames), nameof(DescriptionPostfix)));
                return true;
            }
            catch (Exception e)
            {
                // The flag matters if the first Patch succeeded and the second threw, since the
                // flag keeps the installed postfix inert.
                s_namesOff = true;
                return Skip("own names on EpicLoot items", e.Message);
            }
        }

        private static bool InstallAura(Harmony harmony, Assembly asm)
        {
            try
            {
                Type sVisEq = asm.GetType("EpicLoot.VisEquipment_Patch", false);
                Type sFxMode = asm.GetType("EpicLoot.FxAttachMode", false);
                Type sExtensions = asm.GetType("EpicLoot.ItemDataExtensions", false);
                // The second parameter is by-ref, so its type has to be built from the looked-up
                // FxAttachMode type.
                MethodInfo sMAura = sVisEq == null || sFxMode == null ? null
                    : StringMethod(sVisEq, "GetEquipFxName", typeof(ItemDrop.ItemData), sFxMode.MakeByRefType());
                MethodInfo sMMagic = sExtensions == null ? null
                    : AccessTools.Method(sExtensions, "GetMagicItem", new[] {typeof(ItemDrop.ItemData)});
                // A reference-type return is required because binding to Func<ItemData, object>
                // works only through reference conversion.
                if (sMMagic != null && sMMagic.IsStatic && sMMagic.ReturnType.IsClass)
                {
                    s_magicItem = Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, object>), sMMagic, false)
                        as Func<ItemDrop.ItemData, object>;
                    FieldInfo sField = AccessTools.Field(sMMagic.ReturnType, "LegendaryID");
                    // LegendaryID is accepted only as an instance field of type string, because
                    // the postfix reads it per magic item as a string.
                    s_legendaryId = sField != null && !sField.IsStatic && sField.FieldType == typeof(string) ? sField : null;
                }
                if (sMAura == null || s_magicItem == null || s_legendaryId == null)
                    return Skip("hiding EpicLoot's legendary aura", "GetEquipFxName, GetMagicItem or MagicItem.LegendaryID not found");

                harmony.Patch(sMAura, postfix: new HarmonyMethod(typeof(EpicLootNames), nameof(AuraPostfix)));
                return true;
            }
            catch (Exception e)
            {
                // Stops the postfix if Patch was applied before the exception.
                s_auraOff = true;
                return Skip("hiding EpicLoot's legendary aura", e.Message);
            }
        }

        private static bool InstallUniques(Harmony harmony, Assembly asm)
        {
            try
            {
                Type sHelper = asm.GetType("EpicLoot.LegendarySystem.UniqueLegendaryHelper", false);
                Type sMagicItem = asm.GetType("EpicLoot.MagicItem", false);
                FieldInfo sGeneric = sHelper == null ? null : AccessTools.Field(sHelper, "GenericLegendaryInfo");
                MethodInfo sMLeg = null;
                MethodInfo sMMyth = null;
                // GenericLegendaryInfo must be a static field of a class type, because its type is
                // the element that ListMethod checks the return lists against.
                if (sHelper != null && sMagicItem != null && sGeneric != null && sGeneric.IsStatic && sGeneric.FieldType.IsClass)
                {
                    Type[] sArgs = {typeof(ItemDrop.ItemData), sMagicItem, typeof(bool)};
                    sMLeg = ListMethod(sHelper, "GetAvailableLegendaries", sArgs, sGeneric.FieldType);
                    sMMyth = ListMethod(sHelper, "GetAvailableMythics", sArgs, sGeneric.FieldType);
                }
                if (sMLeg == null || sMMyth == null)
                    return Skip("no EpicLoot unique legendaries", "UniqueLegendaryHelper.GetAvailableLegendaries, GetAvailableMythics or GenericLegendaryInfo not found");

                // Only the field is stored here; its value is read the first time the postfix
                // runs.
                s_genericField = sGeneric;
                harmony.Patch(sMLeg, postfix: new HarmonyMethod(typeof(EpicLootNames), nameof(UniquesPostfix)));
                harmony.Patch(sMMyth, postfix: new HarmonyMethod(typeof(EpicLootNames), nameof(UniquesPostfix)));
                return true;
            }
            catch (Exception e)
            {
                // Keeps a postfix inert if one Patch call succeeded before the throw.
                s_uniquesOff = true;
                return Skip("no EpicLoot unique legendaries", e.Message);
            }
        }

        /// <summary>
        /// Always returns false, so callers can write return Skip(...).
        /// </summary>
        private static bool Skip(string what, string why)
        {
            Logger.LogWarning("EpicLoot compatibility: " + what + " is off (" + why + "; another EpicLoot version?)");
            return false;
        }

        /// <summary>
        /// Requires a static method returning string, because the postfixes take the result as ref
        /// string.
        /// </summary>
        private static MethodInfo StringMethod(Type type, string name, params Type[] args)
        {
            MethodInfo m = type == null ? null : AccessTools.Method(type, name, args);
            return m != null && m.IsStatic && m.ReturnType == typeof(string) ? m : null;
        }

        /// <summary>
        /// The return type must be exactly IList&lt;T&gt; with T able to hold the entry type:
        /// IList&lt;X&gt; with entry type X passes, but a method returning List&lt;X&gt; is
        /// rejected.
        /// </summary>
        private static MethodInfo ListMethod(Type type, string name, Type[] args, Type entry)
        {
            MethodInfo m = AccessTools.Method(type, name, args);
            if (m == null || !m.IsStatic || !m.ReturnType.IsGenericType) return null;
            Type[] g = m.ReturnType.GetGenericArguments();
            return m.ReturnType.GetGenericTypeDefinition() == typeof(IList<>) && g.Length == 1 &&
                g[0].IsAssignableFrom(entry) ? m : null;
        }

        /// <summary>
        /// Because throwOnBindFailure is false, a signature mismatch yields null instead of an
        /// exception.
        /// </summary>
        private static T Bind<T>(Type type, string method, params Type[] args) where T : Delegate
        {
            MethodInfo m = type == null ? null : AccessTools.Method(type, method, args);
            return m != null && m.IsStatic ? Delegate.CreateDelegate(typeof(T), m, false) as T : null;
        }

        /// <summary>
        /// Any null link from the item to its name gives false, so the postfixes never touch items
        /// whose name is missing.
        /// </summary>
        private static bool Ours(ItemDrop.ItemData item)
        {
            string name = item?.m_shared?.m_name;
            return name != null && name.StartsWith(OurTokenPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes the flag by ref so one helper can switch off any part; the warning is logged only
        /// on the first error, and the flag never clears.
        /// </summary>
        private static void Off(ref bool flag, string what, Exception e)
        {
            if (flag) return;
            flag = true;
            Logger.LogWarning("EpicLoot compatibility: " + what + " switched off for this session after an error (" +
                e?.Message + "); EpicLoot's own behaviour is back");
        }

        // For a magic item: EpicLoot's rarity word, a space, then the item's own name token; cached per rarity and name.
        private static void NamePostfix(ItemDrop.ItemData __0, ref string __result)
        {
            // __0 is Harmony's positional name for the patched method's first argument, the item.
            if (s_namesOff || OwnNames == null || !OwnNames.Value || !Ours(__0)) return;
            try
            {
                if (!s_isMagic(__0)) return;
                int sRarity = -1;
                // Rarity indices outside 0 to 7, the size of s_names, leave EpicLoot's name
                // unchanged.
                if (!s_tryRarity(__0, ref sRarity) || sRarity < 0 || sRarity >= s_names.Length) return;

                // Each rarity's dictionary is created on first use.
                Dictionary<string, string> sCache = s_names[sRarity] ??
                    (s_names[sRarity] = new Dictionary<string, string>(StringComparer.Ordinal));
                string sInternal = __0.m_shared.m_name;
                string sWord;
                // The word is fetched once per rarity and name: if rarity r gives "Epic",
                // "$item_oly_axe" caches "Epic $item_oly_axe"; an empty word caches the token
                // alone. Later changes to EpicLoot's word are not seen.
                if (!sCache.TryGetValue(sInternal, out sWord))
                    sCache[sInternal] = sWord = string.IsNullOrEmpty(sWord = s_rarityWord(sRarity))
                        ? sInternal : sWord + " " + sInternal;

                __result = sWord;
            }
            catch (Exception e) { Off(ref s_namesOff, "own names on EpicLoot items", e); }
        }

        // The item's own description in place of EpicLoot's, when it has one.
        private static void DescriptionPostfix(ItemDrop.ItemData __0, ref string __result)
        {
            // Shares s_namesOff with the name postfix, so an error in either one switches both
            // off.
            if (s_namesOff || OwnNames == null || !OwnNames.Value || !Ours(__0)) return;
            try
            {
                string sDesc = __0.m_shared.m_description;
                // An item with no description of its own keeps EpicLoot's text.
                if (!string.IsNullOrEmpty(sDesc)) __result = sDesc;
            }
            catch (Exception e) { Off(ref s_namesOff, "own names on EpicLoot items", e); }
        }

        // Drops the equip effect name of our items that are unique legendaries; other items keep EpicLoot's answer.
        private static void AuraPostfix(ItemDrop.ItemData __0, ref string __result)
        {
            // A null result has nothing to hide, so the magic data lookup is skipped.
            if (__result == null || s_auraOff || HideAura == null || !HideAura.Value || !Ours(__0)) return;
            try
            {
                // Only unique legendaries have magic data with a nonempty LegendaryID.
                object sItem = s_magicItem(__0);
                // Magic items without a LegendaryID keep EpicLoot's effect name.
                if (sItem == null || string.IsNullOrEmpty(s_legendaryId.GetValue(sItem) as string)) return;
                // The caller of GetEquipFxName then receives null in place of the effect name.
                __result = null;
            }
            catch (Exception e) { Off(ref s_auraOff, "hiding EpicLoot's legendary aura", e); }
        }

        // Rewrites EpicLoot's list of available legendaries or mythics in place so that only the generic entry is left.
        private static void UniquesPostfix(ItemDrop.ItemData __0, object __result)
        {
            if (s_uniquesOff || NoUniques == null || !NoUniques.Value || !Ours(__0)) return;
            try
            {
                IList l = __result as IList;
                // Every unexpected shape throws, so the catch switches this part off for the
                // session instead of failing again on each roll.
                if (l == null || l.IsReadOnly || l.IsFixedSize) throw new InvalidOperationException("the list of legendaries can't be changed");
                // Getting the same list object as the previous call means EpicLoot keeps it
                // between calls, and editing it would change EpicLoot's stored list.
                if (ReferenceEquals(l, s_lastList)) throw new InvalidOperationException("EpicLoot reuses its list of legendaries");
                // The generic entry is read once and then cached.
                object sGeneric = s_generic ?? (s_generic = s_genericField.GetValue(null));
                if (sGeneric == null) throw new InvalidOperationException("GenericLegendaryInfo is empty");
                // Only the most recent list is remembered, so the reuse check compares with the
                // previous call alone.
                s_lastList = l;
                // A list that has already been reduced is left alone.
                if (l.Count == 1 && l[0] == sGeneric) return;
                // The entry is added before the removals, which run from the end so the indices
                // stay valid: [A,B] becomes [A,B,G], then [A,G], then [G]. An empty list simply
                // becomes [G].
                l.Add(sGeneric);
                for (int i = l.Count - 2; i >= 0; i--) l.RemoveAt(i);
            }
            catch (Exception e) { Off(ref s_uniquesOff, "no EpicLoot unique legendaries", e); }
        }

        // Display names cached per rarity index, keyed by the item's internal name.
        private static readonly Dictionary<string, string>[] s_names = new Dictionary<string, string>[8];

        /// <summary>
        /// Func cannot declare a ref parameter, so TryGetRarity needs its own delegate type.
        /// </summary>
        private delegate bool TryRarityFn(ItemDrop.ItemData item, ref int rarity);

        private static Func<ItemDrop.ItemData, bool> s_isMagic;
        private static TryRarityFn s_tryRarity;
        private static Func<int, string> s_rarityWord;
        private static Func<ItemDrop.ItemData, object> s_magicItem;
        private static FieldInfo s_legendaryId;
        private static FieldInfo s_genericField;
        /// <summary>
        /// Cached GenericLegendaryInfo value, filled on the first UniquesPostfix call.
        /// </summary>
        private static object s_generic;
        private static IList s_lastList;
        /// <summary>
        /// s_installed guards Install; each *Off flag disables one part for the rest of the
        /// session.
        /// </summary>
        private static bool s_installed, s_namesOff, s_auraOff, s_uniquesOff;
    }
}
