/*
 * Shows a quiver's storage in the game's container panel. It does this by pointing InventoryGui's
 * current container at one hidden Container whose inventory is replaced by the chosen quiver box's
 * inventory. Tick runs every frame to keep that state true and to react to the pad or the keyboard
 * chord. Open, Close and IsOpen share the two statics s_fake and s_open. The Harmony patches then
 * steer the stock panel: they answer ownership for the hidden container, restyle the stack-all
 * button as Fill, and send every drop, move and add through Allowed or the box's Accept. They also
 * handle right-click selection and locks, tint locked slots and extend the quiver tooltip. A box
 * flagged ReadOnly refuses every change path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using OlympianArsenal.Weapons;

namespace OlympianArsenal.Runtime
{
    /// <summary>The quiver's window on top of Valheim's inventory. The sack is shown as a Container
    /// in the panel's own grid; the stock moves into and out of it (InventoryGrid.DropItem,
    /// Inventory.MoveItemToThis, Inventory.AddItem) are gated so that only arrows go in, and only
    /// into slots that take them.</summary>
    internal static class QuiverWindow
    {
        // One fake container for every quiver. Never registered with ZNetScene: the game never
        // saves it and never opens it through its own network path. We fake just enough of
        // Container for the stock window: name, inventory, use state, drop targets.
        static Container s_fake;
        /// <summary>
        /// The box whose inventory currently sits in s_fake. Tick clears it once the panel shows
        /// anything else, so a non-null value alone does not prove the window is up; IsOpen checks
        /// the panel as well.
        /// </summary>
        static QuiverStore.Box s_open;

        /// <summary>
        /// Writing this private field is what makes the stock panel show s_fake, and reading it is
        /// how every check here tells whether the quiver is the container on screen.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// Set to true in Open so the panel redoes its grid layout for the newly shown inventory on
        /// its next update.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, bool> FirstUpdate =
            AccessTools.FieldRefAccess<InventoryGui, bool>("m_firstContainerUpdate");
        /// <summary>
        /// Lets Open swap the inventory inside the single s_fake, so every quiver shares one
        /// Container object and only its inventory changes.
        /// </summary>
        static readonly AccessTools.FieldRef<Container, Inventory> ContainerInv =
            AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        /// <summary>
        /// The panel's private close method. It is used to close another open container before the
        /// quiver is shown, and to close the quiver itself.
        /// </summary>
        static readonly Action<InventoryGui> CloseContainer =
            AccessTools.MethodDelegate<Action<InventoryGui>>(
                AccessTools.Method(typeof(InventoryGui), "CloseContainer", null, null));
        /// <summary>
        /// The grid's private slot elements, read by MarksPatch to mark and tint slots by index.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>English texts for the window's own strings.</summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
            {
                { "oly_quiver_fill", "Fill" },
                { "oly_quiver_none", "No Runic Quiver in your bag" },
                { "oly_quiver_onlyarrows", "Only arrows go in the quiver" },
                { "oly_quiver_locked", "This slot is locked to $1" },
                { "oly_quiver_lock_on", "Slot locked to $1" },
                { "oly_quiver_lock_off", "Slot unlocked" },
                { "oly_quiver_readonly", "This quiver holds arrows from a mod that isn't loaded: kept as it is" },
                { "oly_quiver_tt_powers", "Powers" },
                { "oly_quiver_tt_type", "Holds {0} arrow type" },
                { "oly_quiver_tt_types", "Holds {0} arrow types" },
                { "oly_quiver_tt_bows", "Bows skill +{0}" },
                { "oly_quiver_tt_lighter", "Arrows inside {0}% lighter" },
                { "oly_quiver_tt_inside", "Inside" },
                { "oly_quiver_tt_stack", "{0} {1}" },
                { "oly_quiver_tt_weight", "Arrows weigh {0} kg" },
            };

        // Slot backgrounds as they were before a lock tinted them.
        static readonly Dictionary<InventoryElement, Color> s_bkg = new Dictionary<InventoryElement, Color>();
        /// <summary>
        /// Multiplied into a slot's saved background color: a white background (1,1,1,1) becomes
        /// (0.45,0.7,1,1), and the slot's own alpha is kept.
        /// </summary>
        static readonly Color LockTint = new Color(0.45f, 0.7f, 1f, 1f);

        /// <summary>
        /// Either Alt key counts. Tick and AutoRunPatch both use this test, so the toggle chord and
        /// the autorun block always agree.
        /// </summary>
        static bool AltHeld() =>
            ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);

        /// <summary>
        /// Gives KeyCode.None when the config entry does not exist, which switches off both the
        /// keyboard toggle and the autorun block.
        /// </summary>
        static KeyCode Key => QuiverCfg.WindowKey != null ? QuiverCfg.WindowKey.Value : KeyCode.None;

        /// <summary>
        /// True only while a box is set and the panel's current container really is s_fake. Because
        /// s_fake is reused for every quiver, comparing against it is the only way to recognise the
        /// window.
        /// </summary>
        internal static bool IsOpen =>
            s_open != null && InventoryGui.instance && s_fake &&
            CurrentContainer(InventoryGui.instance) == s_fake;

        /// <summary>
        /// Whether the inventory was visible on the previous Tick, kept to detect the frame on
        /// which it opens.
        /// </summary>
        static bool s_wasVisible;

        /// <summary>On a pad the quiver opens together with the inventory; on the keyboard
        /// Alt plus the window key toggles it while the inventory is shown.</summary>
        internal static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            // Drops a stale box once the panel is gone or shows another container, so IsOpen
            // cannot answer true from an old value.
            if (s_open != null && (!gui || CurrentContainer(gui) != s_fake))
                s_open = null;
            Player me = Player.m_localPlayer;
            // Closes the window as soon as the shown quiver item is no longer in the player's
            // inventory, so the panel never keeps editing a box the player does not carry.
            if (IsOpen && (!me || !me.GetInventory().GetAllItems().Contains(s_open.Item)))
                Close();

            bool visible = me && gui && InventoryGui.IsVisible();
            // Edge detection: this is true only on the first visible frame, so the pad path opens
            // the quiver once per inventory opening, not on every frame the inventory stays up.
            bool justOpened = visible && !s_wasVisible;
            s_wasVisible = visible;
            // On a pad the window opens fresh with the inventory, as long as no other
            // container is open and a quiver is worn.
            if (justOpened && ZInput.IsGamepadActive() &&
                (QuiverCfg.PadShow == null || QuiverCfg.PadShow.Value) &&
                !CurrentContainer(gui) && QuiverEquip.Worn(me) != null)
                Open(me, gui);

            // The keyboard toggle needs the inventory to be shown and a key to be configured.
            if (!visible || Key == KeyCode.None)
                return;
            // GetKeyDown is true only on the frame of the press, so holding the chord toggles the
            // window once.
            if (!AltHeld() || !ZInput.GetKeyDown(Key))
                return;
            Toggle();
        }

        /// <summary>
        /// Does nothing unless the inventory screen is visible, so the window only ever appears
        /// inside it.
        /// </summary>
        internal static void Toggle()
        {
            InventoryGui gui = InventoryGui.instance;
            Player me = Player.m_localPlayer;
            if (!me || !gui || !InventoryGui.IsVisible())
                return;
            if (IsOpen)
                Close();
            else
                Open(me, gui);
        }

        /// <summary>
        /// Prefers the worn quiver and otherwise takes the first quiver found in the bag. With
        /// neither, it shows a message and returns before touching the panel.
        /// </summary>
        static void Open(Player me, InventoryGui gui)
        {
            ItemDrop.ItemData worn = QuiverEquip.Worn(me);
            if (worn == null)
            {
                foreach (ItemDrop.ItemData it in me.GetInventory().GetAllItems())
                    if (RunicQuiver.IsOurs(it)) { worn = it; break; }
            }
            if (worn == null)
            {
                me.Message(MessageHud.MessageType.Center, "$oly_quiver_none", 0, null);
                return;
            }
            // A null box leaves the panel untouched. A read-only box still opens after a warning,
            // and the patches below then refuse every change to it.
            QuiverStore.Box box = QuiverStore.Get(worn);
            if (box == null) return;
            if (box.ReadOnly)
                me.Message(MessageHud.MessageType.Center, "$oly_quiver_readonly", 0, null);
            // The panel shows one container at a time, so any other open container is first closed
            // through the panel's own close path.
            if (CurrentContainer(gui))
                CloseContainer(gui);

            // Unity's null test is also true for a destroyed object, so s_fake is rebuilt if it
            // went away, for example together with the player it was parented to.
            if (!s_fake)
            {
                GameObject go = new GameObject("OLY_QuiverWindow");
                go.SetActive(false);                          // awake-free: Container's Awake wants a ZNetView
                s_fake = go.AddComponent<Container>();
            }
            s_fake.transform.SetParent(me.transform, false);  // inside range of its own use
            // From here on, what the grid shows and edits is the box's own Inventory object.
            ContainerInv(s_fake) = box.Inv;
            s_open = box;
            // Assigning the panel's current container is what shows the window; IsOpen holds from
            // this point.
            CurrentContainer(gui) = s_fake;
            FirstUpdate(gui) = true;                          // the grid resizes next update
            // stock code from here on: UpdateContainer names it, marks it used, moves pieces.
        }

        /// <summary>
        /// Closes through the panel only while it still shows s_fake, so a container the player
        /// opened since then is left alone. s_open is cleared in every case.
        /// </summary>
        static void Close()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui && s_fake && CurrentContainer(gui) == s_fake)
                CloseContainer(gui);
            s_open = null;
        }

        /// <summary>
        /// A reference comparison against the one hidden container. It is false while s_fake has
        /// not been created or has been destroyed.
        /// </summary>
        static bool IsFake(Container c) => s_fake && (object)c == s_fake;

        /// <summary>
        /// Shows a centred message to the local player. When a word is given, Localize fills the
        /// token's $1 with it, as the lock texts expect.
        /// </summary>
        static void Refuse(string token, string word = null)
        {
            Player me = Player.m_localPlayer;
            if (me)
                me.Message(MessageHud.MessageType.Center,
                    word == null ? token : Localization.instance.Localize(token, word), 0, null);
        }

        /// <summary>
        /// Display name of the arrow a slot is locked to. When ObjectDB or the prefab is missing,
        /// it falls back to the raw stored lock string.
        /// </summary>
        static string LockName(QuiverStore.Box box, int x)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(box.Locks[x]) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
                return box.Locks[x];
            return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Single gate for putting an item into column x. A read-only box refuses everything, a
        /// non-arrow is refused next, and then the box's slot rule decides. Because of that order,
        /// the message shown names the first rule that failed. With say set to false, silent
        /// callers reuse the same rules without messages.
        /// </summary>
        static bool Allowed(QuiverStore.Box box, int x, ItemDrop.ItemData it, bool say)
        {
            if (box.ReadOnly)
            {
                if (say) Refuse("$oly_quiver_readonly");
                return false;
            }
            if (!QuiverStore.IsArrow(it))
            {
                if (say) Refuse("$oly_quiver_onlyarrows");
                return false;
            }
            if (!box.SlotTakes(x, it))
            {
                if (say) Refuse("$oly_quiver_locked", LockName(box, x));
                return false;
            }
            return true;
        }

        /// <summary>The stock window gates its moves on IsOwner; the fake always answers yes.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.IsOwner))]
        static class IsOwnerPatch
        {
            /// <summary>
            /// Returning false skips the original method, so the forced true result stands. Every
            /// other container runs the stock ownership check.
            /// </summary>
            static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsFake(__instance)) return true;
                __result = true;
                return false;
            }
        }

        /// <summary>The fake is nobody's to claim or shut, so SetInUse is skipped for it.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        static class SetInUsePatch
        {
            /// <summary>
            /// The prefix returns false, and so skips the original, only for s_fake.
            /// </summary>
            static bool Prefix(Container __instance) => !IsFake(__instance);
        }

        /// <summary>
        /// Button states saved the first time the quiver is shown, so PanelPatch can restore them
        /// exactly afterwards.
        /// </summary>
        static bool s_fillWasActive;
        static bool s_takeWasActive;
        /// <summary>
        /// The stack-all label's own text, kept for restoring. It stays null if no label was found.
        /// </summary>
        static string s_stackAllText;
        /// <summary>
        /// True while the buttons are restyled for the quiver. It keeps the save step from running
        /// again and recording the already changed state as the original.
        /// </summary>
        internal static bool s_styled;

        /// <summary>While the quiver is shown, the stack-all button reads Fill and Take-all is
        /// switched off; both are put back as they were once another container is shown.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        static class PanelPatch
        {
            static void Postfix(InventoryGui __instance)
            {
                // Decides on every panel update whether to restyle for the quiver or to undo an
                // earlier restyle.
                bool shown = IsFake(CurrentContainer(__instance));
                GameObject fill = __instance.m_stackAllButton ? __instance.m_stackAllButton.gameObject : null;
                GameObject take = __instance.m_takeAllButton  ? __instance.m_takeAllButton.gameObject  : null;

                if (shown)
                {
                    // Saves the originals once per showing; without this guard, the second update
                    // would save the Fill text as the button's original label.
                    if (!s_styled)
                    {
                        s_styled     = true;
                        s_fillWasActive = fill && fill.activeSelf;
                        s_takeWasActive = take && take.activeSelf;
                        TMPro.TMP_Text txt = fill ? fill.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
                        if (txt)
                        {
                            s_stackAllText = txt.text;
                            txt.text = Localization.instance.Localize("$oly_quiver_fill");
                        }
                    }
                    // Fill is forced on and Take-all off on every update, because the panel can
                    // set their active states again between updates.
                    if (fill && !fill.activeSelf) fill.SetActive(true);
                    if (take && take.activeSelf)  take.SetActive(false);
                    // set each UpdateContainer too: another text reset can come after any one
                    // place we put ours.
                    TMPro.TMP_Text label = fill ? fill.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
                    string fillWord = Localization.instance.Localize("$oly_quiver_fill");
                    if (label && label.text != fillWord) label.text = fillWord;
                }
                else if (s_styled)
                {
                    // Restores the saved active states and label once something else is shown, and
                    // clears the flag so the next showing saves afresh.
                    s_styled = false;
                    if (fill)
                    {
                        fill.SetActive(s_fillWasActive);
                        TMPro.TMP_Text txt = fill.GetComponentInChildren<TMPro.TMP_Text>(true);
                        // A null saved text means no label was found while saving, so the current
                        // text is left in place.
                        if (txt && s_stackAllText != null) txt.text = s_stackAllText;
                    }
                    if (take) take.SetActive(s_takeWasActive);
                }
            }
        }

        /// <summary>Fill: the unequipped arrows of the other inventory go into the quiver.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        static class FillPatch
        {
            /// <summary>
            /// Takes over only for a box inventory; other inventories run the stock StackAll. For a
            /// box the original is always skipped, even when it is read-only, so nothing ever
            /// reaches the box through the stock path.
            /// </summary>
            static bool Prefix(Inventory __instance, Inventory fromInventory, ref int __result)
            {
                QuiverStore.Box box = QuiverStore.Of(__instance);
                if (box == null) return true;
                __result = 0;
                if (!box.ReadOnly && fromInventory != null)
                {
                    // Iterates over a copy because RemoveItem changes the source inventory's list
                    // during the loop.
                    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
                    {
                        // Equipped arrows stay in the bag. Every other arrow is offered whole to
                        // Accept, whose returned count adds to the result, and an item left with
                        // no stack is removed from its source.
                        if (it.m_equipped || !QuiverStore.IsArrow(it)) continue;
                        int got = box.Accept(it, it.m_stack, false);
                        __result += got;
                        if (it.m_stack <= 0) fromInventory.RemoveItem(it);
                    }
                    // Touch is called on the source once, after all the moves rather than after
                    // each item.
                    QuiverStore.Touch(fromInventory);
                }
                Player me = Player.m_localPlayer;
                // Reuses the stock stack-all messages, with the count appended when at least one
                // arrow moved.
                if (me) me.Message(MessageHud.MessageType.Center,
                    __result > 0 ? "$msg_stackall " + __result : "$msg_stackall_none");
                return false;
            }
        }

        /// <summary>A drop onto a grid slot, into, out of or within the quiver: the item must be
        /// allowed in its new slot, and on a swap the displaced item in the old one.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        static class GridDropPatch
        {
            static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
                int amount, Vector2i pos, ref bool __result)
            {
                // Drops that involve no box at either end run the stock code untouched.
                Inventory to = __instance.GetInventory();
                QuiverStore.Box into = QuiverStore.Of(to);
                QuiverStore.Box from = QuiverStore.Of(fromInventory);
                if (into == null && from == null) return true;
                ItemDrop.ItemData there = to.GetItemAt(pos.x, pos.y);
                // Counts as a swap when a different, differently named item sits at the target and
                // the whole dragged stack moves. The displaced item then goes to the dragged
                // item's old slot, so it must pass that slot's rules too.
                bool swap = there != null && there != item &&
                            there.m_shared.m_name != item.m_shared.m_name && item.m_stack == amount;
                // Inside one quiver, both items are checked against the same box: the dragged item
                // at its new column, and on a swap the displaced item at the old column.
                if (into == from)
                {
                    if (Allowed(into, pos.x, item, true) &&
                        (!swap || Allowed(into, item.m_gridPos.x, there, true)))
                        return true;
                    __result = false;
                    return false;
                }
                // Between inventories, the receiving box checks the item. A box being taken from
                // refuses the move when it is read-only, and on a swap it checks the displaced
                // item against the slot being vacated.
                bool ok = true;
                if (into != null)
                    ok = Allowed(into, pos.x, item, true);
                if (ok && from != null)
                {
                    if (from.ReadOnly)
                    {
                        Refuse("$oly_quiver_readonly");
                        ok = false;
                    }
                    else if (swap)
                        ok = Allowed(from, item.m_gridPos.x, there, true);
                }
                if (ok) return true;
                // A refused drop skips the original and reports false to the caller.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
            new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        static class MoveAtPatch
        {
            // A positioned move, checked without messages. Moves inside one box, or between two
            // inventories that are not quivers, run as stock. Otherwise the target box checks
            // column x, and a read-only source box refuses.
            static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int x, ref bool __result)
            {
                QuiverStore.Box into = QuiverStore.Of(__instance);
                QuiverStore.Box from = QuiverStore.Of(fromInventory);
                if ((into == null && from == null) || into == from) return true;
                if ((into == null || Allowed(into, x, item, false)) && (from == null || !from.ReadOnly))
                    return true;
                __result = false;
                return false;
            }
        }

        /// <summary>A quick move into the quiver goes through the box, which picks the slot.</summary>
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        static class MovePatch
        {
            static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
            {
                // Leaving a read-only box is refused first, even when the target is an ordinary
                // inventory.
                QuiverStore.Box from = QuiverStore.Of(fromInventory);
                if (from != null && from.ReadOnly)
                {
                    Refuse("$oly_quiver_readonly");
                    return false;
                }
                QuiverStore.Box into = QuiverStore.Of(__instance);
                // Only a move into a different box is taken over; everything else runs the stock
                // code.
                if (into == null || into == from) return true;
                if (into.ReadOnly)
                {
                    Refuse("$oly_quiver_readonly");
                    return false;
                }
                if (!QuiverStore.IsArrow(item))
                {
                    Refuse("$oly_quiver_onlyarrows");
                    return false;
                }
                // The box picks the slot. The source item is removed only when nothing of its
                // stack is left; otherwise Touch is called on the source. The original is skipped
                // in both cases.
                into.Accept(item, item.m_stack, true);
                if (item.m_stack <= 0)
                    fromInventory.RemoveItem(item);
                else
                    QuiverStore.Touch(fromInventory);
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        static class AddPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Leaves inventories that are not quivers to the stock code, and also quiver
                // inventories that have no box.
                if (!QuiverStore.IsQuiverInv(__instance)) return true;
                QuiverStore.Box box = QuiverStore.Of(__instance);
                if (box == null) return true;
                __result = false;
                if (box.ReadOnly || !QuiverStore.IsArrow(item)) return false;
                // Goes through Accept, so a plain add follows the same slot choice as a quick
                // move. The result is true only if the whole stack went in, so a partial add
                // reports failure.
                box.Accept(item, item.m_stack, true);
                __result = item.m_stack <= 0;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        static class AddAtPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                if (!QuiverStore.IsQuiverInv(__instance)) return true;
                QuiverStore.Box box = QuiverStore.Of(__instance);
                // The stock code places the item only when Allowed passes, without messages, for
                // column pos.x; otherwise it reports false.
                if (box == null || Allowed(box, pos.x, item, false)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>Right-click in the quiver picks the arrow to shoot; with Shift (or the right
        /// trigger on a pad) it locks the slot to that arrow, or unlocks a locked one.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        static class RightClickPatch
        {
            static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
            {
                QuiverStore.Box box = QuiverStore.Of(grid ? grid.GetInventory() : null);
                if (box == null) return true;
                // Every right-click on a box grid ends in this patch, even on a read-only box or
                // outside its width, so the stock handler never runs for quiver slots.
                if (box.ReadOnly || pos.x < 0 || pos.x >= box.Width) return false;
                // Shift on the keyboard, or the right trigger while a pad is active, selects lock
                // mode.
                bool lockKey = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false) ||
                               (ZInput.IsGamepadActive() && ZInput.GetButton("JoyRTrigger"));
                if (lockKey)
                {
                    // Lock mode toggles the slot. A locked slot unlocks whatever it holds, an
                    // unlocked slot locks to its item's prefab, and an empty unlocked slot stays
                    // unlocked. SaveMeta runs in every case.
                    if (box.Locks[pos.x] != null)
                    {
                        box.Locks[pos.x] = null;
                        Refuse("$oly_quiver_lock_off");
                    }
                    else if (item != null)
                    {
                        box.Locks[pos.x] = QuiverStore.Box.PrefabOf(item);
                        Refuse("$oly_quiver_lock_on", LockName(box, pos.x));
                    }
                    box.SaveMeta();
                }
                else if (item != null)
                {
                    // Stores the column as the active arrow and saves it, then announces the
                    // arrow, records the box for the bow and signals the HUD.
                    box.Sel = pos.x;
                    box.SaveMeta();
                    QuiverAmmo.Say("$oly_quiver_now", item);
                    QuiverBowMemory.Remember(box);
                    HudFade.ArrowSwitched();
                }
                return false;
            }
        }

        /// <summary>Marks in the quiver's grid: the selected arrow as equipped, locked slots
        /// tinted, and an empty locked slot showing its arrow faintly.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
        static class MarksPatch
        {
            static void Postfix(InventoryGrid __instance, Inventory inventory)
            {
                // Runs for every grid that updates. Grids not showing a box have their saved
                // backgrounds restored, since element objects that were tinted earlier may later
                // show another inventory.
                QuiverStore.Box box = QuiverStore.Of(inventory);
                List<InventoryElement> elements = Elements(__instance);
                if (elements == null) return;
                if (box == null)
                {
                    // Nothing was ever tinted, so there is nothing to restore.
                    if (s_bkg.Count == 0) return;
                    foreach (InventoryElement el in elements)
                        Untint(el);
                    return;
                }
                // Marks only the first Width elements; element index, box column and the index
                // into Locks are the same number here.
                for (int slot = 0; slot < elements.Count && slot < box.Width; slot++)
                {
                    InventoryElement el = elements[slot];
                    if (!el) continue;
                    ItemDrop.ItemData it = box.At(slot);
                    // The equipped marker is shown only on the selected slot, and only while that
                    // slot holds an arrow.
                    if (el.m_equiped)
                        el.m_equiped.enabled = it != null && slot == box.Sel;
                    string locked = box.Locks[slot];
                    Image bkg = el.GetComponent<Image>();
                    if (bkg)
                    {
                        // The untinted color is saved the first time an element is seen, so
                        // repeated updates always multiply the original color and never an already
                        // tinted one.
                        if (!s_bkg.ContainsKey(el))
                            s_bkg[el] = bkg.color;
                        bkg.color = locked != null ? s_bkg[el] * LockTint : s_bkg[el];
                    }
                    if (el.m_icon)
                    {
                        // An empty locked slot shows the locked arrow's icon at 0.35 alpha. A
                        // filled slot gets full opacity back, undoing any dimming from when it was
                        // empty.
                        if (it == null && locked != null)
                        {
                            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(locked) : null;
                            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                            if (drop)
                            {
                                el.m_icon.enabled = true;
                                el.m_icon.sprite = drop.m_itemData.GetIcon();
                                el.m_icon.color = new Color(1f, 1f, 1f, 0.35f);
                            }
                        }
                        else if (it != null)
                            el.m_icon.color = Color.white;
                    }
                }
            }

            static void Untint(InventoryElement el)
            {
                Color was;
                // Elements that were never tinted are skipped. A restored element is forgotten, so
                // a later lock saves its color again.
                if (!el || !s_bkg.TryGetValue(el, out was)) return;
                Image bkg = el.GetComponent<Image>();
                if (bkg) bkg.color = was;
                s_bkg.Remove(el);
            }
        }

        /// <summary>Holding Alt and the window key does not start autorun.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static class AutoRunPatch
        {
            static void Prefix(ref bool autoRun)
            {
                // Clears only the autorun request while the chord is held; all other controls pass
                // through unchanged.
                if (autoRun && Key != KeyCode.None && AltHeld() && ZInput.GetKey(Key))
                    autoRun = false;
            }
        }

        /// <summary>The quiver's tooltip: its powers at the shown level and the arrows inside
        /// with their weight.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class TooltipPatch
        {
            static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, ref string __result)
            {
                // Quivers only; the powers and contents are appended after the stock tooltip text.
                if (!RunicQuiver.IsOursFast(item))
                    return;
                StringBuilder sb = new StringBuilder(__result);
                // The powers are computed from the clamped shown level, which can differ from the
                // item's own quality.
                int lvl = Quality.Clamp(qualityLevel);
                int shown = QuiverStore.Slots(lvl);
                sb.Append("\n\n<color=orange>").Append(TipLines.T("$oly_quiver_tt_powers")).Append("</color>");
                // Chooses the singular or plural text from the slot count at that level.
                sb.Append('\n').Append(TipLines.F(
                    shown == 1 ? "$oly_quiver_tt_type" : "$oly_quiver_tt_types", shown.ToString()));
                int bows = QuiverCfg.BowsAt(lvl);
                if (bows > 0)
                    sb.Append('\n').Append(TipLines.F("$oly_quiver_tt_bows", bows.ToString()));
                // WeightAt gives the fraction of weight kept. For example, 0.75 becomes 25 and the
                // line reads 25% lighter; a value of 1 or more gives no line.
                float saved = Mathf.Round((1f - QuiverCfg.WeightAt(lvl)) * 100f);
                if (saved > 0f)
                    sb.Append('\n').Append(TipLines.F("$oly_quiver_tt_lighter", saved.ToString("0")));
                // While crafting no box is read, so a recipe tooltip shows the powers only.
                QuiverStore.Box box = crafting ? null : QuiverStore.Get(item);
                if (box != null && box.ReadOnly)
                    sb.Append("\n\n").Append(Localization.instance.Localize("$oly_quiver_readonly"));
                else if (box != null && box.Items.Count > 0)
                {
                    sb.Append("\n\n<color=orange>").Append(TipLines.T("$oly_quiver_tt_inside")).Append("</color>");
                    // Lists slots in column order and skips empty ones.
                    for (int slot = 0; slot < box.Width; slot++)
                    {
                        ItemDrop.ItemData it = box.At(slot);
                        if (it != null)
                            sb.Append('\n').Append(TipLines.T("$oly_quiver_tt_stack")
                                .Replace("{0}", Localization.instance.Localize(it.m_shared.m_name))
                                .Replace("{1}", TipLines.V(it.m_stack.ToString())));
                    }
                    // Content weight is scaled by the item's actual quality, not the shown level.
                    // For example, 10 kg of arrows with a factor of 0.75 prints as 7.5, always
                    // with a point decimal from the invariant culture.
                    float loaded = box.ContentWeight() * QuiverCfg.WeightAt(item.m_quality);
                    sb.Append('\n').Append(TipLines.F("$oly_quiver_tt_weight",
                        loaded.ToString("0.#", CultureInfo.InvariantCulture)));
                }
                __result = sb.ToString();
            }
        }
    }
}
