/*
 * Carries saved config values from former section and key names to their current ones while the
 * plugin binds its settings to a BepInEx ConfigFile. Moves and Renames list each former home, and
 * OldHomes turns them into a map from each current definition to its former ones. Begin holds
 * saving off and makes a one-time backup if a former line is still in the file; it must run before
 * the first Bind. Each Bind through this class then takes the value from a leftover former line
 * and removes that line. End restores the save flag, logs what moved and saves once; a move after
 * End logs and saves on its own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace BelriNia
{
    // One-shot migration for the settings that moved to a different section. It
    // runs once, when the config is first opened after the update: it carries the
    // player's own value into the new home, drops the old line, and puts a copy of
    // the untouched file aside.
    internal static class EbmConfigMove
    {
        // The orphan lines are the player's saved values that no current entry
        // owns. Each setting that now lives elsewhere is listed here as the
        // section it came from, its key, and the section it lives in now.
        private static readonly string[,] Moves =
        {
            { "General", "PerformanceProfile", "01 - General" },
            { "General", "PluginEnabled", "01 - General" },
            { "General", "Verbose Zone Logging", "01 - General" },
            { "Batching", "BuildToolRadiusMeters", "02 - Building Bakes" },
            { "Batching", "DamageableLowCountGroups", "02 - Building Bakes" },
            { "Batching", "DamageablePieces", "02 - Building Bakes" },
            { "Batching", "Enabled", "02 - Building Bakes" },
            { "Batching", "ExcludedPrefabs", "02 - Building Bakes" },
            { "Batching", "ExcludeTransparentPieces", "02 - Building Bakes" },
            { "Batching", "FarTierDistanceMeters", "02 - Building Bakes" },
            { "Batching", "FarTierEnabled", "02 - Building Bakes" },
            { "Batching", "InstancingEnabled", "02 - Building Bakes" },
            { "Batching", "MinInstancesPerPrefab", "02 - Building Bakes" },
            { "Batching", "MinPiecesPerBatch", "02 - Building Bakes" },
            { "Batching", "MinPiecesPerZone", "02 - Building Bakes" },
            { "Batching", "ModdedPrefabAllowlist", "02 - Building Bakes" },
            { "Batching", "ModdedPrefabs", "02 - Building Bakes" },
            { "Batching", "MultiPartInstancing", "02 - Building Bakes" },
            { "Batching", "RunOnServer", "02 - Building Bakes" },
            { "Batching", "SkipBakedPieceObjects", "02 - Building Bakes" },
            { "Batching", "SkipDamageablePieces", "02 - Building Bakes" },
            { "Batching", "SkipInstancesOutOfView", "02 - Building Bakes" },
            { "Batching", "SkipOnHost", "02 - Building Bakes" },
            { "Batching", "SkipVegetation", "02 - Building Bakes" },
            { "Far", "Far fog scale", "03 - Far View" },
            { "03 - Far View", "Far reach (m)", "03 - Far Rendering" },
            { "Far", "Far reach (m)", "03 - Far Rendering" },
            { "Far", "Far Terrain Exact Seam", "03 - Far View" },
            { "Far", "FarLook", "03 - Far View" },
            { "Far", "GlossFadeEnd", "03 - Far View" },
            { "Far", "GlossFadeStart", "03 - Far View" },
            { "Far", "PieceGlossFade", "03 - Far View" },
            { "Far", "PieceSpecularAA", "03 - Far View" },
            { "Far buildings", "Arrival budget (ms)", "04 - Far Buildings" },
            { "Far buildings", "Ask the server for far bases", "04 - Far Buildings" },
            { "Far buildings", "Cell merge from (m)", "04 - Far Buildings" },
            { "Far buildings", "Coarse cluster (m)", "04 - Far Buildings" },
            { "Far buildings", "Coarse small piece (m)", "04 - Far Buildings" },
            { "Far buildings", "Coarse tier", "04 - Far Buildings" },
            { "Far buildings", "Coarse tier from (m)", "04 - Far Buildings" },
            { "Far buildings", "Cold-set arrival budget", "04 - Far Buildings" },
            { "Far buildings", "Interior pieces left out", "04 - Far Buildings" },
            { "Far buildings", "Main thread budget (ms)", "04 - Far Buildings" },
            { "Far buildings", "Max vertices", "04 - Far Buildings" },
            { "Far buildings", "Reach (m)", "04 - Far Buildings" },
            { "Far buildings", "Server sends far bases to clients", "04 - Far Buildings" },
            { "Far buildings", "Simplify zones from (m)", "04 - Far Buildings" },
            { "Far buildings", "Size cut grows with distance", "04 - Far Buildings" },
            { "Far buildings", "Size cut max (m)", "04 - Far Buildings" },
            { "Far buildings", "Timing log", "04 - Far Buildings" },
            { "Far Impostors", "Bake budget ms", "05 - Far Trees" },
            { "Far Impostors", "Cache atlases on disk", "05 - Far Trees" },
            { "Far Impostors", "Impostor distance", "05 - Far Trees" },
            { "Far Impostors", "Mid-LOD distance", "05 - Far Trees" },
            { "Far Impostors", "Mid-LOD trees", "05 - Far Trees" },
            { "Far Impostors", "Sharpness", "05 - Far Trees" },
            { "Far Impostors", "Smooth views", "05 - Far Trees" },
            { "Far Impostors", "Upload budget ms", "05 - Far Trees" },
            { "Far rocks", "Main thread budget (ms)", "06 - Far Rocks" },
            { "Far rocks", "Max instances", "06 - Far Rocks" },
            { "Far rocks", "Max triangles", "06 - Far Rocks" },
            { "Far rocks", "Mesh band (m)", "06 - Far Rocks" },
            { "Far rocks", "Min size (m)", "06 - Far Rocks" },
            { "Far rocks", "Reach (m)", "06 - Far Rocks" },
            { "Far rocks", "Rescan seconds", "06 - Far Rocks" },
            { "Far Lights", "Falloff", "07 - Far Lights" },
            { "Far Lights", "Max distance", "07 - Far Lights" },
            { "Far Lights", "Sleep By Day", "07 - Far Lights" },
            { "Snow", "SnowNeedsSnowMod", "08 - Snow And Seasons" },
            { "Snow", "SnowRefreshPoll", "08 - Snow And Seasons" },
            { "Snow", "WaitForPushedSnow", "08 - Snow And Seasons" },
            { "Cache", "EmptyZoneDropsCache", "09 - Disk Cache" },
            { "Cache", "KeepOtherSettings", "09 - Disk Cache" },
            { "Cache", "MaxMBAllWorlds", "09 - Disk Cache" },
            { "Cache", "MaxMBPerWorld", "09 - Disk Cache" },
            { "Cache", "PersistToDisk", "09 - Disk Cache" },
            { "Cache", "PreloadNearOnly", "09 - Disk Cache" },
            { "Cache", "PreloadSlim", "09 - Disk Cache" },
            { "Cache", "RejectChangedPrefabs", "09 - Disk Cache" },
            { "Cache", "SeparateRoleFolders", "09 - Disk Cache" },
            { "Far Cache", "Enabled", "10 - Far View Disk Cache" },
            { "Far Cache", "Max MB all worlds", "10 - Far View Disk Cache" },
            { "Far Cache", "Max MB per world", "10 - Far View Disk Cache" },
            { "Far Cache", "Max MB shared", "10 - Far View Disk Cache" },
            { "Far Cache", "SkipUnchangedSaves", "10 - Far View Disk Cache" },
            { "Prewarm", "Enabled", "11 - Prewarm" },
            { "Prewarm", "FrameBudgetMs", "11 - Prewarm" },
            { "Prewarm", "MaxTransformCount", "11 - Prewarm" },
            { "Prewarm", "PrefabsPerFrame", "11 - Prewarm" },
            { "Prewarm", "RunOnServer", "11 - Prewarm" },
            { "Prewarm", "SkipNameContains", "11 - Prewarm" },
            { "Prewarm", "SlowInstantiateThresholdMs", "11 - Prewarm" },
            { "Prewarm", "VerboseLogging", "11 - Prewarm" },
            { "Optimize", "ArrivalCountsBakedPieces", "20 - Performance - Loading And Streaming" },
            { "Optimize", "CreateBudgetPerFrame", "20 - Performance - Loading And Streaming" },
            { "Optimize", "CreateBudgetReleaseAbove", "20 - Performance - Loading And Streaming" },
            { "Optimize", "CreateDestroyDirtyFlag", "20 - Performance - Loading And Streaming" },
            { "Optimize", "CreateDestroySkipEnabled", "20 - Performance - Loading And Streaming" },
            { "Optimize", "CreateDestroySkipMaxSeconds", "20 - Performance - Loading And Streaming" },
            { "Optimize", "DestroyArrivalDrain", "20 - Performance - Loading And Streaming" },
            { "Optimize", "DestroyCostCap", "20 - Performance - Loading And Streaming" },
            { "Optimize", "DestroyDistantBandSweep", "20 - Performance - Loading And Streaming" },
            { "Optimize", "DestroyHeightmapBulkDetach", "20 - Performance - Loading And Streaming" },
            { "Optimize", "DestroyLeanEarmark", "20 - Performance - Loading And Streaming" },
            { "Optimize", "DestroyMoversFirst", "20 - Performance - Loading And Streaming" },
            { "Optimize", "DestroyTimeSliceBudgetMs", "20 - Performance - Loading And Streaming" },
            { "Optimize", "DestroyTimeSliceEnabled", "20 - Performance - Loading And Streaming" },
            { "Optimize", "EventAreaFullPassSeconds", "20 - Performance - Loading And Streaming" },
            { "Optimize", "EventDrivenObjectArea", "20 - Performance - Loading And Streaming" },
            { "Optimize", "IdleObjectAreaSkip", "20 - Performance - Loading And Streaming" },
            { "Optimize", "ObjectStreamPacer", "20 - Performance - Loading And Streaming" },
            { "Optimize", "PartialCreateSort", "20 - Performance - Loading And Streaming" },
            { "Optimize", "RemovalIdleScanLimit", "20 - Performance - Loading And Streaming" },
            { "Optimize", "ScanGateEventHash", "20 - Performance - Loading And Streaming" },
            { "Optimize", "SectorMirrorEnabled", "20 - Performance - Loading And Streaming" },
            { "Optimize", "SectorMirrorRebuildSeconds", "20 - Performance - Loading And Streaming" },
            { "Optimize", "SectorMirrorSlicedRebuild", "20 - Performance - Loading And Streaming" },
            { "Optimize", "SkipUnchangedScans", "20 - Performance - Loading And Streaming" },
            { "Optimize", "SpreadFirstSightChecks", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerBaseMs", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerCompilersFirst", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerEveryFramePass", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerExtraPasses", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerMinPerFrame", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerMotionByPosition", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerMotionFromReference", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerMovingCap", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerNearFirst", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerRealCostCap", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerReconcileSliced", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerSectorLeave", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerThroughArrival", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerUnfocusedBoostOnlyWhenThrottled", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerVanillaFloor", "20 - Performance - Loading And Streaming" },
            { "Optimize", "StreamPacerViewOrder", "20 - Performance - Loading And Streaming" },
            { "Optimize", "TeleportCreateGate", "20 - Performance - Loading And Streaming" },
            { "Optimize", "ZoneKeepaliveEnabled", "20 - Performance - Loading And Streaming" },
            { "Optimize", "ZoneKeepaliveRadius", "20 - Performance - Loading And Streaming" },
            { "Optimize", "ZoneKeepaliveSeconds", "20 - Performance - Loading And Streaming" },
            { "Optimize", "ZoneTransitionBudgetMs", "20 - Performance - Loading And Streaming" },
            { "Optimize", "GpuFires", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "GpuFiresExclude", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "GpuFiresNearM", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "GpuFiresPhases", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightBudgetEnabled", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightBudgetPixelLights", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightBudgetScreenRank", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightFlickerDistantRate", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightFlickerFarDistance", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightFlickerFarRate", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightFlickerLodDistance", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightFlickerLodEnabled", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightFlickerMidDistance", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightFlickerMidRate", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightFlickerTierCheckRate", "21 - Performance - Lights, Fires And Sound" },
            { "Batching", "LightFlickerViewCull", "21 - Performance - Lights, Fires And Sound" },
            { "Batching", "LightSettingsEvent", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightTinyCut", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightTinyOffScreen", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "LightTinyShadowScreen", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "ZSFXLodDistance", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "ZSFXLodEnabled", "21 - Performance - Lights, Fires And Sound" },
            { "Optimize", "ClutterLodEnabled", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "ClutterLodMaxSeconds", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "ClutterLodMoveThreshold", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "DungeonInteriorCull", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "GrassFarSwayStop", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "GrassPatchSize", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "IndirectGrass", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "IndirectGrassArrayRecycle", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "IndirectGrassFadeCarry", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "IndirectGrassStepGate", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "IndirectGrassUploadMs", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "SignTextCull", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "SignTextDrawM", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "StandItemCull", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "StandItemDrawM", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "StandItemShadowCut", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "StandItemShadowM", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "StandQuickCheck", "22 - Performance - Grass, Stands And Signs" },
            { "Optimize", "CoverageBatchedStart", "23 - Performance - World Objects" },
            { "Optimize", "CoverageRegistryAttach", "23 - Performance - World Objects" },
            { "Optimize", "CoverageRegistryReachGate", "23 - Performance - World Objects" },
            { "Optimize", "EffectAreaIdleSkipEnabled", "23 - Performance - World Objects" },
            { "Batching", "IdleGates", "23 - Performance - World Objects" },
            { "Batching", "MinimapFogPartialUpload", "23 - Performance - World Objects" },
            { "Batching", "ParticleIdlePause", "23 - Performance - World Objects" },
            { "Optimize", "PiecesGroupedPerTile", "23 - Performance - World Objects" },
            { "Optimize", "RemoteItemZSyncSkipEnabled", "23 - Performance - World Objects" },
            { "Optimize", "ShareAwakePropertyBlock", "23 - Performance - World Objects" },
            { "Optimize", "TickGroupEventDriven", "23 - Performance - World Objects" },
            { "Batching", "VanillaWearOnInvulnerablePieces", "23 - Performance - World Objects" },
            { "Optimize", "WearShortCircuitInvulnerable", "23 - Performance - World Objects" },
            { "Optimize", "ZSyncStaticSkipEnabled", "23 - Performance - World Objects" },
            { "Optimize", "ZSyncStaticSkipFixtures", "23 - Performance - World Objects" },
            { "Optimize", "BakeIntactRocks", "24 - Performance - GPU Drawing" },
            { "Optimize", "CascadeAppendOnGain", "24 - Performance - GPU Drawing" },
            { "Optimize", "FarSmallNoShadows", "24 - Performance - GPU Drawing" },
            { "Optimize", "GpuReleaseFence", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCachedAlive", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCameraDrawSort", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCameraEmptySkip", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCascadeEmptySkip", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCascadeScanReuse", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCascadeShadows", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCascadeSphereMarginM", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCascadeSphereScale", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCascadeTightStride", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCasterCpuCull", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCasterMinScreen", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCasterReceiverCull", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCasterReceiverCullMarginM", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCasterReceiverCullMarginPct", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCasterSizeSkip", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCellFastSkip", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCellReuse", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCellReusePerCell", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCellsJob", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCoarseCasters", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCompactSlots", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCoverage", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCoverageDisablePrefabs", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCoverageDisableRenderers", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCoverageLocationProps", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCoverageLodLevels", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCoverageReach", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCrashFallback", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCullBindCache", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectCullGrouped", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectDepthCull", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectDepthCullNearM", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectDrawParamsCache", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectExactCascadeSpheres", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectFarCardShadows", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectFusedCells", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectGpuGrow", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectLightsSwept", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectLocalDirtyScan", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectLocalDirtyScanRelaxed", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectLocalSteady", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectLodPerInstance", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectLooksChangeDriven", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectMergedCasters", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectMeshDriftSlow", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectMinScreenSize", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectOneCullPass", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectPlaceholderCachedBounds", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectPointFaces", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectPresize", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSelfGate", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSelfGateDownAt", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSelfGateForce", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSelfGateUpAt", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSettledWalk", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectShadowPlaceholders", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectShadowReceiverCull", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectShadowSameFrame", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectShadowSizeCut", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSkyDepth", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSlotCompact", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSlotTrim", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSparseUpload", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectStableLayout", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectStagedSync", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectStaticClusters", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectSyncCleanup", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectVegetationPrepass", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectVegetationPrepassMaxInstances", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectVegetationPrepassMaxTris", "24 - Performance - GPU Drawing" },
            { "Optimize", "IndirectVegetationPrepassNoClip", "24 - Performance - GPU Drawing" },
            { "Optimize", "InstancedCellLod", "24 - Performance - GPU Drawing" },
            { "Optimize", "InstancedCellSizeMeters", "24 - Performance - GPU Drawing" },
            { "Optimize", "InstancedFollowChecksEveryFrame", "24 - Performance - GPU Drawing" },
            { "Optimize", "InstancedInstanceCull", "24 - Performance - GPU Drawing" },
            { "Optimize", "InstancedOtherCameraRedraw", "24 - Performance - GPU Drawing" },
            { "Optimize", "InstancedPiecesDrawLate", "24 - Performance - GPU Drawing" },
            { "Optimize", "InstancedShadowProxies", "24 - Performance - GPU Drawing" },
            { "Optimize", "IntactRockLod1CellsAcross", "24 - Performance - GPU Drawing" },
            { "Optimize", "IntactRockLod1ScreenHeight", "24 - Performance - GPU Drawing" },
            { "Optimize", "NoShadowBeyondMeters", "24 - Performance - GPU Drawing" },
            { "Optimize", "NoShadowSmallerThanMeters", "24 - Performance - GPU Drawing" },
            { "Optimize", "SkyDepthThrottle", "24 - Performance - GPU Drawing" },
            { "Optimize", "DistantPrefabScanSliced", "25 - Performance - Far View" },
            { "Optimize", "DistantPrefabStreaming", "25 - Performance - Far View" },
            { "Optimize", "FarBuildingsChangedZonesOnly", "25 - Performance - Far View" },
            { "Optimize", "FarBuildingsQuietPolling", "25 - Performance - Far View" },
            { "Optimize", "FarBuildViewFirst", "25 - Performance - Far View" },
            { "Optimize", "FarCapHysteresis", "25 - Performance - Far View" },
            { "Optimize", "FarHandoffCountsSkipped", "25 - Performance - Far View" },
            { "Optimize", "FarHandoffProvenDrawn", "25 - Performance - Far View" },
            { "Optimize", "FarIndexRanges", "25 - Performance - Far View" },
            { "Optimize", "FarKeepHandedOff", "25 - Performance - Far View" },
            { "Optimize", "FarMergePooled", "25 - Performance - Far View" },
            { "Optimize", "FarMeshReadNoRawFlags", "25 - Performance - Far View" },
            { "Optimize", "FarRetireSliced", "25 - Performance - Far View" },
            { "Optimize", "FarSourceAsync", "25 - Performance - Far View" },
            { "Optimize", "FarSourceIdleRelease", "25 - Performance - Far View" },
            { "Optimize", "FarUploadByteCap", "25 - Performance - Far View" },
            { "Optimize", "FarUploadSliced", "25 - Performance - Far View" },
            { "Optimize", "FarZoneGrid", "25 - Performance - Far View" },
            { "Optimize", "BakeFollowChanges", "26 - Performance - Bakes And Cache" },
            { "Optimize", "BakeGateSliced", "26 - Performance - Bakes And Cache" },
            { "Optimize", "BakePassBudgetMs", "26 - Performance - Bakes And Cache" },
            { "Optimize", "CacheLowGarbage", "26 - Performance - Bakes And Cache" },
            { "Batching", "ClassifyBudgetMs", "26 - Performance - Bakes And Cache" },
            { "Optimize", "CoverAfterBakeEnds", "26 - Performance - Bakes And Cache" },
            { "Optimize", "LateJoinFromZdo", "26 - Performance - Bakes And Cache" },
            { "Cache", "MaterialRegistryFrameBudgetMs", "26 - Performance - Bakes And Cache" },
            { "Cache", "ReleaseBakedCpuCopies", "26 - Performance - Bakes And Cache" },
            { "Cache", "ReleaseIdleSeconds", "26 - Performance - Bakes And Cache" },
            { "Cache", "RemoteZoneValidation", "26 - Performance - Bakes And Cache" },
            { "Cache", "SaveOffThread", "26 - Performance - Bakes And Cache" },
            { "Cache", "SaveSerializeOffThread", "26 - Performance - Bakes And Cache" },
            { "Cache", "SaveSliceBudgetMs", "26 - Performance - Bakes And Cache" },
            { "Cache", "SaveSliced", "26 - Performance - Bakes And Cache" },
            { "Batching", "SettleDelaySeconds", "26 - Performance - Bakes And Cache" },
            { "Optimize", "SkipFarBakedPieces", "26 - Performance - Bakes And Cache" },
            { "Batching", "SnowResplitBudgetMs", "26 - Performance - Bakes And Cache" },
            { "Batching", "SuppressBudgetMs", "26 - Performance - Bakes And Cache" },
            { "Cache", "ZdoCombineIdleRelease", "26 - Performance - Bakes And Cache" },
            { "Cache", "ZdoFirstBake", "26 - Performance - Bakes And Cache" },
            { "Cache", "ZdoFirstBakeBudgetMs", "26 - Performance - Bakes And Cache" },
            { "Fixes", "ArrivalAreaFirst", "30 - Fixes" },
            { "Fixes", "FarNeedsGround", "30 - Fixes" },
            { "Fixes", "IndirectClonesFollowSeason", "30 - Fixes" },
            { "Fixes", "IndirectFaceRowsOnReuse", "30 - Fixes" },
            { "Fixes", "StandInsKeptPastCap", "30 - Fixes" },
            { "Fixes", "ZoneKeepWithEbmPieces", "30 - Fixes" },
            { "Fixes", "ZoneLoadedIgnoresObjectLoading", "30 - Fixes" },
            { "Water", "FAT Water Look", "40 - Shaders" },
            { "01 - Shaders", "IndirectCreatureVariant", "40 - Shaders" },
            { "Optimize", "IndirectCreatureVariant", "40 - Shaders" },
            { "01 - Shaders", "IndirectLavaVariant", "40 - Shaders" },
            { "Optimize", "IndirectLavaVariant", "40 - Shaders" },
            { "Optimize", "IndirectPiecePixelShave", "40 - Shaders" },
            { "01 - Shaders", "IndirectRenderer", "40 - Shaders" },
            { "Optimize", "IndirectRenderer", "40 - Shaders" },
            { "Optimize", "IndirectRugVariant", "40 - Shaders" },
            { "Optimize", "IndirectStandardMoreKeywords", "40 - Shaders" },
            { "Optimize", "MistOpacity", "40 - Shaders" },
            { "Optimize", "MistParticleCount", "40 - Shaders" },
            { "Optimize", "MistShader", "40 - Shaders" },
            { "Optimize", "TerrainCameraTessCut", "40 - Shaders" },
            { "01 - Shaders", "TerrainShader", "40 - Shaders" },
            { "Optimize", "TerrainShader", "40 - Shaders" },
            { "Optimize", "TerrainShadowNoTess", "40 - Shaders" },
            { "Optimize", "TerrainTessFullDistance", "40 - Shaders" },
            { "Optimize", "WarmEbmShaders", "40 - Shaders" },
            { "01 - Shaders", "WaterShader", "40 - Shaders" },
            { "Optimize", "WaterShader", "40 - Shaders" },
            { "Optimize", "WaterHideBuriedTiles", "41 - Water Performance" },
            { "Optimize", "WaterHideOccludedTiles", "41 - Water Performance" },
            { "Optimize", "WaterSplitGrid", "41 - Water Performance" },
            { "Optimize", "WaterSplitLitTiles", "41 - Water Performance" },
            { "Optimize", "WaterTessCut", "41 - Water Performance" },
            { "Optimize", "WaterTessFarEnd", "41 - Water Performance" },
            { "Optimize", "WaterTessFarStart", "41 - Water Performance" },
            { "Optimize", "WaterTightTileBounds", "41 - Water Performance" },
            { "Optimize", "WaterVanillaDistanceDetail", "41 - Water Performance" },
            { "Water - Colour & Depth", "Absorption Colour Loss", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Churn Follows Water Colour", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Churn Motion", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Clear Water Depth", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Clear Water Edge Guard", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Clear Water No Surface Tint", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Clear Water One Body Colour", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Clear Water Optics", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Clear Water Shore Foam By Real Depth", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Depth Colour Absorption", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Depth Colour Shift", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Game Lighting", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Game Water Colours", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Glow Colour", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Glow Only On Water", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Glow Strength", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Minimum Water Depth For Colour", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Murk", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Murk Colour", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Murk Darkness", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Opaque Water Depth", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Rain Murk", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Sea Bed Brightness", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Shallow Churn", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Shallow Water Colour Distance", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Shallow Water Colour Floor", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Shallow Water Haze", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Shallow Water Max Opacity", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Shallow Water Opacity Distance", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Shoreline Softness", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Sun Glow", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Sun Glow Focus", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Vanilla Water Colour", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Water Absorbs Along The View", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Water Body By Depth", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Water Body Light Limit", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Water Body Murk Tint", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Water Colour In The Shallows", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Water Colour Strength", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Water Lit By Waves", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Water Top Colour", "42 - Water - Colour & Depth" },
            { "Water - Colour & Depth", "Wave Crest Glow", "42 - Water - Colour & Depth" },
            { "Water - Foam & Shore", "Foam Bubbles", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Colour", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Coverage", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Depth Effect", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam In Sunlight", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Layer 1", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Layer 1 Size", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Layer 2", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Layer 2 Size", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam On Steep Waves", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam On Wave Tops", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Opacity", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Foam Speed", "43 - Water - Foam & Shore" },
            { "Water", "Shore Field", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Shore Foam", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Shore Foam Amount", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Shore Foam Blend", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Shore Foam Contrast", "43 - Water - Foam & Shore" },
            { "Water - Foam & Shore", "Shore Foam Reach", "43 - Water - Foam & Shore" },
            { "Water - Surface & Reflection", "Distant Reflection", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Distant Sparkle Softness", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Distant Water Brightness", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Distant Water Tint", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Game Ripples", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Physical Reflection Mix", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Reflection Angle Softness", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Reflection Cap Looking Down", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Reflection Looking Down", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Reflection Strength", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Sea Fog On Water", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Sky Reflection Boost", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Sun Sparkle", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Underwater Check Once Per Frame", "44 - Water - Surface & Reflection" },
            { "Water - Surface & Reflection", "Underwater View Follows Waves", "44 - Water - Surface & Reflection" },
            { "Water", "WaterEdgeBlend", "44 - Water - Surface & Reflection" },
            { "Water", "WaterEdgeBlendBand", "44 - Water - Surface & Reflection" },
            { "Water", "WaterEdgeCrossFade", "44 - Water - Surface & Reflection" },
            { "Water", "WaterEdgeCrossFadeBand", "44 - Water - Surface & Reflection" },
            { "Water", "WaterSeamStencil", "44 - Water - Surface & Reflection" },
            { "Water - Underwater & Caustics", "Light Pattern Sharpness", "45 - Water - Underwater & Caustics" },
            { "Water - Underwater & Caustics", "Light Pattern Size", "45 - Water - Underwater & Caustics" },
            { "Water - Underwater & Caustics", "Light Pattern Speed", "45 - Water - Underwater & Caustics" },
            { "Water - Underwater & Caustics", "Light Pattern Wobble", "45 - Water - Underwater & Caustics" },
            { "Water - Underwater & Caustics", "Near Refraction Range", "45 - Water - Underwater & Caustics" },
            { "Water - Underwater & Caustics", "Near Refraction Start", "45 - Water - Underwater & Caustics" },
            { "Water - Underwater & Caustics", "Shore Refraction Fade", "45 - Water - Underwater & Caustics" },
            { "Water - Underwater & Caustics", "Surface Light Patterns", "45 - Water - Underwater & Caustics" },
            { "Water - Underwater & Caustics", "Underwater Dapple", "45 - Water - Underwater & Caustics" },
            { "Water - Waves", "Rain Ring Distance", "46 - Water - Waves" },
            { "Water - Waves", "Rain Ring Spacing", "46 - Water - Waves" },
            { "Water - Waves", "Rain Ring Strength", "46 - Water - Waves" },
            { "Water - Waves", "Rain Rings", "46 - Water - Waves" },
            { "Water - Waves", "Rain Rings From Below", "46 - Water - Waves" },
            { "Water - Waves", "Ripple Fade Distance", "46 - Water - Waves" },
            { "Water - Waves", "Ripple Speed", "46 - Water - Waves" },
            { "Water - Waves", "Smooth Wind Drift", "46 - Water - Waves" },
            { "Water - Waves", "Wave Detail Limit", "46 - Water - Waves" },
            { "Water - Waves", "Wave Opacity", "46 - Water - Waves" },
            { "Debugging", "AsyncLog", "90 - Debugging" },
            { "Optimize", "BakeCoverageCensus", "90 - Debugging" },
            { "Optimize", "BakeFrameSplit", "90 - Debugging" },
            { "Optimize", "BakeVerifyCoverage", "90 - Debugging" },
            { "Diagnostics", "BlackFrameWatch", "90 - Debugging" },
            { "Diagnostics", "BlackFrameWatchDarkBelow", "90 - Debugging" },
            { "Diagnostics", "BlackFrameWatchEverySeconds", "90 - Debugging" },
            { "Diagnostics", "BlackFrameWatchSkyAbove", "90 - Debugging" },
            { "Optimize", "CandidateCensusSample", "90 - Debugging" },
            { "Optimize", "CandidateCensusSeconds", "90 - Debugging" },
            { "Optimize", "ClutterLodVerbose", "90 - Debugging" },
            { "Diagnostics", "CoverageCensus", "90 - Debugging" },
            { "Optimize", "CoverageRegistryVerify", "90 - Debugging" },
            { "Optimize", "CreateDestroySkipVerbose", "90 - Debugging" },
            { "Diagnostics", "CreationCensusEnabled", "90 - Debugging" },
            { "Water - Debug", "Debug View", "90 - Debugging" },
            { "Optimize", "DestroyTimeSliceVerbose", "90 - Debugging" },
            { "Optimize", "DungeonInteriorCullVerify", "90 - Debugging" },
            { "Optimize", "FarGroundProbe", "90 - Debugging" },
            { "Debugging", "HandoffCensus", "90 - Debugging" },
            { "Diagnostics", "IndirectCascadeCounts", "90 - Debugging" },
            { "Optimize", "IndirectCasterReceiverCullVerify", "90 - Debugging" },
            { "Optimize", "IndirectCreatureVariantVerify", "90 - Debugging" },
            { "Optimize", "IndirectDepthCullVerify", "90 - Debugging" },
            { "Diagnostics", "IndirectGpuMeshValidator", "90 - Debugging" },
            { "Debugging", "IndirectGrassStepGateVerify", "90 - Debugging" },
            { "Diagnostics", "IndirectIntegrityCheck", "90 - Debugging" },
            { "Diagnostics", "IndirectMeshContentCheck", "90 - Debugging" },
            { "Optimize", "IndirectVertexDebug", "90 - Debugging" },
            { "Optimize", "LightCensus", "90 - Debugging" },
            { "Diagnostics", "LodLevelCensus", "90 - Debugging" },
            { "Debugging", "PerfCensus", "90 - Debugging" },
            { "Water - Debug", "Per-Pixel Depth", "90 - Debugging" },
            { "Water - Debug", "Per-Pixel Foam", "90 - Debugging" },
            { "Diagnostics", "PhysicsCensus", "90 - Debugging" },
            { "Optimize", "PieceTypeAudit", "90 - Debugging" },
            { "Debugging", "RenderCensus", "90 - Debugging" },
            { "Diagnostics", "RendererCensus", "90 - Debugging" },
            { "Optimize", "SectorMirrorVerbose", "90 - Debugging" },
            { "Debugging", "SignTextCullVerify", "90 - Debugging" },
            { "Optimize", "StaticClustersVerify", "90 - Debugging" },
            { "Optimize", "StreamPacerSelfCheck", "90 - Debugging" },
            { "Debugging", "TerrainExactSkipsOff", "90 - Debugging" },
            { "Debugging", "TerrainShaderVerify", "90 - Debugging" },
            { "Batching", "VerboseLogging", "90 - Debugging" },
            { "Optimize", "WaterHideBuriedTilesVerify", "90 - Debugging" },
            { "Optimize", "WaterHideOccludedTilesVerify", "90 - Debugging" },
            { "Debugging", "WaterShaderVerify", "90 - Debugging" },
            { "Optimize", "WaterSplitLitTilesVerify", "90 - Debugging" },
            { "Optimize", "WaterTightTileBoundsVerify", "90 - Debugging" },
            { "Optimize", "ZdoBakeVerifyEnabled", "90 - Debugging" },
            { "Optimize", "ZoneKeepaliveVerbose", "90 - Debugging" },
            { "Optimize", "ZoneLoadDiagnostics", "90 - Debugging" },
            { "Optimize", "ZSyncStaticSkipVerbose", "90 - Debugging" },
        };

        // Settings whose section and key both changed: what they were, and what they are.
        private static readonly string[,] Renames =
        {
            { "03 - Far View", "FarTerrain", "03 - Far Rendering", "Far Terrain" },
            { "Far", "FarTerrain", "03 - Far Rendering", "Far Terrain" },
            { "05 - Far Trees", "Enabled", "03 - Far Rendering", "Far Trees" },
            { "Far Impostors", "Enabled", "03 - Far Rendering", "Far Trees" },
            { "05 - Far Trees", "Own Placement", "03 - Far Rendering", "Far Trees Own Placement" },
            { "06 - Far Rocks", "Enabled", "03 - Far Rendering", "Far Rocks" },
            { "Far rocks", "Enabled", "03 - Far Rendering", "Far Rocks" },
            { "04 - Far Buildings", "Enabled", "03 - Far Rendering", "Far Buildings" },
            { "Far buildings", "Enabled", "03 - Far Rendering", "Far Buildings" },
            { "07 - Far Lights", "Enabled", "03 - Far Rendering", "Far Lights" },
            { "Far Lights", "Enabled", "03 - Far Rendering", "Far Lights" },
        };

        /// <summary>
        /// Cache for OldHomes. It stays null until the first lookup, then holds the same map for
        /// the rest of the process, so Moves and Renames are walked only once.
        /// </summary>
        private static Dictionary<ConfigDefinition, List<ConfigDefinition>> s_oldHomes;

        /// <summary>
        /// Builds the map from each current setting to the places it used to live. Moves rows are
        /// {former section, key, current section}, so the key is unchanged; Renames rows are
        /// {former section, former key, current section, current key}. Lookups rely on
        /// ConfigDefinition comparing by section and key, so a definition built anywhere else with
        /// the same two strings finds the same list.
        /// </summary>
        private static Dictionary<ConfigDefinition, List<ConfigDefinition>> OldHomes()
        {
            // Later calls reuse the map built on the first call.
            if (s_oldHomes != null) return s_oldHomes;
            // Several rows can share one current definition, so each entry holds a list. List
            // order follows table order, and Bind relies on that order to pick which former line
            // wins.
            var map = new Dictionary<ConfigDefinition, List<ConfigDefinition>>();
            for (int i = 0; i < Moves.GetLength(0); i++)
            {
                // The dictionary key is the current home: section from column 2, key unchanged
                // from column 1. For the row {"Far", "Far reach (m)", "03 - Far Rendering"} the
                // key is [03 - Far Rendering] Far reach (m), and its list gets [Far] Far reach (m)
                // after [03 - Far View] Far reach (m).
                var old = new ConfigDefinition(Moves[i, 2], Moves[i, 1]);
                List<ConfigDefinition> lines;
                // The first row for a current definition creates its list; later rows for it, such
                // as the second IndirectRenderer row, append to that same list.
                if (!map.TryGetValue(old, out lines)) map[old] = lines = new List<ConfigDefinition>();
                lines.Add(new ConfigDefinition(Moves[i, 0], Moves[i, 1])); // old section, key
            }
            // Rename rows are appended after all Moves rows. For [03 - Far Rendering] Far Trees
            // the list becomes [05 - Far Trees] Enabled, then [Far Impostors] Enabled.
            for (int i = 0; i < Renames.GetLength(0); i++)
            {
                // Here the current home takes both section and key from the row's last two
                // columns, since the key changed too.
                var old = new ConfigDefinition(Renames[i, 2], Renames[i, 3]);
                List<ConfigDefinition> lines;
                if (!map.TryGetValue(old, out lines)) map[old] = lines = new List<ConfigDefinition>();
                // The former home is the row's first two columns, e.g. [Far rocks] Enabled for the
                // current [03 - Far Rendering] Far Rocks.
                lines.Add(new ConfigDefinition(Renames[i, 0], Renames[i, 1]));
            }
            // Stores and returns the map in one step; after this OldHomes never rebuilds it.
            return s_oldHomes = map;
        }

        // True if any of this setting's old homes was the given section.
        internal static bool CameFrom(ConfigDefinition def, string section)
        {
            // Receives the former homes when the definition is in the map; it is not read when the
            // lookup fails.
            List<ConfigDefinition> lines;
            // Every listed former home is compared. For [40 - Shaders] IndirectRenderer this is
            // true for "01 - Shaders" and for "Optimize". A null definition gives false, and so
            // does one that never moved.
            return def != null && OldHomes().TryGetValue(def, out lines)
                && lines.Exists(l => l.Section == section);
        }

        // BepInEx exposes the lines it could not use on a protected property; if
        // that is not found, fall back to its backing field.
        private static System.Collections.IDictionary Orphans(ConfigFile cfg)
        {
            // Looks the property up by name through reflection, on the instance and whatever its
            // access level, because it is not reachable as an ordinary member from here.
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // prop is null when no property of that name exists; the null-conditional then leaves
            // value null and the field lookup below is tried.
            object value = prop?.GetValue(cfg, null);
            if (value == null)
            {
                // Second attempt: the storage field behind an auto-property named OrphanedEntries,
                // used only when the property lookup gave nothing.
                var field = typeof(ConfigFile).GetField("<OrphanedEntries>k__BackingField",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // field?. keeps a missing field from throwing; value then stays null.
                value = field?.GetValue(cfg);
            }
            // Anything that is not an IDictionary, null included, comes back as null. Begin and
            // Bind treat null as nothing to migrate and carry on.
            return value as System.Collections.IDictionary;
        }

        // Use BEFORE the first Bind. Bind() re-saves the file when it adds an
        // entry; if the old lines had not been carried over yet, they would be
        // dropped before this migration could read them. So this holds the save
        // off until End(). Binds made in that window go to disk in a batch when
        // End() saves.
        internal static void Begin(ConfigFile cfg)
        {
            // A second Begin while holding, or any Begin after End, does nothing. This keeps the
            // flag captured below as the player's own setting, not the false this method writes.
            if (cfg == null || s_holding || s_ended) return;
            // Remembered so End can put back exactly what was there.
            s_saveWas = cfg.SaveOnConfigSet;
            // With this off, binding and setting values do not write the file, so leftover former
            // lines stay in the orphan dictionary until Bind carries them.
            cfg.SaveOnConfigSet = false;
            // Tells End that it must restore the flag. The early returns below still leave saving
            // held until End runs.
            s_holding = true;

            // Runs once, before anything else has bound: this is the first point
            // that both knows a migration is needed and still has the old lines.
            try
            {
                // With nothing bound yet, every saved line is still in this dictionary, which is
                // why the need for a migration can be judged here.
                var lines = Orphans(cfg);
                // Without access to the saved lines there is nothing to check, so no backup is
                // made; saving stays held all the same.
                if (lines == null) return;
                // Set once any former home is found; the loop conditions stop both scans at the
                // first hit.
                bool needed = false;
                // Only the former (section, key) pairs are checked, columns 0 and 1 of each row. A
                // file that holds only current names makes no backup.
                for (int i = 0; i < Moves.GetLength(0) && !needed; i++)
                    needed = lines.Contains(new ConfigDefinition(Moves[i, 0], Moves[i, 1]));
                // Rename rows are checked the same way, by their former section and former key.
                for (int i = 0; i < Renames.GetLength(0) && !needed; i++)
                    needed = lines.Contains(new ConfigDefinition(Renames[i, 0], Renames[i, 1]));
                // No former line in the file: a fresh or already migrated config gets no backup
                // and, from here, no log line.
                if (!needed) return;
                string path = cfg.ConfigFilePath;
                // The backup sits beside the config with a fixed suffix: a file named X.cfg is
                // copied to X.cfg.before-reorg.
                string backup = path + ".before-reorg";
                // An existing backup is never replaced, so if a run stopped before End saved, a
                // later run keeps the first, untouched copy rather than a half-migrated one.
                if (System.IO.File.Exists(path) && !System.IO.File.Exists(backup))
                {
                    // overwrite is false, so if the backup appears between the check and the copy
                    // this throws and is caught below as a warning.
                    System.IO.File.Copy(path, backup, false);
                    // Only the file name is kept, for the summary; it is set only when a copy was
                    // actually made.
                    s_backupName = System.IO.Path.GetFileName(backup); // reported once End() runs
                }
            }
            catch (Exception ex)
            {
                // A failed check or copy only warns. Saving stays held, and Bind still migrates
                // the values.
                EasyBakeLog.Warn("[Config] could not back up the config before the section move: " + ex.Message);
            }
        }

        /// <summary>
        /// Keys that had at least one former line carried or dropped, one item per key, waiting for
        /// Say to log them.
        /// </summary>
        private static readonly List<string> s_moved = new List<string>();
        /// <summary>
        /// Items read "key=value", the value as it serializes after the carry; a key is listed here
        /// only when a former value was actually taken over.
        /// </summary>
        private static readonly List<string> s_carried = new List<string>();
        /// <summary>
        /// Former lines thrown away because the current name already had a value; each item shows
        /// the old line and the value that was kept.
        /// </summary>
        private static readonly List<string> s_dropped = new List<string>();
        /// <summary>
        /// Save flag captured by Begin. End reads it only while s_holding is set, which only Begin
        /// does after writing this, so the default true is never the value restored.
        /// </summary>
        private static bool s_saveWas = true;

        /// <summary>
        /// Shorthand taking a plain description string; a null string becomes an empty
        /// ConfigDescription before the main overload runs.
        /// </summary>
        internal static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T defaultValue, string description)
        {
            return Bind<T>(cfg, section, key, defaultValue, new ConfigDescription(description ?? string.Empty));
        }

        /// <summary>
        /// Used in place of ConfigFile.Bind: binds the setting under its current name and, while a
        /// former line of it is still in the file, takes that line's value over. description is
        /// passed through to ConfigFile.Bind unchanged.
        /// </summary>
        internal static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T defaultValue, ConfigDescription description = null)
        {
            // The current name of the setting, which is what OldHomes is keyed by.
            var def = new ConfigDefinition(section, key);
            List<ConfigDefinition> lines;
            // Two cases skip migration: the entry is already bound on this ConfigFile, so its
            // value is live and must not be replaced by a former line, or the setting never had
            // another home.
            if (cfg.ContainsKey(def) || !OldHomes().TryGetValue(def, out lines))
                return cfg.Bind(def, defaultValue, description); // reading an old key never creates one

            // Stays null if reading the saved lines fails, which later makes this method return
            // the entry without migrating.
            System.Collections.IDictionary orphans = null;
            // True when the file already had a line under the current name; that line then wins
            // and every former line is dropped.
            bool hadNew = false;
            try
            {
                // Read before cfg.Bind below, so the check sees the saved lines as they stood
                // before this entry was created.
                orphans = Orphans(cfg);
                // E.g. a file holding both [03 - Far Rendering] Far Trees and [Far Impostors]
                // Enabled sets this, so the Far Impostors value is logged as dropped, not carried.
                hadNew = orphans != null && orphans.Contains(def);
            }
            catch (Exception ex)
            {
                // A failure here leaves orphans null: the setting still binds normally, only the
                // migration is skipped.
                EasyBakeLog.Warn("[Config] could not read the saved lines for [" + section + "] " + key + ": " + ex.Message);
            }

            // Binds first so there is an entry to receive the carried value. With hadNew it
            // already holds the value saved under the current name; otherwise it starts at
            // defaultValue.
            var entry = cfg.Bind(def, defaultValue, description); // the new value's own current text
            // No access to the saved lines: the plain entry is returned and former lines, if any,
            // stay untouched.
            if (orphans == null) return entry;

            // Set when at least one former line was carried or dropped; decides whether this key
            // is reported.
            bool moved = false;
            // Inside the Begin window this is already false; whatever it is, the finally block
            // restores it.
            bool hold = cfg.SaveOnConfigSet;
            // Turned off so assigning BoxedValue does not write the file while former lines are
            // still being removed from the dictionary.
            cfg.SaveOnConfigSet = false;
            try
            {
                // Walks former homes in table order. The first one present in the file is carried;
                // any later ones are dropped because hadNew is set by then.
                foreach (var old in lines)
                {
                    // Copied for the log messages below.
                    string prevSection = old.Section, prevKey = old.Key;
                    // A former home the file never had is skipped and changes nothing.
                    if (!orphans.Contains(old)) continue;
                    // The saved value is expected to be the raw text from the file; anything that
                    // is not a string becomes null and converts as an empty string.
                    var text = orphans[old] as string;
                    // The current name already has a value, either its own saved line or a former
                    // line carried earlier in this loop.
                    if (hadNew)
                    {
                        // Logged as e.g. "[Far Impostors] Enabled=false (kept [03 - Far Rendering]
                        // Far Trees=true)"; the old text is trimmed, and a non-string value shows
                        // as empty.
                        s_dropped.Add("[" + prevSection + "] " + prevKey + "=" + (text != null ? text.Trim() : "")
                            + " (kept [" + section + "] " + key + "=" + entry.GetSerializedValue() + ")");
                        // Removed without reading it into the entry, so the discarded value is not
                        // written back on the next save.
                        orphans.Remove(old);
                        // A drop still counts as a move, so the key is reported even when nothing
                        // was carried.
                        moved = true;
                        continue;
                    }
                    try
                    {
                        // Parses the saved text with the BepInEx TOML converter for type T.
                        // Unsupported types or bad text throw and land in the catch below.
                        object value = TomlTypeConverter.ConvertToValue(text ?? string.Empty, typeof(T));
                        // The converter returns object, so the value goes in through BoxedValue;
                        // with saving held, it reaches disk only on a later save.
                        entry.BoxedValue = value;
                        // Records the value as the entry now serializes it, e.g. "Far Trees=true",
                        // which may differ in form from the raw text in the file.
                        s_carried.Add(key + "=" + entry.GetSerializedValue());
                    }
                    catch (Exception ex)
                    {
                        // Unreadable former value: the entry keeps its current value, and the old
                        // line is still removed below, so the warning is shown only once.
                        EasyBakeLog.Warn("[Config] the old line [" + prevSection + "] " + prevKey + " = " + text
                            + " could not be read (" + ex.Message + "); [" + section + "] " + key + " keeps "
                            + entry.GetSerializedValue());
                    }
                    orphans.Remove(old); // the line must not resurface anywhere else
                    // From here the current name counts as set, so any later former home of this
                    // key is dropped. With both [01 - Shaders] and [Optimize] IndirectRenderer
                    // saved, the 01 - Shaders value is carried and the Optimize one dropped.
                    hadNew = true;
                    moved = true;
                }
            }
            finally
            {
                // Puts back the flag seen on entry, even if the loop threw.
                cfg.SaveOnConfigSet = hold;
            }
            // Nothing carried or dropped means nothing to report and no save needed.
            if (moved)
            {
                // Counted once per key, however many former lines it had.
                s_moved.Add(key);
                // Before End, reporting waits for End's summary. After End nothing else will
                // summarize or save, so this reports and saves at once.
                if (s_ended) Say(cfg, true);
            }
            return entry;
        }

        /// <summary>
        /// Set by End. From then on Begin does nothing and each migrating Bind reports and saves on
        /// its own.
        /// </summary>
        private static bool s_ended;
        /// <summary>
        /// True between Begin and End while SaveOnConfigSet is held off.
        /// </summary>
        private static bool s_holding;
        /// <summary>
        /// Backup file name for the next summary; cleared once Say has logged it, so it is
        /// mentioned once.
        /// </summary>
        private static string s_backupName;

        // End() saves once at the end so the migrated values reach disk. The
        // backup copy made in Begin() means a crash before this point still left
        // the player a file to get back from.
        internal static void End(ConfigFile cfg)
        {
            // Only the first End with a config does anything.
            if (cfg == null || s_ended) return;
            // Set before reporting, so any Bind from here on takes the path that reports and saves
            // by itself.
            s_ended = true;
            // If Begin never ran, or returned before holding, the save flag was never changed and
            // is left alone.
            if (s_holding)
            {
                // Returns saving to what it was before Begin.
                cfg.SaveOnConfigSet = s_saveWas;
                s_holding = false;
            }
            // Logs the batch without saving; the single save follows just below.
            Say(cfg, false);
            // Saves even when nothing moved, writing out entries bound while saving was held; a
            // failure only warns.
            try { cfg.Save(); }
            catch (Exception ex) { EasyBakeLog.Warn("[Config] could not save the config: " + ex.Message); }
        }

        /// <summary>
        /// Logs and clears the pending report. save is true only for a Bind that runs after End.
        /// </summary>
        private static void Say(ConfigFile cfg, bool save)
        {
            // Nothing pending means no log and no save. A backup name, if set, stays for the next
            // report that does run.
            if (s_moved.Count == 0) return;
            // Example line: "[Config] 3 settings moved to their new sections; 1 carried your
            // value: Far Trees=true". Keys whose former lines were all dropped or unreadable count
            // as moved but not carried.
            EasyBakeLog.Info(string.Format(
                "[Config] {0} settings moved to their new sections; {1} carried your value: {2}{3}",
                s_moved.Count, s_carried.Count,
                s_carried.Count == 0 ? "none" : string.Join(", ", s_carried),
                s_backupName != null ? " (your old file was copied to " + s_backupName + ")" : ""));
            // Dropped lines are listed separately, and only when there are some.
            if (s_dropped.Count > 0)
                EasyBakeLog.Info(string.Format(
                    "[Config] {0} old line(s) dropped because the new section already had the key: {1}",
                    s_dropped.Count, string.Join("; ", s_dropped)));
            // Cleared so a later report, from a Bind after End, lists only what moved since.
            s_moved.Clear();
            s_carried.Clear();
            s_dropped.Clear();
            s_backupName = null;
            // Only the after-End path saves here; End makes its own save after calling this.
            if (save)
            {
                // A failed save only warns; the moved values stay applied in memory.
                try { cfg.Save(); }
                catch (Exception ex) { EasyBakeLog.Warn("[Config] could not save the moved keys: " + ex.Message); }
            }
        }
    }
}
