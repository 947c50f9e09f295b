/*
 * Loads up to four per-level sprites for each listed item at startup, keyed by the item's shared
 * name, plus style variants for items that have a Valkyrie plate look key, and puts them on screen
 * through Harmony patches. For picks the sprite for an item and quality, or returns null so the
 * game's icon stays. The crafting panel uses a handoff: the UpdateRecipe prefix clears the shared
 * fields, a crafting-mode GetTooltip in between records item and level, and the UpdateRecipe
 * postfix uses that record once and clears it again. The upgrade list patch swaps the icon of the
 * entry AddRecipeToList just added.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Per-level icons: an item with Q1-Q4 icon files shows its upgrade level in the inventory, on the
    /// crafting panel and in the upgrade list. An item without files keeps the icon Jotunn gave it.
    /// </summary>
    internal static class LevelIcons
    {
        /// <summary>
        /// For rejects any name without this ordinal prefix before looking in the dictionaries.
        /// </summary>
        private const string OurToken = "$item_oly_";

        /// <summary>
        /// Handoff from CraftLevelPatch to RecipeIconPatch; null means nothing is pending.
        /// </summary>
        private static ItemDrop.ItemData.SharedData s_craftShared;
        private static int s_craftLevel;

        /// <summary>
        /// Keyed by the shared m_name, with four slots where slot 0 is level 1; a slot stays null
        /// when its file is missing.
        /// </summary>
        private static readonly Dictionary<string, Sprite[]> s_icons = new Dictionary<string, Sprite[]>();

        /// <summary>
        /// Icon sets per Valkyrie mesh style, for an item whose plate look is keyed by
        /// <see cref="LookKey"/>.
        /// </summary>
        private sealed class StyledIcons
        {
            /// <summary>
            /// Passed to ArmorStyles.ShownStyle to learn which style is on show.
            /// </summary>
            public string LookKey;
            /// <summary>
            /// Keyed by the style key from IconStyles.
            /// </summary>
            public readonly Dictionary<string, Sprite[]> ByStyle = new Dictionary<string, Sprite[]>();
        }

        /// <summary>
        /// An entry is created only once at least one variant set has been found for that item.
        /// </summary>
        private static readonly Dictionary<string, StyledIcons> s_styled = new Dictionary<string, StyledIcons>();

        /// <summary>
        /// Prefab name to file stem; LoadSet looks for stem_Q1.png to stem_Q4.png.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Items =
        {
            new KeyValuePair<string, string>("OLY_BladeOfOlympus", "icon_blade_of_olympus"),
            new KeyValuePair<string, string>("OLY_BladesOfChaos", "icon_blades_of_chaos_r"),
            new KeyValuePair<string, string>("OLY_LeviathanAxe", "icon_leviathan_axe"),
            new KeyValuePair<string, string>("OLY_Mjolnir", "icon_mjolnir"),
            new KeyValuePair<string, string>("OLY_HuldraPick", "icon_huldra_pick"),
            new KeyValuePair<string, string>("OLY_GuardianShield", "icon_guardian_shield"),
            new KeyValuePair<string, string>("OLY_Draupnir", "icon_draupnir"),
            new KeyValuePair<string, string>("OLY_TalonBow", "icon_talon_bow"),
            new KeyValuePair<string, string>("OLY_NemeanCestus", "icon_nemean_cestus"),
            new KeyValuePair<string, string>("OLY_ValkyrieChest", "icon_valkyrie_chest"),
            new KeyValuePair<string, string>("OLY_ValkyrieLegs", "icon_valkyrie_legs"),
            new KeyValuePair<string, string>("OLY_ValkyrieHelmet", "icon_valkyrie_helmet"),
            new KeyValuePair<string, string>("OLY_ThorChest", "icon_thor_chest"),
            new KeyValuePair<string, string>("OLY_ThorLegs", "icon_thor_legs"),
            new KeyValuePair<string, string>("OLY_ThorHood", "icon_thor_hood"),
            new KeyValuePair<string, string>("OLY_ThorCloak", "icon_thor_cloak"),
        };

        /// <summary>
        /// Names of failures already warned about, so each logs once.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        public static void Register()
        {
            int patched = 0;
            foreach (KeyValuePair<string, string> entry in Items)
            {
                // A missing prefab, a missing ItemDrop or an empty name skips the item silently.
                ItemDrop.ItemData.SharedData shared = PrefabManager.Instance.GetPrefab(entry.Key)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (string.IsNullOrEmpty(shared?.m_name)) { continue; } // Jotunn has nothing for it
                // A partial set still counts: with only Q1 and Q2 found, levels 3 and 4 keep the
                // game's icon because For returns a null slot.
                Sprite[] icons = LoadSet(entry.Value, out int found);
                if (found == 0)
                {
                    Jotunn.Logger.LogInfo(entry.Value + "_Q1-Q4.png not found: " + entry.Key + " keeps one icon for every level");
                    continue;
                }
                s_icons[shared.m_name] = icons;
                patched++;

                // Style variants are tried only for items that have a plate look key; each variant
                // stem is the base stem with the style's value appended.
                string lookKey = Armor.ValkyrieArmor.PlateLookKey(entry.Key);
                if (lookKey == null) { continue; }
                foreach (KeyValuePair<string, string> style in Armor.ValkyrieArmor.IconStyles(entry.Key))
                {
                    Sprite[] variant = LoadSet(entry.Value + style.Value, out int varFound);
                    if (varFound == 0) { continue; }
                    if (!s_styled.TryGetValue(shared.m_name, out StyledIcons styled)) { s_styled[shared.m_name] = styled = new StyledIcons { LookKey = lookKey }; }
                    styled.ByStyle[style.Key] = variant;
                }
            }
            // Counts items with at least one base icon out of the 16 entries in Items.
            Jotunn.Logger.LogInfo(string.Format("Level icons: {0} of {1} items show their level in the inventory", patched, Items.Length));
        }

        /// <summary>
        /// Always returns four slots; found counts the non-null ones.
        /// </summary>
        private static Sprite[] LoadSet(string stem, out int found)
        {
            var icons = new Sprite[4];
            found = 0;
            for (int q = 1; q <= 4; q++)
            {
                string path = WeaponVisuals.FindAsset("Icons", string.Format("{0}_Q{1}.png", stem, q));
                Sprite icon = path != null ? AssetUtils.LoadSpriteFromFile(path) : null;
                // Unity's bool check skips a sprite that is null or failed to load.
                if (!icon) { continue; }
                // Kept when unused assets are unloaded.
                icon.texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                icon.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                icons[q - 1] = icon; found++;
            }
            return icons;
        }

        /// <summary>
        /// Returns null for items that are not ours, for items without a set, and for levels whose
        /// slot is empty.
        /// </summary>
        internal static Sprite For(ItemDrop.ItemData.SharedData shared, int quality)
        {
            string name = shared?.m_name;
            if (name == null || s_icons.Count == 0 || !name.StartsWith(OurToken, System.StringComparison.Ordinal) || !s_icons.TryGetValue(name, out Sprite[] icons)) { return null; }
            // Quality.Clamp's result minus one indexes the four slots; if the clamp keeps 3, slot
            // 2 is used.
            int level = Quality.Clamp(quality) - 1;
            // The variant wins only when a style is shown, a set exists for it and that level's
            // slot is filled; otherwise the base slot is used, which may itself be null.
            if (s_styled.Count > 0 && s_styled.TryGetValue(name, out StyledIcons styled) && ArmorStyles.ShownStyle(styled.LookKey) is string shown
                && styled.ByStyle.TryGetValue(shown, out Sprite[] variant) && variant[level]) { return variant[level]; }
            return icons[level];
        }

        /// <summary>
        /// HashSet.Add returns false for a name already in the set, so repeats stay quiet.
        /// </summary>
        private static void LogOnce(string what, System.Exception e) { if (s_logged.Add(what)) { Jotunn.Logger.LogWarning("level icons: " + what + " failed: " + e.Message); } }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
        private static class GetIconPatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                // Quick exit when no set was loaded.
                if (s_icons.Count == 0) { return; }
                Sprite icon = For(__instance.m_shared, __instance.m_quality);
                // Only a found sprite replaces the result; otherwise the game's icon stays.
                if (icon) { __result = icon; }
            }
        }

        /// <summary>Notes the item and level the crafting panel's tooltip is built for.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class CraftLevelPatch
        {
            private static void Prefix(ItemDrop.ItemData item, int qualityLevel, bool crafting)
            {
                // Only crafting-mode tooltips for items with an icon at that level are recorded;
                // any other call leaves the fields as they are.
                if (!crafting || item == null || For(item.m_shared, qualityLevel) == null) { return; }
                s_craftShared = item.m_shared;
                s_craftLevel = qualityLevel;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class RecipeIconPatch
        {
            /// <summary>
            /// Clears any leftover record before the recipe is rebuilt, so a record from an earlier
            /// tooltip is not used.
            /// </summary>
            private static void Prefix() { s_craftShared = null; }

            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    if (s_craftShared == null) { return; }
                    Sprite icon = For(s_craftShared, s_craftLevel);
                    // Cleared after use so a later rebuild without a tooltip does not reuse it.
                    s_craftShared = null;
                    // Assigns only when the sprite differs.
                    if (icon && __instance.m_recipeIcon && __instance.m_recipeIcon.sprite != icon) { __instance.m_recipeIcon.sprite = icon; }
                }
                catch (System.Exception e) { LogOnce("crafting icon", e); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        private static class RecipeListPatch
        {
            private static void Postfix(InventoryGui __instance, ItemDrop.ItemData item)
            {
                try
                {
                    if (item == null) { return; }
                    Sprite icon = For(item.m_shared, item.m_quality);
                    RectTransform root = __instance.m_recipeListRoot;
                    if (!icon || !root || root.childCount == 0) { return; }
                    // Relies on the entry just added being the last child of m_recipeListRoot,
                    // with a child named "icon".
                    Image image = root.GetChild(root.childCount - 1).Find("icon")?.GetComponent<Image>();
                    if (image) { image.sprite = icon; }
                }
                catch (System.Exception e) { LogOnce("upgrade list icon", e); }
            }
        }
    }
}
