/*
 * Lets the runic quiver go on armor stands and wall item stands through Harmony patches. The
 * CanAttach postfixes only widen what the game already refuses: the utility slot of an armor
 * stand, or a plain wall stand when the quiver prefab has an attach point. On armor stands, the
 * SetVisualItem prefix takes over drawing that slot and adds a QuiverOnStand. That component reads
 * the stored quiver from the stand's ZDO and shows it through QuiverLook, while the postfix and a
 * half-second poll refit it when other gear changes. On item stands the game draws the quiver
 * itself, and a QuiverStandArrows component on that visual polls the stored quiver to rebuild its
 * arrow bundle.
 */
using System;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The quiver on stands: armor stands take it in their utility slot and draw it on the
    /// mannequin, plain wall item stands hang it and show its arrows.
    /// </summary>
    internal static class QuiverStands
    {
        /// <summary>
        /// Reads ItemStand's private m_visualItem, the object the stand spawned for its item.
        /// </summary>
        static readonly AccessTools.FieldRef<ItemStand, GameObject> VisualItem =
            AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");
        /// <summary>
        /// Stable hash of the quiver prefab name, computed on first use; 0 means not computed yet.
        /// </summary>
        static int s_hash;
        /// <summary>
        /// One flag for both stand kinds, so Warn logs a single line per session.
        /// </summary>
        static bool s_warned;

        /// <summary>
        /// Compared with the item hashes the stands pass to SetVisualItem, and used to fetch the
        /// quiver prefab from ObjectDB.
        /// </summary>
        static int Hash { get { return s_hash == 0 ? s_hash = "OLY_RunicQuiver".GetStableHashCode() : s_hash; } }

        static bool IsQuiver(ItemDrop.ItemData item)
        {
            return RunicQuiver.IsOurs(item);
        }

        /// <summary>A plain wall item stand: removable, without a guardian power, and one of
        /// the game's own itemstand prefabs.</summary>
        static bool IsWallStand(ItemStand stand)
        {
            if (!stand || !stand.m_canBeRemoved || stand.m_guardianPower)
            {
                return false;
            }
            // Only these two prefab names count; every other item stand keeps the game's own
            // rules.
            string prefab = Utils.GetPrefabName(stand.gameObject);
            return prefab == "itemstand" || prefab == "itemstandh";
        }

        /// <summary>A fresh copy of the quiver stored in the stand's ZDO at that slot. Null
        /// without a valid ZDO or the quiver's prefab.</summary>
        internal static ItemDrop.ItemData Stored(ZNetView nview, int index)
        {
            // Both the ZDO and the quiver's item prefab must exist; if either is missing, the
            // result is null.
            ZDO zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Hash) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (zdo == null || !drop)
            {
                return null;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // The index selects the ZDO slot: armor stands pass their slot index, item stands pass
            // -1.
            ItemDrop.LoadFromZDO(item, zdo, index);
            return item;
        }

        internal static void Warn(string where, Exception e)
        {
            // Only the first exception is logged, with its full text; later ones are dropped so a
            // broken stand doesn't fill the log.
            if (!s_warned)
            {
                s_warned = true;
                Jotunn.Logger.LogWarning("Runic Quiver on the " + where + ": " + e);
            }
        }

        [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.CanAttach))]
        static class ArmorCanAttach
        {
            static void Postfix(ArmorStand.ArmorStandSlot slot, ItemDrop.ItemData item, ref bool __result)
            {
                // Runs only when the game refused, so it never takes away an attach the game
                // allows.
                if (__result || slot == null || !IsQuiver(item))
                {
                    return;
                }
                // Only on the utility slot, and only while its switch is active.
                if (slot.m_slot == VisSlot.Utility && slot.m_switch && slot.m_switch.gameObject.activeInHierarchy)
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.SetVisualItem))]
        static class ArmorSetVisual
        {
            /// <summary>The quiver in the utility slot is drawn by <see cref="QuiverOnStand"/>
            /// instead of the game; whatever the slot showed before is cleared first.</summary>
            static bool Prefix(ArmorStand __instance, int index, int itemHash, int variant)
            {
                try
                {
                    // A bad index, or any slot but utility, falls through to the game's own
                    // method.
                    if (index < 0 || index >= __instance.m_slots.Count)
                    {
                        return true;
                    }
                    ArmorStand.ArmorStandSlot slot = __instance.m_slots[index];
                    if (slot == null || slot.m_slot != VisSlot.Utility)
                    {
                        return true;
                    }
                    QuiverOnStand q = __instance.GetComponent<QuiverOnStand>();
                    // Any other item, or a quiver whose model isn't available, is left to the
                    // game; a QuiverOnStand that owned this slot hides its look first.
                    if (itemHash != Hash || !RunicQuiver.HasModel)
                    {
                        if (q && q.Index == index)
                        {
                            q.Hide();   // another item takes the slot
                        }
                        return true;
                    }
                    if (!q)
                    {
                        q = __instance.gameObject.AddComponent<QuiverOnStand>();
                    }
                    // The game's utility item is cleared only when the slot changes to the quiver,
                    // so a repeat call for the same quiver leaves the mannequin alone.
                    if (slot.m_visualHash != itemHash)
                    {
                        VisEquipment vis0 = __instance.m_visEquipment;
                        if (vis0)
                        {
                            vis0.SetItem(VisSlot.Utility, 0, 0, 0);
                        }
                    }
                    // Records what the slot shows, because returning false below skips the game's
                    // method, which would otherwise record it.
                    slot.m_visualHash = itemHash;
                    slot.m_visualVariant = variant;
                    slot.m_currentItemName = "$item_oly_runicquiver";
                    q.Index = index;
                    q.Refresh();
                    // false skips the game's SetVisualItem; the look comes from Refresh instead.
                    return false;
                }
                catch (Exception e)
                {
                    Warn("armor stand", e);
                    // On error the game draws the slot itself.
                    return true;
                }
            }

            /// <summary>Another slot changed — refit the quiver to the stand's new armor.</summary>
            static void Postfix(ArmorStand __instance, int index)
            {
                // Harmony also runs this after the prefix has skipped the original; the quiver's
                // own slot is left out because the prefix has already refreshed it.
                QuiverOnStand q = __instance ? __instance.GetComponent<QuiverOnStand>() : null;
                if (q && q.Index >= 0 && q.Index != index)
                {
                    q.Refresh();
                }
            }
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
        static class ItemCanAttach
        {
            static void Postfix(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__result || !IsQuiver(item) || !IsWallStand(__instance))
                {
                    return;
                }
                // Accepted only when the quiver's drop prefab has a child named attach.
                __result = item.m_dropPrefab && item.m_dropPrefab.transform.Find("attach");
            }
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
        static class ItemSetVisual
        {
            /// <summary>After the game draws the quiver, its visual gets the arrow bundle
            /// component, with the quality the stand drew.</summary>
            static void Postfix(ItemStand __instance, int itemHash, int quality)
            {
                try
                {
                    if (itemHash != Hash || !__instance)
                    {
                        return;
                    }
                    GameObject visual = VisualItem.Invoke(__instance);
                    // A visual that already has the component is left alone, so repeated calls
                    // don't stack bundles.
                    if (!visual || visual.GetComponent<QuiverStandArrows>())
                    {
                        return;
                    }
                    QuiverStandArrows a = visual.AddComponent<QuiverStandArrows>();
                    a.Stand = __instance;
                    // The quality the stand drew; the arrows use the higher of this and the stored
                    // quality.
                    a.Quality = quality;
                }
                catch (Exception e)
                {
                    Warn("item stand", e);
                }
            }
        }
    }

    /// <summary>Draws the quiver on an armor stand's mannequin through <see cref="QuiverLook"/>,
    /// and refits it when the stand's armor changes.</summary>
    internal class QuiverOnStand : MonoBehaviour
    {
        /// <summary>
        /// Armor-stand slot holding the quiver; -1 when it is hidden or unset, which makes Update
        /// and Refresh do nothing.
        /// </summary>
        internal int Index = -1;
        ArmorStand m_stand;
        ZNetView m_nview;
        /// <summary>
        /// Back-gear key at the last refit; Update compares the current key with it to notice new
        /// armor.
        /// </summary>
        int m_backKey;
        float m_nextLook;

        internal void Refresh()
        {
            // Stand and net view are looked up lazily, because the prefix adds this component and
            // calls Refresh in the same step.
            if (!m_stand)
            {
                m_stand = GetComponent<ArmorStand>();
            }
            if (!m_nview)
            {
                m_nview = m_stand ? (m_stand.m_netViewOverride ? m_stand.m_netViewOverride : m_stand.GetComponent<ZNetView>()) : null;
            }
            VisEquipment vis = m_stand ? m_stand.m_visEquipment : null;
            if (!vis || Index < 0)
            {
                return;
            }
            ItemDrop.ItemData item = QuiverStands.Stored(m_nview, Index);
            if (item == null)
            {
                return;
            }
            // Quality sits in the low bits and the clip spot is shifted up four bits: quality 3 at
            // spot 2 gives 3 | 32 = 35.
            int q = Quality.Clamp(item.m_quality);
            // Saved before the spot is chosen, so the poll refits only when the back gear differs
            // from what this fit used.
            m_backKey = QuiverBackClip.BackKey(vis);
            int code = q | (Spot(vis, q) << 4);
            QuiverLook look = vis.GetComponent<QuiverLook>();
            if (!look)
            {
                look = vis.gameObject.AddComponent<QuiverLook>();
            }
            look.Show(code);
            look.ShowArrows(QuiverArrows.Summary(item));
        }

        internal void Hide()
        {
            Index = -1;
            // Falls back to a fresh lookup because Hide can run before any Refresh has set
            // m_stand.
            VisEquipment vis = m_stand ? m_stand.m_visEquipment : GetComponent<ArmorStand>()?.m_visEquipment;
            QuiverLook look = vis ? vis.GetComponent<QuiverLook>() : null;
            if (look)
            {
                look.Show(0);
            }
        }

        void Update()
        {
            if (Index < 0 || Time.time < m_nextLook)
            {
                return;
            }
            // The back-gear check runs at most twice a second.
            m_nextLook = Time.time + 0.5f;
            VisEquipment vis = m_stand ? m_stand.m_visEquipment : null;
            if (vis && QuiverBackClip.BackKey(vis) != m_backKey)
            {
                Refresh();   // the stand was dressed — refit to the new armor
            }
        }

        /// <summary>Which clip set to use: a cape gives 2, a shield carried on the back 3;
        /// otherwise the first of 1 and 2 that doesn't clip, else 3.</summary>
        int Spot(VisEquipment vis, int q)
        {
            bool cape = false;
            bool bareShield = false;
            ItemDrop.ItemData chest = null;
            ItemDrop.ItemData legs = null;
            // Scans the other filled slots; the quiver's own slot and empty ones are skipped.
            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                ArmorStand.ArmorStandSlot s = m_stand.m_slots[i];
                if (s == null || i == Index || s.m_visualHash == 0)
                {
                    continue;
                }
                if (s.m_slot == VisSlot.Shoulder)
                {
                    cape = true;
                }
                else if (s.m_slot == VisSlot.BackLeft || s.m_slot == VisSlot.BackRight)
                {
                    GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(s.m_visualHash) : null;
                    ItemDrop.ItemData body = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                    // The mod's guardian shield doesn't count as a shield on the back.
                    if (body?.m_shared != null && body.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield &&
                        !GuardianShield.IsOursFast(body))
                    {
                        bareShield = true;   // a shield already sits on the back
                    }
                    // The BackLeft item is passed to the clip test as chest, and the BackRight
                    // item as legs.
                    if (s.m_slot == VisSlot.BackLeft)
                    {
                        chest = body;
                    }
                    else
                    {
                        legs = body;
                    }
                }
            }
            if (cape)
            {
                return 2;
            }
            if (bareShield)
            {
                return 3;
            }
            // Spots are tried in order at the quality's look level; spot 3 is the last resort and
            // is used even if it clips.
            int look = QualityLooks.LookLevel(q);
            if (!QuiverBackClip.Clips(vis, chest, legs, look, 1))
            {
                return 1;
            }
            if (!QuiverBackClip.Clips(vis, chest, legs, look, 2))
            {
                return 2;
            }
            return 3;
        }
    }

    /// <summary>
    /// The quiver's arrow bundle on an item stand (component on the stand's m_visualItem,
    /// which the stand destroys with the visual). Polls the stored quiver every two seconds
    /// and rebuilds the bundle when its arrows or look change.
    /// </summary>
    internal class QuiverStandArrows : MonoBehaviour
    {
        internal ItemStand Stand;
        internal int Quality = 1;
        float m_next;
        /// <summary>
        /// Summary, look level and arrows version from the last rebuild; when they are unchanged,
        /// nothing is rebuilt.
        /// </summary>
        string m_key;
        GameObject m_arrows;

        void Update()
        {
            if (Time.time < m_next)
            {
                return;
            }
            m_next = Time.time + 2f;
            if (!Stand)
            {
                return;
            }
            ItemDrop.ItemData item = QuiverStands.Stored(
                Stand.m_netViewOverride ? Stand.m_netViewOverride : Stand.GetComponent<ZNetView>(), -1);
            if (item == null)
            {
                return;
            }
            string summary = QuiverArrows.Summary(item);
            int q = QualityLooks.LookLevel(Math.Max(Quality, item.m_quality));
            // QuiverArrows.Version in the key forces a rebuild when it changes, even if the arrows
            // stay the same.
            string key = summary + "#" + q + "#" + QuiverArrows.Version;
            if (key == m_key)
            {
                return;
            }
            m_key = key;
            // The old bundle is always destroyed first, so an empty summary leaves the quiver
            // without arrows.
            if (m_arrows)
            {
                Destroy(m_arrows);
            }
            m_arrows = null;
            if (summary.Length == 0)
            {
                return;
            }
            // The bundle goes under the mesh of the look-level child, such as RQ_q2/mesh; if that
            // child is missing, nothing is built, and since the key is already stored, no retry
            // happens until the key changes.
            Transform above = transform.Find("RQ_q" + q + "/mesh");
            if (above)
            {
                m_arrows = QuiverArrows.Build(above, summary);
            }
        }
    }
}
