// Stand-in for the game's scene of networked objects (ZNetScene, ZNetView): prefabs by name and
// hash; each frame the ZDOs near the reference position get an instance and the ones that left lose it.
// The method names and parameter names are those the plug-in's patches target. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public int m_maxCreatedPerFrame = 10;

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private int m_indexedPrefabs = -1;
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZNetView> m_tempRemoved = new List<ZNetView>();

    private void Awake()
    {
        s_instance = this;
        IndexPrefabs();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void IndexPrefabs()
    {
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        m_indexedPrefabs = m_prefabs.Count + m_nonNetViewPrefabs.Count;
    }

    public GameObject GetPrefab(int hash)
    {
        // Prefabs added after Awake are picked up on the next look-up.
        if (m_indexedPrefabs != m_prefabs.Count + m_nonNetViewPrefabs.Count) IndexPrefabs();
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public int NrOfInstances() => m_instances.Count;
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView have) && have == view) m_instances.Remove(zdo);
    }

    public bool HaveInstanceInSector(Vector2s sector)
    {
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (kv.Value != null && !kv.Value.m_distant && kv.Key.GetSector() == sector) return true;
        return false;
    }

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int near = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 2;
        return System.Math.Abs(zone.x - refCenterZone.x) <= near && System.Math.Abs(zone.y - refCenterZone.y) <= near;
    }

    public static bool InActiveArea(Vector2s zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone) => InActiveArea(ZoneSystem.GetZone(point), refCenterZone);

    // The near area around the point is loaded and all its objects are created.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsActiveAreaLoaded() || ZDOMan.instance == null) return false;
        List<ZDO> near = new List<ZDO>();
        SimulationDistance sd = ZNet.instance.GetSyncedSimulationDistance();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(sd.NearSimulationDistance, 0, sd.IsClassic), near, null);
        foreach (ZDO zdo in near) if (!zdo.Created) return false;
        return true;
    }

    private bool InLoadingScreen() => Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting();

    private void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null) return;
        CreateDestroyObjects();
    }

    private void CreateDestroyObjects()
    {
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int created = 0;
        // A backlog is caught up faster: a hundredth of the near list a frame, never below the floor.
        CreateObjectsSorted(currentNearObjects, Mathf.Max(currentNearObjects.Count / 100, m_maxCreatedPerFrame), ref created);
        CreateDistantObjects(currentDistantObjects, m_maxCreatedPerFrame, ref created);
    }

    // The nearest uncreated objects first, while the active area is loaded and the frame's budget lasts.
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsActiveAreaLoaded()) return;
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        List<ZDO> sorted = new List<ZDO>();
        foreach (ZDO zdo in currentNearObjects)
            if (!zdo.Created)
            {
                zdo.m_tempSortValue = Utils.DistanceSqr(refPos, zdo.GetPosition());
                sorted.Add(zdo);
            }
        sorted.Sort((a, b) => a.m_tempSortValue.CompareTo(b.m_tempSortValue));
        foreach (ZDO zdo in sorted)
        {
            if (zdo.Created || !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
            if (CreateObject(zdo) != null) created++;
            else if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            if (maxCreatedPerFrame > 0 && created >= maxCreatedPerFrame) break;
        }
    }

    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO zdo in objects)
        {
            if (zdo.Created) continue;
            if (CreateObject(zdo) != null) created++;
            if (maxCreatedPerFrame > 0 && created >= maxCreatedPerFrame) break;
        }
    }

    // The ZDO's prefab instantiated at its place; the new ZNetView takes the ZDO in its Awake.
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null || view.GetZDO() != zdo)
        {
            // A prefab without a view (or not yet awake) still stands for the ZDO.
            zdo.Created = true;
            if (view != null) view.SetZDO(zdo);
            else m_instances[zdo] = null;
        }
        return go;
    }

    // Every instance whose ZDO is in neither list is destroyed; a ZDO of ours that does not persist goes too.
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        byte frameMark = (byte)(Time.frameCount & 0xFF);
        foreach (ZDO zdo in currentNearObjects) zdo.TempRemoveEarmark = frameMark;
        foreach (ZDO zdo in currentDistantObjects) zdo.TempRemoveEarmark = frameMark;
        m_tempRemoved.Clear();
        List<ZDO> gone = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (kv.Key.TempRemoveEarmark != frameMark)
            {
                gone.Add(kv.Key);
                m_tempRemoved.Add(kv.Value);
            }
        for (int i = 0; i < gone.Count; i++)
        {
            ZDO zdo = gone[i];
            ZNetView view = m_tempRemoved[i];
            m_instances.Remove(zdo);
            zdo.Created = false;
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        m_tempRemoved.Clear();
    }

    // Called by ZDOMan when a ZDO is destroyed: its instance goes with it.
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view != null)
        {
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values)
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        m_instances.Clear();
        enabled = false;
    }
}

public class ZNetView : MonoBehaviour
{
    // Set while prefabs are made or copied outside the scene, so their Awake takes no ZDO.
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;

    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;

    // A view made by ZNetScene takes the ZDO it is being made for; any other makes a new ZDO of its own.
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            ZDO zdo = m_initZDO;
            m_initZDO = null;
            if (m_syncInitialScale) transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
            SetZDO(zdo);
            return;
        }
        ZDO own = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        own.Persistent = m_persistent;
        own.Type = m_type;
        own.Distant = m_distant;
        own.SetRotation(transform.rotation);
        if (m_syncInitialScale) own.Set(ZDOVars.s_scaleHash, transform.localScale);
        SetZDO(own);
    }

    internal void SetZDO(ZDO zdo)
    {
        m_zdo = zdo;
        zdo.Created = true;
        ZNetScene.instance?.AddInstance(zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        m_zdo.Created = false;
        ZNetScene.instance?.RemoveInstance(m_zdo, this);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void ResetZDO()
    {
        if (m_zdo != null) m_zdo.Created = false;
        m_zdo = null;
    }
}
