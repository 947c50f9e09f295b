using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;
using Requirement = Piece.Requirement;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Configurable crafting and upgrade costs for the mod's weapons: one "Item:amount" list per level (level 1 is the craft,
    /// 2-4 are the upgrades), written into the weapon's recipe and answered per level through a patch on Piece.Requirement.GetAmount.
    ///
    /// Fallbacks (all logged):
    ///  - per level, for a bad entry: that level's default is used
    ///  - whole, when the GetAmount patch does not answer: the configured craft costs with the classic per-level amounts,
    ///    so the upgrades follow the game's own rule
    /// </summary>
    internal static class UpgradeCosts
    {
        internal readonly struct Row
        {
            public readonly string Item;

            public readonly int Craft;

            public readonly int PerLevel;

            public Row(string item, int craft, int perLevel)
            {
                this.Item = item;
                this.Craft = craft;
                this.PerLevel = perLevel;
            }

            public Row(string item, int craft) : this(item, craft, 0) { }

            /// <summary>One upgrade level's material and its amount.</summary>
            public Row(string item, float amount) : this(item, Mathf.RoundToInt(amount), 0) { }
        }

        internal sealed class Path
        {
            public string Prefab;
            public string Weapon;
            public string Section;
            public int WeaponId;
            /// <summary>What the weapons cost in 0.3.0 (the classic recipe), for the fallbacks. Null = there is nothing to fall back on.</summary>
            public Row[] Classic;
            // The defaults, written here in one place.
            public string Craft;
            public string Level2;
            public string Level3;
            public string Level4;
            /// <summary>A level's default written as rows instead of a list.</summary>
            public Row[] Upgrade2 { set { this.Level2 = List(value); } }
            public Row[] Upgrade3 { set { this.Level3 = List(value); } }
            public Row[] Upgrade4 { set { this.Level4 = List(value); } }
            private static string List(Row[] rows) => string.Join(", ", Array.ConvertAll(rows, r => r.Item + ":" + r.Craft));
            /// <summary>Where each level's default materials are hunted, for the tooltip and the config description. Null = no mention.</summary>
            public string Where2;
            public string Where3;
            public string Where4;
            internal bool Active;
            internal bool Fallback;
            internal string CostSection { get { return (this.Section ?? this.Weapon) + " - Costs"; } }
            internal string Default(int level)
            {
                switch (level)
                {
                    case 2: return this.Level2;
                    case 3: return this.Level3;
                    default: return level <= 1 ? this.Craft : this.Level4;
                }
            }
            internal string Where(int level)
            {
                switch (level)
                {
                    case 2: return this.Where2;
                    case 3: return this.Where3;
                    case 4: return this.Where4;
                    default: return null;
                }
            }
            internal static string Key(int level)
            {
                return level <= 1 ? "Craft materials" : "Level " + level + " materials";
            }
            internal int ClassicPerLevel(string item)
            {
                if (this.Classic != null)
                {
                    foreach (Row r in this.Classic) { if (r.Item == item) return r.PerLevel; }
                }
                return 0;
            }
            /// <summary>Adds the weapon's upgrade line or its materials' hint to the weapon's tooltip.</summary>
            internal void TooltipLine(TipLines t)
            {
                NextUpgrade(this, t);
            }
            internal readonly ConfigEntry<string>[] Entries = new ConfigEntry<string>[5];
            internal readonly string[] Hints = new string[5];
        }

        internal static IList<Path> Paths { get { return s_paths; } }

        public const string Section = "Upgrades";

        // The places they are hunted, in the tooltip (the game's own biome names).
        public const string Swamp = "$oly_where_swamp";
        public const string Mountains = "$oly_where_mountains";
        public const string Plains = "$oly_where_plains";
        public const string Mistlands = "$oly_where_mistlands";
        public const string MistlandsEnd = "$oly_where_queen";
        public const string Ashlands = "$oly_where_ashlands";
        public const string AshlandsEnd = "$oly_where_fader";
        public const string BlackForest = "$oly_where_blackforest";
        public const string DeepNorth = "$oly_where_deepnorth";

        /// <summary>The English texts of this class's tokens.</summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "oly_next_upgrade", "Next upgrade (level {0})" },
            { "oly_this_upgrade", "This upgrade (level {0})" },
            { "oly_where_blackforest", "Black Forest" },
            { "oly_where_swamp", "Swamp" },
            { "oly_where_mountains", "Mountains" },
            { "oly_where_plains", "Plains" },
            { "oly_where_mistlands", "Mistlands" },
            { "oly_where_queen", "end of the Mistlands" },
            { "oly_where_ashlands", "Ashlands" },
            { "oly_where_fader", "end of the Ashlands" },
            { "oly_where_deepnorth", "Deep North" },
        };

        private struct Cost
        {
            public string Item;
            public int Amount;
        }

        private static readonly List<Path> s_paths = new List<Path>();

        // The per-level amounts of the rows this class wrote, keyed by the row itself (reference equality, see SameObject).
        private static readonly Dictionary<Piece.Requirement, int[]> s_levels = new Dictionary<Piece.Requirement, int[]>(SameObject.Instance);

        // null until the upgrade-cost patch is checked; then whether its answer checks out
        private static bool? s_patchAnswers;
        private static bool s_checked;

        // Recipes found by the crafted item's prefab name, valid for the ObjectDB they were found in
        private static readonly Dictionary<string, KeyValuePair<ObjectDB, Recipe>> s_recipes = new Dictionary<string, KeyValuePair<ObjectDB, Recipe>>();

        /// <summary>Bind each weapon's crafting cost and its three upgrade levels.</summary>
        public static void BindConfig(ConfigFile cfg, params Path[] paths)
        {
            foreach (Path p in paths)
            {
                if (p == null) continue;
                s_paths.Add(p);
                for (int lvl = 1; lvl <= 4; lvl++)
                {
                    string what = lvl == 1
                        ? "What crafting the " + p.Weapon + " costs. Changing it also changes when an undiscovered recipe first shows up (the game shows it once you have found all its craft materials)."
                        : "What upgrading the " + p.Weapon + " to level " + lvl + " costs"
                          + (p.Where(lvl) != null ? " (by default: " + (English.TryGetValue(p.Where(lvl).Substring(1), out string e) ? e : p.Where(lvl)) + ")." : ".");
                    p.Entries[lvl] = Cfg.Baked(cfg, p.CostSection, Path.Key(lvl), "",
                        what + " A list like \"Silver:10, Obsidian:5\", using the game's prefab names"
                        + " (case matters: BlackMetal, FlametalNew, QueenDrop ...). Empty = the default: "
                        + p.Default(lvl) + ". A list that can't be used (an unknown item, a Battle Idol, an item with"
                        + " quality levels, one of this mod's weapons, or nothing at all) falls back to the default and the log says why."
                        + " More than 4 materials works, but the crafting panel then flips pages.");
                }
            }
            ItemManager.OnItemsRegistered += CheckLiveRecipes;
        }

        /// <summary>The weapon's 0.3.0 rows (the classic recipe), as the item's requirements.</summary>
        public static void AddClassicRows(ItemConfig cfg, Path p)
        {
            foreach (Row r in p.Classic)
            {
                cfg.AddRequirement(new RequirementConfig(r.Item, r.Craft, r.PerLevel, recover: true));
            }
        }

        /// <summary>
        /// Put the configured costs into the weapon's recipe (level 1 = craft costs, 2-4 = the three upgrades). Otherwise the recipe keeps
        /// the rows written in code, every level paying the game's own rules.
        /// </summary>
        public static void Apply(CustomItem item, Path p)
        {
            Recipe recipe = item?.Recipe?.Recipe;
            if (p == null || !recipe)
            {
                Logger.LogWarning((p?.Weapon ?? "a weapon") + " has no recipe: its upgrade costs are the game's own");
                return;
            }
            if (!PatchAnswers())
            {
                ApplyFallback(recipe, p);
                return;
            }
            try
            {
                List<Cost>[] levels = Resolve(p);
                if (levels == null) return; // nothing usable even after falling back: the recipe keeps its rows in code

                // One row per material, in the order the levels name them: the craft amount is the row's own, levels 2-4
                // are answered from s_levels by the GetAmount patch.
                var names = new List<string>();
                for (int lvl = 1; lvl <= 4; lvl++)
                {
                    foreach (Cost c in levels[lvl]) { if (!names.Contains(c.Item)) names.Add(c.Item); }
                }
                var rows = new List<Requirement>();
                var answers = new List<int[]>();
                foreach (string name in names)
                {
                    rows.Add(new Requirement
                    {
                        m_resItem = Mock<ItemDrop>.Create(name),
                        m_amount = AmountOf(levels[1], name),
                        m_amountPerLevel = p.ClassicPerLevel(name),
                        m_recover = true
                    });
                    var tiers = new int[5];
                    for (int lvl = 2; lvl <= 4; lvl++)
                    {
                        tiers[lvl] = AmountOf(levels[lvl], name);
                    }
                    answers.Add(tiers);
                }
                recipe.m_resources = rows.ToArray();
                for (int i = 0; i < rows.Count; i++)
                {
                    s_levels[rows[i]] = answers[i];
                }
                p.Active = true;
                Logger.LogInfo(p.Weapon + " costs (cross-biome): " + Describe(levels));
            }
            catch (Exception e)
            {
                // The weapon keeps its 0.3.0 recipe.
                Logger.LogError(p.Weapon + ": cross-biome costs not applied, it keeps its 0.3.0 recipe: " + e);
            }
        }

        /// <summary>
        /// The GetAmount patch did not answer: the recipe gets the configured craft costs and the classic per-level amounts of
        /// all the materials they name, so every upgrade follows the game's own rule.
        /// </summary>
        private static void ApplyFallback(Recipe recipe, Path p)
        {
            try
            {
                List<Cost> craft = ResolveLevel(p, 1);
                if (craft == null || p.Classic == null) return; // nothing usable either way: the recipe keeps its rows in code

                var items = new List<string>();
                foreach (Cost c in craft) { if (!items.Contains(c.Item)) items.Add(c.Item); }
                foreach (Row r in p.Classic) { if (!items.Contains(r.Item)) items.Add(r.Item); }

                var rows = new List<Requirement>();
                var costs = new StringBuilder();
                foreach (string item in items)
                {
                    int amount = AmountOf(craft, item);
                    int perLevel = p.ClassicPerLevel(item);
                    if (amount <= 0 && perLevel <= 0) continue;
                    rows.Add(new Requirement { m_resItem = Mock<ItemDrop>.Create(item), m_amount = amount, m_amountPerLevel = perLevel, m_recover = true });
                    costs.Append(costs.Length > 0 ? ", " : "").Append(item).Append(' ').Append(amount).Append('/').Append(perLevel);
                }
                if (rows.Count == 0) return;

                recipe.m_resources = rows.ToArray();
                p.Fallback = true;
                Logger.LogWarning(p.Weapon + ": upgrade pathing inactive, new craft costs with the 0.3.0 upgrade costs "
                    + "(item craft/per level, x1/x2/x4 for levels 2-4): " + costs);
            }
            catch (Exception e)
            {
                Logger.LogError(p.Weapon + ": fallback costs not applied, it keeps its 0.3.0 recipe: " + e);
            }
        }

        // -------------------------------------------------------------------------
        // The per-level costs in the weapon's own tooltip.
        // -------------------------------------------------------------------------

        public static void RegisterTooltip(Path p)
        {
            if (p != null) UnlockTooltips.Register(p.WeaponId, p.TooltipLine);
        }

        private static bool PatchAnswers()
        {
            if (s_patchAnswers.HasValue) return s_patchAnswers.Value;
            // A row the patch knows answers level 3 from its table (7) and level 1 from its own amount (1).
            var test = new Requirement { m_amount = 1, m_amountPerLevel = 1 };
            s_levels[test] = new[] { 0, 0, 0, 7, 0 };
            try
            {
                s_patchAnswers = test.GetAmount(3) == 7 && test.GetAmount(1) == 1;
            }
            catch (Exception) { s_patchAnswers = false; }
            finally { s_levels.Remove(test); }
            if (!s_patchAnswers.Value)
            {
                Logger.LogWarning("upgrade pathing inactive, using the 0.3.0 upgrade costs (the upgrade-cost patch did not answer): crafting keeps the new costs, every upgrade costs its 0.3.0 amount");
            }
            return s_patchAnswers.Value;
        }

        /// <summary>Each level's valid list. One level's bad entry uses that level's default; null when a default can't be used either.</summary>
        private static List<Cost>[] Resolve(Path p)
        {
            var levels = new List<Cost>[5];
            for (int lvl = 1; lvl <= 4; lvl++)
            {
                levels[lvl] = ResolveLevel(p, lvl);
                if (levels[lvl] == null) return null; // the hard default is unusable: the recipe keeps its rows in code
            }
            return levels;
        }

        private static List<Cost> ResolveLevel(Path p, int level)
        {
            string entry = p.CostSection + " / " + Path.Key(level);
            string value = p.Entries[level]?.Value?.Trim();
            if (!string.IsNullOrEmpty(value))
            {
                string why, note;
                if (TryParse(value, out List<Cost> parsed, out why, out note))
                {
                    if (note != null) Logger.LogWarning("\"" + entry + "\": " + note);
                    p.Hints[level] = null;
                    return parsed;
                }
                Logger.LogWarning("\"" + entry + "\" = \"" + value + "\" can't be used (" + why + "): using the default, " + p.Default(level));
            }
            List<Cost> fallback;
            string why2, note2;
            if (!TryParse(p.Default(level), out fallback, out why2, out note2))
            {
                Logger.LogError(p.Weapon + ": the default " + Path.Key(level).ToLowerInvariant() + " (" + p.Default(level) + ") can't be used in this game (" + why2 + "): it keeps its 0.3.0 recipe");
                return null;
            }
            p.Hints[level] = p.Where(level);
            return fallback;
        }

        /// <summary>"Item:amount, Item:amount, ..." &gt;&gt; costs in order, merged when an item is listed twice.</summary>
        private static bool TryParse(string text, out List<Cost> costs, out string why, out string note)
        {
            costs = new List<Cost>();
            why = null;
            note = null;
            var notes = new List<string>();
            foreach (string part in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string e = part.Trim();
                if (e.Length == 0) continue;
                int colon = e.IndexOf(':');
                if (colon <= 0 || colon == e.Length - 1)
                {
                    why = "\"" + e + "\" is not Item:amount";
                    return false;
                }
                string item = e.Substring(0, colon).Trim();
                int amount;
                if (!int.TryParse(e.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || amount < 1 || amount > 9999)
                {
                    why = "\"" + e + "\": the amount must be a whole number from 1 to 9999";
                    return false;
                }
                string unusable = ItemProblem(item);
                if (unusable != null)
                {
                    why = item + " is " + unusable;
                    return false;
                }
                int index = costs.FindIndex(c => c.Item == item);
                if (index >= 0)
                {
                    costs[index] = new Cost { Item = item, Amount = costs[index].Amount + amount };
                    notes.Add(item + " is listed twice, the amounts are added up");
                }
                else
                {
                    costs.Add(new Cost { Item = item, Amount = amount });
                }
            }
            if (costs.Count == 0)
            {
                why = "it lists nothing, and an empty level would be free";
                return false;
            }
            if (costs.Count > 4)
            {
                notes.Add(costs.Count + " materials: the crafting panel shows 4 at a time and flips pages");
            }
            if (notes.Count > 0) note = string.Join("; ", notes.ToArray());
            return true;
        }

        /// <summary>
        /// The reason an item can't be a weapon material, or null when it can. Items registered by other mods count too.
        /// </summary>
        private static string ItemProblem(string name)
        {
            if (name.StartsWith("Upgrader", StringComparison.OrdinalIgnoreCase))
            {
                return "a Battle Idol (it would open the Forge of Potential, which can destroy the weapon)";
            }
            if (name.StartsWith("OLY_", StringComparison.OrdinalIgnoreCase))
            {
                return "one of this mod's own items";
            }
            ItemDrop prefab = PrefabManager.Cache.GetPrefab<ItemDrop>(name);
            if (!prefab)
            {
                GameObject instance = PrefabManager.Instance.GetPrefab(name);
                prefab = instance ? instance.GetComponent<ItemDrop>() : null;
            }
            if (!prefab || prefab.m_itemData?.m_shared == null)
            {
                return "not an item the game knows (prefab names are case-sensitive, e.g. BlackMetal, FlametalNew)";
            }
            if (prefab.m_itemData.m_shared.m_maxQuality > 1)
            {
                return "an item with quality levels (weapons, armour and tools can't be materials)";
            }
            return null;
        }

        private static int AmountOf(List<Cost> list, string item)
        {
            foreach (Cost c in list) { if (c.Item == item) return c.Amount; }
            return 0;
        }

        private static string Describe(List<Cost>[] levels)
        {
            var s = new StringBuilder();
            for (int lvl = 1; lvl <= 4; lvl++)
            {
                if (s.Length > 0) s.Append("; ");
                s.Append(lvl == 1 ? "craft " : "L" + lvl + " ");
                for (int i = 0; i < levels[lvl].Count; i++)
                {
                    s.Append(i > 0 ? ", " : "").Append(levels[lvl][i].Item).Append(' ').Append(levels[lvl][i].Amount);
                }
            }
            return s.ToString();
        }

        private static Recipe FindRecipe(string prefab)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db || db.m_recipes == null) return null;
            KeyValuePair<ObjectDB, Recipe> hit;
            if (s_recipes.TryGetValue(prefab, out hit) && hit.Key == db && hit.Value) return hit.Value;
            Recipe found = null;
            foreach (Recipe r in db.m_recipes)
            {
                if (r && r.m_item && r.m_item.name == prefab) { found = r; break; }
            }
            s_recipes[prefab] = new KeyValuePair<ObjectDB, Recipe>(db, found);
            return found;
        }

        /// <summary>While the crafting panel is drawn, the upgrade cost line; otherwise the hint where the next level's materials are hunted.</summary>
        private static void NextUpgrade(Path p, TipLines t)
        {
            if (CraftPanel.Drawing)
            {
                t.Add(NextUpgradeLine(p, t.Q));
                return;
            }
            int next = t.Q + 1;
            if (next > 4 || !p.Active || p.Hints[next] == null) return;
            t.Where(next, L(p.Hints[next]));
        }

        /// <summary>"Next upgrade (level 2): 2 Silver, 1 Obsidian" (empty past level 4, or when the weapon has no recipe).</summary>
        private static string NextUpgradeLine(Path p, int quality)
        {
            int q = Quality.Clamp(quality);
            // While the crafting panel is drawn, from level 2 on the line names the level shown rather than the one after it.
            bool forPanel = CraftPanel.Drawing && q >= 2;
            int next = forPanel ? q : q + 1;
            if (next > 4) return "";
            Recipe recipe = FindRecipe(p.Prefab);
            if (!recipe || recipe.m_resources == null) return "";
            var costs = new StringBuilder();
            bool authored = false;
            foreach (Requirement r in recipe.m_resources)
            {
                if (r == null || !r.m_resItem || r.m_upgraderResource) continue;
                if (s_levels.ContainsKey(r)) authored = true;
                int amount = r.GetAmount(next);
                if (amount <= 0) continue;
                if (costs.Length > 0) costs.Append(", ");
                costs.Append(amount).Append(' ').Append(L(r.m_resItem.m_itemData.m_shared.m_name));
            }
            if (costs.Length == 0) return "";
            string attach = p.Active && authored && p.Hints[next] != null ? " (" + L(p.Hints[next]) + ")" : "";
            string announce = L(forPanel ? "$oly_this_upgrade" : "$oly_next_upgrade").Replace("{0}", next.ToString());
            return "<color=orange>" + announce + "</color>: " + costs + attach;
        }

        private static string L(string token)
        {
            return LocalizationManager.Instance.TryTranslate(token);
        }

        // -------------------------------------------------------------------------
        // The live recipes, checked against the item database. A later recipe replacement (or another mod removing a piece
        // from it) then shows up in the log instead of being silently inherited.
        // -------------------------------------------------------------------------

        private static void CheckLiveRecipes()
        {
            if (s_checked) return;
            ObjectDB db = ObjectDB.instance;
            if (!db || db.m_recipes == null) return;
            s_checked = true;
            foreach (Path p in s_paths)
            {
                try { Check(p); }
                catch (Exception e) { Logger.LogWarning(p.Weapon + ": recipe check failed: " + e.Message); }
            }
        }

        private static void Check(Path p)
        {
            Recipe recipe = FindRecipe(p.Prefab);
            if (!recipe)
            {
                Logger.LogWarning(p.Weapon + ": no recipe in the game (did another mod remove it?)");
                return;
            }
            Requirement[] rows = recipe.m_resources ?? new Requirement[0];
            var seen = new List<string>();
            bool replaced = false;
            foreach (Requirement r in rows)
            {
                if (r == null) continue;
                if (s_levels.ContainsKey(r)) replaced = true;
                ItemDrop item = r.m_resItem;
                if (!item)
                {
                    seen.Add("a row without an item");
                    continue;
                }
                string name = item.name;
                if (name.StartsWith("JVLmock_", StringComparison.Ordinal))
                {
                    seen.Add(name.Substring("JVLmock_".Length) + " was not found in the game (that row can never be paid)");
                }
                if (r.m_upgraderResource || name.StartsWith("Upgrader", StringComparison.OrdinalIgnoreCase))
                {
                    seen.Add(name + " is a Battle Idol (added by another mod? It opens the Forge of Potential, which can destroy the weapon)");
                }
                if (item.m_itemData?.m_shared != null && item.m_itemData.m_shared.m_maxQuality > 1)
                {
                    seen.Add(name + " has quality levels");
                }
                if (name.StartsWith("OLY_", StringComparison.OrdinalIgnoreCase))
                {
                    seen.Add(name + " is one of this mod's own items");
                }
            }
            if (p.Active && !replaced)
            {
                Logger.LogInfo(p.Weapon + ": another mod replaced its recipe rows; they use the game's own upgrade formula");
            }
            // What each level of the live recipe costs.
            var levelsText = new StringBuilder();
            for (int lvl = 1; lvl <= 4; lvl++)
            {
                int itemsInLevel = 0;
                levelsText.Append(lvl == 1 ? "craft " : "; L" + lvl + " ");
                foreach (Requirement r in rows)
                {
                    if (r == null || !r.m_resItem) continue;
                    int amount = r.GetAmount(lvl);
                    if (amount <= 0) continue;
                    levelsText.Append(itemsInLevel > 0 ? ", " : "").Append(r.m_resItem.name).Append(' ').Append(amount);
                    itemsInLevel++;
                }
                if (itemsInLevel == 0) levelsText.Append("nothing");
                if (lvl >= 2 && itemsInLevel == 0) seen.Add("level " + lvl + " costs nothing");
                if (itemsInLevel > 4) seen.Add("level " + lvl + " shows " + itemsInLevel + " materials (the crafting panel flips pages)");
            }
            string origin = p.Active && replaced ? "cross-biome" : p.Fallback ? "upgrade pathing inactive: the new craft costs, the 0.3.0 upgrade costs" : "the 0.3.0 recipe";
            Logger.LogInfo(p.Weapon + " costs in game (" + origin + "): " + levelsText);
            foreach (string s in seen) Logger.LogWarning(p.Weapon + " recipe: " + s);
        }

        private static Path OurPath(Recipe recipe)
        {
            if (!recipe || !recipe.m_item) return null;
            string prefab = recipe.m_item.name;
            foreach (Path p in s_paths)
            {
                if (p.Prefab == prefab) return p;
            }
            return null;
        }

        // True while the game draws the crafting panel (InventoryGui.UpdateRecipe): the prefix starts it, the finalizer stops it.
        [HarmonyPatch]
        private static class CraftPanel
        {
            internal static bool Drawing;
            private static MethodBase s_target;

            [HarmonyPrepare]
            private static bool Prepare()
            {
                if (s_target != null) return true;
                s_target = AccessTools.Method(typeof(InventoryGui), "UpdateRecipe", new[] { typeof(Player), typeof(float) });
                if (s_target == null) Logger.LogInfo("InventoryGui.UpdateRecipe not found (game update?): the upgrade tab's cost line says \"Next upgrade\"");
                return s_target != null;
            }

            [HarmonyTargetMethod]
            private static MethodBase Target() { return s_target; }

            [HarmonyPrefix]
            private static void Prefix() { Drawing = true; }

            [HarmonyFinalizer]
            private static void Finalizer() { Drawing = false; }
        }

        private sealed class SameObject : IEqualityComparer<Piece.Requirement>
        {
            public static readonly SameObject Instance = new SameObject();

            public bool Equals(Piece.Requirement a, Piece.Requirement b) { return ReferenceEquals(a, b); }

            public int GetHashCode(Piece.Requirement r) { return RuntimeHelpers.GetHashCode(r); }
        }

        // Levels 2-4 of a row this class wrote are answered from its table in s_levels.
        [HarmonyPatch]
        private static class GetAmountPatch
        {
            private static MethodBase s_target;

            [HarmonyPrepare]
            private static bool Prepare()
            {
                if (s_target != null) return true;
                s_target = AccessTools.Method(typeof(Piece.Requirement), "GetAmount", new[] { typeof(int) });
                if (s_target == null) Logger.LogWarning("Piece.Requirement.GetAmount not found (game update?): upgrade pathing is off");
                return s_target != null;
            }

            [HarmonyTargetMethod]
            private static MethodBase Target() { return s_target; }

            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                if (qualityLevel < 2 || qualityLevel > 4 || s_levels.Count == 0) return;
                int[] amounts;
                if (s_levels.TryGetValue(__instance, out amounts)) __result = amounts[qualityLevel];
            }
        }

        /// <summary>
        /// Takes back materials the inventory regains while one of this mod's weapons is crafted or upgraded away from an upgrader
        /// station: more of an item than before crafting (or than was left after paying, less the charge) is a refund the recipe
        /// never charged.
        /// </summary>
        [HarmonyPatch]
        private static class RefundGuard
        {
            // The crafting in flight, for RefundSnapshot. Set on every DoCrafting attempt, never left from before.
            internal static State Active;

            private static MethodBase s_target;
            private static AccessTools.FieldRef<InventoryGui, Recipe> s_craftRecipe;
            private static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_upgradeItem;
            private static AccessTools.FieldRef<InventoryGui, bool> s_multiCrafting;
            // Humanoid's hidden hand items: a material there counts as worn.
            private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenLeft;
            private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenRight;

            internal sealed class State
            {
                public Player Player;
                public Inventory Inventory;
                public Requirement[] Rows;
                // per item name: the count before crafting, what this crafting charges, and the count right after paying
                public Dictionary<string, int> Before;
                public Dictionary<string, int> Charge;
                public Dictionary<string, int> AfterConsume;
                // the inventory's items before crafting
                public List<ItemDrop.ItemData> Held;
                // the charged materials the player wore at craft time
                public List<ItemDrop.ItemData> Worn;
                public string Weapon;
            }

            [HarmonyPrepare]
            private static bool Prepare()
            {
                if (s_target != null) return true;
                try
                {
                    s_craftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
                    s_upgradeItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
                    s_target = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) });
                }
                catch (Exception e)
                {
                    s_target = null;
                    Logger.LogWarning("crafting refund guard not installed: " + e.Message);
                    return false;
                }
                if (s_target == null)
                {
                    Logger.LogWarning("InventoryGui.DoCrafting not found (game update?): no crafting refund guard");
                    return false;
                }
                // optional access: without it, every crafting counts as a single one
                try { s_multiCrafting = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting"); }
                catch (Exception) { s_multiCrafting = null; }
                try
                {
                    s_hiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
                    s_hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
                }
                catch (Exception) { s_hiddenRight = null; s_hiddenLeft = null; }
                return true;
            }

            [HarmonyTargetMethod]
            private static MethodBase Target() { return s_target; }

            [HarmonyPrefix]
            private static void Prefix(InventoryGui __instance, Player player, out State __state)
            {
                __state = null;
                Active = null; // never left from the crafting before, whatever the way out of this one
                try
                {
                    Recipe recipe = s_craftRecipe.Invoke(__instance);
                    Path p = OurPath(recipe);
                    Inventory inv = player ? player.GetInventory() : null;
                    if (p == null || inv == null || recipe.m_resources == null) return; // not one of ours, or nothing to guard

                    CraftingStation station = player.GetCurrentCraftingStation();
                    if (station && station.m_upgrader) return; // a Battle Idol can cost less on purpose

                    // the quality this crafting makes: an upgrade, or the first weapon
                    ItemDrop.ItemData upgrading = s_upgradeItem.Invoke(__instance);
                    int toQuality = upgrading != null ? upgrading.m_quality + 1 : 1;
                    int multi = 1;
                    if (upgrading == null && s_multiCrafting != null && s_multiCrafting.Invoke(__instance))
                    {
                        multi = Mathf.Max(1, __instance.m_multiCraftAmount);
                    }

                    var before = new Dictionary<string, int>();
                    var charge = new Dictionary<string, int>();
                    foreach (Requirement r in recipe.m_resources)
                    {
                        string name = r?.m_resItem?.m_itemData?.m_shared?.m_name;
                        if (string.IsNullOrEmpty(name)) continue;
                        if (!before.ContainsKey(name)) { before[name] = inv.CountItems(name, -1, false); charge[name] = 0; }
                        if (!r.m_upgraderResource) charge[name] += Mathf.Max(0, r.GetAmount(toQuality)) * multi;
                    }
                    __state = new State
                    {
                        Player = player,
                        Inventory = inv,
                        Rows = recipe.m_resources,
                        Before = before,
                        Charge = charge,
                        Held = new List<ItemDrop.ItemData>(inv.GetAllItems()),
                        Worn = WornMaterials(player, inv, charge),
                        Weapon = What(p, upgrading)
                    };
                    Active = __state;
                }
                catch (Exception e) { __state = null; Active = null; Logger.LogDebug("refund guard: " + e.Message); }
            }

            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(State __state)
            {
                Active = null;
                if (__state == null) return;
                UnequipConsumed(__state);
                try
                {
                    foreach (KeyValuePair<string, int> kv in __state.Before)
                    {
                        string item = kv.Key;
                        int after = __state.Inventory.CountItems(item, -1, false);
                        int charged;
                        int craftCost = __state.Charge.TryGetValue(item, out charged) ? charged : 0;
                        int extra;
                        bool taxed = false;
                        if (craftCost > 0 && __state.AfterConsume != null
                            && __state.AfterConsume.TryGetValue(item, out int afterConsume))
                        {
                            // measured from right after paying: more than the charge came back
                            extra = after - afterConsume - craftCost;
                            taxed = true;
                        }
                        else
                        {
                            extra = after - kv.Value;
                        }
                        if (extra <= 0) continue;
                        int kept = TakeBack(__state, item, extra);
                        if (kept < extra) Logger.LogInfo("crafting refund: " + (extra - kept) + " " + L(item) + " kept (could not tell the refunded one from yours)");
                        if (kept <= 0) continue;
                        string msg = kept + " " + L(item);
                        if (taxed) Logger.LogInfo("crafting refund taken back: " + msg + " (the refund was more than " + __state.Weapon + " charged for it, " + craftCost + ")");
                        else Logger.LogInfo("crafting refund taken back: " + msg + " (" + __state.Weapon + " did not charge it)");
                        if (__state.Player) __state.Player.Message(MessageHud.MessageType.TopLeft, "Refund taken back: " + msg + (taxed ? " (more than this level charged)" : " (not charged)"));
                    }
                }
                catch (Exception e) { Logger.LogWarning("refund guard: " + e.Message); }
            }

            // The charged materials the player has equipped (or hidden in a hand), so they can be unequipped if crafting takes them.
            private static List<ItemDrop.ItemData> WornMaterials(Player player, Inventory inv, Dictionary<string, int> charge)
            {
                List<ItemDrop.ItemData> worn = null;
                ItemDrop.ItemData hiddenLeft = s_hiddenLeft != null ? s_hiddenLeft.Invoke(player) : null;
                ItemDrop.ItemData hiddenRight = s_hiddenRight != null ? s_hiddenRight.Invoke(player) : null;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    string name = it?.m_shared?.m_name;
                    if (name == null || !charge.TryGetValue(name, out int needed) || needed <= 0) continue;
                    if (!it.m_equipped && !player.IsItemEquiped(it) && it != hiddenLeft && it != hiddenRight) continue;
                    if (worn == null) worn = new List<ItemDrop.ItemData>();
                    worn.Add(it);
                }
                return worn;
            }

            private static void UnequipConsumed(State s)
            {
                // A worn material that crafting took out of the inventory is unequipped.
                if (s.Worn == null || !s.Player) return;
                try
                {
                    foreach (ItemDrop.ItemData it in s.Worn)
                    {
                        if (it == null || s.Inventory.ContainsItem(it)) continue; // still there
                        s.Player.UnequipItem(it, false);
                        Logger.LogInfo(s.Weapon + " took your worn " + L(it.m_shared.m_name) + ", so it was unequipped");
                    }
                }
                catch (Exception e) { Logger.LogWarning("worn material not unequipped after crafting: " + e.Message); }
            }

            // Removes up to `extra` of the item, newest stacks first: first the stacks the inventory did not hold before crafting,
            // then held stacks of a stackable item; equipped ones are spared. Returns how many were removed.
            private static int TakeBack(State s, string item, int extra)
            {
                List<ItemDrop.ItemData> items = s.Inventory.GetAllItems();
                int left = extra;
                for (int tier = 0; tier < 2 && left > 0; tier++)
                {
                    for (int i = items.Count - 1; i >= 0 && left > 0; i--)
                    {
                        ItemDrop.ItemData it = items[i];
                        if (it?.m_shared == null || it.m_shared.m_name != item || it.m_equipped) continue;
                        bool held = s.Held != null && s.Held.Exists(h => h == it);
                        if (tier == 0 ? held : (!held || it.m_shared.m_maxStackSize <= 1)) continue;
                        int take = Mathf.Min(left, it.m_stack);
                        if (take > 0 && s.Inventory.RemoveItem(it, take)) left -= take;
                    }
                }
                return extra - left;
            }

            [HarmonyFinalizer]
            private static void Finalizer() { Active = null; }

            private static string What(Path p, ItemDrop.ItemData upgrading)
            {
                return upgrading == null ? "crafting the " + p.Weapon : "the " + p.Weapon + "'s level " + (upgrading.m_quality + 1) + " upgrade";
            }
        }

        /// <summary>
        /// Counts the guarded materials right after the game paid for the crafting, so a refund is measured against what was
        /// actually charged.
        /// </summary>
        [HarmonyPatch]
        private static class RefundSnapshot
        {
            private static MethodBase s_target;

            [HarmonyPrepare]
            private static bool Prepare()
            {
                if (s_target != null) return true;
                s_target = AccessTools.Method(typeof(Player), "ConsumeResources", new[] { typeof(Requirement[]), typeof(int), typeof(int), typeof(int) });
                if (s_target == null) Logger.LogInfo("Player.ConsumeResources not found (game update?): the crafting refund guard counts from before crafting");
                return s_target != null;
            }

            [HarmonyTargetMethod]
            private static MethodBase Target() { return s_target; }

            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            private static void Postfix(Player __instance, Requirement[] requirements)
            {
                RefundGuard.State s = RefundGuard.Active;
                if (s == null || __instance != s.Player || !ReferenceEquals(requirements, s.Rows)) return;
                try
                {
                    var after = new Dictionary<string, int>();
                    foreach (string name in s.Before.Keys)
                    {
                        after[name] = s.Inventory.CountItems(name, -1, false);
                    }
                    s.AfterConsume = after;
                }
                catch (Exception e) { s.AfterConsume = null; Logger.LogDebug("refund guard snapshot: " + e.Message); }
            }
        }
    }
}
