/*
 * Stand-in for the game's networked world state (ZNet, ZDOMan, ZDO, ZDOID, ZNetView, ZNetScene),
 * for one local peer: every ZDO lives in this process and is owned by it. A ZDO holds typed values
 * under hashed names and its connections to other ZDOs; the world clock runs with the frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same in every run (FNV-1a over the characters).
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Vector3 m_position;
    private readonly int m_prefab;
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    public Vector3 GetPosition() => m_position;

    public int GetPrefab() => m_prefab;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid) => m_owner = uid;

    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);

    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;

    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;

    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;

    public void Set(int hash, string value) => m_values[hash] = value;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;

    /// <summary>
    /// ZDOID.None removes the connection.
    /// </summary>
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target == ZDOID.None)
        {
            m_connections.Remove(type);
        }
        else
        {
            m_connections[type] = target;
        }
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        m_sessionID = sessionID;
    }

    public static long GetSessionID() => instance.m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefab, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>
    /// Asks the server for a ZDO; with one local peer every ZDO is already here.
    /// </summary>
    public void RequestZDO(ZDOID id)
    {
    }

    /// <summary>
    /// The ZDOs whose prefab is a portal, in the order they were made.
    /// </summary>
    public List<ZDO> GetPortalList()
    {
        return m_objectsByID.Values.Where(zdo => ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<TeleportWorld>() != null).ToList();
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>
    /// World time in seconds; a new world starts at the beginning of its first day.
    /// </summary>
    private double m_netTime = 1800.0;

    private void Awake()
    {
        instance = this;
        new ZDOMan(1L);
    }

    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab.name.GetStableHashCode() == hash);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>
    /// A net view made for a placed object gives it a new ZDO at its position, named by the
    /// object's prefab name.
    /// </summary>
    private void Awake() => m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.IsOwner();

    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());
}
