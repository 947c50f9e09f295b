/*
 * Keeps a one-row inventory for each quiver item, loaded from and saved back to the item's custom
 * data, together with a per-slot arrow lock and a selected slot. Get builds a Box the first time
 * an item is seen and maps both the item and its inventory to it through weak tables, so Of can
 * find the Box from the inventory alone. Every change to that inventory fires Save, which writes
 * contents, locks and selection and then notifies the carrying player's inventory. Box also picks
 * the active slot, cycles it, and decides which slots an incoming arrow stack may fill.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    internal static class QuiverStore
    {
        /// <summary>
        /// Custom data keys: DataKey holds the Base64 of the saved inventory, LockKey a comma list
        /// with one locked prefab name per slot, and SelKey the selected slot as text.
        /// </summary>
        internal const string DataKey = "oly_quiver";
        internal const string LockKey = "oly_quiver_lock";
        internal const string SelKey = "oly_quiver_sel";
        internal const string ArrowAmmo = "$ammo_arrows";
        /// <summary>
        /// Every Box inventory is named with this instance, and IsQuiverInv checks for it by
        /// reference.
        /// </summary>
        internal static readonly string InvName = "$item_oly_runicquiver";

        /// <summary>
        /// Weak tables let a Box live as long as its item or inventory is reachable, without
        /// keeping discarded items alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Box> s_boxes =
            new ConditionalWeakTable<ItemDrop.ItemData, Box>();

        private static readonly ConditionalWeakTable<Inventory, Box> s_byInv =
            new ConditionalWeakTable<Inventory, Box>();

        /// <summary>
        /// A ref to the private width field, so a Box can widen or shrink its inventory in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, int> WidthRef =
            AccessTools.FieldRefAccess<Inventory, int>("m_width");

        private delegate bool AddAtFn(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y, bool skipCheck);

        /// <summary>
        /// Bound to the AddItem overload that places an amount at a given cell; Accept uses it to
        /// fill one chosen slot.
        /// </summary>
        private static readonly AddAtFn AddAtRaw = AccessTools.MethodDelegate<AddAtFn>(
            AccessTools.Method(typeof(Inventory), "AddItem",
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }));

        /// <summary>
        /// Calls Inventory.Changed directly; Touch uses it to raise another inventory's change
        /// notice.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> ChangedRaw =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));

        // ammo items whose m_shared.m_ammoType is arrows
        internal static bool IsArrow(ItemDrop.ItemData it) =>
            it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo &&
            it.m_shared.m_ammoType == ArrowAmmo;

        /// <summary>
        /// Slot count for a quality, held to 1..8; e.g. a configured 12 gives 8, and 0 gives 1.
        /// </summary>
        internal static int Slots(int quality) => Mathf.Clamp(QuiverCfg.TypesAt(Quality.Clamp(quality)), 1, 8);

        internal static void Touch(Inventory inv)
        {
            if (inv != null) ChangedRaw(inv, false, false);
        }

        // the quiver's own box, recognised by the very name instance it was made with
        internal static bool IsQuiverInv(Inventory inv) => inv != null && ReferenceEquals(inv.GetName(), InvName);

        /// <summary>
        /// Finds a Box from its inventory; null for any inventory not named with InvName.
        /// </summary>
        internal static Box Of(Inventory inv) => IsQuiverInv(inv) && s_byInv.TryGetValue(inv, out var b) ? b : null;

        /// <summary>
        /// Null for items RunicQuiver.IsOurs rejects. A new Box is registered in both tables on
        /// first sight, and FitLevel runs on every call so the width follows the item's current
        /// quality.
        /// </summary>
        internal static Box Get(ItemDrop.ItemData item)
        {
            if (!RunicQuiver.IsOurs(item)) return null;
            if (!s_boxes.TryGetValue(item, out var box))
            {
                box = new Box(item);
                s_boxes.Add(item, box);
                s_byInv.Add(box.Inv, box);
            }

            box.FitLevel();
            return box;
        }

        /// <summary>
        /// One quiver's contents as a width-by-1 inventory, so a slot index is the cell's x.
        /// Locks[x] is the prefab name slot x is reserved for, or null; Sel is the selected slot.
        /// Once Load sets ReadOnly, saving and every change are refused.
        /// </summary>
        internal class Box
        {
            internal readonly ItemDrop.ItemData Item;
            internal readonly Inventory Inv;
            internal string[] Locks;
            internal int Sel;
            internal bool ReadOnly;
            /// <summary>
            /// True while Load runs, so change events raised during loading don't save a half-read
            /// state.
            /// </summary>
            private bool m_loading;

            internal Box(ItemDrop.ItemData item)
            {
                Item = item;
                var w = Slots(item.m_quality);
                Inv = new Inventory(InvName, null, w, 1);
                Locks = new string[w];
                // Save is hooked only after Load, so reading the stored data never writes it back.
                Load();
                Inv.m_onChanged += Save;
            }

            internal int Width => WidthRef(Inv);
            internal List<ItemDrop.ItemData> Items => Inv.GetAllItems();
            internal ItemDrop.ItemData At(int x) => Inv.GetItemAt(x, 0);

            private void Load()
            {
                m_loading = true;
                try
                {
                    var d = Item.m_customData;
                    if (d != null && d.TryGetValue(DataKey, out var raw) && !string.IsNullOrEmpty(raw))
                    {
                        var expected = -1;
                        try
                        {
                            // The header is read from a separate package first: an int version,
                            // then the stored stack count, which is compared below with what
                            // Inv.Load actually kept.
                            var bytes = Convert.FromBase64String(raw);
                            var peek = new ZPackage(bytes);
                            peek.ReadInt(); // inventory version
                            expected = peek.ReadUShort();
                            Inv.Load(new ZPackage(bytes));
                        }
                        catch (Exception e)
                        {
                            // a failed load must not let the next save overwrite the stored arrows
                            Jotunn.Logger.LogWarning("Runic Quiver: its arrows did not load (" + e.Message +
                                                     "); kept as they are, read-only");
                            ReadOnly = true;
                        }

                        // Valheim's own load drops a stack whose prefab is not loaded
                        // (another or a missing ammo mod); saving now would lose it for good
                        if (!ReadOnly && Items.Count < expected)
                        {
                            Jotunn.Logger.LogWarning(
                                $"Runic Quiver: {expected - Items.Count} of its {expected} arrow stacks belong to an item " +
                                "that isn't loaded (a mod missing?); the quiver is kept as it is, read-only");
                            ReadOnly = true;
                        }
                    }

                    if (d != null && d.TryGetValue(LockKey, out var locks) && !string.IsNullOrEmpty(locks))
                    {
                        // Extra entries past the slot count are ignored, missing ones stay null,
                        // and an empty entry means unlocked; e.g. "a,,b" on width 2 gives [a,
                        // null].
                        var parts = locks.Split(',');
                        for (var i = 0; i < Locks.Length && i < parts.Length; i++)
                            Locks[i] = string.IsNullOrEmpty(parts[i]) ? null : parts[i];
                    }

                    // A missing key leaves Sel at 0, and TryParse writes 0 when the text isn't a
                    // number.
                    if (d != null && d.TryGetValue(SelKey, out var sel)) int.TryParse(sel, out Sel);

                    // stacks stored past the current width keep their cells; grow to hold them
                    var used = 0;
                    // E.g. a stack saved at x=5 in a 3-wide box makes used 6, so the box widens to
                    // 6.
                    foreach (var q in Items) used = Mathf.Max(used, q.m_gridPos.x + 1);
                    if (used > Width) Resize(used);
                }
                finally
                {
                    m_loading = false;
                }
            }

            /// <summary>
            /// Width becomes the larger of the quality's slot count and the rightmost occupied cell
            /// plus one, so lowering quality never hides stored stacks; e.g. 4 slots with a stack
            /// at x=5 gives 6.
            /// </summary>
            internal void FitLevel()
            {
                var lvl = Slots(Item.m_quality);
                var used = 0;
                foreach (var q in Items) used = Mathf.Max(used, q.m_gridPos.x + 1);
                lvl = Mathf.Max(lvl, used);
                if (lvl != Width) Resize(lvl);
            }

            /// <summary>
            /// Items keep their cells. Locks grows with nulls or is cut to w, and a selection
            /// outside the new width goes back to 0.
            /// </summary>
            private void Resize(int w)
            {
                WidthRef(Inv) = w;
                Array.Resize(ref Locks, w);
                if (Sel >= w) Sel = 0;
            }

            private void Save()
            {
                // While loading or read-only nothing is written, so stored data that couldn't be
                // read is never replaced.
                if (m_loading || ReadOnly) return;
                var pkg = new ZPackage();
                Inv.Save(pkg);
                Item.m_customData[DataKey] = Convert.ToBase64String(pkg.GetArray());
                SaveMeta();

                // the quiver you carry is the copy the bow reads; let its inventory know
                var me = Player.m_localPlayer;
                var inv = me ? me.GetInventory() : null;
                if (inv?.GetAllItems().Contains(Item) == true) Touch(inv);
                QuiverWorn.Changed();
            }

            internal void SaveMeta()
            {
                if (ReadOnly) return; // can't read what's in here; don't invent an index into it
                // Unlocked slots become empty entries, e.g. [a, null, b] saves as "a,,b", which
                // Load reads back the same way.
                Item.m_customData[LockKey] = string.Join(",", Array.ConvertAll(Locks, x => x ?? ""));
                Item.m_customData[SelKey] = Sel.ToString();
            }

            internal static string PrefabOf(ItemDrop.ItemData it) =>
                it != null && it.m_dropPrefab ? it.m_dropPrefab.name : null;

            // nocked arrow, switching away if this one ran out; null when all are empty
            internal ItemDrop.ItemData Current(bool announce)
            {
                // Scans forward from Sel and wraps, so with Width 4 and Sel 2 the order is 3, 0,
                // 1, 2. A switch is saved at once and announced only when asked.
                if (ReadOnly || Items.Count == 0) return null;
                var item = At(Sel);
                if (item != null && item.m_stack > 0) return item;
                for (var i = 1; i <= Width; i++)
                {
                    var x = (Sel + i) % Width;
                    var it = At(x);
                    if (it != null && it.m_stack > 0)
                    {
                        Sel = x;
                        SaveMeta();
                        if (announce) QuiverAmmo.Say("$oly_quiver_now", it);
                        return it;
                    }
                }

                return null;
            }

            // the slot a release is taken from, starting at the selected one; -1 if none remain
            internal int ShootSlot()
            {
                // Only reports a slot; Sel is neither changed nor saved. With Sel 2 and Width 4 it
                // checks 2, 3, 0, 1.
                if (ReadOnly || Items.Count == 0 || Width <= 0) return -1;
                for (var i = 0; i < Width; i++)
                {
                    var x = (Sel + i) % Width;
                    var it = At(x);
                    if (it != null && it.m_stack > 0) return x;
                }

                return -1;
            }

            // cycling skips empty slots; false when no other slot holds arrows
            internal bool Cycle(int dir)
            {
                if (ReadOnly) return false;
                for (var i = 1; i < Width; i++)
                {
                    // The double modulo keeps the index non-negative for dir -1: Sel 0, Width 4
                    // gives (-1 % 4 + 4) % 4 = 3. Since i stops before Width, Sel itself is never
                    // chosen.
                    var x = ((Sel + dir * i) % Width + Width) % Width;
                    var it = At(x);
                    if (it != null && it.m_stack > 0)
                    {
                        Sel = x;
                        SaveMeta();
                        return true;
                    }
                }

                return false;
            }

            // the one order everything uses: topping up first, then a free cell that's locked
            // for the same kind, then (only when allowed) any free unlocked cell.
            private IEnumerable<int> SlotsFor(ItemDrop.ItemData it, bool allowEmpty)
            {
                var prefab = PrefabOf(it);
                for (var x = 0; x < Width; x++)
                {
                    var s = At(x);
                    // Partial stacks of the same type come first in slot order, whatever their
                    // lock.
                    if (s != null && s.IsSameType(it) && s.m_stack < s.m_shared.m_maxStackSize) yield return x;
                }

                // Locked cells need a non-null lock equal to the prefab, so an item without a drop
                // prefab matches no lock. The three passes yield disjoint cells, so no slot is
                // counted twice.
                for (var x = 0; x < Width; x++) if (At(x) == null && Locks[x] != null && Locks[x] == prefab) yield return x;

                if (!allowEmpty) yield break;
                for (var x = 0; x < Width; x++) if (At(x) == null && Locks[x] == null) yield return x;
            }

            // sizes the room before anything is touched
            internal int Room(ItemDrop.ItemData it, bool allowEmpty)
            {
                if (ReadOnly || !IsArrow(it)) return 0;
                var n = 0;
                foreach (var x in SlotsFor(it, allowEmpty))
                {
                    var s = At(x);
                    // Partial slots add their free space and empty slots a full stack of the
                    // incoming item; e.g. max 100, one stack of 70 and one locked empty slot give
                    // 30 + 100 = 130.
                    n += s != null ? s.m_shared.m_maxStackSize - s.m_stack : it.m_shared.m_maxStackSize;
                }

                return n;
            }

            // returns the amount moved; takes only into what's needed
            internal int Accept(ItemDrop.ItemData it, int amount, bool allowEmpty)
            {
                if (ReadOnly || !IsArrow(it) || amount <= 0) return 0;
                var moved = 0;
                // The slot list is copied first, because each add changes the cells SlotsFor
                // reads.
                foreach (var x in new List<int>(SlotsFor(it, allowEmpty)))
                {
                    // take is capped by what the source still holds, and moved is measured by how
                    // much it.m_stack drops, so anything AddItem doesn't place isn't counted.
                    var take = Mathf.Min(amount - moved, it.m_stack);
                    if (take <= 0) break;
                    var before = it.m_stack;
                    AddAtRaw(Inv, it, take, x, 0, false);
                    moved += before - it.m_stack;
                }

                return moved;
            }

            /// <summary>
            /// A slot takes an arrow when it is unlocked or locked to that arrow's prefab; whether
            /// it is occupied isn't checked here.
            /// </summary>
            internal bool SlotTakes(int x, ItemDrop.ItemData it) =>
                !ReadOnly && IsArrow(it) && x >= 0 && x < Width && (Locks[x] == null || Locks[x] == PrefabOf(it));

            internal float ContentWeight()
            {
                var w = 0f;
                foreach (var q in Items) w += q.GetWeight();
                return w;
            }

            internal int Count()
            {
                var n = 0;
                // Counts arrows across all stacks, not the number of stacks.
                foreach (var q in Items) n += q.m_stack;
                return n;
            }
        }
    }
}
