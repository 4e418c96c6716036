// Stand-in for the game's world and zones (Vector2i/Vector2s, SimulationDistance, ZoneSystem with 64 m zones
// loaded around the reference position, Heightmap, WorldGenerator, World). Shaped by the plug-in's callers;
// plain deterministic terrain, not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Loads and unloads 64 m zones as square rings around the zone that holds ZNet's reference
/// position, out to the near plus distant ring counts. Each frame it loads at most m_zonesPerFrame
/// missing zones. Each loaded zone instantiates m_zonePrefab at the zone's corner-aligned origin
/// and regenerates the prefab's Heightmap. That Heightmap samples a (m_width+1)-squared vertex grid
/// from WorldGenerator.instance, so the generator must exist first or every height is 0. Zones more
/// than one ring past the total are dropped once ZNetScene reports no instance in them. For
/// example, x = 40 falls in zone floor((40 + 32) / 64) = 1.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// Near: the rings of zones whose objects are all live; the distant rings add only Distant objects.
public struct SimulationDistance : IEquatable<SimulationDistance>
{
    public int NearSimulationDistance;
    public int DistantSimulationDistance;
    public bool IsClassic;
    public SimulationDistance(int near, int distant, bool isClassic)
    {
        NearSimulationDistance = near; DistantSimulationDistance = distant; IsClassic = isClassic;
    }
    public int TotalSimulationDistance => NearSimulationDistance + DistantSimulationDistance;
    public bool Equals(SimulationDistance o) => NearSimulationDistance == o.NearSimulationDistance
        && DistantSimulationDistance == o.DistantSimulationDistance && IsClassic == o.IsClassic;
    public override bool Equals(object obj) => obj is SimulationDistance o && Equals(o);
    public override int GetHashCode() => NearSimulationDistance * 31 + DistantSimulationDistance * 7 + (IsClassic ? 1 : 0);
}

public class World
{
    public string m_name = "world";
    public long m_uid = 1L;
    public int m_seed;
}

// Plain rolling terrain from sines of the seed; biomes by distance from the centre.
public class WorldGenerator
{
    private static WorldGenerator s_instance;
    public static WorldGenerator instance => s_instance;
    private readonly int m_seed;

    public WorldGenerator(int seed) { m_seed = seed; s_instance = this; }
    public static void Initialize(World world) => new WorldGenerator(world.m_seed);
    public int GetSeed() => m_seed;

    public float GetHeight(float wx, float wy)
    {
        float o = (m_seed % 1000) * 0.37f;
        return 40f + 8f * Mathf.Sin((wx + o) * 0.011f) * Mathf.Cos((wy - o) * 0.013f) + 3f * Mathf.Sin((wx + wy) * 0.047f);
    }

    // One height for every biome here (the zone heightmaps are built from GetHeight); no paint mask.
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask) { mask = default; return GetHeight(wx, wy); }

    // How wooded a point is, 0 to about 1.4.
    public static float GetForestFactor(Vector3 pos) => 0.7f + 0.7f * Mathf.Sin(pos.x * 0.005f) * Mathf.Cos(pos.z * 0.005f);

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (waterAlwaysOcean && GetHeight(wx, wy) < 30f) return Heightmap.Biome.Ocean;
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 2000f) return Heightmap.Biome.BlackForest;
        if (d < 3000f) return Heightmap.Biome.Swamp;
        if (d < 4000f) return Heightmap.Biome.Plains;
        return Heightmap.Biome.Mountain;
    }
}

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public List<float> m_baseHeights = new List<float>();
    }
}

public class TerrainComp : MonoBehaviour { }

