// Stand-in for the game's object database (ZDOID, ZDO, ZDOMan, ZDOVars): plain data kept in memory,
// ZDOs filed by 64 m sector. Shaped by the plug-in's callers; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 486187739;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public float m_tempSortValue;
    public byte TempRemoveEarmark;
    public bool Created;
    public bool Persistent = true;
    public bool Distant;
    public ObjectType Type;
    internal bool m_valid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;
    private long m_owner;
    /// <summary>
    /// Every value type shares this one table, so storing a value under a hash replaces a value of
    /// another type stored under the same hash, and a getter of the wrong type returns its default;
    /// the game keeps a separate table per type, where both values live side by side.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    internal ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
        m_valid = true;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2s GetSector() => m_sector;

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        ZDOMan.instance?.RemoveFromSector(this, m_sector);
        m_sector = sector;
        ZDOMan.instance?.AddToSector(this, m_sector);
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.GetSessionID();

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    /// <summary>
    /// The Set methods here only store the value; the game's Set also raises the object's data
    /// revision so the change is sent to peers, and no revision exists in this stub.
    /// </summary>
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, Vector3 value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(string name, Quaternion value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, Quaternion value) => m_values[hash] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(string name, byte[] value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;
}

public class ZDOMan
{
    // Sectors are 64 m zones; x and y run -256..255, so the world spans 32 km square.
    private const int SectorsPerSide = 512;
    private static ZDOMan s_instance;
    private static long s_sessionID;
    public static ZDOMan instance => s_instance;

    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorsPerSide * SectorsPerSide];
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;
    private int m_recvZDOs;

    public ZDOMan(long sessionID = 1L)
    {
        s_instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;
    /// <summary>
    /// Always 0 in this stub, since nothing here counts received objects, while the game counts the
    /// ZDOs it receives from peers.
    /// </summary>
    public int GetRecvZDOs() => m_recvZDOs;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[id] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    public static int SectorToIndex(Vector2s s)
    {
        if (s.x < -256 || s.y < -256 || s.x >= 256 || s.y >= 256) return -1;
        return (s.y + 256) * SectorsPerSide + s.x + 256;
    }

    private List<ZDO> SectorList(Vector2s sector, bool make)
    {
        int i = SectorToIndex(sector);
        if (i >= 0)
        {
            if (m_objectsBySector[i] == null && make) m_objectsBySector[i] = new List<ZDO>();
            return m_objectsBySector[i];
        }
        if (!m_objectsByOutsideSector.TryGetValue(sector, out List<ZDO> list) && make)
            m_objectsByOutsideSector[sector] = list = new List<ZDO>();
        return list;
    }

    internal void AddToSector(ZDO zdo, Vector2s sector) => SectorList(sector, true).Add(zdo);
    internal void RemoveFromSector(ZDO zdo, Vector2s sector) => SectorList(sector, false)?.Remove(zdo);

    // All objects of the sectors in the near area around sector; the sectors beyond it up to the total
    // distance give only their Distant objects (to distantSectorObjects, or to sectorObjects without one).
    public void FindSectorObjects(Vector2s sector, SimulationDistance simDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = simDistance.NearSimulationDistance, total = simDistance.TotalSimulationDistance;
        if (total < near) total = near;
        for (int y = sector.y - total; y <= sector.y + total; y++)
            for (int x = sector.x - total; x <= sector.x + total; x++)
            {
                Vector2s s = new Vector2s(x, y);
                List<ZDO> list = SectorList(s, false);
                if (list == null || list.Count == 0) continue;
                int ring = Math.Max(Math.Abs(x - sector.x), Math.Abs(y - sector.y));
                bool inNear = ring <= near && (simDistance.IsClassic || ZoneSystem.ZonesWithinRadiusStatic(sector, s, near));
                if (inNear) { sectorObjects.AddRange(list); continue; }
                List<ZDO> into = distantSectorObjects ?? sectorObjects;
                foreach (ZDO zdo in list) if (zdo.Distant) into.Add(zdo);
            }
    }

    // Every object whose prefab has the name, walked a slice of sectors per call; true once the walk is done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        const int slice = 8192;
        int end = Math.Min(index + slice, m_objectsBySector.Length);
        for (; index < end; index++)
        {
            List<ZDO> list = m_objectsBySector[index];
            if (list == null) continue;
            foreach (ZDO zdo in list) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        }
        if (index < m_objectsBySector.Length) return false;
        foreach (List<ZDO> list in m_objectsByOutsideSector.Values)
            foreach (ZDO zdo in list) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        return true;
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_snow = "snow".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
}
