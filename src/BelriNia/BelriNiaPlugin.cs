/*
 * Declares the BelriNia BepInEx plugin: its identity constants, its load attributes, and a long
 * run of static ConfigEntry handles, along with a few static and per-instance runtime fields. The
 * ConfigEntry fields are static, so any class can read a setting as BelriNiaPlugin.Name.Value
 * without holding the plugin object, but each field is null until something assigns it.
 * RetireOldKeys reaches into the BepInEx ConfigFile by reflection, finds the dictionary of entries
 * that were read from the file but never bound, and deletes the section and key pairs listed in
 * RetiredKeys. Any reflection or lookup failure in that method ends as a single warning rather
 * than an exception, so plugin startup goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriNia
{
    // Bakes loose World Pieces and Vegetation into render meshes, so the game stops drawing every instance by itself.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]

    [BepInDependency("com.Fire.GarleRia", BepInDependency.DependencyFlags.SoftDependency)]

    // Run late, so our zone bakes see the build data UnifiedCore prepared for the same pass
    [DefaultExecutionOrder(1000)]
    public partial class BelriNiaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// These four entries are internal rather than public, so only code compiled into this
        /// assembly can read them, while the public entries below are visible to any assembly that
        /// references this one.
        /// </summary>
        internal static ConfigEntry<bool> LightSettingsEvent;
        internal static ConfigEntry<bool> MinimapFogPartialUpload;
        internal static ConfigEntry<bool> CreateDestroyDirtyFlag;
        internal static ConfigEntry<bool> LightFlickerViewCull;

        // Identity and version
        public const string PluginGUID = "com.Fire.BelriNia";
        /// <summary>
        /// PluginGUID, PluginName and PluginVersion are passed to the BepInPlugin attribute above.
        /// Attribute arguments must be compile-time constants, so these have to be const rather
        /// than static readonly.
        /// </summary>
        public const string PluginName = "BelriNia";
        /// <summary>
        /// Being const, this string is copied into any assembly that reads it when that assembly is
        /// compiled. Changing the version only reaches such an assembly after it is rebuilt.
        /// </summary>
        public const string PluginVersion = "1.2.532";

        /// <summary>
        /// Private const, so it is visible only inside this class, in every partial declaration of
        /// it, and cannot be read from elsewhere.
        /// </summary>
        private const string StatusSource = "EBM";  // our events

        // plugin enable, affects everything
        public static ConfigEntry<bool> PluginEnabled;

        // verbose per-zone and per-prefab log lines
        public static ConfigEntry<bool> VerboseZoneLogging;

        // Batching (build-piece batcher)

        // batcher switch
        public static ConfigEntry<bool> BatchingEnabled;

        // run the batcher on dedicated servers too
        public static ConfigEntry<bool> BatchingRunOnServer;

        // only chunks with at least this many pieces in them get batched
        public static ConfigEntry<int> BatchingMinPiecesPerZone;

        // pieces of a prefab in one chunk, needed to make a batch of it
        public static ConfigEntry<int> BatchingMinPiecesPerBatch;

        // seconds after a chunk settles from building, before it gets baked
        public static ConfigEntry<float> BatchingSettleDelaySeconds;

        // per frame millisecond budget for activating batches
        public static ConfigEntry<float> SuppressBudgetMs;

        /// <summary>
        /// Like every ConfigEntry, its Value reflects the current setting each time it is read, so
        /// code that reads Value on every use sees a changed setting without a restart.
        /// </summary>
        public static ConfigEntry<float> LightTinyShadowScreen;         // screen pixels a light spans, below this with shadows off the flicker stops

        public static ConfigEntry<float> LightTinyOffScreen;

        public static ConfigEntry<float> SnowResplitBudgetMs;

        public static ConfigEntry<float> ClassifyBudgetMs;

        // Batching far tier
        public static ConfigEntry<bool> BatchingFarTierEnabled;
        public static ConfigEntry<float> BatchingFarTierDistance;

        public static ConfigEntry<bool> BatchingInstancingEnabled;

        public static ConfigEntry<bool> BatchingCullOffScreen;

        public static ConfigEntry<bool> BatchingMultiPartPieces;

        public static ConfigEntry<float> BatchingBuildRadius;

        public static ConfigEntry<int> BatchingMinInstancesPerPrefab;

        public static ConfigEntry<bool> BatchingDamageablePieces;

        // log the scene sector roots and batching decisions
        public static ConfigEntry<bool> BatchingVerbose;

        // keep transparent pieces (glass) outside the batches
        public static ConfigEntry<bool> BatchingExcludeTransparent;

        public static ConfigEntry<string> BatchingExcludedPrefabs;

        public static ConfigEntry<string> BatchingModdedPrefabs;

        public static ConfigEntry<string> BatchingModdedPrefabAllowlist;

        public static ConfigEntry<bool> SkipBakedPieceObjects;

        public static ConfigEntry<bool> SkipOnHost;

        public static ConfigEntry<bool> SkipDamageablePieces;

        public static ConfigEntry<bool> SkipVegetation;

        // prewarm switch
        public static ConfigEntry<bool> PrewarmEnabled;

        public static ConfigEntry<bool> PrewarmRunOnServer;

        public static ConfigEntry<int> PrewarmPrefabsPerFrame;

        public static ConfigEntry<bool> PrewarmVerbose;

        public static ConfigEntry<string> PrewarmSkipNameContains;

        public static ConfigEntry<float> PrewarmSlowInstantiateThresholdMs;

        public static ConfigEntry<int> PrewarmMaxTransformCount;                // skip prefabs with too many transforms

        public static ConfigEntry<float> PrewarmFrameBudgetMs;

        public static ConfigEntry<float> MaterialRegistryFrameBudgetMs;

        public static ConfigEntry<bool> CachePersistEnabled;

        // zone bakes started per frame: 0 = all at once, 1 = one after the other
        public static ConfigEntry<int> CreateBudgetPerFrame;

        // queued bakes at or above which the per frame budget kicks in: 0 = always active
        public static ConfigEntry<int> CreateBudgetReleaseAbove;

        public static ConfigEntry<bool> PartialCreateSort;

        public static ConfigEntry<float> CandidateCensusSeconds;

        public static ConfigEntry<int> CandidateCensusSample;

        public static ConfigEntry<bool> CreationCensusEnabled;

        public static ConfigEntry<bool> CreateDestroySkipEnabled;

        public static ConfigEntry<float> CreateDestroySkipMaxSeconds;

        public static ConfigEntry<bool> CreateDestroySkipVerbose;

        public static ConfigEntry<bool> WearShortCircuitEnabled;

        public static ConfigEntry<bool> ZoneKeepaliveEnabled;

        public static ConfigEntry<int> ZoneKeepaliveRadius;

        public static ConfigEntry<float> ZoneKeepaliveSeconds;

        public static ConfigEntry<bool> ZoneKeepaliveVerbose;

        public static ConfigEntry<bool> DestroyTimeSliceEnabled;

        public static ConfigEntry<float> DestroyTimeSliceBudgetMs;

        public static ConfigEntry<bool> DestroyTimeSliceVerbose;

        public static ConfigEntry<bool> SectorMirrorEnabled;

        public static ConfigEntry<float> SectorMirrorRebuildSeconds;

        public static ConfigEntry<bool> SectorMirrorVerbose;

        public static ConfigEntry<bool> LightFlickerLodEnabled;

        public static ConfigEntry<bool> LightBudgetEnabled;

        public static ConfigEntry<bool> SpreadFirstSightChecks;
        /// <summary>
        /// Unlike its neighbours this is not a setting but a static object reference. It stays null
        /// until assigned, and because it is static it keeps the referenced ZNet object reachable
        /// until it is overwritten.
        /// </summary>
        private static ZNet s_preloadKickedFor;
        public static ConfigEntry<bool> FarSmallNoShadows;
        public static ConfigEntry<bool> InstancedFollowChecksEveryFrame;
        public static ConfigEntry<bool> InstancedOtherCameraRedraw;
        public static ConfigEntry<float> InstancedCellSizeMeters;
        public static ConfigEntry<bool> InstancedCellLod;
        public static ConfigEntry<bool> InstancedShadowProxies;
        public static ConfigEntry<bool> InstancedPiecesDrawLate;
        public static ConfigEntry<bool> InstancedInstanceCull;
        public static ConfigEntry<bool> IndirectRenderer;
        public static ConfigEntry<bool> IndirectClonesFollowSeason;
        public static ConfigEntry<bool> StandInsKeptPastCap;
        public static ConfigEntry<float> IndirectMinScreenPercent;
        public static ConfigEntry<bool> IndirectCoverage;
        public static ConfigEntry<bool> IndirectGrass;
        public static ConfigEntry<float> IndirectGrassUploadMs;
        public static ConfigEntry<bool> IndirectGrassFadeCarry;
        public static ConfigEntry<float> GrassPatchSize;
        public static ConfigEntry<float> GrassFarSwayStop;
        public static ConfigEntry<bool> IndirectGrassStepGate;
        public static ConfigEntry<bool> IndirectGrassStepGateVerify;
        public static ConfigEntry<bool> IndirectGrassArrayRecycle;
        public static ConfigEntry<bool> IndirectCoverageDisableRenderers;
        public static ConfigEntry<bool> FarMeshReadNoRawFlags;
        public static ConfigEntry<bool> FarBuildingsQuietPolling;
        public static ConfigEntry<bool> IndirectSelfGate;
        public static ConfigEntry<int> IndirectSelfGateForce;
        public static ConfigEntry<float> IndirectSelfGateDownAt;
        public static ConfigEntry<float> IndirectSelfGateUpAt;
        public static ConfigEntry<bool> FarSourceAsync;
        public static ConfigEntry<bool> FarUploadSliced;
        public static ConfigEntry<bool> IndirectPresize;
        public static ConfigEntry<bool> IndirectSlotTrim;
        public static ConfigEntry<bool> IndirectSlotCompact;
        public static ConfigEntry<bool> FarIndexRanges;
        public static ConfigEntry<bool> FarZoneGrid;
        public static ConfigEntry<bool> FarGroundProbe;
        public static ConfigEntry<bool> FarSnowLayer;
        public static ConfigEntry<bool> FarHandoffProvenDrawn;
        public static ConfigEntry<bool> FarKeepHandedOff;
        public static ConfigEntry<bool> FarRetireSliced;
        public static ConfigEntry<bool> FarUploadByteCap;
        public static ConfigEntry<bool> FarBuildViewFirst;
        public static ConfigEntry<bool> BakeCoverageCensus;
        public static ConfigEntry<bool> BakeVerifyCoverage;
        public static ConfigEntry<bool> BakeFollowChanges;
        public static ConfigEntry<bool> FarCapHysteresis;
        public static ConfigEntry<bool> FarMergePooled;
        public static ConfigEntry<float> ZoneTransitionBudgetMs;
        public static ConfigEntry<bool> DestroyDistantBandSweep;
        public static ConfigEntry<bool> RemoveHysteresis;
        public static ConfigEntry<float> RemoveHysteresisSeconds;
        public static ConfigEntry<bool> IndirectSparseUpload;
        public static ConfigEntry<bool> IndirectStableLayout;
        public static ConfigEntry<bool> IndirectCasterCpuCull;
        public static ConfigEntry<bool> IndirectPointFaces;
        public static ConfigEntry<bool> IndirectExactCascadeSpheres;
        public static ConfigEntry<bool> IndirectCoverageDisablePrefabs;
        public static ConfigEntry<bool> IndirectGpuGrow;
        public static ConfigEntry<bool> IndirectCompactSlots;
        public static ConfigEntry<bool> IndirectCellFastSkip;
        public static ConfigEntry<bool> DestroyLeanEarmark;
        public static ConfigEntry<bool> RendererCensus;
        public static ConfigEntry<bool> IndirectCellReuse;
        public static ConfigEntry<bool> IndirectRugVariant;
        public static ConfigEntry<bool> IndirectCoverageReach;
        public static ConfigEntry<bool> IndirectCoverageLocationProps;
        public static ConfigEntry<bool> FarBuildingsChangedZonesOnly;
        public static ConfigEntry<bool> IndirectCoverageLodLevels;
        public static ConfigEntry<bool> IndirectCascadeShadows;
        public static ConfigEntry<bool> IndirectCullGrouped;
        public static ConfigEntry<bool> IndirectOneCullPass;
        public static ConfigEntry<bool> IndirectLodPerInstance;
        public static ConfigEntry<bool> IndirectOtherCameraLayerCull;
        public static ConfigEntry<float> IndirectCoarseCasters;
        public static ConfigEntry<int> LightBudgetPixelLights;
        public static ConfigEntry<bool> IndirectFarCardShadows;
        public static ConfigEntry<bool> IndirectStandardMoreKeywords;
        public static ConfigEntry<bool> IndirectLavaVariant;
        public static ConfigEntry<bool> IndirectVegetationPrepass;
        public static ConfigEntry<int> IndirectVegetationPrepassMaxTris;
        public static ConfigEntry<bool> IndirectVegetationPrepassNoClip;
        public static ConfigEntry<int> IndirectVegetationPrepassMaxInstances;
        public static ConfigEntry<bool> ZoneKeepWithEbmPieces;
        public static ConfigEntry<bool> ZoneKeepBand;
        public static ConfigEntry<bool> ZoneLoadedIgnoresObjectLoading;
        public static ConfigEntry<bool> ArrivalAreaFirst;
        public static ConfigEntry<bool> IndirectFaceRowsOnReuse;
        public static ConfigEntry<bool> FarNeedsGround;
        public static ConfigEntry<bool> IndirectCreatureVariant;
        public static ConfigEntry<bool> IndirectCreatureVariantVerify;
        /// <summary>
        /// A compile-time constant, not a ConfigEntry, so it never appears in the config file. Any
        /// test on it is settled when the code is compiled, and it can only change in a rebuild.
        /// </summary>
        private const bool FlipFarCards = true;
        public static ConfigEntry<float> IndirectCascadeSphereScale;
        public static ConfigEntry<float> IndirectCascadeSphereMarginM;
        public static ConfigEntry<bool> IndirectShadowReceiverCull;
        public static ConfigEntry<float> IndirectShadowSizeCut;
        public static ConfigEntry<bool> IndirectShadowSameFrame;
        public static ConfigEntry<bool> IndirectLooksChangeDriven;
        public static ConfigEntry<bool> BatchingDamageableLowCountGroups;
        public static ConfigEntry<bool> SectorMirrorSlicedRebuild;
        public static ConfigEntry<bool> PhysicsCensus;
        public static ConfigEntry<bool> LodLevelCensus;
        public static ConfigEntry<bool> IndirectIntegrityCheck;

        public static ConfigEntry<bool> StreamPacerMotionByPosition;

        public static ConfigEntry<bool> StreamPacerMotionFromReference;

        public static ConfigEntry<bool> StreamPacerRealCostCap;

        public static ConfigEntry<bool> StreamPacerUnfocusedBoostOnlyWhenThrottled;

        public static ConfigEntry<bool> StreamPacerMotionHorizontal;
        public static ConfigEntry<bool> LateJoinFromZdo;

        public static ConfigEntry<bool> RemoteZoneValidation;

        public static ConfigEntry<bool> StreamPacerVanillaFloor;

        public static ConfigEntry<bool> SaveOffThread;
        public static ConfigEntry<bool> StreamPacerMovingCap;
        public static ConfigEntry<bool> StreamPacerViewOrder;
        public static ConfigEntry<bool> StreamPacerThroughArrival;

        public static ConfigEntry<bool> StreamPacerNearFirst;
        public static ConfigEntry<bool> StreamPacerSectorLeave;
        public static ConfigEntry<bool> StandQuickCheck;
        public static ConfigEntry<bool> StreamPacerCompilersFirst;
        public static ConfigEntry<bool> IndirectMeshDriftSlow;
        public static ConfigEntry<bool> IndirectPlaceholderCachedBounds;
        public static ConfigEntry<bool> SnowNeedsSnowMod;
        public static ConfigEntry<bool> DestroyArrivalDrain;
        public static ConfigEntry<bool> ScanGateEventHash;
        public static ConfigEntry<bool> ScanGateIgnoreInAreaMoves;
        public static ConfigEntry<bool> WearSkipCensus;
        public static ConfigEntry<bool> CacheSeparateRoleFolders;
        public static ConfigEntry<bool> CacheLowGarbage;
        public static ConfigEntry<bool> CacheRejectChangedPrefabs;
        public static ConfigEntry<bool> CacheEmptyZoneDropsCache;
        public static ConfigEntry<bool> CacheKeepOtherSettings;
        public static ConfigEntry<bool> CachePreloadNearOnly;
        public static ConfigEntry<bool> CachePreloadSlim;
        public static ConfigEntry<bool> CacheZdoCombineIdleRelease;
        public static ConfigEntry<bool> IndirectCoverAfterBakeEnds;
        public static ConfigEntry<bool> CoverageBatchedStart;
        public static ConfigEntry<bool> CoverageRegistryAttach;
        public static ConfigEntry<bool> CoverageRegistryVerify;
        public static ConfigEntry<bool> CoverageRegistryReachGate;
        public static ConfigEntry<bool> DungeonInteriorCull;
        public static ConfigEntry<bool> DungeonInteriorCullVerify;
        public static ConfigEntry<bool> LightCensus;
        public static ConfigEntry<bool> LightTinyCut;
        public static ConfigEntry<bool> DestroyCostCap;
        public static ConfigEntry<bool> DestroyHeightmapBulkDetach;
        public static ConfigEntry<bool> SkipFarBakedPieces;
        public static ConfigEntry<bool> IndirectStaticClusters;
        public static ConfigEntry<bool> StaticClustersVerify;
        public static ConfigEntry<bool> PiecesGroupedPerTile;
        public static ConfigEntry<bool> LightBudgetScreenRank;
        public static ConfigEntry<bool> FarSourceIdleRelease;
        public static ConfigEntry<int> CacheMaxMBPerWorld;
        public static ConfigEntry<int> CacheMaxMBAllWorlds;
        public static ConfigEntry<bool> FarHandoffCountsSkipped;
        public static ConfigEntry<bool> IndirectCrashFallback;

        public static ConfigEntry<bool> SaveSerializeOffThread;
        public static ConfigEntry<bool> SaveSliced;
        public static ConfigEntry<bool> BakeGateSliced;
        public static ConfigEntry<bool> CascadeAppendOnGain;
        public static ConfigEntry<bool> IndirectCascadeScanReuse;
        public static ConfigEntry<bool> IndirectCullBindCache;
        public static ConfigEntry<int> IndirectCameraDrawSort;
        public static ConfigEntry<bool> ZdoFirstBake;
        public static ConfigEntry<float> ZdoFirstBakeBudgetMs;
        public static ConfigEntry<float> SaveSliceBudgetMs;
        public static ConfigEntry<bool> ShareAwakePropertyBlock;
        public static ConfigEntry<bool> BakeFrameSplit;
        public static ConfigEntry<float> BakePassBudgetMs;
        public static ConfigEntry<bool> StreamPacerExtraPasses;
        public static ConfigEntry<bool> TickGroupEventDriven;
        public static ConfigEntry<bool> IndirectCellReusePerCell;
        public static ConfigEntry<bool> IndirectPiecePixelShave;
        public static ConfigEntry<bool> IndirectGpuMeshValidator;
        public static ConfigEntry<bool> IndirectMeshContentCheck;
        public static ConfigEntry<bool> CoverageCensus;
        public static ConfigEntry<bool> StreamPacer;
        public static ConfigEntry<int> StreamPacerBaseMs;
        public static ConfigEntry<int> StreamPacerMinPerFrame;
        public static ConfigEntry<float> EventAreaFullPassSeconds;
        public static ConfigEntry<bool> StreamPacerEveryFramePass;
        public static ConfigEntry<bool> StreamPacerSelfCheck;
        public static ConfigEntry<bool> StreamPacerReconcileSliced;
        public static ConfigEntry<bool> DistantPrefabScanSliced;
        public static ConfigEntry<bool> IdleObjectAreaSkip;
        public static ConfigEntry<bool> EventDrivenObjectArea;
        public static ConfigEntry<bool> DestroyMoversFirst;
        public static ConfigEntry<bool> RemovalIdleScanLimit;
        public static ConfigEntry<bool> TeleportCreateGate;
        public static ConfigEntry<bool> DistantPrefabStreaming;
        public static ConfigEntry<bool> PieceTypeAudit;
        public static ConfigEntry<bool> ZoneLoadDiagnostics;
        public static ConfigEntry<bool> IndirectCasterSizeSkip;
        public static ConfigEntry<bool> IndirectCasterReceiverCull;
        public static ConfigEntry<bool> IndirectCasterReceiverCullVerify;
        public static ConfigEntry<float> IndirectCasterReceiverCullMarginM;    // meters
        public static ConfigEntry<float> IndirectCasterReceiverCullMarginPct;  // ratio
        public static ConfigEntry<float> IndirectCasterMinScreen;   // screen pixels
        public static ConfigEntry<bool> IndirectShadowPlaceholders;
        public static ConfigEntry<bool> IndirectCellsJob;
        public static ConfigEntry<bool> IndirectDrawParamsCache;
        public static ConfigEntry<bool> IndirectCascadeEmptySkip;
        public static ConfigEntry<bool> IndirectVertexDebug;
        public static ConfigEntry<bool> IndirectSettledWalk;

        public static ConfigEntry<bool> IndirectCameraEmptySkip;
        public static ConfigEntry<bool> IndirectCascadeCounts;
        public static ConfigEntry<bool> IndirectLightsSwept;
        public static ConfigEntry<bool> IndirectCascadeTightStride;
        public static ConfigEntry<bool> IndirectMergedCasters;
        public static ConfigEntry<bool> IndirectSyncCleanup;
        public static ConfigEntry<bool> IndirectStagedSync;
        public static ConfigEntry<bool> IndirectFusedCells;
        public static ConfigEntry<bool> IndirectCachedAlive;
        public static ConfigEntry<bool> IndirectLocalSteady;
        public static ConfigEntry<bool> IndirectLocalDirtyScan;
        public static ConfigEntry<bool> IndirectLocalDirtyScanRelaxed;
        public static ConfigEntry<bool> BakeIntactRocks;
        public static ConfigEntry<float> IntactRockLod1ScreenHeight;
        public static ConfigEntry<int> IntactRockLod1CellsAcross;
        public static ConfigEntry<float> NoShadowBeyondMeters;
        public static ConfigEntry<float> NoShadowSmallerThanMeters;
        public static ConfigEntry<float> LightFlickerLodDistance;
        public static ConfigEntry<float> LightFlickerMidDistance;
        public static ConfigEntry<float> LightFlickerFarDistance;
        public static ConfigEntry<float> LightFlickerMidRate;
        public static ConfigEntry<float> LightFlickerFarRate;
        public static ConfigEntry<float> LightFlickerDistantRate;
        public static ConfigEntry<float> LightFlickerTierCheckRate;
        public static ConfigEntry<bool> ZSFXLodEnabled;
        public static ConfigEntry<bool> ArrivalCountsBakedPieces;
        public static ConfigEntry<float> ZSFXLodDistance;
        public static ConfigEntry<bool> ZSyncStaticSkipEnabled;
        public static ConfigEntry<bool> RemoteItemZSyncSkipEnabled;
        public static ConfigEntry<bool> ZdoBakeVerifyEnabled;
        public static ConfigEntry<bool> SkipUnchangedScans;

        public static ConfigEntry<bool> ZSyncStaticSkipFixtures;
        public static ConfigEntry<bool> ZSyncStaticSkipVerbose;
        public static ConfigEntry<bool> EffectAreaIdleSkipEnabled;
        public static ConfigEntry<bool> ClutterLodEnabled;
        public static ConfigEntry<float> ClutterLodMoveThreshold;
        public static ConfigEntry<float> ClutterLodMaxSeconds;
        public static ConfigEntry<bool> ClutterLodVerbose;
        /// <summary>
        /// Static handle to the plugin object, shared by every caller in the assembly. It reads
        /// null until assigned, so code that may run before then has to allow for null.
        /// </summary>
        internal static BelriNiaPlugin Instance;

        /// <summary>
        /// Harmony groups the patches it applies under the id it was created with, which lets them
        /// be removed together through that same instance.
        /// </summary>
        private Harmony _harmony;
        private bool _patchesApplied;

        /// <summary>
        /// Public const, so every class that binds into this section uses the identical string, and
        /// a typo cannot split the section in two. The numeric prefix matters because BepInEx
        /// writes sections to the file in sorted order by name, so "40 - ..." lands after sections
        /// with lower numbers.
        /// </summary>
        public const string ShadersSection = "40 - Shaders";

        private static bool s_quitting;
        private bool _ticksHandedBack;

        /// <summary>
        /// These counters are long, so a running total can grow far past int.MaxValue
        /// (2,147,483,647) without wrapping negative during a long session.
        /// </summary>
        private static long s_luFrames;
        private static float s_luReportAt;
        private static long s_luT;
        private static long s_luWorstFrameTicks;
        private static long s_luWorstSlotTicks;
        private static long s_luMono;
        private static bool s_luAllocOn;
        private static float s_luAllocSince;

        /// <summary>
        /// Removes only entries that sit in the orphaned set, meaning keys present in the file that
        /// no Bind call has claimed. The dictionary is filled when the file is read, so calling
        /// this after loading is enough. The file on disk only loses those lines the next time this
        /// ConfigFile is saved, because a save writes back both the bound entries and the orphaned
        /// ones.
        /// </summary>
        private void RetireOldKeys()
        {
            // Retire keys from earlier builds: BepInEx owns the file, so entries no build reads any more just sit there as unknown settings
            try
            {
                // The property is looked up with both Public and NonPublic flags, so it is found
                // whatever its access level. The ?. operator turns a missing property into null
                // instead of a NullReferenceException, which lets the code fall back to the field
                // lookup below.
                object orphan = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(Config, null);
                // Null here covers two cases: no such property exists, or the property exists but
                // returned null. Both cases go on to the backing-field lookup.
                if (orphan == null)
                {
                    // "<OrphanedEntries>k__BackingField" is the name the C# compiler gives the
                    // hidden field behind an auto-property called OrphanedEntries. Reading that
                    // field directly still works where the property itself cannot be found by
                    // name.
                    orphan = typeof(ConfigFile).GetField(
                        "<OrphanedEntries>k__BackingField",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                        ?.GetValue(Config);
                }
                // A generic Dictionary also implements the non-generic IDictionary, so this cast
                // succeeds for a Dictionary<ConfigDefinition, string>. Any other type, or null,
                // yields null here.
                var dictionary = orphan as System.Collections.IDictionary;
                if (dictionary == null)
                {
                    // Leaving quietly at this point means neither reflection lookup produced a
                    // usable dictionary. Nothing is removed and nothing is logged.
                    return;
                }
                // Counts only entries that were actually present and removed, not the number of
                // rows in RetiredKeys.
                int removed = 0;
                // GetLength(0) is the number of rows in the two-dimensional array. Each row is
                // read as a pair: column 0 is the section and column 1 is the key.
                for (int i = 0; i < RetiredKeys.GetLength(0); i++)
                {
                    // A new ConfigDefinition can match a stored one because ConfigDefinition
                    // compares by its section and key values, not by object identity. Its
                    // constructor also validates both strings, so a malformed row throws and ends
                    // in the catch below.
                    var definition = new ConfigDefinition(RetiredKeys[i, 0], RetiredKeys[i, 1]);
                    // Checking Contains first keeps the count honest. For example, with three
                    // retired rows of which only one appears in the file, the loop ends with
                    // removed at 1 rather than 3, even though Remove on a missing key would simply
                    // do nothing.
                    if (dictionary.Contains(definition))
                    {
                        dictionary.Remove(definition);
                        removed++;
                    }
                }
                // A file that holds none of the retired keys produces no log line, so a clean
                // config stays silent on every start.
                if (removed == 0)
                {
                    return;
                }
                // Path.GetFileName drops the directory, so a full path ending in
                // ...\config\com.Fire.BelriNia.cfg is reported as just com.Fire.BelriNia.cfg.
                EasyBakeLog.Debug("[Config] removed " + removed
                    + " retired key(s) no EBM build reads any more from "
                    + Path.GetFileName(Config.ConfigFilePath));
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace. Any entries removed before the
                // exception stay removed, and any rows after it are not processed.
                EasyBakeLog.Warn("[Config] could not remove retired keys: " + e.Message);
            }
        }
    }
}
