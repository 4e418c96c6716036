/*
 * Collects bake timings from one shared Stopwatch and writes them as debug log lines. A zone is
 * measured by calling BeginZone, then Mark at the end of each phase, which charges the ticks since
 * the previous Mark or BeginZone to that phase, then EndZone. EndZone folds the zone into running
 * totals, logs a zone line, and adds a totals line every 20 zones. Separate Note methods record
 * instance-look time, classification counts and the suppress and classify slice episodes, and the
 * zone line includes the classification split from ClassifyShare. The marker classes further down
 * only hold Unity ProfilerMarker instances named for bake, save, check, draw, update and walk
 * steps.
 */
using System.Diagnostics;
using BepInEx.Configuration;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelriNia.EasyBake
{
    // Bake profile instrumentation: per-zone phase timings and totals, logged at debug level.
    internal static class BakeProfile
    {
        /// <summary>
        /// Started when the class is first used; every tick value in this class comes from it, and
        /// Ms turns ticks into milliseconds with Stopwatch.Frequency.
        /// </summary>
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        /// <summary>
        /// Count is not a phase: it sizes the per-phase arrays, so any new phase has to go before
        /// it.
        /// </summary>
        internal enum Phase
        {
            InstanceGroups, Collect, GroupCover, CombineArrays, CombineNative, Objects, Suppress, Vegetation, Other, Count
        }
        /// <summary>
        /// Ticks per phase for the zone in progress; BeginZone clears them and EndZone adds them to
        /// s_total.
        /// </summary>
        static readonly long[] s_zone = new long[(int)Phase.Count];
        static readonly long[] s_total = new long[(int)Phase.Count];

        /// <summary>
        /// Tick reading at the previous BeginZone or Mark, so each phase is charged for everything
        /// since the last boundary, not only its own code.
        /// </summary>
        static long s_last;
        static int s_zMeshes, s_zSources, s_zObjects;
        static long s_zVerts;
        static int s_zones, s_tMeshes, s_tSources, s_tObjects, s_tPieces;
        static long s_tVerts;
        /// <summary>
        /// Counted after the increment in EndZone, so totals are logged after zones 20, 40, 60 and
        /// so on.
        /// </summary>
        const int TotalEvery = 20;

        /// <summary>
        /// Clears the zone tallies, the instance split and the prepared-group notes so a zone line
        /// does not show the previous zone's values, then sets the phase boundary to now; it has to
        /// run before the zone's first Mark.
        /// </summary>
        internal static void BeginZone()
        {
            for (int i = 0; i < s_zone.Length; i++) s_zone[i] = 0;
            s_zMeshes = s_zSources = s_zObjects = 0;
            s_zVerts = 0;
            s_zGroups = s_zInlineTicks = s_zLoop = 0;
            s_zPrepared = false; s_zPrepWhy = null; s_zRechecked = 0;
            s_last = s_clock.ElapsedTicks;
        }

        /// <summary>
        /// Closes the current phase: the ticks since the last boundary go to phase, and the
        /// optional counts are added to the zone tallies. Example: BeginZone at tick 1000,
        /// Mark(Collect) at 1500 and Mark(CombineNative) at 4000 charge 500 ticks to Collect and
        /// 2500 to CombineNative.
        /// </summary>
        internal static void Mark(Phase phase, int meshes = 0, int sourceMeshes = 0, int vertices = 0, int gameObjects = 0)
        {
            long now = s_clock.ElapsedTicks;
            s_zone[(int)phase] += now - s_last;
            s_last = now;
            s_zMeshes += meshes;
            s_zSources += sourceMeshes;
            s_zVerts += vertices;
            s_zObjects += gameObjects;
        }

        /// <summary>
        /// Adds the zone's phase ticks and tallies to the totals, then logs one zone line from
        /// Split and ClassifyShare; of the arguments only pieces is kept in the totals, while
        /// candidates, contributions and batches appear only in this zone's line.
        /// </summary>
        internal static void EndZone(Vector2s coord, int pieces, int candidates, int contributions, int batches)
        {
            for (int i = 0; i < s_zone.Length; i++) s_total[i] += s_zone[i];
            s_zones++;
            s_tMeshes += s_zMeshes;
            s_tSources += s_zSources;
            s_tVerts += s_zVerts;
            s_tObjects += s_zObjects;
            s_tPieces += pieces;
            EasyBakeLog.Debug($"[BakeProfile] zone ({coord.x},{coord.y}): {Split(s_zone)}; pieces {pieces}, candidates {candidates}, " +
                              $"contributions {contributions}, batches {batches}, combined meshes {s_zMeshes} " +
                              $"from {s_zSources} source meshes, {s_zVerts} vertices, {s_zObjects} GameObjects; " +
                              ClassifyShare());
            // The per-vertex figure divides total CombineNative time by total vertices, and the
            // per-source-mesh figure divides Collect plus CombineArrays time by total source
            // meshes; PerUnit prints '-' when a divisor is zero.
            if (s_zones % TotalEvery == 0)
                EasyBakeLog.Debug($"[BakeProfile] total after {s_zones} zones: {Split(s_total)}; pieces {s_tPieces}, " +
                                  $"combined meshes {s_tMeshes} from {s_tSources} source meshes, {s_tVerts} vertices, {s_tObjects} GameObjects; " +
                                  $"per vertex {PerUnit(s_total[(int)Phase.CombineNative], s_tVerts)} us native, " +
                                  $"per source mesh {PerUnit(s_total[(int)Phase.Collect] + s_total[(int)Phase.CombineArrays], s_tSources)} us C# collect+arrays; " +
                                  LookShare());
        }

        // Suppress slices report as running totals across the episode.
        static long s_sliceTicks, s_sliceMax;
        static int s_sliceFrames, s_slicePieces;
        /// <summary>
        /// Adds one frame's suppress slice to running totals that nothing in this class resets, and
        /// tracks the slowest frame. Slices with no pieces are ignored, so they count neither as
        /// frames nor toward the worst frame. A line is logged on every 200th counted frame and
        /// whenever bakesLeft reaches zero.
        /// </summary>
        internal static void NoteSuppressSlice(long ticks, int pieces, int bakesLeft)
        {
            if (pieces == 0)
                return;
            s_sliceTicks += ticks;
            s_slicePieces += pieces;
            s_sliceFrames++;
            if (ticks > s_sliceMax) s_sliceMax = ticks;
            if (s_sliceFrames % 200 == 0 || bakesLeft == 0)
                EasyBakeLog.Debug($"[BakeProfile] suppress slices: {s_slicePieces} pieces over {s_sliceFrames} frames, " +
                                  $"{Ms(s_sliceTicks):0.0} ms total, worst frame {Ms(s_sliceMax):0.0} ms, " +
                                  $"{PerUnit(s_sliceTicks, s_slicePieces)} us per piece, {bakesLeft} bake(s) still queued");
        }

        static long s_lookTicks;
        static int s_lookCalls;
        /// <summary>
        /// Start value for NoteInstanceLook, read from the same clock so the difference is in
        /// Stopwatch ticks.
        /// </summary>
        internal static long Now() { return s_clock.ElapsedTicks; }
        /// <summary>
        /// Adds the ticks since start to the look total and counts one call; LookShare reports the
        /// average in microseconds per call.
        /// </summary>
        internal static void NoteInstanceLook(long start)
        {
            s_lookTicks += s_clock.ElapsedTicks - start;
            s_lookCalls++;
        }
        internal static string LookShare()
        {
            return $"instance look (WearLooks.Resolve) {Ms(s_lookTicks):0.0} ms over {s_lookCalls} pieces " +
                   $"({PerUnit(s_lookTicks, s_lookCalls)} us each)";
        }

        /// <summary>
        /// Per-zone classification notes set by the Note methods below and read only by
        /// ClassifyShare when EndZone builds the zone line.
        /// </summary>
        static int s_zCached, s_zInline;
        static bool s_zPrepared;
        static string s_zPrepWhy;
        static int s_zRechecked;
        static long s_zLoop, s_zInlineTicks, s_zGroups;
        internal static void NoteClassify(int cached, int inline) { s_zCached = cached; s_zInline = inline; }
        /// <summary>
        /// If prepared groups were taken, the line shows how many were re-checked; otherwise it
        /// says groups were built at bake and adds the reason only when NotePrepared passed one.
        /// </summary>
        internal static string ClassifyShare()
        {
            string line = $"classified ahead {s_zCached}, at bake {s_zInline}; " +
                          $"instance = loop {Ms(s_zLoop):0.0} + at-bake classify {Ms(s_zInlineTicks):0.0} + groups {Ms(s_zGroups):0.0} ms; " +
                          (s_zPrepared ? "groups prepared ahead (taken; " + s_zRechecked + " re-checked)"
                                       : "groups built at bake" + (s_zPrepWhy != null ? " (prepared ones not taken: " + s_zPrepWhy + ")" : ""));
            return line;
        }
        /// <summary>
        /// taken picks the branch ClassifyShare prints; why shows only when taken is false and why
        /// is not null.
        /// </summary>
        internal static void NotePrepared(bool taken, string why) { s_zPrepared = taken; s_zPrepWhy = why; }
        internal static void NotePreparedRechecked(int moved) { s_zRechecked = moved; }
        /// <summary>
        /// Stores rather than adds the three values, so only the last call before EndZone is
        /// reported; ClassifyShare converts them as Stopwatch ticks.
        /// </summary>
        internal static void NoteInstanceSplit(long loop, long inline, long groups)
        {
            s_zLoop = loop; s_zInlineTicks = inline; s_zGroups = groups;
        }

        static long s_clsTicks, s_clsMax;
        static int s_clsFrames, s_clsPieces;
        static float s_clsNextLog;
        /// <summary>
        /// Accumulates like NoteSuppressSlice, but logging is further limited to once per 60 s of
        /// unscaled time.
        /// </summary>
        internal static void NoteClassifySlice(long ticks, int pieces, int left)
        {
            if (pieces == 0)
                return;
            s_clsTicks += ticks;
            s_clsPieces += pieces;
            s_clsFrames++;
            if (ticks > s_clsMax) s_clsMax = ticks;
            if (s_clsFrames % 200 == 0 || left == 0)
            {
                float now = Time.unscaledTime;
                // Inside the 60 s window nothing is logged, even when left is zero; the counts
                // were already added above, so the next line that is written still includes these
                // frames.
                if (now < s_clsNextLog)
                    return;
                s_clsNextLog = now + 60f;
                EasyBakeLog.Debug($"[BakeProfile] classify slices: {s_clsPieces} pieces over {s_clsFrames} frames, " +
                                  $"{Ms(s_clsTicks):0.0} ms total, worst frame {Ms(s_clsMax):0.0} ms, " +
                                  $"{PerUnit(s_clsTicks, s_clsPieces)} us per piece, {left} queued");
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 Hz, 25,000
        /// ticks give 2.5 ms.
        /// </summary>
        static double Ms(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }
        /// <summary>
        /// Microseconds per unit to three decimals, or '-' when units is zero or negative so
        /// nothing is divided by zero; 2.5 ms over 500 pieces gives 5.000.
        /// </summary>
        static string PerUnit(long ticks, long units) { return units <= 0 ? "-" : (Ms(ticks) * 1000.0 / units).ToString("0.000"); }
        /// <summary>
        /// Puts every phase except CombineNative and Objects in the C# sum, so the printed total
        /// covers all nine phases; used for both the zone array and the totals array.
        /// </summary>
        static string Split(long[] t)
        {
            // C# = the managed phases; native = CombineMeshes plus bounds;
            // objects = per-group GameObject/renderer creation.
            double cpu = Ms(t[(int)Phase.InstanceGroups] + t[(int)Phase.Collect] + t[(int)Phase.GroupCover] +
                            t[(int)Phase.CombineArrays] + t[(int)Phase.Suppress] + t[(int)Phase.Vegetation] + t[(int)Phase.Other]);
            double native = Ms(t[(int)Phase.CombineNative]);
            double objects = Ms(t[(int)Phase.Objects]);
            var b = new System.Text.StringBuilder();
            b.Append($"total {cpu + native + objects:0.0} ms = C# {cpu:0.0} (");
            b.Append($"instance {Ms(t[(int)Phase.InstanceGroups]):0.0}, collect {Ms(t[(int)Phase.Collect]):0.0}, group/cover {Ms(t[(int)Phase.GroupCover]):0.0}, ");
            b.Append($"arrays {Ms(t[(int)Phase.CombineArrays]):0.0}, suppress {Ms(t[(int)Phase.Suppress]):0.0}, vegetation {Ms(t[(int)Phase.Vegetation]):0.0}, other {Ms(t[(int)Phase.Other]):0.0})");
            b.Append($" + native {native:0.0} (CombineMeshes+bounds) + objects {objects:0.0} (GameObject/renderer)");
            return b.ToString();
        }
    }

    // Profiler marker labels for the bake steps.
    internal static class BakeMarkers
    {
        /// <summary>
        /// Each marker is created once and shared by every use; the string is the sample name the
        /// Unity Profiler shows.
        /// </summary>
        internal static readonly ProfilerMarker CacheCheck = new ProfilerMarker("EBM bake:cache check");
        internal static readonly ProfilerMarker Teardown = new ProfilerMarker("EBM bake:teardown");
        internal static readonly ProfilerMarker HoldReal = new ProfilerMarker("EBM bake:hold real pieces");
        internal static readonly ProfilerMarker ClassifyWait = new ProfilerMarker("EBM bake:classify + prep gate");
        internal static readonly ProfilerMarker Bake = new ProfilerMarker("EBM bake:MeshBaker.Bake");
        internal static readonly ProfilerMarker Verify = new ProfilerMarker("EBM bake:verify");
        internal static readonly ProfilerMarker Announce = new ProfilerMarker("EBM bake:announce + keepalive");
        internal static readonly ProfilerMarker AfterBake = new ProfilerMarker("EBM bake:after bake");
        internal static readonly ProfilerMarker Save = new ProfilerMarker("EBM bake:save zone");
        internal static readonly ProfilerMarker Gates = new ProfilerMarker("EBM bake:settle + variation gates");
    }

    internal static class SaveZoneMarkers
    {
        /// <summary>
        /// Prefixes a shared label so all save-zone samples sort together in the Profiler; only the
        /// field initialisers below call it, so each marker is built once.
        /// </summary>
        private static ProfilerMarker M(string n) { return new ProfilerMarker("EBM save zone: " + n); }
        internal static readonly ProfilerMarker WorldUid = M("world uid");
        internal static readonly ProfilerMarker TrySliced = M("try sliced");
        internal static readonly ProfilerMarker Synchronous = M("synchronous Save (not sliced)");
        internal static readonly ProfilerMarker Delete = M("delete (no content)");
    }
    /// <summary>
    /// Same prefix pattern as SaveZoneMarkers, for the check steps.
    /// </summary>
    internal static class CheckMarkers
    {
        private static ProfilerMarker M(string n) { return new ProfilerMarker("EBM checks: " + n); }
        internal static readonly ProfilerMarker FinishHandBacks = M("finish hand-backs");
        internal static readonly ProfilerMarker TransitionReport = M("transition report");
        internal static readonly ProfilerMarker ConstructCached = M("construct cached zones in range");
        internal static readonly ProfilerMarker ConstructOne = M("construct one zone from cache");
        internal static readonly ProfilerMarker PumpNearOnly = M("preload near-only pump");
        internal static readonly ProfilerMarker ReleaseParked = M("release distant parked stand-ins");
        internal static readonly ProfilerMarker WatchSkipped = M("watch skipped");
        internal static readonly ProfilerMarker ReportSkipping = M("report skipping");
    }
    internal static class GateMarkers
    {
        internal static readonly ProfilerMarker VariationWalk = new ProfilerMarker("EBM gate: variation walk");
    }
    internal static class SummaryMarkers
    {
        internal static readonly ProfilerMarker BuildLine = new ProfilerMarker("EBM cache summary: build line");
        internal static readonly ProfilerMarker LogWrite = new ProfilerMarker("EBM cache summary: log write");
    }
    /// <summary>
    /// Draw-stage labels; the fields are readonly, so every begin and end pair uses the same
    /// marker.
    /// </summary>
    internal static class DwMarkers
    {
        internal static readonly ProfilerMarker SettledWalk = new ProfilerMarker("EBM draw: settled walk");
        internal static readonly ProfilerMarker FullWalk = new ProfilerMarker("EBM draw: full zone walk");
        internal static readonly ProfilerMarker EndFrame = new ProfilerMarker("EBM draw: indirect EndFrame (cull + draw)");
        internal static readonly ProfilerMarker Rest = new ProfilerMarker("EBM draw: rest (instanced end frame, dead bakes)");
    }
    internal static class UpdateMarkers
    {
        /// <summary>
        /// Prefix helper for the per-frame update steps, one marker per step.
        /// </summary>
        private static ProfilerMarker M(string n) { return new ProfilerMarker("EBM Update: " + n); }
        internal static readonly ProfilerMarker Heartbeat = M("trace heartbeat");
        internal static readonly ProfilerMarker RemoteItem = M("remote item zsync skip");
        internal static readonly ProfilerMarker ShelterProbe = M("shelter probe");
        internal static readonly ProfilerMarker ShelterRain = M("shelter rain");
        internal static readonly ProfilerMarker WetOverride = M("wet override");
        internal static readonly ProfilerMarker LightBudget = M("light budget");
        internal static readonly ProfilerMarker FillTracker = M("fill tracker");
        internal static readonly ProfilerMarker CoverageReach = M("coverage reach");
        internal static readonly ProfilerMarker Censuses = M("caster / physics / lod / heap census");
        internal static readonly ProfilerMarker WhileOff = M("wet follow while off + hand-back");
        internal static readonly ProfilerMarker PreloadKick = M("cache preload kick");
        internal static readonly ProfilerMarker BakeSummary = M("bake summary");
        internal static readonly ProfilerMarker DamageReplay = M("damage replay");
        internal static readonly ProfilerMarker ZoneTracker = M("zone tracker");
        internal static readonly ProfilerMarker Keepalive = M("zone keepalive");
        internal static readonly ProfilerMarker SectorMirror = M("sector mirror");
        internal static readonly ProfilerMarker ZSyncReport = M("zsync skip report");
    }
    internal static class WalkMarkers
    {
        /// <summary>
        /// No space follows the colon in this prefix, so labels read like 'EBM walk:unload: hide
        /// bake parent'.
        /// </summary>
        private static ProfilerMarker M(string n) { return new ProfilerMarker("EBM walk:" + n); }
        internal static readonly ProfilerMarker UnloadHide = M("unload: hide bake parent");
        internal static readonly ProfilerMarker UnloadSave = M("unload: save zone");
        internal static readonly ProfilerMarker UnloadGiveBack = M("unload: give back");
        internal static readonly ProfilerMarker UnloadDropPending = M("unload: drop pending silencing");
        internal static readonly ProfilerMarker UnloadForgetClasses = M("unload: forget piece classes");
        internal static readonly ProfilerMarker UnloadRelease = M("unload: release skipped + park stand-ins");
        internal static readonly ProfilerMarker UnloadUnannounce = M("unload: unannounce");
        internal static readonly ProfilerMarker ReloadFlush = M("reload: give-back flush");
        internal static readonly ProfilerMarker ReloadShow = M("reload: show bake parent");
        internal static readonly ProfilerMarker ReloadUnpark = M("reload: unpark stand-ins");
        internal static readonly ProfilerMarker ReloadQueue = M("reload: queue stand-ins");
        internal static readonly ProfilerMarker ReloadAnnounce = M("reload: announce");
        internal static readonly ProfilerMarker ReloadReadopt = M("reload: re-adopt survivors");
        internal static readonly ProfilerMarker FarTier = M("far tier update");
        internal static readonly ProfilerMarker GiveBackPump = M("give-back pump");
        internal static readonly ProfilerMarker ProofTick = M("bake proof tick");
    }
}
