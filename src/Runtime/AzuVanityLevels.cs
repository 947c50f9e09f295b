/*
 * Adds level awareness to AzuExtendedPlayerInventory's Vanity panel through reflection and Harmony
 * patches, binding every Azu type, method and field by name. Install finds Azu's assembly in the
 * BepInEx Chainloader and calls InstallLooks first. InstallLooks patches only when every delegate,
 * key constant and VisEquipment field binds, and then sets s_looksOn, which gates InstallPicker
 * and ArmorLevel. The equip prefixes build leveled items with variant 0, and LooksPostfix later
 * turns the Vanity variant into a level and applies it to OlyQualityLook components, remembering
 * per copy what it drew. The picker patches give each leveled item one Vanity cell per level icon,
 * with a level tooltip and the level icon.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime;

/// <summary>
/// Makes AzuExtendedPlayerInventory's Vanity page show our items at their levels:
///
///  - the worn copy (VisEquipment) is redrawn with the OlyQualityLook of the level Vanity
///    picked for its slot;
///  - the Vanity item list gets one entry per level of each of our items, each with its
///    level icon and a tooltip naming the level.
///
/// All of it binds by name and degrades to leaving Vanity as it was: without Azu, or when a
/// method or field is missing.
/// </summary>
internal static class AzuVanityLevels
{
    /// <summary>
    /// Used both to find Azu in the Chainloader and as the "after" ordering for the equip prefixes.
    /// </summary>
    private const string AzuGuid = "Azumatt.AzuExtendedPlayerInventory";
    /// <summary>
    /// Prefixed to each Azu type name that is looked up.
    /// </summary>
    private const string Ns = "AzuEPI.Game.Panels.Vanity.";

    /// <summary>
    /// Set before any lookup, so a second Install call returns at once even when the first one
    /// found nothing.
    /// </summary>
    private static bool s_installed;
    /// <summary>
    /// True only once InstallLooks has applied its patches; InstallPicker and ArmorLevel check it
    /// first.
    /// </summary>
    private static bool s_looksOn;
    /// <summary>
    /// Lets Warn log just the first runtime failure across all patches, since the looks postfix can
    /// fail on every visual update.
    /// </summary>
    private static bool s_warned;

    /// <summary>
    /// Azu's CreateCell, which CreateCellPrefix invokes itself once per level.
    /// </summary>
    private static MethodInfo s_createCell;
    private static FieldInfo s_cellItem;
    private static FieldInfo s_cellVariant;

    /// <summary>
    /// Bound to Azu's VanityHelper; each takes the VisEquipment and a ZDO key and returns the int
    /// stored under it.
    /// </summary>
    private static Func<VisEquipment, int, int> s_value;
    private static Func<VisEquipment, int, int> s_variant;
    /// <summary>
    /// Maps an item hash to Azu's weapon category object, or null; its Key and VariantKey fields
    /// are read through the two FieldInfos below.
    /// </summary>
    private static Func<int, object> s_categoryOf;
    private static FieldInfo s_catKey;
    private static FieldInfo s_catVariantKey;
    /// <summary>
    /// Caches the (key, variantKey) pair per item hash, so each hash needs the category reflection
    /// only once.
    /// </summary>
    private static readonly Dictionary<int, KeyValuePair<int, int>> s_weaponKeys = new();

    /// <summary>
    /// Azu's weapon vanity setting, read through BoxedValue; when it is null, weapons count as on.
    /// </summary>
    private static ConfigEntryBase s_weaponOption;
    private static bool s_weaponOn = true;
    /// <summary>
    /// Starts at -10 so that the first WeaponVanityOn call is more than a second past it and reads
    /// the option.
    /// </summary>
    private static float s_weaponOnRead = -10f;

    /// <summary>
    /// ZDO key constants read from VanityZdoKeys; 0 means the constant was not found.
    /// </summary>
    private static int s_chestKey;
    private static int s_chestVar;
    private static int s_legsKey;
    private static int s_legsVar;
    private static int s_helmetKey;
    private static int s_helmetVar;
    private static int s_shoulderKey;
    private static int s_shoulderVar;

    /// <summary>
    /// Reentrancy guard: CreateCellPrefix calls CreateCell itself, which runs this prefix again.
    /// </summary>
    private static bool s_inCreate;

    /// <summary>
    /// Refs to private VisEquipment fields; each is null when its field was not found, and
    /// InstallLooks refuses to patch if any is null.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> CurRight = Field<int>("m_currentRightItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> CurLeft = Field<int>("m_currentLeftItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> CurRightBack = Field<int>("m_currentRightBackItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> CurLeftBack = Field<int>("m_currentLeftBackItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> CurShoulder = Field<int>("m_currentShoulderItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> QRight = Field<int>("m_currentRightItemQuality");
    private static readonly AccessTools.FieldRef<VisEquipment, int> QLeft = Field<int>("m_currentLeftItemQuality");
    private static readonly AccessTools.FieldRef<VisEquipment, int> QRightBack = Field<int>("m_currentRightBackItemQuality");
    private static readonly AccessTools.FieldRef<VisEquipment, int> QLeftBack = Field<int>("m_currentLeftBackItemQuality");
    private static readonly AccessTools.FieldRef<VisEquipment, int> QShoulder = Field<int>("m_currentShoulderItemQuality");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> InstRight = Field<GameObject>("m_rightItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> InstLeft = Field<GameObject>("m_leftItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> InstRightBack = Field<GameObject>("m_rightBackItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> InstLeftBack = Field<GameObject>("m_leftBackItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> InstShoulder = Field<List<GameObject>>("m_shoulderItemInstances");

    /// <summary>
    /// Catches the lookup failure and returns null, so a missing field does not break the static
    /// initialisation of the whole class.
    /// </summary>
    private static AccessTools.FieldRef<VisEquipment, T> Field<T>(string name)
    {
        try
        {
            return AccessTools.FieldRefAccess<VisEquipment, T>(name);
        }
        catch
        {
            return null;
        }
    }

    public static void Install(Harmony harmony)
    {
        if (s_installed || harmony == null) { return; }
        s_installed = true;

        Assembly asm;
        string version;
        try
        {
            // Returns without a log when Azu is not loaded or has no live instance; the catch is
            // for failures of the lookup itself.
            if (!Chainloader.PluginInfos.TryGetValue(AzuGuid, out var info) || info == null || !info.Instance) { return; }
            asm = info.Instance.GetType().Assembly;
            // Used only in the log line; "?" when there is no version metadata.
            version = info.Metadata?.Version?.ToString() ?? "?";
        }
        catch (Exception e)
        {
            Logger.LogWarning("AzuExtendedPlayerInventory Vanity compatibility not installed (" + e.Message + ")");
            return;
        }

        var done = new List<string>(2);
        if (InstallLooks(harmony, asm)) { done.Add("the picked level drawn"); }
        // Picking a level cell stores its index as the Vanity variant, which only the looks
        // patches turn into a level, so the picker needs them.
        if (s_looksOn && InstallPicker(harmony, asm)) { done.Add("four level entries per item"); }
        if (done.Count > 0)
        {
            Logger.LogInfo("AzuExtendedPlayerInventory " + version + " found: Vanity gets " + string.Join(", ", done));
        }
    }

    private static bool InstallLooks(Harmony harmony, Assembly asm)
    {
        try
        {
            // Each lookup passes throwOnError false, so a missing type becomes null and makes the
            // Bind and Key calls that use it return null or 0.
            var helper = asm.GetType(Ns + "VanityHelper", false);
            var weapon = asm.GetType(Ns + "WeaponVanity", false);
            var category = asm.GetType(Ns + "WeaponVanityCategory", false);
            var keys = asm.GetType(Ns + "VanityZdoKeys", false);
            var plugin = asm.GetType("AzuEPI.AzuExtendedPlayerInventoryPlugin", false);
            // The shared (VisEquipment, int) signature of GetVanityValue and GetVanityVariant.
            var two = new[] { typeof(VisEquipment), typeof(int) };

            s_value = Bind<Func<VisEquipment, int, int>>(helper, "GetVanityValue", two);
            s_variant = Bind<Func<VisEquipment, int, int>>(helper, "GetVanityVariant", two);
            s_categoryOf = Bind<Func<int, object>>(weapon, "ForItemHash", new[] { typeof(int) });
            s_catKey = category?.GetField("Key", BindingFlags.Instance | BindingFlags.Public);
            s_catVariantKey = category?.GetField("VariantKey", BindingFlags.Instance | BindingFlags.Public);
            // May stay null when the plugin type or field is absent; WeaponVanityOn then treats
            // weapon vanity as on.
            s_weaponOption = plugin?.GetField("WeaponVanityOption", BindingFlags.Static | BindingFlags.Public)?
                .GetValue(null) as ConfigEntryBase;

            s_chestKey = Key(keys, "Chest");
            s_chestVar = Key(keys, "ChestVariant");
            s_legsKey = Key(keys, "Legs");
            s_legsVar = Key(keys, "LegsVariant");
            s_helmetKey = Key(keys, "Helmet");
            s_helmetVar = Key(keys, "HelmetVariant");
            s_shoulderKey = Key(keys, "Shoulder");
            s_shoulderVar = Key(keys, "ShoulderVariant");

            // All or nothing: any missing delegate, field or key skips every looks patch, so the
            // game never runs with some of them alone.
            if (s_value == null || s_variant == null || s_categoryOf == null
                || s_catKey == null || s_catVariantKey == null
                || s_chestKey == 0 || s_chestVar == 0 || s_legsKey == 0 || s_legsVar == 0
                || s_helmetKey == 0 || s_helmetVar == 0 || s_shoulderKey == 0 || s_shoulderVar == 0
                || CurRight == null || CurLeft == null || CurRightBack == null || CurLeftBack == null
                || CurShoulder == null
                || QRight == null || QLeft == null || QRightBack == null || QLeftBack == null
                || QShoulder == null
                || InstRight == null || InstLeft == null || InstRightBack == null || InstLeftBack == null
                || InstShoulder == null)
            {
                return Skip("the picked level drawn", "a method or field was not found");
            }

            var vis = typeof(VisEquipment);
            // Priority 200 with "after" Azu puts these prefixes after Azu's, so they see the
            // variant Azu set.
            var after = new[] { AzuGuid };
            HarmonyMethod Pre(string name)
            {
                // Runs after Azu's own prefixes.
                return new HarmonyMethod(typeof(AzuVanityLevels), name) { after = after, priority = 200 };
            }

            // Only these three equip methods get the variant reset; each prefix sets variant 0 for
            // leveled items.
            harmony.Patch(AccessTools.Method(vis, "SetLeftHandEquipped"), prefix: Pre("LeftHandPrefix"));
            harmony.Patch(AccessTools.Method(vis, "SetBackEquipped"), prefix: Pre("BackPrefix"));
            harmony.Patch(AccessTools.Method(vis, "SetShoulderEquipped"), prefix: Pre("ShoulderPrefix"));
            // A postfix, so it reads the instances and qualities the game has just set for the new
            // equipment.
            harmony.Patch(AccessTools.Method(vis, "UpdateEquipmentVisuals"),
                postfix: new HarmonyMethod(typeof(AzuVanityLevels), nameof(LooksPostfix)));
            s_looksOn = true;
            return true;
        }
        catch (Exception e)
        {
            return Skip("the picked level drawn", e.Message);
        }
    }

    private static bool InstallPicker(Harmony harmony, Assembly asm)
    {
        try
        {
            var controller = asm.GetType(Ns + "VanityPanelController", false);
            // The exact parameter list must match; any other signature gives null and the picker
            // is skipped.
            s_createCell = controller?.GetMethod("CreateCell",
                BindingFlags.Static | BindingFlags.NonPublic, null,
                new[] { typeof(GameObject), typeof(GridLayoutGroup), typeof(ItemDrop.ItemData), typeof(VisSlot), typeof(int) }, null);
            var lookup = asm.GetType(Ns + "VanityLookup", false);
            var tryGetIcon = lookup?.GetMethod("TryGetIcon",
                BindingFlags.Static | BindingFlags.NonPublic, null,
                new[] { typeof(int), typeof(int), typeof(Sprite).MakeByRefType() }, null);

            // CreateCell is required; the Awake and TryGetIcon patches are optional extras.
            if (s_createCell == null)
            {
                return Skip("four level entries per item", "VanityPanelController.CreateCell not found");
            }
            harmony.Patch(s_createCell, prefix: new HarmonyMethod(typeof(AzuVanityLevels), nameof(CreateCellPrefix)));

            var cell = asm.GetType(Ns + "VanityCell", false);
            s_cellItem = cell?.GetField("Item", BindingFlags.Instance | BindingFlags.NonPublic);
            s_cellVariant = cell?.GetField("Variant", BindingFlags.Instance | BindingFlags.NonPublic);
            var awake = cell?.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            // The Awake postfix needs both cell fields to read the item and the level index.
            if (awake != null && s_cellItem != null && s_cellVariant != null)
            {
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(AzuVanityLevels), nameof(CellAwakePostfix)));
            }
            else
            {
                Logger.LogWarning("AzuExtendedPlayerInventory Vanity: VanityCell.Awake not found; the level tooltips may be empty");
            }

            if (tryGetIcon != null)
            {
                // Level entries show the icon of their level.
                harmony.Patch(tryGetIcon, postfix: new HarmonyMethod(typeof(AzuVanityLevels), nameof(TryGetIconPostfix)));
            }
            return true;
        }
        catch (Exception e)
        {
            return Skip("four level entries per item", e.Message);
        }
    }

    private static T Bind<T>(Type type, string name, Type[] args) where T : class
    {
        // Searches public and non-public static methods with exactly these parameter types;
        // CreateDelegate with throwOnBindFailure false yields null when the signature does not fit
        // T.
        var m = type?.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        return m == null ? null : Delegate.CreateDelegate(typeof(T), m, false) as T;
    }

    private static int Key(Type keys, string name)
    {
        var f = keys?.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // A missing field or one that is not an int gives 0, the same value InstallLooks treats as
        // not found.
        return f != null && f.FieldType == typeof(int) ? (int)f.GetValue(null) : 0;
    }

    /// <summary>
    /// Returns false, so the install methods can report failure with a single return Skip(...).
    /// </summary>
    private static bool Skip(string what, string why)
    {
        Logger.LogWarning("AzuExtendedPlayerInventory Vanity: " + what + " skipped (" + why + "); Vanity shows level 1 of our items");
        return false;
    }

    private static void Warn(string what, Exception e)
    {
        if (s_warned) { return; }
        s_warned = true;
        Logger.LogWarning("AzuExtendedPlayerInventory Vanity levels: " + what + " failed: " + e.Message);
    }

    // One cell per level, each made with the level icons in place of the item's own; Azu's
    // cell is made only when none of them could be added.

    private static bool CreateCellPrefix(GameObject slotPrefab, GridLayoutGroup grid, ItemDrop.ItemData data, VisSlot slot, int variant)
    {
        // The calls made from the loop below reach Azu's CreateCell unchanged.
        if (s_inCreate) { return true; }
        var shared = data?.m_shared;
        // Items without levels, or without a drop prefab to hash, go through Azu's own CreateCell.
        if (shared == null || !grid || !data.m_dropPrefab || !LevelIcons.HasLevels(data.m_dropPrefab.name.GetStableHashCode()))
        {
            return true;
        }

        Sprite[] levels;
        // When the level set throws or is null, the item also falls back to Azu's cell.
        try { levels = LevelIcons.LevelSet(shared); }
        catch { return true; }
        if (levels == null) { return true; }

        // The level cells made for variant 0 already cover the other variants.
        if (variant != 0) { return false; }

        // The item's icons are swapped for the level sprites while CreateCell runs, so the cell
        // for index i takes level icon i; finally restores them even on failure.
        var saved = shared.m_icons;
        var added = 0;
        s_inCreate = true;
        try
        {
            shared.m_icons = levels;
            var tr = grid.transform;
            for (var i = 0; i < levels.Length; ++i)
            {
                // A null sprite gets no cell, but i keeps counting, so each cell's index still
                // matches its level.
                if (!levels[i]) { continue; }

                // Comparing child counts shows whether CreateCell added a cell, since it may add
                // none.
                var before = tr.childCount;
                s_createCell.Invoke(null, new object[] { slotPrefab, grid, data, slot, i });
                if (tr.childCount <= before) { continue; }

                ++added;
                // The new cell is taken to be the grid's last child; its tooltip is set to level i
                // + 1.
                var cell = tr.GetChild(tr.childCount - 1).GetComponent<UITooltip>();
                LevelTip(cell, shared, i);
            }
        }
        catch (Exception e)
        {
            // Invoke wraps the thrown exception, so the inner one is logged when present.
            Warn("the level entries", e.InnerException ?? e);
        }
        finally
        {
            shared.m_icons = saved;
            s_inCreate = false;
        }

        // When no cell was added, true lets Azu make its normal cell for variant 0; with four
        // cells added it returns false.
        return added == 0;
    }

    /// <summary>Azu's cells show the item's own description; ours each say which level they are.</summary>
    private static void LevelTip(UITooltip tip, ItemDrop.ItemData.SharedData shared, int variant)
    {
        if (!tip) { return; }
        tip.m_topic = shared.m_name;
        // The variant is zero-based, so variant 2 is formatted into the $oly_tip_level text as 3.
        tip.m_text = string.Format(Localization.instance.Localize("$oly_tip_level"), variant + 1);
    }

    /// <summary>Cells of our leveled items get the level tooltip when they wake.</summary>
    private static void CellAwakePostfix(MonoBehaviour __instance)
    {
        try
        {
            // The cell's Item field is read by reflection; cells holding other items, or none,
            // keep Azu's tooltip.
            if (!__instance || !(s_cellItem.GetValue(__instance) is ItemDrop.ItemData data)
                || data.m_shared == null || !data.m_dropPrefab
                || !LevelIcons.HasLevels(data.m_dropPrefab.name.GetStableHashCode()))
            {
                return;
            }
            // The cell's Variant is its zero-based level index, the same i that CreateCellPrefix
            // passed to CreateCell.
            LevelTip(__instance.GetComponent<UITooltip>(), data.m_shared, (int)s_cellVariant.GetValue(__instance));
        }
        catch (Exception e) { Warn("a level tooltip", e); }
    }

    /// <summary>
    /// Overrides Azu's icon lookup with the icon of level variant + 1; when the hash has no shared
    /// data or that level has no icon, Azu's result stands.
    /// </summary>
    private static void TryGetIconPostfix(int hash, int variant, ref Sprite sprite, ref bool __result)
    {
        try
        {
            var shared = LevelIcons.SharedFor(hash);
            if (shared == null) { return; }
            var icon = LevelIcons.For(shared, variant + 1);
            if (!icon) { return; }
            sprite = icon;
            __result = true;
        }
        catch (Exception e) { Warn("the vanity icon", e); }
    }

    /// <summary>
    /// A Vanity variant of our items is a level, not a model: the copy is built with
    /// variant 0 and the level is drawn on it afterwards.
    /// </summary>
    private static void LeftHandPrefix(int hash, ref int variant)
    {
        // Any nonzero variant of a leveled item becomes 0; LooksPostfix draws the level
        // afterwards.
        if (variant != 0 && LevelIcons.HasLevels(hash)) { variant = 0; }
    }

    private static void BackPrefix(int leftItem, ref int leftVariant)
    {
        // Only the left back item's variant is reset here, by the same rule as the hand prefix.
        if (leftVariant != 0 && LevelIcons.HasLevels(leftItem)) { leftVariant = 0; }
    }

    private static void ShoulderPrefix(int hash, ref int variant)
    {
        if (variant != 0 && LevelIcons.HasLevels(hash)) { variant = 0; }
    }

    /// <summary>
    /// The copy is redrawn with what it is worn at. Every slot reads the instances and
    /// qualities the game itself left on the VisEquipment, so the patch is the same whichever
    /// of them made the copy.
    /// </summary>
    private static void LooksPostfix(VisEquipment __instance)
    {
        // Only player equipment is redrawn.
        if (!__instance || !__instance.m_isPlayer) { return; }
        try
        {
            int hash;
            // The hash is assigned inside each test so the matching instance and quality can be
            // read for that slot.
            if (LevelIcons.HasLevels(hash = CurRight(__instance)))
            { Weapon(__instance, hash, InstRight(__instance), QRight(__instance)); }
            if (LevelIcons.HasLevels(hash = CurLeft(__instance)))
            { Weapon(__instance, hash, InstLeft(__instance), QLeft(__instance)); }
            if (LevelIcons.HasLevels(hash = CurRightBack(__instance)))
            { Weapon(__instance, hash, InstRightBack(__instance), QRightBack(__instance)); }
            if (LevelIcons.HasLevels(hash = CurLeftBack(__instance)))
            { Weapon(__instance, hash, InstLeftBack(__instance), QLeftBack(__instance)); }
            if (LevelIcons.HasLevels(hash = CurShoulder(__instance)))
            {
                // Shoulder items use the fixed armor shoulder keys, not a weapon category; Level
                // gives 0 when Vanity dresses the slot as another item.
                var quality = Level(__instance, hash, s_shoulderKey, s_shoulderVar);
                var copies = InstShoulder(__instance);
                if (copies != null)
                {
                    // Every shoulder instance gets the same level, with the slot's own quality as
                    // the value to go back to.
                    for (var i = 0; i < copies.Count; ++i) { Show(copies[i], quality, QShoulder(__instance)); }
                }
            }
        }
        catch (Exception e)
        {
            Warn("drawing a level", e);
        }
    }

    private static void Weapon(VisEquipment vis, int hash, GameObject copy, int quality)
    {
        if (!copy) { return; }
        // Stays 0 when weapon vanity is off or Azu has no category for the item, which makes Show
        // put the copy back to its item quality.
        var level = 0;
        if (WeaponVanityOn() && WeaponKeys(hash, out var key, out var variantKey))
        {
            level = Level(vis, hash, key, variantKey);
        }
        Show(copy, level, quality);
    }

    /// <remarks>
    /// Kept per copy: a copy redrawn at the level it already shows is left alone, and one
    /// that loses its Vanity level goes back to the quality of its item.
    /// </remarks>
    private static void Show(GameObject copy, int level, int quality)
    {
        if (!copy) { return; }
        // A level of 0 or less only restores copies that were drawn before; the entry is removed
        // so a later level collects the looks again.
        if (level <= 0)
        {
            if (!s_shown.TryGetValue(copy, out var none)) { return; }
            s_shown.Remove(copy);
            Apply(none.Looks, Quality.Clamp(quality));
            return;
        }
        if (!s_shown.TryGetValue(copy, out var shown))
        {
            // Looks are gathered once per copy, inactive children included, and reused on later
            // updates.
            shown = new Shown { Looks = copy.GetComponentsInChildren<OlyQualityLook>(true) };
            s_shown.Add(copy, shown);
        }
        else if (shown.Level == level) { return; }
        shown.Level = level;
        Apply(shown.Looks, level);
    }

    private static void Apply(OlyQualityLook[] looks, int level)
    {
        if (looks == null) { return; }
        foreach (var look in looks)
        {
            if (look) { look.Apply(level); }
        }
    }

    /// <summary>The level Vanity picked for a slot; 0 when the slot holds another item.</summary>
    private static int Level(VisEquipment vis, int hash, int key, int variantKey)
    {
        // Vanity's stored item must be the worn hash; otherwise the slot shows another item and
        // the level is 0.
        if (s_value(vis, key) != hash) { return 0; }
        // The zero-based variant becomes a one-based level, e.g. variant 2 gives 3 before
        // Quality.Clamp.
        return Quality.Clamp(s_variant(vis, variantKey) + 1);
    }

    /// <summary>
    /// The Vanity level of a worn armor piece; 0 on armor stands, before the looks are
    /// installed, or when Vanity picks nothing for it.
    /// </summary>
    internal static int ArmorLevel(VisEquipment vis, VisSlot slot, int hash)
    {
        // Armor stands and an uninstalled looks patch give 0, because the keys are unbound then.
        if (!s_looksOn || !vis || vis.m_isArmorStand) { return 0; }
        try
        {
            switch (slot)
            {
                case VisSlot.Chest: return Level(vis, hash, s_chestKey, s_chestVar);
                case VisSlot.Legs: return Level(vis, hash, s_legsKey, s_legsVar);
                case VisSlot.Helmet: return Level(vis, hash, s_helmetKey, s_helmetVar);
                case VisSlot.Shoulder: return Level(vis, hash, s_shoulderKey, s_shoulderVar);
                // Other slots have no Vanity level here.
                default: return 0;
            }
        }
        catch (Exception e)
        {
            Warn("an armor level", e);
            return 0;
        }
    }

    /// <summary>The weapon slot and variant slot Azu dresses a weapon in; false when Azu has no category for it.</summary>
    private static bool WeaponKeys(int hash, out int key, out int variantKey)
    {
        if (s_weaponKeys.TryGetValue(hash, out var keys))
        {
            key = keys.Key;
            variantKey = keys.Value;
            return true;
        }

        // The outputs are zeroed first, so a false return leaves both at 0.
        key = variantKey = 0;
        var category = s_categoryOf(hash);
        if (category == null) { return false; }
        key = (int)s_catKey.GetValue(category);
        variantKey = (int)s_catVariantKey.GetValue(category);
        s_weaponKeys[hash] = new KeyValuePair<int, int>(key, variantKey);
        return true; // cached even when the key is 0: the category is static
    }

    /// <remarks>
    /// Read at most once a second; the looks postfix asks on every visual update.
    /// </remarks>
    private static bool WeaponVanityOn()
    {
        if (s_weaponOption == null) { return true; }
        var now = Time.unscaledTime;
        // Reuses the cached value for under a second; the second test forces a fresh read if the
        // clock reads earlier than the last read. For example, a read at 5.0 is reused at 5.4, and
        // the option is read again at 6.0.
        if (now - s_weaponOnRead < 1f && now >= s_weaponOnRead) { return s_weaponOn; }
        s_weaponOnRead = now;
        // A nonzero value means on; if the value cannot be converted, weapon vanity counts as on.
        try { s_weaponOn = Convert.ToInt32(s_weaponOption.BoxedValue) != 0; }
        catch { s_weaponOn = true; }
        return s_weaponOn;
    }

    // Keyed weakly, so destroyed copies drop out on their own.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, Shown> s_shown = new();

    /// <summary>
    /// The looks found on one copy and the level last applied to them.
    /// </summary>
    private sealed class Shown
    {
        public OlyQualityLook[] Looks;
        public int Level;
    }
}
