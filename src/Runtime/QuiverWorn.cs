/*
 * Keeps every player's worn quiver visible and the same on all clients. Tick sums the local
 * player's state at most every 0.2 seconds, or on the next call after Changed. The owner then
 * writes the packed number, the arrow summary and the switch count into its ZDO, each only when it
 * differs. For every player Tick uses the cached local values, other players' ZDO values, or a
 * fresh Sum when there is no local player, and passes them to a QuiverLook. QuiverLook needs Show
 * before ShowArrows, because Show clears the mesh the arrows hang on and ShowArrows then rebuilds
 * them.
 */
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Packs the worn quiver into one number per player (0 bare, else quality | spot << 4 | rune glow bit),
    // shared through the ZDO. Every client parents the same markers on the same bone.
    internal static class QuiverWorn
    {
        internal const string ZdoKey = "oly_quiver";

        /// <summary>
        /// Time after which the local state is summed again; with s_dirty it limits the work to one
        /// Sum per 0.2 seconds unless Changed is called.
        /// </summary>
        private static float s_nextSum;
        private static int s_mine;
        private static string s_myArrows = "";
        /// <summary>
        /// Starts true so the first Tick with a local player sums and publishes at once.
        /// </summary>
        private static bool s_dirty = true;

        internal static void Changed() { s_dirty = true; }

        internal static void Tick()
        {
            // Without the quiver model nothing is summed, published or shown, not even for other
            // players.
            if (!RunicQuiver.HasModel) return;
            Player local = Player.m_localPlayer;
            if (local)
            {
                if (s_dirty || Time.time >= s_nextSum)
                {
                    s_dirty = false;
                    s_nextSum = Time.time + 0.2f;
                    s_mine = Sum(local);
                    s_myArrows = s_mine != 0 ? QuiverArrows.Summary(local) : "";
                    ZNetView mv = local.GetComponent<ZNetView>();
                    // Only the owner of the player's ZDO writes, and each value is compared first
                    // so an unchanged one is not set again every 0.2 seconds.
                    if (mv && mv.IsValid() && mv.IsOwner())
                    {
                        ZDO zdo = mv.GetZDO();
                        if (zdo.GetInt(ZdoKey, 0) != s_mine) zdo.Set(ZdoKey, s_mine);
                        if (zdo.GetString("oly_quiver_arrows", "") != s_myArrows)
                            zdo.Set("oly_quiver_arrows", s_myArrows);
                        if (zdo.GetInt("oly_quiver_sw", 0) != QuiverSounds.MySwitches)
                            zdo.Set("oly_quiver_sw", QuiverSounds.MySwitches);
                    }
                }
            }

            foreach (var p in Player.GetAllPlayers())
            {
                if (!p) continue;
                // The local player uses its cached sum. Other players are read from their ZDO
                // while a local player exists, and summed from their own equipment when none does.
                int s = p == local ? s_mine : (local ? Read(p) : Sum(p));
                QuiverLook look = p.GetComponent<QuiverLook>();
                // A look is added only once a player's state is non-zero, so bare players never
                // get one. An existing look still gets Show(0), which clears it.
                if (!look)
                {
                    if (s == 0) continue;
                    look = p.gameObject.AddComponent<QuiverLook>();
                }
                look.Show(s);
                if (s != 0) look.ShowArrows(p == local ? s_myArrows : (local ? ReadArrows(p) : QuiverArrows.Summary(p)));
                // Switch clicks need a local player; with none, Switches is never called.
                if (s != 0 && local) look.Switches(p == local ? QuiverSounds.MySwitches : ReadSwitches(p));
            }
            // The preview player mirrors the local state. Without a local player it is shown 0,
            // which clears any quiver it had.
            Player preview = QuiverCompat.AzuPreview();
            if (preview && preview != local)
            {
                QuiverLook pl = preview.GetComponent<QuiverLook>();
                if (!pl && s_mine != 0) pl = preview.gameObject.AddComponent<QuiverLook>();
                if (pl)
                {
                    // Preview is set before Show so the chime stays silent and the layer pass runs
                    // on the very first build.
                    pl.Preview = true;
                    pl.Show(local ? s_mine : 0);
                    if (local && s_mine != 0) pl.ShowArrows(s_myArrows);
                }
            }
        }

        /// <summary>
        /// A player with no valid network view reads as 0, which shows as bare.
        /// </summary>
        private static int Read(Player p)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            return nv && nv.IsValid() ? nv.GetZDO().GetInt(ZdoKey, 0) : 0;
        }

        private static int ReadSwitches(Player p)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            return nv && nv.IsValid() ? nv.GetZDO().GetInt("oly_quiver_sw", 0) : 0;
        }

        private static string ReadArrows(Player p)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            return nv && nv.IsValid() ? nv.GetZDO().GetString("oly_quiver_arrows", "") : "";
        }

        // The number every client puts on the same bone. Bare when nothing is worn; otherwise the
        // quality, the spot, and whether the rune glow shows with the bow in hand.
        private static int Sum(Player p)
        {
            ItemDrop.ItemData cape = QuiverEquip.Worn(p);
            if (cape == null) return 0;
            int q = Quality.Clamp(cape.m_quality);
            int spot = SpotOf(p);
            // The glow bit needs our bow in the left hand and a rune glow setting above zero; a
            // missing setting counts as off.
            bool runeGlow = TalonBow.IsOurs(LeftItem(p)) && RunicQuiver.RuneGlow != null
                && RunicQuiver.RuneGlow.Value > 0f;
            // Example: quality 3 at the hip with glow gives 3 | 32 | 256 = 291. Show splits that
            // back into 291 & 15 = 3, (291 >> 4) & 15 = 2, and the 256 bit. Spot is always 1 to 3,
            // so a worn quiver never packs to 0, even at quality 0. The packing holds only while
            // the clamped quality stays below 16.
            return q | (spot << 4) | (runeGlow ? 256 : 0);
        }

        // The configured spot. Auto: a shoulder item pushes to the hip, a shield to the lower back;
        // otherwise the first of back, hip and lower back that the armor does not clip.
        private static int SpotOf(Player p)
        {
            // A missing setting falls back to Auto. A fixed choice returns at once, without any
            // clip check.
            RunicQuiver.Spot pref = RunicQuiver.WearSpot != null ? (RunicQuiver.Spot)RunicQuiver.WearSpot.Value : RunicQuiver.Spot.Auto;
            if (pref == RunicQuiver.Spot.Back) return 1;
            if (pref == RunicQuiver.Spot.Hip) return 2;
            if (pref == RunicQuiver.Spot.LowerBack) return 3;
            if (ShoulderItem(p) != null) return 2;
            // A shield in the left hand or stowed in the hidden left slot both count, except the
            // GuardianShield items that IsShield leaves out.
            if (IsShield(LeftItem(p)) || IsShield(HiddenLeftItem(p))) return 3;
            // Clip checks use the look level of the worn quality, or of quality 1 when nothing is
            // worn.
            int look = QualityLooks.LookLevel(Quality.Clamp(QuiverEquip.Worn(p)?.m_quality ?? 1));
            if (!QuiverBackClip.Clips(p, look, 1)) return 1;
            if (!QuiverBackClip.Clips(p, look, 2)) return 2;
            // Lower back is the last resort and is taken without a clip check.
            return 3;
        }

        private static bool IsShield(ItemDrop.ItemData it) =>
            it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
            && !GuardianShield.IsOursFast(it);
        /// <summary>
        /// Harmony field refs read Humanoid's private equipment slots directly and are called like
        /// methods, as ShoulderItem(p).
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
    }

    // The quiver mesh on the chosen bone, with its arrows.
    internal class QuiverLook : MonoBehaviour
    {
        /// <summary>
        /// -1 means no state yet. The first Show therefore always runs, even for 0, and no chime
        /// fires on that first reading.
        /// </summary>
        private int m_state = -1;
        /// <summary>
        /// The look version the current build used; a change in RunicQuiver.LookVersion forces a
        /// rebuild even with the same state.
        /// </summary>
        private int m_version;
        private int m_switches = -1;
        private GameObject m_quiver;
        private GameObject m_arrows;
        private Transform m_mesh;
        private string m_arrowText;

        internal bool Preview;

        internal void Show(int state)
        {
            // A non-zero state whose quiver object is gone is rebuilt rather than skipped.
            if (state == m_state && m_version == RunicQuiver.LookVersion && (state == 0 || m_quiver)) return;
            // Chimes only when the rune glow comes on; any other change stays silent.
            bool chime = !Preview && Player.m_localPlayer && m_state >= 0
                && (m_state & 256) == 0 && (state & 256) != 0;
            // The chime flag is taken before m_state is overwritten, since it compares the old
            // state with the new one.
            Clear();
            m_state = state;
            m_version = RunicQuiver.LookVersion;
            if (state == 0) return;
            // Unpacks what Sum packed: the low four bits are the quality, the next four the spot,
            // and bit 8 the rune glow.
            int level = Quality.Clamp(state & 15);
            int spot = (state >> 4) & 15;
            bool runeGlow = (state & 256) != 0;
            RunicQuiver.Fit fit;
            Vector3 pos; Vector3 euler; float size;
            SpotPose(spot, out fit, out pos, out euler, out size);
            Transform bone = BodyBone(this, fit.Bone);
            // With no bone the state is still stored. The early return needs m_quiver for a
            // non-zero state, so every later call tries again.
            if (!bone) return;
            m_quiver = Holder("OLY_RunicQuiver_worn", bone, fit);
            {
                // If no mesh comes back, m_mesh stays null and ShowArrows does nothing until a
                // later build succeeds.
                var r = RunicQuiver.MakeMesh(m_quiver.transform, QualityLooks.LookLevel(level), runeGlow, null);
                if (r)
                {
                    Transform t = r.transform;
                    m_mesh = t;
                    t.localPosition = pos;
                    t.localRotation = Quaternion.Euler(euler);
                    t.localScale = Vector3.one * size;
                }
            }
            // A preview clone gets the holder's layer all the way down.
            if (Preview && m_quiver) Layer(m_quiver.transform, m_quiver.layer);
            if (chime && m_quiver) QuiverSounds.Play("chime", m_quiver.transform);
        }

        // Clicks when the switch count changes after the first reading; previews stay silent.
        internal void Switches(int count)
        {
            if (m_switches >= 0 && count != m_switches && !Preview && m_quiver)
                QuiverSounds.Play("switch", m_quiver.transform);
            m_switches = count;
        }

        /// <summary>
        /// Sets the layer on the object and, recursively, on every child.
        /// </summary>
        private static void Layer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) Layer(t.GetChild(i), layer);
        }

        private static GameObject Holder(string name, Transform bone, RunicQuiver.Fit fit)
        {
            // The holder takes the bone's layer. SetParent with false makes the pose set below
            // count relative to the bone.
            var go = new GameObject(name) { layer = bone.gameObject.layer };
            go.transform.SetParent(bone, false);
            go.transform.localPosition = fit.Pos;
            go.transform.localRotation = fit.Rot;
            go.transform.localScale = Vector3.one * fit.Scale;
            return go;
        }

        internal static void SpotPose(int spot, out RunicQuiver.Fit fit, out Vector3 pos, out Vector3 euler, out float size)
        {
            // Spot 3 is the lower back and 2 the hip; any other value, 1 included, falls to the
            // back. Each pose adds the configured value and the picked offset and rotation.
            fit = spot == 3 ? RunicQuiver.FitLowerBack : spot == 2 ? RunicQuiver.FitHip : RunicQuiver.FitBack;
            pos = spot == 3 ? RunicQuiver.OffsetLowerBack.Value + RunicQuiver.PickedLowerBackOffset
                : spot == 2 ? RunicQuiver.OffsetHip.Value + RunicQuiver.PickedHipOffset
                : RunicQuiver.OffsetBack.Value + RunicQuiver.PickedBackOffset;
            euler = spot == 3 ? RunicQuiver.EulerLowerBack.Value + RunicQuiver.PickedLowerBackEuler
                : spot == 2 ? RunicQuiver.EulerHip.Value + RunicQuiver.PickedHipEuler
                : RunicQuiver.EulerBack.Value + RunicQuiver.PickedBackEuler;
            size = spot == 3 ? RunicQuiver.SizeLowerBack.Value : spot == 2 ? RunicQuiver.SizeHip.Value : RunicQuiver.SizeBack.Value;
        }

        // Looks the bone up among the body model's bones first, then searches the hierarchy.
        internal static Transform BodyBone(Component owner, string name)
        {
            Transform root = owner.transform;
            VisEquipment vis = owner.GetComponent<VisEquipment>();
            var set = vis != null && vis.m_bodyModel != null ? vis.m_bodyModel.bones : null;
            if (set != null)
                foreach (var b in set)
                    if (b && b.name == name) return b;
            // Falls back to a depth-first search of the whole hierarchy by name, which may return
            // null.
            return Utils.FindChild(root, name, Utils.IterativeSearchType.DepthFirst);
        }

        // Rebuilds the arrows only when the summary or the arrow look version changes.
        internal void ShowArrows(string text)
        {
            text = text ?? "";
            string key = text + "#" + QuiverArrows.Version;
            // The key is stored only once a mesh exists. A call made while m_mesh is missing
            // therefore leaves it unset, and a later call builds the arrows.
            if (!m_mesh || key == m_arrowText) return;
            if (m_arrows) Destroy(m_arrows);
            m_arrows = null;
            m_arrowText = key;
            // Empty text removes the old arrows and leaves the quiver with none.
            if (text.Length > 0) m_arrows = QuiverArrows.Build(m_mesh, text);
        }

        private void Clear()
        {
            if (m_quiver) Destroy(m_quiver);
            m_quiver = m_arrows = null;
            m_mesh = null;
            // Resetting the key makes the next ShowArrows rebuild on the new mesh, even with the
            // same text.
            m_arrowText = null;
        }

        private void OnDestroy() { Clear(); }
    }
}
