/*
 * Keeps far tree instances in one GPU structured buffer of 32-byte entries, with a CPU mirror of
 * every entry, grouped into cells keyed by owner and key. SetCell copies a cell's entries and
 * reserves a pending range. Upload, called repeatedly, spends a time budget first writing dead
 * entries over freed ranges and then copying pending data in 4096-entry chunks, FIFO across cells.
 * Only when a cell's last chunk is in does its pending range become live, its old range get
 * retired and the per-kind totals change. Freed ranges rejoin the free list only after their dead
 * fill, and the buffer grows by being rebuilt from the mirror.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// One entry of the far instance pool. 32 bytes.
    /// </summary>
    public struct ImpostorInstance
    {
        /// <summary>
        /// World position of the instance. An entry whose Kind is below zero is inert: SetCell's
        /// kind lookup and the kind counting both skip it.
        /// </summary>
        public Vector3 Position;
        public float Scale;
        public float Yaw;
        public int Kind;
        public float TiltX;
        public float TiltZ;

        /// <summary>
        /// Three position floats plus five four-byte fields give 12 + 5 × 4 = 32 bytes, the element
        /// stride every pool buffer is created with.
        /// </summary>
        public const int Stride = 32;

        public ImpostorInstance(Vector3 position, float scale, float yaw, int kind, float tiltX = 0f, float tiltZ = 0f)
        {
            Position = position;
            Scale = scale;
            Yaw = yaw;
            Kind = kind;
            TiltX = tiltX;
            TiltZ = tiltZ;
        }
    }

    /// <summary>
    /// The instance pool: one structured buffer whose free ranges hold the cells' instances. It grows
    /// when no free range is large enough.
    /// </summary>
    internal static class ImpostorPool
    {
        /// <summary>
        /// Created by the first allocation and replaced by Grow; ImpostorDraw.PoolResized is called
        /// after each new buffer is made.
        /// </summary>
        internal static GraphicsBuffer Buffer;
        internal static int Capacity;
        /// <summary>
        /// One past the highest entry handed out by Alloc. Release lowers it again when a free
        /// range reaches the end of the pool.
        /// </summary>
        internal static int HighWater;
        /// <summary>Bumps whenever the pool is cleared.</summary>
        internal static int Generation;
        // The CPU mirror of every entry written, so a grown buffer is filled from it at once.
        private static ImpostorInstance[] s_mirror = new ImpostorInstance[0];

        /// <summary>
        /// A span of pool entries from Start up to Start + Count.
        /// </summary>
        private sealed class Range
        {
            public int Start;
            public int Count;
        }

        /// <summary>
        /// A cell holds at most one live and one pending range. Data keeps its copied entries only
        /// until the pending upload finishes, and Uploaded counts how many of them are already
        /// written.
        /// </summary>
        private sealed class Cell
        {
            public string Owner;
            public long Key;
            public Bounds Bounds;
            public Range Live;          // what the shaders draw
            public Range Pending;       // being filled; switches to Live when complete
            public ImpostorInstance[] Data;
            public int Uploaded;
            // Kind -> instances, counted when the upload completes.
            public int[] KindCounts;
        }

        /// <summary>
        /// Keyed by (owner, key), with a null owner stored as "?".
        /// </summary>
        private static readonly Dictionary<ValueTuple<string, long>, Cell> s_cells = new Dictionary<ValueTuple<string, long>, Cell>();
        /// <summary>
        /// Free spans for first-fit allocation, kept sorted by Start and merged by Release.
        /// </summary>
        private static readonly List<Range> s_free = new List<Range>();
        private static readonly List<Cell> s_uploads = new List<Cell>(); // FIFO
        /// <summary>
        /// Freed ranges not yet overwritten with dead entries; they cannot be allocated until
        /// Upload finishes them.
        /// </summary>
        private static readonly List<DeadFill> s_dead = new List<DeadFill>();
        /// <summary>
        /// Live instances per kind, summed over all cells; CountsChanged is set whenever these
        /// totals move.
        /// </summary>
        internal static int[] KindCounts = new int[0];
        internal static bool CountsChanged;

        private sealed class DeadFill
        {
            public Range Range;
            public int Done; // entries already uploaded as dead
        }

        private static readonly Stopwatch s_sw = new Stopwatch();
        /// <summary>
        /// Totals summed across every Upload call; Clear does not reset them.
        /// </summary>
        internal static double SpentMs;
        internal static long Uploaded;

        /// <summary>
        /// Entries written per SetData call. The budget is checked only between chunks, so one call
        /// can overrun it by up to a chunk.
        /// </summary>
        private const int Chunk = 4096;

        // ---------------------------------------------------------------- public surface

        /// <summary>
        /// Adds (or replaces) a cell. The replaced range is retired and becomes free space once its
        /// dead fill has been uploaded.
        /// </summary>
        internal static object SetCell(string owner, long key, Bounds bounds, ImpostorInstance[] data, int count)
        {
            // A count larger than data is cut to data's length, and null data gives zero, which
            // retires the cell just below.
            owner = owner ?? "?";
            count = Math.Max(0, Math.Min(count, data != null ? data.Length : 0));
            if (!s_cells.TryGetValue(ValueTuple.Create(owner, key), out Cell c))
                s_cells[ValueTuple.Create(owner, key)] = c = new Cell { Owner = owner, Key = key };
            c.Bounds = bounds;
            // A newer version replaces an unfinished one: its queued upload is dropped and its
            // range freed, while the current Live range stays until the new upload completes.
            if (c.Pending != null) { s_uploads.Remove(c); Free(c.Pending); c.Pending = null; }
            // An empty cell frees its live range but stays in the dictionary; only ClearCell
            // removes it.
            if (count == 0) { Retire(c); return c; }

            // Lower each kind's needed distance to its nearest instance from the camera.
            ImpostorInstance[] stored = new ImpostorInstance[count];
            Array.Copy(data, stored, count);
            Camera mainCam = Camera.main;
            // With no main camera, distances are measured from the world origin.
            Vector3 eye = mainCam != null ? mainCam.transform.position : Vector3.zero;
            for (int i = 0; i < count; ++i)
            {
                int k = stored[i].Kind;
                if (k < 0)
                    continue;
                var kind = ImpostorKinds.Get(k);
                if (kind == null)
                {
                    // An unknown kind is marked inert here, so it is treated like a dead entry
                    // from now on.
                    stored[i].Kind = -1; // inert
                    continue;
                }
                float dist = (stored[i].Position - eye).magnitude;
                // Only ever lowered. For example, a NeedDistance of 900 with a tree at 640 m
                // becomes 640, and a later tree at 800 m leaves it at 640.
                if (dist < kind.NeedDistance)
                    kind.NeedDistance = dist;
            }

            c.Data = stored;
            c.Uploaded = 0;
            // The range is reserved now, but Upload fills it chunk by chunk. Until then the cell's
            // Live range, if any, stays in use.
            c.Pending = Alloc(count);
            s_uploads.Add(c);
            return c;
        }

        internal static void ClearCell(string owner, long key)
        {
            // A key that is not present does nothing. Otherwise both ranges are freed and the cell
            // is forgotten.
            if (!s_cells.TryGetValue(ValueTuple.Create(owner ?? "?", key), out Cell c))
                return;
            if (c.Pending != null)
            {
                s_uploads.Remove(c);
                Free(c.Pending);
                c.Pending = null;
            }
            Retire(c);
            s_cells.Remove(ValueTuple.Create(owner ?? "?", key));
        }

        internal static void ClearOwner(string owner)
        {
            // Keys are gathered first because ClearCell removes entries from s_cells, which must
            // not change while it is being enumerated.
            var doomed = new List<ValueTuple<string, long>>();
            foreach (var kv in s_cells)
                if (kv.Key.Item1 == (owner ?? "?"))
                    doomed.Add(kv.Key);
            foreach (var k in doomed)
                ClearCell(k.Item1, k.Item2);
        }

        private static void Retire(Cell c)
        {
            // The live range goes to the dead fill and its instances leave the kind totals.
            // SubCounts nulls the cell's counts, so a second retire subtracts nothing.
            if (c.Live != null)
            {
                Free(c.Live);
                SubCounts(c);
                c.Live = null;
            }
        }

        // ---------------------------------------------------------------- ranges + buffer

        private static void Free(Range r)
        {
            // A freed range is filled with dead entries before it is released for reuse.
            s_dead.Add(new DeadFill { Range = r });
        }

        /// <summary>
        /// First fit cuts the request from the front of the first free range big enough. For
        /// example, taking 300 from a range at 1000 holding 500 returns 1000..1299 and leaves a
        /// range at 1300 holding 200.
        /// </summary>
        private static Range Alloc(int count)
        {
            EnsureBuffer(count);
            for (int i = 0; i < s_free.Count; ++i)
            {
                Range f = s_free[i];
                if (f.Count < count)
                    continue;
                var take = new Range { Start = f.Start, Count = count };
                f.Start += count;
                f.Count -= count;
                if (f.Count == 0)
                    s_free.RemoveAt(i);
                HighWater = Math.Max(HighWater, take.Start + take.Count);
                return take;
            }
            // Growth at least doubles the pool. From 65536 with a request of 100000 it goes to
            // max(131072, 165536) = 165536. The freed new tail alone holds at least count entries,
            // so the retry finds a fit.
            Grow(Math.Max(Capacity * 2, Capacity + count));
            return Alloc(count);
        }

        private static void Release(Range r)
        {
            // Empty ranges are ignored. This is where freed ranges actually become allocatable
            // again, after their dead fill.
            if (r.Count <= 0)
                return;
            s_free.Add(new Range { Start = r.Start, Count = r.Count });
            // Keep the free list sorted and coalesced so a full pool does not fragment away.
            s_free.Sort((a, b) => a.Start.CompareTo(b.Start));
            // Walking from the end keeps indices valid while merged neighbours are removed. For
            // example, 0..99 and 100..149 become 0..149.
            for (int i = s_free.Count - 2; i >= 0; --i)
            {
                if (s_free[i].Start + s_free[i].Count == s_free[i + 1].Start)
                {
                    s_free[i].Count += s_free[i + 1].Count;
                    s_free.RemoveAt(i + 1);
                }
            }
            // A free range reaching the end of the pool lowers the high water mark.
            var last = s_free[s_free.Count - 1];
            // The list cannot be empty here, since a range was just added. For example, with
            // capacity 131072 and a last free range starting at 90000 that runs to the end,
            // HighWater drops to 90000 if it was higher.
            if (last.Start + last.Count >= Capacity)
                HighWater = Math.Min(HighWater, last.Start);
        }

        private static void EnsureBuffer(int need)
        {
            if (Buffer != null)
                return;
            // Runs once per buffer lifetime: the first Alloc after start or Clear creates at least
            // 65536 entries, all written dead, with the whole buffer free.
            Capacity = Math.Max(65536, need);
            Buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Capacity, ImpostorInstance.Stride)
            {
                name = "GalreLio_FarInstances",
            };
            DeadNow(0, Capacity);
            s_free.Clear();
            s_free.Add(new Range { Start = 0, Count = Capacity });
            HighWater = 0;
            // Let the draw side bind the new buffer.
            ImpostorDraw.PoolResized();
        }

        private static void Grow(int cap)
        {
            int old = Capacity;
            // The mirror is extended with dead entries and uploaded whole into a new buffer before
            // the old one is released. The new tail then joins the free list and may merge with a
            // free range that ended at the old capacity.
            var fresh = new ImpostorInstance[cap];
            Array.Copy(s_mirror, fresh, old);
            for (int i = old; i < cap; ++i)
            {
                fresh[i] = default;
                fresh[i].Kind = -1;
            }
            s_mirror = fresh;
            var next = new GraphicsBuffer(GraphicsBuffer.Target.Structured, cap, ImpostorInstance.Stride)
            {
                name = "GalreLio_FarInstances",
            };
            next.SetData(s_mirror, 0, 0, cap);
            Buffer.Release();
            Buffer = next;
            Capacity = cap;
            Release(new Range { Start = old, Count = cap - old });
            EasyBakeLog.Debug("[FarImpostors] " + string.Format("instance pool grew to {0} ({1} MB)", cap, cap * ImpostorInstance.Stride / (1024 * 1024)));
            ImpostorDraw.PoolResized();
        }

        private static void DeadNow(int start, int count)
        {
            // Writes dead entries straight to both the buffer and the mirror, growing the mirror
            // if the span runs past its end.
            if (s_mirror.Length < start + count)
                Array.Resize(ref s_mirror, start + count);
            for (int i = start; i < start + count; ++i)
            {
                s_mirror[i] = default;
                s_mirror[i].Kind = -1;
            }
            Buffer.SetData(s_mirror, start, start, count);
        }

        /// <summary>Spends up to the configured budget uploading pending ranges, FIFO across cells.</summary>
        internal static void Upload()
        {
            // Nothing can be queued before the first allocation, and Clear empties every queue.
            if (Buffer == null)
                return;
            s_sw.Restart();
            double budget = ImpostorEngine.UploadBudgetMs;
            // Dead fills go first, so freed space is released before pending cells are copied. A
            // large dead backlog can hold uploads back for several calls.
            while (s_dead.Count > 0 && s_sw.Elapsed.TotalMilliseconds < budget)
            {
                DeadFill f = s_dead[0];
                if (s_deadChunk == null)
                {
                    s_deadChunk = new ImpostorInstance[Chunk];
                    for (int k = 0; k < Chunk; ++k)
                        s_deadChunk[k].Kind = -1;
                }
                int put = Math.Min(Chunk, f.Range.Count - f.Done);
                if (put > 0)
                {
                    Buffer.SetData(s_deadChunk, 0, f.Range.Start + f.Done, put);
                    Array.Copy(s_deadChunk, 0, s_mirror, f.Range.Start + f.Done, put);
                }
                f.Done += put;
                if (f.Done >= f.Range.Count)
                {
                    s_dead.RemoveAt(0);
                    Release(f.Range);
                }
            }
            // Cells complete strictly in queue order; only the head cell advances, one chunk per
            // loop step.
            while (s_uploads.Count > 0 && s_sw.Elapsed.TotalMilliseconds < budget)
            {
                Cell c = s_uploads[0];
                int put = Math.Min(Chunk, c.Data.Length - c.Uploaded);
                Buffer.SetData(c.Data, c.Uploaded, c.Pending.Start + c.Uploaded, put);
                Array.Copy(c.Data, c.Uploaded, s_mirror, c.Pending.Start + c.Uploaded, put);
                c.Uploaded += put;
                Uploaded += put;
                if (c.Uploaded >= c.Data.Length)
                {
                    s_uploads.RemoveAt(0);
                    // The old live range is retired only at this point, so the cell keeps its
                    // previous instances until the new ones are fully written.
                    Retire(c); // the previous version of this cell
                    c.Live = c.Pending;
                    c.Pending = null;
                    c.KindCounts = CountKinds(c.Data);
                    AddCounts(c);
                    // The copy is no longer needed once the range is live; a later SetCell makes a
                    // fresh one.
                    c.Data = null;
                    ImpostorEngine.RaiseInstancesChanged();
                }
            }
            SpentMs += s_sw.Elapsed.TotalMilliseconds;
        }

        private static int[] CountKinds(ImpostorInstance[] data)
        {
            // Always at least one slot. Kinds at or above ImpostorKinds.Count at this moment are
            // not counted.
            var counts = new int[Math.Max(1, ImpostorKinds.Count)];
            foreach (var e in data)
                if (e.Kind >= 0 && e.Kind < counts.Length)
                    counts[e.Kind]++;
            return counts;
        }

        private static void AddCounts(Cell c)
        {
            if (c.KindCounts == null)
                return;
            if (KindCounts.Length < c.KindCounts.Length)
                Array.Resize(ref KindCounts, c.KindCounts.Length);
            for (int i = 0; i < c.KindCounts.Length; ++i)
                KindCounts[i] += c.KindCounts[i];
            CountsChanged = true;
        }

        private static void SubCounts(Cell c)
        {
            if (c.KindCounts == null)
                return;
            for (int i = 0; i < c.KindCounts.Length && i < KindCounts.Length; ++i)
                KindCounts[i] -= c.KindCounts[i];
            c.KindCounts = null;
            CountsChanged = true;
        }

        internal static int LiveInstances
        {
            get
            {
                // Sums range sizes, so inert entries inside a live range are included.
                int n = 0;
                foreach (var c in s_cells.Values)
                    if (c.Live != null)
                        n += c.Live.Count;
                return n;
            }
        }

        internal static void Clear()
        {
            // Everything is dropped at once without dead fills, because the buffer itself is
            // released. The next Alloc creates a new one, and Generation goes up by one.
            s_cells.Clear();
            s_free.Clear();
            s_uploads.Clear();
            s_dead.Clear();
            Buffer?.Release();
            Buffer = null;
            Capacity = 0;
            HighWater = 0;
            KindCounts = new int[0];
            CountsChanged = true;
            s_mirror = new ImpostorInstance[0];
            Generation++;
        }

        internal static string StatusText()
        {
            return string.Format("instances {0} in {1} cell(s), pool {2} (high water {3}), uploads pending {4}",
                LiveInstances, s_cells.Count, Capacity, HighWater, s_uploads.Count);
        }

        // A reusable chunk of dead entries for the dead fills.
        private static ImpostorInstance[] s_deadChunk;
    }
}
