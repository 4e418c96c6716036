/*
 * Times the plugin's own work by group and writes a --debug summary every 30 s. T() and Acc()
 * bracket the four top-level Update/LateUpdate groups, UT() and U() the sub-groups inside plugin
 * Update, and ZT(), ZAcc(), ZtBegin() and ZtEnd() the zone tracker steps. All of them add raw
 * Stopwatch ticks into per-frame arrays. The first T() of a new frame calls Fold(), which adds the
 * previous frame into period sums and worst values and, once 30 s have passed, builds the report
 * and resets the period. When Debug logging is off, the timers return 0 and every accumulator
 * ignores a zero start.
 */
using System;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Profiling;

namespace BelriNia.EasyBake
{
    // ------------------------------------------------------------------
    // Own cost of the plugin: the timed Update / LateUpdate groups, the plugin Update sub-groups
    // and the zone tracker steps are summed per frame and written to the --debug log every 30 s,
    // together with the managed heap growth measured around them.
    internal static class EbmSelfCost
    {
        /// <summary>
        /// Labels for indices 0 to 3 of s_ticks, s_worst, s_frame and s_alloc, in report order.
        /// </summary>
        private static readonly string[] Names = { "plugin Update (ticks, bake pumps)", "plugin LateUpdate (all draws)", "far Update (jobs + parts)", "far LateUpdate" };

        /// <summary>
        /// Period sums of per-frame ticks, per group.
        /// </summary>
        private static readonly long[] s_ticks = new long[4];
        /// <summary>
        /// Most ticks spent by one group in a single frame this period.
        /// </summary>
        private static readonly long[] s_worst = new long[4];
        /// <summary>
        /// Ticks for the current frame only; Fold moves them into s_ticks and s_worst, then zeroes
        /// them.
        /// </summary>
        private static readonly long[] s_frame = new long[4];
        private static int s_lastFrame = -1, s_frames;
        private static float s_next;
        /// <summary>
        /// Whether timing is on for this frame; set in Fold from EasyBakeLog.DebugOn().
        /// </summary>
        private static bool s_on;
        private static readonly long[] s_alloc = new long[4];
        /// <summary>
        /// Heap baselines for Acc and U. They are kept apart so a U pair nested inside a T/Acc pair
        /// does not overwrite the outer baseline.
        /// </summary>
        private static long s_monoAtT, s_monoAtU;
        /// <summary>
        /// Start of the allocation rate window; it is 0 until the first report, so the first rate
        /// covers all time since startup.
        /// </summary>
        private static float s_allocSince;

        private static readonly string[] UNames = { "item/shelter/rain/wet/light ticks", "fill tracker", "bake summary + damage replay",
            "zone tracker (bake decisions, pumps)", "zone keepalive", "coverage reach", "caster census", "trace heartbeat", "cache preload kick", "sector mirror + zsync report" };
        /// <summary>
        /// Sub-group arrays, indexed like UNames (10 entries): current frame, the split of the
        /// worst plugin Update frame, period sum, period max and heap growth.
        /// </summary>
        private static readonly long[] s_u = new long[10], s_uWorst = new long[10], s_uSum = new long[10], s_uMax = new long[10], s_uAlloc = new long[10];
        /// <summary>
        /// Ticks of the worst plugin Update frame (group 0) this period; s_uWorst holds its split.
        /// </summary>
        private static long s_uWorstTotal;

        // Tick checks, counted as run or skipped per report period.
        internal const int SubProbe = 0, SubRain = 1, SubWetWalk = 2, SubWetFollow = 3, SubLightRank = 4, SubLightList = 5, SubCount = 6;
        private static readonly string[] SubNames = { "shelter probe", "rain hider sweep", "wet walk", "wet follow-global", "light rank", "light relist" };
        /// <summary>
        /// Run and skip counts per tick check, indexed like SubNames and cleared at each report.
        /// </summary>
        private static readonly int[] s_subRun = new int[SubCount], s_subSkip = new int[SubCount];

        // True when the tick group follows change events: the option is on and this is not a
        // dedicated server. Said once in the log.
        internal static bool EventDriven
        {
            get
            {
                // Reads the option on every get, so a change takes effect at once.
                var cfg = BelriNiaPlugin.TickGroupEventDriven;
                if (cfg == null || !cfg.Value || (ZNet.instance != null && ZNet.instance.IsDedicated())) return false;
                if (!s_saidEvents) { s_saidEvents = true; EasyBakeLog.Info("[EBM] tick group event-driven: shelter, wet and light checks now follow changes, with slow timed fallbacks"); }
                return true;
            }
        }
        private static bool s_saidEvents;

