/*
 * Holds the shared static state that the rest of EbmIndirect reads and writes. This includes a
 * batch table keyed by mesh, material and draw settings, growable per-instance arrays, dirty
 * ranges and bitsets, frustum, cell and light-face planes, and per-cascade command buffers. It
 * also holds cached shader property IDs, and counters paired with name tables for diagnostics. All
 * fields are static, so they live for the whole process and every method of the class sees the
 * same objects. The initializers in this part run top to bottom when the type is first used.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BelriNia.EasyBake.Indirect.Coverage;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        /// <summary>
        /// Shader.PropertyToID maps a property name to an int that stays fixed for the run. This
        /// and the other Id fields below are resolved once at type initialization instead of on
        /// each draw.
        /// </summary>
        private static readonly int IdCasterLodBias =
            Shader.PropertyToID("_EbmCasterLodBias");
        /// <summary>
        /// The key is a value tuple, so two lookups whose eight components are all equal reach the
        /// same Batch. Mesh and Material components compare by UnityEngine.Object equality, not by
        /// mesh or material content.
        /// </summary>
        private static readonly Dictionary<(Mesh, int, Material, ShadowCastingMode, bool, int, uint, (float, float)), Batch> s_byKey = new();
        private static readonly List<Batch> s_batches = new();
        private static readonly Dictionary<ZoneInstanceGroup, GroupSlots> s_groups = new();
        private static readonly List<ZoneInstanceGroup> s_gone = new();
        /// <summary>
        /// These instance arrays start as zero-length rather than null, so length checks and loops
        /// over them work before any allocation. They are not readonly, so larger arrays can
        /// replace them.
        /// </summary>
        private static GpuInstance[] s_inst = new GpuInstance[0];
        private static uint[] s_instBatch = new uint[0];
        private static Vector3[] s_instPos = new Vector3[0];
        private static Vector4[] s_instLod = new Vector4[0];
        private static readonly FreeSlots s_free = new();
        /// <summary>
        /// Min starts above max, so the range is empty: a loop from s_dirtyMin up to s_dirtyMax
        /// runs zero times until both are moved.
        /// </summary>
        private static int s_dirtyMin = int.MaxValue, s_dirtyMax = -1;
        /// <summary>
        /// Both start true, so the first pass finds layout and bindings already marked.
        /// </summary>
        private static bool s_layoutDirty = true, s_bindingsDirty = true;
        private static GpuBatch[] s_gpuBatches = new GpuBatch[0];
        private static uint[] s_args = new uint[0];
        /// <summary>
        /// Six entries, the count that GeometryUtility.CalculateFrustumPlanes fills in a supplied
        /// array. s_camV and s_shadowV have six Vector4 entries to match.
        /// </summary>
        private static readonly Plane[] s_cam = new Plane[6];
        private static readonly Vector4[] s_camV = new Vector4[6];
        private static readonly Vector4[] s_shadowV = new Vector4[6];
        private static readonly Vector3[] s_corners = new Vector3[8];
        private static readonly IndirectCells s_cells = new();
        private static readonly Plane[] s_cellPlanes = new Plane[12];
        private static bool[] s_vis = new bool[0];
        private static string s_off = "not started";
        private static readonly Dictionary<string, int> s_refusedWhy = new();
        private static readonly Dictionary<ZoneInstanceGroup, (int, int)> s_refused = new();
        /// <summary>
        /// Dictionary lookups on Matrix4x4 use its Equals, which compares every component exactly.
        /// Two matrices that differ only by float rounding are therefore different keys. All three
        /// sync collections are pre-sized to 256.
        /// </summary>
        private static readonly Dictionary<Matrix4x4, int> s_syncHead = new(256);
        private static readonly List<int> s_syncNext = new(256);
        private static readonly List<int> s_syncOldSlots = new(256);
        private static readonly Dictionary<Material, bool> s_hasCaster = new();
        /// <summary>
        /// Each ulong carries 64 flags, so 16 words cover indices 0 to 1023 at start. The field is
        /// not readonly, so a longer array can take its place; s_stagedBits and s_flipBits start at
        /// the same 16 words.
        /// </summary>
        private static ulong[] s_dirtyBits = new ulong[16];
        /// <summary>
        /// Has 13 slots, the same count as the 13 labels in LooksWhyNames; keep the two lengths
        /// equal when a reason is added. It is internal, so other types in the assembly can read
        /// it.
        /// </summary>
        internal static readonly int[] s_looksWhy = new int[13];
        private static readonly string[] LooksWhyNames = {
            "version", "not written yet", "snow gen", "ext gen", "looks on/off",
            "slot count", "not taken (main Draw cleared it)", "snow dirty",
            "re-split pass running", "wet/field changed", "inside gen",
            "cell size", "no ranges",
        };

        private static readonly HashSet<string> s_badNamed = new();
        private static readonly HashSet<string> s_scaleNamed = new();

        /// <summary>
        /// All start at -1, which differs from any count, width or version of zero or more. A first
        /// comparison against a live value of that kind therefore finds a change.
        /// </summary>
        private static int s_crVersion = -1, s_crFaces = -1, s_crLights = -1, s_crCascades = -1, s_crBatches = -1, s_crWidth = -1;
        private static readonly Vector4[] s_crCasc = new Vector4[4], s_crLight = new Vector4[4];
        private static float s_crSunCos = 1f;
        private static readonly Plane[] s_crPerCellPlanes = new Plane[12];
        private static readonly string[] CrPerCellWhyNames = {
            "sun or shadow planes", "projection or LOD", "cells / lights / batches changed",
            "camera moved", "camera turned", "cascade spheres moved", "lights moved",
        };
        /// <summary>
        /// Seven slots, matching the seven labels in CrPerCellWhyNames.
        /// </summary>
        private static readonly int[] s_crPerCellWhy = new int[7];

        private static readonly List<Batch> s_place = new();

        private static bool s_lastStable = true;
        private static int s_cbKernel = -1, s_cbForeign = -1;
        private static int[] s_order = new int[0], s_camOrder = new int[0];
        private static readonly Vector4[] s_cascadeSpheres = new Vector4[4];
        private static readonly Vector3[] s_cornersNear = new Vector3[4], s_cornersFar = new Vector3[4];

        /// <summary>
        /// Four buffers, the same count as CascadePass, which lists DirectionalCascade0 to 3.
        /// Light.AddCommandBuffer accepts a LightEvent together with a ShadowMapPass mask, which
        /// lets a buffer at BeforeShadowMapPass be limited to one cascade.
        /// </summary>
        private static readonly CommandBuffer[] s_cascadeCbs = new CommandBuffer[4];
        private static readonly LightEvent CascadeEvent = LightEvent.BeforeShadowMapPass;
        private static readonly ShadowMapPass[] CascadePass = { ShadowMapPass.DirectionalCascade0,
            ShadowMapPass.DirectionalCascade1, ShadowMapPass.DirectionalCascade2, ShadowMapPass.DirectionalCascade3 };
        private static bool s_cascadesDirty = true;
        private static readonly Dictionary<Batch, MaterialPropertyBlock[]> s_casterInfo = new();
        private static bool[] s_recCascade = new bool[0];
        private static readonly int[] s_recCount = new int[4];
        private static readonly int[] s_staleScratch = new int[4];
        /// <summary>
        /// Internal, so code elsewhere in the assembly can read these per-cascade values.
        /// s_cascadeNear and s_cascadeFar have four entries each, one per cascade pass.
        /// </summary>
        internal static readonly float[] s_cascadeNear = new float[4];
        internal static readonly float[] s_cascadeFar = new float[4];
        private static readonly int[] s_sizeSkipped = new int[4];
        private static float s_sizeHalfTan = 0.5f;
        private static bool s_lastSizeSkip = true, s_lastCasterCull = true;

        /// <summary>
        /// ProfilerMarker names show up as sample labels in the Unity Profiler. Each Begin must be
        /// matched by an End on the same thread.
        /// </summary>
        private static readonly ProfilerMarker s_mReRecord = new("EBM casters: re-record");
        private static readonly ProfilerMarker s_mAppend = new("EBM casters: append");

        private static readonly int[] s_appendCount = new int[4];
        private static int s_scanEmptyStamp = -1;
        private static readonly float[] s_scanNear = new float[4];
        private static readonly int[] s_recMatSwitch = new int[4];
        private static readonly Material[] s_recLastMat = new Material[4];
        private static float s_lastCasterMin = -1f;

        private static readonly int IdCascadeCapture = Shader.PropertyToID("_EbmCascadeCapture");
        private static readonly int IdCaptureOn = Shader.PropertyToID("_EbmCaptureOn");

        private static readonly int IdCaptureFrame = Shader.PropertyToID("_EbmCaptureFrame");
        private static readonly Vector4[] s_captureZero = new Vector4[5];
        private static readonly Vector4[] s_captured = new Vector4[4];
        private static int s_capturedTag = -1;
        /// <summary>
        /// s_posePos, s_poseFwd and s_poseTag share a length of 16.
        /// </summary>
        private static readonly Vector3[] s_posePos = new Vector3[16];
        private static readonly Vector3[] s_poseFwd = new Vector3[16];
        private static readonly int[] s_poseTag = new int[16];
        private static string s_sphereSource = "";

        private static string s_pendingSource = "";

        private static string s_pendingFull = "";

        /// <summary>
        /// Fifteen labels, the same length as s_ph, s_phFrame and s_phWorstFrame below; keep all
        /// four in step when a phase is added.
        /// </summary>
        private static readonly string[] PhName = {
            "group walk", "ensure/layout", "upload", "looks upload",
            "cull (all)", "cells camera+sun", "cells cascades", "cells light faces",
            "draw (all)", "record cascades", "record lights", "other cameras",
            "group sync", "camera + sun draw loop (inside draw)", "draw ticks: debug, integrity, placeholders (inside draw)",
        };
        private static readonly long[] s_ph = new long[15], s_phFrame = new long[15], s_phWorstFrame = new long[15];
        /// <summary>
        /// Field initializers in this file run in textual order, so PhName above is already set
        /// when this initializer runs.
        /// </summary>
        private static readonly ProfilerMarker[] PhMarker = BuildPhMarkers();

        /// <summary>
        /// Has the same components as the s_byKey key, minus the (float, float) pair. Batches that
        /// differ only in that pair share one entry here.
        /// </summary>
        private static readonly HashSet<(Mesh, int, Material, int, uint, bool, ShadowCastingMode)> s_mergeKeys = new();

        private static float s_trimSince = -1f;
        private static int s_compactSeenMut = -1, s_compactDoneMut = -1, s_compactSaidPinned = -1;
        private static string s_cpOrphanNote = "";
        private static readonly List<GroupSlots> s_cpGroups = new();
        private static int[] s_cpOwner = new int[0], s_cpK = new int[0], s_cpLane = new int[0], s_cpLk = new int[0], s_cpPerBatch = new int[0];
        private static readonly int[] s_cpEmpty = new int[0];
        private static readonly Dictionary<Material, Material> s_skyMats = new();
        private static int s_skyFrame = -1;

        private static readonly List<SkySample> s_samples = new(96), s_pendingSamples = new(96);
        private static int s_pieceRayMask = -1;
        /// <summary>
        /// Built once during type initialization as a delegate that reads the non-public "m_camera"
        /// field of DepthCamera by name. If that field cannot be resolved, the failure surfaces
        /// when the class first initializes.
        /// </summary>
        private static readonly AccessTools.FieldRef<DepthCamera, Camera> F_DepthCam =
            AccessTools.FieldRefAccess<DepthCamera, Camera>("m_camera");

        /// <summary>
        /// A NaN component makes this unequal to any real position under Vector3 ==, and any
        /// distance computed from it is NaN.
        /// </summary>
        private static Vector3 s_lastDepthPos = new Vector3(float.NaN, 0, 0);
        private static float s_lastDepthTime = -999f;

        private static readonly Dictionary<Batch, CasterKeyT> s_casterKey = new();
        private static readonly HashSet<CasterKeyT> s_keyScratch = new();

        /// <summary>
        /// Four entries each, one per cascade, as with the other per-cascade arrays.
        /// </summary>
        private static readonly int[] c_cascDraws = new int[4], c_cascKeys = new int[4], c_cascBefore = new int[4];

        private static bool s_walkAll = true;
        private static readonly List<ZoneInstanceGroup> s_work = new();

        private static readonly Dictionary<string, int> s_walkWhy = new();

        private static readonly List<int> s_localMoved = new();
        private static readonly List<CoveredObject> s_gateQueue = new(256);

        /// <summary>
        /// Not readonly, so a longer array can replace the initial 256 entries.
        /// </summary>
        private static bool[] s_syncSame = new bool[256];
        /// <summary>
        /// Six labels, matching the six slots of s_stTicks and s_stHits.
        /// </summary>
        private static readonly string[] StName = { "free slot", "bad-instance test", "inverse + checks", "GPU row + LOD", "world box", "cells" };

        private static readonly long[] s_stTicks = new long[6];
        private static readonly int[] s_stHits = new int[6];
        private static readonly StRow[] s_stTop = new StRow[8];
        private static readonly List<GroupStage> s_stageList = new();
        private static readonly List<Batch> s_stBatchScratch = new();
        private static readonly List<StageLane> s_stLaneScratch = new();
        private static ulong[] s_stagedBits = new ulong[16];
        private static ulong[] s_flipBits = new ulong[16];
        /// <summary>
        /// Same empty-range start as s_dirtyMin and s_dirtyMax: the min is above the max. The frame
        /// stamp starts negative.
        /// </summary>
        private static int s_flipMin = int.MaxValue, s_flipMax = -1, s_stFlipFrame = -1;

        /// <summary>
        /// s_lodList starts with room for 256 entries and s_lodCand with room for 16. s_lodAt is
        /// pre-sized to 256, like s_lodList.
        /// </summary>
        private static readonly List<LightLod> s_lodList = new(256), s_lodCand = new(16);
        private static readonly Dictionary<LightLod, int> s_lodAt = new(256);
        private static readonly HashSet<LightLod> s_lodCandSet = new();

        private static int[] s_casterLeader = new int[0], s_casterNext = new int[0], s_casterTail = new int[0];
        private static readonly Dictionary<CasterKeyT, int> s_groupHead = new();
        /// <summary>
        /// Three entries each. The passes start at -2, a value kept apart from -1 so that an
        /// untouched entry is not confused with one that holds -1.
        /// </summary>
        private static readonly Material[] s_sharedCasterMat = new Material[3];
        private static readonly int[] s_sharedCasterPass = { -2, -2, -2 };

        private static readonly int IdCull = Shader.PropertyToID("_Cull");

        /// <summary>
        /// Start at -1, which is not a kernel index, because compute kernel indices count from 0.
        /// </summary>
        private static int s_kCopy = -1, s_kReduce = -1, s_kClear = -1, s_kVerify = -1;

        private static RenderTexture[] s_levels = new RenderTexture[0];
        /// <summary>
        /// A new array is zero-filled, so this 32-entry array and the 12-entry s_rxStatsZero hold
        /// zeros unless written.
        /// </summary>
        private static readonly uint[] s_vstatsZero = new uint[32];
        private static readonly int IdVerifyAux = Shader.PropertyToID("_EbmVerifyAux");

        private static readonly int IdVerifyAuxIn = Shader.PropertyToID("_EbmVerifyAuxIn");
        private static readonly int IdFalseStreak = Shader.PropertyToID("_EbmFalseStreak");
        private static readonly int IdHiZCamPos = Shader.PropertyToID("_HiZCamPos");

        private static long[] w_dcFc = new long[32];

        /// <summary>
        /// Not readonly, so the camera event can be changed. AfterDepthTexture runs after Unity
        /// renders the camera's depth texture, which shaders see as _CameraDepthTexture
        /// (IdCameraDepth below).
        /// </summary>
        private static CameraEvent s_dcEvent = CameraEvent.AfterDepthTexture;
        private static readonly int IdHiZ = Shader.PropertyToID("_EbmHiZ");
        private static readonly int IdHiZVP = Shader.PropertyToID("_EbmHiZVP");
        private static readonly int IdHiZSize = Shader.PropertyToID("_EbmHiZSize");
        private static readonly int IdHiZCam = Shader.PropertyToID("_EbmHiZCam");
        private static readonly int IdHiZOpts = Shader.PropertyToID("_EbmHiZOpts");
        private static readonly int IdOccl = Shader.PropertyToID("_EbmOccl");
        private static readonly int IdHiZStats = Shader.PropertyToID("_EbmHiZStats");
        private static readonly int IdVerifyOut = Shader.PropertyToID("_EbmVerifyOut");
        private static readonly int IdHiZSrc = Shader.PropertyToID("_HiZSrc");
        private static readonly int IdHiZDst = Shader.PropertyToID("_HiZDst");
        private static readonly int IdHiZSizes = Shader.PropertyToID("_HiZSizes");
        private static readonly int IdHiZBatchCount = Shader.PropertyToID("_HiZBatchCount");
        private static readonly int IdVerifyIn = Shader.PropertyToID("_EbmVerifyIn");
        private static readonly int IdVerifyMax = Shader.PropertyToID("_HiZVerifyMax");
        private static readonly int IdInstV = Shader.PropertyToID("_EbmInstancesV");
        private static readonly int IdInstBatchV = Shader.PropertyToID("_EbmInstBatchV");
        private static readonly int IdBatchesV = Shader.PropertyToID("_EbmBatchesV");
        private static readonly int IdCameraDepth = Shader.PropertyToID("_CameraDepthTexture");

        private static int s_pyrFrame = -10;
        private static Quaternion s_dcLastCamRot = Quaternion.identity;

        private static int s_solidMask = -1;

        private static readonly OrientSample[] s_orientSamples = new OrientSample[8];
        private static Quaternion s_orientLastRot = Quaternion.identity;
        /// <summary>
        /// Starts empty with a negative frame stamp, and can be replaced by a larger array.
        /// </summary>
        private static byte[] s_occlSeen = new byte[0];
        private static int s_occlSeenFrame = -10;
        private static readonly Dictionary<WaterVolume, WoTile> s_woTiles = new();
        private static readonly List<WoTile> s_woOrder = new();
        private static readonly List<WaterVolume> s_woGone = new();
        private static int s_kBoxes = -2;
        private static readonly Vector4[] s_woBoxData = new Vector4[512];
        private static readonly int IdHiZBoxes = Shader.PropertyToID("_HiZBoxes");
        private static readonly int IdHiZBoxOut = Shader.PropertyToID("_HiZBoxOut");
        private static readonly int IdHiZBoxCount = Shader.PropertyToID("_HiZBoxCount");
        /// <summary>
        /// Four WoRead objects are created up front, so each index already holds an instance.
        /// </summary>
        private static readonly WoRead[] s_woReads = { new(), new(), new(), new() };
        private static int s_woLastRead = -100;
        private static string s_woState = "";
        private static readonly RegSample[] s_regSamples = new RegSample[16];
        private static int s_regMask = -1;
        private static Quaternion s_regLastRot = Quaternion.identity;

        private static readonly int IdEbmZWrite = Shader.PropertyToID("_EbmZWrite");
        private static readonly int IdVegPrepass = Shader.PropertyToID("_EbmVegPrepass");
        /// <summary>
        /// unity_LightShadowBias is a built-in Unity shader variable, looked up here by its fixed
        /// name.
        /// </summary>
        private static readonly int IdLightShadowBias = Shader.PropertyToID("unity_LightShadowBias");
        private static readonly int IdEbmZTest = Shader.PropertyToID("_EbmZTest");
        private static readonly Dictionary<Material, CamCopy> s_camCopies = new();
        private static readonly List<CamCopy> s_camCopyList = new();

        private static readonly int IdRxMap = Shader.PropertyToID("_EbmRxMap");
        private static readonly int IdRxTileBuf = Shader.PropertyToID("_EbmRxTileBuf");
        private static readonly int IdRxDepth = Shader.PropertyToID("_EbmRxDepth");
        private static readonly int IdRxInvViewProj = Shader.PropertyToID("_EbmRxInvViewProj");
        private static readonly int IdRxDepthSize = Shader.PropertyToID("_EbmRxDepthSize");
        private static readonly int IdRxRight = Shader.PropertyToID("_EbmRxRight");
        private static readonly int IdRxUp = Shader.PropertyToID("_EbmRxUp");
        private static readonly int IdRxLight = Shader.PropertyToID("_EbmRxLight");
        private static readonly int IdRxSpheresCpu = Shader.PropertyToID("_EbmRxSpheresCpu");
        private static readonly int IdRxCascades = Shader.PropertyToID("_EbmRxCascades");
        private static readonly int IdRxStableFit = Shader.PropertyToID("_EbmRxStableFit");
        internal static readonly int IdCascadeInMain = Shader.PropertyToID("_EbmCascadeInMain");
        internal static readonly int IdRxOn = Shader.PropertyToID("_EbmRxOn");
        private static readonly int IdRxMapRes = Shader.PropertyToID("_EbmRxMapRes");
        private static readonly int IdRxSizeFactor = Shader.PropertyToID("_EbmRxSizeFactor");
        private static readonly int IdRxBias = Shader.PropertyToID("_EbmRxBias");
        private static readonly Vector4[] s_rxSphereScratch = new Vector4[4];
        private static int s_prepFrame = -1;
        private static readonly HashSet<string> s_otherNames = new();
        private static int s_phNb = -1;
        private static int s_phEpochSeen = -1;

        private static readonly int IdRxSpheresGrown = Shader.PropertyToID("_EbmRxSpheresGrown");
        private static readonly int IdRxSpheresWide = Shader.PropertyToID("_EbmRxSpheresWide");
        private static readonly int IdRxOpts = Shader.PropertyToID("_EbmRxOpts");
        private static readonly int IdRxMapWide = Shader.PropertyToID("_EbmRxMapWide");
        private static readonly int IdRxStats = Shader.PropertyToID("_EbmRxStats");
        private static readonly Vector4[] s_rxGrown = new Vector4[4], s_rxWide = new Vector4[4];
        private static readonly uint[] s_rxStatsZero = new uint[12];
        /// <summary>
        /// Four counters each, as with the per-cascade arrays above.
        /// </summary>
        private static readonly long[] w_rxTested = new long[4], w_rxDropped = new long[4], w_rxWide = new long[4];
        private static float s_rxOnM = -1f, s_rxOnPct = -1f;

        private static string s_rxState = "", s_rxPending = "";
        private static readonly Plane[] s_otherPlanesV = new Plane[6];
        private static readonly Vector4[] s_otherPlanes4 = new Vector4[6];
        private static bool s_bindingsDirtyOther = true;
        private static bool[] s_otherVis = new bool[0];
        private static readonly int IdLayerCull = Shader.PropertyToID("_EbmLayerCull");
        private static readonly int IdOtherLayerCull = Shader.PropertyToID("_EbmOtherLayerCull");
        /// <summary>
        /// Eight entries for s_layerCull and 32 for s_preLayerCull.
        /// </summary>
        private static readonly Vector4[] s_layerCull = new Vector4[8];
        private static readonly Vector4[] s_preLayerCull = new Vector4[32];

        private static readonly Camera[] s_lcCam = new Camera[8];
        private static readonly float[] s_lcReadAt = new float[8];
        /// <summary>
        /// A jagged array: the outer eight slots exist, but each inner float array is null until
        /// assigned. s_lcCam, s_lcReadAt and s_lcLayers also have eight entries.
        /// </summary>
        private static readonly float[][] s_lcDist = new float[8][];
        private static readonly int[] s_lcLayers = new int[8];
        private static readonly Camera[] s_preCam = new Camera[4];
        private static readonly Matrix4x4[] s_preVP = new Matrix4x4[4];
        private static int s_preFrame = -1;
        private static readonly Camera[] s_seenCam = new Camera[4];
        /// <summary>
        /// 24 entries, which is six planes for each of the four slots in s_preCam.
        /// s_prePlaneScratch holds one set of six.
        /// </summary>
        private static readonly Vector4[] s_prePlanes = new Vector4[24];
        private static readonly Vector4[] s_preCams = new Vector4[4];
        private static readonly Plane[] s_prePlaneScratch = new Plane[6];
        private static readonly int IdOtherPlanes = Shader.PropertyToID("_EbmOtherPlanes");
        private static readonly int IdOtherCams = Shader.PropertyToID("_EbmOtherCams");
        private static readonly int IdOtherCount = Shader.PropertyToID("_EbmOtherCount");

        private static readonly int IdMergeLocal = Shader.PropertyToID("_EbmMergeLocal");
        /// <summary>
        /// s_local, s_localDist, s_localSpheres, s_localCones and s_localSinV each have four
        /// entries.
        /// </summary>
        private static readonly Light[] s_local = new Light[4];
        private static readonly float[] s_localDist = new float[4];
        private static readonly Vector4[] s_localSpheres = new Vector4[4];
        private static readonly Vector4[] s_localCones = new Vector4[4];
        private static readonly Vector4[] s_localSinV = new Vector4[4];
        private static bool s_localDirty = true;
        private static readonly Dictionary<Batch, MaterialPropertyBlock[]> s_localCasterInfo = new();
        private static readonly int IdLocalSpheres = Shader.PropertyToID("_EbmLocalSpheres");
        private static readonly int IdLocalCones = Shader.PropertyToID("_EbmLocalCones");
        private static readonly int IdLocalSin = Shader.PropertyToID("_EbmLocalSin");
        private static readonly int IdLocalCount = Shader.PropertyToID("_EbmLocalCount");

        /// <summary>
        /// Ten labels, the same length as s_dsRefused. It is internal, so other types in the
        /// assembly can read it.
        /// </summary>
        internal static readonly string[] DsName =
        {
            "never stamped", "cell verdict not reused (or dirty cells)", "batches moved", "bindings epoch", "batch count",
            "caster groups", "light position", "light range", "spot cone", "spot angle",
        };
        internal static readonly long[] s_dsRefused = new long[10];
        private static readonly CasterSlot[] s_slots = new CasterSlot[24];

        internal static int s_lastLayoutFrame = -1, s_lastGrowFrame = -1;
        /// <summary>
        /// Six point-light faces in the order +X, -X, +Y, -Y, +Z, -Z, which is the same order
        /// FaceRot uses.
        /// </summary>
        private static readonly ShadowMapPass[] FacePass =
        {
            ShadowMapPass.PointlightPositiveX, ShadowMapPass.PointlightNegativeX, ShadowMapPass.PointlightPositiveY,
            ShadowMapPass.PointlightNegativeY, ShadowMapPass.PointlightPositiveZ, ShadowMapPass.PointlightNegativeZ,
        };
        /// <summary>
        /// The ±Y faces pass forward as the up vector because Quaternion.LookRotation needs an up
        /// vector that is not parallel to the look direction. With Vector3.up as up, the +Y and -Y
        /// faces would be degenerate.
        /// </summary>
        private static readonly Quaternion[] FaceRot = // rotation for a cube-face camera
        {
            Quaternion.LookRotation(Vector3.right, Vector3.up), Quaternion.LookRotation(Vector3.left, Vector3.up),
            Quaternion.LookRotation(Vector3.up, Vector3.forward), Quaternion.LookRotation(Vector3.down, Vector3.forward),
            Quaternion.LookRotation(Vector3.forward, Vector3.up), Quaternion.LookRotation(Vector3.back, Vector3.up),
        };
        /// <summary>
        /// 144 planes: six faces for each of 24 entries, the same count as s_slots.
        /// </summary>
        private static readonly Plane[] s_facePlanes = new Plane[6 * 24];
        private static readonly Plane[] s_faceScratch = new Plane[6];
        private static bool[] s_faceVis = new bool[0];
        private static bool s_lastFaces = true;

        /// <summary>
        /// Both start empty and can be replaced by larger arrays.
        /// </summary>
        private static uint[] s_icArgsExpect = new uint[0];
        private static GpuInstance[] s_icInstExpect = new GpuInstance[0];

        private static readonly Dictionary<long, ulong> s_mcHash = new();
        private static readonly Dictionary<int, int> s_mcLap = new();
        private static readonly HashSet<int> s_mcUnreadable = new();
        private static readonly List<int> s_bisectFound = new();
        /// <summary>
        /// Seven material property names, held as strings.
        /// </summary>
        private static readonly string[] s_shaderValues = { "_RippleDistance", "_RippleFreq", "_ValueNoiseVertex", "_Height", "_UV2Height", "_Cutoff", "_MoveableObject" };
        private static readonly Dictionary<int, ulong> s_mfBase = new();
        /// <summary>
        /// Keeping int ids in s_mfQueued beside the Mesh queue lets membership be checked with a
        /// hash lookup instead of a scan of the queue.
        /// </summary>
        private static readonly Queue<Mesh> s_mfQueue = new();
        private static readonly HashSet<int> s_mfQueued = new();
        private static readonly HashSet<int> s_mfUnreadable = new();
        private static readonly List<string> s_mfChanged = new();

        private static readonly int s_dbgRadiusId = Shader.PropertyToID("_EbmDbgRadius");

        private static readonly HashSet<string> s_sweepNamed = new();

        private static readonly Queue<Mesh> s_gvQueue = new();
        private static readonly Dictionary<int, ulong> s_gvHash = new();
        private static readonly HashSet<string> s_gvNamed = new();
        private static readonly Dictionary<int, string> s_rawTouched = new();
        private static readonly HashSet<int> s_gvCpuDone = new(), s_gvCpuFailed = new();
        private static readonly List<Vector3> s_gvCpuVerts = new();
        private static readonly List<int> s_gvCpuIndices = new();
        /// <summary>
        /// Starts empty and can be replaced.
        /// </summary>
        private static int[] s_gvPrevMeshIds = new int[0];
        private static readonly HashSet<string> s_gvStaticNamed = new();
        private static readonly Dictionary<int, GpuRead> s_rawBefore = new();
        /// <summary>
        /// Each entry runs from 0 to 255. In an unchecked context, incrementing 255 wraps to 0.
        /// s_camEmpty at the end of the class is a byte array of the same kind.
        /// </summary>
        private static byte[] s_emptyStreak = new byte[0];

        /// <summary>
        /// Four entries each: s_csRows and s_csFull as ints, and s_csInst as longs.
        /// </summary>
        private static readonly int[] s_csRows = new int[4], s_csFull = new int[4];
        private static readonly long[] s_csInst = new long[4];
        private static byte[] s_camEmpty = new byte[0];
    }
}
