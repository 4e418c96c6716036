/*
 * Runs Far's main-thread work from one hidden component that is created on the first successful
 * Register call and kept across scene loads. Each Update drains EbmFarJobs, then calls every
 * registered part's update callback; each LateUpdate calls the late callbacks and, every 30 s of
 * unscaled time, logs per-part averages and worst calls. Parts sit in a static list keyed by name,
 * and a part whose callback throws is switched off so the others keep running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Profiler = Unity.Profiling.ProfilerMarker;

namespace BelriNia.EasyBake.Far
{
    // Far's per-frame work: drains Far's own jobs, then runs every registered part in
    // Update and LateUpdate, each timed on its own counters.
    [DefaultExecutionOrder(31000)]
    internal sealed class FarRunner : MonoBehaviour
    {
        // Server build = no renderer = no far LOD work.
        public static bool Client => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        private sealed class Part
        {
            public string Name;
            public Action Update;
            public Action Late;
            public bool ServerToo;
            public bool Off;
            public Profiler MarkUpdate, MarkLate;
            /// <summary>
            /// Ticks sums Stopwatch ticks across both Update and LateUpdate calls; Worst is the
            /// longest single call, not the longest frame.
            /// </summary>
            public long Ticks, Worst;
            public int Frames;
            public int LastFrame = -1;
        }

        private static readonly List<Part> s_parts = new List<Part>();
        private static FarRunner s_instance;
        /// <summary>
        /// The jobs drain is timed on this Part, which is not in s_parts, so Run never calls it and
        /// Report lists it on its own.
        /// </summary>
        private static readonly Part s_jobs = new Part { Name = "FarJobs" };
        private static readonly Profiler s_markJobs = new Profiler("EBM Far: jobs drain");
        private static float s_nextLog;

        /// <summary>
        /// A repeated name swaps in the new callbacks and clears Off, so re-registering revives a
        /// part that failed, and its counters and profiler markers carry over. A null or empty name
        /// is ignored.
        /// </summary>
        public static void Register(string name, Action update, Action late, bool serverToo = false)
        {
            if (string.IsNullOrEmpty(name)) return;
            foreach (var p in s_parts)
                if (p.Name == name)
                {
                    p.Update = update; p.Late = late; p.ServerToo = serverToo; p.Off = false;
                    return;
                }
            s_parts.Add(new Part { Name = name, Update = update, Late = late, ServerToo = serverToo,
                                   MarkUpdate = new Profiler("EBM Far: " + name),
                                   MarkLate = new Profiler("EBM Far late: " + name) });
            if (s_instance == null)
            {
                var go = new GameObject("GalreLio_FarRunner") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<FarRunner>();
            }
        }

        private void Update()
        {
            long mt = EbmSelfCost.T();
            try { UpdateInner(); }
            finally { EbmSelfCost.Acc(2, mt); }
        }

        private void UpdateInner()
        {
            // Jobs first, to Far's own counters.
            long t0 = Stopwatch.GetTimestamp();
            // A throwing drain is logged and skipped for this frame only, and its time is still
            // counted.
            try { using (s_markJobs.Auto()) EbmFarJobs.Drain(); }
            catch (Exception e) { EasyBakeLog.Warn("[Far] jobs failed this frame: " + e.GetType().Name + ": " + e.Message); }
            Count(s_jobs, Stopwatch.GetTimestamp() - t0);

            for (int i = 0; i < s_parts.Count; i++)
                Run(s_parts[i], s_parts[i].Update, late: false);
        }

        private void LateUpdate()
        {
            long mt = EbmSelfCost.T();
            try { LateUpdateInner(); }
            finally { EbmSelfCost.Acc(3, mt); }
        }

        private void LateUpdateInner()
        {
            for (int i = 0; i < s_parts.Count; i++)
                Run(s_parts[i], s_parts[i].Late, late: true);

            // The first pass only zeroes the counters, so start-up frames never enter a report;
            // after that, each 30 s report also starts a new window.
            if (s_nextLog <= 0f) { s_nextLog = Time.unscaledTime + 30f; ResetAll(); }
            else if (Time.unscaledTime >= s_nextLog) { s_nextLog = Time.unscaledTime + 30f; Report(); }
        }

        private static void Run(Part p, Action a, bool late)
        {
            // Skipped parts are not timed, so a part that never runs has zero frames and is left
            // out of the report.
            if (a == null || p.Off || (!p.ServerToo && !Client)) return;
            long t0 = Stopwatch.GetTimestamp();
            try { using (late ? p.MarkLate.Auto() : p.MarkUpdate.Auto()) a(); }
            catch (Exception e)
            {
                // Off stays set until Register is called again with the same name; the failing
                // call's time is still counted below.
                p.Off = true;
                EasyBakeLog.Warn("[Far] " + p.Name + " failed and is off until the game restarts: "
                    + e.GetType().Name + ": " + e.Message);
                EasyBakeLog.Debug("[Far] " + p.Name + " failure: " + e);
            }
            Count(p, Stopwatch.GetTimestamp() - t0);
        }

        private static void Count(Part p, long d)
        {
            p.Ticks += d;
            if (d > p.Worst) p.Worst = d;
            int frame = Time.frameCount;
            // Update and LateUpdate count into the same Part, but each frame is tallied once, so
            // the average covers both: 300 update ticks and 100 late ticks in one frame give Ticks
            // 400 and Frames 1.
            if (p.LastFrame != frame) { p.LastFrame = frame; p.Frames++; }
        }

        private static void ResetAll()
        {
            foreach (var p in s_parts) { p.Ticks = 0; p.Worst = 0; p.Frames = 0; }
            s_jobs.Ticks = 0; s_jobs.Worst = 0; s_jobs.Frames = 0;
        }

        // Debug channel, every 30 s.
        private static void Report()
        {
            if (s_parts.Count == 0) return;
            // Converts Stopwatch ticks to microseconds: at a frequency of 10,000,000 Hz this is
            // 0.1, so 50,000 ticks over 100 frames reports an average of 50 us.
            double toUs = 1e6 / Stopwatch.Frequency;
            var line = new List<string>();
            if (s_jobs.Frames > 0)
            {
                line.Add(string.Format("FarJobs avg {0:0} us a frame, worst {1:0} us",
                    s_jobs.Ticks * toUs / s_jobs.Frames, s_jobs.Worst * toUs));
                s_jobs.Ticks = 0; s_jobs.Worst = 0; s_jobs.Frames = 0;
            }
            foreach (var p in s_parts)
            {
                // Parts not timed in this window are omitted; a part switched off partway through
                // still shows, marked (off).
                if (p.Frames == 0) continue;
                line.Add(string.Format("{0} avg {1:0} us a frame, worst {2:0} us{3}",
                    p.Name, p.Ticks * toUs / p.Frames, p.Worst * toUs, p.Off ? " (off)" : ""));
                p.Ticks = 0; p.Worst = 0; p.Frames = 0;
            }
            if (line.Count > 0) EasyBakeLog.Debug("[Far] main thread, last 30 s: " + string.Join("; ", line.ToArray()));
        }
    }
}
