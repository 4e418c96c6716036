/*
 * Times the object create and remove work around zone loading, together with the garbage
 * collections seen around it, as Debug lines on non-dedicated clients only. Harmony prefixes at
 * Priority.First and postfixes at Priority.Last bracket ZoneSystem.Update, ZNetScene.RemoveObjects
 * and CreateObjectsSorted, while CreatePre/CreatePost and OnePre/OnePost are hooks called from
 * other code. Timings go two places: a per-frame Frame accumulator, one of two that swap when the
 * frame count changes, and running totals for the current crossing window and the 5 s report.
 * After each ZNet.Update, AfterNetUpdate spots the local player entering another zone, keeps the
 * worst frame of the next 2 s and logs a summary. Every 5 s it also logs the create-loop counters
 * and clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BelriNia.EasyBake.Indirect;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake;

/// <summary>
/// Measures the create and remove sites vanilla runs around zone loading and the garbage collections observed around them.
/// </summary>
[HarmonyPatch]
internal static class EbmZoneLoadDiag
{
    /// <summary>
    /// Every hook checks this. It needs the config entry to exist and be true, debug logging on,
    /// and no dedicated server, and it writes a one-time Info line the first time it is true.
    /// </summary>
    private static bool On
    {
        get
        {
            if (BelriNiaPlugin.ZoneLoadDiagnostics == null
                || !BelriNiaPlugin.ZoneLoadDiagnostics.Value || !EasyBakeLog.DebugOn()) return false;
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return false;
            if (!s_saidOn) { s_saidOn = true;
                EasyBakeLog.Info("[ZoneLoad] zone load diagnostics on (Debug lines: one per zone crossing, one per 5 s for retried creates)"); }
            return true;
        }
    }

    /// <summary>per-frame accumulators (two of them swap each frame)</summary>
    private sealed class Frame
    {
        /// <summary>
        /// The Unity frame count this accumulator belongs to.
        /// </summary>
        public int Number;
        public double CreateMs, ZoneMs, RemoveMs;
        public int Created;
        /// <summary>
        /// GC counts are taken at reset, and Describe subtracts them from the counts at the moment
        /// it runs, so the deltas run up to then rather than to the frame's end.
        /// </summary>
        public int Gc0, Gc1, Gc2;
        /// <summary>
        /// Keyed by the prefab hash from ZDO.GetPrefab.
        /// </summary>
        public readonly Dictionary<int, double> PrefabMs = new Dictionary<int, double>();
        public readonly Dictionary<int, int> PrefabCount = new Dictionary<int, int>();
        public void Reset(int n)
        {
            Number = n; CreateMs = ZoneMs = RemoveMs = 0; Created = 0;
            PrefabMs.Clear(); PrefabCount.Clear();
            Gc0 = System.GC.CollectionCount(0); Gc1 = System.GC.CollectionCount(1); Gc2 = System.GC.CollectionCount(2);
        }
    }
    private static readonly Frame s_a = new Frame(), s_b = new Frame();
    private static Frame s_cur = s_a, s_prev = s_b;
    private static Frame Current
    {
        get
        {
            int frame = UnityEngine.Time.frameCount;
            // The first access in a new frame recycles the older accumulator as current and keeps
            // the one just finished as previous. For example, at frame 100, cur (99) becomes prev,
            // and the old prev is reset to 100.
            if (s_cur.Number != frame) { (s_cur, s_prev) = (s_prev, s_cur); s_cur.Reset(frame); }
            return s_cur;
        }
    }
    /// <summary>the frame that just ended, null before the first whole frame has passed</summary>
    private static Frame Previous => s_prev.Number == UnityEngine.Time.frameCount - 1 ? s_prev : null;

    private static bool s_saidOn;

    /// <summary>names the prefabs an ended frame spent its creation time on and what GC ran around it</summary>
    private static string Describe(Frame f, float frameMs)
    {
        var top = new StringBuilder();
        // At most the ten prefabs with the most accumulated creation time, largest first.
        foreach (KeyValuePair<int, double> kv in f.PrefabMs.OrderByDescending(kv => kv.Value).Take(10))
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kv.Key) : null;
            f.PrefabCount.TryGetValue(kv.Key, out int sum);
            // Falls back to the hash when no prefab is found for it.
            top.Append($"{(prefab != null ? prefab.name : kv.Key.ToString())} x{sum} {kv.Value:0.0} ms, ");
        }
        string name = top.Length > 0 ? "; top: " + top.ToString().TrimEnd(' ', ',') : "";
        int g0 = System.GC.CollectionCount(0) - f.Gc0, g1 = System.GC.CollectionCount(1) - f.Gc1, g2 = System.GC.CollectionCount(2) - f.Gc2;
        // Whatever the frame took beyond the three hooked sites is shown as a remainder, clamped
        // at zero.
        double hooked = f.CreateMs + f.ZoneMs + f.RemoveMs;
        return $"frame {f.Number}: CreateObjects {f.CreateMs:0.0} ms ({f.Created} made{name}), ZoneSystem.Update {f.ZoneMs:0.0} ms, " +
               $"RemoveObjects {f.RemoveMs:0.0} ms, GC gen0/1/2 +{g0}/+{g1}/+{g2} (to now), " +
               $"not in those {Math.Max(0, frameMs - hooked):0.0} ms";
    }

    // ---- per-object ----

    private static long s_oneStart;
    /// <summary>
    /// Nesting depth, so that only the outermost create call is timed.
    /// </summary>
    private static int s_oneDepth;

    internal static void OnePre()
    {
        // The start time is taken only when the depth goes from 0 to 1.
        if (On) if (s_oneDepth++ == 0) s_oneStart = Stopwatch.GetTimestamp();
    }
    internal static void OnePost(ZDO zdo, GameObject __result)
    {
        // When diagnostics are off the depth is reset, so switching them back on starts from zero.
        if (!On) { s_oneDepth = 0; return; }
        s_createCalls++;
        // Null results are counted per prefab on every call, nested or not, before the depth
        // check.
        if (__result == null && zdo != null) { int miss = zdo.GetPrefab(); s_nullByPrefab.TryGetValue(miss, out int x); s_nullByPrefab[miss] = x + 1; s_createNull++; }
        if (--s_oneDepth > 0) return;
        s_oneDepth = 0;
        // A zero start means no matching OnePre was timed, for example when diagnostics came on
        // between the pre and post calls.
        if (s_oneStart == 0L || zdo == null) return;
        double ms = (Stopwatch.GetTimestamp() - s_oneStart) * 1000.0 / Stopwatch.Frequency;
        s_oneStart = 0L;
        Frame f = Current;
        int prefab = zdo.GetPrefab();
        f.PrefabMs.TryGetValue(prefab, out double old); f.PrefabMs[prefab] = old + ms;
        f.PrefabCount.TryGetValue(prefab, out int n); f.PrefabCount[prefab] = n + 1;
        // Created counts only non-null results, while PrefabCount counts every outermost attempt.
        if (__result != null) f.Created++;
    }

    // ---- per-function totals ----
    // The outermost call only, so nesting cannot double count.

    private static long s_zoneStart;
    private static int s_zoneDepth;
    private static long s_createStart, s_removeStart;
    private static int s_createBefore, s_removeBefore;
    private static int s_created, s_destroyed;
    private static double s_createMs, s_removeMs;

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void ZonePre() { if (On) if (s_zoneDepth++ == 0) s_zoneStart = Stopwatch.GetTimestamp(); }
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void ZonePost()
    {
        if (!On) { s_zoneDepth = 0; return; }
        if (--s_zoneDepth > 0) return;
        s_zoneDepth = 0;
        // The outermost call's time is charged to this frame's ZoneMs.
        if (s_zoneStart != 0L) Current.ZoneMs += (Stopwatch.GetTimestamp() - s_zoneStart) * 1000.0 / Stopwatch.Frequency;
        s_zoneStart = 0L;
    }
    internal static void CreatePre(ZNetScene __instance)
    {
        if (!On) return;
        s_createStart = Stopwatch.GetTimestamp();
        s_createBefore = __instance.NrOfInstances();
    }
    internal static void CreatePost(ZNetScene __instance)
    {
        if (!On || s_createStart == 0L) return;
        double ms = (Stopwatch.GetTimestamp() - s_createStart) * 1000.0 / Stopwatch.Frequency;
        s_createMs += ms;
        Current.CreateMs += ms;
        // Creations come from the net change in instance count, clamped at zero. For example, 120
        // before and 135 after gives 15.
        s_created += Mathf.Max(0, __instance.NrOfInstances() - s_createBefore);
        s_createStart = 0L;
    }
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void RemovePre(ZNetScene __instance)
    {
        if (!On) return;
        s_removeStart = Stopwatch.GetTimestamp();
        s_removeBefore = __instance.NrOfInstances();
    }
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void RemovePost(ZNetScene __instance)
    {
        if (!On || s_removeStart == 0L) return;
        double ms = (Stopwatch.GetTimestamp() - s_removeStart) * 1000.0 / Stopwatch.Frequency;
        s_removeMs += ms;
        Current.RemoveMs += ms;
        // Destructions come from the drop in instance count. For example, 135 before and 120 after
        // gives 15.
        s_destroyed += Mathf.Max(0, s_removeBefore - __instance.NrOfInstances());
        s_removeStart = 0L;
    }

    // ---- create loop ----

    /// <summary>zone under the player last frame, to notice a crossing</summary>
    private static Vector2s s_zone; private static bool s_haveZone;

    private static long s_sortStart;

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void SortPre(List<ZDO> currentNearObjects)
    {
        if (!On || currentNearObjects == null) return;
        s_sortStart = Stopwatch.GetTimestamp();
        s_sortFrames++;
        s_walked += currentNearObjects.Count;
        // Counts near ZDOs not yet created, summed over frames and averaged in ReportCreateLoop.
        for (int i = 0; i < currentNearObjects.Count; i++) if (!currentNearObjects[i].Created) s_uncreated++;
    }
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void SortPost()
    {
        // Time is added only when diagnostics are on and a start was recorded, but the start is
        // always cleared.
        if (On && s_sortStart != 0L) s_sortMs += (Stopwatch.GetTimestamp() - s_sortStart) * 1000.0 / Stopwatch.Frequency;
        s_sortStart = 0L;
    }

    private static long s_sortFrames, s_walked, s_uncreated;
    private static long s_createCalls, s_createNull;
    private static double s_sortMs;
    private static float s_nextReport = -1f;
    private static readonly Dictionary<int, int> s_nullByPrefab = new Dictionary<int, int>();

    /// <summary>after every ZNet.Update, so the accumulated frame is final</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void AfterNetUpdate()
    {
        // When off, the schedule is cleared, so the first report after switching on waits a full 5
        // s.
        if (!On) { s_nextReport = -1f; return; }
        float now = UnityEngine.Time.realtimeSinceStartup;
        Crossing(now);
        // The first call while on only schedules the report.
        if (s_nextReport < 0f) { s_nextReport = now + ReportSeconds; return; }
        if (now < s_nextReport) return;
        s_nextReport = now + ReportSeconds;
        ReportCreateLoop();
    }

    private static void ReportCreateLoop()
    {
        // Nothing was recorded in the window, so no line is written.
        if (s_sortFrames == 0 && s_createCalls == 0) return;
        var cnt = new List<KeyValuePair<int, int>>(s_nullByPrefab);
        cnt.Sort((a, b) => b.Value.CompareTo(a.Value));
        var names = new StringBuilder();
        for (int i = 0; i < cnt.Count && i < 6; i++)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(cnt[i].Key) : null;
            names.Append(i == 0 ? " never created: " : ", ").Append(go != null ? go.name : "unknown prefab " + cnt[i].Key).Append(" x").Append(cnt[i].Value);
        }
        // Guards against dividing by zero. The per-frame figures use integer division, for example
        // 2,500 walked over 300 frames shows 8.
        long fr = Math.Max(1, s_sortFrames);
        EasyBakeLog.Debug($"[CreateLoop] last {ReportSeconds:0} s: near ZDOs walked {s_walked / fr}/frame, not created {s_uncreated / fr}/frame (vanilla's body), " +
                     $"CreateObject calls {s_createCalls} (null {s_createNull}), CreateObjectsSorted {s_sortMs:0.0} ms over {s_sortFrames} frames;{names}");
        // All create-loop counters start fresh for the next 5 s window.
        s_sortFrames = s_createNull = s_createCalls = s_uncreated = s_walked = 0; s_sortMs = 0d; s_nullByPrefab.Clear();
    }

    // ---- zone crossings ----

    private const float CrossingWindowSeconds = 2f;
    private const float ReportSeconds = 5f;

    private static float s_crossAt = -1f;
    private static Vector2s s_crossZone;
    private static float s_worstFrameMs;
    private static string s_worstWhy = "";

    private static void Crossing(float now)
    {
        Player player = Player.m_localPlayer;
        // Without a player the zone is forgotten, so its next sighting is not taken as a crossing,
        // and any open window is dropped.
        if (player == null) { s_haveZone = false; s_crossAt = -1f; return; }
        if (s_crossAt >= 0f)
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            if (frameMs > s_worstFrameMs)
            {
                s_worstFrameMs = frameMs;
                // This is non-null only when hooks touched Current both in this frame and in the
                // one before, otherwise the worst frame carries no breakdown.
                Frame prev = Previous;
                s_worstWhy = prev != null ? Describe(prev, frameMs) : "frame breakdown not kept";
            }
            // Two seconds after the crossing, the window is logged once and closed.
            if (now - s_crossAt >= CrossingWindowSeconds)
            {
                EasyBakeLog.Debug($"[ZoneLoad] crossing into {s_crossZone.x},{s_crossZone.y}: created {s_created} / destroyed {s_destroyed} objects over " +
                             $"{CrossingWindowSeconds:0} s, CreateObjects {s_createMs:0.0} ms, RemoveObjects {s_removeMs:0.0} ms, " +
                             $"worst frame {s_worstFrameMs:0.0} ms; worst {s_worstWhy}");
                s_crossAt = -1f;
            }
        }
        Vector2s z = ZoneSystem.GetZone(player.transform.position);
        // A crossing needs a zone known from before, so the first zone seen after spawning or
        // after losing the player opens no window.
        if (s_haveZone && (z.x != s_zone.x || z.y != s_zone.y))
        {
            // A new crossing restarts the window and its totals, even if an earlier window is
            // still open.
            s_crossAt = now; s_crossZone = z; s_worstFrameMs = 0f; s_worstWhy = "";
            s_created = s_destroyed = 0; s_createMs = s_removeMs = 0d;
        }
        s_zone = z; s_haveZone = true;
    }
}
