/*
 * Hooks other inventory add-ons by type and method name at run time, so they cannot trash, recycle
 * or empty a quiver that still holds arrows. Install runs each hook through Safe, so a missing
 * add-on or a changed signature only logs a warning and the remaining hooks still go in.
 * Single-item tools get a prefix that cancels the call. Whole-inventory tools get a prefix that
 * pulls loaded quivers out of the item list into a Hidden value, and a finalizer, PutBack, that
 * returns them even when the wrapped method throws. Restock gets a postfix that files bag arrows
 * into the open quiver, and the slot add-on gets a quiver slot plus a preview field reached by
 * reflection.
 */
using System;
using HarmonyLib;
using OlympianArsenal.Weapons;

namespace OlympianArsenal.Runtime
{
    /// <summary>Other mods' inventory tools (AzuEPI's quiver slot, trash, stack and the recycle/reclaim
    /// tools) must not take the arrows out of the quiver on the way to their own work.</summary>
    internal static class QuiverCompat
    {
        #region ********** other people's mods ********** -

        /// <summary>
        /// Plugin id looked up in the loader's plugin table; when no plugin is registered under it,
        /// AddAzuSlot returns without doing anything.
        /// </summary>
        private const string AzuEpiGuid = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>
        /// Keys match the $-tokens passed to the slot label and to the center message, without the
        /// leading $.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> English = new System.Collections.Generic.Dictionary<string, string>
        {
            { "oly_slot_quiver", "Quiver" },
            { "oly_quiver_emptyfirst", "Empty the quiver first (it still holds arrows)" },
        };

        /// <summary>
        /// Carries state from a Wrap prefix to PutBack: the inventory that was thinned and the
        /// quivers taken out of it. Items stays null when nothing was hidden, and PutBack reads
        /// that as nothing to restore.
        /// </summary>
        private struct Hidden
        {
            public Inventory Inv;
            public System.Collections.Generic.List<ItemDrop.ItemData> Items;
        }

        /// <summary>
        /// Static field on the preview panel that holds the dummy player. It is null when the field
        /// was not found or after a read failed, which turns AzuPreview off from then on.
        /// </summary>
        private static System.Reflection.FieldInfo s_azuPreview;

        /// <summary>
        /// True only for one of our quivers whose box holds at least one item; any other item, or a
        /// quiver with no box, is let through.
        /// </summary>
        internal static bool HasArrows(ItemDrop.ItemData it) 
        {
            if(!RunicQuiver.IsOursFast(it)) return false;
            QuiverStore.Box b = QuiverStore.Get(it);
            return b != null && b.Items.Count > 0;
        }

        /// <summary>
        /// Shown only when a local player exists; otherwise it does nothing.
        /// </summary>
        private static void SayEmptyFirst() 
        {
            Player p = Player.m_localPlayer;
            if(p) p.Message(MessageHud.MessageType.Center, "$oly_quiver_emptyfirst");
        }

        /// <summary>
        /// Each hook is independent, so a failure in one is logged by Safe and does not stop the
        /// later ones. Handler names are passed as strings, so renaming a handler below breaks its
        /// hook, and Safe only logs that.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony) 
        {
            // Azu's EPI: the quiver goes in its quick-equip slot ring.
            Safe("AzuEPI slot", AddAzuSlot);
            // Quick Stack: a quiver that holds arrows can't be trashed; restocking also tops up from the bags.
            Safe("Quick Stack trash", () => Prefix(harmony, "QuickStackStore.TrashModule", "TrashItem", "BlockDragged0"));
            // Wrapped rather than cancelled: loaded quivers leave the player's bag for the
            // duration of the call and PutBack returns them, so the rest of the quick trash still
            // happens.
            Safe("Quick Stack quick trash", () => Wrap(harmony, "QuickStackStore.TrashModule", "QuickTrash", "HidePlayerQuivers"));
            // Runs after the restock has finished, so arrows it brought from chests are filed into
            // the quiver too.
            Safe("Quick Stack restock", () => Postfix(harmony, "QuickStackStore.RestockModule", "DoRestock", "TopUpFromBag"));
            // Recycle 'n' Reclaim: recycling the quiver or the inventory must not eat the arrows.
            Safe("Recycle one item", () => Prefix(harmony, "Recycle_N_Reclaim.GamePatches.Utils", "InventoryRecycleItem", "BlockDragged0First"));
            // The inventory to recycle is the method's first argument, which HideQuiversIn reads
            // from __args.
            Safe("Recycle inventory", () => Wrap(harmony, "Recycle_N_Reclaim.GamePatches.Recycling.Reclaimer", "RecycleInventoryForAllRecipes", "HideQuiversIn"));
        }

