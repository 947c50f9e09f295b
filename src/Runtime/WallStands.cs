using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime {
  // The poses the weapons are shown in on an item stand, one list of entries per item, each entry
  // holding the orientations it applies to. The entries can be tuned in game.

  internal static class WallStands {
    internal struct Pose {
      public ItemStand.Orientation On;
      public Vector3 Pos, Rot;
      public float Scale;
      public Pose(ItemStand.Orientation on, Vector3 pos, Vector3 rot, float scale = 1f) {
        On = on; Pos = pos; Rot = rot; Scale = scale;
      }
      public override string ToString() {
        return string.Format(CultureInfo.InvariantCulture,
          "{0}: pos ({1:0.###}, {2:0.###}, {3:0.###}) rot ({4:0.#}, {5:0.#}, {6:0.#}) scale {7:0.###}",
          On, Pos.x, Pos.y, Pos.z, Rot.x, Rot.y, Rot.z, Scale);
      }
    }

    private static readonly Dictionary<string, List<Pose>> Poses = new Dictionary<string, List<Pose>>(StringComparer.Ordinal) {
      { "OLY_BladeOfOlympus", new List<Pose> { Up(-0.25f) } },
      { "OLY_BladesOfChaos", new List<Pose> {
          new Pose(ItemStand.Orientation.AllOtherLeft, new Vector3(0f, 0.2f, 0f), Vector3.zero, 1.5f),
          Up(0.05f, 1.4f) } },
      { "OLY_LeviathanAxe", new List<Pose> { Up(-0.1f) } },
      { "OLY_Draupnir", new List<Pose> { Up(0.05f, 1f, new Vector3(90f, 0f, 180f)) } },
      { "OLY_TalonBow", new List<Pose> { Up(0.05f) } },
      { "OLY_GuardianShield", new List<Pose> {
          new Pose(ItemStand.Orientation.AllOtherLeft, Vector3.zero, Vector3.zero, 0.8f),
          Up(0.05f, 0.8f, new Vector3(-90f, 180f, 0f)) } },
      { "OLY_HuldraPick", new List<Pose> { Up(-0.4f) } },
    };

    // A pose for the Up orientation only, lying back from the wall unless another rotation is given.
    private static Pose Up(float y, float scale = 1f, Vector3? rot = null) {
      return new Pose(ItemStand.Orientation.Up, new Vector3(0f, y, 0.3f), rot ?? new Vector3(-90f, 0f, 0f), scale);
    }

    // Short names accepted when tuning, with the item each stands for.
    internal static readonly Dictionary<string, string> Targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      { "olympus", "OLY_BladeOfOlympus" }, { "chaos", "OLY_BladesOfChaos" }, { "leviathan", "OLY_LeviathanAxe" },
      { "mjolnir", "OLY_Mjolnir" }, { "draupnir", "OLY_Draupnir" }, { "talon", "OLY_TalonBow" },
      { "shield", "OLY_GuardianShield" }, { "huldra", "OLY_HuldraPick" }, { "nemean", "OLY_NemeanCestus" } };

    // The item stand's private visual state, used to force a redraw.
    private static readonly AccessTools.FieldRef<ItemStand, int> s_visualHash = AccessTools.FieldRefAccess<ItemStand, int>("m_visualHash");
    private static readonly AccessTools.FieldRef<ItemStand, GameObject> s_visualItem = AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");
    private static readonly MethodInfo s_updateVisual = AccessTools.Method(typeof(ItemStand), "UpdateVisual");

    // Puts the listed poses on the items' shared data.
    public static void Register() {
      foreach (KeyValuePair<string, List<Pose>> kv in Poses) {
        ItemDrop.ItemData.SharedData shared = Shared(kv.Key);
        if (shared != null) shared.m_itemStandOffsets = Build(kv.Value);
      }
    }

    internal static ItemDrop.ItemData.SharedData Shared(string prefab) {
      GameObject p = PrefabManager.Instance.GetPrefab(prefab);
      ItemDrop drop = p ? p.GetComponent<ItemDrop>() : null;
      return drop == null ? null : drop.m_itemData?.m_shared;
    }

    private static List<ItemStand.OrientationSettings> Build(List<Pose> poses) {
      List<ItemStand.OrientationSettings> list = new List<ItemStand.OrientationSettings>();
      foreach (Pose p in poses)
        list.Add(new ItemStand.OrientationSettings {
          m_orientations = p.On, m_position = p.Pos, m_rotation = p.Rot, m_scale = Vector3.one * p.Scale });
      return list;
    }

    // ---------- tuning ----------

    internal static IEnumerable<string> Describe(string prefab) {
      ItemDrop.ItemData.SharedData shared = Shared(prefab);
      if (shared?.m_itemStandOffsets == null || shared.m_itemStandOffsets.Count == 0)
        yield return "  (no entries: the stand's default pose)";
      else for (int i = 0; i < shared.m_itemStandOffsets.Count; i++) {
        ItemStand.OrientationSettings o = shared.m_itemStandOffsets[i];
        yield return $"  [{i}] " + new Pose(o.m_orientations, o.m_position, o.m_rotation, o.m_scale.x);
      }
    }

    // Changes the entry that holds the orientation, or makes one for it. reset throws the others away first.
    internal static Pose Tune(string prefab, ItemStand.Orientation on, Vector3? pos, Vector3? rot, float? scale, bool reset) {
      ItemDrop.ItemData.SharedData shared = Shared(prefab) ?? throw new InvalidOperationException("no item " + prefab);
      if (shared.m_itemStandOffsets == null)
        shared.m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
      if (reset)
        shared.m_itemStandOffsets.RemoveAll(o => (o.m_orientations & on) != 0);

      var own = shared.m_itemStandOffsets.Find(o => o.m_orientations == on);
      if (own == null) {
        // Splitting a shared entry: the new entry keeps its numbers until they are changed.
        var shared2 = shared.m_itemStandOffsets.Find(o => (o.m_orientations & on) != 0);
        own = shared2 == null ? new ItemStand.OrientationSettings { m_orientations = on }
                              : new ItemStand.OrientationSettings {
                                  m_orientations = on, m_position = shared2.m_position, m_rotation = shared2.m_rotation,
                                  m_scale = shared2.m_scale };
        if (shared2 != null) shared2.m_orientations &= ~on;
        shared.m_itemStandOffsets.RemoveAll(o => o.m_orientations == 0); // what loses every orientation is no use
        shared.m_itemStandOffsets.Insert(0, own);                        // the most specific entries come first
      }
      if (pos.HasValue) own.m_position = pos.Value;
      if (rot.HasValue) own.m_rotation = rot.Value;
      if (scale.HasValue) own.m_scale = Vector3.one * scale.Value;
      Redraw(shared.m_name);
      return new Pose(own.m_orientations, own.m_position, own.m_rotation, own.m_scale.x);
    }

    // Stands showing the item drop their visual and forget its hash, so UpdateVisual builds it anew.
    private static void Redraw(string itemName) {
      foreach (ItemStand s in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None)) {
        if (!s || s.m_currentItemName != itemName) continue;
        GameObject v = s_visualItem(s);
        if (v) UnityEngine.Object.Destroy(v);
        s_visualHash(s) = 0;
        s_updateVisual?.Invoke(s, null);
      }
    }
  }
}
