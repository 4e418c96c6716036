/*
 * Holds the shared static state of a GPU-driven draw path for baked groups (GPU buffers, per-frame
 * counters, config entries and tuning constants) and the per-frame switch that decides whether
 * that path runs. Each frame, BeginFrame works out whether the path is wanted from a session
 * override or the config entry. It then checks, in order, a remembered fault, GPU capability,
 * asset readiness and a crash guard, and any refusal ends in SetActive(false, reason), through
 * FallBack for the capability and asset cases. SetActive flips the Active flag, raises
 * ActiveChanged, releases everything when turning off, records the state, sets the piece shader
 * and logs. Listeners are told before the release when turning off and after the switch when
 * turning on.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        const int ArgWords = 5;
        const int Views = 15;
        const int CellViews = 2;
        const int Group = 64;

        static GraphicsBuffer s_instLodBuf;
        static int s_high;
        static int s_live;

        /// <summary>
        /// Group counters, staging, culling and diagnostics state below is shared across the
        /// partial class; the members shown here write only s_frame, s_aliveValid, TakenGroups,
        /// RefusedGroups, s_faulted, s_override and s_warnedFallback.
        /// </summary>
        internal static int Epoch;
        static GraphicsBuffer s_instBuf;
        static GraphicsBuffer s_instBatchBuf;
        static GraphicsBuffer s_batchBuf;
        static GraphicsBuffer s_visibleBuf;
        static GraphicsBuffer s_argsBuf;
        internal static GraphicsBuffer s_cascScratch = null;
        internal static GraphicsBuffer s_cascVisible = null;
        internal static GraphicsBuffer s_otherScratch = null;
        internal static GraphicsBuffer s_otherVisible = null;
        static int s_visibleStride;
        /// <summary>
        /// Advanced by one at the end of every BeginFrame call that leaves the path active, so it
        /// counts active frames, not all frames.
        /// </summary>
        static int s_frame;
        static int s_visWidth;

        /// <summary>
        /// Zeroed together at the end of every BeginFrame call that leaves the path active, so they
        /// hold per-frame tallies for the current active frame.
        /// </summary>
        internal static int TakenGroups;
        internal static int RefusedGroups;
        internal static int LastBatches;
        internal static int LastCalls;
        static int s_lodPartGroups;
        internal static long LastInstances;

        /// <summary>
        /// A non-null value makes BeginFrame keep the path off with this text as the reason.
        /// BeginFrame clears it on any frame where the path is not wanted, so switching the path
        /// off and on again retries after a fault.
        /// </summary>
        static string s_faulted;
        /// <summary>
        /// Session-only choice set by SetSessionOverride; null means follow the IndirectRenderer
        /// config entry, and a value replaces the config entirely.
        /// </summary>
        static bool? s_override;
        /// <summary>
        /// Last reason FallBack warned about. A reason that repeats every frame therefore warns
        /// once, while a different reason warns again.
        /// </summary>
        static string s_warnedFallback;

        internal static int AddsWaiting;
        internal static int RemovesWaiting;

        const int SparseGap = 256;

        internal static long s_upSlots;
        internal static long s_upRuns;
        internal static long s_upBytes;

        static bool? s_lodMergeSaid;

        const float CellReuseMargin = 3.0f;
        const float CellReuseMove = 0.5f;
        const float CellReuseTurnCos = 0.9999996f;
        static bool s_badMatrixSaid;
        internal static int s_badMatrices;

        static CtxKind s_ctxKind;
        static int s_ctxCount;
        static Vector3 s_ctxPos;
        static Transform s_ctxT;
        static Renderer s_ctxR;

        static int s_badInst;
        static bool s_badInstSaid;
        const int MaxNamedInstances = 512;
        const float MaxBoxPerMeshSize = 100.0f;
        const float MaxInstanceWorldBox = 300.0f;

        internal static int s_looksSkipped;

        static Vector3 s_crPos, s_crFwd, s_crUp;
        internal static long s_cellReused;

        static int s_shadowPlaneCount;
        static int s_shadowPlaneMask;
        static int s_crShadowMask;
        static Vector3 s_crSun;
        static float s_crFov;
        static float s_crAspect;
        static float s_crLodBias;
        static float s_crMin;
        static int s_crShadowPlanes;
        /// <summary>
        /// Starts with NaN in x, and NaN makes any distance test come out false, so Unity's Vector3
        /// equality against a real direction reports a mismatch until a real value is stored here.
        /// </summary>
        static Vector3 s_crPerCellLight = new Vector3(float.NaN, 0f, 0f);
        static bool s_crPerCellStored;
        static bool s_crPerCellSaid;
        static int s_crPerCellWhyNow;
        static int s_crPerCellMerges, s_crPerCellMergedCells, s_crPerCellRemoveOnly, s_crPerCellFull;

        static int s_batchCap;
        static int s_visibleUsed;
        static int s_visibleWaste;
        internal static int s_moved;

        static ComputeShader s_cbCs;
        static GraphicsBuffer s_cbInst, s_cbInstBatch, s_cbInstLod, s_cbBatches, s_cbVisible, s_cbArgs, s_cbRx, s_cbCapture;

        internal static int s_cullForeign;
        internal static int s_cbBound, s_cbSkipped;

        static int s_orderCount;
        internal static int s_layouts;
        static int s_camOrderCount;
        static int s_saidSortMode = int.MinValue;

        const float LightReuseSlack = 1f;
        const float CpuSphereMargin = 4f;

        static Vector3 s_cullCamPos;
        static float s_cullLodScale = 1f;
        static bool s_fullUpload;
        static Light s_cbLight;
        static int s_cbCascades;
        static int s_cascadeCount;
        static Vector3 s_cascadeLight;

        static int s_recCap;
        static float s_sizeSayAt = -1f;
        internal static int s_cascadeRecords;

        static int s_bindEpoch;
        internal static int s_recForced;
        internal static int s_recGained;
        internal static int s_recStale;
        internal static int s_recAppends;
        internal static int s_recAppendedDraws;

        static bool s_scanClean;
        static bool s_lastScanReuse;
        internal static int s_emptyStamp;
        static float s_scanHalfTan;
        internal static int s_recScanSkipped;

        const int FarCardFromCascade = 2;
        const int FarCardMaxTris = 64;
        internal static int s_farCardSkipped;
        static bool s_lastFarCard;
        static int s_lastCascadeDraws;

        static string s_flipNote;
        static int s_flipBefore;

        static float s_nextReadback;
        static bool s_readbackPending;
        static bool s_readbackArmed;
        static float s_readbackArmedAt;
        static long[] s_rbTris;
        static byte[] s_rbLodKind;
        static int s_rbNb;
        static bool s_rbAfterPrep;
        static System.Action<AsyncGPUReadbackRequest> s_onArgsReadback;

        internal static GraphicsBuffer CascadeCaptureBuffer;
        static Material s_captureMat;
        static CommandBuffer s_captureCb;
        static bool s_captureLooked;
        static bool s_preRenderHooked;
        /// <summary>
        /// (1 &lt;&lt; 20) - 1 = 1,048,575, a mask that keeps the low 20 bits of a frame number;
        /// for example frame 1,048,577 masks to 1.
        /// </summary>
        const int FrameMask = (1 << 20) - 1;
        const int MaxAgeFrames = 12;
        const int FreshFrames = 3;

        static bool s_usingExact;
        const float HoldSeconds = 2.0f;

        static int s_capturedCount;
        static Vector3 s_capCamPos, s_capCamFwd;
        static bool s_captureInFlight;
        static System.Action<AsyncGPUReadbackRequest> s_onCapture;
        static Camera s_captureCamera;
        static int s_readsNew, s_readsSame, s_readsNoPose;
        static float s_pendingSince;
        static float s_nextSphereSay;
        static int s_sourceFlips;
        static int s_ageMax, s_ageSum, s_ageN;

        /// <summary>
        /// Consecutive indices 0 through 14 for timed phases; PhN = 15 follows the last index, so
        /// it works as the count for sizing per-phase arrays.
        /// </summary>
        const int PhGroups = 0, PhEnsure = 1, PhUpload = 2, PhLooks = 3, PhCull = 4;
        const int PhCellsView = 5, PhCellsSphere = 6, PhCellsFace = 7, PhDraw = 8;
        const int PhRecCasc = 9, PhRecLocal = 10, PhOther = 11;
        const int PhSync = 12, PhCamLoop = 13, PhDrawTicks = 14, PhN = 15;

        static long s_worstFrameTicks;
        static int s_phFrames;
        static float s_phNextLog;
        static int s_addsWindow;
        static int s_removesWindow;
        static bool s_phOn;
        static long s_phCamDraws;
        static long s_phShadowDraws;

        /// <summary>
        /// Upper limits for presizing: 1 &lt;&lt; 21 = 2,097,152 slots and 1 &lt;&lt; 22 =
        /// 4,194,304 for the stride, with at most 8192 batches.
        /// </summary>
        const int PresizeMaxSlots = 1 << 21;
        const int PresizeMaxBatches = 8192;
        const int PresizeMaxStride = 1 << 22;
        const float PresizeSaveSeconds = 30f;
        static bool s_presizeApplied;
        static bool s_presizeDirty;
        static string s_presizeFile;
        static int s_presizeBatches, s_presizeStride;
        static int s_hwSlots, s_hwBatches, s_hwStride;
        static float s_presizeNextSave;

        const int TrimMinSlots = 4096;
        const float TrimHoldSeconds = 60f;
        static bool s_trimRemake;
        static bool s_trimSaid;
        static int s_peakHigh;
        static int s_peakSaved, s_peakLoaded;
        internal static int s_trims;
        internal static long s_trimFreedBytes;

        const int CompactMinHoles = 4096;
        const float CompactSettleSeconds = 10f;
        const double CompactBudgetMs = 0.5;
        internal static int s_slotMutations;
        internal static int s_slotListRebuilds;
        static float s_compactQuietSince = -1f;
        internal static int s_compactions;
        internal static long s_compactMoved;
        static bool s_compactSaid;
        static bool s_compactSaidDepth;
        const float CompactBackoffMaxSeconds = 320f;
        static float s_compactBackoff;
        static float s_compactNotBefore;
        internal static int s_compactMoveStamp;

        /// <summary>
        /// Three consecutive state codes 0, 1, 2. CpNone (-1) and CpTwice sit outside that range,
        /// so they cannot be confused with a state or a non-negative index.
        /// </summary>
        const int CpIdle = 0, CpIndex = 1, CpMove = 2;
        /// <summary>
        /// unchecked is required because 0x80000000 exceeds int.MaxValue as an int literal; the
        /// cast wraps it to int.MinValue, with only the sign bit set.
        /// </summary>
        const int CpNone = -1, CpTwice = unchecked((int)0x80000000);
        static int s_cpState;
        static int s_cpMut;
        static int s_cpLists = -1;
        static int s_cpGroupAt;
        static int s_cpLo, s_cpHi;
        static int s_cpHigh0;
        static int s_cpMovedNow;
        static int s_cpFrames;
        static int s_cpOrphans;
        static int s_cpTwice;
        static int s_cpMismatch;
        static int s_cpHandles;
        static long s_cpTicks, s_cpWorstTicks;

        internal static int s_gpuGrows;

        internal static ConfigEntry<bool> SkyDepthOn;
        internal static ConfigEntry<bool> SkyDepthThrottleOn;
        static Shader s_skyShader;
        static bool s_skyLooked;
        static CommandBuffer s_skyCb;
        static int s_skyW;
        static bool s_skyCpu;
        static int w_skyRecords, w_skyDraws, w_skyNoView, w_skyThrottled;
        static bool s_skyReading;
        static float s_nextSkyRead, s_nextSkySay;
        static int w_indSampled, w_indPresent, w_indMissing;
        static int w_cmbSampled, w_cmbPresent, w_cmbMissing;
        static int w_skyNoPiece;

        static float s_nextShadowCensus;
        static int c_casterDraws, c_casterKeys, c_slotDraws, c_slotKeys;
        static int c_mergeable, c_perMaterial, c_casterBefore, c_slotBefore;
        static bool s_cellsFused;

        static bool s_compactDue;
        static float s_compactNext;
        const float CompactEverySeconds = 5f;
        internal static int s_compacts;

        static bool s_aliveValid;
        static bool s_settledFrame;
        static bool s_takeSettled;
        static int s_lastTaken, s_lastRefused;

        static bool s_gSnow, s_gField, s_gWet, s_gRoof;
        static int s_gInside;

        static int s_walkRequests;
        static float s_walkNextSay;

        const int LocalGraceFrames = 30;
        static int s_localOffFrames;
        internal static int s_localGraceHolds;
        internal static int s_localMovedRedos;

        /// <summary>
        /// Four distinct gate states numbered 0 to 3; GateHoldsOut, used in SetActive, decides from
        /// gate state whether the piece shader may apply.
        /// </summary>
        const int GateIn = 0, GateLeaving = 1, GateOut = 2, GateReturning = 3;
        const int GateOutBudget = 6000;
        const int GateInBudget = 3000;
        const double GateQueueMs = 2.0;
        const int GateUnderChecks = 5;
        static int s_gateUnder;
        static int s_gate;
        static int s_gateBudget;
        static int s_gateDeferred;
        static int s_gateMovedGroups, s_gateMovedObjects;
        static int s_gateQueueAt;
        static long s_gateBakedWalk, s_gateBaked;
        static float s_gateNextCheck, s_gateStartedAt, s_gateNextSay;
        static bool s_gateZeroDetached;
        static bool s_gateWalked;

        const int StSteps = 6, StTop = 8, StEvery = 16;
        static bool s_stInSync;
        static int s_stCounter, s_stTopCount;
        static long s_stFrameTicks, s_stWorstTicks, s_stTotalTicks;
        static int s_stFrameGroups, s_stFrameAdds, s_stFrameRemoves;
        static int s_stWorstGroups, s_stWorstAdds, s_stWorstRemoves;
        static int s_stGroups, s_stFirstGroups, s_stAdds, s_stRemoves, s_stGcSyncs;
        static bool s_stFrameGc, s_stWorstGc;
        static float s_stNextLog;

        const int StageMinAdds = 256;
        const double StageCommitBudgetMs = 2.0;
        const double StageFlipBudgetMs = 1.0;
        /// <summary>
        /// Powers of two (1, 2, 4), so the flags can be OR-ed into one int and each can be tested
        /// on its own with a bitwise AND.
        /// </summary>
        const int SfBad = 1, SfScaleNote = 2, SfMatrixNote = 4;
        static int s_stagedCount;
        static bool s_stSaid;
        static int s_stBegun, s_stFlips, s_stCancels, s_stSmall, s_stDeferred, s_stLegacyFrames, s_stJobs;
        static int s_stWaitFrames, s_stWaitMax, s_stCommitFrames, s_stBadDisagree;
        static long s_stgAdds, s_stFlipAdds, s_stCommitEntries, s_stCommitTicks, s_stCommitWorst;
        static long s_stFlipTicks, s_stFlipWorstFrame, s_stFlipWorstGroupTicks, s_stFlipUpSlots;
        static int s_stFlipGroupsFrame, s_stFlipWorstFrameGroups, s_stFlipWorstPrefab, s_stFlipWorstAdds;
        static long s_stFlipTicksFrame;
        static float s_stNextLogAt;

        const int SweepMin = 8, SweepCycle = 16;
        static int s_lodCursor;
        static bool s_lodSeeded;
        static float s_lodSayAt;
        internal static int s_cascStride;
        static bool s_cascTight;
        static bool s_mergeActive, s_mergeShaderSaid;
        internal static int c_mergeGroups, c_mergeMembers;

        internal static ConfigEntry<bool> DepthCullOn;
        internal static ConfigEntry<bool> DepthCullVerifyOn;
        internal static ConfigEntry<float> DepthCullNearM;

        static ComputeShader s_hiz;
        static bool s_dcCapLooked, s_dcCapable, s_dcWarned;
        static RenderTexture s_pyramid;
        static RenderTexture s_dummyTex;
        static GraphicsBuffer s_occl;
        static GraphicsBuffer s_stats;
        static GraphicsBuffer s_verifyA, s_verifyB;
        static GraphicsBuffer s_dummyU;
        static GraphicsBuffer s_vstats;
        const int StatWords = 32;
        static GraphicsBuffer s_auxA, s_auxB, s_auxDummy;
        static GraphicsBuffer s_streak;
        static int s_occlCap;
        static CommandBuffer s_dcCb;
        static Camera s_dcCam;
        static bool s_dcDeferred;
        const int VerifyCap = 4096;

        static int s_pyrW, s_pyrH, s_pyrLevels;
        static Matrix4x4 s_pyrVP;
        static Vector3 s_pyrPos, s_prevPos;
        static Quaternion s_pyrRot, s_prevRot;
        static float s_pyrFov;
        static int s_pyrCamW, s_pyrCamH;
        static bool s_pyrValid;
        const float MoveGuardM = 2.0f;
        const float TurnGuardDeg = 3.0f;
        static int w_dcFrames;
        static int w_dcOn;
        static int w_dcGuardMove, w_dcGuardTurn, w_dcGuardStale, w_dcGuardOrient;
        static int w_dcGuardTeleport, w_dcGuardSize;
        const float DepthBias = 0.00001f;

        static bool s_dcCensusDue;
        static bool s_verifyFlip;
        static Vector3 s_dcLastCamPos;
        static float s_dcPauseUntil;
        static int s_dcLowReads;
        static int w_dcSkipMove, w_dcSkipPause;
        const float PauseShare = 0.02f;
        const float PauseSeconds = 20f;
        const int PauseAfterReads = 3;

        static bool s_dcSaidPause;
        static bool s_orientOk;
        static bool s_flipV;
        static bool s_orientPending;
        static int s_orientTries, s_orientAgree;
        static float s_orientNext;
        const int OrientMaxRays = 8;
        static int s_orientN, s_orientRound;
        static Vector3 s_orientLastPos;
        const float OrientMaxM = 48.0f;
        const int OrientRounds = 4;
        const float OrientRoundGapSeconds = 30f;
        static bool s_orientFromApi, s_orientCrossChecked;
        static bool s_orientApiSaid;
        static float s_dcReadNext, s_dcSayNext;
        static bool s_dcReading;
        static long w_dcTested;
        static long w_dcOccluded;
        static long w_dcNear;
        static long w_dcInside;
        static long w_dcVerified;
        static long w_dcFalse;
        static long w_dcListed;
        static int w_dcReads;
        static bool s_occlPending;
        static bool s_dcHooked;

        internal static ConfigEntry<bool> WaterOcclOn;
        internal static ConfigEntry<bool> WaterOcclVerifyOn;
        const int WoMax = 256;
        const int WoHideAfter = 3;
        const int WoStaleFrames = 6;
        static GraphicsBuffer s_woBoxes;
        static GraphicsBuffer s_woOut;
        static int s_woStamp;
        static float s_woNextScan;
        static bool s_woWas;
        static bool s_woNoKernelSaid;
        static int w_woReads, w_woHides, w_woShows, w_woWouldHides, w_woWouldPops;
        static int w_woGuardShows, w_woStaleShows;
        static float s_woNextCensus;

        const int RegRays = 16;
        const float RegMaxM = 300.0f;
        const float RegEvery = 30f;
        const float RegBeat = 0.05f;
        static float s_regNext;
        static bool s_regPending;
        static Vector3 s_regLastPos;

        static CommandBuffer s_vegCb;
        static Camera s_vegCam;
        static int s_vegDraws;
        static int w_vegDraws, w_vegFrames;
        static Shader s_noClip;
        static bool s_noClipLooked;
        static bool s_camCopyHooked;
        const float CamCopyBackstop = 1f;
        static float s_vegSayNext;

        const int RxRes = 128;
        const int RxCascadeStride = 21845;
        const int RxTile = 16;
        const float RxBias = 0.25f;
        static GraphicsBuffer s_rxMap;
        static GraphicsBuffer s_rxTiles;
        static GraphicsBuffer s_rxMapDummy;
        static GraphicsBuffer s_captureDummy;
        static GraphicsBuffer s_placeholderArgs;
        static CommandBuffer s_prepCb;
        static Light s_prepLight;
        static int s_rxTilesX, s_rxTilesY;
        static bool s_rxSaidOld;
        static bool s_preCullHooked;
        static int s_prepRecords, s_prepMaps, s_prepOther;
        static float s_prepNextLog;
        static bool s_prepThisFrame;
        static int s_prepShadowPlanes;
        internal static bool s_cascSeparate;
        static bool s_prepFaulted;
        static bool s_prepSaidOn;
        static bool s_mainRendering;
        static bool s_saidOthers;

        static Batch s_phAny;
        static Bounds s_phUnion;
        static bool s_phHas;
        static float s_phNext;
        internal static int s_phRebuilds;
        internal static int s_phEpoch;

        const int RxStatWords = 12;
        const float RxWideFactor = 1.5f;
        static GraphicsBuffer s_rxMapWide;
        static GraphicsBuffer s_rxStats;
        static System.Action<AsyncGPUReadbackRequest> s_onRxStats;
        static float s_rxCensusNext;
        static bool s_rxCensusPending;
        static long w_rxReads;
        static string s_rxOnText;
        static float s_rxPendingSince;
        static float s_rxSayNext;
        static int w_rxFrames;

        const int OtherView = 6;
        static Camera s_drawCamera;
        static bool s_viewsHooked;
        static int s_otherRenders;
        internal static long s_otherSent;

        const int LayerCacheSlots = 8;
        static int s_lcNext;
        internal static long s_layerCutRenders;
        internal static long s_layerCutBatches;

        const int PreSlots = 4;
        const int PreView0 = 11;
        static int s_preCount;
        static int s_seenCount;
        internal static int PreHits, PreMisses;

        const int LocalView0 = 7;
        const int MaxLocal = 4;
        static int s_localCount;
        static int s_lastLocalDraws;
        static HashSet<LightLod> s_lightLods;
        static AccessTools.FieldRef<LightLod, Light> s_lodLight;
        static bool s_lightLodLooked;
        static string s_localState = "no shadow lights";
        internal static bool s_cellVerdictSame;

        static long s_dirtySkips, s_dirtyProofs, s_dirtyProofFails;

        /// <summary>
        /// Consecutive indices 0 through 9; DsN = 10 follows the last index, so it serves as the
        /// count of these entries.
        /// </summary>
        internal const int DsNotStamped = 0, DsCells = 1, DsMoved = 2, DsEpoch = 3, DsNb = 4, DsGroups = 5;
        internal const int DsLightPos = 6, DsLightRange = 7, DsCone = 8, DsSin = 9, DsN = 10;
        static int s_slotAttached;
        const int MaxSlots = 24;
        static int s_slotCount;
        internal static int s_localRecords;
        static int s_faceWidth;

        static float s_icNextArgs, s_icNextInst, s_icNextSay, s_icNextLooks;
        static bool s_icArgsPending, s_icInstPending;
        static bool s_icArgsSaid, s_icInstSaid, s_icSaidOn;
        static int s_icArgsRows, s_icArgsCap;
        static int s_icInstHigh, s_icInstBase, s_icInstStart;
        static int s_icSkipMin, s_icSkipMax;
        const int InstWindow = 8192;
        static int s_icArgsChecks, s_icArgsBad, s_icInstChecks, s_icInstBad;

        static int s_msCursor, s_msHealed;
        static bool s_msSaid;
        static float s_driftNext;

        const int SampleBytes = 4096;
        const int Windows = 8;
        static int s_mcCursor, s_mcChecks, s_mcChanged, s_mcFailed;
        static float s_mcNext, s_mcPendingSince;
        static bool s_mcPending, s_mcSaid, s_mcSaidOn;
        static GraphicsBuffer s_mcV, s_mcI;

        static bool[] s_bisectHidden;
        static List<int> s_bisectSuspects;
        static List<int> s_bisectShown;
        static List<int> s_bisectHiddenList;
        static bool s_bisectAtFound;

        /// <summary>
        /// 1 &lt;&lt; 25 = 33,554,432 bytes, that is 32 MiB.
        /// </summary>
        const int MaxHashBytes = 1 << 25;
        static bool s_mfBusy, s_mfReport;
        static float s_mfSince;
        static int s_mfCompared, s_mfBaselined, s_mfGeneration;

        const string VertexDebugKeyword = "EBM_VERTDEBUG";
        static bool s_vertexDebugSet;
        static bool s_pixelShaveSet;
        static float s_sweepNext;
        static bool s_sweepPending;

        /// <summary>
        /// Same 32 MiB ceiling as MaxHashBytes: 1 &lt;&lt; 25 = 33,554,432 bytes.
        /// </summary>
        const int MaxValidatorBytes = 1 << 25;
        const float LapSeconds = 20f;
        const float StuckSeconds = 10f;
        static bool s_gvBusy, s_gvLapOpen;
        static float s_gvNextLap, s_gvBusySince;
        static int s_gvLap, s_gvChecked, s_gvBad, s_gvNull, s_gvChanged, s_gvOtherFormat;
        static int s_gvGeneration;
        static int s_gvCompared;
        static int s_gvRangeOnly;
        static int s_gvArgsChecked;
        static int s_gvStaticCovered;

        const int EmptySamples = 4;
        const float EmptySampleSeconds = 0.5f;
        static int s_emptyCap;
        static bool s_emptyAny, s_emptyPending, s_emptyLast;
        static float s_emptyNext, s_emptySayNext;
        static int s_csSamples, s_csSkipped;
        static int s_camEmptyCap, s_camVerdictGen;
        static bool s_camEmptyAny, s_camEmptyPending;
        static float s_camEmptyNext;

        /// <summary>
        /// Returns the coarse-casters config value clamped to the range 1 to 4, but only when the
        /// entry exists and per-instance LOD is off; otherwise it returns the neutral 1. For
        /// example, 6 gives 4, 0.5 gives 1 and 2.5 stays 2.5.
        /// </summary>
        static float CoarseCastersBias()
        {
            ConfigEntry<float> coarse = BelriNiaPlugin.IndirectCoarseCasters;
            if (coarse != null && !LodPerInstanceOn)
                return Mathf.Clamp(coarse.Value, 1f, 4f);
            return 1f;
        }

        /// <summary>
        /// Visits batches in list order by index. Count is read again on each pass, so a visitor
        /// that appends to s_batches also gets the appended entries.
        /// </summary>
        internal static void ForEachBatch(Action<Batch> visit)
        {
            for (int i = 0; i < s_batches.Count; i++)
                visit(s_batches[i]);
        }

        /// <summary>
        /// Only SetActive assigns it, and it starts false, so it reads false until the first
        /// BeginFrame that wants the path and passes every check.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Takes effect on the next BeginFrame rather than at once. A true override also skips the
        /// crash guard there; a false one turns the path off whatever the config says.
        /// </summary>
        internal static void SetSessionOverride(bool on)
        {
            s_override = on;
            // Read here only for the log text, so the message can show that the config entry
            // itself is unchanged.
            bool cfgOn = BelriNiaPlugin.IndirectRenderer != null && BelriNiaPlugin.IndirectRenderer.Value;
            EasyBakeLog.Info("[Indirect] toggled " + (on ? "ON" : "OFF") + " by command (ebm_indirect, this session only; the cfg still says " + (cfgOn ? "on" : "off") + ")");
        }

        /// <summary>
        /// Raised by SetActive only when Active actually changes value: before ReleaseAll when
        /// turning off, and after logging when turning on. A listener that throws is logged and
        /// does not stop the switch.
        /// </summary>
        internal static event Action ActiveChanged;

        /// <summary>
        /// Returns true only when the path runs this frame. Every refusal returns false after
        /// SetActive or FallBack has already recorded a reason, so callers only need the bool.
        /// </summary>
        internal static bool BeginFrame()
        {
            // The override wins whenever it is set. With no override, a missing config entry
            // counts as off.
            bool want = s_override ?? (BelriNiaPlugin.IndirectRenderer != null && BelriNiaPlugin.IndirectRenderer.Value);
            // A fault stays sticky only while the path is wanted; a frame with the path unwanted
            // forgets it.
            if (!want)
                s_faulted = null;
            if (want && s_faulted != null)
            {
                SetActive(false, s_faulted);
                return false;
            }
            if (want)
            {
                // The capability check comes before the asset check, so a GPU that cannot run the
                // path reports that reason even if the bundle is also missing.
                string gpuWhy = EbmGpuCaps.WhyNot();
                if (gpuWhy != null)
                {
                    EbmGpuCaps.SayOnce("off: " + gpuWhy);
                    FallBack(gpuWhy);
                    return false;
                }
            }
            string assetWhy;
            // Because of the && short-circuit, Ready is called only when the path is wanted;
            // assetWhy is read only inside the branch, where Ready has set it.
            if (want && !EbmIndirectAssets.Ready(out assetWhy))
            {
                EbmGpuCaps.SayOnce("off: " + assetWhy);
                FallBack(assetWhy);
                return false;
            }
            if (want)
                EbmGpuCaps.SayOnce("on (bundle " + EbmIndirectAssets.LoadedFile + ")");
            string guardWhy;
            // With the override false the path is already unwanted, so in practice the crash guard
            // is consulted only while following the config; an explicit ON override bypasses it.
            if (want && !s_override.GetValueOrDefault() && IndirectCrashGuard.FallBackThisSession(out guardWhy))
            {
                SetActive(false, guardWhy);
                return false;
            }
            // By this point either every check passed and want is true, or the path is unwanted
            // and gets the config-off reason; Active ends up equal to want.
            SetActive(want, want ? null : "[40 - Shaders] IndirectRenderer is off");
            if (!Active)
                return false;

            // Per-frame work that runs only on active frames: the crash guard's frame tick, view
            // hooks, the frame counter, invalidating s_aliveValid and resetting this frame's group
            // tallies.
            IndirectCrashGuard.Frame();
            HookViews();
            s_frame++;
            s_aliveValid = false;
            TakenGroups = RefusedGroups = 0;
            return true;
        }

        /// <summary>
        /// Warns once per distinct reason, then turns the path off. SetActive itself returns early
        /// when the path is already off for that same reason, so repeated calls each frame cost
        /// little.
        /// </summary>
        static void FallBack(string why)
        {
            if (s_warnedFallback != why)
            {
                s_warnedFallback = why;
                EasyBakeLog.Warn("[Indirect] the GPU draw path is off for this session (" + why + "); baked buildings, trees and rocks draw through the normal path instead. Nothing is missing.");
            }
            SetActive(false, why);
        }

        /// <summary>
        /// Returns at once if the path is already on, whatever the reason passed, or already off
        /// for the same reason. Going off for a new reason runs the off steps again, ReleaseAll
        /// included, and logs the new reason.
        /// </summary>
        static void SetActive(bool on, string why)
        {
            if (Active == on && (on || s_off == why))
                return;

            // Captured before Active is overwritten, because it alone decides whether
            // ActiveChanged fires on either side.
            bool changed = Active != on;
            Active = on;
            s_off = why;
            // Listeners are told of a shutdown before ReleaseAll runs, so they still see the
            // path's resources.
            if (!on && changed)
            {
                try
                {
                    ActiveChanged?.Invoke();
                }
                catch (Exception e)
                {
                    EasyBakeLog.Warn("[Indirect] an ActiveChanged listener threw: " + e.Message);
                }
            }
            // Runs on every off transition and on every change of off-reason, not only when Active
            // flips.
            if (!on)
                ReleaseAll();

            // Records "on" or "off: " plus the reason each time SetActive gets past its early
            // return.
            IndirectStats.NoteState(on ? "on" : "off: " + why);
            // EBM's piece shader applies while the path draws and the bundle carries it.
            EbmApi.SetPieceShaderActive(on && !GateHoldsOut && EbmIndirectAssets.BundleShader("EBM/Piece") != null);
            // Logged on every call that gets past the early return, so a change of off-reason is
            // logged as well.
            EasyBakeLog.Info(on
                ? "[Indirect] on: baked groups are drawn GPU-driven (one draw per batch per view, per-instance cull + LOD)"
                : "[Indirect] off: " + why + "; baked groups draw through EBM's instanced path");
            // On a switch to on, listeners run last, after the flag, stats, shader state and log
            // are all in place.
            if (changed && on)
            {
                try
                {
                    ActiveChanged?.Invoke();
                }
                catch (Exception e)
                {
                    EasyBakeLog.Warn("[Indirect] an ActiveChanged listener threw: " + e.Message);
                }
            }
        }
    }
}
