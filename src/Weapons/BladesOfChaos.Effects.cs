using OlympianArsenal.Runtime;
using UnityEngine;

namespace OlympianArsenal.Weapons {
  internal static partial class BladesOfChaos {
    // spin radius: the full Cyclone range once unlocked, the ordinary spin before
    public static float SpinRangeFor(int quality) {
      return ChaosUnlocks.Cyclone.At(quality) ? _spinRange.Value : _spinRangeLow.Value;
    }

    public static bool IsOurs(ItemDrop.ItemData item) {
      return item?.m_shared != null && ((item.m_dropPrefab && item.m_dropPrefab.name == Prefab)
          || item.m_shared.m_name == Token);
    }
  }
}
