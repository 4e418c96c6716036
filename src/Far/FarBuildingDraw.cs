using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Draws the far buildings' merged chunks. Plans targets from the digest (a zone each inside
    /// CellFrom, 512 m cells past it), admits them nearest first under the vertex cap, builds each
    /// target's merge job (or reads it from the merged cache), uploads the worker's chunks as meshes
    /// and draws them with the pieces' own materials. A zone's far copy hands off to the real pieces
    /// once its zone is loaded and they are created (or the hold runs out).
    /// </summary>
    internal static class FarBuildingDraw
    {
        private const float HoldSeconds = 10f;
        private const float PlanSeconds = 0.5f;
        private const int CellZones = 8;
        private const int MaxQueued = 2;

        private sealed class Target
        {
            public long Key;
            public bool IsCell, Coarse;
            public float Dist;
            public readonly List<Vector2s> Zones = new List<Vector2s>();
            public ulong Prints;
            public bool Wanted, Admitted, Built, Dirty, Hidden;
            public FarJob Pending;
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public readonly List<Material> Mats = new List<Material>();
            public readonly List<byte> Snow = new List<byte>();
            public readonly List<Bounds> Bounds = new List<Bounds>();
            public int Vertices, Estimate;
            public FarIndexRanges.Table Table;
        }

        /// <summary>Prefab names another mod draws far itself, with the distance up to which it does (EbmApi.RegisterFarSkip).</summary>
        internal static readonly Dictionary<string, float> VaDistantReach = new Dictionary<string, float>();

        internal static int DrawnTargets, ColdTargets, EdgeColdTargets, HeldForGround;
        internal static float HoldSecondsForLog => HoldSeconds;

        private static readonly Dictionary<long, Target> s_targets = new Dictionary<long, Target>();
        private static readonly Dictionary<Vector2s, float> s_realSeen = new Dictionary<Vector2s, float>();
        // The world the real-piece stamps were made in: they outlive a Clear in that world (the world-up Clear runs last in
        // its frame, after that frame's creates), and go with the next world.
        private static ZNet s_seenIn;
        private static readonly Dictionary<Vector2s, float> s_loadedAt = new Dictionary<Vector2s, float>();
        private static readonly List<Target> s_order = new List<Target>();
        private static readonly List<long> s_drop = new List<long>();
        private static readonly MaterialPropertyBlock s_mpb = new MaterialPropertyBlock();
        private static readonly Plane[] s_planes = new Plane[6];
        private static float s_nextPlan, s_nextCensus;
        private static bool s_hooked, s_planDirty = true;
        private static int s_snowChunks;
        private static readonly int[] s_caps = new int[5];

        private static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            FarBuildingDigest.Changed += ZoneChanged;
            FarIndexRanges.OnLatched += TiersChanged;
        }

        // ---- planning -------------------------------------------------------

        private static Vector3 Eye()
        {
            Camera c = Camera.main;
            return c != null ? c.transform.position : ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        }

        private static long CellKey(int cx, int cz) => 0x4000000000000000L | ((long)(ushort)cx << 16) | (ushort)cz;

        private static void Plan()
        {
            Vector3 eye = Eye();
            float reach = FarBuildings.Reach, cellFrom = FarBuildings.CellFrom, now = Time.unscaledTime;
            foreach (Target t in s_targets.Values) { t.Wanted = false; t.Prints = 0; t.Zones.Clear(); }
            ZoneSystem zs = ZoneSystem.instance;
            foreach (FarZone fz in FarBuildingDigest.Zones.Values)
            {
                Vector2s z = fz.Zone;
                Vector3 c = ZoneSystem.GetZonePos(z);
                float d = new Vector2(c.x - eye.x, c.z - eye.z).magnitude;
                if (d > reach) continue;
                bool cell = d >= cellFrom;
                long key = cell ? CellKey(Mathf.FloorToInt(z.x / (float)CellZones), Mathf.FloorToInt(z.y / (float)CellZones)) : FarVegReplay.Key(z.x, z.y);
                Target t;
                if (!s_targets.TryGetValue(key, out t)) s_targets[key] = t = new Target { Key = key, IsCell = cell, Dirty = true };
                if (!t.Wanted) { t.Wanted = true; t.Dist = d; }
                t.Dist = Mathf.Min(t.Dist, d);
                t.Zones.Add(z);
                t.Prints += fz.Print ^ (ulong)(uint)z.x * 11400714819323198485UL ^ ((ulong)(uint)z.y << 32);
                // Loaded zones hand off: the real pieces draw there once created (or after the hold).
                bool loaded = zs != null && zs.IsZoneLoaded(z);
                if (!loaded) { s_loadedAt.Remove(z); s_realSeen.Remove(z); }
                else if (!s_loadedAt.ContainsKey(z)) s_loadedAt[z] = now;
            }
            s_drop.Clear();
            foreach (Target t in s_targets.Values)
            {
                if (!t.Wanted) { s_drop.Add(t.Key); continue; }
                bool coarse = FarBuildings.CoarseOn && t.Dist >= FarBuildings.CoarseFrom || t.Dist >= FarZoneSet.BuildingsCoarseFrom;
                if (coarse != t.Coarse) { t.Coarse = coarse; t.Dirty = true; }
                bool timedOut = false, hidden = !t.IsCell && HandedOff(t.Zones[0], now, out timedOut);
                if (hidden && !t.Hidden) { FarBuildings.S.Handoffs++; if (timedOut) FarBuildings.S.HandoffTimeouts++; }
                t.Hidden = hidden;
                t.Estimate = t.Built ? t.Vertices : Estimate(t);
            }
            foreach (long k in s_drop) { Release(s_targets[k]); s_targets.Remove(k); }
            // Admission: nearest first under the vertex cap; hidden copies count while kept.
            s_order.Clear();
            s_order.AddRange(s_targets.Values);
            s_order.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            long used = 0;
            foreach (Target t in s_order)
            {
                bool fits = used + t.Estimate <= FarBuildings.MaxVertices;
                if (t.Admitted && !fits) FarBuildings.S.Evictions++;
                t.Admitted = fits;
                if (fits) used += t.Estimate;
                else if (t.Built) Release(t);
            }
        }

        private static bool HandedOff(Vector2s z, float now, out bool timedOut)
        {
            timedOut = false;
            float at;
            if (!s_loadedAt.TryGetValue(z, out at)) return false;
            // The far copy stays while the ground there is not drawn yet.
            if (!FarZoneSet.Ready(z)) return false;
            if (s_realSeen.ContainsKey(z)) return true;
            return timedOut = now - at >= HoldSeconds;
        }

        private static int Estimate(Target t)
        {
            int n = 0;
            foreach (Vector2s z in t.Zones)
            {
                FarZone fz;
                if (!FarBuildingDigest.Zones.TryGetValue(z, out fz)) continue;
                foreach (FarPiece p in fz.Pieces)
                {
                    FarSource s = FarBuildingSources.Get(p.Prefab);
                    if (s != null) n += s.Vertices;
                }
            }
            return n;
        }

        private static void ZoneChanged(Vector2s z)
        {
            s_planDirty = true;
            foreach (Target t in s_targets.Values)
            {
                if (!t.Zones.Contains(z)) continue;
                // Pieces that only left the zone are hidden by their index ranges instead of a rebuild.
                FarZone fz;
                string why;
                if (t.Built && t.Table != null && FarIndexRanges.On)
                {
                    bool gone = !FarBuildingDigest.Zones.TryGetValue(z, out fz);
                    if (gone) FarIndexRanges.ListZone(t.Table, z);
                    if ((gone || FarIndexRanges.OnlyRemovals(t.Table, z, fz.Pieces, out why)) && FarIndexRanges.HideListed(t.Table))
                    {
                        FarIndexRanges.RebuildsAvoided++;
                        FarIndexRanges.VertsNotRemerged += t.Vertices;
                        continue;
                    }
                    FarIndexRanges.NoteFallback(gone ? "a zone left" : "a piece added or moved");
                }
                t.Dirty = true;
            }
        }

        // ---- jobs -----------------------------------------------------------

        private static bool MakeJob(Target t)
        {
            bool coarse = t.Coarse;
            float cluster = FarBuildings.ClusterFor(t.Dist, t.IsCell, coarse);
            float small = FarBuildings.SmallCutAt(t.Dist, coarse);
            bool layer = FarSnow.Layer, live = FarSnow.Active;
            var job = new FarJob
            {
                TargetKey = t.Key, Simplify = cluster > 0f, Cluster = cluster, Pooled = FarCapPool.PooledOn,
                TrackRuns = FarIndexRanges.On, Boxes = FarBuildings.InteriorOn ? new List<FarJob.PieceBox>() : null,
            };
            if (job.TrackRuns) { job.RunKeys = new List<long>(); job.RunZones = new List<Vector2s>(); job.RunPrefabs = new List<int>(); job.RunPos = new List<Vector3>(); }
            var mats = new List<Material>();
            var refs = new List<int>();
            var buckets = new Dictionary<long, FarJob.Bucket>();
            foreach (Vector2s z in t.Zones)
            {
                FarZone fz;
                if (!FarBuildingDigest.Zones.TryGetValue(z, out fz)) continue;
                foreach (FarPiece p in fz.Pieces)
                {
                    FarSource s = FarBuildingSources.Get(p.Prefab);
                    if (s == null)
                    {
                        // A source still loading holds the whole target until it is served.
                        if (!FarBuildingSources.IsFailed(p.Prefab)) return false;
                        continue;
                    }
                    float skip;
                    if (s.Name != null && VaDistantReach.TryGetValue(s.Name, out skip) && t.Dist <= skip) continue;
                    Vector3 size = s.HasBounds ? s.LocalBounds.size : Vector3.one;
                    if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) < small) continue;
                    Matrix4x4 world = Matrix4x4.TRS(p.Pos, p.Rot, Vector3.one);
                    int box = -1;
                    if (job.Boxes != null && s.HasBounds)
                    {
                        box = job.Boxes.Count;
                        job.Boxes.Add(new FarJob.PieceBox { C = world.MultiplyPoint3x4(s.LocalBounds.center), H = s.LocalBounds.extents, R = p.Rot });
                    }
                    int run = -1;
                    if (job.TrackRuns)
                    {
                        run = job.RunKeys.Count;
                        job.RunKeys.Add(FarIndexRanges.PieceKey(p)); job.RunZones.Add(z); job.RunPrefabs.Add(p.Prefab); job.RunPos.Add(p.Pos);
                    }
                    Vector3 top = p.Pos + Vector3.up * (s.HasBounds ? s.LocalBounds.max.y : 1f);
                    float cls = layer ? FarSnow.ClassAt(top) : -1f;
                    byte snow = layer ? (cls < 0f ? (byte)0 : (byte)Mathf.Clamp(Mathf.RoundToInt(cls) + 1, 1, 4)) : live ? FarSnow.Level(p.Pos, top) : (byte)0;
                    s_caps[p.Cap]++;
                    for (int pi = 0; pi < s.Parts.Count; pi++)
                    {
                        FarPart part = s.Parts[pi];
                        if (!part.Ready || part.Pos == null || part.IsCap && (layer || p.Cap == 0)) continue;
                        Matrix4x4 m = world * part.Local;
                        for (int sub = 0; sub < part.Sub.Length && sub < part.Mats.Length; sub++)
                        {
                            Material mat = part.Mats[sub];
                            if (mat == null) continue;
                            int mi = mats.IndexOf(mat);
                            if (mi < 0) { mi = mats.Count; mats.Add(mat); refs.Add(s.Prefab); refs.Add(pi); refs.Add(sub); }
                            long bk = ((long)mi << 8) | snow;
                            FarJob.Bucket b;
                            if (!buckets.TryGetValue(bk, out b)) { buckets[bk] = b = new FarJob.Bucket { MatIdx = mi, Snow = snow }; job.Buckets.Add(b); }
                            b.Items.Add(new FarJob.Item { Part = part, Sub = sub, M = m, Mirror = m.determinant < 0f, Piece = box, Run = run });
                        }
                    }
                }
            }
            job.Mats = mats.ToArray();
            job.MatRefs = refs.ToArray();
            if (FarMergedCache.On) job.CacheKey = FarMergedCache.KeyFor(t.Key, t.IsCell, coarse, t.Zones, cluster);
            t.Pending = job;
            t.Dirty = false;
            if (job.CacheKey != null && TryCached(job)) return true;
            FarBuildingMerge.Queue(job);
            return true;
        }

        private static bool TryCached(FarJob job)
        {
            byte[] bytes;
            if (!FarCache.TryRead(FarCacheScope.World, FarMergedCache.Bucket, job.CacheKey, out bytes) || bytes == null) { FarMergedCache.Misses++; return false; }
            FarMergedCache.Parsed parsed = FarMergedCache.Parse(bytes);
            Material[] mats = parsed != null ? FarMergedCache.Resolve(parsed.MatRefs) : null;
            if (mats == null) { FarMergedCache.Unresolved++; return false; }
            FarMergedCache.Hits++;
            FarBuildings.S.MeshCached++;
            job.Mats = mats;
            job.Result = parsed.Chunks;
            job.TrackRuns = false;
            job.CacheKey = null;
            FarBuildingMerge.Deliver(job);
            return true;
        }

        // ---- upload ---------------------------------------------------------

        private static void Upload(Target t, FarJob job)
        {
            Release(t);
            var meshes = new Mesh[job.Result.Count];
            for (int i = 0; i < job.Result.Count; i++)
            {
                FarChunk c = job.Result[i];
                meshes[i] = ToMesh(c);
                t.Meshes.Add(meshes[i]);
                t.Mats.Add(job.Mats[c.MatIdx]);
                t.Snow.Add(c.Snow);
                t.Bounds.Add(c.Bounds);
                t.Vertices += c.VertCount;
                if (c.Snow > 0) s_snowChunks++;
                if (i == 0) FarIndexRanges.NoteRawChunk(meshes[i]);
            }
            t.Table = job.TrackRuns ? FarIndexRanges.Build(job, meshes) : null;
            FarCapPool.ReturnRange(job.Result, 0);
            t.Built = true;
            t.Estimate = t.Vertices;
            FarBuildings.S.MeshCpu++;
        }

        private static Mesh ToMesh(FarChunk c)
        {
            int n = c.VertCount;
            var pos = new Vector3[n];
            var nrm = new Vector3[n];
            var tan = new Vector4[n];
            var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                FarVert v = c.Verts[i];
                pos[i] = v.P;
                Vector4 nn = Unpack(v.N), tt = Unpack(v.T);
                nrm[i] = new Vector3(nn.x, nn.y, nn.z);
                tan[i] = tt;
                uv[i] = new Vector2(HalfToFloat((ushort)v.UV), HalfToFloat((ushort)(v.UV >> 16)));
            }
            var idx = new int[c.IdxCount];
            for (int i = 0; i < idx.Length; i++) idx[i] = c.Idx[i];
            var m = new Mesh { name = "EBM far chunk", hideFlags = HideFlags.HideAndDontSave, indexFormat = IndexFormat.UInt16 };
            m.vertices = pos; m.normals = nrm; m.tangents = tan; m.uv = uv;
            m.SetIndices(idx, MeshTopology.Triangles, 0, false);
            m.bounds = c.Bounds;
            m.UploadMeshData(true);
            FarBuildings.S.GpuBytes += n * 24L + idx.Length * 2L;
            return m;
        }

        private static Vector4 Unpack(uint p)
        {
            return new Vector4((sbyte)(byte)p / 127f, (sbyte)(byte)(p >> 8) / 127f, (sbyte)(byte)(p >> 16) / 127f, (sbyte)(byte)(p >> 24) / 127f);
        }

        private static float HalfToFloat(ushort h)
        {
            int exp = (h >> 10) & 0x1F, mant = h & 0x3FF;
            float v = exp == 0 ? mant / 1024f * (1f / 16384f) : (1f + mant / 1024f) * Mathf.Pow(2f, exp - 15);
            return (h & 0x8000) != 0 ? -v : v;
        }

        private static void Release(Target t)
        {
            foreach (Mesh m in t.Meshes) if (m != null) { FarBuildings.S.GpuBytes -= m.vertexCount * 24L; UnityEngine.Object.Destroy(m); }
            t.Meshes.Clear(); t.Mats.Clear(); t.Snow.Clear(); t.Bounds.Clear();
            t.Vertices = 0;
            t.Table = null;
            t.Built = false;
        }

        // ---- the frame ------------------------------------------------------

        /// <summary>Plans, starts jobs and uploads finished ones until the deadline (a Stopwatch timestamp).</summary>
        internal static void Update(long deadline)
        {
            Hook();
            long t0 = Stopwatch.GetTimestamp();
            float now = Time.unscaledTime;
            if (s_planDirty || now >= s_nextPlan)
            {
                s_planDirty = false;
                s_nextPlan = now + PlanSeconds;
                Plan();
            }
            // Finished merges first: their targets show this frame.
            FarJob job;
            while (Stopwatch.GetTimestamp() < deadline && FarBuildingMerge.TryTake(out job))
            {
                FarBuildings.S.WorkerTicks += job.Ticks;
                FarCapPool.s_workerTicks += job.Ticks;
                Target t;
                if (!s_targets.TryGetValue(job.TargetKey, out t) || t.Pending != job || !t.Admitted || job.Result == null)
                {
                    FarCapPool.ReturnRange(job.Result, 0);
                    if (t != null && t.Pending == job) t.Pending = null;
                    continue;
                }
                t.Pending = null;
                long up = Stopwatch.GetTimestamp();
                Upload(t, job);
                FarBuildings.S.UploadTicks += Stopwatch.GetTimestamp() - up;
            }
            // New jobs, nearest first, a few in flight at a time.
            foreach (Target t in s_order)
            {
                if (Stopwatch.GetTimestamp() >= deadline || FarBuildingMerge.Waiting >= MaxQueued) break;
                if (!t.Admitted || !t.Wanted || t.Pending != null || t.Built && !t.Dirty) continue;
                MakeJob(t);
            }
            FarIndexRanges.Tick();
            FarCapPool.Tick();
            FarMergedCache.MaybeLog();
            FarBuildings.S.HandoffTicks += Stopwatch.GetTimestamp() - t0;
        }

        /// <summary>Draws every built, admitted copy that is not handed off, inside the main camera's view.</summary>
        internal static void Late()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
            float amount = 1f;
            if (FarSnow.Layer && !FarSnow.WorldAmount(out amount)) amount = 0f;
            int draws = 0;
            foreach (Target t in s_targets.Values)
            {
                if (!t.Built || !t.Admitted || t.Hidden) continue;
                for (int i = 0; i < t.Meshes.Count; i++)
                {
                    if (t.Meshes[i] == null || t.Mats[i] == null || !GeometryUtility.TestPlanesAABB(s_planes, t.Bounds[i])) continue;
                    s_mpb.Clear();
                    if (t.Snow[i] > 0) s_mpb.SetFloat(FarSnow.SnowCoverId, t.Snow[i] / 4f * amount);
                    var rp = new RenderParams(t.Mats[i]) { camera = cam, worldBounds = t.Bounds[i], shadowCastingMode = ShadowCastingMode.On, receiveShadows = true, matProps = s_mpb };
                    Graphics.RenderMesh(rp, t.Meshes[i], 0, Matrix4x4.identity);
                    draws++;
                }
            }
            FarBuildings.S.Draws = draws;
        }

        /// <summary>Counts the drawn, cold and edge-cold targets twice a second and tells the zone-set monitor the total.</summary>
        internal static void DrawnCensus()
        {
            float now = Time.unscaledTime;
            if (now < s_nextCensus) return;
            s_nextCensus = now + PlanSeconds;
            int drawn = 0, cold = 0, held = 0, edge = 0;
            long used = 0;
            ZoneSystem zs = ZoneSystem.instance;
            foreach (Target t in s_targets.Values)
            {
                if (!t.Admitted) continue;
                used += t.Estimate;
                if (t.Built && !t.Hidden) drawn++;
                if (!t.Built || t.Pending != null && t.Dirty) cold++;
                if (t.IsCell || zs == null) continue;
                Vector2s z = t.Zones[0];
                if (s_loadedAt.ContainsKey(z) && !t.Hidden && !FarZoneSet.Ready(z)) held++;
                // A zone just outside the loaded area: its far copy is what shows when you walk out.
                if (!t.Built && !zs.IsZoneLoaded(z) && (zs.IsZoneLoaded(new Vector2s(z.x + 1, z.y)) || zs.IsZoneLoaded(new Vector2s(z.x - 1, z.y))
                    || zs.IsZoneLoaded(new Vector2s(z.x, z.y + 1)) || zs.IsZoneLoaded(new Vector2s(z.x, z.y - 1)))) edge++;
            }
            DrawnTargets = drawn; ColdTargets = cold; EdgeColdTargets = edge; HeldForGround = held;
            FarBuildings.S.Targets = s_targets.Count;
            FarBuildings.S.Vertices = (int)Math.Min(int.MaxValue, used);
            float loadedEdge = zs != null ? (zs.m_activeArea + 1) * 64f : 0f;
            FarZoneSet.NoteBuildings(used, FarBuildings.MaxVertices, loadedEdge, FarBuildings.Reach);
        }

        internal static string ColdBacklog()
        {
            return string.Format("{0} admitted far target(s) not built yet, {1} merge(s) waiting for the worker, {2} target(s) drawn", ColdTargets, FarBuildingMerge.Waiting, DrawnTargets);
        }

        /// <summary>Real pieces created in a zone: the zone's far copy may hand off.</summary>
        internal static void NoteRealCreated(GameObject go)
        {
            if (go == null || go.GetComponent<WearNTear>() == null) return;
            ForgetOtherWorld();
            s_realSeen[ZoneSystem.GetZone(go.transform.position)] = Time.unscaledTime;
        }

        private static void ForgetOtherWorld()
        {
            if (s_seenIn == ZNet.instance) return;
            s_seenIn = ZNet.instance;
            s_realSeen.Clear();
        }

        /// <summary>A source was served: targets that waited on it can build now.</summary>
        internal static void OnSourceReady(int prefab) { s_planDirty = true; }

        /// <summary>A simplification or size-cut setting changed: every copy is rebuilt.</summary>
        internal static void TiersChanged()
        {
            foreach (Target t in s_targets.Values) t.Dirty = true;
            s_planDirty = true;
        }

        /// <summary>The snow look changed: copies are rebuilt with the new snow levels.</summary>
        internal static void MarkSnowDirty() { TiersChanged(); }

        internal static int TakeSnowChunks() { int n = s_snowChunks; s_snowChunks = 0; return n; }

        internal static string TakeCapCounts()
        {
            string s = string.Format("{0} piece(s) without a cap, caps by level 1-4: {1}/{2}/{3}/{4}", s_caps[0], s_caps[1], s_caps[2], s_caps[3], s_caps[4]);
            Array.Clear(s_caps, 0, s_caps.Length);
            return s;
        }

        /// <summary>Appends this holder's managed estimate to the heap census and returns it in bytes.</summary>
        internal static long HeapHolders(StringBuilder kinds)
        {
            long bytes = 0;
            foreach (Target t in s_targets.Values)
            {
                bytes += 96 + t.Zones.Count * 8L + t.Meshes.Count * 40L;
                if (t.Table != null) bytes += t.Table.Keys.Length * 21L + t.Table.SegNext.Length * 16L;
            }
            kinds.AppendFormat("far buildings targets {0:0.0} MB ({1}); ", bytes / (1024.0 * 1024.0), s_targets.Count);
            return bytes;
        }

        /// <summary>Forgets every target and destroys its meshes (world change, stop).</summary>
        internal static void Clear()
        {
            foreach (Target t in s_targets.Values) Release(t);
            s_targets.Clear();
            s_order.Clear();
            ForgetOtherWorld();
            s_loadedAt.Clear();
            DrawnTargets = ColdTargets = EdgeColdTargets = HeldForGround = 0;
            s_planDirty = true;
        }
    }
}
