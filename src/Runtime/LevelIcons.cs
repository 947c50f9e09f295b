/*
 * Gives our items one icon per upgrade level. Register loads up to four sprites per item, plus
 * per-style sets for armor pieces with a look key. It keys them by shared item name, and by prefab
 * hash for lookups that start from a prefab. Every patch resolves sprites through For. The
 * inventory patch swaps GetIcon's result, and the recipe list patch repaints the row just added.
 * The crafting card relies on call order: UpdateRecipe's prefix clears the record, the crafting
 * tooltip prefix fills it, and UpdateRecipe's postfix uses it up.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Armor;
using UnityEngine;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
	/// <summary>Level-aware inventory icons: each listed item can have four PNGs, one per
	/// upgrade level, and three patches show the one matching the item's level in the
	/// inventory, the crafting card and the recipe list.</summary>
	internal static class LevelIcons
	{
		/// <summary>
		/// Only shared names starting with this token get past For, before any dictionary lookup.
		/// </summary>
		private const string OurToken = "$item_oly_";
		/// <summary>The 4-level icon set per item name.</summary>
		private static readonly Dictionary<string, Sprite[]> s_icons = new Dictionary<string, Sprite[]>();
		/// <summary>Extra icon sets per look style for armor pieces; the default set stays in
		/// s_icons.</summary>
		private sealed class StyledIcons
		{
			/// <summary>
			/// The key ArmorStyles.ShownStyle takes to report the style currently shown.
			/// </summary>
			public string LookKey;
			/// <summary>
			/// Maps a style key to its 4-level set. It holds only styles with at least one PNG
			/// found.
			/// </summary>
			public readonly Dictionary<string, Sprite[]> ByStyle = new Dictionary<string, Sprite[]>();
		}
		private static readonly Dictionary<string, StyledIcons> s_styled = new Dictionary<string, StyledIcons>();
		/// <summary>
		/// Maps a prefab's stable hash to its shared data, filled only for items that got icons.
		/// </summary>
		private static readonly Dictionary<int, ItemDrop.ItemData.SharedData> s_byHash = new Dictionary<int, ItemDrop.ItemData.SharedData>();
		/// <summary>
		/// Pairs a prefab name with a file stem. The stem plus "_Q1" to "_Q4.png" names the four
		/// level files.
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
			new KeyValuePair<string, string>("OLY_RunicQuiver", "icon_runic_quiver"),
			new KeyValuePair<string, string>("OLY_ValkyrieChest", "icon_valkyrie_chest"),
			new KeyValuePair<string, string>("OLY_ValkyrieLegs", "icon_valkyrie_legs"),
			new KeyValuePair<string, string>("OLY_ValkyrieHelmet", "icon_valkyrie_helmet"),
			new KeyValuePair<string, string>("OLY_ThorChest", "icon_thor_chest"),
			new KeyValuePair<string, string>("OLY_ThorLegs", "icon_thor_legs"),
			new KeyValuePair<string, string>("OLY_ThorHood", "icon_thor_hood"),
			new KeyValuePair<string, string>("OLY_ThorCloak", "icon_thor_cloak"),
		};

		/// <summary>
		/// The kinds of failure already warned about.
		/// </summary>
		private static readonly HashSet<string> s_logged = new HashSet<string>();

		/// <summary>Loads the four level icons of one stem through WeaponVisuals.FindAsset and
		/// keeps them from being unloaded; found counts the loaded ones, missing levels stay
		/// null.</summary>
		private static Sprite[] LoadSet(string stem, out int found)
		{
			Sprite[] set = new Sprite[4];
			found = 0;
			// Levels 1 to 4 fill slots 0 to 3; for example, icon_mjolnir_Q3.png lands in slot 2.
			for (int tier = 1; tier <= 4; tier++)
			{
				string file = WeaponVisuals.FindAsset("Icons", stem + "_Q" + tier + ".png");
				Sprite s = file != null ? AssetUtils.LoadSpriteFromFile(file) : null;
				if (s)
				{
					// Both the texture and the sprite are flagged, so unloading unused assets
					// can't free either while only these tables reference them.
					s.texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
					s.hideFlags |= HideFlags.DontUnloadUnusedAsset;
					set[tier - 1] = s;
					found++;
				}
			}
			return set;
		}

		/// <summary>Loads the icon sets of every registered item, plus the styled sets of
		/// armor pieces that have a look key.</summary>
		public static void Register()
		{
			int done = 0;
			foreach (KeyValuePair<string, string> kv in Items)
			{
				// Any missing prefab, component or item data gives null, and that item is skipped.
				ItemDrop.ItemData.SharedData shared = PrefabManager.Instance.GetPrefab(kv.Key)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
				if (string.IsNullOrEmpty(shared?.m_name)) continue;
				Sprite[] set = LoadSet(kv.Value, out int found);
				if (found == 0)
				{
					// No PNGs at all: the item keeps its one icon. A partial set still registers.
					Jotunn.Logger.LogInfo(kv.Value + "_Q1-Q4.png not found: " + kv.Key + " keeps one icon for every level");
					continue;
				}
				// The key is the shared name, because GetIcon and the tooltip patches have only
				// shared data to go on.
				s_icons[shared.m_name] = set;
				s_byHash[kv.Key.GetStableHashCode()] = shared;
				done++;
				string lookKey = ValkyrieArmor.PlateLookKey(kv.Key);
				if (lookKey != null)
				{
					foreach (KeyValuePair<string, string> style in ValkyrieArmor.IconStyles(kv.Key))
					{
						// Each style's files use the item stem followed by the style's value.
						Sprite[] styled = LoadSet(kv.Value + style.Value, out int styledFound);
						if (styledFound == 0) continue;
						// The container is created on the first style that has files, so s_styled
						// holds only items with a styled set.
						if (!s_styled.TryGetValue(shared.m_name, out StyledIcons si))
						{
							si = new StyledIcons { LookKey = lookKey };
							s_styled[shared.m_name] = si;
						}
						si.ByStyle[style.Key] = styled;
					}
				}
			}
			Jotunn.Logger.LogInfo($"Level icons: {done} of {Items.Length} items show their level in the inventory");
		}

		/// <summary>Our items give back the icon of their clamped level, preferring the shown
		/// style's set when it has that level; everything else gets null.</summary>
		internal static Sprite For(ItemDrop.ItemData.SharedData shared, int quality)
		{
			string name = shared?.m_name;
			if (name == null || s_icons.Count == 0 || !name.StartsWith(OurToken, StringComparison.Ordinal)
				|| !s_icons.TryGetValue(name, out Sprite[] set)) return null;
			// The array slot is the clamped level minus one.
			int i = Quality.Clamp(quality) - 1;
			// The style's sprite is used only if it exists for this level. Otherwise the default
			// set's sprite is used, and in a partial set that may be null.
			if (s_styled.Count > 0 && s_styled.TryGetValue(name, out StyledIcons si)
				&& ArmorStyles.ShownStyle(si.LookKey) is string style
				&& si.ByStyle.TryGetValue(style, out Sprite[] ss) && ss[i]) return ss[i];
			return set[i];
		}

		/// <summary>Whether an item, keyed by its prefab's stable hash, has level icons.</summary>
		internal static bool HasLevels(int prefabHash) => s_byHash.ContainsKey(prefabHash);
		/// <summary>
		/// Null when no item with that prefab hash was registered.
		/// </summary>
		internal static ItemDrop.ItemData.SharedData SharedFor(int prefabHash) => s_byHash.TryGetValue(prefabHash, out ItemDrop.ItemData.SharedData d) ? d : null;

		/// <summary>The full 4-level set, or null when the item has no level icons.</summary>
		internal static Sprite[] LevelSet(ItemDrop.ItemData.SharedData shared)
		{
			// A set without a level 1 sprite counts as no set here.
			if (For(shared, 1) == null) return null;
			Sprite[] set = new Sprite[4];
			// Each level goes through For, so the shown style applies level by level.
			for (int q = 1; q <= 4; q++) set[q - 1] = For(shared, q);
			return set;
		}

		private static void LogOnce(string what, Exception e)
		{
			// HashSet.Add is false for a repeat, so each kind of failure warns only once.
			if (s_logged.Add(what)) Jotunn.Logger.LogWarning("level icons: " + what + " failed: " + e.Message);
		}

		[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
		private static class GetIconPatch
		{
			private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
			{
				if (s_icons.Count == 0) return;
				Sprite icon = For(__instance.m_shared, __instance.m_quality);
				// Only a found sprite replaces the result, so a missing level keeps the game's own
				// icon.
				if (icon) __result = icon;
			}
		}

		/// <summary>The crafting card: the record left by the tooltip prefix during
		/// UpdateRecipe picks the icon of the level being crafted.</summary>
		[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
		private static class RecipeIconPatch
		{
			/// <summary>
			/// Clearing at the start of each UpdateRecipe keeps a record from an earlier tooltip
			/// from being used.
			/// </summary>
			private static void Prefix() => s_craftShared = null;
			private static void Postfix(InventoryGui __instance)
			{
				try
				{
					if (s_craftShared == null) return;
					Sprite icon = For(s_craftShared, s_craftLevel);
					// The record is used up, so it serves exactly one UpdateRecipe.
					s_craftShared = null;
					// Assign only when the painted sprite differs.
					if (icon && __instance.m_recipeIcon && __instance.m_recipeIcon.sprite != icon) __instance.m_recipeIcon.sprite = icon;
				}
				catch (Exception e) { LogOnce("crafting icon", e); }
			}
		}

		/// <summary>Records the item and level of a crafting tooltip for our items, so the
		/// card shows the level being crafted.</summary>
		[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
		private static class CraftLevelPatch
		{
			private static void Prefix(ItemDrop.ItemData item, int qualityLevel, bool crafting)
			{
				// Only crafting tooltips of items that have a sprite at this level are recorded.
				if (!crafting || item == null || For(item.m_shared, qualityLevel) == null) return;
				s_craftShared = item.m_shared;
				s_craftLevel = qualityLevel;
			}
		}
		/// <summary>The record the two patches above share.</summary>
		private static ItemDrop.ItemData.SharedData s_craftShared;
		/// <summary>
		/// Meaningful only while s_craftShared is not null.
		/// </summary>
		private static int s_craftLevel;

		/// <summary>Every recipe row just added shows the icon of its item's level.</summary>
		[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
		private static class RecipeListPatch
		{
			private static void Postfix(InventoryGui __instance, ItemDrop.ItemData item)
			{
				try
				{
					Sprite icon = item == null ? null : For(item.m_shared, item.m_quality);
					if (!icon || !__instance.m_recipeListRoot || __instance.m_recipeListRoot.childCount == 0) return;
					// The last child is the row AddRecipeToList just added. A missing "icon" child
					// gives null, and the row is left as it is.
					Image img = __instance.m_recipeListRoot.GetChild(__instance.m_recipeListRoot.childCount - 1).Find("icon")?.GetComponent<Image>();
					if (img) img.sprite = icon;
				}
				catch (Exception e) { LogOnce("upgrade list icon", e); }
			}
		}
	}
}
