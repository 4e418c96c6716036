/*
 * Saves finished far merges to the far cache as a versioned little-endian blob and reads them
 * back. KeyFor builds the key from the target, its zones' digest prints and piece caps, and the
 * merge settings. Serialize writes a job's material refs and chunks. Parse rebuilds chunks from
 * those bytes, checks every count and index, and returns null on any mismatch. Resolve then turns
 * the refs into materials from the loaded sources. MaybeLog reports the hit, miss, write and
 * unresolved counters every 30 s and zeroes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
    // Finished far merges saved to the far cache, so a target can be shown from disk instead of being
    // merged again.
    internal static class FarMergedCache
    {
        // The format version. A file written with another version is a miss.
        private const int Version = 1;

        internal const string Bucket = "far-merged";

        internal static int Hits, Misses, Writes, Unresolved;

        private static float s_nextLog;

        /// <summary>
        /// The cache is used only while the far cache is enabled and ready and VaDistantReach holds
        /// no entries.
        /// </summary>
        internal static bool On => FarCache.Enabled && FarCache.Ready && FarBuildingDraw.VaDistantReach.Count == 0;

        /// <summary>
        /// The cache key for one far target's merge: the target, the digest prints and piece caps of its
        /// zones, and the settings the merge depends on.
        /// </summary>
        internal static string KeyFor(long targetKey, bool isCell, bool coarse, List<Vector2s> zones, float clusterM)
        {
            // Both hashes are sums, so the order in which zones are listed does not change the
            // key.
            ulong zhash = 0, chash = 0;
            bool snowFlattened = FarSnow.Layer;
            foreach (Vector2s z in zones)
            {
                // A zone missing from the digest adds nothing to either hash.
                if (!FarBuildingDigest.Zones.TryGetValue(z, out FarZone fz)) continue;
                // Folding the zone's coordinates into its print makes the same print at two
                // different zones count differently.
                zhash += fz.Print ^ (ulong)(uint)z.x * 11400714819323198485UL ^ ((ulong)(uint)z.y << 32);
                // With the snow layer on, caps are skipped and the cap hash is later replaced by a
                // fixed value.
                if (snowFlattened) continue;
                // Pieces with a cap of 0 add nothing. The i + 1 factor lets a capped piece 0 still
                // change the hash.
                for (int i = 0; i < fz.Pieces.Length; i++)
                    if (fz.Pieces[i].Cap != 0)
                        chash += (ulong)(i + 1) * fz.Pieces[i].Cap * 1099511628211UL + (uint)z.x;
            }
            // Merges built with the snow layer must not share a key with ones built without it.
            if (snowFlattened) chash = 327513883986UL;
            // The coarse cluster and small settings only enter the key for coarse merges.
            // Non-coarse keys use 1 and 0, so changing those settings does not invalidate them.
            return FarCache.Key("merged", 4, clusterM, targetKey, isCell, coarse,
                coarse ? FarBuildings.CoarseCluster : 1f, coarse ? FarBuildings.CoarseSmall : 0f,
                zhash, chash,
                FarBuildings.InteriorOn, FarBuildings.SizeCutOn, FarBuildings.SizeCutMax,
                FarBuildingSources.ModTag);
        }

        // Binary, little-endian: 24 bytes per vertex, 2 bytes per index.
        internal static byte[] Serialize(FarJob job)
        {
            // MatRefs must hold three ints per material (source, part and sub-mesh, as Resolve
            // reads them). Otherwise nothing is serialized and null is returned.
            if (job.MatRefs == null || job.Result == null ||
                job.MatRefs.Length != job.Mats.Length * 3) return null;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Parse reads these fields back in exactly this order.
                w.Write(Version);
                w.Write(job.Mats.Length);
                foreach (int r in job.MatRefs) w.Write(r);
                w.Write(job.Result.Count);
                foreach (FarChunk c in job.Result)
                {
                    w.Write(c.MatIdx);
                    w.Write(c.Snow);
                    w.Write(c.Bounds.min.x); w.Write(c.Bounds.min.y); w.Write(c.Bounds.min.z);
                    w.Write(c.Bounds.max.x); w.Write(c.Bounds.max.y); w.Write(c.Bounds.max.z);
                    // Only VertCount and IdxCount elements are written, not the whole array, which
                    // may be a larger pooled array.
                    w.Write(c.VertCount);
                    for (int i = 0; i < c.VertCount; i++)
                    {
                        FarVert v = c.Verts[i];
                        w.Write(v.P.x); w.Write(v.P.y); w.Write(v.P.z);
                        // N, T and UV are raw 32-bit words, so each vertex takes 12 + 4 + 4 + 4 =
                        // 24 bytes.
                        w.Write(v.N); w.Write(v.T); w.Write(v.UV);
                    }
                    w.Write(c.IdxCount);
                    for (int i = 0; i < c.IdxCount; i++) w.Write(c.Idx[i]);
                }
                return ms.ToArray();
            }
        }

        /// <summary>A parsed merge: chunks and material refs, with no GPU objects and no Unity materials.</summary>
        internal sealed class Parsed { public int[] MatRefs; public List<FarChunk> Chunks; }

        internal static Parsed Parse(byte[] bytes)
        {
            try
            {
                using (var ms = new MemoryStream(bytes, false))
                using (var br = new BinaryReader(ms))
                {
                    if (br.ReadInt32() != Version) return null;
                    int nMats = br.ReadInt32();
                    // These bounds stop a corrupt count from allocating a huge array before the
                    // data runs out.
                    if (nMats <= 0 || nMats > 4096) return null;
                    var refs = new int[nMats * 3];
                    for (int i = 0; i < refs.Length; i++) refs[i] = br.ReadInt32();
                    int nChunks = br.ReadInt32();
                    if (nChunks < 0 || nChunks > 100000) return null;
                    var chunks = new List<FarChunk>(nChunks);
                    for (int c = 0; c < nChunks; c++)
                    {
                        int mi = br.ReadInt32();
                        byte snow = br.ReadByte();
                        var bmin = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        var bmax = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        int nv = br.ReadInt32();
                        // The vertex limit of 65536 matches indices stored as ushort. The material
                        // index must also name one of the nMats refs.
                        if (nv <= 0 || nv > 65536 || mi < 0 || mi >= nMats) return null;
                        var verts = new FarVert[nv];
                        for (int i = 0; i < nv; i++)
                            verts[i] = new FarVert
                            {
                                P = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
                                N = br.ReadUInt32(),
                                T = br.ReadUInt32(),
                                UV = br.ReadUInt32()
                            };
                        int ni = br.ReadInt32();
                        // The index count must be a whole number of triangles, so a multiple of 3.
                        if (ni <= 0 || ni > 3145728 || ni % 3 != 0) return null;
                        var idx = new ushort[ni];
                        for (int i = 0; i < ni; i++)
                        {
                            idx[i] = br.ReadUInt16();
                            // Every index must point inside this chunk's vertex array; one stray
                            // index rejects the whole file.
                            if (idx[i] >= nv) return null;
                        }
                        var b = new Bounds();
                        b.SetMinMax(bmin, bmax);
                        // These arrays are sized exactly and left unpooled, because Pooled keeps
                        // its default false, so ReturnChunk skips them.
                        chunks.Add(new FarChunk { MatIdx = mi, Snow = snow, Verts = verts, VertCount = nv, Idx = idx, IdxCount = ni, Bounds = b });
                    }
                    return new Parsed { MatRefs = refs, Chunks = chunks };
                }
            }
            catch { return null; /* a truncated or mismatched file is a miss */ }
        }

        /// <summary>
        /// Looks the material refs up in the loaded sources. A ref whose source, part or sub-mesh no longer
        /// exists fails the whole load.
        /// </summary>
        internal static Material[] Resolve(int[] refs)
        {
            // One material per three ints. Parse always yields exactly nMats * 3 refs.
            var mats = new Material[refs.Length / 3];
            for (int i = 0; i < mats.Length; i++)
            {
                FarSource s = FarBuildingSources.Get(refs[i * 3]);
                // A single ref that cannot be found makes the whole result null instead of leaving
                // a gap in the array.
                if (s == null) return null;
                int p = refs[i * 3 + 1], sm = refs[i * 3 + 2];
                if (p < 0 || p >= s.Parts.Count) return null;
                Material[] arr = s.Parts[p].Mats;
                // A sub-mesh slot that exists but holds no material also fails the load.
                if (arr == null || sm < 0 || sm >= arr.Length || arr[sm] == null) return null;
                mats[i] = arr[sm];
            }
            return mats;
        }

        internal static void MaybeLog()
        {
            if (Time.unscaledTime < s_nextLog) return;
            s_nextLog = Time.unscaledTime + 30f;
            if (Hits + Misses + Writes + Unresolved > 0 && EasyBakeLog.DebugOn())
                EasyBakeLog.Debug(
                    string.Format("{0} merged cache 30 s ({1}): {2} target(s) shown from disk, {3} built (miss), " +
                        "{4} hit(s) whose sources were not ready yet, {5} saved",
                        "[FarBuildings]",
                        On ? "on" : (FarCache.Enabled ? "waiting / VA reach" : "off: [Far Cache] Enabled is off"),
                        Hits, Misses, Unresolved, Writes));
            // The counters are zeroed every window, even when debug logging is off.
            Hits = Misses = Writes = Unresolved = 0;
        }
    }
}
