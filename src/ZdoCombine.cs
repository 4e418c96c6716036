/*
 * Turns live pieces, each a prefab look with a list of world matrices, into merged per-material
 * meshes for a near tier and a far tier. Start runs on the calling thread. It resolves each look
 * through AssetPieceOf, which reads the prefab's renderers and LOD groups and caches flattened
 * submesh arrays from MeshPartOf, grouped by material and render settings. Start then chooses
 * which keys have enough pieces, sorts piece identities into covered, draws-nothing and partial
 * lists, and queues the placements. A thread-pool worker bakes each key's vertices into world
 * space in Combine and sets Request.Done last. The static caches and scratch collections have no
 * locking, so only Work and Combine run off the calling thread; ReleaseIdle and Reset empty the
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Combines live pieces from their prefabs: each prefab look is split once into per-material
    // parts, then every live copy is placed into shared near and far batches on a worker thread.
    internal static class ZdoCombine
    {
        internal struct LeftLive
        {
            public int PrefabHash;
            public WearLook Look;
            public int Count;
        }

        // One prefab look with the world matrices and identities of its live pieces.
        internal sealed class Input
        {
            public int PrefabHash;
            public WearLook Look;
            public List<Matrix4x4> Matrices;
            public List<MeshBaker.PieceIdentity> Ids;
        }

        /// <summary>
        /// Result handle returned by Start. Callers should poll Done before reading Near, Far, the
        /// vertex counts or WorkerMs, because the worker fills those and only then sets Done. The
        /// identity lists and the main-thread counters are complete when Start returns.
        /// </summary>
        internal sealed class Request
        {
            /// <summary>
            /// Volatile, so a write made on the worker thread becomes visible to the polling
            /// thread; on every path it is the last field assigned.
            /// </summary>
            public volatile bool Done;
            public List<MeshCacheStore.CachedBatchData> Near;
            public List<MeshCacheStore.CachedBatchData> Far;
            public List<MeshBaker.PieceIdentity> CoveredIds;
            public List<MeshBaker.PieceIdentity> DrawsNothingIds;
            public List<MeshBaker.PieceIdentity> PartialIds;
            public string Error;
            public double MainMs, WorkerMs;
            /// <summary>
            /// Pieces is the sum of matrix counts over non-empty inputs; Keys counts distinct near
            /// batch keys and MaterialisedKeys those that reach the minimum piece count.
            /// </summary>
            public int Pieces, Keys, MaterialisedKeys, NearVertices, FarVertices;
            /// <summary>
            /// Cache misses during this request: prefab looks built and submeshes flattened. A
            /// submesh cached as null is counted once, on its first miss.
            /// </summary>
            public int NewPrefabLooks, NewMeshes;
        }

        /// <summary>
        /// Identifies one output batch. Parts merge only when the material instance and all five
        /// renderer settings match, so the same material with shadows on and off gives two batches.
        /// </summary>
        private struct BatchKey : IEquatable<BatchKey>
        {
            public int MaterialId;
            public byte Shadow, Receive, LightProbe, Reflection, Motion;
            public bool Equals(BatchKey o)
            {
                return MaterialId == o.MaterialId && Shadow == o.Shadow && Receive == o.Receive
                    && LightProbe == o.LightProbe && Reflection == o.Reflection && Motion == o.Motion;
            }
            public override bool Equals(object obj) { return obj is BatchKey && Equals((BatchKey)obj); }
            public override int GetHashCode()
            {
                // Multiply-by-31 fold over the six fields; in the default unchecked context the
                // arithmetic wraps on overflow.
                return ((((MaterialId * 31 + Shadow) * 31 + Receive) * 31 + LightProbe) * 31 + Reflection) * 31 + Motion;
            }
        }

        /// <summary>
        /// One submesh as plain arrays rebased to start at vertex 0; each attribute array is either
        /// null or exactly as long as Vertices.
        /// </summary>
        private sealed class MeshPart
        {
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Vector4[] Tangents;
            public Vector2[] Uvs;
            public int[] Indices;
            /// <summary>
            /// Copied from the source mesh's 32-bit index format; Combine makes a batch wide if any
            /// of its parts is.
            /// </summary>
            public bool Wide;
        }

        private sealed class Part
        {
            public BatchKey Key;
            public MeshPart Mesh;
            /// <summary>
            /// Renderer-to-prefab-root matrix; Combine multiplies the instance's world matrix in
            /// front of it.
            /// </summary>
            public Matrix4x4 Local;
        }

        // A prefab look split into parts, cached per prefab hash and look.
        private sealed class AssetPiece
        {
            public readonly List<Part> Near = new List<Part>();
            public readonly List<Part> Far = new List<Part>();
            /// <summary>
            /// Shown, visible near-tier renderers seen, whether or not they produced parts.
            /// </summary>
            public int NearCandidates;
            /// <summary>
            /// Set when the prefab is missing or a near renderer is refused by AppendParts; such a
            /// piece is never covered.
            /// </summary>
            public bool HadIneligibleEnabled;
            /// <summary>
            /// One entry per near submesh that has a material, duplicates included, even when the
            /// submesh produced no part; Start requires every entry to be materialised.
            /// </summary>
            public readonly List<BatchKey> ContributedKeys = new List<BatchKey>();
            /// <summary>
            /// Set when any far renderer is refused; Start and PartCounts then use the Near parts
            /// for the far tier.
            /// </summary>
            public bool FarGeometryUnusable;
            public bool AnyContribution { get { return ContributedKeys.Count > 0; } }
            public bool DrawsNothing { get { return NearCandidates == 0 && !HadIneligibleEnabled; } }
        }

        // Source meshes are converted to plain arrays ONCE per run, never touched by the
        // worker; vertex data is flat instance-ordered when placed.
        private static readonly Dictionary<long, AssetPiece> s_assetPieces = new Dictionary<long, AssetPiece>();
        /// <summary>
        /// Keyed by the mesh instance id shifted left 8 bits, OR'd with the submesh index masked to
        /// one byte. Null values record submeshes that cannot be combined.
        /// </summary>
        private static readonly Dictionary<long, MeshPart> s_meshParts = new Dictionary<long, MeshPart>();
        /// <summary>
        /// Maps a material instance id to its MeshCacheStore key. ReleaseIdle leaves it intact, so
        /// RegisterAssetMaterial runs once per material until Reset.
        /// </summary>
        private static readonly Dictionary<int, string> s_materialNames = new Dictionary<int, string>();
        /// <summary>
        /// Scratch list filled by GetSharedMaterials in AppendParts and cleared after each use.
        /// </summary>
        private static readonly List<Material> s_materials = new List<Material>();
        /// <summary>
        /// Scratch sets for one AssetPieceOf call: LOD0 renderers, renderers in any LOD, and the
        /// renderers of the chosen far LOD. They are cleared before and after each build.
        /// </summary>
        private static readonly HashSet<Renderer> s_lod0 = new HashSet<Renderer>();
        private static readonly HashSet<Renderer> s_lodControlled = new HashSet<Renderer>();
        private static readonly HashSet<Renderer> s_far = new HashSet<Renderer>();
        // Counter sink for the diagnostics lookups.
        private static readonly Request s_scratchRequest = new Request();

        // Idle release: the source mesh copies are dropped after a minute without use;
        // a later bake rebuilds them.
        private const float IdleReleaseSeconds = 60f;
        /// <summary>
        /// Time.realtimeSinceStartup at the last AssetPieceOf call, hit or miss. ReleaseIdle
        /// compares its now argument with this value, so now must be on the same clock.
        /// </summary>
        private static float s_lastUse;
        /// <summary>
        /// Running totals reported by HeapSummary.
        /// </summary>
        private static int s_idleReleases;
        private static long s_idleReleasedBytes;

        /// <summary>
        /// Drops the piece, mesh and material-name caches. Unlike ReleaseIdle it also forgets
        /// material names, so later AppendParts calls register each material again.
        /// </summary>
        internal static void Reset()
        {
            s_assetPieces.Clear();
            s_meshParts.Clear();
            s_materialNames.Clear();
        }

        private static bool IdleReleaseOn
        {
            get { return BelriNiaPlugin.CacheZdoCombineIdleRelease != null
                && BelriNiaPlugin.CacheZdoCombineIdleRelease.Value; }
        }

        /// <summary>
        /// Frees the caches only when idle release is configured on, something is cached, and at
        /// least IdleReleaseSeconds have passed. For example, with last use at 100 s, now = 159
        /// keeps them and now = 160 frees them. The size is measured before clearing and added to
        /// the totals; queued jobs keep their own references to the parts they place.
        /// </summary>
        internal static void ReleaseIdle(float now)
        {
            if (!IdleReleaseOn) return;
            if ((s_meshParts.Count == 0 && s_assetPieces.Count == 0) || now - s_lastUse < IdleReleaseSeconds) return;
            int parts;
            s_idleReleasedBytes += HeapBytes(out parts);
            s_idleReleases++;
            s_assetPieces.Clear();
            s_meshParts.Clear();
        }

        /// <summary>
        /// Estimates the flattened payload from element sizes: 12 bytes per Vector3, 16 per
        /// Vector4, 8 per Vector2 and 4 per index. Null entries are skipped and object overhead is
        /// ignored. For example, 1000 vertices with normals and uvs plus 3000 indices come to
        /// 12000+12000+8000+12000 = 44000 bytes.
        /// </summary>
        internal static long HeapBytes(out int parts)
        {
            parts = 0;
            long bytes = 0;
            foreach (MeshPart p in s_meshParts.Values)
            {
                if (p == null) continue;
                parts++;
                bytes += (p.Vertices != null ? p.Vertices.Length : 0) * 12L
                    + (p.Normals != null ? p.Normals.Length : 0) * 12L
                    + (p.Tangents != null ? p.Tangents.Length : 0) * 16L
                    + (p.Uvs != null ? p.Uvs.Length : 0) * 8L
                    + (p.Indices != null ? p.Indices.Length : 0) * 4L;
            }
            return bytes;
        }

        /// <summary>
        /// Reports the HeapBytes results and the idle-release totals in megabytes (bytes /
        /// 1048576).
        /// </summary>
        internal static string HeapSummary(long bytes, int parts)
        {
            return string.Format("ZDO bake asset mesh copies {0:0.0} MB ({1} mesh part(s), " +
                "{2} prefab look(s)); idle release {3}: {4} time(s), {5:0.0} MB; ",
                bytes / 1048576.0, parts, s_assetPieces.Count, IdleReleaseOn ? "on" : "off",
                s_idleReleases, s_idleReleasedBytes / 1048576.0);
        }

        /// <summary>
        /// Returns the cached split of a prefab look, building it on a miss: it first collects LOD
        /// membership, then passes each shown MeshRenderer's submeshes to AppendParts for the near
        /// list, the far list or both.
        /// </summary>
        private static AssetPiece AssetPieceOf(int prefabHash, WearLook look, Request req)
        {
            s_lastUse = Time.realtimeSinceStartup;
            // The prefab hash sits above the low 8 bits, which are OR'd with the look's bits.
            long key = ((long)prefabHash << 8) | look.Bits;
            AssetPiece hit;
            if (s_assetPieces.TryGetValue(key, out hit)) return hit;

            hit = new AssetPiece();
            // Stored before building, so a missing prefab is cached as refused and is not looked
            // up again.
            s_assetPieces[key] = hit;
            if (req != null) req.NewPrefabLooks++;

            GameObject prefab = SafePrefab.Get(prefabHash);
            if (prefab == null) { hit.HadIneligibleEnabled = true; return hit; }
            // Swap before collecting, so the shared materials read below are already the
            // prefab look's.
            SnowFeed.SwapPrefabMaterials(prefab);
            // When the prefab carries RandomMaterialValues anywhere, AppendParts still accepts
            // renderers that have a property block.
            bool tintOnly = prefab.GetComponentInChildren<RandomMaterialValues>(true) != null;

            s_lod0.Clear(); s_lodControlled.Clear(); s_far.Clear();
            LODGroup[] groups = prefab.GetComponentsInChildren<LODGroup>(true);
            for (int gi = 0; gi < groups.Length; gi++)
            {
                LOD[] lods = groups[gi] != null ? groups[gi].GetLODs() : null;
                if (lods == null || lods.Length == 0) continue;
                for (int i = 0; i < lods.Length; i++)
                {
                    Renderer[] rs = lods[i].renderers;
                    if (rs == null) continue;
                    for (int k = 0; k < rs.Length; k++)
                    {
                        if (rs[k] == null) continue;
                        s_lodControlled.Add(rs[k]);
                        if (i == 0) s_lod0.Add(rs[k]);
                    }
                }
                // The far set is LOD1 when it has any renderer, otherwise LOD0; deeper LODs only
                // mark their renderers as LOD-controlled. A group with LOD0 and an empty LOD1
                // therefore uses LOD0 for far.
                int farSlot = HasAnyRenderer(lods, 1) ? 1 : 0;
                Renderer[] fs = lods[farSlot].renderers;
                if (fs != null) for (int i = 0; i < fs.Length; i++) if (fs[i] != null) s_far.Add(fs[i]);
            }

            // prefab-local <- piece-local <- world, composed once per part so the worker
            // only multiplies the instance matrix on.
            Matrix4x4 worldInv = prefab.transform.worldToLocalMatrix;
            MeshRenderer[] mrs = prefab.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < mrs.Length; i++)
            {
                MeshRenderer mr = mrs[i];
                // Renderers hidden for this look are skipped entirely and count in neither tier.
                if (mr == null || !WearLooks.IsShown(prefab, look, mr.transform)) continue;
                bool wasLodControlled = s_lodControlled.Contains(mr);
                // A renderer hidden by coverage still counts as drawn.
                bool visible = mr.enabled || Indirect.Coverage.CoveredObject.HiddenByCoverage(mr);
                // Renderers outside every LOD group go near when visible and far when visible.
                // LOD-controlled ones go near only from LOD0, and far only from the chosen far LOD
                // regardless of whether they are enabled.
                bool inNear = !wasLodControlled || s_lod0.Contains(mr);
                bool inFar = wasLodControlled ? s_far.Contains(mr) : visible;
                // worldInv cancels the prefab root's own placement, leaving the renderer's pose
                // relative to the root.
                Matrix4x4 local = worldInv * mr.transform.localToWorldMatrix;
                // Only near appends record contributed keys; far appends pass null, so far keys
                // never enter ContributedKeys.
                if (inNear && visible)
                {
                    hit.NearCandidates++;
                    if (!AppendParts(mr, tintOnly, local, hit.Near, hit.ContributedKeys, req))
                        hit.HadIneligibleEnabled = true;
                }
                if (inFar && !AppendParts(mr, tintOnly, local, hit.Far, null, req))
                    hit.FarGeometryUnusable = true;
            }
            s_lod0.Clear(); s_lodControlled.Clear(); s_far.Clear();
            return hit;
        }

        private static bool HasAnyRenderer(LOD[] lods, int slot)
        {
            if (slot >= lods.Length) return false;
            Renderer[] rs = lods[slot].renderers;
            if (rs == null) return false;
            for (int i = 0; i < rs.Length; i++) if (rs[i] != null) return true;
            return false;
        }

        // false = geometry the bake can't take (property block, unreadable mesh).
        private static bool AppendParts(MeshRenderer mr, bool tintOnly, Matrix4x4 local,
            List<Part> into, List<BatchKey> recordKeys, Request req)
        {
            // Property blocks are refused unless the prefab is tint-only. Returning here, before
            // GetSharedMaterials, leaves the scratch material list empty.
            if (mr.HasPropertyBlock() && !tintOnly) return false;
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            // A renderer without a mesh contributes nothing, but it is not counted as a refusal.
            if (mf == null || mf.sharedMesh == null) return true;
            Mesh mesh = mf.sharedMesh;
            if (!mesh.isReadable) return false;

            mr.GetSharedMaterials(s_materials);
            // Extra submeshes or extra materials are ignored; for example, 3 submeshes with 2
            // materials combine only submeshes 0 and 1.
            int subs = Mathf.Min(mesh.subMeshCount, s_materials.Count);
            for (int sub = 0; sub < subs; sub++)
            {
                Material mat = s_materials[sub];
                if (mat == null) continue;
                // Key on the shared source material rather than a per-renderer clone.
                mat = MaterialVariants.SharedSource(mr, mat);
                // The material instance id is the batch identity; its cache key name is computed
                // once per id.
                int matId = mat.GetInstanceID();
                string matName;
                if (!s_materialNames.TryGetValue(matId, out matName))
                {
                    matName = MeshCacheStore.MaterialKey(mat);
                    s_materialNames[matId] = matName;
                    // Register the asset material with the cache once.
                    MeshCacheStore.RegisterAssetMaterial(mat);
                }
                BatchKey key = new BatchKey
                {
                    MaterialId = matId,
                    Shadow = (byte)mr.shadowCastingMode,
                    Receive = (byte)(mr.receiveShadows ? 1 : 0),
                    LightProbe = (byte)mr.lightProbeUsage,
                    Reflection = (byte)mr.reflectionProbeUsage,
                    Motion = (byte)mr.motionVectorGenerationMode
                };
                // Near and far appends share the cached MeshPart objects, so a submesh is
                // flattened once however many renderers use it.
                MeshPart part = MeshPartOf(mesh, sub, req);
                // The key is recorded even when the submesh yields no part.
                if (recordKeys != null) recordKeys.Add(key);
                if (part == null) continue;
                into.Add(new Part { Key = key, Mesh = part, Local = local });
            }
            s_materials.Clear();
            return true;
        }

        // Source mesh flattened to arrays ONCE: one submesh's vertices are a contiguous
        // range, rebased in the copy.
        private static MeshPart MeshPartOf(Mesh mesh, int subMesh, Request req)
        {
            long key = ((long)mesh.GetInstanceID() << 8) | (uint)(subMesh & 0xFF);
            MeshPart hit;
            // A cached null also counts as a hit, so unusable submeshes are neither counted nor
            // read again.
            if (s_meshParts.TryGetValue(key, out hit)) return hit;
            if (req != null) req.NewMeshes++;

            hit = null;
            UnityEngine.Rendering.SubMeshDescriptor desc = mesh.GetSubMesh(subMesh);
            // Only non-empty triangle submeshes become parts; any other topology is cached as
            // null.
            if (desc.topology == MeshTopology.Triangles && desc.indexCount >= 3 && desc.vertexCount > 0)
            {
                int first = desc.firstVertex, count = desc.vertexCount;
                Vector3[] verts = mesh.vertices;
                Vector3[] nrm = mesh.normals;
                Vector4[] tan = mesh.tangents;
                Vector2[] uv = mesh.uv;
                int[] idx = mesh.GetIndices(subMesh);
                // The submesh's vertex range is used alone only if it fits the mesh and every
                // index falls inside it. For example, firstVertex 100 with vertexCount 50 and
                // indices 100..149 keeps 50 vertices, and index 120 becomes 20; a single index of
                // 10 makes the whole mesh the part, with indices unchanged.
                bool rangeOk = first + count <= verts.Length;
                for (int i = 0; i < idx.Length && rangeOk; i++)
                    if (idx[i] < first || idx[i] >= first + count) rangeOk = false;
                if (!rangeOk) { first = 0; count = verts.Length; }   // whole mesh as one part
                // Normals, tangents and uvs are kept only when their length matches the vertex
                // array; otherwise they stay null and Combine skips them.
                hit = new MeshPart
                {
                    Vertices = Slice(verts, first, count),
                    Normals = nrm != null && nrm.Length == verts.Length ? Slice(nrm, first, count) : null,
                    Tangents = tan != null && tan.Length == verts.Length ? Slice(tan, first, count) : null,
                    Uvs = uv != null && uv.Length == verts.Length ? Slice(uv, first, count) : null,
                    Indices = idx,
                    Wide = mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32
                };
                // idx is the same array stored in Indices, so this rebases the part's indices in
                // place; with first at 0 no shift is needed.
                if (first != 0) for (int i = 0; i < idx.Length; i++) idx[i] -= first;
            }
            s_meshParts[key] = hit;
            return hit;
        }

        /// <summary>
        /// The range check in MeshPartOf keeps first + count within the source length.
        /// </summary>
        private static T[] Slice<T>(T[] source, int first, int count)
        {
            T[] part = new T[count];
            Array.Copy(source, first, part, 0, count);
            return part;
        }

        // ---- diagnostics ------------------------------------------------------------------
        // Per part of the tier selected by `farTier`: the part key (material key and render
        // settings), its vertex count and its index count.
        internal static void PartCounts(int prefabHash, WearLook look, bool farTier,
            List<KeyValuePair<string, long[]>> into)
        {
            // Builds the cache entry on a miss just as a bake would, refreshing the idle timer;
            // its counters go to the scratch request.
            AssetPiece piece = AssetPieceOf(prefabHash, look, s_scratchRequest);
            // Chooses Far under the same usability test as Start, but without Start's
            // materialisation check.
            List<Part> parts = farTier && !piece.FarGeometryUnusable && piece.Far.Count > 0
                ? piece.Far : piece.Near;
            for (int i = 0; i < parts.Count; i++)
            {
                BatchKey k = parts[i].Key;
                string material;
                s_materialNames.TryGetValue(k.MaterialId, out material);
                // For example, Shadow 1, receive on, light probe 1, reflection probe 1 and motion
                // 0 give "name|1r110"; an id with no cached name concatenates as an empty string.
                string partKey = material + "|" + k.Shadow + (k.Receive != 0 ? "r" : "-")
                    + k.LightProbe + k.Reflection + k.Motion;
                into.Add(new KeyValuePair<string, long[]>(partKey,
                    new long[] { parts[i].Mesh.Vertices.Length, parts[i].Mesh.Indices.Length }));
            }
        }

        // Diagnostics only: whether the prefab look has a drawn renderer the bake refuses
        // (missing prefab, property block or unreadable mesh).
        internal static bool AssetRefuses(int prefabHash, WearLook look)
        {
            // Builds the prefab look's entry if it is not cached yet.
            return AssetPieceOf(prefabHash, look, s_scratchRequest).HadIneligibleEnabled;
        }

        // ---- the binder-shaped request ------------------------------------------------------
        internal static Request Start(Vector2s coord, List<Input> inputs)
        {
            // Does everything except mesh merging on the calling thread: counts pieces per near
            // key, picks keys with at least BatchingMinPiecesPerBatch pieces, sorts identities and
            // queues placements for Work. An exception here is reported in Error, Done is set and
            // nothing is queued.
            Request req = new Request
            {
                Near = new List<MeshCacheStore.CachedBatchData>(),
                Far = new List<MeshCacheStore.CachedBatchData>(),
                CoveredIds = new List<MeshBaker.PieceIdentity>(),
                DrawsNothingIds = new List<MeshBaker.PieceIdentity>(),
                PartialIds = new List<MeshBaker.PieceIdentity>()
            };
            Stopwatch main = Stopwatch.StartNew();
            try
            {
                // Empty input completes at once with empty lists and no worker.
                if (inputs == null || inputs.Count == 0) { req.Done = true; return req; }
                int minPiece = BelriNiaPlugin.BatchingMinPiecesPerBatch.Value;

                // Residency = FLOOR of the key's piece count, known exactly from the live blocks
                // before combining any geometry (no co-residency estimate).
                AssetPiece[] pieces = new AssetPiece[inputs.Count];
                Dictionary<BatchKey, int> keyCounts = new Dictionary<BatchKey, int>();
                for (int i = 0; i < inputs.Count; i++)
                {
                    Input input = inputs[i];
                    int n = input != null && input.Matrices != null ? input.Matrices.Count : 0;
                    // Inputs without matrices leave pieces[i] null and are skipped later, so their
                    // identities go to no list.
                    if (n == 0) continue;
                    AssetPiece piece = AssetPieceOf(input.PrefabHash, input.Look, req);
                    pieces[i] = piece;
                    req.Pieces += n;
                    // Every near part adds the input's full instance count to its key. For
                    // example, 3 pieces of a look with two near parts on one key add 6, and a
                    // second input of 4 pieces on that key brings it to 10.
                    for (int k = 0; k < piece.Near.Count; k++)
                    {
                        int c;
                        keyCounts.TryGetValue(piece.Near[k].Key, out c);
                        keyCounts[piece.Near[k].Key] = c + n;
                    }
                }
                req.Keys = keyCounts.Count;
                HashSet<BatchKey> materialised = new HashSet<BatchKey>();
                // With a minimum of 8, a key counted 6 is not materialised, and no piece
                // contributing to it can be covered.
                foreach (KeyValuePair<BatchKey, int> e in keyCounts)
                    if (e.Value >= minPiece) materialised.Add(e.Key);
                req.MaterialisedKeys = materialised.Count;

                Job job = new Job { Request = req };
                for (int i = 0; i < inputs.Count; i++)
                {
                    AssetPiece piece = pieces[i];
                    if (piece == null) continue;
                    Input input = inputs[i];
                    // A piece is covered only when nothing was refused, every contributed key is
                    // materialised, and at least one key was contributed.
                    bool realisable = !piece.HadIneligibleEnabled;
                    for (int k = 0; k < piece.ContributedKeys.Count && realisable; k++)
                        if (!materialised.Contains(piece.ContributedKeys[k])) realisable = false;
                    bool covered = realisable && piece.AnyContribution;
                    // DrawsNothing is exactly a prefab with ZERO enabled eligible renderers (no Near
                    // parts) - CandidateCount==0 with no ineligible sibling; Partial is everything else.
                    List<MeshBaker.PieceIdentity> bucket = covered ? req.CoveredIds
                        : piece.DrawsNothing ? req.DrawsNothingIds : req.PartialIds;
                    // Identities of each non-empty input go to exactly one list. A look whose
                    // renderers are all disabled goes to DrawsNothingIds; a missing prefab or an
                    // unmaterialised key sends it to PartialIds.
                    if (input.Ids != null) bucket.AddRange(input.Ids);
                    // Only covered pieces are placed; the others contribute identities but no
                    // geometry.
                    if (!covered) continue;

                    // The far tier uses Far parts only if they are usable, non-empty and all on
                    // materialised keys; otherwise the Near parts are placed into the far batches
                    // as well.
                    bool farAll = !piece.FarGeometryUnusable && piece.Far.Count > 0;
                    for (int k = 0; k < piece.Far.Count && farAll; k++)
                        if (!materialised.Contains(piece.Far[k].Key)) farAll = false;
                    List<Part> farParts = farAll ? piece.Far : piece.Near;

                    // Each instance matrix places every part once in each tier, so a key's Placed
                    // list grows by its parts times the instances.
                    for (int m = 0; m < input.Matrices.Count; m++)
                    {
                        Matrix4x4 piecePose = input.Matrices[m];
                        Place(job.Near, piece.Near, piecePose);
                        Place(job.Far, farParts, piecePose);
                    }
                }
                // Every placed key is materialised: near part keys are all contributed keys, and
                // far keys were checked. Names therefore covers each batch, and the empty string
                // applies only to an id with no cached name.
                foreach (BatchKey key in materialised)
                {
                    string name;
                    job.Names[key] = s_materialNames.TryGetValue(key.MaterialId, out name) ? name : "";
                }
                req.MainMs = main.Elapsed.TotalMilliseconds;

                // With nothing placed the request finishes on this thread; otherwise Work sets
                // Done.
                if (job.Near.Count == 0 && job.Far.Count == 0) { req.Done = true; return req; }
                ThreadPool.QueueUserWorkItem(Work, job);
                return req;
            }
            catch (Exception ex)
            {
                req.Error = ex.GetType().Name + ": " + ex.Message;
                req.MainMs = main.Elapsed.TotalMilliseconds;
                req.Done = true;
                return req;
            }
        }

        /// <summary>
        /// A part paired with the instance's world matrix; the Part and its arrays are referenced,
        /// not copied.
        /// </summary>
        private sealed class Placed
        {
            public Part Part;
            public Matrix4x4 Piece;
        }

        /// <summary>
        /// Everything the worker reads. Work uses no static cache, only these dictionaries and the
        /// MeshPart arrays they reference.
        /// </summary>
        private sealed class Job
        {
            public Request Request;
            public readonly Dictionary<BatchKey, List<Placed>> Near = new Dictionary<BatchKey, List<Placed>>();
            public readonly Dictionary<BatchKey, List<Placed>> Far = new Dictionary<BatchKey, List<Placed>>();
            public readonly Dictionary<BatchKey, string> Names = new Dictionary<BatchKey, string>();
        }

        /// <summary>
        /// Appends one Placed per part to its key's list, creating the list on first use; input and
        /// instance order here sets vertex order in the batch.
        /// </summary>
        private static void Place(Dictionary<BatchKey, List<Placed>> into, List<Part> parts, Matrix4x4 piece)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                List<Placed> list;
                if (!into.TryGetValue(parts[i].Key, out list))
                {
                    list = new List<Placed>();
                    into.Add(parts[i].Key, list);
                }
                list.Add(new Placed { Part = parts[i], Piece = piece });
            }
        }

        /// <summary>
        /// Thread-pool entry that combines every near key, then every far key, into the request's
        /// lists. If Combine throws, finished batches stay, Error is set and the remaining keys are
        /// skipped; WorkerMs and Done are written on both paths.
        /// </summary>
        private static void Work(object state)
        {
            Job job = (Job)state;
            Request req = job.Request;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                foreach (KeyValuePair<BatchKey, List<Placed>> e in job.Near)
                {
                    MeshCacheStore.CachedBatchData batch = Combine(e.Key, e.Value, job.Names);
                    req.Near.Add(batch);
                    req.NearVertices += batch.Vertices.Length;
                }
                foreach (KeyValuePair<BatchKey, List<Placed>> e in job.Far)
                {
                    MeshCacheStore.CachedBatchData batch = Combine(e.Key, e.Value, job.Names);
                    req.Far.Add(batch);
                    req.FarVertices += batch.Vertices.Length;
                }
            }
            catch (Exception ex) { req.Error = ex.GetType().Name + ": " + ex.Message; }
            req.WorkerMs = sw.Elapsed.TotalMilliseconds;
            req.Done = true;
        }

        /// <summary>
        /// Runs in two passes: the first sizes the output and decides which attributes exist, the
        /// second transforms each placed part into world space at running vertex and index offsets.
        /// </summary>
        private static MeshCacheStore.CachedBatchData Combine(BatchKey key, List<Placed> placed,
            Dictionary<BatchKey, string> names)
        {
            int vertCount = 0, indexCount = 0;
            bool normals = false, tangents = false, uvs = false, wide = false;
            for (int i = 0; i < placed.Count; i++)
            {
                MeshPart m = placed[i].Part.Mesh;
                vertCount += m.Vertices.Length;
                indexCount += m.Indices.Length;
                // An attribute array is created if any part has it; parts without that attribute
                // leave their slice at default zeros.
                normals |= m.Normals != null;
                tangents |= m.Tangents != null;
                uvs |= m.Uvs != null;
                wide |= m.Wide;
            }
            // Beyond the 16-bit index range the combined batch uses 32-bit indices.
            if (vertCount > 65000) wide = true;

            // Sized from the first pass. For example, parts of 40000 and 30000 vertices make 70000
            // and force 32-bit indices even if both sources were 16-bit.
            Vector3[] verts = new Vector3[vertCount];
            Vector3[] nrm = normals ? new Vector3[vertCount] : null;
            Vector4[] tan = tangents ? new Vector4[vertCount] : null;
            Vector2[] uv = uvs ? new Vector2[vertCount] : null;
            int[] idx = new int[indexCount];
            int vOff = 0, iOff = 0;

            for (int i = 0; i < placed.Count; i++)
            {
                MeshPart m = placed[i].Part.Mesh;
                // The instance's world matrix times the part's prefab-local matrix takes the
                // part's vertices straight to world space.
                Matrix4x4 pose = placed[i].Piece * placed[i].Part.Local;
                float a = pose.m00, b = pose.m01, c = pose.m02, tx = pose.m03;
                float d = pose.m10, e = pose.m11, f = pose.m12, ty = pose.m13;
                float g = pose.m20, h = pose.m21, k = pose.m22, tz = pose.m23;
                // adjugate = det * inverse: one cofactor set drives normals AND tangents
                float A00 = e * k - f * h, A01 = f * g - d * k, A02 = d * h - e * g;
                float A10 = c * h - b * k, A11 = a * k - c * g, A12 = b * g - a * h;
                float A20 = b * f - c * e, A21 = c * d - a * f, A22 = a * e - b * d;
                // The first row dotted with its cofactors is the determinant; a negative value
                // means the pose mirrors, as a scale of (-1,1,1) gives det -1.
                bool mirror = a * A00 + b * A01 + c * A02 < 0f;
                // Multiplying normals by hSign cancels a negative determinant, so they keep their
                // outward direction.
                float hSign = mirror ? -1f : 1f;

                Vector3[] sv = m.Vertices;
                for (int v = 0; v < sv.Length; v++)
                {
                    Vector3 p = sv[v];
                    verts[vOff + v] = new Vector3(a * p.x + b * p.y + c * p.z + tx,
                        d * p.x + e * p.y + f * p.z + ty, g * p.x + h * p.y + k * p.z + tz);
                }
                if (m.Normals != null)
                {
                    Vector3[] sn = m.Normals;
                    for (int v = 0; v < sn.Length; v++)
                    {
                        Vector3 n = sn[v];
                        float x = (A00 * n.x + A01 * n.y + A02 * n.z) * hSign;
                        float y = (A10 * n.x + A11 * n.y + A12 * n.z) * hSign;
                        float z = (A20 * n.x + A21 * n.y + A22 * n.z) * hSign;
                        float L = (float)Math.Sqrt(x * x + y * y + z * z);
                        // Normalised; a length at or below 1e-12 keeps the source normal
                        // unchanged.
                        nrm[vOff + v] = L > 1e-12f ? new Vector3(x / L, y / L, z / L) : n;
                    }
                }
                if (m.Tangents != null)
                {
                    Vector4[] st = m.Tangents;
                    for (int v = 0; v < st.Length; v++)
                    {
                        Vector4 t = st[v];
                        // Tangents use only the linear part, with no translation, and their w
                        // handedness flips under mirror.
                        float x = a * t.x + b * t.y + c * t.z;
                        float y = d * t.x + e * t.y + f * t.z;
                        float z = g * t.x + h * t.y + k * t.z;
                        float L = (float)Math.Sqrt(x * x + y * y + z * z);
                        tan[vOff + v] = L > 1e-12f
                            ? new Vector4(x / L, y / L, z / L, mirror ? -t.w : t.w) : t;
                    }
                }
                // UVs are copied unchanged into the part's slice.
                if (m.Uvs != null) Array.Copy(m.Uvs, 0, uv, vOff, m.Uvs.Length);

                int[] si = m.Indices;
                // Indices shift by the part's vertex offset: triangle (0,1,2) at offset 10 becomes
                // (10,11,12), or (10,12,11) under mirror, which reverses the winding.
                if (!mirror)
                {
                    for (int n = 0; n < si.Length; n++) idx[iOff + n] = si[n] + vOff;
                }
                else
                {
                    for (int t = 0; t + 2 < si.Length; t += 3)   // winding flip under mirror
                    {
                        idx[iOff + t] = si[t] + vOff;
                        idx[iOff + t + 1] = si[t + 2] + vOff;
                        idx[iOff + t + 2] = si[t + 1] + vOff;
                    }
                }
                // Offsets advance by the part's full vertex and index counts, matching the totals
                // from the first pass.
                vOff += m.Vertices.Length;
                iOff += si.Length;
            }

            string materialName;
            // A key missing from names gives an empty material name.
            names.TryGetValue(key, out materialName);
            return new MeshCacheStore.CachedBatchData
            {
                MaterialName = materialName ?? "",
                SourceMeshId = 0,
                Vertices = verts,
                Normals = nrm,
                Tangents = tan,
                Uvs = uv,
                Indices = idx,
                IndexFormatUInt32 = wide,
                ShadowCastingMode = key.Shadow,
                ReceiveShadows = key.Receive,
                LightProbeUsage = key.LightProbe,
                ReflectionProbeUsage = key.Reflection,
                MotionVectorMode = key.Motion
            };
        }
    }
}