        /// <summary>
        /// Catches every exception, reflection and patching errors included, so one absent or
        /// changed add-on never stops Install from hooking the rest.
        /// </summary>
        private static void Safe(string what, System.Action a) 
        {
            try
            {
                a();
            }
            catch(System.Exception e)
            {
                Jotunn.Logger.LogWarning("Runic Quiver: " + what + " not hooked: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when the type isn't loaded, so Prefix, Postfix and Wrap simply skip an
        /// absent add-on.
        /// </summary>
        private static System.Reflection.MethodInfo Find(string type, string method) 
        {
            System.Type t = HarmonyLib.AccessTools.TypeByName(type);
            return t == null ? null : HarmonyLib.AccessTools.Method(t, method);
        }

        private static void Prefix(HarmonyLib.Harmony h, string type, string method, string ours) 
        {
            System.Reflection.MethodInfo m = Find(type, method);
            if(m != null) h.Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(QuiverCompat), ours));
        }

        private static void Postfix(HarmonyLib.Harmony h, string type, string method, string ours) 
        {
            System.Reflection.MethodInfo m = Find(type, method);
            if(m != null) h.Patch(m, postfix: new HarmonyLib.HarmonyMethod(typeof(QuiverCompat), ours));
        }

        // For tools that empty a whole inventory on the way to their own job: hide the quivers,
        // watch the job finish, put the quivers back.
        private static void Wrap(HarmonyLib.Harmony h, string type, string method, string ours) 
        {
            System.Reflection.MethodInfo m = Find(type, method);
            if(m == null) return;
            // The finalizer runs whether the method returns or throws, and it receives the same
            // __state the prefix set, so hidden quivers always go back.
            h.Patch(m,
                prefix: new HarmonyLib.HarmonyMethod(typeof(QuiverCompat), ours),
                finalizer: new HarmonyLib.HarmonyMethod(typeof(QuiverCompat), "PutBack"));
        }

        /// <summary>
        /// Reads the target's arguments by position and takes the item from the third one.
        /// Returning false skips the trash call, so a loaded quiver stays where it is and the
        /// player is told why. With too few arguments, or with any other item, the call runs as
        /// normal.
        /// </summary>
        private static bool BlockDragged0(object[] __args) 
        {
            if(__args == null || __args.Length < 3) return true;
            if(!HasArrows(__args[2] as ItemDrop.ItemData)) return true;
            SayEmptyFirst();
            return false;
        }

        /// <summary>
        /// Same veto, but the item is the first argument.
        /// </summary>
        private static bool BlockDragged0First(object[] __args) 
        {
            if(__args == null || __args.Length < 1) return true;
            if(!HasArrows(__args[0] as ItemDrop.ItemData)) return true;
            SayEmptyFirst();
            return false;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt doesn't shift the items still to be visited. It edits
        /// the list GetAllItems returns, and PutBack relies on that list being the inventory's own.
        /// Example: a bag of [bow, quiver with 40 arrows, empty quiver] ends as [bow, empty quiver]
        /// with Items = [loaded quiver].
        /// </summary>
        private static Hidden Hide(Inventory inv) 
        {
            // Inv is set even when the result is empty, so PutBack always has the inventory to
            // check.
            Hidden h = new Hidden { Inv = inv };
            if(inv == null) return h;
            System.Collections.Generic.List<ItemDrop.ItemData> all = inv.GetAllItems();
            for(int i = all.Count - 1; i >= 0; i--)
            {
                if(!HasArrows(all[i])) continue;
                (h.Items ??= new System.Collections.Generic.List<ItemDrop.ItemData>()).Add(all[i]);
                all.RemoveAt(i);
            }
            // The message appears once per call, however many quivers were hidden.
            if(h.Items != null) SayEmptyFirst();
            return h;
        }

        /// <summary>
        /// With no local player Inv is null, so PutBack does nothing.
        /// </summary>
        private static void HidePlayerQuivers(out Hidden __state) => __state = Hide(Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null);

        private static void HideQuiversIn(object[] __args, out Hidden __state) 
        {
            __state = Hide(__args != null && __args.Length > 0 ? __args[0] as Inventory : null);
        }

        /// <summary>
        /// The Contains check keeps a quiver from being listed twice when something put it back
        /// during the call. QuiverStore.Touch then follows the direct list edit.
        /// </summary>
        private static void PutBack(Hidden __state) 
        {
            if(__state.Inv == null || __state.Items == null) return;
            System.Collections.Generic.List<ItemDrop.ItemData> all = __state.Inv.GetAllItems();
            foreach(ItemDrop.ItemData it in __state.Items)
                if(!all.Contains(it)) all.Add(it);
            QuiverStore.Touch(__state.Inv);
        }

        /// <summary>Quick Stack's Restock pulls from the chests around you; with an open quiver it also
        /// tops up from the plain arrows in your bags, so one press does the whole job.</summary>
        private static void TopUpFromBag() 
        {
            QuiverStore.Box quiver = QuiverAmmo.Active;
            Player p = Player.m_localPlayer;
            // Needs an open, writable quiver and a local player; otherwise the restock ends
            // unchanged.
            if(quiver == null || quiver.ReadOnly || !p) return;
            Inventory inv = p.GetInventory();
            bool moved = false;
            // Iterates over a copy because RemoveItem changes the inventory's list during the
            // loop.
            foreach(ItemDrop.ItemData it in new System.Collections.Generic.List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if(it.m_equipped || !QuiverStore.IsArrow(it)) continue;
                // The check below assumes Accept lowers m_stack by what it took. Example: a stack
                // of 30 with room for 20 leaves 10 in the bag, while a stack taken in full reaches
                // 0 and is removed. The flag is false here, unlike the config value that pickup
                // passes.
                if(quiver.Accept(it, it.m_stack, false) <= 0) continue;
                moved = true;
                if(it.m_stack <= 0) inv.RemoveItem(it);
            }
            // Touch is called once after all the moves, and only when something moved.
            if(moved) QuiverStore.Touch(inv);
        }

        private static void AddAzuSlot() 
        {
            // Returns quietly when the add-on isn't registered or its instance is gone.
            if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(AzuEpiGuid, out BepInEx.PluginInfo info) || !info.Instance) return;
            Type azu = info.Instance.GetType().Assembly.GetType("AzuExtendedPlayerInventory.API");
            // Looks up AddSlot by its exact parameter list; any other signature gives null and the
            // warning below.
            System.Reflection.MethodInfo add = azu == null ? null : AccessTools.Method(azu, "AddSlot",
                new[] { typeof(string), typeof(Func<Player, ItemDrop.ItemData>), typeof(Func<ItemDrop.ItemData, bool>), typeof(int) });
            if(add == null) { Jotunn.Logger.LogWarning("Runic Quiver: AzuEPI found but not its AddSlot; the quiver is worn from the bag"); return; }
            // The slot shows the quiver the player wears, as found by QuiverEquip.Worn, and
            // accepts only our quivers.
            Func<Player, ItemDrop.ItemData> equipped = p => p ? QuiverEquip.Worn(p) : null;
            Func<ItemDrop.ItemData, bool> ours = it => RunicQuiver.IsOurs(it);
            add.Invoke(null, new object[] { "$oly_slot_quiver", equipped, ours, -1 });
            Jotunn.Logger.LogInfo("Runic Quiver: added AzuEPI slot $oly_slot_quiver");

            // Azu EPI dresses the player it previews with the things in its slots; when its preview
            // field can't be found (its code changed) the quiver isn't shown there.
            Type preview = info.Instance.GetType().Assembly.GetType("AzuEPI.Game.PlayerPreview.AzuEPICharacterPanel");
            // Accepted only when the field's type is Player or derives from it, because AzuPreview
            // casts the value to Player.
            s_azuPreview = preview == null ? null : AccessTools.Field(preview, "playerPreviewComp");
            if(s_azuPreview == null || !typeof(Player).IsAssignableFrom(s_azuPreview.FieldType))
            {
                s_azuPreview = null;
                Jotunn.Logger.LogWarning("Runic Quiver: AzuEPI's character preview not found; the quiver won't show in it");
            }
        }

        /// <summary>The dummy AzuEPI's character preview wears, or null when we can't see it.</summary>
        internal static Player AzuPreview() 
        {
            if(s_azuPreview == null) return null;
            try
            {
                // GetValue(null) reads the field as static. Any failure clears s_azuPreview, so
                // later calls return null without trying again.
                return s_azuPreview.GetValue(null) as Player;
            }
            catch
            {
                s_azuPreview = null;
                return null;
            }
        }

        #endregion
    }
}
