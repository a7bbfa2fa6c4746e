// A plain stand-in for the game's assembly, written for this project (not the game's code): the
// network objects (ZDO) that keep a world object's data, their manager, the session, the network
// view that ties a scene object to its ZDO and carries its RPCs, and the scene that creates and
// drops objects for ZDOs. There is one local peer: it owns what it creates, and every RPC is
// handled at once on this peer.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void RemoveInt(int hash) => m_ints.Remove(hash);
    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool value) ? value : defaultValue;
    public void Set(int hash, bool value) => m_bools[hash] = value;
    public void RemoveBool(int hash) => m_bools.Remove(hash);
    /// <summary>Returns the stored array itself, so an unchanged payload is the same reference.</summary>
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] value) ? value : defaultValue;
    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;
    public void RemoveByteArray(int hash) => m_byteArrays.Remove(hash);
}

/// <summary>Keeps every ZDO of the world, whether an object is loaded for it or not.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(GetSessionID(), m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(GetSessionID());
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZNetPeer
{
}

/// <summary>The local host's session; other peers connect into m_peers.</summary>
public class ZNet
{
    public static ZNet instance;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly long m_uid;

    public ZNet(long uid) { instance = this; m_uid = uid; }

    public static long GetUID() => instance.m_uid;
    /// <summary>This session is always the world's host.</summary>
    public bool IsServer() => true;
    public List<ZNetPeer> GetPeers() => m_peers;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while placement ghosts are made: their views get no ZDO.</summary>
    public static bool m_forceDisableInit;
    /// <summary>Set by ZNetScene while it re-creates an object for an existing ZDO.</summary>
    public static ZDO m_initZDO;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<string, Delegate>();
        if (m_forceDisableInit) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(name).GetStableHashCode());
        m_initZDO = null;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;
    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register<T>(string name, Action<long, T> function) => m_functions[name] = function;
    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>Calls the ZDO owner's handler; the only peer is this one.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate function)) return;
        function.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

/// <summary>Prefabs by name, and the loaded object of each ZDO.</summary>
public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public ZNetScene(List<GameObject> prefabs)
    {
        instance = this;
        m_prefabs = prefabs;
        foreach (GameObject prefab in prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
        => ZDOMan.instance.m_objectsByID.TryGetValue(id, out ZDO zdo) && m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>The player leaves the area: every loaded object goes, its ZDO stays.</summary>
    public void RemoveObjects()
    {
        foreach (ZNetView view in m_instances.Values.ToArray())
        {
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
        m_instances.Clear();
    }

    /// <summary>The player comes back: an object is made again for every ZDO that has none.</summary>
    public void CreateObjects()
    {
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToArray())
            if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }
}
