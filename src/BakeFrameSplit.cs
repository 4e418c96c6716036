using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace BelriNia.EasyBake;

// Splits a bake tracker's frame, on the Stopwatch's clock, into mutually
// exclusive steps, so the step that owns a one-off hitch gets a name.
// Reports the worst frame and the window's totals every ReportSeconds.
internal static class BakeFrameSplit
{
    private const float ReportSeconds = 30f;
    private const int Steps = 18;

    /// <summary>
    /// Names is indexed by (int)Step, so a new step goes before Count and needs its name at the
    /// same position in Names. Count also sizes every per-step array.
    /// </summary>
    internal enum Step
    {
        /// <summary>The silence pump.</summary>
        Suppress,
        /// <summary>The classify pump.</summary>
        Classify,
        /// <summary>The orphan census.</summary>
        Census,
        /// <summary>The zone load/unload walk.</summary>
        ZoneWalk,
        /// <summary>Build hold, checks, stand-ins and convert.</summary>
        Other,
        /// <summary>The bake walk's gates.</summary>
        Walk,
        /// <summary>The cache check.</summary>
        CacheCheck,
        /// <summary>The trim.</summary>
        Trim,
        /// <summary>The teardown.</summary>
        Teardown,
        /// <summary>MeshBaker.Bake.</summary>
        Bake,
        /// <summary>Everything after the bake call returns.</summary>
        AfterBake,
        /// <summary>The sliced save: reading the meshes.</summary>
        SaveRead,
        /// <summary>The sliced save: serialisation.</summary>
        SaveSerialise,
        /// <summary>The sliced save: the write.</summary>
        SaveWrite,
        /// <summary>The sliced save: preload refresh.</summary>
        SaveRefresh,
        /// <summary>Stand-in flush and empty zones.</summary>
        Tail,
        /// <summary>Re-announce.</summary>
        Announce,
        /// <summary>Hidden release.</summary>
        HiddenRelease,
        /// <summary>Sentinel: how many step names exist.</summary>
        Count,
    }

    /// <summary>
    /// Reads as off while the setting is still null, before it is bound.
    /// </summary>
    private static bool KeyOn => BelriNiaPlugin.BakeFrameSplit != null && BelriNiaPlugin.BakeFrameSplit.Value;

    private static readonly string[] Names =
    {
        "silence pump", "classify pump", "orphan census", "zone load/unload walk",
        "other (build hold, checks, stand-ins, convert)", "bake walk gates", "cache check",
        "trim", "teardown", "MeshBaker.Bake", "after bake", "save read meshes",
        "save serialise", "save write", "save refresh preload",
        "stand-in flush + empty zones", "re-announce", "hidden release",
    };
    /// <summary>
    /// Fixed at BeginFrame, so toggling the setting mid-frame only takes effect on the next frame;
    /// a frame is measured whole or not at all.
    /// </summary>
    private static bool s_inFrame;
    private static bool s_hasZone;
    private static bool s_bigHasZone;
    private static bool s_worstHasZone;
    private static Step s_current;
    private static Step s_bigStep;
    private static Step s_worstStep;
    private static Vector2s s_zone;
    private static Vector2s s_bigZone;
    private static Vector2s s_worstZone;
    private static readonly long[] s_frame = new long[(int)Step.Count];
    private static readonly long[] s_sum = new long[(int)Step.Count];
    private static readonly long[] s_worst = new long[(int)Step.Count];
    private static readonly int[] s_entries = new int[(int)Step.Count];
    private static readonly int[] s_worstEntries = new int[(int)Step.Count];
    private static readonly int[] s_frameEntries = new int[(int)Step.Count];
    private static long s_last;
    private static long s_bigTicks;
    private static long s_worstTotal;
    private static long s_worstBig;
    private static int s_frames;
    private static int s_gcAtStart;
    private static int s_worstGc;
    private static int s_worstFrame;
    private static int s_passStops;
    private static float s_worstTime;
    private static float s_nextReport;
    private static bool s_saidStop;

    /// <summary>Resets the frame's step totals. No charging happens outside a frame.</summary>
    internal static void BeginFrame()
    {
        s_inFrame = KeyOn && EasyBakeLog.DebugOn();
        if (!s_inFrame) return;
        for (var i = 0; i < (int)Step.Count; i++) s_frame[i] = 0L;
        for (var i = 0; i < (int)Step.Count; i++) s_frameEntries[i] = 0;
        s_bigTicks = 0L; s_bigHasZone = false;
        s_hasZone = false;
        // Time before the first Enter is charged to Suppress.
        s_current = Step.Suppress;
        s_gcAtStart = GC.CollectionCount(0);
        // Taken last, so the reset work above is not charged to any step.
        s_last = Stopwatch.GetTimestamp();
    }

    /// <summary>Charges time since the last charge point to the running step, then switches.</summary>
    internal static void Enter(Step step)
    {
        if (!s_inFrame) return;
        // Charges before switching, so the elapsed stretch goes to the step that was running.
        Charge();
        s_current = step;
        s_frameEntries[(int)step]++;
        // These steps cover no single zone. Clearing the zone keeps a large stretch from being
        // tied to the last zone named.
        if (step is Step.Other or Step.Tail or Step.Announce or Step.HiddenRelease) s_hasZone = false;
    }

