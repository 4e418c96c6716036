using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // ---- distant registered object streaming --------------------------------
    // Prefabs are registered with a distance ceiling. A cache of every object
    // of a registered prefab within its ceiling of the reference position is
    // rebuilt on a timer (or at once after a registration change), either
    // in one walk per create pass or sliced across create passes.

    internal static class EbmDistantPrefabs
    {
        internal const float CacheSeconds = 2f;
        internal static bool Injecting;

        /// <summary>
        /// Ordinal keys, so prefab names match case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, float> s_distance = new Dictionary<string, float>(System.StringComparer.Ordinal);

        private static bool s_dirty = true;
        private static bool s_scanActive;                      // a rebuild is running across several frames
        private static bool s_said;

        private static readonly List<ZDO> s_scan  = new List<ZDO>();     // one prefab's iteration (sliced path)
        private static readonly List<ZDO> s_build = new List<ZDO>();     // the rebuild being assembled
        internal static readonly List<ZDO> Cached = new List<ZDO>();     // the last completed rebuild
        internal static readonly HashSet<ZDO> Dedupe = new HashSet<ZDO>(); // per-pass overlap collapse

        private static List<string> s_prefabs;                 // the prefab snapshot of the rebuild in flight
        private static int s_idx;
        private static float s_timer;

        private const float SliceMs = 1f;

        private static readonly System.Diagnostics.Stopwatch s_sliceWatch = new System.Diagnostics.Stopwatch();

        // The rebuild itself, across frames: sliced against a 1 ms budget
        // per create pass.
        private static int s_iterIdx;                          // the iterative walk's own resume index
        private static bool s_saidSliced;

        private static bool Sliced => BelriNiaPlugin.DistantPrefabScanSliced == null
            || BelriNiaPlugin.DistantPrefabScanSliced.Value;

        internal static int Count => s_distance.Count;

        internal static bool On => BelriNiaPlugin.DistantPrefabStreaming == null
            || BelriNiaPlugin.DistantPrefabStreaming.Value;

        /// <summary>Whether the prefab (by hash) is registered and streaming is on.</summary>
        internal static bool Streams(int prefab)
        {
            if (!On) return false;
            foreach (string name in s_distance.Keys) if (name.GetStableHashCode() == prefab) return true;
            return false;
        }

        // A distance of zero or less unregisters the prefab.
        internal static bool Register(string prefab, float maxMeters)
        {
            if (string.IsNullOrEmpty(prefab)) { EasyBakeLog.Warn("[DistantPrefabs] RegisterDistantPrefab refused: empty prefab name"); return false; }
            if (maxMeters <= 0f) return Unregister(prefab);
            // Registering a known prefab again only updates its ceiling and marks the cache dirty.
            // The debug line fires for new names only.
            bool fresh = !s_distance.ContainsKey(prefab);
            s_distance[prefab] = maxMeters;
            s_dirty = true;
            if (!s_said)
            {
                s_said = true;
                EasyBakeLog.Info("[DistantPrefabs] first registration: distant prefab streaming on");
            }
            if (fresh) EasyBakeLog.Debug($"[DistantPrefabs] '{prefab}' registered to {maxMeters:0} m ({s_distance.Count} prefab(s))");
            return true;
        }

        internal static bool Unregister(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || !s_distance.Remove(prefab)) return false;
            // The cache empties at once, so Stamp marks nothing until the next rebuild completes.
            Cached.Clear();
            s_dirty = true;
            return true;
        }

        /// <summary>Force an immediate rebuild (the console command's path).</summary>
        internal static void Refresh()
        {
            Cached.Clear();
            s_dirty = true;
        }

        /// <summary>
        /// Stamps TempRemoveEarmark on every cached registered instance.
        /// </summary>
        internal static void Stamp(byte mark)
        {
            for (int i = 0; i < Cached.Count; i++)
            {
                ZDO z = Cached[i];
                if (z != null) z.TempRemoveEarmark = mark;
            }
        }

        // ---- the drive, rebuild ---------------------------------------------

        // Called at the top of every CreateDestroyObjects pass (the patch
        // below). The rebuild timer advances on every call; a rebuild starts
        // when the registrations changed or the cache is CacheSeconds old.
        internal static void Arm()
        {
            // This early return also skips setting Injecting, which the finalizer clears after
            // every pass.
            if (s_distance.Count == 0 || !On || ZDOMan.instance == null
                || ZNet.instance == null || ZNet.instance.IsDedicated()) return;

            // Scaled deltaTime drives this timer. At 60 fps each pass adds about 0.0167 s, so a 2
            // s cache lasts roughly 120 passes.
            s_timer += UnityEngine.Time.deltaTime;
            // A registration change during a rebuild leaves s_dirty set, and a new rebuild starts
            // on the first pass after the current one finishes.
            if (!s_scanActive && (s_dirty || s_timer >= CacheSeconds))
            {
                s_dirty = false;
                // In whole-walk mode the 2 s count starts when a rebuild begins; in sliced mode it
                // starts when a rebuild completes.
                if (!Sliced) s_timer = 0f; // the whole walk restarts the clock here; the sliced one resets at completion below
                Begin();
            }
            if (s_scanActive)
            {
                if (Sliced) StepSliced(); else Step();
            }
            Report();

            Injecting = true;
        }

        private static void Begin()
        {
            s_build.Clear();
            s_scan.Clear();
            // Keys are snapshotted, so registrations made during a rebuild do not change its
            // prefab list. Each ceiling is still read live when that prefab's walk finishes.
            s_prefabs = new List<string>(s_distance.Keys);
            s_idx = 0;
            s_iterIdx = 0;
            s_scanActive = s_prefabs.Count > 0;
            if (!s_scanActive)
            {
                Cached.Clear(); // nothing registered: empty cache, feature idles
                return;
            }
            s_cycleStart = UnityEngine.Time.unscaledTime;
            if (Sliced && !s_saidSliced)
            {
                s_saidSliced = true;
                EasyBakeLog.Info($"[DistantPrefabs] cache rebuild runs in slices of at most {SliceMs:0} ms per create pass (1.2.339: the whole-world walk per registered prefab in one frame was a pair of 40 ms frames every ~5 s on big worlds); {s_prefabs.Count} prefab(s)");
            }
        }

        // ---- diagnostics, rebuild lengths ---------------------------------
        private static int p_cycles, p_slices, p_calls;
        private static double p_worstSlice;
        private static float s_cycleStart, s_lastCycleSec, s_nextReport;

        // The whole walk: one prefab per call, walked to the end.
        private static void Step()
        {
            Vector3 rp = ZNet.instance.GetReferencePosition();
            string prefab = s_prefabs[s_idx];
            float maxSq = s_distance.TryGetValue(prefab, out float max) ? max * max : 0f;
            s_scan.Clear();
            int iterIdx = 0;
            s_sliceWatch.Restart(); // final pass's elapsed is this prefab's
            // Each call walks one whole prefab with no time budget, so n prefabs take n create
            // passes.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, s_scan, ref iterIdx))
            {
                p_calls++;
            }
            p_calls++;
            for (int k = 0; k < s_scan.Count; k++)
            {
                ZDO z = s_scan[k];
                if (z == null) continue;
                // Squared distances avoid a square root. Example: a 300 m ceiling compares against
                // 90000.
                if ((rp - z.GetPosition()).sqrMagnitude > maxSq) continue;
                s_build.Add(z);
            }
            s_scan.Clear();
            Slice(s_sliceWatch);
            if (++s_idx < s_prefabs.Count) return;
            FinishCycle();
        }

        // The sliced path: the iterative walk resumes across create passes
        // and stops once the slice budget is spent.
        private static void StepSliced()
        {
            Vector3 rp = ZNet.instance.GetReferencePosition();
            s_sliceWatch.Restart();
            // Example: a Stopwatch.Frequency of 10,000,000 ticks/s gives a budget of 10,000 ticks.
            long sliceTicksLocal = (long)(SliceMs * System.Diagnostics.Stopwatch.Frequency / 1000.0);
            while (s_idx < s_prefabs.Count)
            {
                string prefab = s_prefabs[s_idx];
                // s_iterIdx persists across passes, so the walk resumes where the budget ran out.
                // s_scan keeps accumulating until the walk reports done.
                bool done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, s_scan, ref s_iterIdx);
                p_calls++;
                if (done)
                {
                    float maxSq = s_distance.TryGetValue(prefab, out float max) ? max * max : 0f;
                    for (int k = 0; k < s_scan.Count; k++)
                    {
                        ZDO z = s_scan[k];
                        if (z == null) continue;
                        if ((rp - z.GetPosition()).sqrMagnitude > maxSq) continue;
                        s_build.Add(z);
                    }
                    s_scan.Clear();
                    s_idx++;
                    s_iterIdx = 0;
                }
                // The budget is checked only after a chunk call. At least one call runs per pass,
                // and a slice can overrun by one chunk.
                if (s_sliceWatch.ElapsedTicks >= sliceTicksLocal)
                    break;
            }
            Slice(s_sliceWatch);
            if (s_idx >= s_prefabs.Count) FinishCycle();
        }

        private static void Slice(System.Diagnostics.Stopwatch sw)
        {
            double ms = sw.ElapsedTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            p_slices++;
            if (ms > p_worstSlice) p_worstSlice = ms;
        }

        private static void FinishCycle()
        {
            Cached.Clear();
            // Cached is replaced only when a rebuild completes, so readers see the previous
            // complete set while a rebuild runs.
            Cached.AddRange(s_build);
            s_build.Clear();
            s_scanActive = false;
            s_lastCycleSec = UnityEngine.Time.unscaledTime - s_cycleStart;
            p_cycles++;
            if (Sliced) s_timer = 0f; // the sliced mode's clock resets here
        }

        private static void Report()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (now < s_nextReport) return;
            if (s_nextReport > 0f && EasyBakeLog.DebugOn())
                EasyBakeLog.Debug($"[DistantPrefabs] last 30 s: " +
                    $"{p_cycles} rebuild cycle(s) (last took {s_lastCycleSec:0.0} s), " +
                    $"{p_slices} slice(s) / {p_calls} sector-chunk call(s), worst slice {p_worstSlice:0.00} ms, " +
                    $"{(Sliced ? "sliced" : "WHOLE WALK per pass")}; " +
                    $"{s_distance.Count} prefab(s) registered, {Cached.Count} cached in range{(s_scanActive ? ", a cycle is running" : "")}");
            s_nextReport = now + 30f;
            p_cycles = p_slices = p_calls = 0;
            p_worstSlice = 0;
        }
    }

    // The drive, as a prefix so it runs before the pass, and a finalizer
    // that keeps the flag scoped to this call however the pass unwinds.
    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    internal static class EbmDistantPrefabs_Arm
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            using (EbmPatchMarkers.DistantArm.Auto())
                EbmDistantPrefabs.Arm();
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(System.Exception __exception)
        {
            EbmDistantPrefabs.Injecting = false;
            return __exception;
        }
    }
}