        // Two GetMonoUsedSizeLong reads per call attribute everything allocated in between to the
        // group: the stat is process-wide, so this is an upper bound.
        private static long Mono() { return Profiler.GetMonoUsedSizeLong(); }

        /// <summary>
        /// Opens a top-level group timing and returns 0 when timing is off. Acc must be called with
        /// the value before the next T, because both share one heap baseline.
        /// </summary>
        internal static long T()
        {
            // The first call in a new frame folds the previous frame before anything is added to
            // this one.
            if (Time.frameCount != s_lastFrame) Fold();
            if (s_on) s_monoAtT = Mono();
            return s_on ? Stopwatch.GetTimestamp() : 0L;
        }

        internal static void Acc(int i, long t0)
        {
            // A zero start means timing was off when T ran, so neither time nor heap growth is
            // counted.
            if (t0 == 0) return;
            s_frame[i] += Stopwatch.GetTimestamp() - t0;
            // A negative difference means a GC ran in between; it is dropped instead of lowering
            // the total.
            long m = Mono() - s_monoAtT; if (m > 0) s_alloc[i] += m;
        }

        // Counts whether a tick check ran or was skipped.
        internal static void Sub(int i, bool ran)
        {
            if (ran) s_subRun[i]++; else s_subSkip[i]++;
        }

