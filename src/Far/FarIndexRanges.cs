using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
    // Hides removed far pieces by zeroing their index ranges in the merged chunks' index buffers,
    // instead of merging and uploading the whole far target again.
    internal static class FarIndexRanges
    {
        // The run table one far target was built with: every run's key and owning zone, the segments it
        // has in the chunks, and which runs are already hidden.
        internal sealed class Table
        {
            // The source and position of each run, in the same order; null when the job did not record them.
            public int[] Prefabs;
            public Vector3[] Pos;

            public long[] Keys;
            public Vector2s[] Zones;
            public bool[] Hidden;
            // Per run: the first segment; per segment: the next one of the same run, its chunk and its index range.
            public int[] Head;
            public int[] SegNext;
            public int[] SegChunk;
            public int[] SegStart;
            public int[] SegCount;
            // The chunks' meshes, by chunk index.
            public Mesh[] Meshes;
            public int HiddenCount;
        }

        /// <summary>
        /// On also needs the config entry, while Usable ignores it. Both turn false for the rest of
        /// the session once Latch has run.
        /// </summary>
        internal static bool On =>
            BelriNiaPlugin.FarIndexRanges != null && BelriNiaPlugin.FarIndexRanges.Value &&
            !s_latched && SystemInfo.supportsAsyncGPUReadback;

        internal static bool Usable => !s_latched && SystemInfo.supportsAsyncGPUReadback;

        /// <summary>Builds the run table from a job that tracked its runs, or returns null.</summary>
        internal static Table Build(FarJob job, Mesh[] meshes)
        {
            // Returns null for a job that did not track runs, so that target has no table.
            if (!job.TrackRuns || job.RunKeys == null) return null;
            int runs = job.RunKeys.Count, segs = 0;
            // Segments are counted first, so the segment arrays are allocated once at their exact
            // size.
            foreach (FarChunk c in job.Result)
                if (c.SegRun != null) segs += c.SegRun.Length;
            var t = new Table
            {
                Keys = job.RunKeys.ToArray(),
                Zones = job.RunZones.ToArray(),
                Hidden = new bool[runs],
                Head = new int[runs],
                SegNext = new int[segs],
                SegChunk = new int[segs],
                SegStart = new int[segs],
                SegCount = new int[segs],
                Meshes = meshes
            };
            // -1 ends a run's segment list. A run with no segments keeps -1 and is hidden with no
            // writes.
            for (int r = 0; r < runs; r++) t.Head[r] = -1;
            // Prefabs and Pos are kept only when they have exactly one entry per run.
            if (job.RunPrefabs != null && job.RunPos != null && job.RunPrefabs.Count == runs && job.RunPos.Count == runs)
            {
                t.Prefabs = job.RunPrefabs.ToArray();
                t.Pos = job.RunPos.ToArray();
            }
            int s = 0;
            for (int ci = 0; ci < job.Result.Count; ci++)
            {
                FarChunk c = job.Result[ci];
                if (c.SegRun == null) continue;
                for (int j = 0; j < c.SegRun.Length; j++, s++)
                {
                    int r = c.SegRun[j];
                    t.SegChunk[s] = ci;
                    t.SegStart[s] = c.SegStart[j];
                    t.SegCount[s] = c.SegCount[j];
                    // Each segment is pushed onto the front of its run's list, so a run's segments
                    // are walked from the last chunk back to the first.
                    t.SegNext[s] = t.Head[r];
                    t.Head[r] = s;
                }
            }
            return t;
        }

        private static readonly Dictionary<long, int> s_newCount = new Dictionary<long, int>();
        /// <summary>
        /// Removed is shared: OnlyRemovals and ListZone fill it and HideListed reads it, so those
        /// calls must not overlap.
        /// </summary>
        internal static readonly List<int> Removed = new List<int>();

        /// <summary>
        /// Records which runs are no longer present, in run units. One pass over each list, one hash add or
        /// count-down per run; nothing depends on zone key order.
        /// </summary>
        internal static bool OnlyRemovals(Table t, Vector2s zone, FarPiece[] pieces, out string why)
        {
            Removed.Clear();
            s_newCount.Clear();
            why = null;
            if (pieces != null)
                foreach (FarPiece p in pieces)
                {
                    if (FarBuildingSources.Get(p.Prefab) == null)
                    {
                        // A piece whose source failed is left out of the count, so a visible run
                        // with its key is listed as removed.
                        if (FarBuildingSources.IsFailed(p.Prefab)) continue;
                        why = "a source still loading";
                        return false;
                    }
                    long k = PieceKey(p);
                    int c;
                    s_newCount.TryGetValue(k, out c);
                    s_newCount[k] = c + 1;
                }
            for (int r = 0; r < t.Keys.Length; r++)
            {
                // Hidden runs are skipped. A piece returning on a hidden run's key is therefore
                // left over below and counts as an addition.
                if (t.Hidden[r] || t.Zones[r].x != zone.x || t.Zones[r].y != zone.y) continue;
                int c;
                if (s_newCount.TryGetValue(t.Keys[r], out c) && c > 0) { s_newCount[t.Keys[r]] = c - 1; continue; }
                Removed.Add(r);
            }
            // A leftover count is a piece with no visible run for its key: new, or moved or
            // turned, since position and rotation are in the key. The whole zone then falls back.
            foreach (KeyValuePair<long, int> kv in s_newCount) if (kv.Value > 0)
            {
                why = "a piece added or moved";
                Removed.Clear();
                return false;
            }
            return true;
        }

        /// <summary>Lists every run of the zone that is not hidden yet, so HideListed hides them all.</summary>
        internal static void ListZone(Table t, Vector2s zone)
        {
            Removed.Clear();
            for (int r = 0; r < t.Keys.Length; r++)
            {
                if (t.Hidden[r]) continue;
                Vector2s z = t.Zones[r];
                if (z.x != zone.x || z.y != zone.y) continue;
                Removed.Add(r);
            }
        }

        internal static void NoteFallback(string why)
        {
            int c;
            FallbackWhy.TryGetValue(why, out c);
            FallbackWhy[why] = c + 1;
            Fallbacks++;
        }

        /// <summary>
        /// Hides every listed run that is not hidden yet, without building the surviving pieces. Returns false the
        /// moment a run cannot be hidden safely; the caller then rebuilds with the normal merge.
        /// </summary>
        internal static bool HideListed(Table t)
        {
            foreach (int r in Removed)
            {
                if (t.Hidden[r]) continue;
                for (int s = t.Head[r]; s >= 0; s = t.SegNext[s])
                {
                    Mesh m = t.Meshes[t.SegChunk[s]];
                    if (m == null) continue;
                    int start = t.SegStart[s], count = t.SegCount[s];
                    // The buffer holds 16-bit indices but is written as 32-bit words, two indices
                    // per word, so start and count must both be even. Example: start 6, count 12
                    // is words 3 to 8, n = 6.
                    if ((start & 1) != 0 || (count & 1) != 0) { Latch(string.Format("an odd index range ({0}, {1}) from the merge", start, count)); return false; }
                    int n = count / 2;
                    // s_zeros only grows, to the next power of two, and is never written, so it
                    // stays all zero.
                    if (s_zeros.Length < n) s_zeros = new uint[Mathf.NextPowerOfTwo(n)];
                    GraphicsBuffer ib = null;
                    try
                    {
                        // Each GetIndexBuffer call yields a buffer object that must be disposed.
                        // The finally block does that unless the buffer was handed to SelfCheck.
                        ib = m.GetIndexBuffer();
                        if (ib == null) { Latch("a chunk's index buffer was null"); return false; }
                        // Zeroed indices make every triangle in the range use vertex 0 three
                        // times, a degenerate triangle that draws nothing.
                        ib.SetData(s_zeros, 0, start / 2, n);
                        SegWrites++;
                        BytesWritten += count * 2L;
                        // Only the first write of the session is read back.
                        if (!s_checkSent)
                        {
                            // Read the first write back from the GPU: every word must be zero. The check
                            // takes the buffer over and disposes of it.
                            s_checkSent = true;
                            SelfCheck(ib, start, count);
                            ib = null;
                        }
                    }
                    catch (Exception e) { Latch("an index write threw " + e.GetType().Name + ": " + e.Message); return false; }
                    finally { if (ib != null) ib.Dispose(); }
                }
                // A run is marked hidden only after all its segments were written. If a write
                // fails midway, the run stays unmarked.
                t.Hidden[r] = true;
                t.HiddenCount++;
                PiecesHidden++;
            }
            if (!s_saidFirst && Removed.Count > 0)
            {
                // This line is logged only once per session.
                s_saidFirst = true;
                EasyBakeLog.Info(string.Format("{0} FarIndexRanges: first {1} far piece(s) hidden by their index ranges instead of a rebuild (proof: the first write is read back from the GPU).", "[FarBuildings]", Removed.Count));
            }
            return true;
        }

        private static bool s_saidFirst;
        private static bool s_checkSent, s_checkDone;
        private static uint[] s_zeros = new uint[256];

        /// <summary>Reads the first write back from the GPU and switches hiding off if it did not land.</summary>
        private static void SelfCheck(GraphicsBuffer ib, int start, int count)
        {
            // Offset and size are in bytes: count 16-bit indices are count * 2 bytes, read back as
            // count / 2 words. The callback runs later, so ib stays alive until the callback
            // disposes of it.
            AsyncGPUReadback.Request(ib, count * 2, start * 2, req =>
            {
                try
                {
                    if (req.hasError) { Latch("the GPU readback of the first write failed"); return; }
                    var d = req.GetData<uint>();
                    for (int i = 0; i < d.Length; i++)
                        if (d[i] != 0u) { Latch(string.Format("the first write did not land (word {0} reads {1:X8})", i, d[i])); return; }
                    s_checkDone = true;
                    EasyBakeLog.Info(string.Format("{0} FarIndexRanges self-check: the first write read back as {1} zero indices; index-range hiding is proven on this GPU.", "[FarBuildings]", count));
                }
                finally { ib.Dispose(); }
            });
        }

        internal static void NoteRawChunk(Mesh m)
        {
            // Only one probe runs at a time, and none after a probe has passed.
            if (s_rawProven || s_rawProbe != null || m == null) return;
            s_rawProbe = m;
            s_rawProbeAt = Time.unscaledTime + 3f;
        }

        private static Mesh s_rawProbe;
        private static float s_rawProbeAt = -1f;
        private static bool s_rawProven;

        internal static void Tick()
        {
            if (s_rawProbe != null && Time.unscaledTime >= s_rawProbeAt)
            {
                Mesh m = s_rawProbe; s_rawProbe = null;
                // A raw chunk must still have its index buffer 3 s after upload.
                try { using (GraphicsBuffer ib = m.GetIndexBuffer()) { if (ib == null) Latch("a raw chunk's index buffer was null 3 s after upload"); else { s_rawProven = true; EasyBakeLog.Debug(string.Format("{0} FarIndexRanges: a raw chunk still has its index buffer 3 s after upload ({1} entries)", "[FarBuildings]", ib.count)); } } }
                catch (Exception e) { Latch("a raw chunk's index buffer threw " + e.GetType().Name + ": " + e.Message); }
            }
            MaybeLog();
        }

        private static bool s_latched;
        private static string s_latchWhy;

        /// <summary>Switches hiding off for the session and rebuilds every far target so the ones already hidden show again.</summary>
        private static void Latch(string why)
        {
            // Latches only once. Later failures are ignored, and OnLatched runs only once.
            if (s_latched) return;
            s_latched = true;
            s_latchWhy = why;
            EasyBakeLog.Warn("[FarBuildings] FarIndexRanges switched off for this session: " + why + ". Every far target it touched is rebuilt the normal way.");
            // An exception from OnLatched is logged and does not undo the latch.
            try { if (OnLatched != null) OnLatched(); } catch (Exception e) { EasyBakeLog.Debug("[FarBuildings] FarIndexRanges latch rebuild threw: " + e.Message); }
        }

        internal static Action OnLatched;

        internal static long PiecesHidden, SegWrites, BytesWritten, RebuildsAvoided, VertsNotRemerged;
        internal static long CellZonesHidden, CellZonesPending, Fallbacks;
        internal static readonly Dictionary<string, int> FallbackWhy = new Dictionary<string, int>();

        private static float s_nextLog;

        private static void MaybeLog()
        {
            if (Time.unscaledTime < s_nextLog) return;
            s_nextLog = Time.unscaledTime + 30f;
            // With nothing to report, the counters are neither logged nor cleared.
            if (PiecesHidden == 0 && Fallbacks == 0 && CellZonesPending == 0 && CellZonesHidden == 0) return;
            if (EasyBakeLog.DebugOn())
            {
                var sb = new System.Text.StringBuilder(320);
                sb.Append(string.Format("{0} FarIndexRanges 30 s: {1} piece(s) hidden by index range ({2} range write(s), {3:0.0} KB) instead of {4} target rebuild(s) ({5} vertices not merged and uploaded again); ", "[FarBuildings]", PiecesHidden, SegWrites, BytesWritten / 1024.0, RebuildsAvoided, VertsNotRemerged));
                sb.Append(string.Format("cells: {0} zone(s) hidden as their own target drew, {1} waited for it; {2} rebuilt the old way (why:", CellZonesHidden, CellZonesPending, Fallbacks));
                foreach (KeyValuePair<string, int> kv in FallbackWhy) sb.Append(' ').Append(kv.Key).Append(' ').Append(kv.Value).Append(';');
                sb.Append("); self-check " + (s_latched ? "FAILED: " + s_latchWhy : s_checkDone ? "passed" : s_checkSent ? "waiting" : "not run yet") + ", raw probe " + (s_rawProven ? "passed" : "not run yet"));
                EasyBakeLog.Debug(sb.ToString());
            }
            PiecesHidden = SegWrites = BytesWritten = RebuildsAvoided = VertsNotRemerged = 0;
            Fallbacks = CellZonesPending = CellZonesHidden = 0;
            FallbackWhy.Clear();
        }

        // A per-piece identity from its prefab, position and rotation.
        internal static long PieceKey(FarPiece p)
        {
            // Position and rotation enter as raw float bits, so any change, even +0 to -0, gives a
            // new key.
            ulong h = Mix((uint)p.Prefab * 11400714819323198485UL ^ Bits(p.Pos.x));
            h = Mix(h ^ Bits(p.Pos.y));
            h = Mix(h ^ Bits(p.Pos.z));
            h = Mix(h ^ Bits(p.Rot.x));
            h = Mix(h ^ Bits(p.Rot.y));
            h = Mix(h ^ Bits(p.Rot.z));
            h = Mix(h ^ Bits(p.Rot.w));
            return (long)h;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits { [FieldOffset(0)] public float F; [FieldOffset(0)] public int I; }
        /// <summary>
        /// The explicit layout reads the float's bits as an int without unsafe code.
        /// </summary>
        private static ulong Bits(float f) { var fb = new FloatBits { F = f }; return (uint)fb.I; }
        /// <summary>
        /// Mix spreads every input bit over the whole 64-bit result before the next field is XORed
        /// in.
        /// </summary>
        private static ulong Mix(ulong x) { x ^= x >> 33; x *= 0xff51afd7ed558ccdUL; x ^= x >> 33; x *= 0xc4ceb9fe1a85ec53UL; x ^= x >> 33; return x; }
    }
}