public class TerrainModifier : MonoBehaviour { }

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    public enum BiomeIndex : byte { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public Material m_material;
    public bool m_isDistantLod;
    public event Action m_clearConnectedWearNTearCache;

    private HeightmapBuilder.HMBuildData m_buildData;
    private float[] m_heights;
    private Mesh m_renderMesh;
    private MeshRenderer m_meshRenderer;
    private Material m_materialInstance;

    public bool IsDistantLod => m_isDistantLod;

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
        m_clearConnectedWearNTearCache?.Invoke();
    }

    public void Regenerate() => Generate();

    // Heights from the world generator, a grid mesh over them, and the material instance.
    private void Generate()
    {
        Vector3 c = transform.position;
        int n = m_width + 1;
        m_buildData = new HeightmapBuilder.HMBuildData { m_center = c, m_width = m_width, m_scale = m_scale };
        m_heights = new float[n * n];
        Vector3[] verts = new Vector3[n * n];
        float half = m_width * m_scale * 0.5f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float lx = x * m_scale - half, lz = y * m_scale - half;
                float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(c.x + lx, c.z + lz) : 0f;
                m_heights[y * n + x] = h;
                m_buildData.m_baseHeights.Add(h);
                verts[y * n + x] = new Vector3(lx, h - c.y, lz);
            }
        int[] tris = new int[m_width * m_width * 6];
        int t = 0;
        for (int y = 0; y < m_width; y++)
            for (int x = 0; x < m_width; x++)
            {
                int i = y * n + x;
                tris[t++] = i; tris[t++] = i + n; tris[t++] = i + 1;
                tris[t++] = i + 1; tris[t++] = i + n; tris[t++] = i + n + 1;
            }
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "Heightmap" };
        m_renderMesh.vertices = verts;
        m_renderMesh.triangles = tris;
        m_renderMesh.RecalculateBounds();
        m_meshRenderer = GetComponent<MeshRenderer>();
        if (m_meshRenderer == null) m_meshRenderer = gameObject.AddComponent<MeshRenderer>();
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter == null) filter = gameObject.AddComponent<MeshFilter>();
        filter.sharedMesh = m_renderMesh;
        if (m_material != null)
        {
            if (m_materialInstance == null) m_materialInstance = new Material(m_material);
            m_meshRenderer.sharedMaterial = m_materialInstance;
        }
        m_clearConnectedWearNTearCache?.Invoke();
    }

    // Height at a grid vertex (local grid coordinates).
    public float GetHeight(int x, int y)
    {
        if (m_heights == null) Generate();
        int n = m_width + 1;
        x = Mathf.Clamp(x, 0, m_width); y = Mathf.Clamp(y, 0, m_width);
        return m_heights[y * n + x];
    }

    // The depth below the water level at the four corners.
    public float[] GetOceanDepth()
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return new[] { Mathf.Max(0f, water - GetHeight(0, 0)), Mathf.Max(0f, water - GetHeight(m_width, 0)),
                       Mathf.Max(0f, water - GetHeight(m_width, m_width)), Mathf.Max(0f, water - GetHeight(0, m_width)) };
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm == null || hm.m_isDistantLod || hm.m_heights == null) continue;
            Vector3 c = hm.transform.position;
            float half = hm.m_width * hm.m_scale * 0.5f;
            if (point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half) return hm;
        }
        return null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min, m_max = 10f;
        public bool m_forcePlacement;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
        public float m_randTilt;
        public float m_chanceToUseGroundTilt;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true;
        public bool m_snapToStaticSolid;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_minVegetation, m_maxVegetation;
        public float m_minOceanDepth, m_maxOceanDepth;
        public float m_minTilt, m_maxTilt = 90f;
        public float m_terrainDeltaRadius, m_minTerrainDelta, m_maxTerrainDelta = 2f;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public bool m_inForest;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f;
        public bool m_surroundCheckVegetation;
        public int m_surroundCheckLayers;
        public float m_surroundCheckDistance = 20f;
        public float m_surroundBetterThanAverage;
        public bool m_snapToWater;
        public float m_groundOffset;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius;
        public string AltBiomeParent;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public bool m_clearArea = true;
        public float m_exteriorRadius = 10f;
        public Heightmap.Biome m_biome;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public struct SectorIndex
    {
        public uint Sector;
    }

    private class ZoneData
    {
        public GameObject m_root;
    }

    public const float c_ZoneSize = 64f;
    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public int m_activeArea = 2;
    public int m_activeDistantArea = 2;
    // One zone a frame, as the game builds its zones over frames: the area's objects wait until it is all loaded.
    public int m_zonesPerFrame = 1;
    public float m_waterLevel = 30f;
    public GameObject m_zonePrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_loadingObjectsInZones = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<Vector2s> m_tempUnload = new List<Vector2s>();
    private SimulationDistance m_simulationDistance;

    private void Awake()
    {
        s_instance = this;
        m_simulationDistance = new SimulationDistance(m_activeArea, m_activeDistantArea, false);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // Loads every zone within the total simulation distance of the reference position and unloads those
    // a ring beyond it that hold no live object.
    public void Update()
    {
        if (ZNet.instance == null) return;
        m_simulationDistance = new SimulationDistance(m_activeArea, m_activeDistantArea, false);
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        int total = m_simulationDistance.TotalSimulationDistance;
        // At most m_zonesPerFrame zones a frame, ring by ring from the centre out.
        int budget = m_zonesPerFrame;
        for (int r = 0; r <= total && budget > 0; r++)
            for (int y = center.y - r; y <= center.y + r; y++)
                for (int x = center.x - r; x <= center.x + r; x++)
                {
                    Vector2s zone = new Vector2s(x, y);
                    if (Math.Max(Math.Abs(x - center.x), Math.Abs(y - center.y)) == r && !m_zones.ContainsKey(zone) && budget-- > 0)
                        LoadZone(zone, r > m_activeArea);
                }
        m_tempUnload.Clear();
        foreach (Vector2s zone in m_zones.Keys)
            if (Math.Max(Math.Abs(zone.x - center.x), Math.Abs(zone.y - center.y)) > total + 1
                && (ZNetScene.instance == null || !ZNetScene.instance.HaveInstanceInSector(zone)))
                m_tempUnload.Add(zone);
        foreach (Vector2s zone in m_tempUnload)
        {
            GameObject root = m_zones[zone].m_root;
            if (root != null) Destroy(root);
            m_zones.Remove(zone);
        }
    }

    private void LoadZone(Vector2s zone, bool distant)
    {
        ZoneData data = new ZoneData();
        if (m_zonePrefab != null)
        {
            data.m_root = Instantiate(m_zonePrefab, GetZonePos(zone), Quaternion.identity);
            data.m_root.name = m_zonePrefab.name + " " + zone;
            Heightmap hm = data.m_root.GetComponentInChildren<Heightmap>();
            if (hm != null)
            {
                hm.m_isDistantLod = false;
                hm.Regenerate();
            }
        }
        m_zones[zone] = data;
    }

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public static SectorIndex SectorToIndex(int x, int y) => new SectorIndex { Sector = (uint)((y + 256) * 512 + x + 256) };
    public static SectorIndex SectorToIndex(Vector2s s) => SectorToIndex(s.x, s.y);

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
                if (!m_zones.ContainsKey(new Vector2s(x, y))) return false;
        return true;
    }

    // A zone takes objects of every type once it is loaded.
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type) => m_zones.ContainsKey(zoneID);

    // Whether zone b lies within radius zones of a: a square in classic mode, otherwise a rounded disc.
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool classic)
        => classic ? Math.Max(Math.Abs(a.x - b.x), Math.Abs(a.y - b.y)) <= radius : ZonesWithinRadiusStatic(a, b, radius);

    internal static bool ZonesWithinRadiusStatic(Vector2s a, Vector2s b, int radius)
    {
        int dx = a.x - b.x, dy = a.y - b.y;
        return dx * dx + dy * dy <= radius * radius + radius;
    }

    public float GetGroundHeight(Vector3 p)
        => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    /// <summary>
    /// In this stub, floor and solid heights come straight from the world generator, and the result
    /// only tells whether the zone is loaded. No ray is cast against colliders, whereas the game
    /// measures the floor with a physics raycast, so buildings and rocks never raise the result
    /// here.
    /// </summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return IsZoneLoaded(p);
    }

    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);

    public bool GetSolidHeight(Vector3 p, out float height, int ignoreLayers = 0)
    {
        height = GetGroundHeight(p);
        return IsZoneLoaded(p);
    }
}

// Stand-in: a sector of the world's biome map as a world-generation source hands it out, with its alternative biomes.
public class BiomeSector
{
    public Heightmap.Biome Biome;
    public List<AltBiome> AltBiomes = new List<AltBiome>();
}

// Stand-in: an alternative biome inside a sector, and the vegetation it blocks.
public class AltBiome
{
    public string m_name;
    public List<string> m_blockVegetationNames = new List<string>();
}

// Stand-in: turns a biome flag into its BiomeIndex and back (None is index 0).
public static class BiomeHelpers
{
    private static readonly Heightmap.Biome[] s_byIndex =
    {
        Heightmap.Biome.None, Heightmap.Biome.Meadows, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.BlackForest,
        Heightmap.Biome.Plains, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean, Heightmap.Biome.Mistlands
    };

    public static int ToIndex(Heightmap.Biome biome)
    {
        int i = System.Array.IndexOf(s_byIndex, biome);
        return i < 0 ? 0 : i;
    }

    public static Heightmap.Biome ToBiome(Heightmap.BiomeIndex index) => (int)index < s_byIndex.Length ? s_byIndex[(int)index] : Heightmap.Biome.None;
}
