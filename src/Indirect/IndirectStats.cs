/*
 * Collects what the indirect renderer reports during a frame through the Note methods into window
 * totals. FrameEnd is called once a frame to close that frame; once 30 s of real time have passed
 * it logs per-frame averages under Debug and starts a new window. Alongside this, a census of
 * scene MeshRenderers walks a FindObjectsByType snapshot 2000 entries at a time. A queued chain
 * through a reflected scheduler method drives it when one can be queued, otherwise time-boxed
 * steps from FrameEnd do. A token stops stale chain steps, and a scene unload drops the scan and
 * reopens the window.
 */
using System.Text;
using BepInEx.Configuration;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelriNia.EasyBake.Indirect
{
    // What the indirect path draws a frame: per view, calls, instances and triangles, averaged
    // over 30 s and logged under Debug.
    internal static class IndirectStats
    {
        /// <summary>
        /// Views 1 to 4 are the shadow cascades, matching ViewNames; any index outside 0 to 4 is
        /// counted as view 5, so Views is 6.
        /// </summary>
        internal const int ViewCamera = 0, ViewOther = 5;
        private static readonly string[] ViewNames = { "camera", "cascade 1", "cascade 2", "cascade 3", "cascade 4", "other" };
        private const int Views = ViewOther + 1;
        private const float WindowSeconds = 30f;
        /// <summary>
        /// Renderers examined per Slice call; ScanStep runs whole slices, so one slice may run past
        /// the budget.
        /// </summary>
        private const int SliceSize = 2000;
        /// <summary>
        /// Per-frame time box for ScanStep; the loop always runs at least one slice before checking
        /// it.
        /// </summary>
        private const double SliceBudgetMs = 0.25;

        /// <summary>
        /// Window sums indexed by view; Build divides them by the frame count to get per-frame
        /// figures.
        /// </summary>
        private static readonly long[] s_batches = new long[Views], s_instances = new long[Views],
            s_tris = new long[Views];
        private static readonly int[] s_viewFrames = new int[Views];
        private static readonly bool[] s_viewThisFrame = new bool[Views];
        /// <summary>
        /// Window sums reported by NoteHeld and NoteLegacy, cleared in Reset.
        /// </summary>
        private static long s_held, s_legacyTris, s_legacyCalls;
        private static int s_frames;
        private static float s_windowStart = -1f;
        private static readonly StringBuilder s_sb = new StringBuilder(512);
        private static string s_state;
        private static string s_scanBy = "own slices";

        // Draw calls a frame split by source, with Unity's own draw call counter as the total
        // when this build publishes it.
        internal static bool SplitOn;
        /// <summary>
        /// Split draw call sums, added every frame whether or not SplitOn is set; AppendSplit
        /// clears them after each log line.
        /// </summary>
        private static long s_splitCam, s_splitSun, s_splitCasc, s_splitLocal, s_splitOther, s_splitGrass, s_splitLegacy, s_splitImp;
        /// <summary>
        /// Default until started, so Valid is false when StartNew threw or was never called and
        /// SplitFrame adds nothing.
        /// </summary>
        private static ProfilerRecorder s_totalDraws;
        private static bool s_totalStarted;
        private static long s_totalSum;
        private static int s_totalFrames;
        // How many frames a started chain may run without a scan slice before own slices take
        // over.
        private const int StuckFrames = 300;

        // Vanilla renderer census, a Debug only diagnostic: how many enabled MeshRenderers are
        // visible, hidden by forceRenderingOff, under an enabled LODGroup and not drawn, or
        // off-screen.
        private static MeshRenderer[] s_scanArray;
        /// <summary>
        /// Running census counters; s_scanVisible and s_scanTotal only receive results once a scan
        /// finishes, so a log line never shows a half-counted scan.
        /// </summary>
        private static int s_scanIndex, s_scanVisible, s_scanTotal, s_scanCounting, s_scanEnabled;
        private static int s_lastSliceFrame;
        /// <summary>
        /// The s_scan counters grow during a scan, and the s_last copies hold the result of the
        /// last finished one.
        /// </summary>
        private static int s_scanForced, s_scanLodHeld, s_scanOffscreen, s_lastForced, s_lastLodHeld, s_lastOffscreen;
        private static bool s_scanDone, s_scanStarted;
        // Whether a scheduler chain owns this window's slices and stamps their frames.
        private static bool s_schedulerUsed;
        // No chain this window once the scheduler proved unusable or went stuck.
        private static bool s_scheduleBroken;
        private static bool s_scenesHooked;

        internal static void NoteView(int view, int batchesDrawn, long instances, long tris)
        {
            // A view of 7 or -1 is counted as other, while EbmRenderCensus still receives the view
            // number as given.
            int v = view >= 0 && view < ViewOther ? view : ViewOther;
            s_batches[v] += batchesDrawn;
            s_instances[v] += instances;
            s_tris[v] += tris;
            s_viewThisFrame[v] = true;
            if (EbmRenderCensus.On) EbmRenderCensus.NoteView(view, instances, tris);
        }
        /// <summary>
        /// Summed over the window; Build compares it with camera instances to give a percentage.
        /// </summary>
        internal static void NoteHeld(long held) => s_held += held;
        internal static void NoteLegacy(long tris, int calls) { s_legacyTris += tris; s_legacyCalls += calls; }

        /// <summary>
        /// Adds one frame's draw calls split by target: camera, sun-only shadows, cascades and
        /// local lights.
        /// </summary>
        internal static void NoteDrawSplit(int cam, int sunOnly, int cascades, int lights)
        {
            if (EbmRenderCensus.On) EbmRenderCensus.NoteSplit(cam, sunOnly, cascades, lights);
            s_splitCam += cam;
            s_splitSun += sunOnly;
            s_splitCasc += cascades;
            s_splitLocal += lights;
        }
        internal static void NoteSplitOther(int n)
        {
            s_splitOther += n;
            if (EbmRenderCensus.On) EbmRenderCensus.NoteOther(n);
        }
        internal static void NoteSplitGrass(int n)
        {
            s_splitGrass += n;
            if (EbmRenderCensus.On) EbmRenderCensus.NoteGrass(n);
        }
        internal static void NoteSplitLegacy(int n)
        {
            s_splitLegacy += n;
            if (EbmRenderCensus.On) EbmRenderCensus.NoteLegacy(n);
        }
        internal static void NoteSplitImpostors(int n)
        {
            s_splitImp += n;
            if (EbmRenderCensus.On) EbmRenderCensus.NoteImpostors(n);
        }

        /// <summary>
        /// Runs only while SplitOn is set, once a frame from FrameEnd, adding the recorder's last
        /// frame total to the window sum.
        /// </summary>
        private static void SplitFrame()
        {
            if (!s_totalStarted)
            {
                // Set before the attempt, so a failing StartNew is not retried every frame; Reset
                // clears it only while SplitOn is off.
                s_totalStarted = true;
                try { s_totalDraws = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame); }
                catch (System.Exception e) { EasyBakeLog.Debug("[Indirect] Unity's draw call counter could not start: " + e.Message); }
            }
            // LastValue is the previous frame's summed draw call count, because the recorder sums
            // all samples in a frame.
            if (s_totalDraws.Valid)
            {
                s_totalSum += s_totalDraws.LastValue;
                s_totalFrames++;
            }
        }

        /// <summary>
        /// f is the frame count, so each sum becomes a per-frame average; known adds all sources
        /// EBM itself submitted.
        /// </summary>
        private static void AppendSplit(StringBuilder sb, double f)
        {
            long known = s_splitCam + s_splitSun + s_splitCasc + s_splitLocal + s_splitOther + s_splitGrass + s_splitLegacy + s_splitImp;
            sb.Append(". Draw calls a frame by source: indirect camera ").Append((s_splitCam / f).ToString("F0"))
              .Append(", indirect sun shadows ").Append((s_splitSun / f).ToString("F0"))
              .Append(", indirect cascades ").Append((s_splitCasc / f).ToString("F0"))
              .Append(", indirect lights ").Append((s_splitLocal / f).ToString("F0"))
              .Append(", other cameras ").Append((s_splitOther / f).ToString("F0"))
              .Append(", grass ").Append((s_splitGrass / f).ToString("F0"))
              .Append(", legacy instanced ").Append((s_splitLegacy / f).ToString("F0"))
              .Append(", impostors ").Append((s_splitImp / f).ToString("F0"))
              .Append("; EBM submitted ").Append((known / f).ToString("F0"))
              .Append("; far buildings up to ").Append(BelriNia.EasyBake.Far.FarBuildings.S.Draws)
              .Append(" chunk(s), each a Unity renderer, so inside the rest");
            // With a Unity average of 1500 and known of 30000 over 30 frames (1000 a frame), the
            // rest is 500; it is clamped at zero when EBM's count is higher.
            if (s_totalFrames > 0 && s_totalSum > 0)
            {
                double unity = (double)s_totalSum / s_totalFrames;
                sb.Append("; Unity total ").Append(unity.ToString("F0"))
                  .Append(", the rest (skinned, particles, terrain, uncovered pieces, far chunks, sky, extra forward light passes) ")
                  .Append(System.Math.Max(0.0, unity - known / f).ToString("F0"));
            }
            else sb.Append("; Unity's total not published by this build, so the rest is not known");
            // Cleared after each log line so the next window starts its split from zero.
            s_splitImp = s_splitLegacy = s_splitGrass = s_splitOther = s_splitLocal = s_splitCasc = s_splitSun = s_splitCam = 0;
            s_totalSum = 0;
            s_totalFrames = 0;
        }

        /// <summary>
        /// Logs a state line only when the reason changes, so repeated reports of the same state
        /// stay silent.
        /// </summary>
        internal static void NoteState(string why)
        {
            if (string.IsNullOrEmpty(why) || why == s_state) return;
            s_state = why;
            EasyBakeLog.Info("[Indirect] state: " + why);
        }

        /// <summary>
        /// Must run once at the end of every frame: it turns the per-view flags into frame counts,
        /// which Build uses to name views drawn in only some frames.
        /// </summary>
        internal static void FrameEnd()
        {
            for (int i = 0; i < Views; i++)
            {
                if (s_viewThisFrame[i]) { s_viewFrames[i]++; s_viewThisFrame[i] = false; }
            }
            s_frames++;
            if (SplitOn) SplitFrame();
            float now = Time.realtimeSinceStartup;
            // A negative start marks the first frame or a scene unload; HookScenes subscribes only
            // once, and StartScan begins the census.
            if (s_windowStart < 0f) { s_windowStart = now; HookScenes(); StartScan(); }
            if (s_scanArray != null && !s_schedulerUsed)
            {
                // Sliced at a small budget a frame when no scheduler chain drives the scan.
                ScanStep(SliceBudgetMs);
            }
            else if (s_scanArray != null && Time.frameCount - s_lastSliceFrame > StuckFrames)
            {
                // A scheduler chain that stopped running slices hands the scan to own slices.
                EasyBakeLog.Debug($"[Indirect] Core scheduler ran no scan slice for {StuckFrames} frames: own slices from now");
                // Bumping the token makes any step still queued return at once. s_scheduleBroken
                // stays set once set, so ScheduleChain refuses and later windows use own slices.
                s_chainToken = unchecked(s_chainToken + 1);
                s_schedulerUsed = false;
                s_scheduleBroken = true;
                s_scanBy = "own slices after a stuck scheduler chain";
            }
            // The window is real time, not frames, so at 60 fps a line covers about 1800 frames.
            float seconds = now - s_windowStart;
            if (seconds < WindowSeconds) return;
            if (EasyBakeLog.DebugOn()) EasyBakeLog.Debug(Build(seconds));
            Reset(now);
        }

        /// <summary>
        /// Builds the Debug line from window sums; it runs only when Debug logging is on, and Reset
        /// follows either way.
        /// </summary>
        private static string Build(float seconds)
        {
            // Max(1, ...) keeps a zero-frame window from dividing by zero.
            double f = System.Math.Max(1, s_frames);
            StringBuilder sb = s_sb;
            sb.Length = 0;
            sb.Append("[Indirect] last ").Append(seconds.ToString("F0")).Append(" s, ")
              .Append(s_frames).Append(" frames, a frame: ");
            long drawnTris = 0;
            bool any = false;
            // drawnTris sums every view, since a view with no frames holds zero; views without
            // frames are left out of the text.
            for (int view = 0; view < Views; view++)
            {
                drawnTris += s_tris[view];
                if (s_viewFrames[view] == 0) continue;
                if (any) sb.Append("; ");
                any = true;
                sb.Append(ViewNames[view]).Append(' ').Append((s_batches[view] / f).ToString("F0"))
                  .Append(" batches, ").Append((s_instances[view] / f).ToString("F0"))
                  .Append(" inst, ").Append((s_tris[view] / f / 1000.0).ToString("F0")).Append("k tris");
                if (s_viewFrames[view] < s_frames) sb.Append(" (in ").Append(s_viewFrames[view]).Append(" frames)");
            }
            if (!any) sb.Append("no indirect draws");
            // The percentage uses window sums, so frames cancel: 50000 camera instances against
            // 200000 held gives 25%.
            if (s_held > 0)
                sb.Append(". Held ").Append((s_held / f).ToString("F0"))
                  .Append(" inst, camera submitted ").Append((s_instances[ViewCamera] / f).ToString("F0"))
                  .Append(" (").Append((100.0 * s_instances[ViewCamera] / s_held).ToString("F0")).Append("%)");
            sb.Append(". By source: indirect ").Append((drawnTris / f / 1000.0).ToString("F0"))
              .Append("k tris in ");
            long allCalls = 0;
            for (int view = 0; view < Views; view++) allCalls += s_batches[view];
            sb.Append((allCalls / f).ToString("F0"))
              .Append(" draws; EBM legacy ").Append((s_legacyTris / f / 1000.0).ToString("F0"))
              .Append("k tris in ").Append((s_legacyCalls / f).ToString("F0")).Append(" calls; vanilla MeshRenderers ");
            if (s_scanDone)
                sb.Append(s_scanVisible).Append(" visible of ").Append(s_scanTotal)
                  .Append(" enabled: ").Append(s_lastForced).Append(" hidden by forceRenderingOff (coverage), ")
                  .Append(s_lastLodHeld).Append(" under an enabled LODGroup not drawn (other level / off-screen), ")
                  .Append(s_lastOffscreen).Append(" off-screen (once this window, ").Append(s_scanBy).Append(')');
            else if (!s_scanStarted) sb.Append("not counted (the scan runs only while Debug logging is on at the window start)");
            else sb.Append("scan not finished this window (").Append(s_scanIndex).Append('/')
                  .Append(s_scanArray != null ? s_scanArray.Length : 0).Append(')');
            AppendSplit(sb, f);
            sb.Append(". State: ").Append(s_state ?? "not reported");
            return sb.ToString();
        }

        /// <summary>
        /// Clears the window sums and restarts the census, so each window's line reflects one scan
        /// begun at its start.
        /// </summary>
        private static void Reset(float now)
        {
            System.Array.Clear(s_batches, 0, Views);
            System.Array.Clear(s_instances, 0, Views);
            System.Array.Clear(s_tris, 0, Views);
            System.Array.Clear(s_viewFrames, 0, Views);
            s_legacyCalls = s_legacyTris = s_held = 0;
            s_frames = 0;
            s_windowStart = now;
            // While splitting is off, the split sums are cleared and the recorder is disposed, so
            // turning SplitOn back on starts a new recorder in SplitFrame.
            if (!SplitOn)
            {
                s_splitImp = s_splitLegacy = s_splitGrass = s_splitOther = s_splitLocal = s_splitCasc = s_splitSun = s_splitCam = 0;
                s_totalSum = 0;
                s_totalFrames = 0;
                if (s_totalStarted)
                {
                    s_totalStarted = false;
                    if (s_totalDraws.Valid) s_totalDraws.Dispose();
                }
            }
            StartScan();
        }

        /// <summary>
        /// New token first, so a chain from the previous scan exits on its next step.
        /// </summary>
        private static void StartScan()
        {
            s_chainToken = unchecked(s_chainToken + 1);
            s_scanArray = null;
            s_scanIndex = s_scanCounting = s_scanEnabled = 0;
            s_scanDone = false;
            s_schedulerUsed = false;
            s_scanForced = s_scanLodHeld = s_scanOffscreen = 0;
            // Counted only while Debug logging is on and the census setting allows it.
            s_scanStarted = EasyBakeLog.DebugOn() && BelriNiaPlugin.RendererCensus != null && BelriNiaPlugin.RendererCensus.Value;
            if (!s_scanStarted) return;
            // A snapshot taken once per window; renderers created later are not counted until the
            // next window.
            s_scanArray = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            s_lastSliceFrame = Time.frameCount;
            s_schedulerUsed = ScheduleChain();
            s_scanBy = s_schedulerUsed ? "Core scheduler" : "own slices";
        }

        /// <summary>
        /// The handler resets s_windowStart to -1, so the next FrameEnd takes the first-frame path
        /// and begins a new scan.
        /// </summary>
        private static void HookScenes()
        {
            if (s_scenesHooked) return;
            s_scenesHooked = true;
            // An unloaded scene drops the running scan, the next frame starts a new window.
            SceneManager.sceneUnloaded += _ =>
            {
                s_chainToken = unchecked(s_chainToken + 1);
                s_scanArray = null;
                s_scanDone = false;
                s_scanStarted = false;
                s_schedulerUsed = false;
                s_windowStart = -1f;
            };
        }

        // A slice of FindObjectsByType order. A renderer destroyed between slices reads as null
        // and is skipped.
        private static bool Slice()
        {
            // A null array means no scan is running or it was dropped, which counts as done, so
            // chain steps and ScanStep stop.
            MeshRenderer[] all = s_scanArray;
            if (all == null) return true;
            s_lastSliceFrame = Time.frameCount;
            int end = System.Math.Min(all.Length, s_scanIndex + SliceSize);
            for (int i = s_scanIndex; i < end; i++)
            {
                MeshRenderer mr = all[i];
                if (mr == null || !mr.enabled) continue;
                s_scanEnabled++;
                // Checked before isVisible, so a renderer switched off through forceRenderingOff
                // is counted as hidden and never as visible.
                if (mr.forceRenderingOff) { s_scanForced++; continue; }
                if (mr.isVisible) { s_scanCounting++; continue; }
                // GetComponentInParent includes the renderer's own object; an invisible renderer
                // with no enabled LODGroup counts as off-screen.
                LODGroup group = mr.GetComponentInParent<LODGroup>();
                if (group != null && group.enabled) s_scanLodHeld++; else s_scanOffscreen++;
            }
            s_scanIndex = end;
            // Returns false mid-scan; on the last slice the running counts are published and the
            // array released.
            if (end < all.Length) return false;
            s_scanVisible = s_scanCounting;
            s_scanTotal = s_scanEnabled;
            s_scanDone = true;
            s_lastForced = s_scanForced;
            s_lastLodHeld = s_scanLodHeld;
            s_lastOffscreen = s_scanOffscreen;
            s_scanArray = null;
            return true;
        }

        private static readonly System.Diagnostics.Stopwatch s_watch = new System.Diagnostics.Stopwatch();

        // Time boxed slices, used when no scheduler chain drives the scan.
        private static void ScanStep(double budgetMs)
        {
            if (s_scanDone || s_scanArray == null) return;
            s_watch.Restart();
            // Repeats slices until the scan finishes or 0.25 ms pass; with 2000 entries a slice, a
            // 10000-renderer scene may take several frames.
            do
            {
                if (Slice()) break;
            } while (s_watch.Elapsed.TotalMilliseconds < budgetMs);
        }

        // One chain through Core's FrameBudgetScheduler at Low, one bounded item a step,
        // re-queued at its back while the array lasts. false when the scheduler is absent or no
        // queueing call succeeds, own slices then. Reflected, drops out quietly on the first
        // failing call.
        private static System.Reflection.MethodInfo s_schedule;
        private static object s_low;
        private static bool s_scheduleLooked;
        // Invalidates a running chain on a new scan and on scene unload, queued steps with a
        // stale token exit.
        private static int s_chainToken;

        /// <summary>
        /// Returns true only when a first step was queued; FrameEnd then skips own slices for this
        /// scan.
        /// </summary>
        private static bool ScheduleChain()
        {
            if (!s_scheduleLooked)
            {
                s_scheduleLooked = true;
                try
                {
                    System.Type frame = null, priority = null;
                    if (frame != null && priority != null)
                    {
                        s_schedule = frame.GetMethod("Schedule",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                            null, new[] { priority, typeof(System.Action) }, null);
                        s_low = System.Enum.Parse(priority, "Low");
                    }
                }
                catch (System.Exception e)
                {
                    s_schedule = null;
                    EasyBakeLog.Debug("[Indirect] Core scheduler not usable, own slices: " + e.Message);
                }
                EasyBakeLog.Debug("[Indirect] vanilla renderer scan: " + (s_schedule != null
                    ? "through Core's FrameBudgetScheduler (Low)"
                    : "own slices, " + SliceBudgetMs + " ms a frame (no Core scheduler)"));
            }
            // With no scheduler method, a broken chain or no array to scan, the caller falls back
            // to own slices.
            if (s_schedule == null || s_scheduleBroken || s_scanArray == null) return false;
            // Captured by the step, so any later StartScan, stuck hand-off or scene unload makes
            // it stale.
            int token = s_chainToken;
            System.Action step = null;
            // Each run does one Slice and queues itself again while entries remain; the lambda
            // refers to itself through step.
            step = () =>
            {
                if (token != s_chainToken) return;
                if (Slice()) return;
                // A failed re-queue clears s_schedulerUsed, so FrameEnd continues the same scan
                // with own slices from the next frame.
                if (!Queue(step)) s_schedulerUsed = false;
            };
            if (Queue(step)) return true;
            EasyBakeLog.Debug("[Indirect] Core scheduler call failed, own slices from now");
            return false;
        }

        private static readonly object[] s_args = new object[2];

        /// <summary>
        /// Reuses one argument array for every call; an exception clears s_schedule, so all later
        /// calls return false.
        /// </summary>
        private static bool Queue(System.Action step)
        {
            if (s_schedule == null) return false;
            try { s_args[0] = s_low; s_args[1] = step; s_schedule.Invoke(null, s_args); return true; }
            catch { s_schedule = null; return false; }
        }
    }
}
