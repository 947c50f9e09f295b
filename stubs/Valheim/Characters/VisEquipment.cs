// Stand-in for the game's VisEquipment: which item models a character (or armor stand) shows in its hands, on its back and body, kept as prefab-name hashes and instantiated on change.
using System;
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    /// <summary>A body model choice: its mesh and base material.</summary>
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public static readonly List<VisEquipment> Instances = new List<VisEquipment>();

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    [SerializeField] private Transform m_helmet;
    public Transform m_backShield;
    [SerializeField] private Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    [SerializeField] private Transform m_backBow;
    public Transform m_backTool;
    [SerializeField] private Transform m_backAtgeir;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public bool m_isArmorStand;

    // What should be shown: prefab-name hashes (0 = nothing), with variant and quality.
    private int m_rightItem;
    private int m_rightItemVariant;
    private int m_rightItemQuality = 1;
    private int m_leftItem;
    private int m_leftItemVariant;
    private int m_leftItemQuality = 1;
    private int m_rightBackItem;
    private int m_leftBackItem;
    private int m_leftBackItemVariant;
    private int m_leftBackItemQuality = 1;
    private int m_rightBackItemQuality = 1;
    private int m_chestItem;
    private int m_legItem;
    private int m_helmetItem;
    private int m_shoulderItem;
    private int m_shoulderItemVariant;
    private int m_shoulderItemQuality = 1;
    private int m_utilityItem;

    // What is shown.
    private int m_currentRightItemHash;
    private int m_currentLeftItemHash;
    private int m_currentRightBackItemHash;
    private int m_currentLeftBackItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentUtilityItemHash;
    private int m_currentRightItemQuality;
    private int m_currentLeftItemQuality;
    private int m_currentRightBackItemQuality;
    private int m_currentLeftBackItemQuality;
    private int m_currentShoulderItemQuality;

    /// <summary>
    /// This stub fetches the ZNetView but never reads or writes item hashes through it. The game's
    /// VisEquipment shares the equipped slots with other clients through the view's ZDO.
    /// </summary>
    private ZNetView m_nview;

    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_rightBackItemInstance;
    private GameObject m_leftBackItemInstance;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    private void LateUpdate()
    {
        UpdateEquipmentVisuals();
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    // ---- what to show ----

    internal void SetRightItem(string name, int quality)
    {
        m_rightItem = Hash(name);
        m_rightItemQuality = quality;
    }

    internal void SetLeftItem(string name, int variant, int quality)
    {
        m_leftItem = Hash(name);
        m_leftItemVariant = variant;
        m_leftItemQuality = quality;
    }

    internal void SetRightBackItem(string name, int quality)
    {
        m_rightBackItem = Hash(name);
        m_rightBackItemQuality = quality;
    }

    internal void SetLeftBackItem(string name, int variant, int quality)
    {
        m_leftBackItem = Hash(name);
        m_leftBackItemVariant = variant;
        m_leftBackItemQuality = quality;
    }

    internal void SetChestItem(string name) => m_chestItem = Hash(name);
    internal void SetLegItem(string name) => m_legItem = Hash(name);
    internal void SetHelmetItem(string name) => m_helmetItem = Hash(name);

    internal void SetShoulderItem(string name, int variant, int quality)
    {
        m_shoulderItem = Hash(name);
        m_shoulderItemVariant = variant;
        m_shoulderItemQuality = quality;
    }

    internal void SetUtilityItem(string name) => m_utilityItem = Hash(name);

    /// <summary>Sets the item of one slot by prefab name ("" = none), as armor stands do.</summary>
    public void SetItem(VisSlot slot, string name, int variant = 0) => SetItem(slot, Hash(name), variant, 1);

    /// <summary>Sets the item of one slot by prefab-name hash (0 = none) and shows it.</summary>
    public void SetItem(VisSlot slot, int hash, int variant, int quality)
    {
        switch (slot)
        {
            case VisSlot.HandLeft: m_leftItem = hash; m_leftItemVariant = variant; m_leftItemQuality = quality; break;
            case VisSlot.HandRight: m_rightItem = hash; m_rightItemQuality = quality; break;
            case VisSlot.BackLeft: m_leftBackItem = hash; m_leftBackItemVariant = variant; m_leftBackItemQuality = quality; break;
            case VisSlot.BackRight:
            case VisSlot.BackMelee: m_rightBackItem = hash; m_rightBackItemQuality = quality; break;
            case VisSlot.Chest: m_chestItem = hash; break;
            case VisSlot.Legs: m_legItem = hash; break;
            case VisSlot.Helmet: m_helmetItem = hash; break;
            case VisSlot.Shoulder: m_shoulderItem = hash; m_shoulderItemVariant = variant; m_shoulderItemQuality = quality; break;
            case VisSlot.Utility: m_utilityItem = hash; break;
        }
        UpdateEquipmentVisuals();
    }

    /// <summary>Shows the model of that hash in the right hand now (0 = empty), without changing which item the slot holds.</summary>
    public void SetRightItemVisual(int hash, int quality)
    {
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        m_rightItemInstance = hash != 0 ? AttachItem(hash, 0, m_rightHand, true, false, quality) : null;
    }

    public void SetWeaponTrails(bool enabled)
    {
        foreach (GameObject go in new[] { m_rightItemInstance, m_leftItemInstance })
        {
            if (!go) continue;
            foreach (MeleeWeaponTrail trail in go.GetComponentsInChildren<MeleeWeaponTrail>())
                trail.Emit = enabled;
        }
    }

    // ---- showing ----

    /// <summary>Brings every slot's model in line with what it should show.</summary>
    public void UpdateEquipmentVisuals()
    {
        if (m_currentRightItemHash != m_rightItem) SetRightHandEquipped(m_rightItem);
        if (m_currentLeftItemHash != m_leftItem) SetLeftHandEquipped(m_leftItem, m_leftItemVariant);
        if (m_currentRightBackItemHash != m_rightBackItem || m_currentLeftBackItemHash != m_leftBackItem)
            SetBackEquipped(m_leftBackItem, m_rightBackItem, m_leftBackItemVariant);
        SetChestEquipped(m_chestItem);
        SetLegEquipped(m_legItem);
        SetHelmetEquipped(m_helmetItem);
        SetShoulderEquipped(m_shoulderItem, m_shoulderItemVariant);
        SetUtilityEquipped(m_utilityItem);
        UpdateLodgroup();
    }

    private bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        m_rightItemInstance = hash != 0 ? AttachItem(hash, 0, m_rightHand, true, false, m_rightItemQuality) : null;
        m_currentRightItemHash = hash;
        m_currentRightItemQuality = m_rightItemQuality;
        return true;
    }

    private bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash) return false;
        if (m_leftItemInstance) Destroy(m_leftItemInstance);
        m_leftItemInstance = hash != 0 ? AttachItem(hash, variant, m_leftHand, true, false, m_leftItemQuality) : null;
        m_currentLeftItemHash = hash;
        m_currentLeftItemQuality = m_leftItemQuality;
        return true;
    }

    private bool SetBackEquipped(int leftItem, int rightItem, int leftVariant)
    {
        if (m_currentLeftBackItemHash == leftItem && m_currentRightBackItemHash == rightItem) return false;
        if (m_leftBackItemInstance) Destroy(m_leftBackItemInstance);
        if (m_rightBackItemInstance) Destroy(m_rightBackItemInstance);
        m_leftBackItemInstance = leftItem != 0 ? AttachBackItem(leftItem, leftVariant, false, m_leftBackItemQuality) : null;
        m_rightBackItemInstance = rightItem != 0 ? AttachBackItem(rightItem, 0, true, m_rightBackItemQuality) : null;
        m_currentLeftBackItemQuality = m_leftBackItemQuality;
        m_currentRightBackItemQuality = m_rightBackItemQuality;
        m_currentLeftBackItemHash = leftItem;
        m_currentRightBackItemHash = rightItem;
        return true;
    }

    /// <summary>Hangs an item on the back spot its type belongs to; returns the instance.</summary>
    public GameObject AttachBackItem(int hash, int variant, bool rightHand, int quality)
    {
        ItemDrop drop = ItemPrefab(hash);
        if (!drop) return null;
        Transform spot;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        switch (shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? shared.m_attachOverride : shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: spot = m_backShield; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: spot = m_backTwohandedMelee; break;
            case ItemDrop.ItemData.ItemType.Bow: spot = m_backBow; break;
            case ItemDrop.ItemData.ItemType.Tool: spot = m_backTool; break;
            case ItemDrop.ItemData.ItemType.Attach_Atgeir: spot = m_backAtgeir; break;
            default: spot = m_backMelee; break;
        }
        return AttachItem(hash, variant, spot ? spot : transform, true, true, quality);
    }

    public bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash) return false;
        m_currentChestItemHash = hash;
        DestroyAll(ref m_chestItemInstances);
        // This stub only attaches the armor pieces. The game's VisEquipment also puts the armor's
        // chest and leg textures on the body model's material.
        if (hash != 0) m_chestItemInstances = AttachArmor(hash);
        return true;
    }

    public bool SetLegEquipped(int hash)
    {
        if (m_currentLegItemHash == hash) return false;
        m_currentLegItemHash = hash;
        DestroyAll(ref m_legItemInstances);
        if (hash != 0) m_legItemInstances = AttachArmor(hash);
        return true;
    }

    private bool SetHelmetEquipped(int hash)
    {
        if (m_currentHelmetItemHash == hash) return false;
        m_currentHelmetItemHash = hash;
        if (m_helmetItemInstance) Destroy(m_helmetItemInstance);
        m_helmetItemInstance = hash != 0 ? AttachItem(hash, 0, m_helmet ? m_helmet : transform, true, false, 1) : null;
        return true;
    }

    private bool SetShoulderEquipped(int hash, int variant)
    {
        if (m_currentShoulderItemHash == hash) return false;
        m_currentShoulderItemHash = hash;
        DestroyAll(ref m_shoulderItemInstances);
        if (hash != 0) m_shoulderItemInstances = AttachArmor(hash, variant);
        m_currentShoulderItemQuality = m_shoulderItemQuality;
        return true;
    }

    private bool SetUtilityEquipped(int hash)
    {
        if (m_currentUtilityItemHash == hash) return false;
        m_currentUtilityItemHash = hash;
        DestroyAll(ref m_utilityItemInstances);
        if (hash != 0) m_utilityItemInstances = AttachArmor(hash);
        return true;
    }

    private static void DestroyAll(ref List<GameObject> list)
    {
        if (list == null) return;
        foreach (GameObject go in list)
            if (go) Destroy(go);
        list = null;
    }

    private static ItemDrop ItemPrefab(int hash)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        return prefab ? prefab.GetComponent<ItemDrop>() : null;
    }

    /// <summary>Copies the item prefab's "attach" child (else the whole prefab's children) under the joint.</summary>
    private GameObject AttachItem(int hash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (!prefab || !joint) return null;
        Transform attach = null;
        if (backAttach) attach = prefab.transform.Find("attach_back");
        if (!attach) attach = prefab.transform.Find("attach");
        GameObject source = attach ? attach.gameObject : prefab;
        // The variant and enableEquipEffects arguments are ignored in this stub. The game's
        // VisEquipment passes the variant to a style component on the copy.
        GameObject go = Instantiate(source);
        go.SetActive(true);
        go.transform.SetParent(joint, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        // Worn copies never collide (a pickup collider in the attach child would catch the wearer's own casts).
        foreach (Collider c in go.GetComponentsInChildren<Collider>()) c.enabled = false;
        if (!attach)
        {
            // A whole item prefab: it must not act as a world item in the hand.
            foreach (Rigidbody b in go.GetComponentsInChildren<Rigidbody>()) Destroy(b);
            foreach (ZNetView v in go.GetComponentsInChildren<ZNetView>()) Destroy(v);
            foreach (ItemDrop d in go.GetComponentsInChildren<ItemDrop>()) Destroy(d);
        }
        foreach (ParticleIntensityScaler s in go.GetComponentsInChildren<ParticleIntensityScaler>()) s.SetQuality(quality);
        return go;
    }

    /// <summary>Armor pieces: each "attach_skin" child of the prefab, put on the body.</summary>
    private List<GameObject> AttachArmor(int hash, int variant = -1)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var list = new List<GameObject>();
        if (!prefab) return list;
        foreach (Transform child in prefab.transform)
        {
            // Any child whose name starts with "attach" is copied, and its skinned meshes keep
            // their own bones. The game's VisEquipment takes only "attach_skin" children and binds
            // them to the body model's bones. The variant is ignored here as well.
            if (!child.gameObject.name.StartsWith("attach", StringComparison.Ordinal)) continue;
            GameObject go = Instantiate(child.gameObject, transform, false);
            go.SetActive(true);
            // SetupCloth does nothing in this stub, so cloth on an armor piece gets no body
            // colliders. The game's VisEquipment gives it the character's cloth colliders.
            SetupCloth(go);
            list.Add(go);
        }
        return list;
    }

    /// <summary>Prepares an attached armor piece's cloth (nothing to do here beyond the hook).</summary>
    private void SetupCloth(GameObject item)
    {
    }

    /// <summary>
    /// This is empty in this stub. The game's VisEquipment rebuilds the LODGroup's renderer list
    /// after equipment changes.
    /// </summary>
    private void UpdateLodgroup()
    {
    }
}
