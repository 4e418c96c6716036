using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Unity.Profiling;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Vanilla's ZNetScene.CreateObjects picks the next objects by a full search of the near
    // list every create. One event queue keeps the ZDOs of the near area as they arrive, in
    // buckets by type, ring from the reference zone and (with view order) octant; each pass
    // drains the buckets from the inner rings out, newest entry first. A change of reference
    // zone reseeds from vanilla's near list; a sweep catches what the events missed. On a
    // dedicated server vanilla keeps creating.
    //
    // The pass budget follows the measured frame: the target frame time (vsync, target
    // framerate or display rate, at least 30 Hz) minus the other work of the frame. A frame
    // over twice the average holds the base budget for BackoffFrames passes. Arrival passes
    // get 120 ms minus the other work, within 8..40 ms, and a cap of at least ArrivalCap.
    [HarmonyPatch]
    internal static class StreamPacer
    {
        /// <summary>
        /// Buckets are split by ZDO.Type. Bucket and ReleaseReadyZones clamp the type into 0..3, so
        /// any higher type value shares slot 3, and every drain walks types from 3 down to 0.
        /// </summary>
        private const int Types = 4;
        /// <summary>
        /// Ring is the Chebyshev distance in sectors from the reference zone; Bucket clamps it to
        /// 15, so every sector 15 or more away shares the last ring.
        /// </summary>
        private const int Rings = 16;
        /// <summary>
        /// Waves equals Rings + Types - 1. In the wave drain, wave w visits type t at ring w - (3 -
        /// t), so wave 0 reaches only type 3 at ring 0, type 0 first reaches ring 0 at wave 3, and
        /// wave 18 is the last with a ring in range (type 0, ring 15).
        /// </summary>
        private const int Waves = 19;
        /// <summary>
        /// At most this many entries of vanilla's near list are re-offered to TryAdd per pass; a
        /// 10000-entry list is covered in three passes (0..3999, 4000..7999, 8000..9999) before the
        /// cursor wraps.
        /// </summary>
        private const int SweepPerPass = 4000;
        /// <summary>
        /// Number of distant-list entries the distant step looks at per pass, counted whether they
        /// are skipped or created; the cursor carries over, so later passes continue where this one
        /// stopped.
        /// </summary>
        private const int DistantWindow = 4000;
        /// <summary>
        /// The arrival budget is ArrivalTargetMs minus the other work, clamped to
        /// ArrivalMinMs..ArrivalMaxMs: with 100 ms of other work it is 20 ms, while 20 ms of other
        /// work would give 100 and becomes 40.
        /// </summary>
        private const float ArrivalTargetMs = 120f;
        private const float ArrivalMinMs = 8f;
        private const float ArrivalMaxMs = 40f;
        /// <summary>
        /// Upper bound of a still-player budget. The still formula also keeps other work plus the
        /// pass under NoHitchMs, so with 10 ms of other work the still budget tops out at 35 ms.
        /// </summary>
        private const float StillMaxMs = 40f;
        private const float StillSpeed = 0.5f;
        private const float NoHitchMs = 45f;
        private const float UnfocusedMs = 40f;
        /// <summary>
        /// A frame counts as a spike only when it is over SpikeMinMs and more than twice the
        /// running frame average; outside arrival a spike sets s_backoff, so the next passes fall
        /// back to BaseMs.
        /// </summary>
        private const float SpikeMinMs = 50f;
        private const int BackoffFrames = 30;
        /// <summary>
        /// Minimum per-pass create cap while arriving. MaxCap bounds every cap computed in Budget
        /// and MovingBudget, and it also stops the moving-cap mode in McOver.
        /// </summary>
        private const int ArrivalCap = 1000;
        private const int MaxCap = 5000;
        /// <summary>
        /// For this many seconds after an arrival stand-down ends, passes skip the motion-based
        /// budgets, use the plain headroom budget and are counted as grace passes.
        /// </summary>
        private const float ArrivalGraceSeconds = 8f;
        private const float OverrunLogGapS = 2f;
        /// <summary>
        /// Time until which post-arrival grace lasts; -1 means no grace has been set yet.
        /// </summary>
        private static float s_graceUntil = -1f;
        private static float s_nextOverrunSaid;
        private static float s_passWorstMs;
        private static int s_passWorstPrefab;
        private static int p_gracePasses;
        private static int p_overruns;
        private static bool s_passWorstKnown;
        /// <summary>
        /// A non-empty bucket stamped longer ago than this is eligible for the aged drain.
        /// </summary>
        private const float FairAfterS = 10f;
        /// <summary>
        /// Harmony owner id: a prefix by this owner on CreateDestroyObjects or CreateObjectsSorted
        /// makes the pacer hand creation to vanilla for the whole session.
        /// </summary>
        private const string VcpGuid = "MidnightsFX.ValheimCommunityPatch";
        private static bool s_vcpChecked;
        private static bool s_vcpOwns;
        private static int p_arrivalPaced;
        private static int p_nearFirst;
        private static int p_sectorLeft;
        /// <summary>
        /// Frame of the latest pass. PassBody measures the frame only on the first pass of a frame,
        /// and ExtraPass skips frames that already had a pass.
        /// </summary>
        internal static int LastPassFrame = -1;
        /// <summary>
        /// Delegates to vanilla's CreateObject, InLoadingScreen and CreateObjects, bound once by
        /// Resolve; they stay null if binding failed.
        /// </summary>
        private static Func<ZNetScene, ZDO, GameObject> s_createObject;
        /// <summary>
        /// ArrivalArea state: the nearest-first list of uncreated objects around s_arrivalZone, the
        /// index of the next one to try, the ids whose create left them uncreated, the next rescan
        /// time and the time of the last call.
        /// </summary>
        private static readonly List<ZDO> s_arrivalList = new List<ZDO>();
        private static readonly HashSet<ZDOID> s_arrivalFailed = new HashSet<ZDOID>();
        private static float s_arrivalScanAt;
        private static float s_aafLastCall;
        private static bool s_aafSaid;
        private static Vector2s s_arrivalZone;
        private static int s_arrivalIdx;
        private static int s_arrivalCreated;
        private static Func<ZNetScene, bool> s_inLoadingScreen;
        private static Action<ZNetScene, List<ZDO>, List<ZDO>> s_createObjects;
        private static bool s_resolved;
        private static bool s_broken;
        private static bool s_active;
        private static bool s_saidOn;
        private static bool s_inExtraPass;
        private const int Octants = 8;
        /// <summary>
        /// One list per (type, ring, octant). Entries are appended and popped at the end, so the
        /// newest arrival in a bucket is created first. Entries may be stale; Drain acts only on
        /// those whose id maps to the same instance in s_queued.
        /// </summary>
        private static readonly List<ZDO>[,,] s_buckets = new List<ZDO>[Types, Rings, Octants];
        /// <summary>
        /// Time the bucket became non-empty, or -1 once Drain emptied it. The aged step reads it
        /// and restamps it to now after serving a bucket that still holds entries.
        /// </summary>
        private static readonly float[,,] s_since = new float[Types, Rings, Octants];
        /// <summary>
        /// The authoritative queue: bucket, wait-list and compiler entries are acted on only while
        /// this maps their id to the very same ZDO instance.
        /// </summary>
        private static readonly Dictionary<ZDOID, ZDO> s_queued = new Dictionary<ZDOID, ZDO>();
        /// <summary>
        /// The sector each queued id was counted under in s_pendingByZone, so Untrack and
        /// DropQueued decrement the same key even after the object has moved.
        /// </summary>
        private static readonly Dictionary<ZDOID, Vector2s> s_addSector = new Dictionary<ZDOID, Vector2s>();
        /// <summary>
        /// Ids whose create left them uncreated or whose prefab is missing. TryAdd refuses them
        /// until ClearQueue empties this set on a reseed.
        /// </summary>
        private static readonly HashSet<ZDOID> s_failed = new HashSet<ZDOID>();
        /// <summary>
        /// Queued objects per sector. A sector leaves this map when its count reaches zero, and
        /// Signals then ends its filling stretch.
        /// </summary>
        private static readonly Dictionary<Vector2s, int> s_pendingByZone = new Dictionary<Vector2s, int>();
        /// <summary>
        /// Sectors that raised ZoneFilling, with the time it was raised; Signals removes each one
        /// once its pending count is gone.
        /// </summary>
        private static readonly Dictionary<Vector2s, float> s_filling = new Dictionary<Vector2s, float>();
        /// <summary>
        /// Queued objects whose sector was not ready for their type, or whose terrain had no
        /// heightmap, grouped by sector. They stay in s_queued while they wait.
        /// </summary>
        private static readonly Dictionary<Vector2s, List<ZDO>> s_waiting = new Dictionary<Vector2s, List<ZDO>>();
        private static readonly List<Vector2s> s_tmpZones = new List<Vector2s>();
        private static readonly bool[] s_ready = new bool[Types];
        private static Vector2s s_refZone;
        private static bool s_seeded;
        private static int s_sweepCursor;
        private static int s_distantCursor;
        private static SimulationDistance s_sd;
        /// <summary>
        /// Exponential averages: s_otherAvg is frame time minus pacer time, s_frameAvg is the whole
        /// frame, and s_costAvg is milliseconds per create; -1 means no sample yet.
        /// </summary>
        private static float s_otherAvg = -1f;
        private static float s_frameAvg = -1f;
        /// <summary>
        /// Pass time summed over all passes since the last MeasureFrame, which subtracts it from
        /// the frame time and then zeroes it.
        /// </summary>
        private static float s_lastPassMs;
        private static float s_costAvg = -1f;
        /// <summary>
        /// Frames left in which Budget uses BaseMs after a spike; during them the moving budgets
        /// add no headroom and the per-frame cap sits at CapMinMs.
        /// </summary>
        private static int s_backoff;
        private static bool s_wasArrival;
        private static int s_arrivalFrames;
        /// <summary>
        /// Smoothed Stopwatch ticks per create, by prefab hash; Fits uses it to keep a known-slow
        /// prefab out of a nearly spent pass.
        /// </summary>
        private static readonly Dictionary<int, long> s_prefabCost = new Dictionary<int, long>();
        private static int p_frames;
        private static int p_created;
        private static int p_distant;
        private static int p_extra;
        private static int p_seeds;
        private static int p_events;
        private static int p_swept;
        private static int p_waited;
        private static int p_aged;
        private static int p_heavyDeferred;
        private static int p_spikes;
        private static int p_settled;
        private static double p_passMs;
        private static double p_budgetMs;
        private static float p_passMax;
        private static float p_next;
        private static float f_start = -1f;
        private static int f_created;
        private static int f_peak;
        private static string s_downWhy;
        private static float s_downSince;
        private static int p_downStretches;
        private static float p_downSeconds;
        private static readonly HashSet<string> s_saidDown = new HashSet<string>();
        private static int s_prefixCalls;
        private static float s_worldSince = -1f;
        private static bool s_saidNoCalls;
        private static readonly Dictionary<int, bool> s_distantOk = new Dictionary<int, bool>();
        private static readonly HashSet<int> s_distantRefusedSaid = new HashSet<int>();
        /// <summary>
        /// Prefab hash of the terrain compiler. Such objects are refused by the distant step unless
        /// registered as distant prefabs, and go to s_compilers when CompilersFirst is on.
        /// </summary>
        private static readonly int TerrainCompilerHash = "_TerrainCompiler".GetStableHashCode();
        private static int p_distantRefused;
        private static readonly Dictionary<int, bool> s_needsHeightmap = new Dictionary<int, bool>();
        private static int p_heightmapHeld;
        private static float s_nextHeightmapSaid;
        /// <summary>
        /// Accessor for ZoneSystem's private simulation distance, read only for the diagnostic text
        /// of ZoneSystemSd.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, SimulationDistance> s_zsSd =
            AccessTools.FieldRefAccess<ZoneSystem, SimulationDistance>("m_simulationDistance");
        /// <summary>
        /// Reused by every outermost pass; a nested pass starts its own Stopwatch instead.
        /// </summary>
        private static readonly Stopwatch s_passWatch = new Stopwatch();
        private static bool s_inPass;
        internal static long AllocsAvoided;
        private static float s_nextCheck;
        /// <summary>
        /// Once position tracking sees movement, the player counts as moving for this long after
        /// the last moving sample.
        /// </summary>
        private const float MovingHoldS = 0.5f;
        private static Vector3 s_motionPos;
        private static bool s_motionHave;
        private static int s_motionFrame = -1;
        private static float s_movingUntil;
        private static int p_still;
        private static int p_moving;
        private static float p_memberMax;
        private static int p_realCapPasses;
        private static int p_focused;
        private static int p_unfocused;
        private static int p_boosted;
        private static float s_vSpeedNow;
        private static float s_speedNow;
        private static double p_speedSum;
        private static int p_speedN;
        private static float p_speedMax;
        private static float s_probeStart = -1f;
        private static float s_probeNext;
        /// <summary>
        /// Floor pacing: VanillaFloorPerTick objects per tick at VanillaTickHz gives 300 per second
        /// before queue scaling. FloorBankSeconds limits how many tokens can pile up, e.g. 30 at
        /// that rate.
        /// </summary>
        private const float VanillaTickHz = 30f;
        private const float FloorBankSeconds = 0.1f;
        private const float MovingHeadroomShare = 0.5f;
        private const int VanillaFloorPerTick = 10;
        private static float s_floorTokens;
        private static float s_floorAt = -1f;
        private static float s_realCostAvg = -1f;
        private static int s_floorFrame = -1;
        private static int s_passReal;
        private static int p_floorPasses;
        private static int p_floorReal;
        private static bool s_floorThisPass;
        private static bool s_saidFloor;
        /// <summary>
        /// Moving-cap pacing: each frame allows at least CapMinMs, or CapShare of the headroom, for
        /// extra creates. Unused allowance banks for up to CapBankSeconds, and the floor phase of a
        /// pass is cut after FloorCapTargets target frames.
        /// </summary>
        private const float CapMinMs = 1f;
        private const float CapShare = 0.5f;
        private const float CapBankSeconds = 0.2f;
        private const float FloorCapTargets = 2f;
        private static long s_mcFloorCapTicks;
        private static int s_mcFloorCarry;
        private static int p_mcFloorCuts;
        private static int p_mcFloorCarried;
        private static float s_nextFloorCutSaid;
        private static bool s_mcFloorCut;
        private static float s_capBankMs;
        private static float s_capAt = -1f;
        private static float s_capFrameLeftMs;
        private static int s_capFrame = -1;
        private static bool s_mcPass;
        private static bool s_saidMc;
        private static long s_mcExtraStart = -1L;
        private static long s_mcExtraTicks;
        private static int s_mcFloor;
        private static int p_mcPasses;
        private static int p_mcFloor;
        private static int p_mcCapped;
        /// <summary>
        /// Visiting order of octants relative to the camera octant: the camera's own first, then
        /// neighbours alternating +1 and -1, widening until the opposite octant comes last.
        /// </summary>
        private static readonly int[] OctantStep = { 0, 1, -1, 2, -2, 3, -3, 4 };
        private static Vector3 s_viewRef;
        private static Vector2 s_camFwd;
        private static bool s_haveFwd;
        private static int s_camOctant;
        private static bool s_keepUpLog;
        /// <summary>
        /// Enqueue time per id, kept only while debug logging is on, to measure how long objects
        /// wait before their create.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_enqAt = new Dictionary<ZDOID, float>();
        private static readonly List<ZDOID> s_tmpIds = new List<ZDOID>();
        /// <summary>
        /// Upper edges, in seconds, of the wait histogram. p_waitBins has one bin per edge plus a
        /// last bin for waits over 60 s.
        /// </summary>
        private static readonly float[] WaitEdges = { 0.1f, 0.25f, 0.5f, 1f, 2f, 3f, 5f, 7.5f, 10f, 15f, 20f, 30f, 60f };
        private static readonly int[] p_waitBins = new int[14];
        private static int p_waitN;
        private static int p_behind;
        private static int s_qPrev;
        private static int s_growRun;
        private static float p_waitMax;
        /// <summary>
        /// Drain's results: the bucket emptied; the pass budget or cap was reached, or a heavy
        /// prefab was deferred; or the per-call share ran out.
        /// </summary>
        private const int DrainEmpty = 0;
        private const int DrainDone = 1;
        private const int DrainShare = 2;
        /// <summary>
        /// Terrain compilers held apart from the buckets when CompilersFirst is on;
        /// s_compilersDirty asks DrainCompilers to re-sort them by distance.
        /// </summary>
        private static readonly List<ZDO> s_compilers = new List<ZDO>();
        private static bool s_compilersDirty;
        private static int p_compilersFirst;
        private static bool s_saidCompilers;
        private static float s_nextReconcile;
        private static bool s_saidReconcile;
        private static bool s_saidReconMode;
        /// <summary>
        /// Every ZDO instance currently in a bucket or the compiler list, collected by reconcile so
        /// that a queued ZDO found in none of them can be refiled.
        /// </summary>
        private static readonly HashSet<ZDO> s_inBucket = new HashSet<ZDO>();
        private static readonly List<ZDOID> s_dropIds = new List<ZDOID>();
        private static readonly HashSet<int> s_missingSaid = new HashSet<int>();
        private static int p_reconDropped;
        private static int p_reconMissing;
        private static int p_reconRebucketed;
        private const float ReconcileSliceMs = 2f;
        /// <summary>
        /// Sliced reconcile state. Phase 0 is idle; phase 1 walks the buckets, with s_reconBucket
        /// as a flat bucket index and s_reconBucketPos as the position inside it; phase 2 walks the
        /// snapshot of queued ids in s_reconKeys.
        /// </summary>
        private static int s_reconPhase;
        private static int s_reconBucket;
        private static int s_reconBucketPos;
        private static int s_reconKeyPos;
        private static readonly List<ZDOID> s_reconKeys = new List<ZDOID>();
        private static List<string> s_reconNames;
        private static int s_reconDropped;
        private static int s_reconMissing;
        private static int s_reconRebucketed;
        private static readonly Stopwatch s_reconWatch = new Stopwatch();
        private static int p_reconCalls;
        private static int p_reconWalked;
        private static int p_reconCycles;
        private static double p_reconMs;
        private static double p_reconWorst;
        /// <summary>
        /// Emptied wait lists kept for reuse, at most 64.
        /// </summary>
        private static readonly Stack<List<ZDO>> s_waitPool = new Stack<List<ZDO>>(8);
        private static bool s_saidExtraOff;
        private static int p_extraSkipped;
        /// <summary>
        /// Empty lists handed to vanilla's CreateObjects by the extra pass. With no near list
        /// PassBody neither reseeds nor sweeps, and with no distant list it skips the distant step.
        /// </summary>
        private static readonly List<ZDO> s_none = new List<ZDO>();
        private static readonly List<ZDO> s_noneDistant = new List<ZDO>();

        /// <summary>
        /// Gives every bucket an empty list and marks each one unstamped, so later code never meets
        /// a missing list.
        /// </summary>
        static StreamPacer() {
            for (int type = 0; type < Types; type++) {
                for (int ring = 0; ring < Rings; ring++) {
                    for (int octant = 0; octant < Octants; octant++) {
                        s_buckets[type, ring, octant] = new List<ZDO>();
                        s_since[type, ring, octant] = -1f;
                    }
                }
            }
        }

        /// <summary>
        /// The configured base budget (3 ms when the setting is not bound) scaled by
        /// PerformanceProfile.Budget, at least 1 ms: a scale of 0.5 gives 1.5 ms, and a scale of
        /// 0.2 gives 1 ms rather than 0.6.
        /// </summary>
        private static float BaseMs {
            get {
                return Mathf.Max(1f, (BelriNiaPlugin.StreamPacerBaseMs != null ? BelriNiaPlugin.StreamPacerBaseMs.Value : 3f) * PerformanceProfile.Budget);
            }
        }

        /// <summary>
        /// Lowest create cap Budget hands out: the setting, or 100 when it is not bound, and never
        /// below VanillaFloorPerTick.
        /// </summary>
        private static int MinPerPass {
            get {
                return Math.Max(VanillaFloorPerTick, BelriNiaPlugin.StreamPacerMinPerFrame != null ? BelriNiaPlugin.StreamPacerMinPerFrame.Value : 100);
            }
        }

        /// <summary>
        /// Checked once per session; the answer is cached even if the other mod's patch is applied
        /// later.
        /// </summary>
        private static bool VcpOwnsCreation() {
            if (s_vcpChecked) return s_vcpOwns;
            s_vcpChecked = true;
            s_vcpOwns = HasVcpPrefix(AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateDestroyObjects", Type.EmptyTypes, null))
                || HasVcpPrefix(AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObjectsSorted", null, null));
            if (s_vcpOwns)
                EasyBakeLog.Info("[Stream] ValheimCommunityPatch schedules object creation: EBM's create pacer stands down for this session");
            return s_vcpOwns;
        }

        /// <summary>
        /// True when any prefix on target is owned by VcpGuid; a method that was not found or was
        /// never patched gives false.
        /// </summary>
        private static bool HasVcpPrefix(MethodBase target) {
            if (target == null) return false;
            HarmonyLib.Patches patches = Harmony.GetPatchInfo(target);
            if (patches == null || patches.Prefixes == null) return false;
            foreach (Patch patch in patches.Prefixes) {
                if (patch.owner == VcpGuid) return true;
            }
            return false;
        }

        /// <summary>
        /// True only after a seed, and only for the same reference zone.
        /// </summary>
        internal static bool SeededFor(Vector2s zone) {
            return s_seeded && zone.x == s_refZone.x && zone.y == s_refZone.y;
        }

        /// <summary>
        /// Reading this also binds the vanilla delegates on first use.
        /// </summary>
        internal static bool Ready { get { return On && Resolve(); } }

        /// <summary>
        /// The pacer counts as on when its setting is unbound; s_broken turns it off for the rest
        /// of the session.
        /// </summary>
        private static bool On {
            get {
                return !s_broken && (BelriNiaPlugin.StreamPacer == null || BelriNiaPlugin.StreamPacer.Value);
            }
        }

        private static bool ThroughArrival {
            get {
                return BelriNiaPlugin.StreamPacerThroughArrival != null && BelriNiaPlugin.StreamPacerThroughArrival.Value;
            }
        }

        private static bool NearFirst {
            get {
                return BelriNiaPlugin.StreamPacerNearFirst != null && BelriNiaPlugin.StreamPacerNearFirst.Value;
            }
        }

        private static bool SectorLeave {
            get {
                return BelriNiaPlugin.StreamPacerSectorLeave != null && BelriNiaPlugin.StreamPacerSectorLeave.Value;
            }
        }

        internal static bool Active { get { return s_active && On; } }

        /// <summary>
        /// True while objects are queued or waiting, or while the latest pass was an arrival pass.
        /// </summary>
        internal static bool HasWork {
            get { return s_queued.Count > 0 || s_waiting.Count > 0 || s_wasArrival; }
        }

        /// <summary>
        /// While the active area still loads and the pacer stands down, creates objects in the area
        /// FindSectorObjects returns around the reference zone, nearest first. It stops after 100
        /// successful creates per call and skips objects whose zone is not loaded or not ready for
        /// their type. The list is rebuilt when the zone changes, every 0.5 s, or once it is
        /// exhausted.
        /// </summary>
        private static void ArrivalArea(ZNetScene scene, Vector3 refPos) {
            if (BelriNiaPlugin.ArrivalAreaFirst == null || !BelriNiaPlugin.ArrivalAreaFirst.Value || s_createObject == null) return;
            ZoneSystem zoneSystem = ZoneSystem.instance;
            ZDOMan zdoMan = ZDOMan.instance;
            if (zoneSystem == null || zdoMan == null || zoneSystem.IsActiveAreaLoaded()) return;
            Vector2s zone = ZoneSystem.GetZone(refPos);
            float now = Time.unscaledTime;
            if (zone != s_arrivalZone || now >= s_arrivalScanAt || s_arrivalIdx >= s_arrivalList.Count) {
                // A new zone, or a gap of over 2 s since the last call, starts a fresh arrival:
                // failed ids get another try and the once-per-arrival log is rearmed.
                if (zone != s_arrivalZone || now - s_aafLastCall > 2f) {
                    s_arrivalFailed.Clear();
                    s_arrivalCreated = 0;
                    s_aafSaid = false;
                }
                s_arrivalZone = zone;
                s_arrivalScanAt = now + 0.5f;
                s_arrivalIdx = 0;
                s_arrivalList.Clear();
                zdoMan.FindSectorObjects(zone, new SimulationDistance(1, 0, false), s_arrivalList, null);
                // Keeps only uncreated, non-failed objects. The sort key is the squared distance
                // from the reference position, so the loop below takes the nearest first.
                s_arrivalList.RemoveAll(z => z == null || z.Created || s_arrivalFailed.Contains(z.m_uid));
                foreach (ZDO zdo in s_arrivalList)
                    zdo.m_tempSortValue = Utils.DistanceSqr(refPos, zdo.GetPosition());
                s_arrivalList.Sort((a, b) => a.m_tempSortValue.CompareTo(b.m_tempSortValue));
            }
            s_aafLastCall = now;
            int created = 0;
            // Only successful creates count toward 100. Skipped or failed entries advance the
            // index without counting, so one call may walk the whole list.
            while (s_arrivalIdx < s_arrivalList.Count && created < 100) {
                ZDO zdo = s_arrivalList[s_arrivalIdx++];
                if (zdo == null || zdo.Created || !zdo.IsValid()) continue;
                Vector2s objZone = ZoneSystem.GetZone(zdo.GetPosition());
                // Not-ready objects are skipped but not marked failed, so a later rescan offers
                // them again.
                if (!zoneSystem.IsZoneLoaded(objZone) || !zoneSystem.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
                s_createObject(scene, zdo);
                if (zdo.Created) {
                    created++;
                    s_arrivalCreated++;
                } else {
                    // A create that leaves the object uncreated is remembered, so rescans within
                    // this arrival leave it out.
                    s_arrivalFailed.Add(zdo.m_uid);
                }
            }
            if (created > 0 && !s_aafSaid) {
                s_aafSaid = true;
                EasyBakeLog.Info(string.Format("[Arrival] ArrivalAreaFirst: creating the area around ({0:0}, {1:0}) while the rest of the active area still loads ({2} object(s) in the 3x3 to go)",
                    refPos.x, refPos.z, s_arrivalList.Count));
            }
        }

        /// <summary>
        /// Binds the three vanilla methods once per session. If any lookup throws, s_broken turns
        /// the pacer off and the prefix lets vanilla run.
        /// </summary>
        private static bool Resolve() {
            if (s_resolved) return !s_broken;
            s_resolved = true;
            try {
                s_createObject = AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(
                    AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) }, null), null, true);
                s_inLoadingScreen = AccessTools.MethodDelegate<Func<ZNetScene, bool>>(
                    AccessTools.Method(typeof(ZNetScene), "InLoadingScreen", Type.EmptyTypes, null), null, true);
                s_createObjects = AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(
                    AccessTools.Method(typeof(ZNetScene), "CreateObjects", new[] { typeof(List<ZDO>), typeof(List<ZDO>) }, null), null, true);
            } catch (Exception e) {
                s_broken = true;
                EasyBakeLog.Warn("[Stream] the create pacer cannot find vanilla's create helpers on this game version; vanilla creates as before: " + e.Message);
            }
            return !s_broken;
        }

        /// <summary>
        /// Low priority makes this run after higher-priority prefixes, so __runOriginal reports
        /// whether one of them already skipped vanilla.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool CreateObjectsPrefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal) {
            using (EbmPatchMarkers.PacerPass.Auto())
                return CreateObjectsPrefixBody(__instance, currentNearObjects, currentDistantObjects, __runOriginal);
        }

        private static bool CreateObjectsPrefixBody(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal) {
            s_prefixCalls++;
            // Another prefix took the pass; returning false keeps vanilla skipped, as that prefix
            // asked.
            if (!__runOriginal) {
                s_active = false;
                StandDown("another mod's prefix already took the create pass");
                return false;
            }
            if (!On) {
                s_active = false;
                StandDown(s_broken ? "off for the session after an error" : "[Optimize] ObjectStreamPacer is off");
                return true;
            }
            ZNet net = ZNet.instance;
            // && binds tighter than ||, so only a server that is also dedicated stands down here;
            // a listen server is paced.
            if (net == null || ZoneSystem.instance == null || net.IsServer() && net.IsDedicated()) {
                s_active = false;
                StandDown(net != null && net.IsDedicated() ? "dedicated server" : "no world yet");
                return true;
            }
            if (!Resolve()) {
                StandDown("vanilla's create helpers were not found");
                return true;
            }
            if (VcpOwnsCreation()) {
                s_active = false;
                StandDown("ValheimCommunityPatch owns object creation");
                return true;
            }
            try {
                // Arrival means a loading screen, no local player, or a teleport in progress.
                bool loading = s_inLoadingScreen(__instance);
                bool noPlayer = Player.m_localPlayer == null;
                bool teleporting = !noPlayer && Player.m_localPlayer.IsTeleporting();
                if (loading || noPlayer || teleporting) {
                    Vector3 refPos = ZNet.instance.GetReferencePosition();
                    // With ThroughArrival on, the arrival is paced with the arrival budget and cap
                    // as soon as the area around a non-zero reference position is ready; otherwise
                    // vanilla creates.
                    if (ThroughArrival && refPos != Vector3.zero && __instance.IsAreaReady(refPos)) {
                        s_arrivalFrames++;
                        p_arrivalPaced++;
                        EndStandDown();
                        Pass(__instance, currentNearObjects, currentDistantObjects, true);
                        return false;
                    }
                    // Clearing s_wasArrival stops HasWork from keeping extra passes alive on its
                    // account while vanilla runs.
                    s_wasArrival = false;
                    s_arrivalFrames++;
                    StandDown("arrival (" + (loading ? "loading screen" : noPlayer ? "no player yet" : "teleporting") + "): vanilla creates and sorts the whole near area");
                    // This runs before vanilla's own pass in the same call, since the prefix then
                    // returns true.
                    if (refPos != Vector3.zero) ArrivalArea(__instance, refPos);
                    return true;
                }
                EndStandDown();
                Pass(__instance, currentNearObjects, currentDistantObjects, false);
                return false;
            } catch (Exception e) {
                // Any exception from a pass disables the pacer for the session and empties its
                // queue; vanilla resumes, and objects already created stay in place.
                s_broken = true;
                s_active = false;
                ClearAll();
                EasyBakeLog.Warn("[Stream] the create pacer threw and is off for this session; vanilla creates from here (objects already made stay): " + e);
                return true;
            }
        }

        /// <summary>
        /// Logs only when the reason changes, first closing the running stretch through
        /// EndStandDown. Arrival reasons go to debug on every stretch; other reasons reach the info
        /// log only the first time each occurs in the session.
        /// </summary>
        private static void StandDown(string why) {
            if (s_downWhy == why) return;
            EndStandDown();
            s_downWhy = why;
            s_downSince = Time.unscaledTime;
            bool arrival = why.StartsWith("arrival", StringComparison.Ordinal);
            string msg = "[Stream] the create pacer hands object creation to vanilla: " + why;
            if (arrival) {
                EasyBakeLog.Debug(msg);
                return;
            }
            if (s_saidDown.Add(why))
                EasyBakeLog.Info(msg + " (vanilla collects and sorts every uncreated object near you each pass)");
        }

        /// <summary>
        /// Polled from outside this class. After 60 s with a local player and a scene but not one
        /// prefix call, it logs once; the clock restarts whenever the player or the scene is gone.
        /// </summary>
        internal static void Watch() {
            if (s_saidNoCalls || s_prefixCalls > 0) return;
            if (Player.m_localPlayer == null || ZNetScene.instance == null) {
                s_worldSince = -1f;
                return;
            }
            float now = Time.unscaledTime;
            if (s_worldSince < 0f) {
                s_worldSince = now;
                return;
            }
            if (now - s_worldSince < 60f) return;
            s_saidNoCalls = true;
            EasyBakeLog.Info("[Stream] vanilla's ZNetScene.CreateObjects has not run for 60 s in the world, so the create pacer never gets a pass: another mod is creating objects its own way (CreateDestroyObjects / CreateObjects replaced upstream)");
        }

        internal static int QueueCount { get { return s_queued.Count; } }

        /// <summary>
        /// Decides whether a distant-list entry may be created by the distant step. Registered
        /// prefabs always may; the terrain compiler otherwise may not; other prefabs may only when
        /// their ZNetView has m_distant set. The answer is cached per prefab, a refusal is logged
        /// once per prefab, and p_distantRefused counts every refused call.
        /// </summary>
        private static bool DistantPrefabOk(ZDO zdo) {
            int prefab = zdo.GetPrefab();
            // Prefabs registered through EbmApi.RegisterDistantPrefab stream in at their distance.
            if (EbmDistantPrefabs.Streams(prefab)) return true;
            bool ok;
            if (!s_distantOk.TryGetValue(prefab, out ok)) {
                ok = false;
                if (prefab != TerrainCompilerHash) {
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                    ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                    ok = view != null && view.m_distant;
                }
                s_distantOk[prefab] = ok;
                if (!ok && s_distantRefusedSaid.Add(prefab)) {
                    GameObject named = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                    EasyBakeLog.Info("[Stream] distant pass: '" + (named != null ? named.name : prefab.ToString()) + "' is not a distant prefab (its ZDOs carry the Distant flag anyway); it is left for the near pass of its zone (a compiler created before its heightmap would lose the zone's terrain edits)");
                }
            }
            if (!ok) p_distantRefused++;
            return ok;
        }

        /// <summary>
        /// Diagnostic text only; a failure to read the field becomes part of the text instead of an
        /// exception.
        /// </summary>
        private static string ZoneSystemSd() {
            try {
                ZoneSystem zoneSystem = ZoneSystem.instance;
                if (zoneSystem == null || s_zsSd == null) return "?";
                SimulationDistance sd = s_zsSd(zoneSystem);
                return string.Format("near {0}, classic {1}, total {2}", sd.NearSimulationDistance, sd.IsClassic, sd.TotalSimulationDistance);
            } catch (Exception e) {
                return "unreadable: " + e.GetType().Name;
            }
        }

        /// <summary>
        /// True when the ZDO's prefab carries a TerrainComp and no heightmap exists at its position
        /// yet, so the caller holds the object; the TerrainComp check is cached per prefab. pass is
        /// 1 for the near drain and 2 for the distant step and only labels the warning, which is
        /// written at most every 30 s.
        /// </summary>
        private static bool NeedsHeightmapNotThere(ZDO zdo, int pass) {
            int prefab = zdo.GetPrefab();
            bool needs;
            if (!s_needsHeightmap.TryGetValue(prefab, out needs)) {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                needs = go != null && go.GetComponent<TerrainComp>() != null;
                s_needsHeightmap[prefab] = needs;
            }
            if (!needs) return false;
            Vector3 pos = zdo.GetPosition();
            if (Heightmap.FindHeightmap(pos) != null) return false;
            p_heightmapHeld++;
            if (Time.unscaledTime >= s_nextHeightmapSaid) {
                s_nextHeightmapSaid = Time.unscaledTime + 30f;
                Vector2s sector = zdo.GetSector();
                Vector2s zone = ZoneSystem.GetZone(pos);
                ZoneSystem zoneSystem = ZoneSystem.instance;
                EasyBakeLog.Warn(string.Format("[Stream] held a terrain compiler with no heightmap yet: pass {0}, prefab hash {1} (the _TerrainCompiler hash is {2}, DistantPrefabOk says {3}), position ({4:0},{5:0},{6:0}) zone ({7},{8}), ZDO sector ({9},{10}), Distant {11}, ring from the reference zone {12} (sector) / {13} (position), near ring {14} (classic {15}, total {16}; ZoneSystem's own: {17}), within vanilla's radial ring {18}, InNear(sector) {19}, zone loaded {20}, active area loaded {21}; it is created once its heightmap exists ({22} hold(s) this session)",
                    new object[] {
                        pass == 1 ? "near" : "distant", prefab, TerrainCompilerHash, DistantPrefabOk(zdo),
                        pos.x, pos.y, pos.z, zone.x, zone.y, sector.x, sector.y, zdo.Distant,
                        RingOf(sector), RingOf(zone), s_sd.NearSimulationDistance, s_sd.IsClassic, s_sd.TotalSimulationDistance,
                        ZoneSystemSd(),
                        zoneSystem != null && zoneSystem.ZonesWithinRadius(s_refZone, sector, s_sd.NearSimulationDistance, false),
                        InNear(sector),
                        zoneSystem != null && zoneSystem.IsZoneLoaded(zone),
                        zoneSystem != null && zoneSystem.IsActiveAreaLoaded(),
                        p_heightmapHeld }));
            }
            return true;
        }

        /// <summary>
        /// Diagnostic lookup of where a ZDO stands in the pacer. The wait lists are searched by
        /// instance, so each call walks every waiting object.
        /// </summary>
        internal static string Whereabouts(ZDO zdo) {
            if (zdo == null) return "no ZDO";
            ZDOID id = zdo.m_uid;
            if (s_queued.ContainsKey(id)) return "queued in the pacer";
            if (s_failed.Contains(id)) return "PARKED as failed by the pacer (a create that left it uncreated; never retried)";
            foreach (KeyValuePair<Vector2s, List<ZDO>> entry in s_waiting) {
                foreach (ZDO waiting in entry.Value) {
                    if (ReferenceEquals(waiting, zdo))
                        return "waiting in the pacer for zone " + entry.Key.ToString() + " to be ready";
                }
            }
            Vector2s sector = zdo.GetSector();
            return "NOT in the pacer at all (sector " + sector.ToString()
                + ", ring " + (s_seeded ? RingOf(sector).ToString() : "?")
                + " from the ref zone " + (s_seeded ? s_refZone.ToString() : "?")
                + ", near " + (s_seeded && InNear(sector)).ToString() + ")";
        }

        /// <summary>
        /// True while the pacer ran the latest pass and is not standing down.
        /// </summary>
        internal static bool OwnsCreation { get { return s_active && s_downWhy == null; } }

        /// <summary>
        /// Closes the current stand-down stretch and adds it to the window counters. It logs at
        /// info when the stretch lasted 2 s or more, and after an arrival stretch it starts the
        /// post-arrival grace.
        /// </summary>
        private static void EndStandDown() {
            if (s_downWhy == null) return;
            float seconds = Time.unscaledTime - s_downSince;
            p_downStretches++;
            p_downSeconds += seconds;
            string msg = string.Format("[Stream] the create pacer stood down for {0:0.0} s: {1}; it creates objects again (queue {2})", seconds, s_downWhy, s_queued.Count);
            if (seconds >= 2f) EasyBakeLog.Info(msg);
            else EasyBakeLog.Debug(msg);
            if (s_downWhy.StartsWith("arrival", StringComparison.Ordinal))
                s_graceUntil = Time.unscaledTime + ArrivalGraceSeconds;
            s_downWhy = null;
        }

        /// <summary>
        /// A pass entered while another is running gets a fresh Stopwatch, so the outer pass's
        /// elapsed time is not reset; only the outermost call clears s_inPass.
        /// </summary>
        private static void Pass(ZNetScene scene, List<ZDO> near, List<ZDO> distant, bool arrival) {
            s_active = true;
            if (!s_saidOn) {
                s_saidOn = true;
                EasyBakeLog.Info("[Stream] EBM create pacer on: objects stream from one event queue, the player's zone first, paced by this machine's measured frame; ZoneFilling / ZoneSettled published on EbmApi");
            }
            float now = Time.unscaledTime;
            Stopwatch sw;
            if (s_inPass) {
                sw = Stopwatch.StartNew();
            } else {
                sw = s_passWatch;
                sw.Restart();
                AllocsAvoided++;
            }
            bool outer = !s_inPass;
            s_inPass = true;
            try {
                PassBody(scene, near, distant, arrival, now, sw);
            } finally {
                if (outer) s_inPass = false;
            }
        }

        /// <summary>
        /// The order matters. The frame is measured before Budget reads the averages, and
        /// membership and released waiters are settled before draining. The create steps then run
        /// compilers, aged bucket, main drain and distant list in turn, each stopping on the shared
        /// budget.
        /// </summary>
        private static void PassBody(ZNetScene scene, List<ZDO> near, List<ZDO> distant, bool arrival, float now, Stopwatch sw) {
            if (LastPassFrame != Time.frameCount) MeasureFrame(arrival);
            bool haveNear = near != null && near.Count > 0;
            Vector2s refZone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            s_sd = ZNet.instance.GetSyncedSimulationDistance();
            ViewSetup();

            // A first pass or a new reference zone discards the whole queue, including the failed
            // and waiting sets, and reseeds from vanilla's near list. Rings are measured from
            // s_refZone, so every existing entry would otherwise sit in the wrong ring.
            if (haveNear && (!s_seeded || refZone.x != s_refZone.x || refZone.y != s_refZone.y)) {
                using (EbmPatchMarkers.PacerReseed.Auto()) {
                    ClearQueue();
                    s_refZone = refZone;
                    s_seeded = true;
                    p_seeds++;
                    for (int i = 0; i < near.Count; i++) TryAdd(near[i], now);
                    // Drops the debug wait stamps of ids the reseed did not add again.
                    PruneStamps();
                }
            } else if (haveNear) {
                // Same zone: a slice of the near list is re-offered, so objects the sector events
                // missed still get queued; TryAdd ignores those already queued or failed.
                using (EbmPatchMarkers.PacerSweep.Auto()) {
                    int count = near.Count;
                    if (s_sweepCursor >= count) s_sweepCursor = 0;
                    int end = Math.Min(count, s_sweepCursor + SweepPerPass);
                    for (int i = s_sweepCursor; i < end; i++) {
                        if (TryAdd(near[i], now)) p_swept++;
                    }
                    s_sweepCursor = end;
                }
            }
            // Runs before draining, so objects whose zone just became ready can be created in this
            // same pass.
            using (EbmPatchMarkers.PacerReady.Auto())
                ReleaseReadyZones(now);

            // Time spent on reseed, sweep and release before any create, tracked as the worst
            // membership step.
            float memberMs = (float)(sw.ElapsedTicks * 1000d / Stopwatch.Frequency);
            if (memberMs > p_memberMax) p_memberMax = memberMs;

            // Per-pass trackers. Budget below may set s_mcPass and the floor flag, so these are
            // reset before it is called.
            s_floorThisPass = false;
            s_passReal = 0;
            s_passWorstMs = 0f;
            s_passWorstPrefab = 0;
            s_passWorstKnown = false;
            s_mcPass = false;
            s_mcExtraStart = -1L;
            int cap;
            float budget = Budget(arrival, out cap);
            long budgetTicks = (long)(budget * Stopwatch.Frequency / 1000d);
            s_wasArrival = arrival;
            p_budgetMs += budget;
            int created = 0;
            int attempts = 0;

            // Compilers go first and need only a seed, so they can be created while the rest of
            // the active area still loads.
            if (s_seeded) DrainCompilers(scene, sw, budgetTicks, ref created, ref attempts);

            // Buckets drain only once the whole active area is loaded.
            if (s_seeded && ZoneSystem.instance.IsActiveAreaLoaded()) {
                bool full = false;
                bool nearLeft = false;
                // Rings 0 and 1 are emptied first, across all octants, types from 3 down. A full
                // Drain, or entries left in those rings, skips the aged step; the main drain still
                // starts from ring 0.
                if (NearFirst) {
                    int before = created;
                    for (int ring = 0; ring < 2 && ring < Rings && !full; ring++) {
                        for (int octant = 0; octant < Octants && !full; octant++) {
                            for (int type = Types - 1; type >= 0 && !full; type--)
                                full = Drain(scene, type, ring, octant, cap, int.MaxValue, sw, budgetTicks, ref created, ref attempts) == DrainDone;
                        }
                    }
                    p_nearFirst += created - before;
                    for (int ring = 0; ring < 2 && ring < Rings && !nearLeft; ring++) {
                        for (int octant = 0; octant < Octants && !nearLeft; octant++) {
                            for (int type = 0; type < Types; type++) {
                                if (s_buckets[type, ring, octant].Count > 0) {
                                    nearLeft = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Finds the bucket stamped longest ago and before now minus FairAfterS; on a tie
                // the first found in type, ring, octant order wins.
                int agedType = -1;
                int agedRing = -1;
                int agedOctant = -1;
                float oldest = now - FairAfterS;
                if (!full && !nearLeft) {
                    for (int type = 0; type < Types; type++) {
                        for (int ring = 0; ring < Rings; ring++) {
                            for (int octant = 0; octant < Octants; octant++) {
                                float since = s_since[type, ring, octant];
                                if (since >= 0f && since < oldest) {
                                    oldest = since;
                                    agedType = type;
                                    agedRing = ring;
                                    agedOctant = octant;
                                }
                            }
                        }
                    }
                }
                if (agedType >= 0) {
                    int before = created;
                    // The aged bucket gets at most a quarter of the cap, and at least 1: a cap of
                    // 400 lets it create 100. If entries remain, its stamp moves to now, so it
                    // waits another FairAfterS before its next aged turn and other starved buckets
                    // go first.
                    full = Drain(scene, agedType, agedRing, agedOctant, cap, Math.Max(1, cap / 4), sw, budgetTicks, ref created, ref attempts) == DrainDone;
                    p_aged += created - before;
                    if (s_buckets[agedType, agedRing, agedOctant].Count > 0)
                        s_since[agedType, agedRing, agedOctant] = now;
                }

                // Wave drain: higher types lead by one ring per type. Wave 2 visits type 3 at ring
                // 2, type 2 at ring 1 and type 1 at ring 0, and skips type 0 (ring -1). Octants
                // 1..7 stay empty here, since Bucket files everything in octant 0 when view order
                // is off.
                if (!ViewOrder) {
                    for (int wave = 0; wave < Waves && !full; wave++) {
                        for (int type = Types - 1; type >= 0 && !full; type--) {
                            int ring = wave - (Types - 1 - type);
                            if (ring < 0 || ring >= Rings) continue;
                            for (int octant = 0; octant < Octants && !full; octant++)
                                full = Drain(scene, type, ring, octant, cap, int.MaxValue, sw, budgetTicks, ref created, ref attempts) == DrainDone;
                        }
                    }
                } else {
                    // View order: ring by ring outward; within a ring, octants from the camera's
                    // outward to the opposite one, types from 3 down.
                    for (int ring = 0; ring < Rings && !full; ring++) {
                        for (int step = 0; step < Octants && !full; step++) {
                            // & 7 wraps the octant: camera octant 1 with step -2 gives -1 & 7 = 7.
                            int octant = (s_camOctant + OctantStep[step]) & 7;
                            for (int type = Types - 1; type >= 0 && !full; type--)
                                full = Drain(scene, type, ring, octant, cap, int.MaxValue, sw, budgetTicks, ref created, ref attempts) == DrainDone;
                        }
                    }
                }
            }

            // The distant list is tried only if budget remains. In moving-cap mode McOver decides;
            // otherwise the pass must be under the cap, and either nothing was created yet or time
            // is left.
            if (distant != null && distant.Count > 0
                && (s_mcPass ? !McOver(created, sw) : created < cap && (created == 0 || sw.ElapsedTicks < budgetTicks))) {
                int count = distant.Count;
                if (s_distantCursor >= count) s_distantCursor = 0;
                int window = Math.Min(count, DistantWindow);
                for (int i = 0; i < window; i++) {
                    ZDO zdo = distant[s_distantCursor];
                    if (++s_distantCursor >= count) s_distantCursor = 0;
                    // Elapsed time ends the distant step only after an attempt or a create, so at
                    // least one distant create is tried per pass.
                    if (s_mcPass ? McOver(created, sw) : (created >= cap || (attempts > 0 || created > 0) && sw.ElapsedTicks >= budgetTicks)) break;
                    // Skipped entries still use up part of the window.
                    if (zdo == null || zdo.Created || !DistantPrefabOk(zdo) || NeedsHeightmapNotThere(zdo, 2)) continue;
                    // A known-slow prefab that would overrun ends the distant step for this pass.
                    // The cursor has already moved past it, so it is reached again on a later
                    // wrap.
                    if (!Fits(zdo, created, sw.ElapsedTicks, budgetTicks)) {
                        p_heavyDeferred++;
                        break;
                    }
                    attempts++;
                    Create(scene, zdo, sw);
                    if (zdo.Created) {
                        created++;
                        p_distant++;
                    }
                }
            }

            // The vanilla floor spends one token per create that returned an instance.
            if (s_floorThisPass) {
                s_floorTokens = Mathf.Max(0f, s_floorTokens - s_passReal);
                p_floorPasses++;
                p_floorReal += s_passReal;
            }
            if (s_mcPass) McEndPass(sw);

            float passMs = (float)(sw.ElapsedTicks * 1000d / Stopwatch.Frequency);
            // Summed across the passes of a frame, so MeasureFrame can subtract all pacer time
            // from the next frame time.
            s_lastPassMs += passMs;
            LastPassFrame = Time.frameCount;
            p_frames++;
            p_created += created;
            p_passMs += passMs;
            if (passMs > p_passMax) p_passMax = passMs;
            // An overrun needs the pass over both twice its budget and twice the target frame; the
            // debug line is limited to one per OverrunLogGapS.
            if (passMs > 2f * budget && passMs > 2f * TargetFrameMs()) {
                p_overruns++;
                if (now >= s_nextOverrunSaid) {
                    s_nextOverrunSaid = now + OverrunLogGapS;
                    string worstName = "?";
                    try {
                        GameObject go = scene.GetPrefab(s_passWorstPrefab);
                        if (go != null) worstName = go.name;
                    } catch {
                    }
                    EasyBakeLog.Debug(string.Format("[Stream] pass {0:0.0} ms over its {1:0.0} ms budget ({2}): {3} created in {4} attempt(s), slowest create '{5}' {6:0.0} ms ({7}), other work avg {8:0.0} ms, queue {9}",
                        new object[] {
                            passMs, budget,
                            arrival ? "arrival" : Time.unscaledTime < s_graceUntil ? "post-arrival grace" : s_floorThisPass || s_mcPass ? "moving" : "still",
                            created, attempts, worstName, s_passWorstMs,
                            s_passWorstKnown ? "cost known before it" : "first of its kind, cost unknown",
                            Mathf.Max(0f, s_otherAvg), s_queued.Count }));
                }
            }
            if (s_inExtraPass) p_extra++;

            using (EbmPatchMarkers.PacerTail.Auto()) {
                // Signals runs after the creates, so sectors emptied in this pass raise
                // ZoneSettled now; FillNote and Reconcile see this pass's create count.
                using (EbmPatchMarkers.PacerSignals.Auto()) Signals(now);
                using (EbmPatchMarkers.PacerFillNote.Auto()) FillNote(now, created);
                using (EbmPatchMarkers.PacerReconcile.Auto()) Reconcile(now, created);
            }

            // When enabled, counts every 10 s the uncreated near objects that are neither queued
            // nor failed.
            if (haveNear && BelriNiaPlugin.StreamPacerSelfCheck != null && BelriNiaPlugin.StreamPacerSelfCheck.Value && now >= s_nextCheck) {
                s_nextCheck = now + 10f;
                SelfCheck(near);
            }
            Report(now);
        }

        /// <summary>
        /// Called on the first pass of a frame, and by ExtraPassBody in frames it skips. Other work
        /// is the frame time minus the pacer time summed since the last call. Other work averages
        /// at weight 0.2. The frame averages at weight 0.1 on a sample capped at 4 times the
        /// average, so with a 16 ms average a 120 ms spike adds 0.1 × (64 − 16) = 4.8 ms, not 10.4.
        /// </summary>
        private static void MeasureFrame(bool arrival) {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            float otherMs = Mathf.Max(0f, frameMs - s_lastPassMs);
            if (s_frameAvg > 0f && frameMs > SpikeMinMs && frameMs > 2f * s_frameAvg) {
                p_spikes++;
                // Spikes during arrival are counted but start no backoff.
                if (!arrival) s_backoff = BackoffFrames;
            }
            s_otherAvg = s_otherAvg < 0f ? otherMs : s_otherAvg + 0.2f * (otherMs - s_otherAvg);
            s_frameAvg = s_frameAvg < 0f ? frameMs : s_frameAvg + 0.1f * (Mathf.Min(frameMs, 4f * s_frameAvg) - s_frameAvg);
            s_lastPassMs = 0f;
            if (s_backoff > 0) s_backoff--;
        }

        /// <summary>
        /// Diagnostic only: it logs and changes nothing.
        /// </summary>
        private static void SelfCheck(List<ZDO> near) {
            int missing = 0;
            int uncreated = 0;
            for (int i = 0; i < near.Count; i++) {
                ZDO zdo = near[i];
                if (zdo == null || zdo.Created || !zdo.IsValid()) continue;
                uncreated++;
                if (!s_queued.ContainsKey(zdo.m_uid) && !s_failed.Contains(zdo.m_uid)) missing++;
            }
            EasyBakeLog.Debug(string.Format("[Stream] self-check: {0} of {1} uncreated near object(s) not queued", missing, uncreated));
        }

        /// <summary>
        /// Frame time the budgets aim at. A vsync count of 2 at 60 Hz gives 33.3 ms. Without vsync
        /// the target frame rate decides. Otherwise the display rate, floored at 30 Hz, decides:
        /// 144 Hz gives 6.9 ms and 24 Hz gives 33.3 ms. An unknown display rate gives 16.7 ms.
        /// </summary>
        private static float TargetFrameMs() {
            if (QualitySettings.vSyncCount > 0) {
                int refresh = Screen.currentResolution.refreshRate;
                if (refresh > 0) return 1000f * QualitySettings.vSyncCount / refresh;
            }
            int target = Application.targetFrameRate;
            if (target > 0) return 1000f / target;
            int display = Screen.currentResolution.refreshRate;
            if (display <= 0) return 16.7f;
            return 1000f / Mathf.Max(30, display);
        }

        /// <summary>
        /// On when unbound: the unfocused boost then applies only while the game is throttled in
        /// the background.
        /// </summary>
        private static bool BoostOnlyWhenThrottled {
            get {
                return BelriNiaPlugin.StreamPacerUnfocusedBoostOnlyWhenThrottled == null || BelriNiaPlugin.StreamPacerUnfocusedBoostOnlyWhenThrottled.Value;
            }
        }

        private static bool RealCostCap {
            get {
                return BelriNiaPlugin.StreamPacerRealCostCap != null && BelriNiaPlugin.StreamPacerRealCostCap.Value;
            }
        }

        /// <summary>
        /// Counts the verdict for the report and feeds the debug motion probe; a missing player
        /// counts as still but is not counted.
        /// </summary>
        private static bool Still(Player me) {
            if (me == null) return true;
            bool still = StillNow(me);
            if (still) p_still++;
            else p_moving++;
            MotionProbe(me, still);
            return still;
        }

        private static bool FromReference {
            get {
                return BelriNiaPlugin.StreamPacerMotionFromReference == null || BelriNiaPlugin.StreamPacerMotionFromReference.Value;
            }
        }

        private static bool Horizontal {
            get {
                return BelriNiaPlugin.StreamPacerMotionHorizontal != null && BelriNiaPlugin.StreamPacerMotionHorizontal.Value;
            }
        }

        internal static bool LocalPlayerStill { get { return StillNow(Player.m_localPlayer); } }

        /// <summary>
        /// Moving when the body velocity reaches StillSpeed. With position tracking, also moving
        /// when the reference or player position moved faster than StillSpeed in any frame within
        /// the last MovingHoldS seconds. Position is sampled once per frame, however many calls
        /// come in.
        /// </summary>
        private static bool StillNow(Player me) {
            if (me == null) return true;
            bool fromReference = FromReference && ZNet.instance != null;
            bool byPosition = fromReference || BelriNiaPlugin.StreamPacerMotionByPosition != null && BelriNiaPlugin.StreamPacerMotionByPosition.Value;
            float now = Time.unscaledTime;
            if (byPosition && s_motionFrame != Time.frameCount) {
                s_motionFrame = Time.frameCount;
                Vector3 pos = fromReference ? ZNet.instance.GetReferencePosition() : me.transform.position;
                // dt is floored, so a zero frame time cannot divide by zero.
                float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
                if (s_motionHave) {
                    Vector3 step = pos - s_motionPos;
                    // Vertical speed is measured before any flattening, so the probe can report it
                    // even in horizontal mode.
                    s_vSpeedNow = Mathf.Abs(step.y) / dt;
                    if (Horizontal) step.y = 0f;
                    float distance = step.magnitude;
                    s_speedNow = distance / dt;
                    // Jumps of 50 m or more in one frame are kept out of the speed statistics, but
                    // they still mark the player as moving.
                    if (distance < 50f) {
                        p_speedSum += s_speedNow;
                        p_speedN++;
                        if (s_speedNow > p_speedMax) p_speedMax = s_speedNow;
                    }
                    // distance > dt × StillSpeed means a speed over 0.5 m/s; at 60 fps that is
                    // just over 8 mm in the frame.
                    if (distance > dt * StillSpeed) s_movingUntil = now + MovingHoldS;
                }
                s_motionPos = pos;
                s_motionHave = true;
            }
            Vector3 velocity = me.GetVelocity();
            if (Horizontal) velocity.y = 0f;
            if (velocity.sqrMagnitude >= StillSpeed * StillSpeed) return false;
            if (!byPosition) return true;
            return now >= s_movingUntil;
        }

        /// <summary>
        /// With debug logging on, logs once a second for the first 60 s after the first call.
        /// </summary>
        private static void MotionProbe(Player me, bool still) {
            if (me == null || !EasyBakeLog.DebugOn()) return;
            float now = Time.unscaledTime;
            if (s_probeStart < 0f) {
                s_probeStart = now;
                s_probeNext = now;
            }
            if (now - s_probeStart > 60f || now < s_probeNext) return;
            s_probeNext = now + 1f;
            Vector3 pos = me.transform.position;
            Vector3 refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
            Vector3 velocity = me.GetVelocity();
            EasyBakeLog.Debug(string.Format("[Stream] motion probe t+{0:0}s: player {1:0.0},{2:0.0},{3:0.0}, body speed {4:0.0} m/s, reference {5:0.0},{6:0.0},{7:0.0}, measured {8:0.0} m/s ({9}{10}; body horizontal {11:0.0} / vertical {12:0.0} m/s, measured vertical {13:0.0} m/s), verdict {14}, debug fly {15}, riding a ship {16}, focused {17}",
                new object[] {
                    now - s_probeStart, pos.x, pos.y, pos.z, velocity.magnitude,
                    refPos.x, refPos.y, refPos.z, s_speedNow,
                    FromReference ? "from the reference position" : "from the player position",
                    Horizontal ? ", x/z only" : ", 3D",
                    new Vector2(velocity.x, velocity.z).magnitude, Mathf.Abs(velocity.y), s_vSpeedNow,
                    still ? "still" : "moving", me.InDebugFlyMode(), me.IsAttachedToShip(), Application.isFocused }));
        }

        /// <summary>
        /// Returns the pass time budget in ms and sets the create cap. Outside arrival and grace, a
        /// moving player is handed to MovingCapBudget, or failing that MovingBudget, and both
        /// return early with their own cap. Otherwise arrival uses the arrival clamp, and backoff
        /// uses BaseMs. A still player may run the frame up toward NoHitchMs, while a moving player
        /// or a grace pass gets 90 % of the headroom.
        /// </summary>
        private static float Budget(bool arrival, out int cap) {
            float other = Mathf.Max(0f, s_otherAvg);
            float budget;
            bool stillKnown = false;
            bool still = false;
            bool grace = !arrival && Time.unscaledTime < s_graceUntil;
            if (!arrival && !grace && MovingCapOn) {
                still = Still(Player.m_localPlayer);
                stillKnown = true;
                if (!still) return MovingCapBudget(other, out cap);
            } else if (!arrival && !grace && BelriNiaPlugin.StreamPacerVanillaFloor != null && BelriNiaPlugin.StreamPacerVanillaFloor.Value) {
                still = Still(Player.m_localPlayer);
                stillKnown = true;
                if (!still) {
                    if (!s_saidFloor) {
                        s_saidFloor = true;
                        EasyBakeLog.Info("[Stream] vanilla-rate floor on: while moving, creates follow vanilla's rate per second plus a share of the measured frame headroom");
                    }
                    return MovingBudget(other, out cap);
                }
            }
            if (arrival) {
                budget = Mathf.Clamp(ArrivalTargetMs - other, ArrivalMinMs, ArrivalMaxMs);
            } else if (s_backoff > 0) {
                budget = BaseMs;
            } else {
                float target = TargetFrameMs();
                float headroom = target - other;
                bool stillNow = stillKnown ? still : Still(Player.m_localPlayer);
                if (grace) p_gracePasses++;
                // Example at target 16.7 ms, other work 10 ms, BaseMs 3. Still: max(6.0, max(8.35,
                // 35)) = 35, clamped to 3..min(40, 35), gives 35 ms. Moving or grace: 0.9 × 6.7 =
                // 6.0, clamped to 3..16.7, stays 6.0 ms.
                budget = stillNow && !grace
                    ? Mathf.Clamp(Mathf.Max(headroom * 0.9f, Mathf.Max(target * 0.5f, NoHitchMs - other)), BaseMs, Mathf.Max(BaseMs, Mathf.Min(StillMaxMs, NoHitchMs - other)))
                    : Mathf.Clamp(headroom * 0.9f, BaseMs, Mathf.Max(BaseMs, target));
            }
            // Unfocused passes may rise to UnfocusedMs. Throttled means not running in the
            // background, or other work over twice the target frame.
            if (!Application.isFocused) {
                p_unfocused++;
                bool throttled = !Application.runInBackground || other > 2f * TargetFrameMs();
                if (!BoostOnlyWhenThrottled || throttled) {
                    budget = Mathf.Max(budget, UnfocusedMs);
                    p_boosted++;
                }
            } else {
                p_focused++;
            }
            // The cap is budget over per-create cost plus one, kept within MinPerPass..MaxCap. 35
            // ms at 0.2 ms gives 176; 6 ms gives 31, raised to the default MinPerPass of 100.
            // RealCostCap swaps in the cost of creates that returned an instance when that cost is
            // higher.
            float cost = s_costAvg > 0f ? s_costAvg : 0.2f;
            if (!arrival && RealCostCap && s_realCostAvg > cost) {
                cost = s_realCostAvg;
                p_realCapPasses++;
            }
            cap = Math.Max(MinPerPass, Math.Min(MaxCap, (int)(budget / cost) + 1));
            if (arrival) cap = Math.Max(cap, ArrivalCap);
            return budget;
        }

        /// <summary>
        /// Token bucket for the vanilla-rate floor. Tokens accrue at max(queue/100, 10) × 30 per
        /// second, or MinPerPass if higher, for at most FloorBankSeconds since the last call, and
        /// never beyond one bank: a queue of 2500 gives 750 per second, so up to 75 tokens. The
        /// first call of a frame outside backoff adds half the headroom, and the pass spends tokens
        /// as creates return instances.
        /// </summary>
        private static float MovingBudget(float other, out int cap) {
            float now = Time.unscaledTime;
            float elapsed = s_floorAt < 0f ? 0f : Mathf.Clamp(now - s_floorAt, 0f, FloorBankSeconds);
            s_floorAt = now;
            float rate = Mathf.Max(Math.Max(s_queued.Count / 100, VanillaFloorPerTick) * VanillaTickHz, MinPerPass);
            s_floorTokens = Mathf.Min(s_floorTokens + rate * elapsed, rate * FloorBankSeconds);
            float cost = s_costAvg > 0f ? s_costAvg : 0.2f;
            float target = TargetFrameMs();
            float headroom = 0f;
            // Headroom counts once per frame, so a second pass in the same frame runs on tokens
            // only.
            if (s_backoff == 0 && s_floorFrame != Time.frameCount)
                headroom = Mathf.Clamp((target - other) * MovingHeadroomShare, 0f, target);
            s_floorFrame = Time.frameCount;
            int tokens = (int)s_floorTokens;
            // The cap is the whole tokens plus what the headroom buys at the average cost; the
            // returned budget is the headroom plus the tokens priced at the real per-create cost.
            cap = Math.Min(MaxCap, tokens + (int)(headroom / cost));
            s_floorThisPass = true;
            return headroom + tokens * (s_realCostAvg > 0f ? s_realCostAvg : Mathf.Max(cost, 0.2f));
        }

        private static bool MovingCapOn {
            get {
                return BelriNiaPlugin.StreamPacerMovingCap != null && BelriNiaPlugin.StreamPacerMovingCap.Value;
            }
        }

        /// <summary>
        /// Moving-cap mode. First comes a floor, made of tokens as in MovingBudget but without the
        /// MinPerPass minimum, plus any carry from a cut floor; it is bounded only by
        /// FloorCapTargets target frames. Extra creates then run within a per-frame time allowance
        /// drawn from a bank. McOver enforces this and McEndPass settles it; cap is simply MaxCap.
        /// </summary>
        private static float MovingCapBudget(float other, out int cap) {
            if (!s_saidMc) {
                s_saidMc = true;
                EasyBakeLog.Info(string.Format("[Stream] moving cap on: while you move, objects are created at least at the game's own rate, and extra ones only within a per-frame time cap (min {0:0.0} ms, {1:0.00} s bank)", CapMinMs, CapBankSeconds)
                    + (BelriNiaPlugin.StreamPacerVanillaFloor != null && BelriNiaPlugin.StreamPacerVanillaFloor.Value ? "; StreamPacerVanillaFloor is set too and stands aside while this is on" : ""));
            }
            float now = Time.unscaledTime;
            float elapsed = s_floorAt < 0f ? 0f : Mathf.Clamp(now - s_floorAt, 0f, FloorBankSeconds);
            s_floorAt = now;
            float rate = Math.Max(s_queued.Count / 100, VanillaFloorPerTick) * VanillaTickHz;
            s_floorTokens = Mathf.Min(s_floorTokens + rate * elapsed, rate * FloorBankSeconds);
            float target = TargetFrameMs();
            float headroom = Mathf.Max(0f, target - other);
            // Once per frame, perFrame is half the headroom, at least CapMinMs, or CapMinMs alone
            // in backoff. The bank gains perFrame per target frame elapsed, up to perFrame ×
            // max(1, 200 / target). At target 16.7 ms with 10 ms of other work, perFrame is 3.35
            // ms, the bank limit is about 40 ms, and this frame may spend min(bank, 6.7) ms.
            if (s_capFrame != Time.frameCount) {
                s_capFrame = Time.frameCount;
                float perFrame = s_backoff > 0 ? CapMinMs : Mathf.Max(CapMinMs, headroom * CapShare);
                float since = s_capAt < 0f ? 0f : Mathf.Clamp(now - s_capAt, 0f, CapBankSeconds);
                s_capAt = now;
                s_capBankMs = Mathf.Min(s_capBankMs + perFrame * (since * 1000f / target), perFrame * Mathf.Max(1f, CapBankSeconds * 1000f / target));
                // The first frame, with no elapsed time, still gets one perFrame.
                if (s_capBankMs < perFrame && since <= 0f) s_capBankMs = perFrame;
                s_capFrameLeftMs = Mathf.Min(s_capBankMs, s_backoff > 0 ? CapMinMs : Mathf.Max(perFrame, headroom));
            }
            s_mcFloor = (int)s_floorTokens + s_mcFloorCarry;
            s_mcFloorCarry = 0;
            s_mcFloorCut = false;
            s_mcFloorCapTicks = (long)(FloorCapTargets * target * Stopwatch.Frequency / 1000d);
            s_mcExtraTicks = (long)(s_capFrameLeftMs * Stopwatch.Frequency / 1000d);
            s_mcPass = true;
            p_mcPasses++;
            cap = MaxCap;
            float cost = s_realCostAvg > 0f ? s_realCostAvg : Mathf.Max(s_costAvg > 0f ? s_costAvg : 0.2f, 0.2f);
            return s_capFrameLeftMs + s_mcFloor * cost;
        }

        /// <summary>
        /// The floor phase lasts until real creates reach s_mcFloor. Only passing s_mcFloorCapTicks
        /// stops it early, and that marks a cut. The floor phase also ends when objects counted as
        /// created outrun real creates by more than 4 × floor + 64. After that, the extra-phase
        /// timer starts on its first check and stops the pass at s_mcExtraTicks.
        /// </summary>
        private static bool McOver(int created, Stopwatch sw) {
            if (created >= MaxCap) return true;
            if (s_passReal < s_mcFloor && created - s_passReal < 4 * s_mcFloor + 64) {
                if (sw.ElapsedTicks < s_mcFloorCapTicks) return false;
                s_mcFloorCut = true;
                return true;
            }
            long elapsed = sw.ElapsedTicks;
            if (s_mcExtraStart < 0L) s_mcExtraStart = elapsed;
            return elapsed - s_mcExtraStart >= s_mcExtraTicks;
        }

        /// <summary>
        /// Settles a moving-cap pass: tokens pay for floor creates, and extra-phase time is charged
        /// to this frame's allowance and to the bank.
        /// </summary>
        private static void McEndPass(Stopwatch sw) {
            int floorMade = Math.Min(s_passReal, s_mcFloor);
            s_floorTokens = Mathf.Max(0f, s_floorTokens - floorMade);
            p_mcFloor += floorMade;
            p_mcCapped += s_passReal - floorMade;
            if (s_mcFloorCut) {
                // The unmade part of a cut floor that the tokens no longer hold carries into the
                // next pass, at most MaxCap.
                int carry = Math.Min(MaxCap, Math.Max(0, s_mcFloor - floorMade - (int)s_floorTokens));
                // Example: a floor of 30 from 20 tokens plus 10 carried, with 12 made, leaves 8
                // tokens and carries 30 − 12 − 8 = 10.
                s_mcFloorCarry = carry;
                p_mcFloorCuts++;
                p_mcFloorCarried += carry;
                float now = Time.unscaledTime;
                if (now >= s_nextFloorCutSaid) {
                    s_nextFloorCutSaid = now + 2f;
                    EasyBakeLog.Debug(string.Format("[Stream] floor phase cut at {0:0.0} ms (cap {1:0}x the {2:0.0} ms target): {3} of {4} floor create(s) made, {5} carried to the next pass, queue {6}",
                        new object[] { sw.ElapsedTicks * 1000d / Stopwatch.Frequency, FloorCapTargets, TargetFrameMs(), floorMade, s_mcFloor, carry, s_queued.Count }));
                }
            }
            if (s_mcExtraStart >= 0L) {
                float extraMs = (float)((sw.ElapsedTicks - s_mcExtraStart) * 1000d / Stopwatch.Frequency);
                s_capFrameLeftMs = Mathf.Max(0f, s_capFrameLeftMs - extraMs);
                s_capBankMs = Mathf.Max(0f, s_capBankMs - extraMs);
            }
            s_mcPass = false;
        }

        private static bool ViewOrder {
            get {
                return BelriNiaPlugin.StreamPacerViewOrder != null && BelriNiaPlugin.StreamPacerViewOrder.Value;
            }
        }

        /// <summary>
        /// Once per pass: clears debug wait stamps when debug logging turns off, and records the
        /// reference position for octants. It takes the camera's facing, or else the player's,
        /// flattened onto x/z; with no usable facing the previous camera octant stays.
        /// </summary>
        private static void ViewSetup() {
            bool debugOn = EasyBakeLog.DebugOn();
            if (!debugOn && s_keepUpLog) s_enqAt.Clear();
            s_keepUpLog = debugOn;
            s_viewRef = ZNet.instance.GetReferencePosition();
            GameCamera cam = GameCamera.instance;
            Player player = Player.m_localPlayer;
            Vector3 forward = cam != null ? cam.transform.forward : player != null ? player.transform.forward : Vector3.zero;
            s_camFwd = new Vector2(forward.x, forward.z);
            s_haveFwd = s_camFwd.sqrMagnitude > 0.0001f;
            if (s_haveFwd) {
                s_camFwd.Normalize();
                s_camOctant = OctantOfDir(s_camFwd.x, s_camFwd.y);
            }
        }

        private static int OctantOf(Vector3 p) {
            return OctantOfDir(p.x - s_viewRef.x, p.z - s_viewRef.z);
        }

        /// <summary>
        /// atan2 gives −π..π; adding π and scaling by 4/π maps this to 0..8 eighths of a turn, then
        /// +0.5 and floor round to the nearest, and &amp; 7 folds 8 back to 0. Direction −x gives
        /// atan2 = π, so 8.5 → 8 → octant 0; direction +x gives 4.5 → octant 4.
        /// </summary>
        private static int OctantOfDir(float dx, float dz) {
            return (int)Mathf.Floor((Mathf.Atan2(dz, dx) + Mathf.PI) * 1.2732395f + 0.5f) & 7;
        }

        /// <summary>
        /// Removes stamps whose id is no longer queued, collecting them first because a dictionary
        /// cannot change while it is enumerated.
        /// </summary>
        private static void PruneStamps() {
            s_tmpIds.Clear();
            foreach (KeyValuePair<ZDOID, float> entry in s_enqAt) {
                if (!s_queued.ContainsKey(entry.Key)) s_tmpIds.Add(entry.Key);
            }
            for (int i = 0; i < s_tmpIds.Count; i++) s_enqAt.Remove(s_tmpIds[i]);
            s_tmpIds.Clear();
        }

        /// <summary>
        /// Bin i holds waits above edge i−1 up to edge i: 0.3 s lands in bin 2 (0.25..0.5), and
        /// anything over 60 s in bin 13.
        /// </summary>
        private static void RecordWait(float s) {
            if (s < 0f) s = 0f;
            int bin = 0;
            while (bin < WaitEdges.Length && s > WaitEdges[bin]) bin++;
            p_waitBins[bin]++;
            p_waitN++;
            if (s > p_waitMax) p_waitMax = s;
        }

        /// <summary>
        /// Reports the upper edge of the first bin where the running total reaches 95 % of the
        /// samples, rounded up: 40 samples need 38.
        /// </summary>
        private static string WaitP95() {
            if (p_waitN == 0) return "-";
            int needed = (int)Math.Ceiling(p_waitN * 0.95);
            int sum = 0;
            for (int i = 0; i < p_waitBins.Length; i++) {
                sum += p_waitBins[i];
                if (sum >= needed) {
                    if (i >= WaitEdges.Length) return "> 60 s";
                    return "<= " + WaitEdges[i].ToString("0.##") + " s";
                }
            }
            return "> 60 s";
        }

        /// <summary>
        /// Pops entries newest first and skips stale ones. An object that is created, invalid or
        /// outside the near area is untracked. One whose sector is not ready, or a terrain piece
        /// without a heightmap, moves to a wait list and stays queued. A known-slow prefab that
        /// would overrun goes back on the bucket and ends the pass. Others are untracked and
        /// created; if one is left uncreated, its id is parked as failed. share limits the creates
        /// of this call, and elapsed time ends the drain only after the pass has made an attempt.
        /// </summary>
        private static int Drain(ZNetScene scene, int type, int ring, int octant, int cap, int share, Stopwatch sw, long budgetTicks, ref int created, ref int attempts) {
            List<ZDO> bucket = s_buckets[type, ring, octant];
            int start = created;
            while (bucket.Count > 0) {
                if (s_mcPass ? McOver(created, sw) : (created >= cap || attempts > 0 && sw.ElapsedTicks >= budgetTicks)) return DrainDone;
                if (created - start >= share) return DrainShare;
                ZDO zdo = bucket[bucket.Count - 1];
                bucket.RemoveAt(bucket.Count - 1);
                ZDO queued;
                if (zdo == null || !s_queued.TryGetValue(zdo.m_uid, out queued) || !ReferenceEquals(queued, zdo)) continue;
                Vector2s sector = zdo.GetSector();
                if (zdo.Created || !zdo.IsValid() || !InNear(sector)) {
                    Untrack(zdo);
                } else if (!ZoneSystem.instance.IsZoneReadyForType(sector, zdo.Type)) {
                    Wait(sector, zdo);
                } else {
                    if (!Fits(zdo, created, sw.ElapsedTicks, budgetTicks)) {
                        bucket.Add(zdo);
                        p_heavyDeferred++;
                        return DrainDone;
                    }
                    if (NeedsHeightmapNotThere(zdo, 1)) {
                        Wait(sector, zdo);
                    } else {
                        float enqueuedAt = 0f;
                        bool stamped = s_keepUpLog && s_enqAt.TryGetValue(zdo.m_uid, out enqueuedAt);
                        Untrack(zdo);
                        attempts++;
                        if (Create(scene, zdo, sw) && stamped)
                            RecordWait(Time.unscaledTime - enqueuedAt);
                        if (zdo.Created) created++;
                        else s_failed.Add(zdo.m_uid);
                    }
                }
            }
            // Once emptied, the bucket is unstamped, so the aged step ignores it until it fills
            // again.
            s_since[type, ring, octant] = -1f;
            return DrainEmpty;
        }

        /// <summary>
        /// Calls vanilla's CreateObject and learns costs; made means an instance came back, and an
        /// object marked created without one goes to ZoneTracker.ConsumeJustSkipped. The prefab
        /// cost blends old and new ticks 3 : 1. s_costAvg averages, at weight 0.05, the ms of
        /// creates that left the object created, and s_realCostAvg those that returned an instance;
        /// both skip samples of 0 ms or over 100 ms.
        /// </summary>
        private static bool Create(ZNetScene scene, ZDO zdo, Stopwatch sw) {
            long start = sw.ElapsedTicks;
            bool made;
            using ((s_prefabCost.ContainsKey(zdo.GetPrefab()) ? EbmPatchMarkers.PacerCreateKnown : EbmPatchMarkers.PacerCreateFirst).Auto())
                made = s_createObject(scene, zdo) != null;
            if (!made && zdo.Created) ZoneTracker.ConsumeJustSkipped(zdo);
            if (made) {
                s_passReal++;
                // Debug keep-up statistic: a negative dot product with the flattened camera facing
                // counts the object as created behind the camera.
                if (s_keepUpLog && s_haveFwd) {
                    Vector3 pos = zdo.GetPosition();
                    if ((pos.x - s_viewRef.x) * s_camFwd.x + (pos.z - s_viewRef.z) * s_camFwd.y < 0f) p_behind++;
                }
            }
            long ticks = sw.ElapsedTicks - start;
            int prefab = zdo.GetPrefab();
            long known;
            bool wasKnown = s_prefabCost.TryGetValue(prefab, out known);
            if (ticks > (long)(s_passWorstMs * Stopwatch.Frequency / 1000d)) {
                s_passWorstMs = (float)(ticks * 1000d / Stopwatch.Frequency);
                s_passWorstPrefab = prefab;
                s_passWorstKnown = wasKnown;
            }
            s_prefabCost[prefab] = wasKnown ? (known * 3L + ticks) / 4L : ticks;
            float ms = (float)(ticks * 1000d / Stopwatch.Frequency);
            if (zdo.Created && ms > 0f && ms <= 100f)
                s_costAvg = s_costAvg < 0f ? ms : s_costAvg + 0.05f * (ms - s_costAvg);
            if (made && ms > 0f && ms <= 100f)
                s_realCostAvg = s_realCostAvg < 0f ? ms : s_realCostAvg + 0.05f * (ms - s_realCostAvg);
            return made;
        }

        /// <summary>
        /// The first create of a pass and a prefab never timed always fit. Otherwise the learned
        /// cost must end within budget: 4 ms elapsed plus a 1.5 ms known cost does not fit a 5 ms
        /// budget.
        /// </summary>
        private static bool Fits(ZDO zdo, int created, long elapsed, long budgetTicks) {
            long cost;
            return created == 0 || !s_prefabCost.TryGetValue(zdo.GetPrefab(), out cost) || elapsed + cost <= budgetTicks;
        }

        /// <summary>
        /// Ring 0 always counts as near, and a ring beyond the near distance never does. Within it,
        /// the classic setting accepts the whole square; otherwise ZoneSystem's radius test
        /// decides.
        /// </summary>
        private static bool InNear(Vector2s sector) {
            int ring = RingOf(sector);
            if (ring == 0) return true;
            if (ring > s_sd.NearSimulationDistance) return false;
            return s_sd.IsClassic || ZoneSystem.instance.ZonesWithinRadius(s_refZone, sector, s_sd.NearSimulationDistance, false);
        }

        /// <summary>
        /// Chebyshev distance: sector (3, −5) from reference (0, 0) is ring 5.
        /// </summary>
        private static int RingOf(Vector2s sec) {
            return Math.Max(Math.Abs(sec.x - s_refZone.x), Math.Abs(sec.y - s_refZone.y));
        }

        private static bool CompilersFirst {
            get {
                return BelriNiaPlugin.StreamPacerCompilersFirst == null || BelriNiaPlugin.StreamPacerCompilersFirst.Value;
            }
        }

        /// <summary>
        /// Creates terrain compilers ahead of everything else, nearest to the view reference first,
        /// once their zone is loaded, ready for their type and has a heightmap. The sort is by
        /// descending squared distance, so walking from the end takes the nearest first, and
        /// removing at i while counting down keeps unvisited indices valid. Compilers that are not
        /// ready stay in the list. Time ends the walk only after the pass has made an attempt, and
        /// the cap is not checked here.
        /// </summary>
        private static void DrainCompilers(ZNetScene scene, Stopwatch sw, long budgetTicks, ref int created, ref int attempts) {
            if (s_compilers.Count == 0) return;
            if (s_compilersDirty) {
                s_compilersDirty = false;
                for (int i = 0; i < s_compilers.Count; i++) {
                    ZDO zdo = s_compilers[i];
                    if (zdo != null) zdo.m_tempSortValue = Utils.DistanceSqr(s_viewRef, zdo.GetPosition());
                }
                s_compilers.Sort((a, b) => a == null ? 1 : b == null ? -1 : b.m_tempSortValue.CompareTo(a.m_tempSortValue));
            }
            ZoneSystem zoneSystem = ZoneSystem.instance;
            int made = 0;
            for (int i = s_compilers.Count - 1; i >= 0; i--) {
                if (attempts > 0 && sw.ElapsedTicks >= budgetTicks) break;
                ZDO zdo = s_compilers[i];
                ZDO queued;
                if (zdo == null || !s_queued.TryGetValue(zdo.m_uid, out queued) || !ReferenceEquals(queued, zdo)) {
                    s_compilers.RemoveAt(i);
                    continue;
                }
                Vector2s sector = zdo.GetSector();
                if (zdo.Created || !zdo.IsValid() || !InNear(sector)) {
                    Untrack(zdo);
                    s_compilers.RemoveAt(i);
                } else if (zoneSystem.IsZoneLoaded(ZoneSystem.GetZone(zdo.GetPosition())) && zoneSystem.IsZoneReadyForType(sector, zdo.Type)
                    && Heightmap.FindHeightmap(zdo.GetPosition()) != null) {
                    s_compilers.RemoveAt(i);
                    Untrack(zdo);
                    attempts++;
                    Create(scene, zdo, sw);
                    if (zdo.Created) {
                        created++;
                        made++;
                    } else {
                        s_failed.Add(zdo.m_uid);
                    }
                }
            }
            p_compilersFirst += made;
            if (made > 0 && !s_saidCompilers) {
                s_saidCompilers = true;
                EasyBakeLog.Info(string.Format("[Stream] terrain edits first (StreamPacerCompilersFirst): {0} zone compiler(s) created ahead of other objects{1}; {2} still waiting for their ground",
                    made, zoneSystem.IsActiveAreaLoaded() ? "" : " while the rest of the area still loads", s_compilers.Count));
            }
        }

        /// <summary>
        /// Files a queued ZDO. Terrain compilers go to s_compilers when CompilersFirst is on;
        /// others go to the bucket for their clamped type, their clamped ring and, with view order,
        /// their octant. The bucket is stamped when it was empty or unstamped.
        /// </summary>
        private static void Bucket(ZDO zdo, float now, Vector2s? sector = null) {
            if (CompilersFirst && zdo.GetPrefab() == TerrainCompilerHash) {
                s_compilers.Add(zdo);
                s_compilersDirty = true;
                return;
            }
            int ring = Math.Min(Rings - 1, RingOf(sector ?? zdo.GetSector()));
            int type = Mathf.Clamp((int)zdo.Type, 0, Types - 1);
            int octant = ViewOrder ? OctantOf(zdo.GetPosition()) : 0;
            List<ZDO> bucket = s_buckets[type, ring, octant];
            if (bucket.Count == 0 || s_since[type, ring, octant] < 0f) s_since[type, ring, octant] = now;
            bucket.Add(zdo);
        }

        /// <summary>
        /// Queues a ZDO once; null, created, invalid, already queued and failed ZDOs are ignored.
        /// sector, when given, comes from the sector event and is kept as the pending key. The
        /// first pending object of a sector not already filling raises ZoneFilling.
        /// </summary>
        private static bool TryAdd(ZDO zdo, float now, Vector2s? sector = null) {
            if (zdo == null || zdo.Created || !zdo.IsValid()) return false;
            ZDOID id = zdo.m_uid;
            if (s_queued.ContainsKey(id) || s_failed.Contains(id)) return false;
            Vector2s sec = sector ?? zdo.GetSector();
            Bucket(zdo, now, sec);
            s_queued[id] = zdo;
            s_addSector[id] = sec;
            if (s_keepUpLog && !s_enqAt.ContainsKey(id)) s_enqAt[id] = now;
            int pending;
            s_pendingByZone.TryGetValue(sec, out pending);
            s_pendingByZone[sec] = pending + 1;
            // pending is 0 for a sector missing from the map, since TryGetValue sets the default.
            if (pending == 0 && !s_filling.ContainsKey(sec)) {
                s_filling[sec] = now;
                EbmApi.RaiseZoneFilling(sec);
            }
            return true;
        }

        private static bool ReconcileSliced {
            get {
                return BelriNiaPlugin.StreamPacerReconcileSliced == null || BelriNiaPlugin.StreamPacerReconcileSliced.Value;
            }
        }

        /// <summary>
        /// Counts raw bucket entries, stale ones included, for the report.
        /// </summary>
        private static int BucketEntries() {
            int total = 0;
            for (int type = 0; type < Types; type++)
                for (int ring = 0; ring < Rings; ring++)
                    for (int octant = 0; octant < Octants; octant++)
                        total += s_buckets[type, ring, octant].Count;
            return total;
        }

        /// <summary>
        /// Also called by ClearQueue, so a reseed abandons a reconcile halfway through.
        /// </summary>
        private static void ReconcileAbort() {
            s_reconPhase = 0;
            s_inBucket.Clear();
            s_reconKeys.Clear();
            s_reconNames = null;
        }

        /// <summary>
        /// Repairs the queue, in slices by default. A cycle starts only after a pass that created
        /// nothing, with a non-empty queue and at least 5 s since the last cycle; it then continues
        /// in later passes at up to ReconcileSliceMs each. Phase 1 collects bucket and compiler
        /// members into s_inBucket and snapshots the queued ids; phase 2 runs ReconcileOne on each
        /// id still queued. The clock is read only every 64 entries.
        /// </summary>
        private static void Reconcile(float now, int created) {
            if (!ReconcileSliced) {
                if (!s_saidReconMode) {
                    s_saidReconMode = true;
                    EasyBakeLog.Info("[Stream] queue reconcile: the whole-queue walk every 5 s (StreamPacerReconcileSliced is off; the 1.2.338 fix for the 6-7 s hitch is not running)");
                }
                if (created == 0 && s_queued.Count > 0) ReconcileWhole(now);
                return;
            }
            if (s_reconPhase == 0) {
                if (created != 0 || s_queued.Count == 0 || now < s_nextReconcile) return;
                if (!s_saidReconMode) {
                    s_saidReconMode = true;
                    EasyBakeLog.Info(string.Format("[Stream] queue reconcile runs in slices of at most {0:0} ms per create pass (1.2.338: the whole-queue walk every 5 s was the 6-7 s hitch when the queue stays large; same checks, spread over frames)", ReconcileSliceMs));
                }
                s_reconPhase = 1;
                s_reconBucket = 0;
                s_reconBucketPos = 0;
                s_reconKeyPos = 0;
                s_inBucket.Clear();
                s_reconKeys.Clear();
                s_reconDropped = s_reconMissing = s_reconRebucketed = 0;
                s_reconNames = s_saidReconcile ? null : new List<string>();
                p_reconCycles++;
            }
            s_reconWatch.Restart();
            long sliceTicks = (long)(ReconcileSliceMs * Stopwatch.Frequency / 1000d);
            int walked = 0;
            bool outOfTime = false;
            if (s_reconPhase == 1) {
                int bucketCount = Types * Rings * Octants;
                while (s_reconBucket < bucketCount) {
                    // Flat index b maps to type b / 128, ring (b / 8) % 16 and octant b % 8: b =
                    // 300 is type 2, ring 5, octant 4.
                    List<ZDO> bucket = s_buckets[s_reconBucket / (Rings * Octants), s_reconBucket / Octants % Rings, s_reconBucket % Octants];
                    while (s_reconBucketPos < bucket.Count) {
                        ZDO zdo = bucket[s_reconBucketPos++];
                        if (zdo != null) s_inBucket.Add(zdo);
                        walked++;
                        if ((walked & 63) == 0 && s_reconWatch.ElapsedTicks >= sliceTicks) {
                            outOfTime = true;
                            break;
                        }
                    }
                    if (outOfTime) break;
                    s_reconBucket++;
                    s_reconBucketPos = 0;
                }
                if (!outOfTime) {
                    foreach (ZDO zdo in s_compilers) {
                        if (zdo != null) s_inBucket.Add(zdo);
                    }
                    s_reconKeys.Clear();
                    if (s_reconKeys.Capacity < s_queued.Count) s_reconKeys.Capacity = s_queued.Count;
                    foreach (ZDOID id in s_queued.Keys) s_reconKeys.Add(id);
                    s_reconPhase = 2;
                    s_reconKeyPos = 0;
                }
            }
            if (!outOfTime && s_reconPhase == 2) {
                while (s_reconKeyPos < s_reconKeys.Count) {
                    ZDOID id = s_reconKeys[s_reconKeyPos++];
                    walked++;
                    ZDO zdo;
                    if (s_queued.TryGetValue(id, out zdo))
                        ReconcileOne(id, zdo, now, s_reconNames, ref s_reconDropped, ref s_reconMissing, ref s_reconRebucketed, true);
                    if ((walked & 63) == 0 && s_reconWatch.ElapsedTicks >= sliceTicks) {
                        outOfTime = true;
                        break;
                    }
                }
                if (!outOfTime) {
                    p_reconDropped += s_reconDropped;
                    p_reconMissing += s_reconMissing;
                    p_reconRebucketed += s_reconRebucketed;
                    if (s_reconNames != null && s_reconDropped + s_reconMissing + s_reconRebucketed > 0) {
                        s_saidReconcile = true;
                        EasyBakeLog.Info(string.Format("[Stream] queue repair: {0} stale entr(ies) dropped, {1} with a missing prefab parked, {2} re-queued; queue now {3}. First: {4}",
                            new object[] { s_reconDropped, s_reconMissing, s_reconRebucketed, s_queued.Count,
                                string.Join(", ", s_reconNames.GetRange(0, Math.Min(12, s_reconNames.Count))) }));
                    }
                    // The next cycle waits 5 s from the end of this one.
                    s_nextReconcile = now + 5f;
                    ReconcileAbort();
                }
            }
            double ms = s_reconWatch.ElapsedTicks * 1000d / Stopwatch.Frequency;
            p_reconCalls++;
            p_reconWalked += walked;
            p_reconMs += ms;
            if (ms > p_reconWorst) p_reconWorst = ms;
        }

        /// <summary>
        /// Checks one queued entry. An entry that is null, invalid or already created, or whose id
        /// no longer matches, is dropped. One whose prefab is missing is dropped and parked in
        /// s_failed, with a log once per prefab. A live one found in no bucket and not in the
        /// compiler list is filed again. With removeNow false, removal is deferred to s_dropIds,
        /// because ReconcileWhole is enumerating s_queued.
        /// </summary>
        private static void ReconcileOne(ZDOID key, ZDO z, float now, List<string> names, ref int dropped, ref int missing, ref int rebucketed, bool removeNow) {
            if (z == null || z.m_uid != key || !z.IsValid() || z.Created) {
                if (removeNow) DropQueued(key);
                else s_dropIds.Add(key);
                dropped++;
                names?.Add("(reused / gone)");
                return;
            }
            int prefab = z.GetPrefab();
            if (SafePrefab.Get(prefab) == null) {
                if (removeNow) DropQueued(key);
                else s_dropIds.Add(key);
                s_failed.Add(key);
                missing++;
                if (s_missingSaid.Add(prefab))
                    EasyBakeLog.Info(string.Format("[Stream] objects of prefab hash {0} have no prefab on this client (another mod's object): the pacer skips them, as vanilla does", prefab));
                names?.Add("missing prefab " + prefab.ToString());
                return;
            }
            if (!s_inBucket.Contains(z)) {
                Bucket(z, now);
                rebucketed++;
                names?.Add(SafePrefab.Get(prefab).name + " (re-queued)");
            }
        }

        /// <summary>
        /// Like Untrack, but by id, and using only the recorded sector.
        /// </summary>
        private static void DropQueued(ZDOID id) {
            if (!s_queued.Remove(id)) return;
            Vector2s sector;
            if (s_addSector.TryGetValue(id, out sector)) {
                s_addSector.Remove(id);
                int pending;
                if (s_pendingByZone.TryGetValue(sector, out pending)) {
                    if (pending <= 1) s_pendingByZone.Remove(sector);
                    else s_pendingByZone[sector] = pending - 1;
                }
            }
            if (s_enqAt.Count > 0) s_enqAt.Remove(id);
        }

        /// <summary>
        /// Whole-queue variant, gated by the 5 s interval and the caller's conditions: it collects
        /// every bucket member, checks every queued entry, and then applies the deferred drops.
        /// </summary>
        private static void ReconcileWhole(float now) {
            if (now < s_nextReconcile) return;
            s_nextReconcile = now + 5f;
            s_reconWatch.Restart();
            s_inBucket.Clear();
            s_dropIds.Clear();
            for (int type = 0; type < Types; type++) {
                for (int ring = 0; ring < Rings; ring++) {
                    for (int octant = 0; octant < Octants; octant++) {
                        foreach (ZDO zdo in s_buckets[type, ring, octant]) {
                            if (zdo != null) s_inBucket.Add(zdo);
                        }
                    }
                }
            }
            foreach (ZDO zdo in s_compilers) {
                if (zdo != null) s_inBucket.Add(zdo);
            }
            int dropped = 0;
            int missing = 0;
            int rebucketed = 0;
            List<string> names = s_saidReconcile ? null : new List<string>();
            foreach (KeyValuePair<ZDOID, ZDO> entry in s_queued)
                ReconcileOne(entry.Key, entry.Value, now, names, ref dropped, ref missing, ref rebucketed, false);
            foreach (ZDOID id in s_dropIds) DropQueued(id);
            s_inBucket.Clear();
            s_dropIds.Clear();
            p_reconDropped += dropped;
            p_reconMissing += missing;
            p_reconRebucketed += rebucketed;
            if (names != null && dropped + missing + rebucketed > 0) {
                s_saidReconcile = true;
                EasyBakeLog.Info(string.Format("[Stream] queue repair: {0} stale entr(ies) dropped, {1} with a missing prefab parked, {2} re-queued; queue now {3}. First: {4}",
                    new object[] { dropped, missing, rebucketed, s_queued.Count, string.Join(", ", names.GetRange(0, Math.Min(12, names.Count))) }));
            }
            double ms = s_reconWatch.ElapsedTicks * 1000d / Stopwatch.Frequency;
            p_reconCalls++;
            p_reconCycles++;
            p_reconWalked += s_queued.Count;
            p_reconMs += ms;
            if (ms > p_reconWorst) p_reconWorst = ms;
        }

        /// <summary>
        /// Removes a ZDO from the queue and from its sector's pending count, falling back to its
        /// current sector when no add sector was recorded. Its bucket, wait and compiler entries
        /// stay behind and are later skipped as stale.
        /// </summary>
        private static void Untrack(ZDO zdo) {
            if (!s_queued.Remove(zdo.m_uid)) return;
            Vector2s sector;
            if (!s_addSector.TryGetValue(zdo.m_uid, out sector)) sector = zdo.GetSector();
            s_addSector.Remove(zdo.m_uid);
            if (s_enqAt.Count > 0) s_enqAt.Remove(zdo.m_uid);
            int pending;
            if (s_pendingByZone.TryGetValue(sector, out pending)) {
                if (pending <= 1) s_pendingByZone.Remove(sector);
                else s_pendingByZone[sector] = pending - 1;
            }
        }

        /// <summary>
        /// Parks the ZDO under its sector. It remains in s_queued, so the sector's pending count
        /// holds and ZoneSettled is not raised.
        /// </summary>
        private static void Wait(Vector2s sec, ZDO zdo) {
            List<ZDO> list;
            if (!s_waiting.TryGetValue(sec, out list)) s_waiting[sec] = list = TakeWaitList();
            list.Add(zdo);
            p_waited++;
        }

        private static List<ZDO> TakeWaitList() {
            if (s_waitPool.Count > 0) {
                AllocsAvoided++;
                return s_waitPool.Pop();
            }
            return new List<ZDO>();
        }

        private static void GiveWaitList(List<ZDO> l) {
            l.Clear();
            if (s_waitPool.Count < 64) s_waitPool.Push(l);
        }

        /// <summary>
        /// For each waiting sector, reads readiness once per type, then refiles objects of ready
        /// types that are still queued as the same instance; stale ones are dropped. Removal swaps
        /// the last entry in, which walking backwards leaves unvisited. Emptied lists go back to
        /// the pool, and the keys are copied first because the map changes during the walk.
        /// </summary>
        private static void ReleaseReadyZones(float now) {
            if (s_waiting.Count == 0) return;
            s_tmpZones.Clear();
            s_tmpZones.AddRange(s_waiting.Keys);
            foreach (Vector2s zone in s_tmpZones) {
                bool anyReady = false;
                for (int type = 0; type < Types; type++) {
                    s_ready[type] = ZoneSystem.instance.IsZoneReadyForType(zone, (ZDO.ObjectType)type);
                    anyReady |= s_ready[type];
                }
                if (!anyReady) continue;
                List<ZDO> list = s_waiting[zone];
                for (int i = list.Count - 1; i >= 0; i--) {
                    ZDO zdo = list[i];
                    if (!s_ready[Mathf.Clamp((int)zdo.Type, 0, Types - 1)]) continue;
                    list[i] = list[list.Count - 1];
                    list.RemoveAt(list.Count - 1);
                    ZDO queued;
                    if (s_queued.TryGetValue(zdo.m_uid, out queued) && ReferenceEquals(queued, zdo)) Bucket(zdo, now);
                }
                if (list.Count == 0) {
                    s_waiting.Remove(zone);
                    GiveWaitList(list);
                }
            }
        }

        /// <summary>
        /// Ends the filling stretch of each sector with no pending objects. ZoneSettled is raised
        /// only if the zone is loaded; a sector that is not loaded ends its stretch without the
        /// event.
        /// </summary>
        private static void Signals(float now) {
            if (s_filling.Count == 0) return;
            s_tmpZones.Clear();
            foreach (KeyValuePair<Vector2s, float> entry in s_filling) {
                if (!s_pendingByZone.ContainsKey(entry.Key)) s_tmpZones.Add(entry.Key);
            }
            foreach (Vector2s zone in s_tmpZones) {
                s_filling.Remove(zone);
                if (ZoneSystem.instance.IsZoneLoaded(zone)) {
                    p_settled++;
                    EbmApi.RaiseZoneSettled(zone);
                }
            }
        }

        /// <summary>
        /// ClearQueue, plus the filling set, token and cap banks, debug stamps and the growth
        /// tracker; used on shutdown and after an error.
        /// </summary>
        private static void ClearAll() {
            ClearQueue();
            s_filling.Clear();
            s_floorTokens = 0f;
            s_floorAt = -1f;
            s_enqAt.Clear();
            s_capBankMs = 0f;
            s_capAt = -1f;
            s_qPrev = 0;
            s_growRun = 0;
        }

        /// <summary>
        /// Empties the queue and everything tied to it: failed ids, wait lists (returned to the
        /// pool), cursors, compilers, and any reconcile in progress.
        /// </summary>
        private static void ClearQueue() {
            for (int type = 0; type < Types; type++) {
                for (int ring = 0; ring < Rings; ring++) {
                    for (int octant = 0; octant < Octants; octant++) {
                        s_buckets[type, ring, octant].Clear();
                        s_since[type, ring, octant] = -1f;
                    }
                }
            }
            s_queued.Clear();
            s_addSector.Clear();
            s_pendingByZone.Clear();
            s_failed.Clear();
            foreach (List<ZDO> list in s_waiting.Values) GiveWaitList(list);
            s_waiting.Clear();
            s_sweepCursor = 0;
            s_distantCursor = 0;
            s_compilers.Clear();
            s_compilersDirty = false;
            ReconcileAbort();
        }

        /// <summary>
        /// Splits the packed index into x by the remainder and y by the quotient of 512, each
        /// shifted down by 256.
        /// </summary>
        private static Vector2s SectorOf(ZoneSystem.SectorIndex s) {
            return new Vector2s((int)(s.Sector % 512u) - 256, (int)(s.Sector / 512u) - 256);
        }

        /// <summary>
        /// Sector events count only after the pacer has run and seeded, and only for near sectors.
        /// </summary>
        private static void OnSectorAdd(ZDO zdo, Vector2s sector) {
            if (!s_active || !s_seeded || zdo == null || !InNear(sector)) return;
            if (TryAdd(zdo, Time.unscaledTime, sector)) p_events++;
        }

        internal static void OnSectorAddHook(ZDO zdo, ZoneSystem.SectorIndex sectorIndex) {
            OnSectorAdd(zdo, SectorOf(sectorIndex));
        }

        /// <summary>
        /// With SectorLeave on, drops a queued ZDO as soon as it leaves its sector; exceptions are
        /// swallowed because this runs inside the game's own sector bookkeeping.
        /// </summary>
        internal static void OnSectorRemoveHook(ZDO zdo) {
            try {
                ZDO queued;
                if (zdo == null || !SectorLeave || s_queued.Count == 0 || !s_queued.TryGetValue(zdo.m_uid, out queued) || !ReferenceEquals(queued, zdo)) return;
                Untrack(zdo);
                p_sectorLeft++;
            } catch {
            }
        }

        // The game files each ZDO under its sector as it is made or moves, and unfiles it as it
        // moves or is destroyed: the hooks hear both.
        [HarmonyPatch(typeof(ZDOMan), "AddToSector")]
        [HarmonyPostfix]
        static void SectorAdded(ZDO zdo, Vector2s sector) { OnSectorAddHook(zdo, ZoneSystem.SectorToIndex(sector)); }

        [HarmonyPatch(typeof(ZDOMan), "RemoveFromSector")]
        [HarmonyPostfix]
        static void SectorRemoved(ZDO zdo) { OnSectorRemoveHook(zdo); }

        /// <summary>
        /// Runs after each scene update. When enabled, if no pass ran this frame and there is work,
        /// it calls vanilla's CreateObjects with empty lists, which reaches the prefix above as a
        /// pass that only drains the queue.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Update")]
        [HarmonyPostfix]
        static void ExtraPass(ZNetScene __instance) {
            using (EbmPatchMarkers.PacerExtra.Auto())
                ExtraPassBody(__instance);
        }

        private static void ExtraPassBody(ZNetScene __instance) {
            if (!s_active || !HasWork || LastPassFrame == Time.frameCount || !On
                || s_createObjects == null) return;
            if (BelriNiaPlugin.StreamPacerEveryFramePass != null && !BelriNiaPlugin.StreamPacerEveryFramePass.Value) return;
            // While you are moving, objects follow vanilla's create tick instead of extra passes.
            if (BelriNiaPlugin.StreamPacerExtraPasses != null && !BelriNiaPlugin.StreamPacerExtraPasses.Value) {
                Player me = Player.m_localPlayer;
                // Moving with extra passes off: the frame is still measured so the averages keep
                // up, and creation waits for the next regular CreateObjects call.
                if (me != null && !me.IsTeleporting() && !s_inLoadingScreen(__instance) && !StillNow(me)) {
                    if (!s_saidExtraOff) {
                        s_saidExtraOff = true;
                        EasyBakeLog.Info("[Stream] extra create passes off while moving: objects are created on vanilla's 30 per second tick while you move");
                    }
                    MeasureFrame(false);
                    p_extraSkipped++;
                    return;
                }
            }
            try {
                s_none.Clear();
                s_noneDistant.Clear();
                s_inExtraPass = true;
                try { s_createObjects(__instance, s_none, s_noneDistant); }
                finally { s_inExtraPass = false; }
            } catch (Exception e) {
                EasyBakeLog.Debug("[Stream] extra create pass skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Leaving a world resets the queue, seed, activity, fill stretch, probe and motion sample,
        /// so the next world starts fresh.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        [HarmonyPostfix]
        static void OnShutdown() { ClearAll(); s_seeded = false; s_active = false; s_wasArrival = false; f_start = -1f; s_probeStart = -1f; s_motionHave = false; }

        /// <summary>
        /// Tracks one fill stretch, from the first pass with queued or waiting objects until both
        /// are empty; the creates of the final pass are included. A stretch with 500 creates or
        /// more is summarized through InfoFirst.
        /// </summary>
        private static void FillNote(float now, int created) {
            if (s_queued.Count > 0 || s_waiting.Count > 0) {
                if (f_start < 0f) {
                    f_start = now;
                    f_created = 0;
                    f_peak = 0;
                }
                f_created += created;
                if (s_queued.Count > f_peak) f_peak = s_queued.Count;
                return;
            }
            if (f_start < 0f) return;
            f_created += created;
            float seconds = now - f_start;
            if (f_created >= 500) {
                EasyBakeLog.InfoFirst("Stream queue drained", string.Format("[Stream] queue drained: {0} object(s) created in {1:0.0} s ({2:0}/s), queue peaked at {3}; {4:0.000} ms per create, target frame {5:0.0} ms, other work {6:0.0} ms",
                    new object[] { f_created, seconds, seconds > 0f ? f_created / seconds : 0f, f_peak, s_costAvg, TargetFrameMs(), s_otherAvg }));
            }
            f_start = -1f;
        }

        /// <summary>
        /// Every 30 s: writes a debug summary of the window, checks whether the queue grew while
        /// moving, and resets the window counters; the first call only sets the baseline.
        /// </summary>
        private static void Report(float now) {
            if (now < p_next) return;
            if (p_next > 0f && p_frames > 0 && EasyBakeLog.DebugOn()) {
                EasyBakeLog.Debug(
                    string.Format("[Stream] last 30 s: {0} created over {1} pass(es) ({2} extra), {3} of them distant; pass avg {4:0.00} ms (worst {5:0.0}), budget avg {6:0.0} ms, other work {7:0.0} ms, target {8:0.0} ms, {9:0.000} ms per create; ",
                        new object[] { p_created, p_frames, p_extra, p_distant, p_passMs / p_frames, p_passMax, p_budgetMs / p_frames, s_otherAvg, TargetFrameMs(), s_costAvg })
                    + string.Format("queue {0} ({1} zone(s) not ready; buckets hold {2} entr(ies) incl. stale), filling {3}, settled {4}; reseeds {5}, by events {6}, by the sweep {7}, parked for a loading zone {8}, starved-bucket creates {9}, heavy deferred {10}, spikes {11}, over-budget passes {12}, post-arrival grace passes {13}, arrival passes left to vanilla {14}; {15} prefab cost(s) learned; budget from: {16} moving, {17} still; worst membership step {18:0.0} ms",
                        new object[] { s_queued.Count, s_waiting.Count, BucketEntries(), s_filling.Count, p_settled, p_seeds, p_events, p_swept, p_waited, p_aged, p_heavyDeferred, p_spikes, p_overruns, p_gracePasses, s_arrivalFrames, s_prefabCost.Count, p_moving, p_still, p_memberMax })
                    + (p_floorPasses > 0 ? string.Format("; vanilla floor: {0} moving pass(es), {1} objects really made, {2:0} tokens left", p_floorPasses, p_floorReal, s_floorTokens) : "")
                    + (p_extraSkipped > 0 ? string.Format("; {0} extra pass(es) skipped while moving", p_extraSkipped) : "")
                    + string.Format("; measured speed avg {0:0.0} m/s (max {1:0.0}, {2}); {3} pass(es) capped at the real create cost ({4:0.000} ms each); focus: {5} focused / {6} unfocused pass(es), {7} raised to the {8:0} ms background ceiling (raised when other work is over {9:0.0} ms; background run {10})",
                        new object[] { p_speedN > 0 ? p_speedSum / p_speedN : 0d, p_speedMax, FromReference ? "reference position" : "player position", p_realCapPasses, s_realCostAvg > 0f ? s_realCostAvg : 0f, p_focused, p_unfocused, p_boosted, UnfocusedMs, 2f * TargetFrameMs(), Application.runInBackground })
                    + string.Format("; keep-up: queue at window end {0} (last window {1}), wait enqueue-to-create max {2:0.0} s, p95 {3} over {4} create(s), {5} created behind the camera (over 90 degrees), moving cap {6}: {7} floor / {8} capped create(s) over {9} pass(es), floor phase cut {10}x ({11} carried), cap bank {12:0.0} ms; view order {13}; stood down {14} stretch(es), {15:0.0} s{16}; queue repair {17} dropped / {18} missing prefab / {19} re-queued (reconcile: {20} entries walked in {21} slice(s), {22} cycle(s), {23:0.0} ms, worst slice {24:0.00} ms, {25}); arrival passes paced {26}, near-first creates {27}, left their sector {28}; terrain compilers first {29} ({30} waiting for their ground, {31})",
                        new object[] {
                            s_queued.Count, s_qPrev, p_waitMax, WaitP95(), p_waitN, p_behind, MovingCapOn ? "on" : "off",
                            p_mcFloor, p_mcCapped, p_mcPasses, p_mcFloorCuts, p_mcFloorCarried, s_capBankMs, ViewOrder ? "on" : "off",
                            p_downStretches, p_downSeconds, s_downWhy != null ? " (now: " + s_downWhy + ")" : "",
                            p_reconDropped, p_reconMissing, p_reconRebucketed, p_reconWalked, p_reconCalls, p_reconCycles, p_reconMs, p_reconWorst,
                            ReconcileSliced ? "sliced" : "WHOLE WALK", p_arrivalPaced, p_nearFirst, p_sectorLeft, p_compilersFirst, s_compilers.Count,
                            CompilersFirst ? "on" : "off" }));
            }
            p_compilersFirst = 0;
            if (p_next > 0f) {
                bool moving = p_moving > p_still;
                int queue = s_queued.Count;
                // A window counts as moving when more passes saw movement than stillness; two or
                // more growing moving windows in a row are logged.
                s_growRun = moving && queue > s_qPrev ? s_growRun + 1 : 0;
                if (s_growRun >= 2) {
                    EasyBakeLog.Debug(string.Format("[Stream] queue grew {0} windows in a row while moving: {1} -> {2}; speed avg {3:0.0} m/s, riding a ship {4}",
                        new object[] { s_growRun, s_qPrev, queue, p_speedN > 0 ? p_speedSum / p_speedN : 0d, Player.m_localPlayer != null && Player.m_localPlayer.IsAttachedToShip() }));
                }
                s_qPrev = queue;
            }
            p_downStretches = 0;
            p_downSeconds = 0f;
            p_reconDropped = p_reconMissing = p_reconRebucketed = 0;
            p_reconCalls = p_reconWalked = p_reconCycles = 0;
            p_reconMs = p_reconWorst = 0d;
            p_arrivalPaced = p_nearFirst = p_sectorLeft = 0;
            p_waitN = 0;
            p_waitMax = 0f;
            p_behind = 0;
            p_mcPasses = p_mcFloor = p_mcCapped = 0;
            Array.Clear(p_waitBins, 0, p_waitBins.Length);
            p_next = now + 30f;
            p_extraSkipped = 0;
            p_frames = p_created = p_distant = p_extra = p_seeds = p_events = p_swept = p_waited = p_aged = p_heavyDeferred = p_spikes = p_settled = 0;
            p_overruns = p_gracePasses = 0;
            p_passMs = p_budgetMs = 0d;
            p_passMax = 0f;
            p_still = p_moving = 0;
            p_memberMax = 0f;
            p_floorPasses = p_floorReal = 0;
            p_speedSum = 0d;
            p_speedN = 0;
            p_speedMax = 0f;
            p_realCapPasses = 0;
            p_focused = p_unfocused = p_boosted = 0;
        }
    }
}
