using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime {
  // Some weapons can be hung on an armor stand on a second place, after the main one. Placing goes
  // through the vanilla UseItem action, which is pointed at whichever of the two places is free.

  internal static class StandSpots {
    private static readonly string[] SecondItems = {
      "OLY_LeviathanAxe", "OLY_BladeOfOlympus", "OLY_HuldraPick",
      "OLY_Mjolnir", "OLY_Draupnir", "OLY_TalonBow"
    };
    private static readonly HashSet<string> s_items = new HashSet<string>(SecondItems);

    private const int SecondIndex = 32;
    private const string SecondName = "OLY_StandSecond";
    private const string PadName = "OLY_StandPad";
    private const float BoxPad = 0.03f;

    // VisEquipment's own code for putting an item's picture onto a stand, and the refresh it
    // calls afterwards, so the second place is rendered the same way as the main one.
    private static MethodInfo s_attachBack, s_updateLod;

    private static bool s_bound, s_warned;

    // The plugin id of ZenItemStands.
    private const string ZenItemStandsGuid = "ZenDragon.ZenItemStands";
    private static bool? s_zen;

    private static void Bind() {
      if (s_bound) return;
      s_bound = true;
      s_attachBack = AccessTools.Method(typeof(VisEquipment), "AttachBackItem");
      s_updateLod = AccessTools.Method(typeof(VisEquipment), "UpdateLodgroup");
      if (s_attachBack == null)
        Jotunn.Logger.LogWarning("Armor stand: VisEquipment.AttachBackItem not found; a weapon in the second place is kept but not shown.");
    }

    private static bool IsBuildableStand(ArmorStand stand) {
      return stand && Utils.GetPrefabName(stand.gameObject) == "ArmorStand";
    }

    // The second place and the pads in front of it.
    private static bool IsOurSlot(ArmorStand.ArmorStandSlot slot) {
      return slot?.m_switch && (slot.m_switch.name == SecondName || slot.m_switch.name == PadName);
    }

    private static bool IsSecond(ArmorStand.ArmorStandSlot slot) {
      return slot?.m_switch && slot.m_switch.name == SecondName;
    }

    private static bool CanGoSecond(ItemDrop.ItemData item) {
      return item?.m_dropPrefab && s_items.Contains(item.m_dropPrefab.name);
    }

    // True only once the second place has been made.
    private static bool HasSecond(ArmorStand stand) {
      return stand.m_slots.Count > SecondIndex && IsSecond(stand.m_slots[SecondIndex]);
    }

    // The place holding the item weapons use (a new stand has them all).
    private static int WeaponIndex(ArmorStand stand) {
      int last = Mathf.Min(stand.m_slots.Count, SecondIndex);
      for (int i = 0; i < last; ++i)
        if (!IsOurSlot(stand.m_slots[i]) && stand.m_slots[i].m_slot == VisSlot.BackMelee)
          return i;
      return -1;
    }

    // Whether ZenItemStands is loaded.
    private static bool ZenStands => s_zen ??= Chainloader.PluginInfos.ContainsKey(ZenItemStandsGuid);

    // Whether anything is stored past where vanilla's places stop.
    private static bool HoldsExtra(ArmorStand stand) {
      ZNetView view = stand.GetComponent<ZNetView>();
      ZDO zdo = view ? view.GetZDO() : null;
      if (zdo == null) return true; // unknown: add the places
      for (int i = stand.m_slots.Count; i <= SecondIndex; ++i)
        if (zdo.GetInt((i + "_item").GetStableHashCode(), 0) != 0) return true;
      return false;
    }

    // Add the second place to one stand, padding the list with inactive places up to its index.
    // The second place copies the weapon place's hover text, name and supported types.
    private static void AddSlots(ArmorStand stand) {
      List<ArmorStand.ArmorStandSlot> slots = stand.m_slots;
      foreach (ArmorStand.ArmorStandSlot have in slots)
        if (IsOurSlot(have)) return;               // already made
      if (slots.Count > SecondIndex) return;       // modded stand with more places than vanilla's
      int weapon = WeaponIndex(stand);
      ArmorStand.ArmorStandSlot src = weapon >= 0 ? slots[weapon] : null;
      if (src == null || !src.m_switch) return;

      Collider mesh = src.m_switch.GetComponentInChildren<Collider>(true);
      int layer = src.m_switch.gameObject.layer;
      while (slots.Count < SecondIndex) {
        GameObject pad = new GameObject(PadName) { layer = layer };
        pad.transform.SetParent(stand.transform, false);
        pad.SetActive(false);
        slots.Add(new ArmorStand.ArmorStandSlot { m_switch = pad.AddComponent<Switch>(), m_slot = src.m_slot });
      }

      GameObject sw = new GameObject(SecondName) { layer = layer };
      sw.transform.SetParent(stand.transform, false);
      BoxCollider box = sw.AddComponent<BoxCollider>();
      box.isTrigger = mesh && mesh.isTrigger;
      box.enabled = false;                         // real bounds appear once something is on it
      Switch s = sw.AddComponent<Switch>();
      s.m_hoverText = src.m_switch.m_hoverText;
      s.m_name = src.m_switch.m_name;
      slots.Add(new ArmorStand.ArmorStandSlot {
        m_switch = s,
        m_slot = src.m_slot,
        m_supportedTypes = new List<ItemDrop.ItemData.ItemType>(src.m_supportedTypes),
      });
    }

    // Render the second place's item through the stand's VisEquipment, and fit the place's box
    // to it. Nothing on the place only refreshes the LOD group.
    private static void Show(ArmorStand stand, ArmorStand.ArmorStandSlot slot, int itemHash, int variant, bool force) {
      if (!force && slot.m_visualHash == itemHash && slot.m_visualVariant == variant) return;
      slot.m_visualHash = itemHash;
      slot.m_visualVariant = variant;
      slot.m_currentItemName = "";

      OlyStandSpots spots = stand.GetComponent<OlyStandSpots>();
      if (!spots) spots = stand.gameObject.AddComponent<OlyStandSpots>();
      spots.Clear(slot.m_switch);

      VisEquipment vis = stand.m_visEquipment;
      if (itemHash == 0) { UpdateLod(vis); return; }
      GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
      ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
      if (!drop) { ZLog.LogWarning("Missing item prefab " + itemHash); return; }
      slot.m_currentItemName = drop.m_itemData.m_shared.m_name;

      if (!vis || s_attachBack == null) return;      // name kept, nothing rendered
      StandPoses.PlacingSecond = true;
      GameObject copy;
      try { copy = s_attachBack.Invoke(vis, new object[] { itemHash, variant, true, StoredQuality(stand, drop) }) as GameObject; }
      finally { StandPoses.PlacingSecond = false; }
      if (!copy) return;

      spots.Set(copy, slot.m_switch);
      UpdateLod(vis);
    }

    // The quality the item is stored on the stand at.
    private static int StoredQuality(ArmorStand stand, ItemDrop drop) {
      ZNetView view = stand.GetComponent<ZNetView>();
      ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
      if (zdo == null) return drop.m_itemData.m_quality;
      ItemDrop.ItemData item = drop.m_itemData.Clone();
      ItemDrop.LoadFromZDO(item, zdo, SecondIndex);
      return Mathf.Max(1, item.m_quality);
    }

    private static void UpdateLod(VisEquipment vis) {
      if (vis && s_updateLod != null) s_updateLod.Invoke(vis, null);
    }

    // Redraw the item on the second place of every stand that has one.
    internal static void RefreshAll() {
      foreach (OlyStandSpots spots in UnityEngine.Object.FindObjectsByType<OlyStandSpots>(FindObjectsSortMode.None)) {
        ArmorStand stand = spots ? spots.GetComponent<ArmorStand>() : null;
        if (!stand || !HasSecond(stand)) continue;
        ArmorStand.ArmorStandSlot slot = stand.m_slots[SecondIndex];
        if (slot.m_visualHash != 0) Show(stand, slot, slot.m_visualHash, slot.m_visualVariant, true);
      }
    }

    // Fit the second place's box to the renderers of the item shown there.
    internal static void FitBox(BoxCollider box, GameObject copy) {
      Transform self = box.transform;
      bool any = false;
      Bounds b = default;
      foreach (Renderer r in copy.GetComponentsInChildren<Renderer>()) {
        if (!r || !r.enabled || r is ParticleSystemRenderer) continue; // trails and flames
        Bounds wb = r.bounds;
        for (int i = 0; i < 8; ++i) { // corners of the world box, back in the box's own space
          Vector3 p = self.InverseTransformPoint(wb.center + Vector3.Scale(wb.extents,
                      new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1)));
          if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
          else b.Encapsulate(p);
        }
      }
      if (!any) return;
      b.Expand(BoxPad);
      box.center = b.center;
      box.size = b.size;
      box.enabled = true;
    }

    [HarmonyPatch(typeof(ArmorStand), "Awake")]
    private static class AwakePatch {
      [HarmonyPriority(Priority.Low)]
      private static void Prefix(ArmorStand __instance) {
        try {
          if (!IsBuildableStand(__instance)) return;         // only the buildable armor stand
          if (ZenStands && !HoldsExtra(__instance)) return;  // nothing stored past vanilla's places
          Bind();
          AddSlots(__instance);
        } catch (Exception e) {
          if (s_warned) return;
          s_warned = true;
          Jotunn.Logger.LogWarning($"Armor stand: the second weapon place could not be added ({e.Message}); one weapon per stand as before.");
        }
      }
    }

    // A supported weapon goes to the weapon place, or to the second place when that one is taken.
    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.UseItem))]
    private static class UseItemPatch {
      private static void Prefix(ArmorStand __instance, ref Switch caller, ItemDrop.ItemData item) {
        if (item == null || !CanGoSecond(item) || !IsBuildableStand(__instance) || !HasSecond(__instance)) return;
        int weapon = WeaponIndex(__instance);
        if (weapon < 0) return;
        if (!__instance.HaveAttachment(weapon)) caller = __instance.m_slots[weapon].m_switch;
        else if (!__instance.HaveAttachment(SecondIndex)) caller = __instance.m_slots[SecondIndex].m_switch;
      }
    }

    // The second place takes only those weapons and the pads nothing; all other places keep vanilla's rule.
    [HarmonyPatch(typeof(ArmorStand), "CanAttach")]
    private static class CanAttachPatch {
      private static bool Prefix(ArmorStand.ArmorStandSlot slot, ItemDrop.ItemData item, ref bool __result) {
        if (!IsOurSlot(slot)) return true;
        __result = IsSecond(slot) && CanGoSecond(item);
        return false;
      }
    }

    [HarmonyPatch(typeof(ArmorStand), "SetVisualItem")]
    private static class SetVisualPatch {
      private static bool Prefix(ArmorStand __instance, int index, int itemHash, int variant) {
        if (index < SecondIndex || index >= __instance.m_slots.Count) return true;
        ArmorStand.ArmorStandSlot slot = __instance.m_slots[index];
        if (!IsOurSlot(slot)) return true;
        if (!IsSecond(slot)) return false;
        try { Show(__instance, slot, itemHash, variant, false); }
        catch (Exception e) {
          if (!s_warned) {
            s_warned = true;
            Jotunn.Logger.LogWarning($"Armor stand: showing the second weapon failed (it stays on the stand): {e}");
          }
        }
        return false;
      }
    }
  }

  // Kept on a stand; holds the item shown on its second place and fits that place's collider to it.
  public class OlyStandSpots : MonoBehaviour {
    private GameObject _copy;

    internal void Clear(Switch sw) {
      if (_copy) Destroy(_copy);
      _copy = null;
      BoxCollider box = sw ? sw.GetComponent<BoxCollider>() : null;
      if (box) box.enabled = false;
    }

    internal void Set(GameObject copy, Switch sw) {
      _copy = copy;
      BoxCollider box = sw ? sw.GetComponent<BoxCollider>() : null;
      if (box) StandSpots.FitBox(box, copy);
    }
  }
}
