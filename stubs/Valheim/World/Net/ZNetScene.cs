// Stand-in for the game's ZNetScene: the named prefabs by name and hash, and the live networked objects.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<ZDOID, ZDO> m_zdos = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId = 1U;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) Name(prefab);
        foreach (GameObject prefab in m_nonNetViewPrefabs) Name(prefab);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Name(GameObject prefab)
    {
        if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>The prefab of that name hash; one added to the lists only is named on the way.</summary>
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab) return prefab;
        foreach (GameObject p in m_prefabs)
            if (p && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        foreach (GameObject p in m_nonNetViewPrefabs)
            if (p && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        return null;
    }


    public bool IsAreaReady(Vector3 point) => true;

    /// <summary>A new ZDO for a waking ZNetView, owned by the local peer.</summary>
    internal ZDO CreateZDO(ZNetView view)
    {
        var zdo = new ZDO(new ZDOID(ZNetView.LocalUID(), m_nextId++),
            Utils.GetPrefabName(view.gameObject).GetStableHashCode(), ZNetView.LocalUID());
        m_instances[zdo] = view;
        m_zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
        m_zdos.Remove(zdo.m_uid);
    }

    private ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    public GameObject FindInstance(ZDOID id)
    {
        if (id.IsNone() || !m_zdos.TryGetValue(id, out ZDO zdo)) return null;
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    /// <summary>Removes a networked object: its ZDO leaves the scene and the object is destroyed.</summary>
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) RemoveInstance(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}
