// Stand-in for the game's ZNetView: gives its object a ZDO and runs RPCs for the one local peer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>Target of an RPC sent to every peer.</summary>
    public const long Everybody = 0L;

    /// <summary>While set, new objects get no ZDO and lose this component.</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        if (ZNetScene.instance == null) return;   // no scene to register with: stays without a ZDO
        m_zdo = ZNetScene.instance.CreateZDO(this);
        if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == LocalUID();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(LocalUID());
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (m_zdo != null) m_zdo.Set("scale", scale);
    }

    internal static long LocalUID() => ZNet.instance != null ? ZNet.instance.GetUID() : 1L;

    // ---- RPCs: the handler gets the sender's id, then the arguments ----
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Sends to the owner, which is always this peer.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(LocalUID(), method, parameters);

    /// <summary>Runs the handler here: the one local peer is every target.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        object[] args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = LocalUID();
        if (parameters != null) Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}