    /// <summary>Like <see cref="Enter(Step)"/>, but names the zone for the step in progress.</summary>
    internal static void Enter(Step step, Vector2s zone)
    {
        if (!s_inFrame) return;
        Charge();
        s_current = step;
        s_frameEntries[(int)step]++;
        s_zone = zone; s_hasZone = true;
    }

    private static void Charge()
    {
        var now = Stopwatch.GetTimestamp();
        var delta = now - s_last;
        s_last = now;
        s_frame[(int)s_current] += delta;
        // The comparison is strict, so on a tie the first stretch keeps the title. A zero-length
        // stretch never becomes the largest.
        if (delta <= s_bigTicks) return;
        s_bigTicks = delta; s_bigStep = s_current;
        // The zone saved is the one current during this stretch, because Enter updates s_zone only
        // after charging.
        s_bigHasZone = s_hasZone; s_bigZone = s_zone;
    }

    /// <summary>Counts one walk stopping at its time budget, and says so once.</summary>
    internal static void NotePassStop(float budgetMs, Vector2s nextZone)
    {
        s_passStops++;
        // Never reset, so this is logged once per session. The count itself is cleared at each
        // report.
        if (s_saidStop) return;
        s_saidStop = true;
        EasyBakeLog.Info(string.Format(
            "[Bake] BakePassBudgetMs on: the bake walk spent its {0:0.##} ms and left the remaining zones for the next frame (first time at zone ({1},{2})); their originals keep drawing until then",
            budgetMs, nextZone.x, nextZone.y));
    }

    /// <summary>Closes the frame, folds its totals into the window, and reports it when one is due.</summary>
    internal static void EndFrame()
    {
        if (!s_inFrame) return;
        // Closes the last running step, so every tick from BeginFrame to here belongs to exactly
        // one step.
        Charge();
        s_inFrame = false;
        var total = 0L;
        for (var i = 0; i < (int)Step.Count; i++) { total += s_frame[i]; s_sum[i] += s_frame[i]; s_entries[i] += s_frameEntries[i]; }
        s_frames++;
        // The comparison is strict, and s_worstTotal is cleared at each report, so this is the
        // slowest frame of the current window.
        if (total > s_worstTotal)
        {
            s_worstTotal = total;
            Array.Copy(s_frame, s_worst, (int)Step.Count);
            Array.Copy(s_frameEntries, s_worstEntries, (int)Step.Count);
            s_worstBig = s_bigTicks; s_worstStep = s_bigStep;
            s_worstHasZone = s_bigHasZone; s_worstZone = s_bigZone;
            s_worstFrame = Time.frameCount; s_worstTime = Time.unscaledTime;
            // Gen 0 count, which also rises on gen 1 and 2 collections, since those collect gen 0
            // too.
            s_worstGc = GC.CollectionCount(0) - s_gcAtStart;
        }
        // s_nextReport starts at 0, so the first measured frame reports at once. Reports are only
        // checked at the end of measured frames.
        if (Time.unscaledTime >= s_nextReport) Report();
    }

    /// <summary>
    /// At a Frequency of 10,000,000 per second, 25,000 ticks is 2.5 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    private static void Report()
    {
        // Scheduled before the empty check, so an empty window still pushes the next report 30 s
        // out.
        s_nextReport = Time.unscaledTime + ReportSeconds;
        if (s_frames == 0) return;
        var sb = new StringBuilder(640);
        var at = s_worstHasZone ? $" on zone ({s_worstZone.x},{s_worstZone.y})" : "";
        sb.Append($"[BakeFrameSplit] last {ReportSeconds:0} s, {s_frames} frames. Worst zone tracker frame #{s_worstFrame} at t={s_worstTime:0.0}: {Ms(s_worstTotal):0.0} ms, largest single step {Names[(int)s_worstStep]} {Ms(s_worstBig):0.0} ms{at}, GCs in it {s_worstGc}; its steps:");
        // Steps under 0.05 ms are left out to keep the line short.
        for (var i = 0; i < (int)Step.Count; i++) if (Ms(s_worst[i]) >= 0.05) sb.Append($" {Names[i]} {Ms(s_worst[i]):0.0} (x{s_worstEntries[i]});");
        sb.Append(" Whole window ms:");
        for (var i = 0; i < (int)Step.Count; i++) if (Ms(s_sum[i]) >= 0.05) sb.Append($" {Names[i]} {Ms(s_sum[i]):0.0} (x{s_entries[i]});");
        sb.Append($" Walks stopped by BakePassBudgetMs: {s_passStops}.");
        var asyncSave = MeshCacheStore.AsyncSaveSummary();
        // Added only when the save store has a summary.
        if (asyncSave != null) sb.Append(' ').Append(asyncSave).Append('.');
        EasyBakeLog.Debug(sb.ToString());
        // Clears the window's totals. The per-frame arrays are cleared by BeginFrame.
        for (var i = 0; i < (int)Step.Count; i++) { s_sum[i] = 0L; s_worst[i] = 0L; s_entries[i] = 0; s_worstEntries[i] = 0; }
        s_frames = 0; s_worstTotal = 0L; s_worstBig = 0L; s_worstGc = 0; s_passStops = 0;
    }
}
