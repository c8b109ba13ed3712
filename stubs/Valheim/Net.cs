// A plain stand-in of the game (Valheim's own classes), not the game. This file: the network
// objects of one client that is its own server: ZDO values by key, owners, the net clock, RPCs by
// name on an object and routed between peers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = new(0L, 0u);
}

public static class ZDOVars
{
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
}

/// <summary>A network object's values, kept by key hash; each key holds one value of one type.</summary>
public class ZDO
{
    public readonly ZDOID m_uid;
    long m_owner;
    readonly Dictionary<int, object> m_values = new();

    public ZDO(ZDOID uid, long owner) { m_uid = uid; m_owner = owner; }

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;

    T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => Get(key, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);

    public void Set(int key, float value) => m_values[key] = value;
    public void Set(int key, int value) => m_values[key] = value;
    public void Set(int key, long value) => m_values[key] = value;
    public void Set(int key, bool value) => m_values[key] = value;
    public void Set(int key, string value) => m_values[key] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID = 1001L;
    uint m_nextID;
    readonly Dictionary<ZDOID, ZDO> m_objects = new();

    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO() => m_objects[new ZDOID(s_sessionID, ++m_nextID)] = new ZDO(new ZDOID(s_sessionID, m_nextID), s_sessionID);
    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

/// <summary>Another client in the session: what is routed to it is queued here to be sent.</summary>
public class ZNetPeer
{
    public long m_uid;
    public readonly List<(string method, object[] parameters)> m_routed = new();
    public ZNetPeer(long uid) => m_uid = uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The world's clock in seconds; timestamps of 0 mean "never", so it starts later.</summary>
    double m_netTime = 3000.0;
    readonly List<ZNetPeer> m_peers = new();
    static bool s_isServer = true;

    void Awake()
    {
        instance = this;
        ZDOMan.instance ??= new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;
    public bool IsServer() => s_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    /// <summary>This client is its own server.</summary>
    public ZNetPeer GetServerPeer() => null;
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) => s_isServer = server;
    public static void ResetServerHost() { }
}

/// <summary>A game object's link to its ZDO, and its RPCs by name.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    Dictionary<string, Delegate> m_functions;

    void Awake()
    {
        m_zdo = (ZDOMan.instance ??= new ZDOMan()).CreateNewZDO();
        m_functions = new();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Runs the object's handler with this client as the sender.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null && m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(parameters.Prepend(ZDOMan.GetSessionID()).ToArray());
    }

    /// <summary>Removes the object from the world.</summary>
    public void Destroy()
    {
        if (m_zdo != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public GameObject FindInstance(ZDOID id)
        => FindObjectsByType<ZNetView>(FindObjectsSortMode.None).FirstOrDefault(v => v.IsValid() && v.GetZDO().m_uid == id)?.gameObject;
}

/// <summary>Calls routed by peer: one addressed to this client or to everybody runs its handler here; one
/// addressed to another peer, or to everybody, is queued for that peer.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Delegate> m_functions = new();

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (targetPeerID == Everybody || targetPeerID == peer.m_uid) peer.m_routed.Add((methodName, parameters));
        if ((targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID()) && m_functions.TryGetValue(methodName, out Delegate f))
            f.DynamicInvoke(parameters.Prepend(ZDOMan.GetSessionID()).ToArray());
    }
}
