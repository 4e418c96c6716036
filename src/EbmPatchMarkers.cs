/*
 * Creates Unity profiler markers once, in static readonly fields, so other code can wrap each
 * patch's work in a named sample on the CPU timeline. Most markers go through M and share one name
 * prefix. The sections of ZNetScene.LateUpdate's body instead get their own prefix and sit in the
 * Lu array, indexed by position. All markers are built when the class is first initialised, and
 * nothing here begins or ends a sample.
 */
using Unity.Profiling;

namespace BelriNia.EasyBake;

// Names every patch in the CPU profiling timeline, so each one shows under
// its own name instead of landing in the uninstrumented scripts bucket.
internal static class EbmPatchMarkers
{
    /// <summary>
    /// Every marker made through here carries the same "EBM patch:" prefix, so a name search in the
    /// profiler finds them all together.
    /// </summary>
    private static ProfilerMarker M(string n) => new("EBM patch:" + n);

    // One marker per section of ZNetScene.LateUpdate's body.
    private static ProfilerMarker[] BuildLu()
    {
        // Lu[i] is the marker for made[i], so this order fixes each section's index. Inserting a
        // name in the middle shifts every later section to a new index.
        var made = new[] {
            "LightCensus", "SkipCensus", "WaterHideBuried", "WaterTightBounds",
            "WaterOccl", "WaterSplit", "GpuFires", "StreamPacerWatch",
            "CacheSummary", "StandItemCull", "SignTextCull", "TerrainShader",
            "WaterShader", "ShaderOwnership", "FarTick", "StaticClusters",
            "CoverageRegistry", "CoveredFlush", "DrawInstances", "ArrivalTimeline",
            "BlackFrameWatch", "SelfCost report" };
        var m = new ProfilerMarker[made.Length];
        // This calls the constructor directly rather than M, so these markers carry "EBM
        // LateUpdate: " and not the patch prefix.
        for (var i = 0; i < made.Length; i++) m[i] = new ProfilerMarker("EBM LateUpdate: " + made[i]);
        return m;
    }

    /// <summary>
    /// Each field's string is the exact label shown in the profiler, so renaming one changes what
    /// appears there, not which code it measures.
    /// </summary>
    internal static readonly ProfilerMarker PacerPass = M("pacer CreateObjects pass");
    internal static readonly ProfilerMarker PacerExtra = M("pacer extra pass (ZNetScene.Update)");
    internal static readonly ProfilerMarker SkipCreation = M("TrySkipCreation (CreateObject)");
    internal static readonly ProfilerMarker CreatePost = M("CreateObject postfix (zsync skip, stand-ins, registry)");
    internal static readonly ProfilerMarker RemoveObjects = M("RemoveObjects prefix (destroy slicer)");
    internal static readonly ProfilerMarker CreateDestroy = M("CreateDestroyObjects prefix (idle skip)");
    internal static readonly ProfilerMarker DirtyAfterPass = M("CreateObjects postfix (ZdoEventDirty)");
    internal static readonly ProfilerMarker ObjectArea = M("CreateDestroyObjects postfix (object area)");
    internal static readonly ProfilerMarker DistantArm = M("CreateDestroyObjects prefix (distant prefabs)");
    internal static readonly ProfilerMarker HeightmapGenerate = M("Heightmap.Generate (terrain shader)");
    internal static readonly ProfilerMarker LocationAwake = M("Location.Awake (static clusters)");
    internal static readonly ProfilerMarker DungeonSpawn = M("DungeonGenerator Spawn/Generate (interior cull)");
    // The per-frame poll, split into its parts.
    internal static readonly ProfilerMarker PumpSuppress = M("pump: suppression");
    internal static readonly ProfilerMarker PumpClassify = M("pump: classify");
    internal static readonly ProfilerMarker PumpShell = M("pump: shell pieces + Vedr snow poll");
    internal static readonly ProfilerMarker PumpCensus = M("pump: orphan census + alloc report");
    internal static readonly ProfilerMarker PumpSave = M("pump: sliced cache saves");

    internal static readonly ProfilerMarker PacerReseed = M("pacer: re-seed walk (reference zone changed)");
    internal static readonly ProfilerMarker PacerSweep = M("pacer: membership sweep");
    internal static readonly ProfilerMarker PacerReady = M("pacer: release ready zones");
    internal static readonly ProfilerMarker PacerCreateFirst = M("pacer: create, first of its kind (cost unknown)");
    internal static readonly ProfilerMarker PacerCreateKnown = M("pacer: create, cost known");
    /// <summary>
    /// PacerSignals, PacerFillNote and PacerReconcile further down name the same three pieces
    /// listed in this marker's label, one marker each.
    /// </summary>
    internal static readonly ProfilerMarker PacerTail = M("pacer: signals + fill note + reconcile");
    internal static readonly ProfilerMarker SaveStepBatch = M("save step: one batch's mesh arrays");
    internal static readonly ProfilerMarker SaveStepFinish = M("save step: finish (prints, contributors, instance groups, preload copy, queue)");
    internal static readonly ProfilerMarker SaveDiskReread = M("save: E25 re-read of the zone file (released mesh)");
    internal static readonly ProfilerMarker PacerSignals = M("pacer tail: signals");
    internal static readonly ProfilerMarker PacerFillNote = M("pacer tail: fill note");
    internal static readonly ProfilerMarker PacerReconcile = M("pacer tail: reconcile");

    /// <summary>
    /// The create side and the destroy side get separate markers, so the two calls of the same
    /// check show up apart.
    /// </summary>
    internal static readonly ProfilerMarker ScanGateCreate = M("ScanGate: CanSkip (create side)");
    internal static readonly ProfilerMarker ScanGateDestroy = M("ScanGate: CanSkip (destroy side)");
    internal static readonly ProfilerMarker ScanGateSector = M("ScanGate: sector event filter (SectorHooks)");

    internal static readonly ProfilerMarker WearSkipJudge = M("WearSkip: judge a piece (first ask, cache miss)");
    internal static readonly ProfilerMarker InvulnerableJudge = M("Invulnerable: judge a piece (first ask, cache miss)");
    internal static readonly ProfilerMarker WearSkipSeason = M("WearSkip: season re-check (all cached pieces)");
    internal static readonly ProfilerMarker WearSkipCensus = M("WearSkip: census (30 s, [90] WearSkipCensus)");

    /// <summary>
    /// BuildLu reads no other static field, so its place among the initialisers does not matter. It
    /// runs once, and the array is shared by every caller.
    /// </summary>
    internal static readonly ProfilerMarker[] Lu = BuildLu();
}