        // Plugin Update sub-groups, timed with their heap growth.
        internal static long UT() { if (!s_on) return 0L; s_monoAtU = Mono(); return Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Adds elapsed ticks to sub-group i. There is no per-frame fold here: Fold copies, sums
        /// and clears s_u.
        /// </summary>
        internal static void U(int i, long t0)
        {
            if (t0 == 0) return;
            s_u[i] += Stopwatch.GetTimestamp() - t0;
            long m = Mono() - s_monoAtU; if (m > 0) s_uAlloc[i] += m;
        }

        private static void Fold()
        {
            // Nothing is folded before the first frame or while timing is off.
            if (s_lastFrame >= 0 && s_on)
            {
                // The split is taken only when the plugin Update group itself has its worst frame,
                // so the sub-group times shown add up to that frame.
                if (s_frame[0] > s_uWorstTotal) { s_uWorstTotal = s_frame[0]; Array.Copy(s_u, s_uWorst, UNames.Length); }
                for (int i = 0; i < UNames.Length; i++) { s_uSum[i] += s_u[i]; if (s_u[i] > s_uMax[i]) s_uMax[i] = s_u[i]; }
                Array.Clear(s_u, 0, UNames.Length);
                // Zone tracker steps get the same per-frame fold; s_zsN counts are not reset here,
                // they build up until the report.
                for (int i = 0; i < ZsCount; i++) { s_zsSum[i] += s_zs[i]; if (s_zs[i] > s_zsMax[i]) s_zsMax[i] = s_zs[i]; s_zs[i] = 0L; }
                for (int i = 0; i < 4; i++) { s_ticks[i] += s_frame[i]; if (s_frame[i] > s_worst[i]) s_worst[i] = s_frame[i]; s_frame[i] = 0; }
                s_frames++;
            }
            s_lastFrame = Time.frameCount; // Update runs before LateUpdate each frame
            s_on = EasyBakeLog.DebugOn();  // checked once a frame
            // s_next is moved forward only when a report is due, so the period is measured in
            // unscaled time, at least 30 s.
            if (!s_on || Time.unscaledTime < s_next) return;
            s_next = Time.unscaledTime + 30f;
            // With no folded frame there is nothing to average and no division by zero.
            if (s_frames == 0) return;

            // Converts ticks to ms. For example, with a Frequency of 10,000,000, 300,000 ticks
            // over 100 frames print as 0.300 ms a frame.
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            double sum = 0;
            var b = new System.Text.StringBuilder("[EBM] own cost, ms a frame over ").Append(s_frames).Append(" frames:");
            for (int i = 0; i < 4; i++)
            {
                double ms = s_ticks[i] * msPerTick / s_frames; sum += ms;
                b.Append(' ').Append(Names[i]).Append(' ').Append(ms.ToString("0.000")).Append(" (worst ")
                    .Append((s_worst[i] * msPerTick).ToString("0.0")).Append(");");
            }
            b.Append(" total ").Append(sum.ToString("0.000")).Append(" ms a frame (Harmony patches on vanilla methods are counted inside vanilla's own timings). Worst plugin Update ")
                .Append((s_uWorstTotal * msPerTick).ToString("0.0")).Append(" ms, split:");
            for (int i = 0; i < UNames.Length; i++)
                b.Append(' ').Append(UNames[i]).Append(' ').Append((s_uWorst[i] * msPerTick).ToString("0.0")).Append(';');
            long sumU = 0; for (int i = 0; i < UNames.Length; i++) sumU += s_uWorst[i];
            // The part of the worst plugin Update frame that no sub-group timed. It is clamped at
            // 0 because the sub-groups are read from the same clock at different times.
            b.Append(" untimed rest ").Append((Math.Max(0L, s_uWorstTotal - sumU) * msPerTick).ToString("0.0")).Append(';');
            b.Append(" Plugin Update groups, average ms a frame (own worst frame):");
            for (int i = 0; i < UNames.Length; i++)
            {
                b.Append(' ').Append(UNames[i]).Append(' ').Append((s_uSum[i] * msPerTick / s_frames).ToString("0.000")).Append(" (")
                    .Append((s_uMax[i] * msPerTick).ToString("0.0")).Append(");");
                s_uSum[i] = 0; s_uMax[i] = 0;
            }
            b.Append(" Tick checks run / skipped (TickGroupEventDriven ").Append(BelriNiaPlugin.TickGroupEventDriven != null && BelriNiaPlugin.TickGroupEventDriven.Value ? "on" : "off").Append("):");
            for (int i = 0; i < SubNames.Length; i++)
            {
                b.Append(' ').Append(SubNames[i]).Append(' ').Append(s_subRun[i]).Append('/').Append(s_subSkip[i]).Append(';');
                s_subRun[i] = 0; s_subSkip[i] = 0;
            }
            // Left out when ZtEnd has not yet recorded a worst frame this period.
            if (s_ztWorst != null && s_ztWorstTotal > 0)
            {
                b.Append(" Worst zone tracker frame ").Append(s_ztWorstTotal.ToString("0.0")).Append(" ms, its phases:");
                for (int i = 0; i < s_ztWorst.Length; i++) b.Append(' ').Append(InstancedDraw.PhaseName(i)).Append(' ').Append(s_ztWorst[i].ToString("0.0")).Append(';');
                b.Append(" its steps:");
                // The tail steps run outside the timed phases, so they are added to the phase sum;
                // the earlier steps run inside the phases and are not summed again.
                double s = 0; for (int i = 0; i < s_ztWorst.Length; i++) s += s_ztWorst[i];
                // Steps 8 to 11 are the tail steps.
                const int tailStart = ZsFlushStandIns;
                // Runs only to ZsInsideUpdate (12), which is equal to ZsIndirectDrop, so the two
                // steps outside the zone tracker Update are not part of this split.
                for (int i = 0; i < ZsInsideUpdate; i++)
                {
                    double ms = s_zsWorst[i] * msPerTick;
                    if (i >= tailStart) s += ms;
                    b.Append(' ').Append(ZsNames[i]).Append(' ').Append(ms.ToString("0.0")).Append(';');
                }
                // Example: phases sum to 2.0 ms and tail steps to 0.5 ms, so s = 2.5; for a 3.0 ms
                // frame this prints 0.5 ms in no phase.
                b.Append(" in no phase or tail step ").Append(Math.Max(0d, s_ztWorstTotal - s).ToString("0.0"))
                 .Append("; GC ran in it: ").Append(s_ztWorstGc ? "yes" : "no").Append(';');
                s_ztWorstTotal = 0;
            }
            b.Append(" Zone tracker steps, average ms a frame (own worst frame; times):");
            for (int i = 0; i < ZsCount; i++)
            {
                b.Append(' ').Append(ZsNames[i]).Append(' ').Append((s_zsSum[i] * msPerTick / s_frames).ToString("0.000")).Append(" (")
                    .Append((s_zsMax[i] * msPerTick).ToString("0.0")).Append("; ").Append(s_zsN[i]).Append(");");
                s_zsSum[i] = 0; s_zsMax[i] = 0; s_zsN[i] = 0;
            }

            // The window is at least 1 s, so the KB/s values can't divide by zero or blow up over
            // a short span.
            float span = Mathf.Max(1f, Time.unscaledTime - s_allocSince); s_allocSince = Time.unscaledTime;
            long sumBytes = 0;
            b.Append(" Managed heap growth during EBM's time (approx., process-wide, an upper bound; KB/s):");
            for (int i = 0; i < 4; i++)
            {
                sumBytes += s_alloc[i];
                b.Append(' ').Append(Names[i]).Append(' ').Append((s_alloc[i] / 1024f / span).ToString("0.0")).Append(';');
                s_alloc[i] = 0;
            }
            b.Append(" total ").Append((sumBytes / 1024f / span).ToString("0.0")).Append("; plugin Update groups:");
            for (int i = 0; i < UNames.Length; i++)
            {
                // Sub-groups with no growth are left out to keep the line short.
                if (s_uAlloc[i] > 0) b.Append(' ').Append(UNames[i]).Append(' ').Append((s_uAlloc[i] / 1024f / span).ToString("0.0")).Append(';');
                s_uAlloc[i] = 0;
            }
            EasyBakeLog.Debug(b.ToString());
            // s_frame is not cleared here; Fold has already zeroed it for the folded frame.
            for (int i = 0; i < 4; i++) { s_ticks[i] = 0; s_worst[i] = 0; }
            s_uWorstTotal = 0; Array.Clear(s_uWorst, 0, UNames.Length);
            s_frames = 0;
        }

        // ------------------------------------------------------------------
        // Zone tracker steps, timed and counted per frame.
        internal const int ZsUnload = 0;
        internal const int ZsUnloadSave = 1;
        internal const int ZsPark = 2;
        internal const int ZsReload = 3;
        internal const int ZsUnpark = 4;
        internal const int ZsQueueStandIns = 5;
        internal const int ZsFarTier = 6;
        internal const int ZsGiveBack = 7;
        internal const int ZsFlushStandIns = 8;
        internal const int ZsEmptyTeardown = 9;
        internal const int ZsReannounce = 10;
        internal const int ZsHiddenRelease = 11;
        internal const int ZsInsideUpdate = 12;
        /// <summary>
        /// Has the same value as ZsInsideUpdate on purpose: the loop over the worst frame's steps
        /// stops before this index.
        /// </summary>
        internal const int ZsIndirectDrop = 12;
        internal const int ZsPieceDestroyed = 13;
        internal const int ZsCount = 14;
        private static readonly string[] ZsNames = { "unload branch", "unload save (in branch)", "stand-in park (in branch)", "reload branch", "unpark (in branch)",
            "queue stand-ins (in branch)", "far tier", "give-back pump", "tail stand-in events", "tail empty-zone teardown", "tail re-announce",
            "tail hidden release", "indirect group drop (LateUpdate)", "OnPieceDestroyed (end of frame)" };
        private static readonly long[] s_zs = new long[ZsCount], s_zsWorst = new long[ZsCount], s_zsSum = new long[ZsCount];
        private static readonly long[] s_zsMax = new long[ZsCount], s_zsN = new long[ZsCount];

        private static double s_ztWorstTotal;
        /// <summary>
        /// Start value for ZtEnd and ZAcc; 0 when timing is off.
        /// </summary>
        internal static long ZT() { return s_on ? Stopwatch.GetTimestamp() : 0L; }

        // The worst zone tracker frame is split by the draw phases' raw timings, taken before and
        // after it, and by its steps; whether a GC ran in it is noted too.
        internal static void ZtBegin()
        {
            if (!s_on) return;
            int items = InstancedDraw.PhaseCount;
            // Allocated on first use, sized by the draw phase count.
            if (s_ztBefore == null) { s_ztBefore = new double[items]; s_ztWorst = new double[items]; }
            for (int i = 0; i < items; i++)
                s_ztBefore[i] = InstancedDraw.PhaseMsRaw(i);
            // The gen-0 collection count is compared in ZtEnd to tell whether a GC ran during the
            // frame.
            s_ztGc = System.GC.CollectionCount(0);
        }
        internal static void ZtEnd(long t0)
        {
            if (!s_on || t0 == 0 || s_ztBefore == null) return;
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // Only a frame slower than any other this period is recorded; the report resets the
            // bar to 0.
            if (ms <= s_ztWorstTotal) return;
            s_ztWorstTotal = ms;
            // Phase timings are cumulative raw values, so the frame's share is after minus before,
            // clamped at 0.
            for (int i = 0; i < s_ztWorst.Length; i++) s_ztWorst[i] = Math.Max(0d, InstancedDraw.PhaseMsRaw(i) - s_ztBefore[i]);
            // Copies the steps counted so far this frame; steps run after ZtEnd in the same frame
            // are not in the split.
            Array.Copy(s_zs, s_zsWorst, ZsCount);
            s_ztWorstGc = System.GC.CollectionCount(0) != s_ztGc;
        }
        private static double[] s_ztBefore;
        private static double[] s_ztWorst;
        private static int s_ztGc;
        private static bool s_ztWorstGc;

        /// <summary>
        /// n is added to the step's count, shown as "times" in the report; one timing can stand for
        /// several items.
        /// </summary>
        internal static void ZAcc(int i, long t0, int n = 1)
        {
            if (t0 == 0) return;
            s_zs[i] += Stopwatch.GetTimestamp() - t0; s_zsN[i] += n;
        }
    }
}
