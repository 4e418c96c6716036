/*
 * Runs and configures the far-building tier. Each frame it picks a main-thread time budget and
 * splits it across a digest scan, a network step, source planning and drawing. Initialize must run
 * first: it binds every config entry and registers Update and Late with FarRunner. Before that,
 * each property returns its built-in default. Update starts the tier on demand through Start,
 * which can refuse while a stand-down reason holds; it stops the tier when the key turns off and
 * clears the draw and digest state when a new world's network object appears. The shared Stats
 * instance S collects per-frame timing, and LogTiming averages it and resets it every 10 s.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using Unity.Profiling;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BelriNia.EasyBake.Far;

/// Far buildings: the player's visited builds drawn out to the far-view distance, merged into
/// far meshes that draw with the pieces' own materials.
internal static class FarBuildings
{
    /// <summary>
    /// Prefix for this tier's log lines; it is internal so the other far-building types can share
    /// it.
    /// </summary>
    internal const string Log = "[FarBuildings]";
    /// <summary>
    /// Every key is bound under this section except the Enabled key, which goes into the 03
    /// section.
    /// </summary>
    private const string Section = "04 - Far Buildings";

    /// <summary>
    /// Every entry stays null until Initialize binds it, and each property below falls back to a
    /// fixed default while it is null.
    /// </summary>
    private static ConfigEntry<bool> s_enabled;
    private static ConfigEntry<float> s_reach;
    private static ConfigEntry<int> s_maxVertices;
    private static ConfigEntry<float> s_budgetMs;
    private static ConfigEntry<float> s_cellFrom;
    private static ConfigEntry<bool> s_timingLog;
    private static ConfigEntry<bool> s_clientAsks;
    private static ConfigEntry<bool> s_serverSends;

    internal static bool Enabled
    {
        // False before Initialize, and also false whenever far rendering as a whole is off,
        // whatever the key says.
        get { return s_enabled != null && s_enabled.Value && FarRendering.On; }
    }

    internal static float Reach
    {
        // OwnReach is the value handed to FarReach.For; the result is what the budget, tier and
        // log code read as the reach.
        get { return FarReach.For(OwnReach); }
    }

    /// this module's own value
    internal static float OwnReach
    {
        // The clamp applies after FarReach.Or, so the result stays within 300 to 5000 m whatever
        // Or returns; for example, 6000 becomes 5000.
        get { return Mathf.Clamp(FarReach.Or(s_reach != null ? s_reach.Value : 2500f), 300f, 5000f); }
    }

    internal static int MaxVertices
    {
        // Default 2000000. The clamp repeats the bound range in case a value outside it is read.
        get { return s_maxVertices == null ? 2000000 : Mathf.Clamp(s_maxVertices.Value, 100000, 8000000); }
    }

    /// The larger main-thread budget while this machine is still arriving (a loading screen,
    /// a teleport, or the first seconds the fill tracker watches). 0 = normal budget.
    private static ConfigEntry<float> s_arrivalMs;
    internal static double ArrivalBudgetMs
    {
        // A 0 here never lowers the budget, because Update takes max(BudgetMs, ArrivalBudgetMs).
        // With the 0.5 ms main budget, 0 leaves 0.5 ms.
        get { return s_arrivalMs == null ? 6f : Mathf.Clamp(s_arrivalMs.Value, 0f, 12f); }
    }

    /// <summary>
    /// Returns true when there is no local player yet, while the player teleports, or during the
    /// first 90 s the fill tracker watches.
    /// </summary>
    private static bool Arriving()
    {
        // A dedicated server (or any machine that is not a client) is never "arriving".
        if(!FarRunner.Client || ZNet.instance != null && ZNet.instance.IsDedicated())
        {
            return false;
        }
        Player p = Player.m_localPlayer;
        if(p == null || p.IsTeleporting())
        {
            return true;
        }
        return FillTracker.Watching && FillTracker.SecondsWatching < 90f;
    }
    internal static double BudgetMs
    {
        // Default 0.5 ms, clamped to 0.1 to 4 ms; every other budget is at least this.
        get { return s_budgetMs == null ? 0.5 : Mathf.Clamp(s_budgetMs.Value, 0.1f, 4f); }
    }

    /// The cold-set arrival budget: while admitted far copies are still waiting to be built,
    /// the far tier uses max(BudgetMs, ArrivalBudgetMs) a frame; once every copy in reach is
    /// built it steps down to the main-thread budget.
    private static ConfigEntry<bool> s_coldBudget;
    internal static bool ColdBudgetOn
    {
        // Unlike most switches here, this one reads as on before Initialize, because a null entry
        // counts as true.
        get { return s_coldBudget == null || s_coldBudget.Value; }
    }
    private static ConfigEntry<bool> s_digestBaseAfterLap;
    /// Once the digest's first lap is done, the digest slice uses only the main-thread budget.
    internal static bool DigestBaseAfterLap
    {
        // Off by default and before Initialize.
        get { return s_digestBaseAfterLap != null && s_digestBaseAfterLap.Value; }
    }

    internal static float CellFrom
    {
        // Default 1000 m, clamped to 400 to 5000 m; CoarseFrom and ClusterFor both depend on it.
        get { return s_cellFrom == null ? 1000f : Mathf.Clamp(s_cellFrom.Value, 400f, 5000f); }
    }

    internal static bool CoarseOn
    {
        // Off unless the key is set.
        get { return s_coarseOn != null && s_coarseOn.Value; }
    }
    private static ConfigEntry<bool> s_coarseOn;
    private static ConfigEntry<float> s_coarseFrom;
    private static ConfigEntry<float> s_coarseCluster;
    private static ConfigEntry<float> s_coarseSmall;

    private static ConfigEntry<float> s_simplifyFrom;
    /// Zone copies farther than this are simplified (vertex clustering, 0.5 m here rising to
    /// 1 m at CellFrom), as the 512 m cells and the coarse tier already are. A change applies
    /// through the SettingChanged hook below.
    internal static float SimplifyFrom
    {
        // Default 300 m, clamped to 100 to 5000 m.
        get { return s_simplifyFrom == null ? 300f : Mathf.Clamp(s_simplifyFrom.Value, 100f, 5000f); }
    }

    /// Simplification grid side for a far copy at distance d: the coarse cluster for the coarse
    /// tier, 1 m for cells, zero at and below the simplify range, otherwise 0.5 m rising to 1 m
    /// at CellFrom, in quarter metres.
    internal static float ClusterFor(float d, bool isCell, bool coarse)
    {
        // The checks run in order of priority: the coarse tier beats the cell tier, and the cell
        // tier beats the distance ramp.
        if(coarse)
        {
            return CoarseCluster;
        }
        if(isCell)
        {
            return 1f;
        }
        if(d <= SimplifyFrom)
        {
            return 0f;
        }
        // Max(1, …) keeps the divisor positive when CellFrom is at or below SimplifyFrom; in that
        // case t reaches 1 within a metre. Example with ranges 300 and 1000: at d = 650, t = 0.5,
        // lerp = 0.75, ×4 = 3, round = 3, ÷4 = 0.75 m. At d = 400, lerp ≈ 0.571, ×4 ≈ 2.29, round
        // = 2, ÷4 = 0.5 m.
        return Mathf.Round(Mathf.Lerp(0.5f, 1f, Mathf.Clamp01((d - SimplifyFrom) / Mathf.Max(1f, CellFrom - SimplifyFrom))) * 4f) / 4f;
    }

    internal static bool InteriorOn
    {
        // Reads as on before Initialize.
        get { return s_interior == null || s_interior.Value; }
    }
    private static ConfigEntry<bool> s_interior;

    internal static bool SizeCutOn
    {
        // Reads as on before Initialize.
        get { return s_sizeCut == null || s_sizeCut.Value; }
    }
    private static ConfigEntry<bool> s_sizeCut;

    internal static float SizeCutMax
    {
        // Default 3 m, clamped to 0.5 to 8 m.
        get { return s_sizeCutMax == null ? 3f : Mathf.Clamp(s_sizeCutMax.Value, 0.5f, 8f); }
    }
    private static ConfigEntry<float> s_sizeCutMax;

    /// <summary>
    /// Returns the longest-side size below which pieces are left out at distance d. The coarse tier
    /// never goes below CoarseSmall, and other copies go down to 0.
    /// </summary>
    internal static float SmallCutAt(float d, bool coarse)
    {
        float floor = coarse ? CoarseSmall : 0f;
        // With the size cut off, or at or inside CoarseFrom, only the coarse floor applies, so
        // non-coarse copies keep every piece.
        if(!SizeCutOn || d <= CoarseFrom)
        {
            return floor;
        }
        // Max(1, …) guards the case where Reach (which can be 300 m) is at or inside CoarseFrom
        // (at least 600 m); t then clamps to 1 just past CoarseFrom.
        float t = Mathf.Clamp01((d - CoarseFrom) / Mathf.Max(1f, Reach - CoarseFrom));
        // Example with CoarseFrom 1500, Reach 2500, CoarseSmall 1 and SizeCutMax 3: at d = 2000, t
        // = 0.5 and lerp(1, 3, 0.5) = 2 m. Both the floor of 1 (coarse) and the floor of 0
        // (non-coarse) give 2.
        return Mathf.Max(floor, Mathf.Lerp(Mathf.Max(CoarseSmall, 0.5f), Mathf.Max(SizeCutMax, CoarseSmall), t));
    }

    internal static float CoarseFrom
    {
        // Never nearer than CellFrom; with CellFrom 2000 and a coarse key of 1500, the result is
        // 2000.
        get { return Mathf.Max(CellFrom, s_coarseFrom == null ? 1500f : Mathf.Clamp(s_coarseFrom.Value, 600f, 5000f)); }
    }

    internal static float CoarseCluster
    {
        // Default 2 m grid, clamped to 1 to 4 m.
        get { return s_coarseCluster == null ? 2f : Mathf.Clamp(s_coarseCluster.Value, 1f, 4f); }
    }

    internal static float CoarseSmall
    {
        // Default 1 m, clamped to 0 to 3 m; 0 keeps every piece in the coarse tier unless the size
        // cut raises it.
        get { return s_coarseSmall == null ? 1f : Mathf.Clamp(s_coarseSmall.Value, 0f, 3f); }
    }

    internal static bool TimingLog
    {
        // Off by default and before Initialize.
        get { return s_timingLog != null && s_timingLog.Value; }
    }

    internal static bool ClientAsks
    {
        // Off by default and before Initialize.
        get { return s_clientAsks != null && s_clientAsks.Value; }
    }

    internal static bool ServerSends
    {
        // Off by default and before Initialize.
        get { return s_serverSends != null && s_serverSends.Value; }
    }

    /// <summary>
    /// Runs only once: a null config, or a second call after s_enabled is bound, returns at once.
    /// That way the hooks and runner registrations are never added twice.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        if(config == null || s_enabled != null)
        {
            return;
        }
        // Default off. The key stays in the 03 - Far Rendering section.
        s_enabled = EbmConfigMove.Bind<bool>(config, "03 - Far Rendering", "Far Buildings", false, "Draws your visited buildings out to the far view distance (merged far meshes with the pieces' own materials). Needs Far Rendering on (on a server too, for the far-base keys in [04 - Far Buildings]).");
        s_reach = EbmConfigMove.Bind<float>(config, Section, "Reach (m)", 2500f, new ConfigDescription("How far far buildings are drawn.", new AcceptableValueRange<float>(300f, 5000f)));
        s_maxVertices = EbmConfigMove.Bind<int>(config, Section, "Max vertices", 2000000, new ConfigDescription("Cap on far-building vertices (24 bytes each on the GPU). The farthest are dropped first.", new AcceptableValueRange<int>(100000, 8000000)));
        s_arrivalMs = EbmConfigMove.Bind<float>(config, Section, "Arrival budget (ms)", 6f, new ConfigDescription("1.2.219: main-thread ms a frame for far buildings while you arrive (loading screen, teleport, and until the area has filled in), so distant builds show from the first seconds. 0 = use the normal budget.", new AcceptableValueRange<float>(0f, 12f)));
        s_digestBaseAfterLap = EbmConfigMove.Bind<bool>(config, Section, "FarDigestBaseBudgetAfterLap", false, "Once every zone in far reach has been read once, keeping the far buildings' list fresh (pieces placed or removed) uses only the main-thread budget instead of the arrival / cold budget. Building far copies keeps the arrival / cold budget. Off = the list is re-read with the full far budget every frame while far copies are still waiting. Applies live.");
        s_coldBudget = EbmConfigMove.Bind<bool>(config, Section, "Cold-set arrival budget", true, "While far buildings in reach are still waiting to be built, the far tier uses the arrival budget each frame instead of the main-thread budget, so the whole far set is up within the first minutes after a load or a long move; back to the main-thread budget once everything in reach is built. Off = the steady 0.5 ms from the start (slow to fill).");
        s_budgetMs = EbmConfigMove.Bind<float>(config, Section, "Main thread budget (ms)", 0.5f, new ConfigDescription("Main-thread time per frame for scanning, snow and uploads. Merging runs on a worker thread.", new AcceptableValueRange<float>(0.1f, 4f)));
        s_cellFrom = EbmConfigMove.Bind<float>(config, Section, "Cell merge from (m)", 1000f, new ConfigDescription("Past this distance zones merge into 512 m cells and are simplified to about 1 m.", new AcceptableValueRange<float>(400f, 5000f)));
        s_coarseOn = EbmConfigMove.Bind<bool>(config, Section, "Coarse tier", false, "Past 'Coarse tier from (m)', far buildings are merged with a coarser simplification and small pieces are left out, so more whole builds fit under 'Max vertices' farther out. Outlines stay; fine detail goes.");
        s_coarseFrom = EbmConfigMove.Bind<float>(config, Section, "Coarse tier from (m)", 1500f, new ConfigDescription("Where the coarse tier starts (never nearer than 'Cell merge from (m)').", new AcceptableValueRange<float>(600f, 5000f)));
        s_coarseCluster = EbmConfigMove.Bind<float>(config, Section, "Coarse cluster (m)", 2f, new ConfigDescription("Simplification grid of the coarse tier, in metres (the cell tier uses 1 m). Larger = fewer vertices, blockier.", new AcceptableValueRange<float>(1f, 4f)));
        s_coarseSmall = EbmConfigMove.Bind<float>(config, Section, "Coarse small piece (m)", 1f, new ConfigDescription("In the coarse tier, pieces whose longest side is under this are left out (0 = keep every piece).", new AcceptableValueRange<float>(0f, 3f)));
        s_interior = EbmConfigMove.Bind<bool>(config, Section, "Interior pieces left out", true, "Far buildings leave out pieces that are boxed in on every side by other pieces of the same building (inner walls, floors under a roof, stacked foundations). The outer walls and roofs always stay. Frees room under 'Max vertices' for more buildings far away.");
        s_sizeCut = EbmConfigMove.Bind<bool>(config, Section, "Size cut grows with distance", true, "Past 'Coarse tier from (m)', small pieces are left out, and the size left out grows with distance up to 'Size cut max (m)' at the far reach. Outlines stay; small detail that is under a pixel goes.");
        s_sizeCutMax = EbmConfigMove.Bind<float>(config, Section, "Size cut max (m)", 3f, new ConfigDescription("With 'Size cut grows with distance': pieces whose longest side is under this are left out at the far reach (rising from 'Coarse small piece (m)' at 'Coarse tier from (m)').", new AcceptableValueRange<float>(0.5f, 8f)));
        s_simplifyFrom = EbmConfigMove.Bind<float>(config, Section, "Simplify zones from (m)", 300f, new ConfigDescription("1.2.432: zone copies farther than this are simplified (vertex clustering, 0.5 m here rising to 1 m at 'Cell merge from'), as the 512 m cells already are. At these distances one cluster is under a pixel; many more buildings fit under 'Max vertices'.", new AcceptableValueRange<float>(100f, 5000f)));
        // Only the keys that change tiers, simplification and piece cuts call TiersChanged; reach,
        // cell merge, vertex cap and budgets have no hook here and are read again where they are
        // used.
        s_simplifyFrom.SettingChanged += (_, __) => FarBuildingDraw.TiersChanged();
        s_interior.SettingChanged += (_, __) => FarBuildingDraw.TiersChanged();
        s_sizeCut.SettingChanged += (_, __) => FarBuildingDraw.TiersChanged();
        s_sizeCutMax.SettingChanged += (_, __) => FarBuildingDraw.TiersChanged();
        s_coarseOn.SettingChanged += (_, __) => FarBuildingDraw.TiersChanged();
        s_coarseFrom.SettingChanged += (_, __) => FarBuildingDraw.TiersChanged();
        s_coarseCluster.SettingChanged += (_, __) => FarBuildingDraw.TiersChanged();
        s_coarseSmall.SettingChanged += (_, __) => FarBuildingDraw.TiersChanged();
        s_timingLog = EbmConfigMove.Bind<bool>(config, Section, "Timing log", false, "Every 10 s, a Debug line with main-thread and worker time, zones, pieces, vertices, draws and GPU memory.");
        s_clientAsks = EbmConfigMove.Bind<bool>(config, Section, "Ask the server for far bases", false, "On a client: ask the server for the bases you have not visited (needs the server key below on the server).");
        s_serverSends = EbmConfigMove.Bind<bool>(config, Section, "Server sends far bases to clients", false, "On a server or host: answer clients' far-base requests with compact zone lists (changed zones only, paced).");
        // Re-evaluate the running state whenever the key or the render switch changes it;
        // this also lifts a stand-down so it is read again.
        s_enabled.SettingChanged += (_, __) => { s_wantRestate = true; s_standDownDirty = true; };
        FarRendering.Changed += () => { s_wantRestate = true; s_standDownDirty = true; };
        // Update and Late are handed to FarRunner here, so neither runs before Initialize.
        FarRunner.Register(nameof(FarBuildings), Update, Late, true);
        // The ground probe has its own runner, independent of this module's budget and
        // enabled bit (FarGroundProbe.cs).
        FarRunner.Register(nameof(FarGroundProbe), null, FarGroundProbe.Late, false);
    }

    /// <summary>
    /// These flags hold the last state that was logged, so each change from cold to warm, moving to
    /// standing, or edge cold to edge ready logs once.
    /// </summary>
    private static bool s_coldSaid;
    private static bool s_movingCapSaid;
    private static float s_nextBacklogSaid;
    private static bool s_edgeSaid;
    /// <summary>
    /// The lowest per-frame budget while any edge-ring zone lacks its far copy; it applies even
    /// while moving.
    /// </summary>
    private const double EdgeBudgetMs = 1.5;

    /// <summary>
    /// Runs every frame. It stops or starts the tier first, then checks the world, then picks the
    /// budget and runs the steps in a fixed order, and each step gets a deadline measured from one
    /// start timestamp.
    /// </summary>
    private static void Update()
    {
        // While disabled, it only stops a running tier and returns, so no step runs.
        if(!Enabled)
        {
            if(s_running)
            {
                Stop("the key is off");
            }
            return;
        }
        // s_wantRestate starts true, so the first enabled frame calls Start; when Start returns
        // false the tier is stood down and the frame ends.
        if(s_wantRestate || !s_running)
        {
            s_wantRestate = false;
            if(!Start())
            {
                return;
            }
        }
        // Nothing runs until the network object, ZDO manager and scene all exist.
        if(ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }
        // A different ZNet instance means a new world; stale draws and digest state from the old
        // one are cleared before any step runs.
        if(s_world != ZNet.instance)
        {
            s_world = ZNet.instance;
            FarBuildingDraw.Clear();
            FarBuildingDigest.ResetForWorld();
            EasyBakeLog.Info($"{Log} world up: source = {(ZNet.instance.IsServer() ? "this machine's ZDOs (every generated zone)" : (ClientAsks ? "visited zones + server" : "visited zones only"))}, reach {Reach:0} m");
        }
        FarBuildingDraw.DrawnCensus();
        // Every deadline below is start plus a budget, so time spent in an earlier step leaves
        // less for the later ones.
        long start = Stopwatch.GetTimestamp();
        // The cold-set arrival budget: while far copies in reach are still waiting to be built,
        // use the bigger budget this frame; back to the main-thread budget once the set is warm.
        bool cold = ColdBudgetOn && FarBuildingDraw.ColdTargets > 0;
        if(cold != s_coldSaid)
        {
            s_coldSaid = cold;
            EasyBakeLog.Info(cold
                ? $"{Log} far set cold: {FarBuildingDraw.ColdTargets} admitted target(s) not built yet: {Math.Max(BudgetMs, ArrivalBudgetMs):0.##} ms a frame until they are (FarColdBudget)"
                : $"{Log} far set warm: every admitted target is built, budget back to {BudgetMs:0.##} ms a frame");
        }
        // Moving-speed gate: while the player moves, the far tier keeps the main-thread budget;
        // the bigger budgets come back the frame the player stands still.
        bool moving = Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting() && !StreamPacer.LocalPlayerStill;
        if(moving != s_movingCapSaid)
        {
            s_movingCapSaid = moving;
            EasyBakeLog.Debug(moving
                ? $"{Log} moving: far budget capped at {BudgetMs:0.0} ms a frame until you stand still (arrival {Arriving()}, cold targets {FarBuildingDraw.ColdTargets})"
                : $"{Log} standing: far budget back to {(Arriving() || cold ? Math.Max(BudgetMs, ArrivalBudgetMs) : BudgetMs):0.0} ms a frame (arrival {Arriving()}, cold targets {FarBuildingDraw.ColdTargets})");
        }
        bool ringGap = FarBuildingDraw.EdgeColdTargets > 0;
        if(ringGap != s_edgeSaid)
        {
            s_edgeSaid = ringGap;
            EasyBakeLog.Info(ringGap
                ? $"{Log} edge ring cold: {FarBuildingDraw.EdgeColdTargets} zone(s) at the edge of the loaded area have no far copy yet: at least {EdgeBudgetMs:0.#} ms a frame (even moving) until they do"
                : $"{Log} edge ring ready: every zone at the edge of the loaded area has its far copy");
        }
        // Example with BudgetMs 0.5 and ArrivalBudgetMs 6: arriving or cold while standing gives 6
        // ms; moving gives 0.5 ms; moving with an edge ring gap gives max(0.5, 1.5) = 1.5 ms.
        double frameMs = ((Arriving() || cold) && !moving) ? Math.Max(BudgetMs, ArrivalBudgetMs) : BudgetMs;
        // While any zone at the edge of the loaded area lacks its far copy, the tier spends at
        // least EdgeBudgetMs a frame, even moving.
        if(ringGap)
        {
            frameMs = Math.Max(frameMs, EdgeBudgetMs);
        }
        // Converts ms to Stopwatch ticks; at 10,000,000 ticks a second, 0.5 ms is 5000 ticks.
        long frameBudget = (long)(frameMs * Stopwatch.Frequency / 1000.0);
        // Logs at most every 30 s while moving, and the backlog text is built only when
        // InfoFirstWouldWrite returns true.
        if(moving && Time.unscaledTime >= s_nextBacklogSaid)
        {
            s_nextBacklogSaid = Time.unscaledTime + 30f;
            if(EasyBakeLog.InfoFirstWouldWrite("far-moving-backlog"))
            {
                EasyBakeLog.InfoFirst("far-moving-backlog", $"{Log} moving: {FarBuildingDraw.ColdBacklog()}");
            }
        }
        long tickDigest = Stopwatch.GetTimestamp();
        // With DigestBaseAfterLap on and the first lap done, the digest slice gets only the
        // main-thread budget; otherwise half of this frame's budget.
        long budgetBase = (DigestBaseAfterLap && FarBuildingDigest.LapDone)
            ? (long)(BudgetMs * Stopwatch.Frequency / 1000.0)
            : frameBudget;
        using(s_markDigest.Auto())
        {
            // The digest deadline is half the base. With a 6 ms frame budget it stops 3 ms after
            // start; once the base steps down to 0.5 ms it stops after 0.25 ms.
            FarBuildingDigest.Step(start + budgetBase / 2);
        }
        FarBuildingDigest.NoteLapState(DigestBaseAfterLap);
        // Digest time goes into ScanTicks, which LogTiming averages per frame.
        S.ScanTicks += Stopwatch.GetTimestamp() - tickDigest;
        // The network step runs on servers and clients alike, after the digest.
        FarBuildingNet.Update();
        // Planning and uploads only on a client.
        if(FarRunner.Client)
        {
            using(s_markSources.Auto())
            {
                // Sources and Draw share one end deadline, so Draw gets whatever time the digest
                // and Sources leave.
                FarBuildingSources.Step(start + frameBudget);
            }
            using(s_markDraw.Auto())
            {
                FarBuildingDraw.Update(start + frameBudget);
            }
        }
        // The longest frame in the window; ResetWindow sets it back to 0.
        long end = Stopwatch.GetTimestamp() - start;
        if(end > S.WorstTicks)
        {
            S.WorstTicks = end;
        }
        S.Frames++;
    }

    /// <summary>
    /// These markers wrap each step so it shows under its own name in the Unity profiler.
    /// </summary>
    private static readonly ProfilerMarker s_markDigest = new ProfilerMarker("EBM Far buildings: digest scan");
    private static readonly ProfilerMarker s_markSources = new ProfilerMarker("EBM Far buildings: sources");
    private static readonly ProfilerMarker s_markDraw = new ProfilerMarker("EBM Far buildings: plan + prep + upload + hand-off");

    /// <summary>
    /// Runs in the late phase, only on a running client; it also writes the timing line every 10 s
    /// when that log is on.
    /// </summary>
    private static void Late()
    {
        if(!s_running || !FarRunner.Client)
        {
            return;
        }
        FarBuildingDraw.Late();
        if(TimingLog && Time.unscaledTime >= s_nextTimingLog)
        {
            s_nextTimingLog = Time.unscaledTime + 10f;
            LogTiming();
        }
    }

    /// <summary>
    /// Starts true so the first enabled Update calls Start. Changes to the key and to far rendering
    /// set it again.
    /// </summary>
    private static bool s_wantRestate = true;
    private static bool s_running;

    /// <summary>
    /// Returns true when the tier is running, or was just started. It returns false while a
    /// stand-down reason exists, and then stops a running tier.
    /// </summary>
    private static bool Start()
    {
        // A stand-down already read holds until a config change or a request marks it dirty.
        if(s_standDown != null && !s_standDownDirty)
        {
            // A stand-down reason that is already known holds until s_standDownDirty is set, which
            // skips the plugin scan and the request lookup every frame.
            return false;
        }
        s_standDownDirty = false;
        s_standDown = FindStandDown();
        if(s_standDown != null)
        {
            // Stop writes its own log line, so only a tier that was not running logs the
            // stand-down here, and only when the reason differs from the last one logged.
            if(s_running)
            {
                Stop(s_standDown);
            }
            else if(s_standDown != s_standDownLogged)
            {
                EasyBakeLog.Info($"{Log} stood down: {s_standDown}.");
            }
            s_standDownLogged = s_standDown;
            return false;
        }
        s_standDownLogged = null;
        if(s_running)
        {
            return true;
        }
        // StartWorker here pairs with StopWorker in Stop; the flag is set first so a later Start
        // returns at the check above.
        s_running = true;
        FarBuildingMerge.StartWorker();
        EasyBakeLog.Info($"{Log} started: reach {Reach:0} m, cells from {CellFrom:0} m, cap {MaxVertices} vertices, budget {BudgetMs:0.##} ms/frame, " + (FarRunner.Client ? "client" : "server") + ", source = " + (ZNet.instance == null ? "stated when the world is up" : (ZNet.instance.IsServer() ? "this machine's ZDOs" : (ClientAsks ? "visited zones + server" : "visited zones only"))) + ", snow " + (FarSnow.Bound ? "follows the registered season snow" : "off (no season snow registered through EbmApi.RegisterFarSnow)") + ".");
        return true;
    }

    /// <summary>
    /// Clears the drawn copies and stops the worker. The digest state and s_world are kept, so a
    /// restart in the same world does not reset the digest.
    /// </summary>
    private static void Stop(string why)
    {
        s_running = false;
        FarBuildingDraw.Clear();
        FarBuildingMerge.StopWorker();
        EasyBakeLog.Info($"{Log} stopped: {why}.");
    }

    /// <summary>
    /// Starts true so the first Start reads the stand-down reasons.
    /// </summary>
    private static bool s_standDownDirty = true;

    // Named stand-down owners: anything that cannot provide the data asks for the stand-down
    // by owner.
    private static readonly Dictionary<string, string> s_requests
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// Asks for the stand-down by owner NAME. null or empty why withdraws it.
    internal static void RequestStandDown(string owner, string why)
    {
        if(string.IsNullOrEmpty(owner))
        {
            return;
        }
        if(string.IsNullOrEmpty(why))
        {
            s_requests.Remove(owner);
        }
        else
        {
            s_requests[owner] = why;
        }
        EasyBakeLog.Info($"{Log} stand-down request from {owner}: {(string.IsNullOrEmpty(why) ? "withdrawn" : why)}");
        s_standDownDirty = true;
        string now = FindStandDown();
        if(s_running && now != null)
        {
            Stop(now);
            // Set so the next Start does not log the same reason that Stop just logged.
            s_standDownLogged = now;
        }
    }

    /// The FarLands check, computed once per session: that mod draws far buildings itself.
    private static bool s_farLandsChecked;
    private static string s_farLands;

    /// <summary>
    /// Scans the loaded BepInEx plugins once, matching the text against the plugin key or metadata
    /// name while ignoring case. The result is cached, and a null result (no match) is cached too.
    /// </summary>
    private static string FarLandsReason()
    {
        if(s_farLandsChecked)
        {
            return s_farLands;
        }
        s_farLandsChecked = true;
        foreach(System.Collections.Generic.KeyValuePair<string, BepInEx.PluginInfo> info in BepInEx.Bootstrap.Chainloader.PluginInfos)
        {
            string guid = info.Key ?? "";
            string pluginName = info.Value?.Metadata?.Name ?? "";
            if(guid.IndexOf("FarLands", StringComparison.OrdinalIgnoreCase) >= 0 || pluginName.IndexOf("FarLands", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                s_farLands = $"FarLands ({guid}) is installed and draws far buildings itself";
                break;
            }
        }
        return s_farLands;
    }

    /// <summary>
    /// A named request comes before the plugin check. With several owners, the one reported is
    /// whichever the Dictionary enumerates first, and that order is not defined.
    /// </summary>
    private static string FindStandDown()
    {
        foreach(KeyValuePair<string, string> request in s_requests)
        {
            return $"{request.Key} asked: {request.Value}";
        }
        return FarLandsReason();
    }

    private static float s_nextTimingLog;
    private static ZNet s_world;
    private static string s_standDown;
    private static string s_standDownLogged;

    /// <summary>
    /// Averages the tick counters per frame, with frames floored at 1. Example at 10,000,000 ticks
    /// a second: 30,000,000 scan ticks over 600 frames give 3000 ms ÷ 600 = 5.000 ms per frame.
    /// </summary>
    private static void LogTiming()
    {
        double ms = 1000.0 / Stopwatch.Frequency;
        int frames = Math.Max(1, S.Frames);
        EasyBakeLog.Debug($"{Log} last 10 s: main thread scan {S.ScanTicks * ms / frames:0.000} / snow {S.SnowTicks * ms / frames:0.000} / upload {S.UploadTicks * ms / frames:0.000} / hand-off {S.HandoffTicks * ms / frames:0.000} ms per frame, " + $"worst frame {S.WorstTicks * ms:0.00} ms, worker {S.WorkerTicks * ms:0} ms; zones {S.Zones}, targets {S.Targets}, pieces {S.Pieces}, " + $"vertices {S.Vertices}, draws {S.Draws}, GPU memory {S.GpuBytes / (1024.0 * 1024.0):0.0} MB, evicted {S.Evictions}, hand-offs {S.Handoffs} ({S.HandoffTimeouts} by the {FarBuildingDraw.HoldSecondsForLog:0} s timeout); far meshes read: {S.MeshCpu} CPU, {S.MeshGpu} GPU, {S.MeshCached} from cache, {S.ReadbackFails} failed (session totals)");
        // Only the window counters reset; the others, described in the line as session totals,
        // carry on.
        S.ResetWindow();
    }

    /// <summary>
    /// Mutable counters shared through S. The tick fields are Stopwatch ticks that LogTiming turns
    /// into ms.
    /// </summary>
    internal sealed class Stats
    {
        public long ScanTicks;
        public long SnowTicks;
        public long UploadTicks;
        public long HandoffTicks;
        public long WorkerTicks;
        public int Frames;
        public int Zones;
        public int Targets;
        public int Pieces;
        public int Vertices;
        public int Draws;
        public int Evictions;
        public int Handoffs;
        public int HandoffTimeouts;
        public int ReadbackFails;
        public int MeshCpu;
        public int MeshGpu;
        public int MeshCached;
        public long GpuBytes;
        public long WorstTicks;

        /// <summary>
        /// Clears the times, the frame count, the worst frame, evictions and hand-offs. Zones,
        /// targets, pieces, vertices, draws, GPU bytes and mesh read counts are left as they are.
        /// </summary>
        public void ResetWindow()
        {
            ScanTicks = SnowTicks = UploadTicks = HandoffTicks = WorkerTicks = 0;
            Frames = 0;
            WorstTicks = 0;
            Evictions = Handoffs = HandoffTimeouts = 0;
        }
    }

    /// <summary>
    /// The single Stats instance; Update adds to it and LogTiming reads and resets it.
    /// </summary>
    internal static readonly Stats S = new Stats();
}
