/*
 * Turns queued FarJob targets into FarChunk meshes on one background worker thread. The main
 * thread calls StartWorker, hands jobs to Queue and polls TryTake. Run dequeues each job, calls
 * Merge, writes a serialized copy to FarCache when the job has a cache key, and moves the job to
 * the output queue only while its token is still current. Merge first marks interior pieces with
 * ray tests against neighbouring boxes on a grid hash (Interior, Blocked). It then welds each
 * bucket's transformed vertices through Vert and Add into shared lists, which Flush cuts into
 * chunks. s_token, s_in and s_out are shared across threads under s_lock, while the pooled lists
 * belong to whichever thread runs Merge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    // impostor building shapes, rebuilt off the main thread. interiors (roofs,
    // rafters, floors) are dropped from pieces boxed in by neighbours.
    // per target, per material+snow bucket: world verts -> weld -> 16-bit
    // indices (<=65000 per chunk) -> simplify.
    // pooled=true pulls the verts/idx/remap/cluster lists from per-thread pools
    // instead of allocating per target, and rents each chunk's exact-size arrays
    // from FarCapPool - cached chunks stay rented for the cap's life, so the return pass frees them
    internal static class FarBuildingMerge
    {
        /// <summary>
        /// Kept below 65536 so every vertex index fits in a ushort; Merge flushes a chunk before a
        /// triangle could push the count past it.
        /// </summary>
        private const int MaxChunkVerts = 65000;
        /// <summary>
        /// Default cluster cell size, used when job.Cluster is zero or negative.
        /// </summary>
        private const float ClusterSize = 1f;
        /// <summary>
        /// Jobs with fewer piece boxes than this skip the interior test, so all of their pieces are
        /// kept.
        /// </summary>
        internal const int MinPiecesForInterior = 20;
        /// <summary>
        /// Edge length of one spatial hash cell, shared by Interior (filling cells) and Blocked
        /// (looking them up).
        /// </summary>
        private const float GridCell = 4f;
        /// <summary>
        /// Distance the ray march advances per sample; each sample only looks up a candidate cell.
        /// </summary>
        private const float RayStep = 1f;
        /// <summary>
        /// A box hit counts only if the ray enters it farther than this from the piece centre, so
        /// boxes that contain the centre don't block.
        /// </summary>
        private const float MinEnter = 0.1f;

        /// <summary>
        /// s_prevThread holds a stopped worker until the next StartWorker tries to join it.
        /// </summary>
        private static Thread s_thread;
        private static Thread s_prevThread;
        /// <summary>
        /// Each Run loop compares this against its own token, so replacing or nulling it retires a
        /// worker without aborting it. It is volatile so the worker sees the change.
        /// </summary>
        private static volatile object s_token;
        private static readonly Queue<FarJob> s_in = new Queue<FarJob>();
        private static readonly Queue<FarJob> s_out = new Queue<FarJob>();
        private static readonly object s_lock = new object();
        /// <summary>
        /// One Set releases one wait. Run also times out every 500 ms, so a missed signal only
        /// delays pickup.
        /// </summary>
        private static readonly AutoResetEvent s_wake = new AutoResetEvent(false);

        /// <summary>
        /// Does nothing while a worker is running. Otherwise it gives the retired worker up to one
        /// second, then starts a new thread bound to a fresh token.
        /// </summary>
        internal static void StartWorker()
        {
            if (s_thread != null)
            {
                return;
            }
            Thread prev = s_prevThread; s_prevThread = null;
            // A failed join is not fatal: the old thread's token no longer matches, so it hands
            // its result back to the pool instead of delivering it.
            if (prev != null && prev.IsAlive && !prev.Join(1000))
            {
                EasyBakeLog.Debug("[FarBuildings] the previous merge worker is still finishing a merge; it drops its result when done (its lists are its own)");
            }
            object token = new object();
            s_token = token;
            s_thread = new Thread(() => Run(token))
            {
                IsBackground = true,
                Priority = System.Threading.ThreadPriority.BelowNormal,
                Name = "EBM FarBuildings merge"
            };
            s_thread.Start();
        }

        internal static void StopWorker()
        {
            // Clearing the token comes first, and the wake lets a waiting worker notice at once
            // instead of after its 500 ms timeout.
            s_token = null;
            s_wake.Set();
            // the old worker may still be mid-merge: no overlap guard means a
            // fast re-enable would let the next queued target spawn a second
            // worker that half-owns s_thread (drained on the main thread) and
            // runs unpaused work. StartWorker joins this one if it's still alive.
            s_prevThread = s_thread;
            s_thread = null;
            // Pending and finished jobs from the retired worker are discarded here.
            lock (s_lock) { s_in.Clear(); s_out.Clear(); }
        }

        internal static void Queue(FarJob job)
        {
            // The Set comes after the lock is released, so the woken worker can take the lock
            // immediately.
            lock (s_lock) { s_in.Enqueue(job); }
            s_wake.Set();
        }

        /// <summary>
        /// Non-blocking. It returns false with a null job when nothing has finished.
        /// </summary>
        internal static bool TryTake(out FarJob job)
        {
            lock (s_lock)
            {
                if (s_out.Count > 0)
                {
                    job = s_out.Dequeue();
                    return true;
                }
            }
            job = null;
            return false;
        }

        /// <summary>
        /// Counts only jobs not yet picked up; the job currently being merged is not included.
        /// </summary>
        internal static int Waiting { get { lock (s_lock) { return s_in.Count; } } }

        /// <summary>
        /// Puts a job straight into the output queue without merging, so TryTake returns it
        /// alongside merged ones.
        /// </summary>
        internal static void Deliver(FarJob job) { lock (s_lock) { s_out.Enqueue(job); } }

        // per-thread pools: on the single worker these are that thread's buffers
        // (a merge on any other thread gets its own set)
        [ThreadStatic] private static List<FarVert> t_wVerts;
        [ThreadStatic] private static List<ushort> t_wIdx;
        [ThreadStatic] private static Dictionary<int, int> t_wRemap;
        [ThreadStatic] private static Dictionary<long, int> t_wCluster;
        /// <summary>
        /// Carries the current job's cluster size from Merge to Vert on the same thread.
        /// </summary>
        [ThreadStatic] private static float t_cluster;
        /// <summary>
        /// One recorder per thread, reset at the start of every job that tracks runs.
        /// </summary>
        [ThreadStatic] private static RunRecorder t_runs;
        /// <summary>
        /// Created on first use per thread, sized for one full chunk (and twice that for indices).
        /// </summary>
        private static List<FarVert> s_wVerts { get { return t_wVerts ?? (t_wVerts = new List<FarVert>(MaxChunkVerts)); } }
        private static List<ushort> s_wIdx { get { return t_wIdx ?? (t_wIdx = new List<ushort>(MaxChunkVerts * 2)); } }
        private static Dictionary<int, int> s_wRemap { get { return t_wRemap ?? (t_wRemap = new Dictionary<int, int>()); } }
        private static Dictionary<long, int> s_wCluster { get { return t_wCluster ?? (t_wCluster = new Dictionary<long, int>()); } }

        /// <summary>
        /// Worker loop. It exits when the token no longer matches, either at the loop check or
        /// after handing back an abandoned result.
        /// </summary>
        private static void Run(object token)
        {
            while (s_token == token)
            {
                FarJob job = null;
                lock (s_lock)
                {
                    // The token is rechecked inside the lock so no job is taken after StopWorker
                    // has retired this worker.
                    if (s_in.Count > 0 && s_token == token)
                    {
                        job = s_in.Dequeue();
                    }
                }

                if (job == null)
                {
                    s_wake.WaitOne(500);
                    continue;
                }

                long tick = Stopwatch.GetTimestamp();
                try
                {
                    // A failing merge still yields an empty chunk list, so the job reaches the
                    // output queue with no chunks.
                    job.Result = Merge(job);
                }
                catch (Exception ex)
                {
                    job.Result = new List<FarChunk>();
                    EasyBakeLog.Debug($"[FarBuildings] merge failed for target {job.TargetKey}: {ex.Message}");
                }

                if (job.CacheKey != null && job.Result != null && job.Result.Count > 0)
                {
                    // the Register return pass frees res.Pooled chunks every sweep
                    // while this chunk stays cached, so handing the live result onward as
                    // the pack's source occasionally returned rented, reassigned arrays
                    // (NRE/pool corruption). serialize-and-go is safe: a failed write just
                    // misses the next visit. also keeps the pack off the main thread
                    try
                    {
                        byte[] packed = FarMergedCache.Serialize(job);
                        if (packed != null)
                        {
                            FarCache.Write(FarCacheScope.World, "far-merged", job.CacheKey, packed);
                            // Interlocked because this static counter is updated outside s_lock.
                            System.Threading.Interlocked.Increment(ref FarMergedCache.Writes);
                        }
                    }
                    catch (Exception ex)
                    {
                        EasyBakeLog.Debug("[FarBuildings] merged cache save failed: " + ex.Message);
                    }
                }

                // Ticks covers both the merge and the cache write.
                job.Ticks = Stopwatch.GetTimestamp() - tick;
                lock (s_lock)
                {
                    // Checked under s_lock, so this decision and StopWorker's clearing of the
                    // queues are ordered against each other.
                    if (s_token == token)
                    {
                        s_out.Enqueue(job);
                    }
                    else
                    {
                        FarCapPool.ReturnRange(job.Result, 0); // delivery abandoned: return the rented chunks to the pool
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds every chunk for one job. It returns chunks in bucket order, with each bucket
        /// split into as many chunks as its welded vertex count needs.
        /// </summary>
        private static List<FarChunk> Merge(FarJob job)
        {
            List<FarChunk> chunks = new List<FarChunk>();
            bool pooled = job.Pooled;
            List<FarVert> verts = pooled ? s_wVerts : new List<FarVert>(8192);
            List<ushort> idx = pooled ? s_wIdx : new List<ushort>(16384);
            Dictionary<int, int> remap = pooled ? s_wRemap : new Dictionary<int, int>();
            // A null cluster turns off simplification, and Vert then only welds repeated indices
            // within one mesh.
            Dictionary<long, int> cluster = job.Simplify ? (pooled ? s_wCluster : new Dictionary<long, int>()) : null;
            // Stored thread-static so Vert can read it without another parameter.
            t_cluster = job.Cluster > 0f ? job.Cluster : ClusterSize;
            // Pooled lists can still hold the previous job's data from this thread.
            if (pooled)
            {
                verts.Clear();
                idx.Clear();
                remap.Clear();
                cluster?.Clear();
            }
            RunRecorder runs = job.TrackRuns ? (t_runs ?? (t_runs = new RunRecorder())).Reset() : null;
            // Interior returns null when its grid would be too large, and then no piece is
            // skipped.
            bool[] interior = job.Boxes != null && job.Boxes.Count >= MinPiecesForInterior ? Interior(job.Boxes) : null;
            if (interior != null)
            {
                int n = 0;
                foreach (bool it in interior)
                {
                    if (it)
                    {
                        n++;
                    }
                }
                job.InteriorPieces = n;
            }
            foreach (FarJob.Bucket bucket in job.Buckets)
            {
                // Each bucket starts clean, so a chunk never mixes material or snow buckets.
                verts.Clear(); idx.Clear();
                cluster?.Clear();
                foreach (FarJob.Item item in bucket.Items)
                {
                    FarPart part = item.Part;
                    // Items naming a missing or empty submesh contribute nothing.
                    if (item.Sub >= part.Sub.Length)
                    {
                        continue;
                    }
                    int[] indices = part.Sub[item.Sub];
                    if (indices.Length == 0)
                    {
                        continue;
                    }
                    // interior of a boxed-in building: see Interior()
                    if (interior != null && item.Piece >= 0 && item.Piece < interior.Length && interior[item.Piece])
                    {
                        // Skipped triangles are only counted, for reporting.
                        job.InteriorTris += indices.Length / 3;
                        continue;
                    }
                    Matrix4x4 m = item.M;
                    // a mesh's verts must not be shared with an earlier mesh's (shared path)
                    remap.Clear();
                    // Begin may pad idx so the item's run starts on an even index.
                    runs?.Begin(item.Run, idx);
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        // flush only on a triangle boundary so no triangle straddles
                        // two chunks. a triangle is <=3 new verts, so the counter
                        // can't step past the reserve mid-triangle
                        if (verts.Count + 3 > MaxChunkVerts)
                        {
                            // The order matters: Close records the run in the outgoing chunk
                            // before Flush copies the runs, and Reopen restarts the run at index 0
                            // of the new chunk.
                            runs?.Close(idx);
                            Flush(chunks, bucket, verts, idx, runs, pooled);
                            // Remap and cluster entries point into the flushed vertex list, so
                            // they must not survive into the next chunk.
                            remap.Clear();
                            cluster?.Clear();
                            runs?.Reopen();
                        }
                        int a = Vert(part, indices[i], m, item.Mirror, verts, remap, cluster);
                        int b = Vert(part, indices[i + 1], m, item.Mirror, verts, remap, cluster);
                        int c = Vert(part, indices[i + 2], m, item.Mirror, verts, remap, cluster);
                        // If two of the three corners fell into the same cluster cell (say a and c
                        // both map to vertex 17), the triangle has no area and is dropped.
                        if (a == b || b == c || a == c)
                        {
                            continue; // degenerate after welding
                        }
                        // The casts keep the exact values because vertex indices stay below
                        // MaxChunkVerts.
                        idx.Add((ushort)a); idx.Add((ushort)b); idx.Add((ushort)c);
                    }
                    runs?.Close(idx);
                    runs?.End();
                }
                // Final flush for the bucket. With no vertices or indices it only clears the
                // buffers.
                Flush(chunks, bucket, verts, idx, runs, pooled);
            }
            return chunks;
        }

        // a piece is interior if none of its outward directions is clear out of
        // the scene bounds, traced from its centre against its neighbours' boxes
        // on a grid hash. returns null when the grid would be too large.
        private static bool[] Interior(List<FarJob.PieceBox> boxes)
        {
            int n = boxes.Count;
            // Inverse rotations let Blocked move each ray into a box's local frame.
            Quaternion[] inv = new Quaternion[n];
            Vector3[] mins = new Vector3[n];
            Vector3[] maxs = new Vector3[n];
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            for (int i = 0; i < n; i++)
            {
                FarJob.PieceBox pc = boxes[i];
                inv[i] = Quaternion.Inverse(pc.R);
                // extent of a rotated box: sum of the rotated half-axes' absolute components
                Vector3 ex = pc.R * new Vector3(pc.H.x, 0f, 0f);
                Vector3 ey = pc.R * new Vector3(0f, pc.H.y, 0f);
                Vector3 ez = pc.R * new Vector3(0f, 0f, pc.H.z);
                // Example: half extents (2,1,1) rotated 90 degrees about Y give axes (0,0,-2),
                // (0,1,0) and (1,0,0), so the world extent is (1,1,2).
                Vector3 ext = new Vector3(
                    Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                    Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                    Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
                mins[i] = pc.C - ext;
                maxs[i] = pc.C + ext;
                lo = Vector3.Min(lo, mins[i]);
                hi = Vector3.Max(hi, maxs[i]);
            }
            // A one-unit margin keeps every box strictly inside the grid bounds.
            lo -= Vector3.one; hi += Vector3.one;
            // Example: a span of 10 units gives ceil(10/4) = 3 cells along that axis.
            int gx = Mathf.Max(1, Mathf.CeilToInt((hi.x - lo.x) / GridCell));
            int gy = Mathf.Max(1, Mathf.CeilToInt((hi.y - lo.y) / GridCell));
            int gz = Mathf.Max(1, Mathf.CeilToInt((hi.z - lo.z) / GridCell));
            // Grids above four million cells are not built; the caller then keeps every piece.
            if ((long)gx * gy * gz > 4000000L)
            {
                return null;
            }
            Dictionary<int, List<int>> cells = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                // Each box is registered in every cell its world-aligned bounds overlap.
                int minX = (int)((mins[i].x - lo.x) / GridCell), maxX = (int)((maxs[i].x - lo.x) / GridCell);
                int minY = (int)((mins[i].y - lo.y) / GridCell), maxY = (int)((maxs[i].y - lo.y) / GridCell);
                int minZ = (int)((mins[i].z - lo.z) / GridCell), maxZ = (int)((maxs[i].z - lo.z) / GridCell);
                for (int x = minX; x <= maxX; x++)
                {
                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int z = minZ; z <= maxZ; z++)
                        {
                            // Same flattening as in Blocked; the two key formulas must stay
                            // identical.
                            int key = (x * gy + y) * gz + z;
                            List<int> bucket;
                            if (!cells.TryGetValue(key, out bucket))
                            {
                                cells[key] = bucket = new List<int>(4);
                            }
                            bucket.Add(i);
                        }
                    }
                }
            }
            bool[] result = new bool[n];
            // Each ray gets a new stamp, so a box found in several cells is tested once per ray
            // without clearing this array.
            int[] tested = new int[n];
            int stamp = 0;
            for (int i = 0; i < n; i++)
            {
                bool interior = true;
                // A piece is interior only if all ten rays are blocked; the first clear ray ends
                // its test.
                foreach (Vector3 d in s_dirs)
                {
                    stamp++;
                    if (!Blocked(i, boxes[i].C, d, boxes, inv, cells, lo, hi, gy, gz, tested, stamp))
                    {
                        interior = false;
                        break;
                    }
                }
                result[i] = interior;
            }
            return result;
        }

        private static bool Blocked(int self, Vector3 o, Vector3 d, List<FarJob.PieceBox> boxes, Quaternion[] inv, Dictionary<int, List<int>> cells, Vector3 lo, Vector3 hi, int gy, int gz, int[] tested, int stamp)
        {
            // The ray length is the diagonal of the padded bounds, so any ray reaches the outside
            // within it.
            float length = (hi - lo).magnitude; // walks past the scene bounds can't hit anything
            for (float t = 0f; t <= length; t += RayStep)
            {
                Vector3 p = o + d * t;
                if (p.x < lo.x || p.y < lo.y || p.z < lo.z || p.x > hi.x || p.y > hi.y || p.z > hi.z)
                {
                    return false; // left the scene: nothing can block past here
                }
                int key = ((int)((p.x - lo.x) / GridCell) * gy + (int)((p.y - lo.y) / GridCell)) * gz + (int)((p.z - lo.z) / GridCell);
                List<int> bucket;
                if (!cells.TryGetValue(key, out bucket))
                {
                    continue;
                }
                foreach (int j in bucket)
                {
                    // The piece's own box, and boxes already tested on this ray, are skipped.
                    if (j == self || tested[j] == stamp)
                    {
                        continue;
                    }
                    tested[j] = stamp;
                    FarJob.PieceBox box = boxes[j];
                    // slab test in the box's own space
                    Vector3 origin = inv[j] * (o - box.C), dir = inv[j] * d;
                    float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                    bool miss = false;
                    for (int axis = 0; axis < 3 && !miss; axis++)
                    {
                        float oa = origin[axis], da = dir[axis], ha = box.H[axis];
                        // A ray parallel to this slab hits only if its origin already lies between
                        // the slab's two faces.
                        if (Mathf.Abs(da) < 1e-6f)
                        {
                            if (oa < -ha || oa > ha)
                            {
                                miss = true;
                            }
                        }
                        else
                        {
                            // Example: half size 2, origin -5 and direction 1 give entry 3 and
                            // exit 7 on this axis.
                            float ta = (-ha - oa) / da, tb = (ha - oa) / da;
                            if (ta > tb) { float sw = ta; ta = tb; tb = sw; }
                            if (ta > tmin) tmin = ta;
                            if (tb < tmax) tmax = tb;
                            if (tmin > tmax) miss = true;
                        }
                    }
                    // A negative tmin means the box contains the centre, so it doesn't block; hits
                    // beyond the ray length are ignored.
                    if (!miss && tmin > MinEnter && tmin <= length)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the chunk index for source vertex i. It reuses this mesh's earlier result
        /// through remap, or any vertex already in the same cluster cell in this chunk, and only
        /// otherwise adds a new vertex.
        /// </summary>
        private static int Vert(FarPart part, int i, Matrix4x4 m, bool mirror, List<FarVert> verts, Dictionary<int, int> remap, Dictionary<long, int> cluster)
        {
            int existing;
            if (remap.TryGetValue(i, out existing))
            {
                return existing;
            }
            Vector3 p = m.MultiplyPoint3x4(part.Pos[i]);
            Vector3 n = m.MultiplyVector(part.Nrm[i]);
            float nm = n.magnitude;
            // A zero-length transformed normal falls back to world up.
            if (nm > 1e-6f) { n /= nm; } else { n = Vector3.up; }
            int v;
            if (cluster != null)
            {
                // Vertices sharing a key keep the attributes of the first one added to that cell.
                long key = EbmMeshSimplify.ClusterKey(p, n, t_cluster > 0f ? t_cluster : ClusterSize);
                if (cluster.TryGetValue(key, out v))
                {
                    remap[i] = v; // same cell -> per-mesh remaps don't matter any more
                    return v;
                }
                v = Add(part, i, m, mirror, p, n, verts);
                cluster[key] = v;
            }
            else
            {
                v = Add(part, i, m, mirror, p, n, verts);
            }
            remap[i] = v;
            return v;
        }

        /// <summary>
        /// Builds one packed FarVert from the already transformed position and normal, plus the
        /// transformed tangent and raw UV, and returns its index.
        /// </summary>
        private static int Add(FarPart part, int i, Matrix4x4 m, bool mirror, Vector3 p, Vector3 n, List<FarVert> verts)
        {
            Vector4 t = part.Tan[i];
            Vector3 tv = m.MultiplyVector(new Vector3(t.x, t.y, t.z));
            float tm = tv.magnitude;
            // A zero-length tangent falls back to world right.
            tv = tm > 1e-6f ? tv / tm : Vector3.right;
            float sign = t.w < 0f ? -1f : 1f;
            if (mirror) { sign = -sign; } // mirrored pieces flip handedness
            FarVert v = new FarVert();
            v.P = p;
            v.N = Pack(n.x, n.y, n.z, 0f);
            v.T = Pack(tv.x, tv.y, tv.z, sign);
            Vector2 uv = part.Uv[i];
            // u goes in the low 16 bits and v in the high 16, each as a half float.
            v.UV = Half(uv.x) | (Half(uv.y) << 16);
            verts.Add(v);
            return verts.Count - 1;
        }

        /// <summary>
        /// Converts a float to half-float bits with plain integer operations.
        /// </summary>
        private static uint Half(float f)
        {
            FloatBits alias = new FloatBits();
            alias.F = f;
            uint bits = alias.U;
            uint sign = (bits >> 16) & 0x8000u;
            // The exponent is rebiased from 127 to 15. Example: 1.0f has exponent 127, giving 15
            // and mantissa 0, so the result is 0x3C00.
            int exp = (int)((bits >> 23) & 0xFF) - 127 + 15;
            uint mant = bits & 0x7FFFFFu;
            if (exp <= 0)
            {
                return sign; // denormal -> 0
            }
            if (exp >= 31)
            {
                return sign | 0x7BFFu; // inf/nan -> max (uvs are small)
            }
            uint h = sign | ((uint)exp << 10) | (mant >> 13);
            // Rounds half up on the highest dropped mantissa bit; a carry runs into the exponent
            // and gives the next power of two.
            if ((mant & 0x1000u) != 0) { h += 1; }
            return h;
        }

        /// <summary>
        /// Overlays a float and a uint at the same offset to read the raw bits without unsafe code.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct FloatBits
        {
            [System.Runtime.InteropServices.FieldOffset(0)] public float F;
            [System.Runtime.InteropServices.FieldOffset(0)] public uint U;
        }

        /// <summary>
        /// Packs four components in the range -1..1 as signed bytes, x in the lowest byte and w in
        /// the highest.
        /// </summary>
        private static uint Pack(float x, float y, float z, float w)
        {
            int q = Mathf.RoundToInt(x * 127f), r = Mathf.RoundToInt(y * 127f), s = Mathf.RoundToInt(z * 127f), t = Mathf.RoundToInt(w * 127f);
            // Clamping to ±127 keeps -1 and 1 symmetric. Example: 1 becomes 0x7F and -1 becomes
            // 0x81, the sbyte-to-byte cast keeping the two's-complement bits.
            return (uint)(byte)(sbyte)Mathf.Clamp(q, -127, 127)
                | ((uint)(byte)(sbyte)Mathf.Clamp(r, -127, 127) << 8)
                | ((uint)(byte)(sbyte)Mathf.Clamp(s, -127, 127) << 16)
                | ((uint)(byte)(sbyte)Mathf.Clamp(t, -127, 127) << 24);
        }

        // turns the gathered verts/indices into a chunk (if any) and resets the
        // buffers and the recorded runs for the next one
        private static void Flush(List<FarChunk> chunks, FarJob.Bucket b, List<FarVert> verts, List<ushort> idx, RunRecorder runs = null, bool pooled = false)
        {
            // If either list is empty, no chunk is made, but the buffers are still cleared below.
            if (verts.Count > 0 && idx.Count > 0)
            {
                // Bounds are computed from the welded world positions of this chunk only.
                Vector3 min = verts[0].P, max = verts[0].P;
                for (int i = 1; i < verts.Count; i++)
                {
                    min = Vector3.Min(min, verts[i].P);
                    max = Vector3.Max(max, verts[i].P);
                }
                Bounds bounds = new Bounds();
                bounds.SetMinMax(min, max);
                FarChunk chunk;
                if (pooled)
                {
                    FarVert[] pv = FarCapPool.Verts.Rent(verts.Count);
                    verts.CopyTo(pv);
                    ushort[] pi = FarCapPool.Idx.Rent(idx.Count);
                    idx.CopyTo(pi);
                    chunk = new FarChunk { MatIdx = b.MatIdx, Snow = b.Snow, Verts = pv, VertCount = verts.Count, Idx = pi, IdxCount = idx.Count, Bounds = bounds, Pooled = true };
                }
                else
                {
                    FarVert[] av = verts.ToArray();
                    ushort[] ai = idx.ToArray();
                    chunk = new FarChunk { MatIdx = b.MatIdx, Snow = b.Snow, Verts = av, VertCount = av.Length, Idx = ai, IdxCount = ai.Length, Bounds = bounds };
                }
                if (runs != null)
                {
                    // The run lists are copied to arrays because the recorder is cleared just
                    // below for the next chunk.
                    chunk.SegRun = runs.Run.ToArray();
                    chunk.SegStart = runs.Start.ToArray();
                    chunk.SegCount = runs.Count.ToArray();
                }
                chunks.Add(chunk);
            }
            if (runs != null)
            {
                runs.Run.Clear(); runs.Start.Clear(); runs.Count.Clear();
            }
            verts.Clear();
            idx.Clear();
        }

        /// <summary>
        /// Records, for each chunk, which index ranges each item's run id produced, kept as the
        /// parallel lists Run, Start and Count.
        /// </summary>
        private sealed class RunRecorder
        {
            /// <summary>
            /// -1 means no active run; Begin with a negative run turns recording off for that item.
            /// </summary>
            private int m_run = -1;
            private int m_start;
            public readonly List<int> Run = new List<int>();
            public readonly List<int> Start = new List<int>();
            public readonly List<int> Count = new List<int>();

            public void Begin(int run, List<ushort> idx)
            {
                m_run = run;
                if (run < 0)
                {
                    return;
                }
                if ((idx.Count & 1) != 0)
                {
                    Pad(idx); // runs live in U32 topology slots: even boundaries only
                }
                m_start = idx.Count;
            }

            public void Close(List<ushort> idx)
            {
                if (m_run < 0)
                {
                    return;
                }
                // The count is zero when every triangle of the item was degenerate, and then
                // nothing is recorded.
                int count = idx.Count - m_start;
                if (count <= 0)
                {
                    return;
                }
                // Index counts are multiples of three, so an odd count such as 9 becomes 12 with
                // one padded triangle.
                if ((count & 1) != 0)
                {
                    Pad(idx);
                    count += 3; // degenerate pad joins the run
                }
                Run.Add(m_run);
                Start.Add(m_start);
                Count.Add(count);
            }

            /// <summary>
            /// After a flush the new chunk's index list is empty, so the open run resumes at index
            /// 0.
            /// </summary>
            public void Reopen()
            {
                m_start = 0;
            }

            public RunRecorder Reset()
            {
                m_run = -1;
                m_start = 0;
                Run.Clear(); Start.Clear(); Count.Clear();
                return this;
            }

            public void End()
            {
                m_run = -1;
            }

            private static void Pad(List<ushort> idx)
            {
                // The pad is a degenerate triangle on vertex 0, which draws nothing.
                idx.Add(0); idx.Add(0); idx.Add(0);
            }
        }

        // 10 directions per piece: the six axes and the four horizontal diagonals
        private static readonly Vector3[] s_dirs = new Vector3[]
        {
            new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f),
            new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f),
            new Vector3(0.70710677f, 0f, 0.70710677f), new Vector3(-0.70710677f, 0f, 0.70710677f),
            new Vector3(0.70710677f, 0f, -0.70710677f), new Vector3(-0.70710677f, 0f, -0.70710677f),
        };
    }
}
