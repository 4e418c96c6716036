/*
 * Counts the far merge's cap hysteresis events and runs two array pools that merged chunks rent
 * their vertex and index arrays from: vertices at 24 bytes per element and indices at 2. Tick is
 * called repeatedly. At most once every 30 s it logs the counters when debug logging is on, then
 * zeroes them. When both hysteresis and pooling are off, it zeroes them without logging.
 * ReturnChunk and ReturnRange hand a pooled chunk's arrays back and clear its references, so the
 * same chunk cannot return them a second time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    // The far merge's cap hysteresis counters and the pools its vertex and index arrays are rented from.
    internal static class FarCapPool
    {
        internal const float AdmitShare = 0.9f;
        internal const float HardShare = 1.1f;
        internal const float QuietSeconds = 20f;
        internal const float WindowSeconds = 10f;
        internal const int MaxEvictionsPerWindow = 16;
        /// <summary>
        /// Each pool takes no more returns once its idle arrays would pass 64 MB. For example, one
        /// returned vertex array of 1,048,576 elements is 24 MB.
        /// </summary>
        private const long PoolIdleMB = 64L;

        internal static int Evictions, Deferred, Readmits, ReadmitBlockedQuiet, ReadmitBlockedBand;
        internal static int GoReused, GoNew;
        /// <summary>
        /// Raw Stopwatch ticks; Tick converts them with 1000 / Stopwatch.Frequency to get
        /// milliseconds.
        /// </summary>
        internal static long s_workerTicks;

        private static float s_nextLog;
        private static int s_gc0;

        internal static bool HysteresisOn =>
            BelriNiaPlugin.FarCapHysteresis != null && BelriNiaPlugin.FarCapHysteresis.Value;

        internal static bool PooledOn =>
            BelriNiaPlugin.FarMergePooled != null && BelriNiaPlugin.FarMergePooled.Value;

        internal static readonly ArrPool<FarVert> Verts = new ArrPool<FarVert>(24);
        internal static readonly ArrPool<ushort> Idx = new ArrPool<ushort>(2);

        internal static void Tick()
        {
            if (Time.unscaledTime < s_nextLog) return;
            s_nextLog = Time.unscaledTime + 30f;
            int gc = GC.CollectionCount(0);
            // On the first Tick s_gc0 is still 0, so it reports 0 instead of every generation-0
            // collection since startup. After that, the value is the collections since the
            // previous Tick.
            int gcs = s_gc0 > 0 ? gc - s_gc0 : 0;
            s_gc0 = gc;
            // With both features off, the counters are still zeroed, so nothing piles up until one
            // is switched on.
            if (!HysteresisOn && !PooledOn)
            {
                Reset();
                return;
            }
            if (EasyBakeLog.DebugOn())
            {
                double msPerTick = 1000.0 / Stopwatch.Frequency;
                EasyBakeLog.Debug(
                    string.Format("{0} cap / pool 30 s: hysteresis {1}: {2} eviction(s), {3} deferred by the {4} per {5:0} s budget, {6} re-admit(s), blocked {7} by the {8:0} s quiet time and {9} by the {10:0} % band; ",
                        "[FarBuildings]", HysteresisOn ? "on" : "off", Evictions, Deferred, MaxEvictionsPerWindow, WindowSeconds,
                        Readmits, ReadmitBlockedQuiet, QuietSeconds, ReadmitBlockedBand, 90f) +
                    string.Format("pooled {0}: arrays rented {1}, newly allocated {2:0.0} MB, returned {3}, dropped (pool full) {4}, idle {5:0.0} MB; ",
                        PooledOn ? "on" : "off", Verts.Rented + Idx.Rented, (Verts.NewBytes + Idx.NewBytes) / 1048576.0,
                        Verts.Returned + Idx.Returned, Verts.Dropped + Idx.Dropped, (Verts.IdleBytes + Idx.IdleBytes) / 1048576.0) +
                    string.Format("chunk objects reused {0}, new {1}; merge worker {2:0} ms; full GCs {3}",
                        GoReused, GoNew, s_workerTicks * msPerTick, gcs));
            }
            Reset();
        }

        private static void Reset()
        {
            // IdleBytes is pool state rather than a per-window counter, so ResetCounts leaves it
            // alone.
            Evictions = Deferred = Readmits = ReadmitBlockedQuiet = ReadmitBlockedBand = GoReused = GoNew = 0;
            s_workerTicks = 0;
            Verts.ResetCounts();
            Idx.ResetCounts();
        }

        internal static void ReturnChunk(FarChunk c)
        {
            // Only chunks whose arrays came from the pools are returned. Chunks built with their
            // own arrays have Pooled false and are skipped.
            if (c == null || !c.Pooled) return;
            Verts.Return(c.Verts);
            Idx.Return(c.Idx);
            // Dropping the references matters because a returned array can be rented again by
            // another chunk at any time.
            c.Verts = null;
            c.Idx = null;
            c.Pooled = false;
        }

        internal static void ReturnRange(List<FarChunk> list, int from)
        {
            if (list == null) return;
            // Returns every chunk from index from to the end of the list; from must not be
            // negative.
            for (int i = from; i < list.Count; i++) ReturnChunk(list[i]);
        }

        // Power-of-two arrays from 1024 elements up, one bucket per size, capped by the idle bytes it holds.
        internal sealed class ArrPool<T>
        {
            private readonly int _elem;
            internal long IdleBytes;
            internal long NewBytes;
            internal int Rented;
            internal int Returned;
            internal int Dropped;
            /// <summary>
            /// Indexed by the power-of-two exponent; Bucket only yields 10 to 30.
            /// </summary>
            private readonly List<T[]>[] _buckets = new List<T[]>[32];
            private readonly object _lock = new object();

            internal ArrPool(int elemBytes)
            {
                _elem = elemBytes;
                for (int i = 0; i < _buckets.Length; i++) _buckets[i] = new List<T[]>();
            }

            private static int Bucket(int n)
            {
                // For example, n = 1000 gives 10 (1024 elements), n = 1025 gives 11 (2048), and n
                // = 0 gives 10. Stopping at 30 keeps 1 << b inside the int range.
                int b = 10;
                while ((1 << b) < n && b < 30) b++;
                return b;
            }

            internal T[] Rent(int n)
            {
                int b = Bucket(n);
                lock (_lock)
                {
                    Rented++;
                    List<T[]> list = _buckets[b];
                    if (list.Count > 0)
                    {
                        // Takes the most recently returned array of the bucket.
                        T[] arr = list[list.Count - 1];
                        list.RemoveAt(list.Count - 1);
                        IdleBytes -= (long)arr.Length * _elem;
                        return arr;
                    }
                    // The tally is kept inside the lock, while the allocation happens after the
                    // lock is released.
                    NewBytes += (1L << b) * _elem;
                }
                // The array is at least n long, so callers must keep their own element counts.
                return new T[1 << b];
            }

            internal void Return(T[] arr)
            {
                // Only power-of-two lengths of at least 1024 are kept, so each array lands in the
                // bucket that matches its length exactly. Any other array is ignored and not
                // counted.
                if (arr == null || arr.Length < 1024 || (arr.Length & (arr.Length - 1)) != 0) return;
                long bytes = (long)arr.Length * _elem;
                lock (_lock)
                {
                    // An array that would push the idle total over the cap is left to the garbage
                    // collector.
                    if (IdleBytes + bytes > PoolIdleMB * 1024L * 1024L)
                    {
                        Dropped++;
                        return;
                    }
                    _buckets[Bucket(arr.Length)].Add(arr);
                    IdleBytes += bytes;
                    Returned++;
                }
            }

            internal void ResetCounts()
            {
                lock (_lock)
                {
                    NewBytes = 0;
                    Rented = Returned = Dropped = 0;
                }
            }

            /// <summary>
            /// Empties the idle buckets only; arrays that are currently rented are unaffected.
            /// </summary>
            internal void Clear()
            {
                lock (_lock)
                {
                    foreach (List<T[]> list in _buckets) list.Clear();
                    IdleBytes = 0;
                }
            }
        }
    }
}
