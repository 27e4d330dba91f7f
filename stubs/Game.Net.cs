// Stand-in for the game's network objects and world singletons (a plain stand-in: one peer, no
// server). A ZNetView holds its object's ZDO, the saved state; RPCs run the handler registered
// under their name on the same object.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public readonly long m_id;

    public ZDOID(long id)
    {
        m_id = id;
    }
}

public class ZDO
{
    private static long s_lastId;
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

    public readonly ZDOID m_uid = new ZDOID(++s_lastId);

    /// <summary>The peer that owns the object; ZNetView.LocalPeer is this client.</summary>
    public long m_owner = ZNetView.LocalPeer;

    public float GetFloat(string name, float defaultValue) => m_floats.TryGetValue(name, out float value) ? value : defaultValue;

    public void Set(string name, float value) => m_floats[name] = value;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The target of an RPC sent to every peer.</summary>
    public const long Everybody = 0L;

    /// <summary>This client's peer id.</summary>
    public const long LocalPeer = 1L;

    private ZDO m_zdo = new ZDO();
    private Dictionary<string, Action<long, object[]>> m_handlers = new Dictionary<string, Action<long, object[]>>();

    internal override void OnCopied()
    {
        m_zdo = new ZDO();
        m_handlers = new Dictionary<string, Action<long, object[]>>();
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == LocalPeer;

    public void ClaimOwnership()
    {
        if (m_zdo != null)
            m_zdo.m_owner = LocalPeer;
    }

    public void Register<T>(string name, Action<long, T> handler)
    {
        m_handlers[name] = (sender, args) => handler(sender, (T)args[0]);
    }

    public void Register<T1, T2>(string name, Action<long, T1, T2> handler)
    {
        m_handlers[name] = (sender, args) => handler(sender, (T1)args[0], (T2)args[1]);
    }

    /// <summary>Runs the handler registered under the name, as this peer sending it.</summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (!m_handlers.TryGetValue(method, out Action<long, object[]> handler))
            throw new InvalidOperationException($"No RPC handler {method} on {name}");
        handler(LocalPeer, parameters);
    }

    /// <summary>Removes the object from the world with its saved state.</summary>
    public void Destroy()
    {
        m_zdo = null;
        Destroy(gameObject);
    }
}

/// <summary>Present while a world is loaded.</summary>
public class ZNetScene
{
    public static ZNetScene instance;
}

public class ZNet
{
    public static ZNet instance;

    public bool m_inPasswordDialog;

    public bool InPasswordDialog() => m_inPasswordDialog;
}

/// <summary>Flat ground at one height.</summary>
public class ZoneSystem
{
    public static ZoneSystem instance;

    public float m_groundHeight;

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}
