// Stand-in for AzuExtendedPlayerInventory's API: other mods add equipment slots to the extra slot ring.
using System;
using System.Collections.Generic;

namespace AzuExtendedPlayerInventory
{
    public static class API
    {
        public class Slot
        {
            public string Name;
            public Func<Player, ItemDrop.ItemData> GetItem;
            public Func<ItemDrop.ItemData, bool> IsValid;
        }

        /// <summary>The added slots, in their order.</summary>
        public static readonly List<Slot> Slots = new List<Slot>();

        /// <summary>Adds a slot shown with <paramref name="slotName"/>; it displays getItem(player) and takes only
        /// items isValid accepts. <paramref name="index"/> is its place, -1 = last. False when the name is taken.</summary>
        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid, int index = -1)
        {
            if (string.IsNullOrEmpty(slotName) || Slots.Exists(s => s.Name == slotName)) return false;
            var slot = new Slot { Name = slotName, GetItem = getItem, IsValid = isValid };
            if (index < 0 || index > Slots.Count) Slots.Add(slot);
            else Slots.Insert(index, slot);
            return true;
        }
    }
}
