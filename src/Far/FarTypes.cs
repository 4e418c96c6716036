using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>One far building piece as the digest keeps it: prefab, placement, snow cap level and
    /// what is known of its creator.</summary>
    internal struct FarPiece
    {
        public int Prefab;
        public Vector3 Pos;
        public Quaternion Rot;
        /// <summary>Snow cap level 0 to 4 (FarBuildingDigest.CapLevel).</summary>
        public byte Cap;
        public bool CreatorKnown;
        /// <summary>No creator: the piece came with the world (a location), not from a player.</summary>
        public bool World;
    }

    /// <summary>
    /// One merged far vertex, 24 bytes as uploaded and as the merged cache stores it: position as
    /// three floats, normal and tangent as four signed bytes each (tangent w = handedness), the uv
    /// as two halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FarVert
    {
        public Vector3 P;
        public uint N;
        public uint T;
        public uint UV;
    }

    /// <summary>One merged chunk: 16-bit indices over at most 65536 vertices of one material and
    /// snow level. Counts are the chunk's own, pooled arrays may be longer.</summary>
    internal sealed class FarChunk
    {
        public int MatIdx;
        public byte Snow;
        public FarVert[] Verts;
        public int VertCount;
        public ushort[] Idx;
        public int IdxCount;
        public Bounds Bounds;
        /// <summary>Verts and Idx were rented from FarCapPool.</summary>
        public bool Pooled;
        // The piece runs closed in this chunk (FarIndexRanges): run, first index, index count.
        public int[] SegRun;
        public int[] SegStart;
        public int[] SegCount;
    }

    /// <summary>One far target's merge, handed to the merge worker and back.</summary>
    internal sealed class FarJob
    {
        /// <summary>One material and snow level: the parts' sub-meshes placed in world space.</summary>
        internal sealed class Bucket
        {
            public int MatIdx;
            public byte Snow;
            public readonly List<Item> Items = new List<Item>();
        }

        internal sealed class Item
        {
            public FarPart Part;
            public int Sub;
            public Matrix4x4 M;
            /// <summary>The placement mirrors (negative determinant): tangent handedness flips.</summary>
            public bool Mirror;
            /// <summary>Index into Boxes, -1 for none.</summary>
            public int Piece = -1;
            /// <summary>Index into RunKeys, -1 for none.</summary>
            public int Run = -1;
        }

        /// <summary>A piece's world box: centre, half size, rotation.</summary>
        internal sealed class PieceBox
        {
            public Vector3 C;
            public Vector3 H;
            public Quaternion R;
        }

        public long TargetKey;
        public string CacheKey;
        public bool Simplify;
        public float Cluster;
        public bool Pooled;
        public bool TrackRuns;
        public Material[] Mats;
        /// <summary>Three ints per material: source prefab, part, sub-mesh (FarMergedCache.Resolve).</summary>
        public int[] MatRefs;
        public readonly List<Bucket> Buckets = new List<Bucket>();
        public List<PieceBox> Boxes;
        public List<long> RunKeys;
        public List<Vector2s> RunZones;
        public List<int> RunPrefabs;
        public List<Vector3> RunPos;
        public List<FarChunk> Result;
        public int InteriorPieces;
        public int InteriorTris;
        public long Ticks;
    }

    /// <summary>One placed far tree or rock of the replay.</summary>
    internal struct FarVegInstance
    {
        public int Kind;
        public Vector3 Pos;
        public float Yaw;
        public float Scale;
        public float TiltX;
        public float TiltZ;
    }

    /// <summary>What the engine knows of a registered kind (ImpostorEngine.GetKindInfo).</summary>
    public struct KindInfo
    {
        /// <summary>The kind has a baked slice in the atlas.</summary>
        public bool Baked;
        public string Prefab;
        public Bounds Bounds;
        public float Reach;
        /// <summary>Silhouette area per yaw view, null until baked.</summary>
        public float[] SilhouetteArea;
    }

    /// <summary>Where a far cache entry lives: the open world's folder, or the folder shared by every
    /// world of this mod set (Global is the same folder).</summary>
    internal enum FarCacheScope { World, Shared, Global = Shared }

    /// <summary>The far job lanes, drained most urgent first; Normal is the third.</summary>
    internal enum WorkPriority { Immediate, High, Normal, Low }

    /// <summary>Where a kind's mid-LOD meshes come from.</summary>
    public enum MidLodSource { None, AuthoredFarLod }

    // Ground sources of the vegetation replay (FarVegReplay.Src*).
    internal delegate bool FarZoneFn(int zx, int zz, int width, float scale, float[] heights, float[] masks, BiomeSector[] corners, out bool edge, out Heightmap.Biome painted);
    internal delegate BiomeSector FarSectorFn(float x, float z);
    internal delegate float FarForestFn(float x, float z);
    internal delegate Heightmap.Biome FarBiomeAtFn(float x, float z, Heightmap.Biome weighted);
    internal delegate Heightmap.Biome VanBiomeFn(float x, float z);
    internal delegate float VanBiomeHeightFn(Heightmap.Biome biome, float x, float z, out Color mask);
}
