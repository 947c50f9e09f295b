// Stand-in for the game's ZDO: a networked object's data, kept here as a local key-value store.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, int prefab, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_owner = owner;
    }

    /// <summary>The pair of keys a ZDOID is stored under: name_u for the user id, name_i for the number.</summary>
    public static KeyValuePair<int, int> GetHashZDOID(string name)
        => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public long GetOwner() => m_owner;
    /// <summary>
    /// Only replaces the stored owner, whereas the game's ZDO also raises its owner revision so
    /// that other peers learn of the change.
    /// </summary>
    public void SetOwner(long owner) => m_owner = owner;

    // ---- setters by hash ----
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    /// <summary>
    /// Setters here only write the local dictionary, while the game's ZDO also raises its data
    /// revision so that the change is sent to other peers.
    /// </summary>
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;
    public void Set(int hash, byte[] bytes) => m_byteArrays[hash] = bytes;

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    // ---- setters by name ----
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);

    // ---- getters by hash ----
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        return user == 0L || id == 0U ? ZDOID.None : new ZDOID(user, id);
    }

    // ---- getters by name ----
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public override string ToString() => "ZDO " + m_uid;
}
