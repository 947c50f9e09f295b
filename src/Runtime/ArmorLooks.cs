/*
 * Shows each worn Valkyrie or Thor armor piece at its upgrade level. Two Harmony postfixes do the
 * work. After Humanoid.SetupVisEquipment, the wearer's piece levels are written as ints into the
 * rig's ZDO. After VisEquipment.UpdateEquipmentVisuals, any rig showing one of the set pieces is
 * synced: its OlyArmorLook components are found on the game's item instances, given a level, and
 * restyled through ArmorStyles and QualityLooks. Per-rig lookups are cached in a Watch, and a
 * shared version counter forces every look to reapply when the look settings or the plate style
 * change. Enable must run first, because the showing side stays inactive until it has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using OlympianArsenal.Armor;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Worn levels. After SetupVisEquipment the wearer's Valkyrie and Thor pieces' levels are written
    // to the rig's own saved data, and each shown piece restyles to the level it reads there. Where
    // that data is missing, the shown pieces read the wearer's equipped items, and an armor stand's
    // pieces read the stand's stored slot data.
    internal static class ArmorLooks
    {
        /// <summary>
        /// The body texture's base name; levels 2 to 4 try this name with a "_Q" and level suffix,
        /// and "_Metal" is appended for the matching metal map.
        /// </summary>
        private const string BodyLayer = "OLY_Valkyrie_BaseChest";
        // the QualityLooks key of the chest piece that carries the body layer
        private const string BodyLayerLookKey = "ValkyrieChest";

        /// <summary>
        /// ZDO int keys for the shared worn levels, hashed with GetStableHashCode so every client
        /// computes the same keys; a value of 0 means the slot holds none of our pieces or nothing
        /// has been written.
        /// </summary>
        private static readonly int ChestKey = "OLY_ArmorQ_Chest".GetStableHashCode();
        private static readonly int LegsKey = "OLY_ArmorQ_Legs".GetStableHashCode();
        private static readonly int HelmetKey = "OLY_ArmorQ_Helmet".GetStableHashCode();
        private static readonly int CapeKey = "OLY_ArmorQ_Cape".GetStableHashCode();

        // the Valkyrie set's pieces, by the hash of each prefab name
        private static readonly int ChestHash = "OLY_ValkyrieChest".GetStableHashCode();
        private static readonly int LegsHash = "OLY_ValkyrieLegs".GetStableHashCode();
        private static readonly int HelmetHash = "OLY_ValkyrieHelmet".GetStableHashCode();
        // the Thor set's pieces
        private static readonly int ThorChestHash = "OLY_ThorChest".GetStableHashCode();
        private static readonly int ThorLegsHash = "OLY_ThorLegs".GetStableHashCode();
        private static readonly int ThorHoodHash = "OLY_ThorHood".GetStableHashCode();
        private static readonly int ThorCloakHash = "OLY_ThorCloak".GetStableHashCode();

        // Valheim's key for each armor stand slot's saved data
        private static readonly Dictionary<int, int> s_slotDataKeys = new Dictionary<int, int>();
        /// <summary>
        /// Keyed weakly, so a destroyed rig's Watch does not keep the rig alive and can be
        /// collected with it.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, Watch> s_watches =
            new ConditionalWeakTable<VisEquipment, Watch>();

        /// <summary>
        /// Caches, per rig, the OlyArmorLook for each slot; a look is searched for again only when
        /// the game hands over a different instance list or helmet object.
        /// </summary>
        private sealed class Watch
        {
            public System.Collections.Generic.List<GameObject> ChestCopies, LegCopies, CapeCopies;
            public GameObject HelmetCopy;
            public OlyArmorLook Chest, Legs, Helmet, Cape;

            // the rig's wearer, found once per watched rig
            public Humanoid Wearer;
            /// <summary>
            /// Set even when no Humanoid is found, so GetComponent runs at most once per rig.
            /// </summary>
            public bool WearerLooked;

            // an armor stand's slots, with the last stored data and level read per slot
            public ArmorStand Stand;
            public bool StandLooked;
            /// <summary>
            /// Indexed 0 chest, 1 legs, 2 helmet, 3 cape; the byte array is kept only for a
            /// reference comparison that skips reloading unchanged data.
            /// </summary>
            public readonly byte[][] StandData = new byte[4][];
            public readonly int[] StandLevel = { 1, 1, 1, 1 };
        }
        private static readonly int ChestTexId = Shader.PropertyToID("_ChestTex");
        private static readonly int ChestMetalId = Shader.PropertyToID("_ChestMetal");
        /// <summary>
        /// Indexed by quality 1 to 4 after clamping; index 0 is never used.
        /// </summary>
        private static readonly Texture2D[] s_bodyTex = new Texture2D[5];
        private static readonly Texture2D[] s_bodyMetal = new Texture2D[5];
        private static readonly bool[] s_bodyLoaded = new bool[5];
        /// <summary>
        /// Three states: 0 not yet checked, 1 the body texture exists, -1 it does not, which turns
        /// the body layer off for good.
        /// </summary>
        private static int s_hasBodyLayer;

        /// <summary>
        /// s_active gates the showing patch and Rewrite; s_version is compared with each look's
        /// AppliedVersion, so bumping it makes every look reapply on its next update.
        /// </summary>
        private static bool s_active, s_subscribed;
        private static int s_version;

        /// <summary>
        /// Bound by BindVis; s_curCape and s_capeCopies stay null when the shoulder fields are
        /// missing, and each use checks for that.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, int> s_curChest, s_curLegs, s_curHelmet, s_curCape;
        private static AccessTools.FieldRef<VisEquipment, System.Collections.Generic.List<GameObject>>
            s_chestCopies, s_legCopies, s_capeCopies;
        private static AccessTools.FieldRef<VisEquipment, GameObject> s_helmetCopy;
        private static AccessTools.FieldRef<VisEquipment, ZNetView> s_nview;
        private static bool s_visBound, s_visOk;

        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_chest, s_legs, s_helmet, s_cape;
        private static bool s_slotsBound, s_slotsOk;

        private static bool s_warnedWrite, s_warnedShow;

        // a stand's slot, resolved against its data: Mathf.Max(1, quality), Valheim's own reading
        private static int StandLevel(Watch w, VisEquipment vis, VisSlot slot, int k)
        {
            // The parent ArmorStand is looked up once per rig; a failed lookup is also remembered.
            if (!w.StandLooked)
            {
                w.StandLooked = true;
                w.Stand = vis.GetComponentInParent<ArmorStand>();
            }
            if (!w.Stand) return 1;
            // Bound lazily on first use; if the field is missing, the exception reaches
            // ShowLevels' handler, which warns once.
            if (s_standNview == null) s_standNview = AccessTools.FieldRefAccess<ArmorStand, ZNetView>("m_nview");
            var nview = s_standNview(w.Stand);
            var zdo = nview ? nview.GetZDO() : null;
            if (zdo == null) return 1;
            var slots = w.Stand.m_slots;
            for (var i = 0; i < slots.Count; i++)
            {
                // The first stand slot whose m_slot matches the requested VisSlot supplies the
                // level.
                if (slots[i].m_slot != slot) continue;
                // Each slot index's key is hashed once, for example index 2 uses "2_itemData".
                if (!s_slotDataKeys.TryGetValue(i, out var key))
                    s_slotDataKeys[i] = key = (i + "_itemData").GetStableHashCode();
                var data = zdo.GetByteArray(key, null);
                // The same array reference as last time means the data is unchanged. On a first
                // read with no stored data, null equals null and the initial level 1 is returned.
                if (data == w.StandData[k]) return w.StandLevel[k];
                w.StandData[k] = data;
                var item = new ItemDrop.ItemData();
                // Data of two bytes or fewer is not loaded, and Mathf.Max keeps the result at
                // least 1.
                if (data != null && data.Length > 2) ItemDrop.LoadFromZDO(item, zdo, i);
                return w.StandLevel[k] = Mathf.Max(1, item.m_quality);
            }
            return 1;
        }
        private static AccessTools.FieldRef<ArmorStand, ZNetView> s_standNview;

        internal static void Enable()
        {
            // If binding fails, s_active stays false, so no worn piece is ever restyled.
            if (!BindVis())
            {
                // without the equipment fields the worn pieces keep level 1, so say so
                Jotunn.Logger.LogWarning("Valkyrie armor: worn pieces always show level 1 " +
                    "(the game's equipment fields were not found)");
                return;
            }
            // Subscribes once however often Enable is called; a change to either setting bumps the
            // version so every shown look reapplies.
            if (!s_subscribed)
            {
                s_subscribed = true;
                if (QualityLooks.UpgradeLooks != null)
                    QualityLooks.UpgradeLooks.SettingChanged += OnLooksChanged;
                if (QualityLooks.GlowPerUpgrade != null)
                    QualityLooks.GlowPerUpgrade.SettingChanged += OnLooksChanged;
            }
            s_active = true;
        }

        private static void OnLooksChanged(object sender, EventArgs e)
        {
            s_version++;
        }

        private static bool BindVis()
        {
            // Binding is tried only once; later calls return the cached result, so a failure is
            // never retried.
            if (s_visBound) return s_visOk;
            s_visBound = true;
            try
            {
                s_curChest = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
                s_curLegs = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
                s_curHelmet = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
                s_chestCopies = AccessTools.FieldRefAccess<VisEquipment, System.Collections.Generic.List<GameObject>>("m_chestItemInstances");
                s_legCopies = AccessTools.FieldRefAccess<VisEquipment, System.Collections.Generic.List<GameObject>>("m_legItemInstances");
                s_helmetCopy = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
                s_nview = AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
                s_visOk = true;
                // the cape slot's fields are read apart, so a missing one keeps the rest.
                try
                {
                    s_curCape = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
                    s_capeCopies = AccessTools.FieldRefAccess<VisEquipment, System.Collections.Generic.List<GameObject>>("m_shoulderItemInstances");
                }
                catch (Exception e) { s_curCape = null; s_capeCopies = null;
                    Jotunn.Logger.LogWarning("armor looks: the cape slot's fields are missing (" + e.Message + "); cloaks show level 1"); }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Valkyrie armor looks: VisEquipment fields missing (" + e.Message + ")"); }
            return s_visOk;
        }

        private static bool BindSlots()
        {
            // Tried once, like BindVis; a failure makes Worn fall back to scanning the equipped
            // items.
            if (s_slotsBound) return s_slotsOk;
            s_slotsBound = true;
            try
            {
                s_chest = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
                s_legs = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
                s_helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
                s_cape = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
                s_slotsOk = true;
            }
            catch (Exception e)
            {
                // without these the worn pieces are read from the equipped items instead.
                Jotunn.Logger.LogWarning("Valkyrie armor looks: the armor slots are missing (" + e.Message +
                    "); reading the equipped items instead");
            }
            return s_slotsOk;
        }

        // Rewrites a humanoid's worn levels into its rig's data.
        internal static void Rewrite(Humanoid h)
        {
            // Only callable usefully after Enable; any failure is logged once through WarnWrite.
            if (!s_active || !h) return;
            try { WriteWorn(h, h.GetComponent<VisEquipment>()); }
            catch (Exception e) { WarnWrite(e); }
        }

        private static void WriteWorn(Humanoid h, VisEquipment visEq)
        {
            if (!visEq || !BindVis()) return;
            var nview = s_nview(visEq);
            // Only the ZDO's owner writes the levels, and other clients read what it shares, so
            // peers never overwrite each other's values.
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            var zdo = nview.GetZDO();
            Worn(h, out var chest, out var legs, out var helmet, out var cape);
            Write(zdo, ChestKey, chest);
            Write(zdo, LegsKey, legs);
            Write(zdo, HelmetKey, helmet);
            Write(zdo, CapeKey, cape);
        }
        // warned once
        private static void WarnWrite(Exception e)
        {
            if (s_warnedWrite) return;
            s_warnedWrite = true;
            Jotunn.Logger.LogWarning("Valkyrie armor looks: could not share the worn levels: " + e.Message);
        }

        private static void Write(ZDO zdo, int key, ItemDrop.ItemData item)
        {
            var level = LevelOf(item);
            // Sets the key only when the level differs, so repeated setups with the same gear
            // leave the ZDO untouched.
            if (zdo.GetInt(key, 0) != level) zdo.Set(key, level, false);
        }

        // an item's level if it is one of our sets' pieces, else 0
        private static int LevelOf(ItemDrop.ItemData item)
        {
            // The level is 0 for an empty slot or for any item outside both sets, which is what
            // ends up stored for foreign gear.
            if (item == null || !ValkyrieArmor.IsOurs(item) && !ThorArmor.IsOurs(item)) return 0;
            return Quality.Of(item);
        }

        // The humanoid's worn pieces: its armor slots, or without them its equipped items by type.
        private static void Worn(Humanoid h, out ItemDrop.ItemData chest, out ItemDrop.ItemData legs,
            out ItemDrop.ItemData helmet, out ItemDrop.ItemData cape)
        {
            chest = legs = helmet = cape = null;
            if (!h) return;
            if (BindSlots())
            {
                chest = s_chest(h);
                legs = s_legs(h);
                helmet = s_helmet(h);
                cape = s_cape(h);
                return;
            }
            var inv = h.GetInventory();
            if (inv == null) return;
            // In the fallback, a later equipped item of the same type replaces an earlier one.
            foreach (var item in inv.GetEquippedItems())
            {
                if (item == null) continue;
                // A null m_shared yields a null type, which matches no case, so such an item is
                // skipped.
                switch (item.m_shared?.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Chest: chest = item; break;
                    case ItemDrop.ItemData.ItemType.Legs: legs = item; break;
                    case ItemDrop.ItemData.ItemType.Helmet: helmet = item; break;
                    case ItemDrop.ItemData.ItemType.Shoulder: cape = item; break;
                }
            }
        }

        private static void Sync(VisEquipment vis, bool chest, bool legs, bool helmet, bool cape)
        {
            // The first sync of a rig creates its Watch.
            if (!s_watches.TryGetValue(vis, out var w)) s_watches.Add(vis, w = new Watch());
            // Reads the rig's own worn data; an armor stand reads its slots' stored data instead.
            ZDO zdo = null;
            ItemDrop.ItemData c = null, l = null, hm = null, cc = null;
            // Armor stands skip the rig's ZDO, so zdo stays null and their levels come from
            // StandLevel below.
            if (!vis.m_isArmorStand)
            {
                var nview = s_nview(vis);
                if (nview) zdo = nview.GetZDO();
                // without the rig's data, the wearer's own pieces; if it wears none of them, the
                // local player's pieces step in
                if (zdo == null)
                {
                    if (!w.WearerLooked) { w.WearerLooked = true; w.Wearer = vis.GetComponent<Humanoid>(); }
                    if (w.Wearer) Worn(w.Wearer, out c, out l, out hm, out cc);
                    var held = Player.m_localPlayer;
                    // The local player's pieces are used only when the wearer is someone else and
                    // wears none of the four pieces.
                    if (held && w.Wearer != held && c == null && l == null && hm == null && cc == null)
                        Worn(held, out c, out l, out hm, out cc);
                }
            }

            // holds m_isArmorStand; when true, levels are read from the stand's slot data rather
            // than from a wearer's items.
            var humanoid = vis.m_isArmorStand;
            // Read once, so every slot in this pass applies the same version.
            var version = s_version;
            if (chest)
            {
                var copies = s_chestCopies(vis);
                if (!ReferenceEquals(copies, w.ChestCopies)) { w.ChestCopies = copies; w.Chest = Find(copies); }
                // Level source in order: the rig's ZDO key, with 0 when unset; else a stand slot;
                // else the worn item. For example, a ZDO ChestKey of 3 shows the chest at
                // QualityLooks.LookLevel(3).
                Show(w.Chest, zdo != null ? zdo.GetInt(ChestKey, 0) : (humanoid ? StandLevel(w, vis, VisSlot.Chest, 0) : LevelOf(c)), version);
                // the Valkyrie chest also restyles the body's own base-chest layer
                if (w.Chest && w.Chest.m_key == BodyLayerLookKey) ShowBodyLayer(vis, w.Chest.ShownLevel);
            }
            if (legs)
            {
                var copies = s_legCopies(vis);
                if (!ReferenceEquals(copies, w.LegCopies)) { w.LegCopies = copies; w.Legs = Find(copies); }
                Show(w.Legs, zdo != null ? zdo.GetInt(LegsKey, 0) : (humanoid ? StandLevel(w, vis, VisSlot.Legs, 1) : LevelOf(l)), version);
            }
            if (helmet)
            {
                var copy = s_helmetCopy(vis);
                if (!ReferenceEquals(copy, w.HelmetCopy))
                {
                    w.HelmetCopy = copy;
                    // The helmet is a single object rather than a list, so its own component is
                    // taken directly.
                    w.Helmet = copy && copy.TryGetComponent(out OlyArmorLook look) ? look : null;
                }
                Show(w.Helmet, zdo != null ? zdo.GetInt(HelmetKey, 0) : (humanoid ? StandLevel(w, vis, VisSlot.Helmet, 2) : LevelOf(hm)), version);
            }
            // the cloak, worn in the shoulder slot; left alone without that slot's fields
            if (cape && s_capeCopies != null)
            {
                var copies = s_capeCopies(vis);
                if (!ReferenceEquals(copies, w.CapeCopies)) { w.CapeCopies = copies; w.Cape = Find(copies); }
                Show(w.Cape, zdo != null ? zdo.GetInt(CapeKey, 0) : (humanoid ? StandLevel(w, vis, VisSlot.Shoulder, 3) : LevelOf(cc)), version);
            }
        }

        /// <summary>
        /// Returns the first live instance that carries an OlyArmorLook; destroyed entries fail
        /// Unity's bool test and are skipped.
        /// </summary>
        private static OlyArmorLook Find(System.Collections.Generic.List<GameObject> copies)
        {
            if (copies == null) return null;
            for (var i = 0; i < copies.Count; i++)
                if (copies[i] && copies[i].TryGetComponent(out OlyArmorLook look)) return look;
            return null;
        }

        private static void Show(OlyArmorLook look, int level, int version)
        {
            if (!look) return;
            var lookLevel = QualityLooks.LookLevel(level);
            // Skips the work only when both the look level and the version are unchanged, so a
            // version bump reapplies a look even at the same level.
            if (lookLevel == look.ShownLevel && version == look.AppliedVersion) return;
            // A ShownLevel of 0 marks a look that has not been shown yet.
            var first = look.ShownLevel == 0;
            look.ShownLevel = lookLevel;
            look.AppliedVersion = version;
            // the first show fits the piece's bounds
            if (first) look.ApplyBounds();
            // the selected plate style may swap the piece's model before its look follows
            ArmorStyles.Show(look, lookLevel);
            look.ShowLook(lookLevel);
        }

        // The Valkyrie body layer is not a QualityLooks-registered look, so ArmorLooks sets the body
        // model's own material's chest textures directly, loading each level's textures once.
        private static void ShowBodyLayer(VisEquipment vis, int level)
        {
            // Whether the base texture exists is checked once, and the result is kept for the
            // session.
            if (s_hasBodyLayer == 0)
                s_hasBodyLayer = WeaponVisuals.HasTexture(BodyLayer) ? 1 : -1;
            if (s_hasBodyLayer < 0 || level < 1) return;
            var smr = vis.m_bodyModel;
            if (!smr) return;
            // A level above 4 uses the level-4 textures, for example 7 becomes 4; levels below 1
            // have already returned.
            var quality = Mathf.Clamp(level, 1, 4);
            if (!s_bodyLoaded[quality])
            {
                // Marked before loading, so a missing texture is not looked up again; a null
                // result makes every later call return at the null check below.
                s_bodyLoaded[quality] = true;
                // Level 1 always uses the base name; higher levels use TextureOr with the "_Q"
                // name first and the base name as its alternative.
                var name = quality == 1 ? BodyLayer : WeaponVisuals.TextureOr(BodyLayer + "_Q" + quality, BodyLayer);
                s_bodyTex[quality] = WeaponVisuals.GetTexture(name);
                // The metal map is optional; a null entry clears _ChestMetal when the chest
                // texture is set.
                s_bodyMetal[quality] = WeaponVisuals.HasTexture(name + "_Metal")
                    ? WeaponVisuals.GetLinearTexture(name + "_Metal", false) : null;
            }
            var tex = s_bodyTex[quality];
            if (!tex) return;
            var mat = smr.material;   // per-instance clone
            // Returns early when the chest texture already matches, so unchanged updates do not
            // set it again.
            if (!mat || mat.GetTexture(ChestTexId) == tex) return;
            mat.SetTexture(ChestTexId, tex);
            mat.SetTexture(ChestMetalId, s_bodyMetal[quality]);
        }

        // Re-shows every rig's worn pieces on their next visual update.
        internal static void Reshow()
        {
            // Called by ArmorStyles.Select when the plate style changes; bumping the version makes
            // every look reapply.
            s_version++;
        }

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static class WriteLevels
        {
            /// <summary>
            /// Not gated on s_active; WriteWorn itself returns if the rig fields cannot be bound.
            /// </summary>
            private static void Postfix(Humanoid __instance, VisEquipment visEq)
            {
                try { WriteWorn(__instance, visEq); }
                catch (Exception e) { WarnWrite(e); }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class ShowLevels
        {
            private static void Postfix(VisEquipment __instance)
            {
                if (!s_active) return;
                try
                {
                    // These field refs are non-null here because s_active is set only after
                    // BindVis succeeds.
                    var chestHash = s_curChest(__instance);
                    var legsHash = s_curLegs(__instance);
                    var helmetHash = s_curHelmet(__instance);
                    var chest = chestHash == ChestHash || chestHash == ThorChestHash;
                    var legs = legsHash == LegsHash || legsHash == ThorLegsHash;
                    // Either set's piece counts, for example a Thor hood in the helmet slot sets
                    // helmet to true.
                    var helmet = helmetHash == HelmetHash || helmetHash == ThorHoodHash;
                    // The cape counts only for the Thor cloak, and only when the shoulder field
                    // was bound.
                    var cape = s_curCape != null && s_curCape(__instance) == ThorCloakHash;
                    // Rigs wearing none of the set pieces return here before any Watch is created.
                    if (!chest && !legs && !helmet && !cape) return;
                    Sync(__instance, chest, legs, helmet, cape);
                }
                catch (Exception e)
                {
                    // Only the first failure is logged; later ones are silently ignored.
                    if (s_warnedShow) return;
                    s_warnedShow = true;
                    Jotunn.Logger.LogWarning("Valkyrie armor looks: could not show a worn level: " + e.Message);
                }
            }
        }
    }
}
