// Stand-in for the game's network layer (ZDO, ZDOID, ZDOVars, ZNetView, ZNet, ZDOMan, ZNetScene, ZRpc):
// one process, no sockets; ZDOs are plain key/value records with an owner peer id, kept by zone in ZDOMan.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The id of a network object: the peer that created it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 397);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>Hashes of the ZDO keys the game and the plug-in share.</summary>
public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
}

/// <summary>A network object's saved state: typed values under hashed keys, an owner peer, a prefab and a position.</summary>
public class ZDO
{
    public ZDOID m_uid;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private bool m_valid = true;

    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    /// <summary>Counts owner changes.</summary>
    public uint OwnerRevision { get; private set; }

    /// <summary>Counts value changes.</summary>
    public uint DataRevision { get; private set; }

    public bool IsValid() => m_valid;

    internal void Invalidate() => m_valid = false;

    // Ownership

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    // Prefab and position

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        DataRevision++;
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position)
    {
        if (m_position == position) return;
        m_position = position;
        DataRevision++;
        ZDOMan.instance?.UpdateSector(this);
    }

    /// <summary>The zone the object is kept under in ZDOMan.</summary>
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    // Values under hashed keys

    public void Set(int hash, string value) => Store(m_strings, hash, value);
    public void Set(int hash, int value) => Store(m_ints, hash, value);
    public void Set(int hash, long value) => Store(m_longs, hash, value);
    public void Set(int hash, byte[] value) => Store(m_byteArrays, hash, value);

    public string GetString(int hash, string defaultValue = "") => Read(m_strings, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Read(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Read(m_longs, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Read(m_byteArrays, hash, defaultValue);

    // The same values under string keys, hashed the way the game hashes them.

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    private void Store<T>(Dictionary<int, T> values, int hash, T value)
    {
        values[hash] = value;
        DataRevision++;
    }

    private static T Read<T>(Dictionary<int, T> values, int hash, T defaultValue)
    {
        return values.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    public override string ToString() => "ZDO " + m_uid + " owner " + m_owner;
}

/// <summary>Keeps every ZDO of the world, by id and by zone.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<(int, int), List<ZDO>> m_objectsBySector = new Dictionary<(int, int), List<ZDO>>();
    private readonly Dictionary<ZDO, (int, int)> m_sectorOfObject = new Dictionary<ZDO, (int, int)>();
    private uint m_nextUid = 1u;

    public ZDOMan()
    {
        instance = this;
    }

    /// <summary>A new ZDO owned by this peer, registered at the zone of its position.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(ZNet.GetUID(), m_nextUid++), position);
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo, SectorKey(zdo));
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo);
        zdo.Invalidate();
    }

    /// <summary>Every ZDO in the sectors within <c>distance.m_area</c> of <paramref name="sector"/> goes to
    /// <paramref name="sectorObjects"/>; with a distant list, those further out but within
    /// <c>distance.m_distantArea</c> go to it.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int reach = Math.Max(distance.m_area, distantSectorObjects != null ? distance.m_distantArea : 0);
        for (int dy = -reach; dy <= reach; dy++)
        {
            for (int dx = -reach; dx <= reach; dx++)
            {
                bool near = Math.Abs(dx) <= distance.m_area && Math.Abs(dy) <= distance.m_area;
                List<ZDO> target = near ? sectorObjects : distantSectorObjects;
                if (target == null) continue;
                if (m_objectsBySector.TryGetValue((sector.x + dx, sector.y + dy), out List<ZDO> objects))
                    target.AddRange(objects);
            }
        }
    }

    internal void UpdateSector(ZDO zdo)
    {
        if (!m_sectorOfObject.TryGetValue(zdo, out (int, int) current)) return;
        (int, int) sector = SectorKey(zdo);
        if (current == sector) return;
        RemoveFromSector(zdo);
        AddToSector(zdo, sector);
    }

    private static (int, int) SectorKey(ZDO zdo)
    {
        Vector2i sector = zdo.GetSector();
        return (sector.x, sector.y);
    }

    private void AddToSector(ZDO zdo, (int, int) sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> objects))
        {
            objects = new List<ZDO>();
            m_objectsBySector[sector] = objects;
        }
        objects.Add(zdo);
        m_sectorOfObject[zdo] = sector;
    }

    private void RemoveFromSector(ZDO zdo)
    {
        if (!m_sectorOfObject.TryGetValue(zdo, out (int, int) sector)) return;
        m_sectorOfObject.Remove(zdo);
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> objects)) objects.Remove(zdo);
    }
}

/// <summary>How far around a sector FindSectorObjects looks, in sectors.</summary>
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;

    public SimulationDistance(int area, int distantArea, bool includeUnloaded)
    {
        m_area = area;
        m_distantArea = distantArea;
    }
}

/// <summary>A connection to another peer. The stand-in has none; the type exists for the code that keys on it.</summary>
public class ZRpc
{
}

/// <summary>The network session: this process is the server and the only peer.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>The peer id of this process.</summary>
    public static long s_uid = 1001L;

    /// <summary>The world clock at frame time 0.</summary>
    public static readonly DateTime s_startTime = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    public bool m_isServer = true;

    protected virtual void Awake()
    {
        instance = this;
    }

    public static long GetUID() => s_uid;

    public bool IsServer() => m_isServer;

    /// <summary>The world time: the start time advanced by the frames' Time.time.</summary>
    public DateTime GetTime() => s_startTime.AddSeconds(Time.time);
}

/// <summary>Joins a GameObject to its ZDO. Awake creates and registers the ZDO, owned by this peer.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>While true, new views get no ZDO (used for prefabs, which are not world objects).</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    protected virtual void Awake()
    {
        // A clone made by Instantiate must not keep its original's ZDO.
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
    }

    protected virtual void LateUpdate()
    {
        // The owner keeps the saved position in step with the object.
        if (IsOwner() && m_zdo.GetPosition() != transform.position) m_zdo.SetPosition(transform.position);
    }

    /// <summary>The object's name without Unity's "(Clone)" suffix.</summary>
    public string GetPrefabName()
    {
        string name = gameObject.name ?? string.Empty;
        const string suffix = "(Clone)";
        return name.EndsWith(suffix, StringComparison.Ordinal) ? name.Substring(0, name.Length - suffix.Length) : name;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (!IsValid() || IsOwner()) return;
        m_zdo.SetOwner(ZNet.GetUID());
    }

    /// <summary>Removes the object from the world: its ZDO and its GameObject.</summary>
    public void Destroy()
    {
        if (m_zdo != null) ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>The prefabs of network objects by name and hash.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    protected virtual void Awake()
    {
        instance = this;
    }

    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}
